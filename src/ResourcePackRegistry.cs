/*
 * Resolves named resource packs to cached WdfReader indexes under client/assets, and serves entry
 * bytes, existence checks and file slices from them. Plain lookups take an official reference from
 * OfficialAssetLibrary first, then a "_补充" supplement overlay, then the main wdf pack. Skin
 * lookups walk a test override root, then wdf, then skin, then resource/optional_skin. All readers
 * live in two dictionaries guarded by one lock, and each hit adds its length to a session-wide
 * byte counter. A one-shot background prewarm opens the same indexes during the login screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public static class ResourcePackRegistry
{
    // 官方包名常量
    public const string ItemIcon = "道具图标";
    public const string SkillIcon = "技能图标";
    public const string SkillFx = "技能特效";
    public const string SkillSfx = "技能音效";
    public const string StatusAnim = "状态动画";
    public const string MapFx = "地图特效";
    public const string ClassicUI = "经典UI";
    public const string SceneMap = "场景地图";
    public const string NpcPortrait = "对话立绘";

    // =========================================================================
    // 监控口径:会话内累计读取字节数（稳态指标，用于与未优化版本对比内存/I-O 节省）。
    // 只在包条目命中时累计。
    // =========================================================================
    private static long _totalBytesRead;
    /// <summary>
    /// Zero until the first call to PrewarmLoginOverworldPacksAsync swaps it to 1 with
    /// CompareExchange; nothing resets it, so later calls in the session return at once.
    /// </summary>
    private static int _loginOverworldPrewarmStarted;
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read whole, because the counter is added to from
    /// background threads as well.
    /// </summary>
    public static long TotalBytesRead => System.Threading.Interlocked.Read(ref _totalBytesRead);
    internal static void RecordBytesRead(long bytes)
    {
        // Zero and negative sizes are dropped, so an empty entry never changes the counter; every
        // caller passes the length of bytes it is about to return.
        if (bytes <= 0)
        {
            return;
        }
        System.Threading.Interlocked.Add(ref _totalBytesRead, bytes);
    }

    // 按 "目录/包名"（不含扩展名）缓存的包索引表
    private static readonly Dictionary<string, WdfReader> _packs = new Dictionary<string, WdfReader>();
    /// <summary>
    /// One lock guards both _packs and _supPacks and stays held while a WdfReader is built, so two
    /// threads asking for the same pack open it once and the second gets the cached reader.
    /// </summary>
    private static readonly object _packLock = new object();

    // 登录后大世界的 WDF 包索引与模型索引仍可能是第一次进地图才冷读。只预热目录/索引，
    // 不解码整张图或整包贴图，避免把开销从登录页转移成地图里的画面卡顿。
    private static readonly string[] LoginOverworldPrewarmPacks = new[]
    {
        "道具图标",
        "场景地图",
        "官服地图高清图块",
        "技能特效_补充",
        "基础HD_共用",
    };

    /// <summary>
    /// 读取并缓存 client/assets/{folder}/{pack}.wdf 的包索引；包无效时也缓存，
    /// 仅 wdf 目录下的失败会记错误日志。
    /// </summary>
    private static WdfReader GetOrLoadPack(string pack, string folder = "wdf")
    {
        // The key joins folder and pack, so "wdf/道具图标" and "skin/道具图标" are separate cache entries
        // that can both be loaded.
        string key = folder + "/" + pack;
        lock (_packLock)
        {
            if (_packs.TryGetValue(key, out var r)) return r;
            string p = AssetPaths.ClientAsset(key + ".wdf");
            var reader = new WdfReader(p);
            // The reader is stored whether or not it is valid, so a missing or broken pack is
            // opened only once per key and later calls get the same invalid reader back.
            _packs[key] = reader;
            if (reader.IsValid)
            {
                GameLog.I($"[ResourcePackRegistry] 包加载 ✓ {pack}.wdf · {reader.AllHashes().Count()} 条");
            }
            else if (folder == "wdf")
            {
                // Only the wdf folder logs an error; an invalid skin-folder pack is cached without
                // a log line.
                GameLog.E("[ResourcePackRegistry] 包加载失败: " + p + "(发布版应存 · 编辑器期靠 loader 散装回退)");
            }
            return reader;
        }
    }

    /// <summary>
    /// 可选皮肤包根目录覆写（仅测试使用）。设置后 HasSkin/GetSkin 优先在此根目录下查找 {pack}.wdf，
    /// 未命中再按常规优先级继续查找。
    ///</summary>
    internal static string OptionalSkinRootOverrideForTesting { get; set; }

    /// <summary>
    /// 测试用：清空可选皮肤包的 WDF 索引缓存，使后续 HasSkin/GetSkin 重新读取。
    /// </summary>
    internal static void ClearOptionalSkinPackCacheForTesting()
    {
        // 把所有 optional_skin 前缀的缓存包关闭、删除，使后续 GetOrLoad 重新读取
        lock (_packLock)
        {
            // Keys are collected first because entries cannot be removed from a Dictionary while
            // it is being enumerated.
            var toRemove = new List<string>();
            foreach (var kv in _packs)
            {
                if (kv.Key.StartsWith("optional_skin/", StringComparison.Ordinal))
                    toRemove.Add(kv.Key);
            }
            foreach (var key in toRemove)
            {
                if (_packs.TryGetValue(key, out var r))
                {
                    // Each optional skin reader is disposed before removal, so the next lookup
                    // through GetOrLoadOptionalSkinPack opens a new one from disk.
                    r?.Dispose();
                    _packs.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// 可选皮肤包专用：按给定磁盘路径读取并以 "optional_skin/{pack}" 缓存包索引。
    /// </summary>
    private static WdfReader GetOrLoadOptionalSkinPack(string pack, string optPath)
    {
        // The key holds only the pack name, not optPath, so the override root and
        // resource/optional_skin share one slot: whichever path is opened first for a pack is
        // returned for both until ClearOptionalSkinPackCacheForTesting removes it.
        string key = "optional_skin/" + pack;
        lock (_packLock)
        {
            if (!_packs.TryGetValue(key, out var r))
            {
                r = new WdfReader(optPath);
                _packs[key] = r;
            }
            return r;
        }
    }

    /// <summary>
    /// true 当按皮肤查找优先级找到的某个包含有该条目。
    /// 优先级：测试覆写根 → wdf/{pack}.wdf → skin/{pack}.wdf → resource/optional_skin/{pack}.wdf。
    /// </summary>
    public static bool HasSkin(string pack, uint entry)
    {
        if (string.IsNullOrEmpty(pack)) return false;
        // Entry ids become eight upper-case hex digits, so entry 0x1F becomes "0x0000001F", the
        // same form GetSkin and GetByUid build.
        string key = $"0x{entry:X8}";

        // 测试用：优先用注入的 optional_skin 根目录
        string overrideRoot = OptionalSkinRootOverrideForTesting;
        if (!string.IsNullOrEmpty(overrideRoot))
        {
            string subtreePath = System.IO.Path.Combine(overrideRoot, pack + ".wdf");
            // Each source is checked with File.Exists before a reader is built, so an absent file
            // never gets cached as an invalid pack by a skin lookup.
            if (System.IO.File.Exists(subtreePath))
            {
                var reader2 = GetOrLoadOptionalSkinPack(pack, subtreePath);
                if (reader2.IsValid && reader2.Contains(key)) return true;
            }
        }

        // 1)主数据目录装备包: client/assets/wdf/{pack}.wdf/0x{entry}.wdf
        if (System.IO.File.Exists(AssetPaths.ClientAsset("wdf/" + pack + ".wdf")))
        {
            var dataR = GetOrLoadPack(pack, "wdf");
            // A valid pack that lacks the entry falls through to the next source rather than
            // ending the search.
            if (dataR.IsValid && dataR.Contains(key)) return true;
        }
        // 1.5) legacy skin 目录: client/assets/skin/{pack}.wdf/0x{entry}.wdf
        if (System.IO.File.Exists(AssetPaths.ClientAsset("skin/" + pack + ".wdf")))
        {
            var skinR = GetOrLoadPack(pack, "skin");
            if (skinR.IsValid && skinR.Contains(key)) return true;
        }
        // 2) 兜底路径: resource/optional_skin/…
        string resourcePath = System.IO.Path.Combine(AssetPaths.Root, "resource", "optional_skin", pack + ".wdf");
        if (System.IO.File.Exists(resourcePath))
        {
            var optR3 = GetOrLoadOptionalSkinPack(pack, resourcePath);
            if (optR3.IsValid && optR3.Contains(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// 按与 HasSkin 相同的优先级读取皮肤条目字节。
    /// </summary>
    public static byte[] GetSkin(string pack, uint entry)
    {
        // An empty pack name returns null here, matching HasSkin's false.
        if (string.IsNullOrEmpty(pack)) return null;
        string key = $"0x{entry:X8}";

        string overrideRoot = OptionalSkinRootOverrideForTesting;
        if (!string.IsNullOrEmpty(overrideRoot))
        {
            string subtreePath = System.IO.Path.Combine(overrideRoot, pack + ".wdf");
            if (System.IO.File.Exists(subtreePath))
            {
                var r = GetOrLoadOptionalSkinPack(pack, subtreePath);
                if (r.IsValid)
                {
                    var d = r.GetRaw(key);
                    // Bytes are counted only on a hit; a null from GetRaw moves on to the next
                    // source in the same order HasSkin uses.
                    if (d != null) { RecordBytesRead(d.Length); return d; }
                }
            }
        }

        if (System.IO.File.Exists(AssetPaths.ClientAsset("wdf/" + pack + ".wdf")))
        {
            var dataR = GetOrLoadPack(pack, "wdf");
            if (dataR.IsValid)
            {
                var d = dataR.GetRaw(key);
                if (d != null) { RecordBytesRead(d.Length); return d; }
            }
        }
        if (System.IO.File.Exists(AssetPaths.ClientAsset("skin/" + pack + ".wdf")))
        {
            var skinR = GetOrLoadPack(pack, "skin");
            if (skinR.IsValid)
            {
                var d = skinR.GetRaw(key);
                if (d != null) { RecordBytesRead(d.Length); return d; }
            }
        }
        string resourcePath = System.IO.Path.Combine(AssetPaths.Root, "resource", "optional_skin", pack + ".wdf");
        if (System.IO.File.Exists(resourcePath))
        {
            var optR3 = GetOrLoadOptionalSkinPack(pack, resourcePath);
            if (optR3.IsValid)
            {
                var d = optR3.GetRaw(key);
                if (d != null) { RecordBytesRead(d.Length); return d; }
            }
        }
        // Null means no source in the order held the entry, which includes the case where every
        // file was missing.
        return null;
    }

    /// <summary>
    /// 条目是否存在：官方引用走官方资源库；否则先查补充覆盖层 client/assets/wdf/{包名}_补充.wdf，再查主包。
    /// </summary>
    public static bool Has(string pack, string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        // Official references are answered only by OfficialAssetLibrary; a reference it lacks
        // yields false, and the packs are never consulted.
        if (OfficialAssetLibrary.IsReference(fileName))
            return OfficialAssetLibrary.ContainsReference(fileName);
        var sup = TryLoadSupplement(pack);
        if (sup != null && sup.Contains(fileName)) return true;
        // The folder defaults to "wdf"; a missing main pack is cached as an invalid reader and
        // yields false.
        var r = GetOrLoadPack(pack);
        return r != null && r.IsValid && r.Contains(fileName);
    }

    /// <summary>
    /// Builds the same "0x" plus eight hex digits key as the skin lookups, then goes through Get,
    /// so the supplement overlay and byte counting both apply.
    /// </summary>
    public static byte[] GetByUid(string packName, uint entryUid)
        => string.IsNullOrEmpty(packName) ? null : Get(packName, $"0x{entryUid:X8}");

    /// <summary>包是否可用(WDF 索引包存在且合法)。</summary>
    public static bool PackValid(string pack)
    {
        // Asking loads and caches the main pack as a side effect, and the first call logs an error
        // if the pack is invalid.
        var r = GetOrLoadPack(pack);
        return r != null && r.IsValid;
    }

    /// <summary>
    /// 登录空闲期在后台预热大世界常用包索引（含补充覆盖层）与模型索引；整个会话只启动一次。
    /// </summary>
    public static void PrewarmLoginOverworldPacksAsync()
    {
        // Only the caller that swaps 0 to 1 goes on; concurrent or later callers see 1 and return
        // without starting a second task.
        if (System.Threading.Interlocked.CompareExchange(ref _loginOverworldPrewarmStarted, 1, 0) != 0)
        {
            return;
        }
        // 在调用线程上先解析路径配置，后台线程只做读包
        _ = AssetPaths.Root;
        _ = AssetPaths.IsBranchWdfOverlayEnabled;
        _ = AssetPaths.WdfOverlayDir;
        // The task is neither awaited nor returned, so callers get no completion signal; the final
        // log line is the only sign that it finished.
        System.Threading.Tasks.Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                foreach (string pack in LoginOverworldPrewarmPacks)
                {
                    try
                    {
                        // A pack whose name already ends in _补充 is itself an overlay file, so a
                        // supplement lookup would ask for a "_补充_补充" file; for "技能特效_补充" this step
                        // is skipped.
                        if (!pack.EndsWith("_补充", StringComparison.Ordinal))
                        {
                            TryLoadSupplement(pack);
                        }
                        // This pack is loaded from wdf or skin, whichever exists first in that
                        // order; when neither exists, nothing is cached for it.
                        if (pack == "基础HD_共用")
                        {
                            if (System.IO.File.Exists(AssetPaths.ClientAsset("wdf/" + pack + ".wdf")))
                                GetOrLoadPack(pack, "wdf");
                            else if (System.IO.File.Exists(AssetPaths.ClientAsset("skin/" + pack + ".wdf")))
                                GetOrLoadPack(pack, "skin");
                        }
                        else
                        {
                            // Other packs always go through the wdf folder, so a missing one is
                            // cached as invalid and logs its load error here during prewarm.
                            GetOrLoadPack(pack, "wdf");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-pack catch skips one failing pack with a warning, while the rest
                        // of the list and ModelFS still run.
                        GameLog.W("[ResourcePackRegistry] 登录预热 " + pack + " 跳过: " + ex.Message);
                    }
                }
                try
                {
                    ModelFS.Prewarm();
                }
                catch (Exception ex)
                {
                    GameLog.W("[ResourcePackRegistry] 登录预热 ModelFS 跳过: " + ex.Message);
                }
                // The elapsed time covers every pack and ModelFS.Prewarm, including the ones that
                // were skipped.
                GameLog.I($"[ResourcePackRegistry] 登录空闲期大世界 WDF 索引后台预热完成 · 耗时={sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                GameLog.W("[ResourcePackRegistry] 登录后台预热异常: " + ex.Message);
            }
        });
    }

    // =========================================================================
    //  补充覆盖层: client/assets/wdf/{包名}_补充.wdf 单文件包。
    //  存在且合法时，其中的条目优先于主包；不存在则自动退化到主包。
    //  结果(包括"不存在")按包名缓存。
    // =========================================================================
    private static readonly Dictionary<string, WdfReader> _supPacks = new Dictionary<string, WdfReader>();

    // 补充覆盖层包(client/assets/wdf/包名_补充.wdf, 存在才读)。
    private static WdfReader TryLoadSupplement(string pack)
    {
        // The key is the pack name plus "_补充", which is also the file name, so "场景地图" maps to
        // wdf/场景地图_补充.wdf.
        string key = pack + "_补充";
        lock (_packLock)
        {
            if (_supPacks.TryGetValue(key, out var existing)) return existing;
            string p = AssetPaths.ClientAsset("wdf/" + key + ".wdf");
            var reader = new WdfReader(p);
            // A missing or invalid overlay is stored as null, so its absence is remembered and
            // callers test for null rather than IsValid.
            var rr = reader.IsValid ? reader : null;
            _supPacks[key] = rr;
            if (rr != null)
                GameLog.I($"[ResourcePackRegistry] 补充覆盖层 ✓ {key}.wdf · "
                        + $"{reader.AllHashes().Count()} 条(优先)");
            return rr;
        }
    }

    /// <summary>
    /// Lookup order is official reference, then supplement overlay, then main wdf pack; a hit in an
    /// earlier source hides the same file name in later ones.
    /// </summary>
    public static byte[] Get(string pack, string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        // 官方引用直接由官方资源库读取，不回退到包内查找。
        if (OfficialAssetLibrary.IsReference(fileName))
        {
            // Official references never fall back to packs, so a null here is the final answer.
            return OfficialAssetLibrary.ReadReference(fileName);
        }

        // 补充覆盖层优先。
        var sup = TryLoadSupplement(pack);
        if (sup != null)
        {
            var raw = sup.GetRaw(fileName);
            if (raw != null)
            {
                RecordBytesRead(raw.Length);
                GameLog.D($"[补充命中] {pack}_补充 · {fileName} → bytes={raw.Length}");
                return raw;
            }
        }

        var r = GetOrLoadPack(pack);
        // A missing or invalid main pack returns null without a miss log; only a valid pack that
        // lacks the entry logs 包未命中.
        if (r == null || !r.IsValid) return null;
        var bytes = r.GetRaw(fileName);
        if (bytes == null)
        {
            GameLog.D($"[包未命中] {pack} · {fileName}");
            return null;
        }
        RecordBytesRead(bytes.Length);
        GameLog.D($"[包命中] {pack} · {fileName} → bytes={bytes.Length}");
        return bytes;
    }

    /// <summary>
    /// 把资源路径转成 client/assets/ 之后的相对路径(如 res://client/assets/wdf/生物模型.wdf/0x12345678.wdf → wdf/生物模型.wdf/0x12345678.wdf)。
    /// 不含 client/assets/ 时去掉 res:// 前缀与开头的 '/' 后返回。
    /// </summary>
    public static string KeyFromAssetPath(string p)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(p)) return p;
        // 先规范分隔符（'\' → '/'），再切 client/assets/ 根。
        var normalized = p.Replace('\\', '/');
        // The match ignores case and takes the first occurrence, so
        // "C:\Game\Client\Assets\wdf\a.wdf" is normalized to "C:/Game/Client/Assets/wdf/a.wdf" and
        // yields "wdf/a.wdf".
        int idx = normalized.IndexOf("client/assets/", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            return normalized.Substring(idx + "client/assets/".Length);  // "client/assets/" 之后
        // 兼容: 不含 client/assets/ 时剥掉 res:// 前缀
        if (normalized.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring(6);
        return normalized.TrimStart('/');
    }

    /// <summary>
    /// 从包获取条目的零拷贝切片(磁盘路径 + 偏移 + 长度)。
    /// relativeKey 为 "0xCC1F87FF" 这种 WDF 内相对路径。
    /// wdfDiskPath 为包 WDF 文件路径。包或条目缺失时返回 false，输出为 null/0。
    /// </summary>
    public static bool TryGetSlice(string packName, string relativeKey, out string wdfDiskPath, out ulong offset, out ulong size)
    {
        // wdfDiskPath is assigned only on success, so every false return leaves it null; the
        // empty-argument return also leaves offset and size at 0.
        wdfDiskPath = null;
        offset = 0;
        size = 0;
        if (string.IsNullOrEmpty(packName) || string.IsNullOrEmpty(relativeKey)) return false;

        // 先查补充覆盖层
        var sup = TryLoadSupplement(packName);
        // The overlay wins here as it does in Get, so a slice and Get for the same key read from
        // the same file.
        if (sup != null && sup.TryGetSlice(relativeKey, out offset, out size))
        {
            // The path is rebuilt with the same ClientAsset pattern that TryLoadSupplement opened,
            // so the offset and size belong to this file.
            wdfDiskPath = AssetPaths.ClientAsset("wdf/" + packName + "_补充.wdf");
            return true;
        }

        // 再查主包（wdf/ 目录）
        var r = GetOrLoadPack(packName, "wdf");
        if (r != null && r.IsValid)
        {
            if (r.TryGetSlice(relativeKey, out offset, out size))
            {
                wdfDiskPath = AssetPaths.ClientAsset("wdf/" + packName + ".wdf");
                return true;
            }
        }

        return false;
    }
}
