/*
 * Maps relative paths found on disk back to manifest keys. On a case-insensitive file system the
 * lookup goes through an index that groups keys differing only in letter case; otherwise it falls
 * back to an exact, case-sensitive key lookup.
 */
namespace DORSAREN.Network;

using System.Collections.Generic;

/// <summary>
/// Runtime 磁盘路径与 manifest 逻辑键的反向映射（Windows / macOS 大小写与归一化差异安全）。
/// </summary>
public static class RuntimeManifestPathMapper
{
    /// <summary>
    /// For example, the keys "A/x.png" and "a/X.png" end up in one list under a single entry. Null
    /// or empty keys are skipped.
    /// </summary>
    public static Dictionary<string, List<string>> BuildCaseInsensitiveIndex(IReadOnlyDictionary<string, string>? manifest)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (manifest is null)
            return index;

        foreach (var logical in manifest.Keys)
        {
            if (string.IsNullOrEmpty(logical))
                continue;
            if (!index.TryGetValue(logical, out var list))
            {
                list = new List<string>(1);
                index[logical] = list;
            }

            list.Add(logical);
        }

        return index;
    }

    /// <summary>
    /// 将磁盘上已归一化的 <paramref name="diskRelPath"/> 解析为 0~多个 manifest 逻辑键。
    /// macOS HFS+/APFS case-insensitive 卷：相对路径可能因大小写碰撞解析为多个逻辑键，需全部校验或删除。
    /// </summary>
    public static bool TryResolveCandidates(
        IReadOnlyDictionary<string, string>? manifest,
        Dictionary<string, List<string>>? caseInsensitiveIndex,
        string diskRelPath,
        bool caseInsensitiveFileSystem,
        out string? exactLogicalKey,
        out IReadOnlyList<string>? caseInsensitiveCandidates)
    {
        if (caseInsensitiveFileSystem
            && caseInsensitiveIndex is not null
            && caseInsensitiveIndex.TryGetValue(diskRelPath, out var ciKeys)
            && ciKeys.Count > 0)
        {
            // An exact key is reported only when there is exactly one candidate; with several
            // colliding keys it is null and the caller gets them all.
            exactLogicalKey = ciKeys.Count == 1 ? ciKeys[0] : null;
            caseInsensitiveCandidates = ciKeys;
            return true;
        }

        // Reached whenever the case-insensitive lookup did not match; a null manifest matches
        // nothing here.
        if (manifest is not null && manifest.ContainsKey(diskRelPath))
        {
            exactLogicalKey = diskRelPath;
            caseInsensitiveCandidates = null;
            return true;
        }

        exactLogicalKey = null;
        caseInsensitiveCandidates = null;
        return false;
    }
}
