/*
 * Builds encyclopedia groups of reference items from GameData.Items, using a category config that
 * Init parses into static fields. BuildGroups returns an empty list until Init succeeds; Reset
 * restores the defaults. BuildGroups filters items and sorts them by id. Id-range definitions
 * claim their items first, then merge and sub-category definitions fill in config order. Every
 * unplaced item goes into one final fallback group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.Character.Data;
using DORSAREN.Network;
namespace DORSAREN;

/// <summary>
/// 「参考物品图鉴」数据源:分类/排除/兜底显示名由注入的分类配置 JSON 决定,
/// 物品按 GameData.Items 逐件归组(仅 id>=20000 的参考物品)。
/// </summary>
public static class OldItemEncyclopediaSource
{
    static bool _loaded;
    /// <summary>
    /// Config lower id bound; ids under 20000 are dropped anyway, so it only narrows the list above
    /// that.
    /// </summary>
    static int _minItemId;
    static string _otherGroup = "其他";
    static HashSet<int> _excludeCat = new();
    static List<ParsedOldItemCategoryGroup> _defs = new();

    /// <summary>复位注入态。</summary>
    public static void Reset()
    {
        _loaded = false;
        _minItemId = 0;
        _otherGroup = "其他";
        _excludeCat = new HashSet<int>();
        _defs = new List<ParsedOldItemCategoryGroup>();
    }

    /// <summary>
    /// 注入分类配置 JSON。
    /// JSON 解析 + 合法性校验委托给 <see cref="OldItemCategoryConfigParser"/>。
    /// 解析失败时不动现有注入态。
    /// </summary>
    public static bool Init(string json)
    {
        if (!OldItemCategoryConfigParser.TryParse(json, out var parsed))
        {
            GameLog.E("[OldItemEncy] Init · 空或非法分类配置 json · 保留旧分组并返回 false");
            return false;
        }
        // All fields are replaced together only after parsing succeeded, so a bad json leaves the
        // previous config fully in use.
        _minItemId = parsed.MinItemId;
        _otherGroup = parsed.OtherGroup;
        _excludeCat = parsed.ExcludeCat;
        _defs = parsed.Groups;
        _loaded = true;
        GameLog.D($"[OldItemEncy] Init · 分组={_defs.Count} 排除cat={_excludeCat.Count} min_id={_minItemId}"
                  + $"(参考物品 id>=20000)");
        return true;
    }

    /// <summary>
    /// IconKey takes the GameData.Items key while Name uses ShownName; a missing description
    /// becomes a placeholder tooltip.
    /// </summary>
    static EncyclopediaItem MakeItem(string name, ItemData it) => new()
    {
        Id = $"olditem_{it.Id}",
        Name = it.ShownName,
        IconKey = name,
        IconEmoji = "📦",
        Level = 0,
        LevelLabel = "",
        Tooltip = string.IsNullOrEmpty(it.Desc) ? "(暂无描述)" : it.Desc,
    };

    public static List<EncyclopediaGroup> BuildGroups()
    {
        var result = new List<EncyclopediaGroup>();
        if (!_loaded) { GameLog.E("[OldItemEncy] 未注入 · 参考物品返空"); return result; }
        var gd = GameData.Instance;
        if (gd == null || gd.Items.Count == 0) { GameLog.E("[OldItemEncy] GameData.Items 未就绪 · 参考物品返空"); return result; }

        // Candidates need an id of at least 20000 and at least the config minimum, and a category
        // that is not excluded; sorting by id keeps every category in ascending id order.
        var ordered = gd.Items.Where(kv => kv.Value.Id >= 20000 && !_excludeCat.Contains((int)kv.Value.Category) && !(kv.Value.Id < _minItemId)).OrderBy(kv => kv.Value.Id).ToList();
        // 编号区段先占位,按分类归组时只取区间外物品。
        var rangeUsed = new HashSet<int>();
        // Range items are claimed before the main loop, so merge and sub-category definitions skip
        // them even when they come earlier in the config; e.g. with a range of 20100 to 20199,
        // item 20150 goes only to the range group.
        foreach (var d in _defs.Where(d => d.IsIdRange))
            foreach (var kv in ordered)
                if (kv.Value.Id >= d.Lo && kv.Value.Id <= d.Hi) rangeUsed.Add(kv.Value.Id);
        // Ids put into any definition; whatever is left ends up in the fallback group.
        var placed = new HashSet<int>();

        foreach (var d in _defs)
        {
            var g = new EncyclopediaGroup { GroupName = d.Name };
            // The kind is checked in order: id range, then MergeCats, then SubCats; a definition
            // with none of these yields no group.
            if (d.IsIdRange)
            {
                var cat = new EncyclopediaCategory { Id = $"olditemrange_{d.Lo}", Name = d.Name };
                foreach (var kv in ordered) if (kv.Value.Id >= d.Lo && kv.Value.Id <= d.Hi) { cat.Items.Add(MakeItem(kv.Key, kv.Value)); placed.Add(kv.Value.Id); }
                if (cat.Items.Count > 0) g.Categories.Add(cat);
            }
            else if (d.MergeCats != null)
            {
                // 多个 cat 值合并为一个目录。
                var cat = new EncyclopediaCategory { Id = "olditemmerge_" + d.Name, Name = d.Name };
                foreach (var kv in ordered) { int c = (int)kv.Value.Category; if (d.MergeCats.Contains(c) && !rangeUsed.Contains(kv.Value.Id)) { cat.Items.Add(MakeItem(kv.Key, kv.Value)); placed.Add(kv.Value.Id); } }
                if (cat.Items.Count > 0) g.Categories.Add(cat);
            }
            else if (d.SubCats != null)
            {
                foreach (var (subs, subName) in d.SubCats)
                {
                    var cat = new EncyclopediaCategory { Id = "olditemcat_" + subName, Name = subName };
                    foreach (var kv in ordered) if (subs.Contains((int)kv.Value.Category) && !rangeUsed.Contains(kv.Value.Id)) { cat.Items.Add(MakeItem(kv.Key, kv.Value)); placed.Add(kv.Value.Id); }
                    if (cat.Items.Count > 0) g.Categories.Add(cat);
                }
            }
            // Empty categories and groups are dropped, so the result holds only groups that have
            // items, with the fallback group last.
            if (g.Categories.Count > 0) result.Add(g);
        }
        var other = new EncyclopediaCategory { Id = "olditemcat_other", Name = _otherGroup };
        foreach (var kv in ordered) if (!placed.Contains(kv.Value.Id)) other.Items.Add(MakeItem(kv.Key, kv.Value));
        if (other.Items.Count > 0)
            result.Add(new EncyclopediaGroup { GroupName = _otherGroup, Categories = { other } });
        GameLog.D($"[OldItemEncy] BuildGroups · 分组={result.Count} 候选={ordered.Count} 入组={placed.Count}"
                  + $"(参考物品 id>=20000)");
        return result;
    }
}
