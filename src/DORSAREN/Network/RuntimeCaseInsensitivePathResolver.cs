/*
 * Maps logical relative paths to physical ones so that paths differing only in letter case do not
 * land on the same file on a case-insensitive file system. A path that has a differently cased
 * twin among the manifest or index keys is stored under the reserved directory, inside a subfolder
 * named by eight hex digits of a hash of its exact spelling, so each spelling gets its own folder.
 * ResolvePrimaryRelPath runs the collision check and builds the path.
 * BuildIsolatedPhysicalToLogicalMap goes the other way, for both the directory form and the legacy
 * suffix form. The reserved-path predicates let callers pick out isolation output and metadata
 * files.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DORSAREN.Network;

/// <summary>
/// 大小写不敏感文件系统下（macOS HFS+ / Windows NTFS）逻辑路径隔离解析器。
///
/// 背景：若分片集合含 <c>Map/brick_scenerange.txt</c> 与 <c>Map/Brick_SceneRange.txt</c>，
/// 两者在大小写不敏感文件系统上解析为<b>同一物理文件</b>。
///
/// 策略：
///   * 探测大小写冲突（<see cref="HasCaseFoldingCollision"/>），将冲突路径
///     隔离落盘至 <c>_cs_iso/&lt;hash8&gt;/原始相对路径</c>。
///   * 无冲突路径落盘不变。
///   * 读取时用逻辑路径经 <see cref="ResolvePrimaryRelPath"/> 得到物理路径。
/// </summary>
public static class RuntimeCaseInsensitivePathResolver
{
    /// <summary>隔离目录保留名。</summary>
    public const string ReservedIsolationDirName = "_cs_iso";

    /// <summary>
    /// The trailing slash makes prefix checks match only entries inside the directory, not siblings
    /// such as "_cs_isoX/...".
    /// </summary>
    public const string ReservedIsolationPrefix = ReservedIsolationDirName + "/";

    /// <summary>兼容读取档 legacy 后缀（<c>fileCS_UI.__cs_&lt;hash8&gt;.png</c>）保留供一次性 FS 自愈归并。</summary>
    public const string LegacyCollisionSuffixMarker = ".__cs_";

    public static bool IsReservedInternalRelPath(string normalizedRelPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedRelPath))
        {
            return false;
        }

        // Only the first segment is compared, case-insensitively. For example,
        // "\_CS_ISO\ab12cd34\x.png" becomes "_CS_ISO/ab12cd34/x.png", its head is "_CS_ISO", and
        // the method returns true. A top-level "_manifest.json", or a directory of that name, also
        // counts.
        string r = normalizedRelPath.Trim().Replace('\\', '/').TrimStart('/');
        int slash = r.IndexOf('/');
        string head = slash >= 0 ? r.Substring(0, slash) : r;
        return string.Equals(head, ReservedIsolationDirName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(head, "_manifest.json", StringComparison.OrdinalIgnoreCase)
               || string.Equals(head, "_verified_index.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 构建受保护目录隔离物理路径：<c>_cs_iso/&lt;hash8&gt;/原始相对路径</c>。
    /// hash8 = SHA256(UTF-8(原始相对路径)) 前 4 字节 → 8 位小写十六进制。
    /// </summary>
    public static string BuildIsolatedRelPath(string cleanRel)
    {
        if (string.IsNullOrEmpty(cleanRel))
        {
            // A null or empty input is returned unchanged rather than hashed.
            return cleanRel;
        }

        // The hash is taken over the exact, case-sensitive path, so "Map/a.txt" and "Map/A.txt"
        // get different folders. Four bytes give eight lowercase hex digits.
        string hash8 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanRel)).AsSpan(0, 4)).ToLowerInvariant();
        return ReservedIsolationPrefix + hash8 + "/" + cleanRel;
    }

    /// <summary>旧版（文件名后缀）隔离落盘路径（仅用作归并）。</summary>
    public static string BuildLegacyIsolatedRelPath(string cleanRel)
    {
        if (string.IsNullOrEmpty(cleanRel)) return cleanRel;
        string hash8 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanRel)).AsSpan(0, 4)).ToLowerInvariant();
        int lastSlash = cleanRel.LastIndexOf('/');
        string directory = lastSlash >= 0 ? cleanRel.Substring(0, lastSlash + 1) : string.Empty;
        string file = lastSlash >= 0 ? cleanRel.Substring(lastSlash + 1) : cleanRel;
        // For example, "UI/icon.png" becomes "UI/icon.__cs_<hash8>.png". Because dot must be
        // greater than zero, a name like ".cfg" or one without an extension gets the marker
        // appended at the end.
        int dot = file.LastIndexOf('.');
        if (dot > 0)
        {
            string stem = file.Substring(0, dot);
            string ext = file.Substring(dot);
            return directory + stem + LegacyCollisionSuffixMarker + hash8 + ext;
        }

        return directory + file + LegacyCollisionSuffixMarker + hash8;
    }

    public static bool IsReservedIsolationDirRelPath(string relPath)
    {
        if (string.IsNullOrEmpty(relPath))
        {
            return false;
        }

        string n = relPath.Replace('\\', '/').TrimStart('/');
        return n.StartsWith(ReservedIsolationPrefix, StringComparison.OrdinalIgnoreCase)
               || string.Equals(n, ReservedIsolationDirName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>识别磁盘隔离物理落点（含 _cs_iso/ 目录落点、legacy 后缀残留）。</summary>
    public static bool IsIsolatedPhysicalRelPath(string relPath)
    {
        if (string.IsNullOrEmpty(relPath))
        {
            return false;
        }

        string n = relPath.Replace('\\', '/').TrimStart('/');
        if (IsReservedIsolationDirRelPath(n))
        {
            return true;
        }

        // Legacy detection is only a case-insensitive substring test, so the marker anywhere in
        // the path counts.
        return n.Contains(LegacyCollisionSuffixMarker, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 大小写不敏感比较下的路径碰撞：<paramref name="cleanRel"/> 与
    /// 已知逻辑路径忽略大小写相同（<c>Map/brick_scenerange.txt</c> vs
    /// <c>Map/Brick_SceneRange.txt</c>）但非严格相同。
    /// </summary>
    public static bool HasCaseFoldingCollision(string cleanRel,
        IEnumerable<string> manifestKeys,
        IEnumerable<string> indexKeys)
    {
        if (string.IsNullOrEmpty(cleanRel))
        {
            return false;
        }

        if (manifestKeys != null)
        {
            foreach (string k in manifestKeys)
            {
                // An exact match is the path itself and is skipped. Only a key equal under case
                // folding but spelled differently is a collision, so both members of a pair see
                // each other and both get isolated.
                if (!string.Equals(k, cleanRel, StringComparison.Ordinal)
                    && string.Equals(k, cleanRel, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        if (indexKeys != null)
        {
            foreach (string k in indexKeys)
            {
                if (!string.Equals(k, cleanRel, StringComparison.Ordinal)
                    && string.Equals(k, cleanRel, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 选出物理相对路径：存在大小写碰撞时指向**隔离落点**（逻辑
    /// <c>Map/Brick_SceneRange.txt</c> 映射至 <c>_cs_iso/&lt;hash8&gt;/Map/Brick_SceneRange.txt</c>）；
    /// 大小写敏感系统或无碰撞 时恒等。
    /// </summary>
    public static string ResolvePrimaryRelPath(string cleanRel, bool caseInsensitiveFileSystem,
        IEnumerable<string> manifestKeys,
        IEnumerable<string> indexKeys)
    {
        // On a case-sensitive file system, distinct spellings are already distinct files, so the
        // logical path is used as is.
        if (!caseInsensitiveFileSystem)
        {
            return cleanRel;
        }

        if (!HasCaseFoldingCollision(cleanRel, manifestKeys, indexKeys))
        {
            return cleanRel;
        }

        return BuildIsolatedRelPath(cleanRel);
    }

    /// <summary>
    /// 隔离物理落点 → 逻辑相对路径的映射
    /// （目录隔离 <c>_cs_iso/&lt;hash8&gt;/原始路径</c> + legacy <c>stem.__cs_&lt;hash8&gt;.ext</c>）。
    /// </summary>
    public static Dictionary<string, string> BuildIsolatedPhysicalToLogicalMap(IReadOnlyDictionary<string, string> manifest)
    {
        if (manifest != null)
        {
            // A null manifest yields an empty case-insensitive map.
            return BuildIsolatedPhysicalToLogicalMap(manifest.Keys);
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static Dictionary<string, string> BuildIsolatedPhysicalToLogicalMap(IEnumerable<string> logicalKeys)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (logicalKeys == null)
        {
            return map;
        }

        foreach (string lk in logicalKeys)
        {
            if (string.IsNullOrEmpty(lk))
            {
                continue;
            }

            // Entries are added for every key, not only colliding ones. Each key maps both its
            // directory form and its legacy form back to itself, and the case-insensitive map
            // tolerates physical paths read back in any casing.
            map[BuildIsolatedRelPath(lk)] = lk;
            map[BuildLegacyIsolatedRelPath(lk)] = lk;
        }

        return map;
    }
}
