using System.Text.Json;

/// <summary>
/// 物品查看 (Root 1/03 ②)· 改动 Ⅰ1-Z2-026-P8 (2026-05-25)
///
/// PM 22:30 拍: 服务端为 SSOT · 唯一来源 = GameData.Items(服务端 items.config + 服务端 item.ini)
///              tag schema 由服务端 `item config` / `物品_tags.config` 下发 · 客户端零硬编码
///              in_encyclopedia 归 server-only 字段 · 客户端只读展示
///
/// state model: **multi-tag AND 命中**(PM 05-26 4:42):
///   - 子类 filter = List<string> · 该子类可有 1-N 个 tag
///   - 物品命中条件 = filter 子集 ⊆ 物品 tags (AND 语义)
/// </summary>
public static class ItemEncyclopediaSource
{
    private sealed class CatDef { public string Name = ""; public HashSet<string> Filter = new(); }
    private sealed class GroupDef { public string Name = ""; public List<CatDef> Categories = new(); }
    private static bool _loaded;
    // PM 2026-05-26 ECS 迁移 · 静态列表保留 · 走原 Init API · 与 server tags.config 解析 sync

    public static void Reset() { _loaded = false; _groups.Clear(); }
    private static readonly List<GroupDef> _groups = new();

    /// <summary>PM 2026-05-26 · ECS 迁移 · 公共静态预校验 · job 内 Validate 用 · 与 TryInit 同 parser</summary>
    public static bool TryValidate(string tagsConfigJson) => TryParseGroups(tagsConfigJson, out _);

    /// <summary>PM 2026-05-26 · ECS 迁移 · 静态列表 Init 仍走 TryParseGroups 解析后 assign · 0 行为改</summary>
    public static bool TryInit(string tagsConfigJson)
    {
        // Parsing happens before the live list is touched, so a rejected config leaves the
        // previous groups and the loaded flag as they were.
        if (!TryParseGroups(tagsConfigJson, out var newGroups)) return false;
        // Clear then refill keeps the same list instance and replaces the earlier contents instead
        // of adding to them.
        _groups.Clear();
        _groups.AddRange(newGroups);
        _loaded = true;
        GameLog.D($"[ItemEncy] Init · multi-tag schema · 分组={_groups.Count} 总子类={_groups.Sum(g => g.Categories.Count)}(PM 2026-05-26)");
        return true;
    }

    /// <summary>PM 2026-05-26 ECS 迁移 · 抽 Validate ⊥ Apply · 服务端 tags.config/item.config 解析 + 校验不改 static</summary>
    private static bool TryParseGroups(string tagsConfigJson, out List<GroupDef> parsedGroups)
    {
        parsedGroups = new List<GroupDef>();
        // Null, empty or whitespace input is rejected before JSON parsing is attempted.
        if (string.IsNullOrWhiteSpace(tagsConfigJson))
        {
            GameLog.E("[ItemEncy] TryParseGroups · 空 json · 拒收");
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(tagsConfigJson);
            var root = doc.RootElement;
            // Any element of the wrong shape rejects the whole config. No partial schema is ever
            // applied.
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("百科分组", out var groupsArr) || groupsArr.ValueKind != JsonValueKind.Array) return false;
            foreach (var g in groupsArr.EnumerateArray())
            {
                if (g.ValueKind != JsonValueKind.Object) return false;
                if (!g.TryGetProperty("组", out var gname) || gname.ValueKind != JsonValueKind.String) return false;
                var grp = new GroupDef { Name = gname.GetString() ?? "" };
                if (string.IsNullOrWhiteSpace(grp.Name)) return false;
                // A group without "子类" is accepted with no categories. BuildGroups later drops it
                // because it has no hits.
                if (g.TryGetProperty("子类", out var cats))
                {
                    if (cats.ValueKind != JsonValueKind.Array) return false;
                    foreach (var c in cats.EnumerateArray())
                    {
                        if (c.ValueKind != JsonValueKind.Object) return false;
                        if (!c.TryGetProperty("名", out var cname) || cname.ValueKind != JsonValueKind.String) return false;
                        var cat = new CatDef { Name = cname.GetString() ?? "" };
                        if (string.IsNullOrWhiteSpace(cat.Name)) return false;
                        // A category without "filter" keeps an empty filter. An empty set is a
                        // subset of every tag set, so it matches every candidate.
                        if (c.TryGetProperty("filter", out var filterArr))
                        {
                            if (filterArr.ValueKind != JsonValueKind.Array) return false;
                            System.Text.Json.JsonElement.ArrayEnumerator filterEnum = filterArr.EnumerateArray();
                            foreach (var f in filterEnum)
                            {
                                if (f.ValueKind != JsonValueKind.String) return false;
                                var fstr = f.GetString() ?? "";
                                if (string.IsNullOrWhiteSpace(fstr)) return false;
                                // Filter is a set, so duplicate tags collapse. ["a","a"] behaves
                                // like ["a"].
                                cat.Filter.Add(fstr);
                            }
                        }
                        grp.Categories.Add(cat);
                    }
                }
                parsedGroups.Add(grp);
            }
            return true;
        }
        catch (System.Exception ex)
        {
            GameLog.E($"[ItemEncy] TryParseGroups 解析失败: {ex.Message}");
            // Exceptions from malformed JSON or GetString land here. The caller sees false either
            // way.
            parsedGroups.Clear();
            return false;
        }
    }

    /// <summary>PM 2026-05-26 · ECS 迁移 · 公共 Init 转发 TryInit · 同 path 静态解析 · 行为等价</summary>
    public static void Init(string tagsConfigJson) => TryInit(tagsConfigJson);

    /// <summary>
    /// Id is prefixed "item_" so item 42 becomes "item_42". IconKey uses the dictionary key, not
    /// the shown name.
    /// </summary>
    private static EncyclopediaItem MakeItem(string name, Lordemex.SharedLogic.Character.Data.ItemData it) => new()
    {
        Id = $"item_{it.Id}",
        Name = it.ShownName,
        IconKey = name,          // 物品图标 sheet key = GameData.Items 的 key(名)
        IconEmoji = "📦",
        Level = 0,
        LevelLabel = "",
        // PM 05-25 · 悬浮窗 = 装备同款 4 行紧凑(名/类型/品质/价格 · 不照搬背包 23 行 5900px)
        Tooltip = ItemInstanceTooltip.Compose(name) is { Length: > 0 } tip ? tip : "(暂无描述)",
    };

    public static List<EncyclopediaGroup> BuildGroups()
    {
        var list = new List<EncyclopediaGroup>();
        // Until TryInit succeeds, this returns an empty list rather than throwing.
        if (!_loaded) { GameLog.E("[ItemEncy] 未注入(物品_tags.config 须服务端拉取)· 物品介绍返空"); return list; }
        var gd = GameData.Instance;
        if (gd == null || gd.Items.Count == 0) { GameLog.E("[ItemEncy] GameData.Items 未就绪 · 物品介绍返空"); return list; }

        // PM 05-26 concat 方案零 .config 标记 (D-08 修法 · server 侧 Lua 168 行把 in_encyclopedia 推 normal item · 客户端 id<20000 || in_encyclopedia 收窄)
        var cand = gd.Items.Where(kv => kv.Value.Id < 20000 || kv.Value.InEncyclopedia).Where(kv => kv.Value.Tags is { Length: > 0 }).OrderBy(kv => kv.Value.Id).ToList();
        // Ordering by Id gives every category a stable item order regardless of dictionary order.
        GameLog.D($"[ItemEncy] 候选 (id<20000 || in_encyclopedia) + 有tag = {cand.Count}");

        // PM 2026-05-26 · multi-tag AND 命中 · Filter ⊆ tags
        int hits = 0;
        foreach (var grp in _groups)
        {
            var eg = new EncyclopediaGroup { GroupName = grp.Name };
            foreach (var cat in grp.Categories)
            {
                var ec = new EncyclopediaCategory { Id = "itemtag_" + cat.Name, Name = cat.Name };
                foreach (var kv in cand)
                {
                    // Tags are copied into a set so IsSubsetOf gives AND semantics. Filter
                    // {"a","b"} matches tags ["b","c","a"] but not ["a"].
                    var tagSet = new HashSet<string>(kv.Value.Tags);
                    if (cat.Filter.IsSubsetOf(tagSet))
                    {
                        // An item can land in several categories. Hits counts each placement, so
                        // it can exceed the candidate count.
                        ec.Items.Add(MakeItem(kv.Key, kv.Value));
                        hits++;
                    }
                }
                // Categories and groups that end up empty are omitted, so config order is kept
                // only among non-empty ones.
                if (ec.Items.Count > 0) eg.Categories.Add(ec);
            }
            if (eg.Categories.Count > 0) list.Add(eg);
        }

        GameLog.D($"[ItemEncy] BuildGroups · 分组={list.Count} 命中={hits} 候选={cand.Count}(multi-tag grep · PM 2026-05-26)");
        return list;
    }
}
