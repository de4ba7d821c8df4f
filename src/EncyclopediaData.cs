/*
 * Holds the encyclopedia tab list and default tab index parsed from the server's tabs.config.json
 * text, and builds group lists per source type on demand. Parsing goes through
 * EncyclopediaTabConfigValidator and yields fresh tab objects. InitTabs replaces the stored state
 * only after a successful parse. BuildGroupsFor dispatches a source type to its source class and
 * caches the result by source type, and InitTabs, ClearGroupCache and Reset all empty that cache.
 */
using System.Collections.Generic;
using DORSAREN.Data;
using DORSAREN.Network; // EncyclopediaTabConfigValidator
using DORSAREN;

/// <summary>
/// Tab 数据加载到内存后的表示。
/// - tabs.config.json 由服务端下发
/// - DefaultTabIdx 默认值 0
/// </summary>
public class EncyclopediaTabData
{
    public string Id;
    public string Name;
    /// <summary>
    /// The parser always sets this to false.
    /// </summary>
    public bool IsPlaceholder;
    public string SourceType;  // "pet"/"skill"/"item"/"item_official"/"equip"/"item_legacy"/"status"
    /// <summary>
    /// Parsing leaves this list empty.
    /// </summary>
    public List<EncyclopediaGroup> Groups = new();
}

public static class EncyclopediaData
{
    public static List<EncyclopediaTabData> Tabs { get; private set; } = new();
    /// <summary>服务端 tabs.config.json 的 default_tab_idx</summary>
    public static int DefaultTabIdx { get; private set; } = 0;

    /// <summary>纯解析 tabs.config.json 文本（无副作用）</summary>
    public static bool TryParseTabsConfig(string tabsConfigJson, out List<EncyclopediaTabData> parsedTabs, out int parsedDefaultTabIdx)
    {
        // The outputs are set before validation, so a false return still hands callers an empty
        // list and index 0 rather than null.
        parsedTabs = new List<EncyclopediaTabData>();
        parsedDefaultTabIdx = 0;
        if (!EncyclopediaTabConfigValidator.TryParseTabsJson(tabsConfigJson, out var parsedEntries, out var defaultTabIdx)) return false;
        var list = new List<EncyclopediaTabData>(parsedEntries.Count);
        foreach (var pe in parsedEntries)
        {
            // Each entry copies only Id, Name and SourceType.
            list.Add(new EncyclopediaTabData { Id = pe.Id, Name = pe.Name, SourceType = pe.SourceType, IsPlaceholder = false });
        }
        parsedTabs = list; parsedDefaultTabIdx = defaultTabIdx; return true;
    }

    public static bool InitTabs(string tabsConfigJson)
    {
        // 服务端决定 Tab 配置 · 客户端零硬编码
        // 说明：必须先 try 解读 · 校验通过再覆盖；解析失败保留旧 Tabs（避免客户端 Tabs 被空覆盖）
        if (!TryParseTabsConfig(tabsConfigJson, out var tmpTabs, out var tmpDefaultTabIdx))
        {
            GameLog.E("[EncyclopediaData] InitTabs · 空或畸形 tabs.config.json · 保留旧列表并返回 false");
            return false;
        }
        // New list objects are assigned rather than the old list being mutated.
        Tabs = tmpTabs; DefaultTabIdx = tmpDefaultTabIdx;
        // 新配置下发后必须显式清 _groupCache · 否则同 sourceType key 仍返旧 groups
        _groupCache.Clear();
        GameLog.D($"[EncyclopediaData] InitTabs · tabs={Tabs.Count} default_tab_idx={DefaultTabIdx}(PM 2026-05-26 服务端配置)");
        return true;
    }

    public static void ClearGroupCache() => _groupCache.Clear();
    /// <summary>
    /// 清空内存 Tab 列表，DefaultTabIdx 归 0 · _groupCache 同步清。
    /// </summary>
    public static void Reset()
    {
        // A new empty list is assigned instead of clearing the old one.
        Tabs = new List<EncyclopediaTabData>(); DefaultTabIdx = 0;
        _groupCache.Clear();
    }

    // 按 sourceType 缓存已构建的 Groups
    private static readonly Dictionary<string, List<EncyclopediaGroup>> _groupCache = new();

    /// <summary>按 Tab SourceType 返回 Groups（结果按 sourceType 缓存）。</summary>
    public static List<EncyclopediaGroup> BuildGroupsFor(string sourceType)
    {
        // A cache hit returns the same list instance every time, so changes a caller makes to it
        // persist in the cache; a null sourceType throws from the dictionary lookup.
        if (_groupCache.TryGetValue(sourceType, out var cached)) return cached;
        var result = BuildGroupsRaw(sourceType);
        // Empty results for "pet" or unknown types are cached as well, so the unknown-type error
        // is logged once per type until the cache is cleared.
        _groupCache[sourceType] = result;
        return result;
    }

    private static List<EncyclopediaGroup> BuildGroupsRaw(string sourceType)
    {
        switch (sourceType)
        {
            case "item": return ItemEncyclopediaSource.BuildGroups();             // 道具
            case "item_official": return OfficialItemEncyclopediaSource.BuildGroups();    // 新道具
            case "item_legacy": return OldItemEncyclopediaSource.BuildGroups();   // 老道具
            case "equip": return EquipEncyclopediaSource.BuildGroups();
            // The "pet" source type always yields an empty list.
            case "pet": return new List<EncyclopediaGroup>();                     // 宠物 · 返空
            case "skill": return SkillEncyclopediaSource.BuildGroups();           // 法术
            case "status": return StatusEncyclopediaSource.BuildGroups();         // 状态
            default:
                // Any unrecognized source type logs an error and returns an empty list.
                GameLog.E($"[EncyclopediaData] 未知 source_type={sourceType} · 返空");
                return new List<EncyclopediaGroup>();
        }
    }
}
