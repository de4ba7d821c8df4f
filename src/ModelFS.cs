/*
 * Gate for reading model asset bytes. Paths are reduced to pack-relative keys. Only keys on the
 * non-HD allow-list may be read from the "模型_*.wdf" packs, and any other key may come only from a
 * plain file on disk. The packs are found once, under a lock, on first use. Overlay names come
 * first and names in the wdf directory follow, and then the list is sorted so that packs named
 * "模型_补充…" are mounted first. Reads return the first pack that holds the key. Paths that
 * OfficialAssetLibrary recognises as references are answered by that library alone. The listing
 * helpers only look at the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// ════════════════════════════════════════════════════════════════════
// 模型 BS-04a-2b：单一读取门禁（Epic 1443450）
//
// 普通模型须经 BaseModelHd / BaseModelRegistry 句柄解析后方可读字节；
// 禁止业务层直扫 wdf/ 目录名拼原画路径。
// 非 HD 键白名单（见 <see cref="IsAllowedNonHdModelKey"/>）允许：数据包 / 补充资源 /
// 阴影/特效/头像 等（[Epic 1446039] 技能先给）。
// HD 补丁仍优先读 模型_补充*.wdf。
public static class ModelFS
{
    /// <summary>
    /// ToKey cuts everything up to and including the first occurrence of this marker, so absolute
    /// and relative paths give the same key.
    /// </summary>
    const string Prefix = "client/assets/";

    /// <summary>
    /// Guards the one-time pack scan; _packs is only filled inside this lock.
    /// </summary>
    static readonly object Gate = new();
    static List<WdfReader> _packs;
    /// <summary>
    /// Set at the start of the scan, so the scan runs at most once per process.
    /// </summary>
    static bool _loaded;

    /// <summary>
    /// Compared without regard to case. These names are never mounted from either directory, and a
    /// copy found in the wdf directory is also deleted.
    /// </summary>
    static readonly HashSet<string> RetiredModelPacks = new(StringComparer.OrdinalIgnoreCase)
    {
        "模型_补充官服NPC.wdf",
        "模型_补充官服NPC权威.wdf",
        "模型_补充官服传送NPC.wdf",
        "模型_补充角色武器HD.wdf",
    };

    /// <summary>允许经 ModelFS 直读（不经过 HD 句柄）的包内相对键。</summary>
    public static bool IsAllowedNonHdModelKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // Normalised first so absolute paths also match. Example:
        // "D:\g\client\assets\wdf\补充资源\技能\a.png" becomes "wdf/补充资源/技能/a.png", which is allowed.
        key = ToKey(key);
        // 补充资源下技能等图不属于 官服NPC「模型/」HD 池；与同根长尾在 ModelWdfPatch 静态合并时
        // 可被 HD 扫描/优先级挂到包顶层（如 小气泡.jpg），误判缺失。
        if (key.StartsWith("wdf/补充资源/技能/", StringComparison.Ordinal)) return true;
        // Allows all of 补充资源 except its 模型 subtree; the next check allows one folder inside that
        // subtree again.
        if (key.StartsWith("wdf/补充资源/", StringComparison.Ordinal)
            && !key.StartsWith("wdf/补充资源/模型/", StringComparison.Ordinal)) return true;
        // BS-04e3-2b 补回：宝宝器灵秒像素 PNG（历史删卡时 GateBuildDirect/温室词条被清，卡池仍引用 PNG，C 易感段缺失）
        if (key.StartsWith("wdf/补充资源/模型/宝宝和NPC模型/扫地僧/", StringComparison.Ordinal)) return true;
        if (key.StartsWith("模型/阴影/", StringComparison.Ordinal)) return true;
        if (key.StartsWith("模型/特效/", StringComparison.Ordinal)) return true;
        // Contains, not StartsWith, so a 头像 folder at any depth is allowed.
        if (key.Contains("/头像/", StringComparison.Ordinal)) return true;
        // drv-081a5d：梦幻图标为静态 PNG，官方运行时走 PlayerListIconFactory（`LoadWdfJpg(SmashIconKey(name))`；
        // 宠物：`宠物/超级必鲨|宠物/进阶超级必鲨`）。原画集与补充资源/模型/宝宝和NPC模型/(进阶)超级必鲨/ 无重复，须放行。
        if (key.StartsWith("模型/宝宝和NPC模型/超级必鲨/", StringComparison.Ordinal) ||
            key.StartsWith("模型/宝宝和NPC模型/进阶超级必鲨/", StringComparison.Ordinal)) return true;
        // 宝图/长安城缆车链条 ↔ 地图 SceneLiveFx（天机城缆车链条+铁链a）；电梯上的齿轮：推镜场景 #1000948 绑定键 模型/宝宝和NPC模型/电梯上的齿轮
        if (key.StartsWith("模型/宝宝和NPC模型/天机城缆车链条/", StringComparison.Ordinal) ||
            key.StartsWith("模型/宝宝和NPC模型/铁链a/", StringComparison.Ordinal) ||
            key.StartsWith("模型/宝宝和NPC模型/电梯上的齿轮/", StringComparison.Ordinal))
            return true;
        // Any key that matches none of the rules is refused.
        return false;
    }

    static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_loaded) return;
            _loaded = true;
            _packs = new List<WdfReader>();
            var dir = AssetPaths.ClientAsset("wdf");
            // packOrder holds file names only, and seen drops a name already taken from the
            // overlay. The file actually opened is whatever AssetPaths.Wdf returns for that name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var packOrder = new List<string>();
            // Epic 1530601 BS-04k：分支覆盖层优先（与 BaseModelRegistry HD 扫描一致）
            if (AssetPaths.IsBranchWdfOverlayEnabled)
            {
                var overlay = AssetPaths.WdfOverlayDir;
                if (Directory.Exists(overlay))
                {
                    foreach (var abs in Directory.EnumerateFiles(
                                 overlay, "模型_*.wdf", SearchOption.TopDirectoryOnly))
                    {
                        var fn = Path.GetFileName(abs);
                        if (RetiredModelPacks.Contains(fn)) continue;
                        if (seen.Add(fn)) packOrder.Add(fn);
                    }
                }
            }
            if (Directory.Exists(dir))
            {
                foreach (var abs in Directory.EnumerateFiles(
                             dir, "模型_*.wdf", SearchOption.TopDirectoryOnly))
                {
                    var fn = Path.GetFileName(abs);
                    if (RetiredModelPacks.Contains(fn))
                    {
                        // 已退休的兼容包在启动时删除，
                        // 避免 ModelFS 把已退休包打开及日志噪声混进玩家输出目录。
                        try { File.Delete(dir + '/' + fn); } catch { /* 只读部署保持运行；下次可写时再删除 */ }
                        continue;
                    }
                    if (seen.Add(fn)) packOrder.Add(fn);
                }
            }
            // 合并官服补丁包（POC 9.9-a/POC9.9-a3）：「模型_补充*.wdf」须先挂载 =>
            // 读取时按挂载顺序首个命中者为准（影子分身超级版 /
            // 天机城缆车链条与铁链a / NPC_华丽送花使 都依赖它）。
            packOrder.Sort((a, b) =>
            {
                bool patchA = a.StartsWith("模型_补充", StringComparison.Ordinal);
                bool patchB = b.StartsWith("模型_补充", StringComparison.Ordinal);
                if (patchA != patchB) return patchA ? -1 : 1;
                return string.CompareOrdinal(a, b);
            });
            foreach (var fn in packOrder)
            {
                var path = AssetPaths.Wdf(fn);
                var r = new WdfReader(path);
                // Packs that fail to open as valid are left out and not logged.
                if (r.IsValid)
                {
                    _packs.Add(r);
                    var patch = fn.StartsWith("模型_补充", StringComparison.Ordinal);
                    // Used only to tag the log line.
                    var overlayHit = path.IndexOf("_var/wdf_overlay/",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                    GameLog.I($"[ModelFS] 模型包 ✓ {fn}"
                              + (patch ? " (HD覆盖层·优先)" : "")
                              + (overlayHit ? " [branch-overlay]" : ""));
                }
            }
        }
    }

    static string ToKey(string absOrRel)
    {
        if (string.IsNullOrEmpty(absOrRel)) return absOrRel;
        var p = absOrRel.Replace('\\', '/');
        var idx = p.IndexOf(Prefix, StringComparison.Ordinal);
        // Without the marker, the key is the path with forward slashes and no leading slashes:
        // "/模型/阴影/x" becomes "模型/阴影/x".
        if (idx < 0) return p.TrimStart('/');
        return p.Substring(idx + Prefix.Length);
    }

    /// <summary>预热包解码（体验：登录/加载阶段先解出模型包，进游戏几乎无首撑卡顿）。</summary>
    public static void Prewarm() => EnsureLoaded();

    public static bool Exists(string absPath)
    {
        if (string.IsNullOrEmpty(absPath)) return false;
        // A reference path is answered by the library only; disk and packs are not consulted.
        if (OfficialAssetLibrary.IsReference(absPath))
            return OfficialAssetLibrary.ContainsReference(absPath);
        // A file on disk counts as existing even when its key is not on the allow-list; a key that
        // is not allowed returns false without loading the packs.
        if (File.Exists(absPath)) return true;
        var key = ToKey(absPath);
        if (!IsAllowedNonHdModelKey(key))
            return false;
        EnsureLoaded();
        if (_packs == null) return false;
        foreach (var r in _packs)
            if (r.Contains(key)) return true;
        return false;
    }

    /// <summary>
    /// Checks the disk only; directories inside packs are not visible here.
    /// </summary>
    public static bool DirExists(string absDir)
        => !string.IsNullOrEmpty(absDir) && Directory.Exists(absDir);

    public static byte[] ReadBytes(string absPath)
    {
        if (string.IsNullOrEmpty(absPath)) return null;
        if (OfficialAssetLibrary.IsReference(absPath))
            return OfficialAssetLibrary.ReadReference(absPath);
        var key = ToKey(absPath);
        // BS-04a-2b：普通模型不得直读 WDF；须经 BaseModelHd / BaseModelRegistry 句柄。
        if (!IsAllowedNonHdModelKey(key))
        {
            // A key that is not allowed can still be read from a plain disk file; otherwise an
            // error is logged and null is returned.
            if (File.Exists(absPath)) return File.ReadAllBytes(absPath);
            GameLog.E($"[HD模型缺失] ModelFS 拒绝未授权模型路径直读（须走 BaseModelHd 句柄）: {key}");
            return null;
        }
        EnsureLoaded();
        if (_packs != null)
        {
            // Mount order decides which pack wins, so "模型_补充" packs shadow the others for the same
            // key.
            foreach (var r in _packs)
            {
                var b = r.GetRaw(key);
                if (b != null) return b;
            }
        }
        // For allowed keys, pack bytes take priority over a disk file. Exists checks in the
        // opposite order.
        if (File.Exists(absPath)) return File.ReadAllBytes(absPath);
        return null;
    }

    public static string[] GetFiles(string absDir, string pattern = "*")
    {
        if (string.IsNullOrEmpty(absDir) || !Directory.Exists(absDir))
            return Array.Empty<string>();
        var pat = string.IsNullOrEmpty(pattern) ? "*" : pattern;
        // Disk only, with backslashes turned into forward slashes so the results match the key
        // format.
        return Directory.GetFiles(absDir, pat)
            .Select(f => f.Replace('\\', '/')).ToArray();
    }

    public static string[] GetDirectories(string absDir, string pattern = "*")
    {
        if (string.IsNullOrEmpty(absDir) || !Directory.Exists(absDir))
            return Array.Empty<string>();
        var pat = string.IsNullOrEmpty(pattern) ? "*" : pattern;
        return Directory.GetDirectories(absDir, pat)
            .Select(d => d.Replace('\\', '/')).ToArray();
    }
}
