/*
 * Builds the equipment encyclopedia and the attribute-table text from three server-supplied JSON
 * configs plus the game's item table. TryInit parses the forge, ling and yupo JSON into local
 * tables, checks that they reference each other, and indexes equipment from GameData.Items. Only
 * then does it swap every static table at once, so GameData.Items must be populated first or the
 * item indexes come out empty. BuildGroups and the Build*TableRows methods then read those tables
 * to produce tooltip strings and rows, and ChannelRange turns formula coefficients into level
 * ranges. BuildGroups also fills the _rangesByName cache, which RangesByName reads lazily and
 * which Reset and every successful TryInit empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

public static class EquipEncyclopediaSource
{
    /// <summary>
    /// Turns a color into a "#c" code holding the six-digit RGB hex with no alpha; the fields below
    /// are the codes that open each colored span in tooltip text.
    /// </summary>
    private static string C(Color c) => "#c" + c.ToHtml(false);
    private static readonly string LBL = C(ClassicColorRules.BTN_M_HOV), DROP = C(ClassicColorRules.INFO), NORM = C(ClassicColorRules.ACCENT_BD),
        ENH = C(ClassicColorRules.DANGER), NO = C(ClassicColorRules.TEXT_DIM), SEC = C(ClassicColorRules.SUCCESS);
    /// <summary>
    /// Placed after each colored span built from the codes above, so every line that opens a color
    /// also ends with it.
    /// </summary>
    private const string W = "#W";
    /// <summary>
    /// Set only by a successful TryInit and cleared by Reset; while it is false every builder
    /// returns empty or fixed-text output.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Part → attribute → channel → coefficient array. ParseForge guarantees at least four entries,
    /// which ChannelRange reads as low slope, low offset, high slope and high offset.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Dictionary<string, double[]>>> _formula = new();
    /// <summary>
    /// Channel → highest level it can produce. Keys starting with an underscore are dropped when
    /// parsing, and readers fall back to 80 for 掉落 and 120 for 普通打造 when a key is absent.
    /// </summary>
    private static Dictionary<string, int> _chCap = new();
    /// <summary>
    /// Part → its attribute names in config order; that order is the order the lines appear in
    /// tooltips and table cells.
    /// </summary>
    private static Dictionary<string, string[]> _partAttr = new();
    private static int[] _lingTiers = Array.Empty<int>();
    /// <summary>
    /// Main-attribute multiplier for the ling text; 1.1 is only the value before the first load and
    /// after Reset.
    /// </summary>
    private static double _lingMul = 1.1;
    /// <summary>
    /// Subclass → ling part name; ParseLing guarantees that every name here is a key of _lingPool.
    /// </summary>
    private static List<(int Sub, string Part)> _lingParts = new();
    private static Dictionary<string, (string[] Main, string[] Sub)> _lingPool = new();
    /// <summary>
    /// Attribute → tier → [min, max]. Every attribute in any pool has every tier in _lingTiers,
    /// which lets the ling builders index it directly.
    /// </summary>
    private static Dictionary<string, Dictionary<int, int[]>> _lingRange = new();
    /// <summary>
    /// Subclass → yupo slot name; each slot is a key of _yupoPool.
    /// </summary>
    private static List<(int Sub, string Slot)> _yupoSlots = new();
    private static Dictionary<string, string[]> _yupoPool = new();
    /// <summary>
    /// Attribute → (base range, extra range), each array holding at least a min and a max.
    /// </summary>
    private static Dictionary<string, (int[], int[])> _yupoRange = new();
    /// <summary>
    /// Armor slot name → item subclass, reversed from the config's number-keyed mapping.
    /// </summary>
    private static Dictionary<string, int> _partSub = new();
    /// <summary>
    /// Subclass → (level, gender) → item key from GameData.Items. Only the first item seen for a
    /// level/gender pair is kept, and the sorted key makes each category list its items by level.
    /// </summary>
    private static Dictionary<int, SortedDictionary<(int, string), string>> _equipItems = new();
    /// <summary>
    /// (level, name with the (乾) marker removed) → item key, for the dual axes that are kept out of
    /// _equipItems.
    /// </summary>
    private static SortedDictionary<(int, string), string> _dualAxe = new();
    /// <summary>
    /// Pet equipment subclass 7, 8 or 9 → list of (level, item key), sorted by level.
    /// </summary>
    private static Dictionary<int, List<(int Level, string Id)>> _petEquip = new();
    private static readonly Dictionary<int, string> PetPartName = new() { [7] = "护腕", [8] = "项圈", [9] = "铠甲" };
    private static readonly Dictionary<int, string> PetEmoji = new() { [7] = "⛓", [8] = "📿", [9] = "🥋" };
    private static readonly Dictionary<string, string> ArmorEmoji = new() { ["头盔"] = "⛑", ["项链"] = "📿", ["衣服"] = "🥋", ["腰带"] = "🎗", ["鞋"] = "👢" };
    private static readonly Dictionary<string, string> LingEmoji = new() { ["耳饰"] = "👂", ["佩饰"] = "🧧", ["戒指"] = "💍", ["手镯"] = "⌚" };

    /// <summary>
    /// ParseForge requires forge data for each of these parts, and they also drive the per-part
    /// rows of the 160 tab.
    /// </summary>
    public static readonly string[] AttrTableParts = { "武器", "头盔", "项链", "衣服", "腰带", "鞋" };
    /// <summary>
    /// GetAttrTableHeaders gives four of these tabs their own headers; the six part tabs use the
    /// default channel headers.
    /// </summary>
    public static readonly string[] AttrTableTabs = { "武器", "头盔", "项链", "衣服", "腰带", "鞋", "160战魄", "灵饰", "玉魄", "宠装" };
    /// <summary>
    /// Name → tooltip body without the description prefix. It is filled as a side effect of
    /// BuildGroups and emptied by Reset and TryInit.
    /// </summary>
    private static readonly Dictionary<string, string> _rangesByName = new();

    public static void EnsureLoaded()
    {
        // Nothing is loaded here, because data only arrives through TryInit; this just logs when
        // that has not happened yet.
        if (_loaded) return;
        GameLog.E("[EquipEncy] 未注入(装备配置须登录后 StaticDataClient 拉取 Init)· 装备介绍返空");
    }

    // 登出/测试隔离:清空装备介绍配置缓存
    public static void Reset()
    {
        // Clearing _loaded makes every builder return empty or fixed-text output. The tables are
        // emptied in place and _lingMul goes back to its default.
        _loaded = false;
        _formula.Clear(); _chCap.Clear(); _partAttr.Clear(); _lingTiers = Array.Empty<int>(); _lingMul = 1.1;
        _lingParts.Clear(); _lingPool.Clear(); _lingRange.Clear(); _yupoSlots.Clear(); _yupoPool.Clear(); _yupoRange.Clear();
        _partSub.Clear(); _equipItems.Clear(); _dualAxe.Clear(); _petEquip.Clear();
        _rangesByName.Clear();
    }

    /// <summary>纯校验：注入 JSON 是否可解析且含必需字段。不修改静态表（探针用）。</summary>
    public static bool TryValidate(string forgeJson, string lingJson, string yupoJson)
    {
        // Any blank input fails at once without parsing.
        if (string.IsNullOrWhiteSpace(forgeJson) || string.IsNullOrWhiteSpace(lingJson) || string.IsNullOrWhiteSpace(yupoJson)) return false;
        try
        {
            // Runs the same parsers and checks as TryInit but throws the results away, so no
            // static table changes. The item indexes are not built here, so a pass says nothing
            // about GameData.Items.
            ParseForge(forgeJson);
            ParseLing(lingJson);
            ParseYupo(yupoJson);
            return true;
        }
        catch (Exception ex) { GameLog.E("[EquipEncy] TryValidate 校验失败: " + ex.Message); return false; }
    }

    /// <summary>解析并原子提交静态表（供 StaticDataClient 调用）。失败不修改现有表并返回 false。</summary>
    public static bool TryInit(string forgeJson, string lingJson, string yupoJson)
    {
        // A blank config leaves the current tables and _loaded untouched.
        if (string.IsNullOrWhiteSpace(forgeJson) || string.IsNullOrWhiteSpace(lingJson) || string.IsNullOrWhiteSpace(yupoJson))
        { GameLog.E("[EquipEncy] TryInit 失败: 配置 JSON 存在空串，保留旧表"); return false; }
        try
        {
            // Everything is built into locals first. If any parser throws, the catch returns false
            // before any static field is assigned, so the previous tables stay in force.
            var forge = ParseForge(forgeJson);
            var ling = ParseLing(lingJson);
            var yupo = ParseYupo(yupoJson);
            // These read GameData.Instance directly and return empty indexes instead of throwing
            // when items are not loaded. A missing item table therefore still gives a successful
            // init, just with empty armor, ling and pet categories.
            var equip = BuildEquipItems();
            var pet = BuildPetEquip();
            // Assignment starts only after all parsing has succeeded; each tuple slot matches the
            // order in which its parser returns the tables.
            _partAttr = forge.Item1; _chCap = forge.Item2; _formula = forge.Item3; _partSub = forge.Item4;
            _lingTiers = ling.Item2; _lingMul = ling.Item1; _lingPool = ling.Item3; _lingParts = ling.Item4; _lingRange = ling.Item5;
            _yupoSlots = yupo.Item2; _yupoPool = yupo.Item1; _yupoRange = yupo.Item3;
            _equipItems = equip.Item1; _dualAxe = equip.Item2;
            _petEquip = pet;
            // Cached tooltips were built from the old tables, so they are dropped here and rebuilt
            // on the next RangesByName call.
            _rangesByName.Clear();
            _loaded = true;
            GameLog.D($"[EquipEncy] Init · 基础部位={_partAttr.Count} 公式表部位={_formula.Count} 灵饰部位={_lingParts.Count} 玉魄槽={_yupoSlots.Count} · 装备索引sub={_equipItems.Count}(服务端源)");
            return true;
        }
        catch (Exception ex) { GameLog.E("[EquipEncy] Init 失败: " + ex.Message + "\n" + ex.StackTrace); return false; }
    }

    /// <summary>沿用旧 API:内部走安全的 TryInit(参数校验 + 原子提交，失败不清空旧表)</summary>
    public static void Init(string forgeJson, string lingJson, string yupoJson) => TryInit(forgeJson, lingJson, yupoJson);

    /// <summary>
    /// Reads the forge config into part attributes, channel caps, the formula table and the
    /// slot-to-subclass map. It then checks that these reference each other completely and throws
    /// InvalidDataException at the first gap.
    /// </summary>
    private static (Dictionary<string, string[]>, Dictionary<string, int>, Dictionary<string, Dictionary<string, Dictionary<string, double[]>>>, Dictionary<string, int>) ParseForge(string json)
    {
        var attrs = new Dictionary<string, string[]>();
        var cap = new Dictionary<string, int>();
        var form = new Dictionary<string, Dictionary<string, Dictionary<string, double[]>>>();
        var sub = new Dictionary<string, int>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetProperty throws KeyNotFoundException when a section is missing, and GetString or
        // GetInt32 throw on the wrong value kind; the callers catch both.
        var p = root.GetProperty("部位属性"); foreach (var prop in p.EnumerateObject()) attrs[prop.Name] = prop.Value.EnumerateArray().Select(x => x.GetString()).ToArray();
        // Keys beginning with an underscore are skipped, so they can carry notes without becoming
        // channels.
        p = root.GetProperty("渠道等级上限"); foreach (var prop in p.EnumerateObject()) { if (!prop.Name.StartsWith("_")) cap[prop.Name] = prop.Value.GetInt32(); }
        p = root.GetProperty("公式表");
        foreach (var part in p.EnumerateObject())
        {
            var ch = new Dictionary<string, Dictionary<string, double[]>>();
            foreach (var attr in part.Value.EnumerateObject())
            {
                var sb = new Dictionary<string, double[]>();
                foreach (var s in attr.Value.EnumerateObject())
                {
                    double[] coeffs = s.Value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    // Four coefficients are what ChannelRange reads; any extra entries are kept
                    // but never used.
                    if (coeffs.Length < 4)
                        throw new InvalidDataException($"公式表系数数组长度不足 4: {part.Name}/{attr.Name}/{s.Name} len={coeffs.Length}");
                    sb[s.Name] = coeffs;
                }
                ch[attr.Name] = sb;
            }
            form[part.Name] = ch;
        }
        p = root.GetProperty("分类部位映射");
        foreach (var prop in p.EnumerateObject())
        {
            // The config maps a number to a slot name, and this flips it to name → number. If two
            // numbers name the same slot the later one wins, and non-numeric keys are ignored.
            if (!prop.Name.StartsWith("_") && int.TryParse(prop.Name, out int d)) sub[prop.Value.GetString()] = d;
        }
        // 武器+五大防具块完整性校验（部位属性/公式表/分类部位映射均须齐）
        if (!attrs.TryGetValue("武器", out var weaponAttrs) || weaponAttrs == null || weaponAttrs.Length == 0)
            throw new InvalidDataException("打造表部位属性缺少非空 \"武器\" 条目");
        // Each of the five armor slots must map to a different subclass from this set. For
        // example, 头盔→1 followed by 鞋→1 fails on the second as a duplicate, and 头盔→3 fails as not
        // allowed.
        var armorSubs = new HashSet<int> { 1, 2, 4, 5, 6 };
        var seenArmorSubs = new HashSet<int>();
        foreach (string slot in new[] { "头盔", "项链", "衣服", "腰带", "鞋" })
        {
            if (!sub.TryGetValue(slot, out int armorSub) || armorSub <= 0)
                throw new InvalidDataException("打造表分类部位映射缺失或无效防具部位: " + slot);
            if (!armorSubs.Contains(armorSub) || !seenArmorSubs.Add(armorSub))
                throw new InvalidDataException($"打造表分类部位映射防具子类非法或重复: {slot} -> {armorSub}");
        }

        // Every part shown in the tables, plus every slot named in the mapping, must have both
        // attributes and formulas.
        var requiredParts = new HashSet<string>(AttrTableParts, StringComparer.Ordinal);
        foreach (var mappedSlot in sub.Keys)
        {
            if (string.IsNullOrWhiteSpace(mappedSlot))
                throw new InvalidDataException("打造表分类部位映射包含空部位名");
            requiredParts.Add(mappedSlot);
        }
        // Each attribute of each required part needs all three channels with at least four
        // coefficients each. This lets the tooltip code index _partAttr for these parts directly.
        var requiredChannels = new[] { "掉落", "普通打造", "强化打造" };
        foreach (string part in requiredParts)
        {
            if (!attrs.TryGetValue(part, out var partAttrs) || partAttrs == null || partAttrs.Length == 0)
                throw new InvalidDataException("打造表部位属性缺失或为空: " + part);
            if (!form.TryGetValue(part, out var partForm) || partForm == null)
                throw new InvalidDataException("打造公式表缺失必需部位: " + part);
            foreach (string attr in partAttrs)
            {
                if (string.IsNullOrWhiteSpace(attr) || !partForm.TryGetValue(attr, out var channels) || channels == null || channels.Count == 0)
                    throw new InvalidDataException("打造公式表部位 " + part + " 缺失属性公式: " + attr);
                foreach (string channel in requiredChannels)
                {
                    if (!channels.TryGetValue(channel, out var coefficients) || coefficients == null || coefficients.Length < 4)
                        throw new InvalidDataException($"打造公式表部位 {part}/{attr} 缺失或无效渠道公式: {channel}");
                }
            }
        }
        return (attrs, cap, form, sub);
    }

    /// <summary>
    /// Indexes equipment items (Category 2) from GameData.Items by subclass and level; dual axes go
    /// to their own index.
    /// </summary>
    private static (Dictionary<int, SortedDictionary<(int, string), string>>, SortedDictionary<(int, string), string>) BuildEquipItems()
    {
        var eq = new Dictionary<int, SortedDictionary<(int, string), string>>();
        var dual = new SortedDictionary<(int, string), string>();
        var gd = GameData.Instance;
        // Returns empty indexes rather than throwing, so TryInit still succeeds.
        if (gd == null || gd.Items.Count == 0) { GameLog.E("[EquipEncy] GameData.Items 未就绪(须先注入道具表)· 装备索引空"); return (eq, dual); }
        var armorSubs = new HashSet<int> { 1, 2, 4, 5, 6, 10, 11, 12, 13 };
        int n = 0;
        foreach (var kv in gd.Items)
        {
            string def = kv.Key; var d = kv.Value;
            if (d.Category != 2) continue;
            int sc = (int)d.SubCategory;
            // 双斧(影精灵专属):子子类26且子类3单独索引,键名去掉"(乾)"
            if (d.SubSubCategory == 26)
            {
                // Only sub-subclass 26 inside subclass 3 is indexed. Other sub-subclass 26 items
                // are skipped completely rather than falling through to the armor index.
                if (sc == 3)
                {
                    int lv = JElemInt(d.LevelLimit);
                    // Removing the (乾) marker gives one key per level and base name. The first
                    // matching item in GameData.Items iteration order becomes the value, and
                    // DualAxeItem uses it as the icon key.
                    var key = (lv, def.Replace("(乾)", ""));
                    if (!dual.ContainsKey(key)) dual[key] = def;
                }
                continue;
            }
            // Items outside the listed subclasses, or with no icon reference, are left out.
            if (!armorSubs.Contains(sc) || string.IsNullOrEmpty(d.IconWdf)) continue;
            int lvl = JElemInt(d.LevelLimit);
            string gender = d.UseTargetGender();
            if (!eq.TryGetValue(sc, out var m)) { m = new SortedDictionary<(int, string), string>(); eq[sc] = m; }
            var k = (lvl, gender);
            // n counts only new keys, so the log reports distinct entries rather than every
            // matching item.
            if (!m.ContainsKey(k)) { m[k] = def; n++; }
        }
        GameLog.D($"[EquipEncy] 装备索引(GameData.Items 源)· sub类={eq.Count} 条目={n} 双斧={dual.Count}");
        return (eq, dual);
    }

    /// <summary>
    /// Values that are not numbers, or do not fit in an int, become 0.
    /// </summary>
    private static int JElemInt(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v : 0;

    /// <summary>
    /// Collects subclass 7, 8 and 9 equipment, with levels read from tags. Unlike BuildEquipItems
    /// it keeps every matching item, so several items at the same level all appear.
    /// </summary>
    private static Dictionary<int, List<(int Level, string Id)>> BuildPetEquip()
    {
        var d = new Dictionary<int, List<(int, string)>>();
        var gd = GameData.Instance;
        if (gd == null || gd.Items.Count == 0) { GameLog.E("[EquipEncy] GameData.Items 未就绪 · 召唤兽装备索引空"); return d; }
        foreach (var kv in gd.Items)
        {
            var def = kv.Value;
            if (def.Category != 2) continue; int sc = (int)def.SubCategory;
            if (sc != 7 && sc != 8 && sc != 9) continue;
            int lv = PetLevelFromTags(def.Tags);
            if (!d.TryGetValue(sc, out var lst)) { lst = new List<(int, string)>(); d[sc] = lst; }
            lst.Add((lv, kv.Key));
        }
        // The sort is by level only. List.Sort is not stable, so the relative order of items with
        // the same level is not fixed.
        foreach (var l in d.Values) l.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        GameLog.D($"[EquipEncy] 召唤兽装备索引 · 护腕={(d.TryGetValue(7, out var a) ? a.Count : 0)} 项圈={(d.TryGetValue(8, out var b) ? b.Count : 0)} 铠甲={(d.TryGetValue(9, out var c) ? c.Count : 0)}");
        return d;
    }

    private static int PetLevelFromTags(string[] tags)
    {
        if (tags == null) return 0;
        foreach (var t in tags)
        {
            if (string.IsNullOrEmpty(t)) continue;
            // A tag like 等级.65-75 yields 65: the three-character prefix is cut off and the text
            // before the first hyphen is parsed. The first 等级. tag decides; if its number does not
            // parse, 0 is returned without looking at later tags.
            if (t.StartsWith("等级.")) { string hyphen = t[3..].Split('-')[0]; if (!int.TryParse(hyphen, out int lv)) return 0; return lv; }
        }
        return 0;
    }

    /// <summary>
    /// Reads the ling config: the main multiplier, the tier list, the main/sub attribute pools per
    /// part, the subclass→part mapping and the tier ranges per attribute. It then checks that these
    /// all link up.
    /// </summary>
    private static (double, int[], Dictionary<string, (string[], string[])>, List<(int, string)>, Dictionary<string, Dictionary<int, int[]>>) ParseLing(string json)
    {
        var pool = new Dictionary<string, (string[], string[])>();
        var parts = new List<(int, string)>();
        var ranges = new Dictionary<string, Dictionary<int, int[]>>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        double mul = root.GetProperty("主属性倍率").GetDouble();
        int[] tiers = root.GetProperty("等级档").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        var pp = root.GetProperty("部位池");
        foreach (var prop in pp.EnumerateObject())
        {
            var pr = prop.Value;
            pool[prop.Name] = (pr.GetProperty("主").EnumerateArray().Select(x => x.GetString()).ToArray(),
                pr.GetProperty("副").EnumerateArray().Select(x => x.GetString()).ToArray());
        }
        var pm = root.GetProperty("分类部位映射");
        foreach (var prop in pm.EnumerateObject())
        {
            // Underscore and non-numeric keys are skipped. Because this is a list, repeated
            // subclass numbers stay as separate entries.
            if (prop.Name.StartsWith("_") || !int.TryParse(prop.Name, out int sub)) continue;
            parts.Add((sub, prop.Value.GetString()));
        }
        var rr = root.GetProperty("范围表");
        foreach (var prop in rr.EnumerateObject())
        {
            var d = new Dictionary<int, int[]>();
            foreach (var lv in prop.Value.EnumerateObject())
            {
                // Non-numeric tier keys are ignored.
                if (int.TryParse(lv.Name, out int tier))
                {
                    int[] range = lv.Value.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                    if (range.Length < 2)
                        throw new InvalidDataException($"灵饰范围数组长度不足 2: {prop.Name}/{lv.Name} len={range.Length}");
                    d[tier] = range;
                }
            }
            ranges[prop.Name] = d;
        }
        // The tier checks below need at least one tier; an empty list would also leave every ling
        // category empty.
        if (tiers.Length == 0)
            throw new InvalidDataException("灵饰配置缺少有效等级档");
        foreach (var mapping in parts)
        {
            if (string.IsNullOrWhiteSpace(mapping.Item2) || !pool.ContainsKey(mapping.Item2))
                throw new InvalidDataException("灵饰分类部位映射引用了不存在的部位池: " + mapping.Item2);
        }
        // Checks every main and sub attribute of every pool against every tier. That is what lets
        // LingTip and BuildLingShiTableRows index _lingRange[attr][tier] for any configured tier.
        foreach (var entry in pool)
        {
            foreach (string attr in entry.Value.Item1.Concat(entry.Value.Item2))
            {
                if (string.IsNullOrWhiteSpace(attr) || !ranges.TryGetValue(attr, out var rowsByTier))
                    throw new InvalidDataException("灵饰部位池 " + entry.Key + " 引用了不存在的范围表属性: " + attr);
                foreach (int tier in tiers)
                {
                    if (!rowsByTier.ContainsKey(tier))
                        throw new InvalidDataException("灵饰范围表属性 " + attr + " 缺少等级档 " + tier);
                }
            }
        }
        return (mul, tiers, pool, parts, ranges);
    }

    /// <summary>
    /// Reads the yupo config: slot pools of attribute names, the subclass→slot mapping, and
    /// base/extra ranges per attribute. Underscore keys are skipped in the mapping and range
    /// sections, but not in the pool.
    /// </summary>
    private static (Dictionary<string, string[]>, List<(int, string)>, Dictionary<string, (int[], int[])>) ParseYupo(string json)
    {
        var pool = new Dictionary<string, string[]>();
        var slots = new List<(int, string)>();
        var ranges = new Dictionary<string, (int[], int[])>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var sp = root.GetProperty("槽池");
        foreach (var prop in sp.EnumerateObject()) pool[prop.Name] = prop.Value.EnumerateArray().Select(x => x.GetString()).ToArray();
        var sm = root.GetProperty("分类映射");
        foreach (var prop in sm.EnumerateObject()) { if (prop.Name.StartsWith("_")) continue; if (int.TryParse(prop.Name, out int sub)) slots.Add((sub, prop.Value.GetString())); }
        var rr = root.GetProperty("范围表");
        foreach (var prop in rr.EnumerateObject())
        {
            if (prop.Name.StartsWith("_")) continue;
            int[] b = prop.Value.GetProperty("基础").EnumerateArray().Select(x => x.GetInt32()).ToArray();
            int[] e = prop.Value.GetProperty("附加").EnumerateArray().Select(x => x.GetInt32()).ToArray();
            // The table and tooltip code read the first two values as min and max.
            if (b.Length < 2 || e.Length < 2)
                throw new InvalidDataException($"玉魄范围数组长度不足 2: {prop.Name} base={b.Length} extra={e.Length}");
            ranges[prop.Name] = (b, e);
        }
        // Every mapped slot must exist in the pool and every pooled attribute must have a range,
        // so YupoTip can index _yupoPool and _yupoRange directly.
        foreach (var mapping in slots)
        {
            if (string.IsNullOrWhiteSpace(mapping.Item2) || !pool.ContainsKey(mapping.Item2))
                throw new InvalidDataException("玉魄分类映射引用了不存在的槽池: " + mapping.Item2);
        }
        foreach (var entry in pool)
        {
            foreach (string attr in entry.Value)
            {
                if (string.IsNullOrWhiteSpace(attr) || !ranges.ContainsKey(attr))
                    throw new InvalidDataException("玉魄槽池 " + entry.Key + " 引用了不存在的范围表属性: " + attr);
            }
        }
        return (pool, slots, ranges);
    }

    /// <summary>
    /// The low end uses coefficients 0 and 1 against lo, and the high end uses 2 and 3 against hi,
    /// each floored. For example, [0.5, 10, 0.8, 20] with lo 60 and hi 80 gives 40 and 84, so
    /// "40-84". Returns ? when the part, attribute or channel is missing.
    /// </summary>
    private static string ChannelRange(string part, string attr, string channel, int lo, int hi)
    {
        if (!_formula.TryGetValue(part, out var p) || !p.TryGetValue(attr, out var a) || !a.TryGetValue(channel, out var c)) return "?";
        int low = (int)Math.Floor(c[0] * lo + c[1]);
        int high = (int)Math.Floor(c[2] * hi + c[3]);
        return $"{low}-{high}";
    }
    private static string DropTxt(string part, string attr, int lo, int hi) => ChannelRange(part, attr, "掉落", lo, hi);
    private static string NormTxt(string part, string attr, int lo, int hi) => ChannelRange(part, attr, "普通打造", lo, hi);
    private static string EnhTxt(string part, string attr, int lo, int hi) => ChannelRange(part, attr, "强化打造", lo, hi);

    /// <summary>
    /// Equal bounds give one level, e.g. (150, 150) → 150级; otherwise the result is a span such as
    /// 60-80级.
    /// </summary>
    private static string LvlLabel(int lo, int hi) => lo == hi ? $"{lo}级" : $"{lo}-{hi}级";
    /// <summary>
    /// Returns the name unchanged; every attribute label in this class passes through it.
    /// </summary>
    private static string AttrDisp(string a) => a;

    /// <summary>
    /// Builds the three channel sections for a part over a level span. The 掉落 section is blocked
    /// when hi exceeds the drop cap, 普通打造 is blocked when lo exceeds the normal cap, and 强化打造
    /// always lists ranges. With the default caps of 80 and 120, a 90-110 span blocks drop and
    /// shows ranges for the other two.
    /// </summary>
    private static string Channels(string part, string[] attrs, int lo, int hi)
    {
        int dropCap = _chCap.TryGetValue("掉落", out var dc) ? dc : 80;
        int normCap = _chCap.TryGetValue("普通打造", out var nc) ? nc : 120;

        var sb = new System.Text.StringBuilder();
        sb.Append($"{DROP}掉落{W}\n");
        if (hi > dropCap) sb.Append($"  {NO}不可掉落{W}\n");
        else foreach (var a in attrs) sb.Append($"  {AttrDisp(a)} {DropTxt(part, a, lo, hi)}\n");

        sb.Append($"{NORM}普通打造{W}\n");
        if (lo > normCap) sb.Append($"  {NO}不可普通打造(≤{normCap}级){W}\n");
        else foreach (var a in attrs) sb.Append($"  {AttrDisp(a)} {NormTxt(part, a, lo, hi)}\n");

        sb.Append($"{ENH}强化打造{W}\n");
        foreach (var a in attrs) sb.Append($"  {AttrDisp(a)} {EnhTxt(part, a, lo, hi)}\n");

        // Any span that reaches 160 adds the 强化打造 range evaluated at exactly level 160, whatever
        // lo is.
        if (hi >= 160)
        {
            sb.Append($"{ENH}160战魄(元身+战魄){W}\n");
            foreach (var a in attrs) sb.Append($"  {AttrDisp(a)} {EnhTxt(part, a, 160, 160)}(爆上限×1.03~1.08)\n");
            sb.Append($"  {SEC}160专属蓝字{W} 穿刺/暴击/封印/抗封/法减/格挡/治疗\n");
        }

        // The trailing newline is trimmed, so callers can append text straight after it.
        return sb.ToString().TrimEnd('\n');
    }

    public static int[] AttrTableLevels()
    {
        var ls = new List<int>();
        // Column levels 0, 10, …, 160: seventeen values.
        for (int v = 0; v <= 160; v += 10) ls.Add(v);
        return ls.ToArray();
    }

    /// <summary>属性管理表单元格一行式：目标行 × 等级列。部位/渠道/等级与打造表口径一致。</summary>
    public static string AttrTableCellLine(string part, int level, string channel)
    {
        EnsureLoaded();
        // Returns an empty cell when nothing is loaded or the part has no attributes.
        if (!_loaded || !_partAttr.TryGetValue(part, out var attrs)) return "";
        // The argument 强化 selects 强化打造, 掉落 stays as it is, and any other value, including null,
        // becomes 普通打造.
        string ch = channel == "掉落" ? "掉落" : channel == "强化" ? "强化打造" : "普通打造";
        // Here one level is checked against the caps. With the defaults, level 130 shows 不可掉落 for
        // drop and the 160/enhanced message for 普通打造.
        if (ch == "掉落" && level > _chCap.GetValueOrDefault("掉落", 80)) return "不可掉落";
        if (ch == "普通打造" && level > _chCap.GetValueOrDefault("普通打造", 120)) return "限160战魄/强化";
        // Both ends use the same level, so each attribute shows its low and high formulas at that
        // level; attributes are separated by two spaces.
        return string.Join("  ", attrs.Select(a => AttrDisp(a) + " " + ChannelRange(part, a, ch, level, level)));
    }

    public static (string Col0, string Col1, string Col2, string Col3) GetAttrTableHeaders(string tab)
    {
        // Tabs other than the four listed, including the six part tabs, share the channel headers.
        switch (tab)
        {
            case "160战魄": return ("项目", "基础/词条范围", "强化/爆上限或分段", "规则说明");
            case "灵饰": return ("等级", "部位", "主属性(基准×1.1/满淬灵×1.3)", "副属性范围(最多4条)");
            case "玉魄": return ("类别", "属性/蓝字", "基础/低档范围", "附加/高档范围");
            case "宠装": return ("等级", "护腕(命中率/伤害)", "项圈(速度)", "铠甲(防御)");
            default: return ("等级", "掉落", "普通打造", "强化打造");
        }
    }

    /// <summary>属性管理表「160战魄」页签：元身规则 + 输出面板式硬编码范围摘要 + 专属蓝字。掉落/普通锚点见「装备百科」Tooltip。</summary>
    public static List<AttrTableRow> Build160ZhanPoTableRows()
    {
        // The rule row and the blue-text rows are fixed text and are returned even when nothing is
        // loaded; only the per-part rows need the tables.
        EnsureLoaded();
        var rows = new List<AttrTableRow>();
        rows.Add(new AttrTableRow("元身规则", "150已鉴定+陨铁幻化", "白字倍率 0.90~0.97 / 满解锁 1.00", "重洗前5次必成，第6次起每洗-4%保底30%"));
        if (_loaded)
        {
            foreach (string attr in AttrTableParts)
            {
                if (!_partAttr.TryGetValue(attr, out var parts)) continue;
                // Shows each attribute's 强化打造 range at level 160.
                string val = string.Join(" ", parts.Select(p => p + ChannelRange(attr, p, "强化打造", 160, 160)));
                string extra = string.Join(" ", parts.Select(p =>
                {
                    if (!_formula.TryGetValue(attr, out var f) || !f.TryGetValue(p, out var c) || !c.TryGetValue("强化打造", out var ec)) return "?";
                    // The high end at 160 is floored, multiplied by 1.08 and floored again; a high
                    // of 100 shows 最高108.
                    int hi160 = (int)Math.Floor(ec[2] * 160 + ec[3]);
                    return $"{p}最高{(int)Math.Floor(hi160 * 1.08)}";
                }));
                rows.Add(new AttrTableRow("160" + attr, val, extra, "元身+战魄打造，熟练度提爆上限与蓝字率"));
            }
        }
        rows.Add(new AttrTableRow("专属蓝字", "穿刺效果", "0.10% ~ 1.20%", $"160专属蓝字 4段右偏(55/30/12/3%)"));
        rows.Add(new AttrTableRow("专属蓝字", "物理/法术暴击几率", "0.10% ~ 1.20%", $"元身专属蓝字增幅触发率 ×1.8"));
        rows.Add(new AttrTableRow("专属蓝字", "物理/法术暴击伤害", "0.10% ~ 4.80%", $"基础率 2.5% → 满熟练度 5.0%"));
        rows.Add(new AttrTableRow("专属蓝字", "封印/抵抗封印命中率", "0.10% ~ 2.00%", $"仅160元身+战魄打造产出"));
        rows.Add(new AttrTableRow("专属蓝字", "法术伤害减免效果", "0.10% ~ 2.00%", $"仅160元身+战魄打造产出"));
        rows.Add(new AttrTableRow("专属蓝字", "格挡物理伤害 / 治疗能力", "3 ~ 16", $"固定整数加成"));
        return rows;
    }

    /// <summary>属性管理表「灵饰」页签：淬灵规则 + 等级×部位的主属性满淬上限 + 副属性范围摘要(多属性用「项目 数值」一行露出，不截断)。详见装备百科「灵饰」Tooltip。</summary>
    public static List<AttrTableRow> BuildLingShiTableRows()
    {
        EnsureLoaded();
        var rows = new List<AttrTableRow>();
        rows.Add(new AttrTableRow("淬灵规则", "淬灵之术熟练度", "主属性倍率 min(1.30, 1.10+熟练度/30000)", $"副槽1必出，副槽2~4率 min(40%, 20%×(1+熟练度/6000))"));
        if (!_loaded) return rows;
        // Only tiers of 60 and above are listed, in ascending order, with the four parts in a
        // fixed order. Parts missing from the pool are skipped.
        var tiers = _lingTiers.Where(t => t >= 60).OrderBy(t => t).ToArray();
        foreach (int tier in tiers)
        {
            foreach (string part in new[] { "耳饰", "戒指", "佩饰", "手镯" })
            {
                if (!_lingPool.TryGetValue(part, out var pool)) continue;
                string main = string.Join(" / ", pool.Main.Select(a =>
                {
                    // This direct indexing works because ParseLing required every tier for every
                    // pooled attribute.
                    var rg = _lingRange[a][tier];
                    // Main values are the configured min and max times _lingMul, rounded up, plus
                    // max×1.3 rounded up. With range [15, 25] and 1.1 this gives 17-28(满淬33).
                    int bonusMin = (int)Math.Ceiling(rg[0] * _lingMul);
                    int boxCap = (int)Math.Ceiling(rg[1] * _lingMul);
                    int maxFull = (int)Math.Ceiling(rg[1] * 1.3);
                    return $"{a} {bonusMin}-{boxCap}(满淬{maxFull})";
                }));
                // Sub values are shown unscaled. Only the first four are listed, with a count
                // suffix when the pool holds more.
                string sub = string.Join(" ", pool.Sub.Take(4).Select(a => { var rg = _lingRange[a][tier]; return $"{a}{rg[0]}-{rg[1]}"; }));
                if (pool.Sub.Length > 4) sub += $" 等{pool.Sub.Length}项";
                rows.Add(new AttrTableRow($"{tier}级", part, main, sub));
            }
        }
        return rows;
    }

    /// <summary>属性管理表「玉魄」页签：两槽规则 + 槽×属性 基础/附加摘要。详见装备百科「玉魄」Tooltip。</summary>
    public static List<AttrTableRow> BuildYuPoTableRows()
    {
        EnsureLoaded();
        var rows = new List<AttrTableRow>();
        rows.Add(new AttrTableRow("规则摘要", "基础1条+附加0~2条", "无等级 · 附加每槽65%", $"女娲灵气/祝福独立洗奇袭(20%出字·留白字)"));
        if (_loaded)
        {
            // Slots are listed by subclass, and the 上古玉魄· prefix is shortened to 玉魄· in the label.
            // Attributes with no range are skipped.
            foreach (var (_, slot) in _yupoSlots.OrderBy(x => x.Sub))
            {
                if (!_yupoPool.TryGetValue(slot, out var pool)) continue;
                string label = slot.Replace("上古玉魄·", "玉魄·");
                foreach (string a in pool)
                {
                    if (!_yupoRange.TryGetValue(a, out var rg)) continue;
                    rows.Add(new AttrTableRow(label, a, $"基础 {rg.Item1[0]}~{rg.Item1[1]}", $"附加 {rg.Item2[0]}~{rg.Item2[1]}"));
                }
            }
        }
        // These rows are fixed text and do not depend on the loaded config.
        rows.Add(new AttrTableRow("奇袭蓝字", "奇袭法术", "1~2档 0.50%~1.80%", "3~4档 1.90%~3.00%"));
        rows.Add(new AttrTableRow("奇袭蓝字", "物/法/固伤化劲", "1~2档 0.50%~2.50%", "3~4档 2.60%~4.00%"));
        rows.Add(new AttrTableRow("奇袭蓝字", "坚固无痕", "1~2档 10~35", "3~4档 36~50"));
        rows.Add(new AttrTableRow("奇袭蓝字", "坚如磐石", "1~2档 5~20", "3~4档 21~30"));
        return rows;
    }

    /// <summary>护腕命中率/伤害区间(灵气1~100)</summary>
    private static (int Lo, int Hi, int DmgLo, int DmgHi) CalcPetWristRange(int level, int lingQiLo = 1, int lingQiHi = 100)
    {
        // Low values use the low spirit bound and high values the high bound, all floored. For
        // level 95: hit is floor(6.15/3)=2 to floor(60.95/3)=20, and damage is floor(4.85)=4 to
        // floor(54.75)=54.
        int hitMin = (int)Math.Floor((level * 0.01 + 5 + lingQiLo * 0.2) / 3);
        int hitMax = (int)Math.Floor((level * 0.01 + 20 + lingQiHi * 0.4) / 3);
        int dmgMin = (int)Math.Floor(level * 0.05 + lingQiLo * 0.1);
        int dmgMax = (int)Math.Floor(level * 0.05 + lingQiHi * 0.5);
        return (hitMin, hitMax, dmgMin, dmgMax);
    }

    /// <summary>项圈速度区间(灵气1~100)</summary>
    private static (int Lo, int Hi) CalcPetCollarRange(int level, int lingQiLo = 1, int lingQiHi = 100)
    {
        // For level 95 this gives floor(19.35)=19 to floor(76)=76.
        int lo = (int)Math.Floor(level * 0.15 + 5 + lingQiLo * 0.1);
        int hi = (int)Math.Floor(level * 0.20 + 30 + lingQiHi * 0.27);
        return (lo, hi);
    }

    /// <summary>铠甲防御区间(灵气1~100)·低值取两端较小者</summary>
    private static (int Lo, int Hi) CalcPetArmorRange(int level, int lingQiLo = 1, int lingQiHi = 100)
    {
        // The value held in hi becomes the low end of the returned pair and lo becomes the high
        // end. For level 95 that is min(46, 61)=46 and 120, shown as 46-120.
        int hi = (int)Math.Floor(level * 0.65 - lingQiHi * 0.15);
        int lo = (int)Math.Floor(level * 1.00 + lingQiHi * 0.25);
        int low2 = (int)Math.Floor(level * 0.65 - lingQiLo * 0.15);
        return (Math.Min(hi, low2), lo);
    }

    /// <summary>属性管理表「宠装」页签：基础规则 + 等级取样表。详见装备百科「召唤兽装备」Tooltip。</summary>
    public static List<AttrTableRow> BuildPetEquipTableRows()
    {
        var rows = new List<AttrTableRow>();
        // These rows and the sampled rows below need no loaded config; every sample uses spirit 1
        // to 100 through the Calc methods.
        rows.Add(new AttrTableRow("公式", "命中(等级*0.01+5~20+灵气*0.2~0.4)/3%", "速度 等级*0.15~0.2+5~30+灵气*0.1~0.27", "防御 等级*0.65~1.0+灵气*-0.15~0.25"));
        rows.Add(new AttrTableRow("附加", "护腕副伤 等级*0.05+灵气*0.1~0.5", "附加五维(体魔力敏耐) -10~+35(最多2条)", "天眼12% / 三眼16% / 九眼20% 每槽"));
        int[] sample = { 15, 35, 55, 75, 95, 115, 135, 145, 155 };
        foreach (int lv in sample)
        {
            var (hitLo, hitHi, dmgLo, dmgHi) = CalcPetWristRange(lv);
            var (spdLo, spdHi) = CalcPetCollarRange(lv);
            var (defLo, defHi) = CalcPetArmorRange(lv);
            rows.Add(new AttrTableRow($"{lv}级", $"命中{hitLo}-{hitHi}% 伤害{dmgLo}-{dmgHi}", $"速度 {spdLo}-{spdHi}", $"防御 {defLo}-{defHi}"));
        }
        return rows;
    }

    /// <summary>
    /// _partAttr[武器] is always present after a successful load, because ParseForge rejects configs
    /// without it.
    /// </summary>
    private static string WeaponTip(string type, int lo, int hi) => $"{LBL}类型：{type}{W}\n{LBL}等级：{LvlLabel(lo, hi)}{W}\n{Channels("武器", _partAttr["武器"], lo, hi)}";

    private static string DualAxeTip(int L)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"{LBL}类型：双斧(影精灵专属){W}\n{LBL}等级：{L}级{W}\n{LBL}角色：影精灵{W}\n{LBL}槽位：乾·武器槽 + 坤·衣服槽(均武器词条){W}\n");
        // Both slots use weapon attributes, so the weapon formulas are shown at the single level
        // L.
        sb.Append(Channels("武器", _partAttr["武器"], L, L));
        return sb.ToString();
    }

    private static string ArmorTip(string part, int L, string gender)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"{LBL}类型：{part}{W}\n{LBL}等级：{L}级{W}\n");
        if (!string.IsNullOrEmpty(gender)) sb.Append($"{LBL}性别：{gender}{W}\n");
        // This direct lookup relies on BuildGroups calling it only for slots that exist in
        // _partAttr.
        sb.Append(Channels(part, _partAttr[part], L, L));
        return sb.ToString();
    }

    private static string LingTip(string part, int tier)
    {
        // part comes from _lingParts, which ParseLing checks against the pool.
        var (main, sub) = _lingPool[part];
        var sb = new System.Text.StringBuilder();
        sb.Append($"{LBL}部位：{part}{W}\n{LBL}等级：{tier}级{W}\n");
        sb.Append($"{SEC}主属性(基准×{_lingMul:0.0} / 满淬灵×1.3){W}\n");
        foreach (var a in main) { var r = _lingRange[a][tier]; sb.Append($"  {a} {(int)Math.Ceiling(r[0] * _lingMul)}-{(int)Math.Ceiling(r[1] * _lingMul)}(满淬{(int)Math.Ceiling(r[1] * 1.3)})\n"); }
        sb.Append($"{SEC}副属性(副槽1必出·最多4条){W}\n");
        foreach (var a in sub) { var r = _lingRange[a][tier]; sb.Append($"  {a} {r[0]}-{r[1]}\n"); }
        sb.Append($"{LBL}淬灵熟练度：{W}主倍率最高1.30，副槽2~4概率最高40%");
        return sb.ToString();
    }

    private static string YupoTip(string slot)
    {
        // The slot comes from _yupoSlots, which ParseYupo checks against the pool. Each attribute
        // is listed twice, once with its base range and once with its extra range.
        string[] pool = _yupoPool[slot];
        var sb = new System.Text.StringBuilder();
        sb.Append($"{LBL}槽池：{slot}{W}\n{LBL}等级：无等级{W}\n");
        sb.Append($"{SEC}基础属性(必出1条){W}\n");
        foreach (var a in pool) { var rg = _yupoRange[a].Item1; sb.Append($"  {a} {rg[0]}-{rg[1]}\n"); }
        sb.Append($"{SEC}附加属性(最多2条·每槽65%){W}\n");
        foreach (var a in pool) { var rg = _yupoRange[a].Item2; sb.Append($"  {a} {rg[0]}-{rg[1]}\n"); }
        sb.Append($"{SEC}奇袭蓝字(女娲灵气/祝福独立洗炼·留白字){W}\n");
        sb.Append($"  奇袭法术 0.50%-3.00%  物/法/固伤化劲 0.50%-4.00%\n");
        sb.Append($"  坚固无痕 10-50  坚如磐石 5-30");
        return sb.ToString();
    }

    /// <summary>从道具表取描述，缺失时返回空串。</summary>
    private static string ResolveDesc(string itemName) => GameData.Instance?.Items.TryGetValue(itemName, out var it) == true ? (it.Desc ?? "") : "";

    /// <summary>
    /// Adds a description line only when the item has one; the text cached in _rangesByName never
    /// includes it.
    /// </summary>
    private static string DescPrefix(string name) { var d = ResolveDesc(name); return string.IsNullOrEmpty(d) ? "" : $"{LBL}描述：{W}{d}\n"; }

    /// <summary>按名称取与 Tooltip 同串的属性范围说明(缓存为空时先构建分组)</summary>
    public static string RangesByName(string name)
    {
        if (!_loaded || string.IsNullOrEmpty(name)) return "";
        // Groups are built on first use only to fill the cache and are then discarded. If the
        // build adds nothing, the cache stays empty and every later call builds again.
        if (_rangesByName.Count == 0) BuildGroups();
        return _rangesByName.TryGetValue(name, out var r) ? r : "";
    }

    private static EncyclopediaItem WpnItem(string type, string style, int lo, int hi)
    {
        // Each factory caches the tooltip under the name it is looked up by, and returns an item
        // whose tooltip is the description plus the same text. A later item with the same name
        // overwrites the cached text.
        var tip = WeaponTip(type, lo, hi);
        _rangesByName[style] = tip;
        // Ids combine the style with its low level, so the same style appearing in two tiers gets
        // distinct ids.
        return new EncyclopediaItem { Id = $"wpn_{style}_{lo}", Name = style, IconKey = style, IconEmoji = "🗡", Level = 0, LevelLabel = LvlLabel(lo, hi), Tooltip = DescPrefix(style) + tip };
    }

    private static EncyclopediaItem DualAxeItem(int L, string baseName, string iconKey)
    {
        var tip = DualAxeTip(L);
        // Cached under both the stripped base name and the item key that still carries the (乾)
        // marker.
        _rangesByName[baseName] = tip;
        _rangesByName[iconKey] = tip;
        return new EncyclopediaItem { Id = $"da_{baseName}_{L}", Name = baseName, IconKey = iconKey, IconEmoji = "🪓", Level = 0, LevelLabel = $"{L}级", Tooltip = DescPrefix(iconKey) + tip };
    }

    private static EncyclopediaItem ArmorItem(string part, int L, string gender, string name)
    {
        var tip = ArmorTip(part, L, gender);
        _rangesByName[name] = tip;
        return new EncyclopediaItem { Id = $"arm_{part}_{L}_{gender}", Name = name, IconKey = name, IconEmoji = ArmorEmoji.GetValueOrDefault(part, "🛡"), Level = 0, LevelLabel = $"{L}级", Tooltip = DescPrefix(name) + tip };
    }

    private static EncyclopediaItem LingItem(string part, int tier, string name)
    {
        var tip = LingTip(part, tier);
        _rangesByName[name] = tip;
        return new EncyclopediaItem { Id = $"ling_{part}_{tier}", Name = name, IconKey = name, IconEmoji = LingEmoji.GetValueOrDefault(part, "💍"), Level = 0, LevelLabel = $"{tier}级", Tooltip = DescPrefix(name) + tip };
    }

    private static EncyclopediaItem YupoItem(string slot)
    {
        var tip = YupoTip(slot);
        // Cached under both the shortened and the full slot name.
        _rangesByName[slot.Replace("上古玉魄·", "玉魄·")] = tip;
        _rangesByName[slot] = tip;
        return new EncyclopediaItem { Id = "yupo_" + slot, Name = slot.Replace("上古玉魄·", "玉魄·"), IconKey = slot, IconEmoji = slot.Contains("阴") ? "🌑" : "☀", Level = 0, LevelLabel = "无等级", Tooltip = DescPrefix(slot) + tip };
    }

    private static EncyclopediaItem PetEquipItem(int sub, int level, string name)
    {
        string part = PetPartName.GetValueOrDefault(sub, "召唤兽装备");
        // A level of 0, from missing or unparsable tags, is computed as level 15 for the ranges,
        // while the label still reads 0级.
        int lvKey = level > 0 ? level : 15;
        // Subclasses other than 7, 8 and 9 get no base-attribute section.
        string partTip = sub == 7 ? BuildPetWristTip(lvKey) : sub == 8 ? BuildPetCollarTip(lvKey) : sub == 9 ? BuildPetArmorTip(lvKey) : "";
        var tip = $"{LBL}类型：召唤兽{part}{W}\n{LBL}等级：{level}级{W}\n{partTip}\n{SEC}附加五维(最多2条){W}\n  体/魔/力/敏/耐 -10~+35(天眼12%/三眼16%/九眼20%)";
        _rangesByName[name] = tip;
        return new EncyclopediaItem { Id = $"pet_{sub}_{name}", Name = name, IconKey = name, IconEmoji = PetEmoji.GetValueOrDefault(sub, "🐾"), Level = 0, LevelLabel = $"{level}级", Tooltip = DescPrefix(name) + tip };
    }

    private static string BuildPetWristTip(int level)
    {
        var (hitLo, hitHi, dmgLo, dmgHi) = CalcPetWristRange(level);
        return $"{SEC}基础属性(灵气1~100){W}\n  命中率 {hitLo}-{hitHi}%\n  伤害 {dmgLo}-{dmgHi}";
    }

    private static string BuildPetCollarTip(int level)
    {
        var (lo, hi) = CalcPetCollarRange(level);
        return $"{SEC}基础属性(灵气1~100){W}\n  速度 {lo}-{hi}";
    }

    private static string BuildPetArmorTip(int level)
    {
        var (lo, hi) = CalcPetArmorRange(level);
        return $"{SEC}基础属性(灵气1~100){W}\n  防御 {lo}-{hi}";
    }

    /// <summary>
    /// One four-column row of the attribute table; what each column means depends on the tab, as
    /// set out in GetAttrTableHeaders.
    /// </summary>
    public readonly record struct AttrTableRow(string Col0, string Col1, string Col2, string Col3);

    public static List<EncyclopediaGroup> BuildGroups()
    {
        // Assembles the group tree; the order of groups and categories here is the display order.
        EnsureLoaded();
        var groups = new List<EncyclopediaGroup>();
        if (!_loaded) { GameLog.E("[EquipEncy] 配置未就绪 · 装备介绍返空(防静态初始化崩)"); return groups; }

        // ===== 首级:属性说明 =====
        groups.Add(new EncyclopediaGroup { GroupName = "属性说明", Categories = { new EncyclopediaCategory { Id = "equip_属性说明", Name = "属性说明" } } });

        // ===== 人物武器 =====
        var weapons = new EncyclopediaGroup { GroupName = "人物武器" };
        // Weapon categories come from WeaponStyleMap. Each low-tier style gets its own level,
        // while normal and enhanced styles share the span given by the map.
        foreach (var (sub, type) in WeaponStyleMap.WeaponTypes())
        {
            var enc = WeaponStyleMap.GetEncyclopedia(sub);
            if (enc == null) continue;
            var cat = new EncyclopediaCategory { Id = $"wpn_{sub}", Name = type };
            foreach (var (tierLv, style) in enc.Low.OrderBy(x => x.Item1)) cat.Items.Add(WpnItem(type, style.Name, tierLv, tierLv));
            foreach (var st in enc.Norm) cat.Items.Add(WpnItem(type, st.Name, enc.NormMin, enc.NormMax));
            foreach (var st in enc.Enh) cat.Items.Add(WpnItem(type, st.Name, enc.EnhMin, enc.EnhMax));
            if (enc.Lv150 != null) cat.Items.Add(WpnItem(type, enc.Lv150.Name, 150, 150));
            if (enc.Lv160 != null) cat.Items.Add(WpnItem(type, enc.Lv160.Name, 160, 160));
            weapons.Categories.Add(cat);
        }
        // 双斧(影精灵专属):按道具表索引入库 · 乾/坤双槽均武器词条
        if (_dualAxe.Count > 0)
        {
            var cat = new EncyclopediaCategory { Id = "wpn_dualaxe", Name = "双斧" };
            foreach (var kv in _dualAxe) cat.Items.Add(DualAxeItem(kv.Key.Item1, kv.Key.Item2, kv.Value));
            weapons.Categories.Add(cat);
            GameLog.D($"[EquipEncy] 双斧类 · {_dualAxe.Count} 造型");
        }
        groups.Add(weapons);

        // ===== 人物防具 =====
        var armor = new EncyclopediaGroup { GroupName = "人物防具" };
        foreach (string slot in new[] { "头盔", "项链", "衣服", "腰带", "鞋" })
        {
            // Slots missing from _partAttr are skipped. A slot whose subclass has no indexed items
            // still gets an empty category.
            if (!_partAttr.ContainsKey(slot)) continue;
            int sub = _partSub.GetValueOrDefault(slot, 0);
            var cat = new EncyclopediaCategory { Id = "arm_" + slot, Name = slot };
            if (_equipItems.TryGetValue(sub, out var byLv))
                foreach (var kv in byLv) cat.Items.Add(ArmorItem(slot, kv.Key.Item1, kv.Key.Item2, kv.Value));
            armor.Categories.Add(cat);
        }
        groups.Add(armor);

        // ===== 灵饰 =====
        var ling = new EncyclopediaGroup { GroupName = "灵饰" };
        foreach (var (sub, part) in _lingParts.OrderBy(x => x.Sub))
        {
            var cat = new EncyclopediaCategory { Id = $"ling_{sub}", Name = part };
            // Only levels listed in _lingTiers are shown, so LingTip never asks for a tier that is
            // absent from _lingRange.
            if (_equipItems.TryGetValue(sub, out var byLv))
                foreach (var kv in byLv)
                    if (Array.IndexOf(_lingTiers, kv.Key.Item1) >= 0) cat.Items.Add(LingItem(part, kv.Key.Item1, kv.Value));
            ling.Categories.Add(cat);
        }
        groups.Add(ling);

        // ===== 玉魄 =====
        var yupo = new EncyclopediaGroup { GroupName = "玉魄" };
        foreach (var (sub, slot) in _yupoSlots.OrderBy(x => x.Sub))
        {
            var cat = new EncyclopediaCategory { Id = $"yupo_{sub}", Name = slot.Replace("上古玉魄·", "玉魄·") };
            // Each yupo category holds a single item, because yupo has no levels.
            cat.Items.Add(YupoItem(slot));
            yupo.Categories.Add(cat);
        }
        groups.Add(yupo);

        // ===== 召唤兽装备(子类7/8/9) =====
        var petEquip = new EncyclopediaGroup { GroupName = "召唤兽装备" };
        foreach (int sub in new[] { 7, 8, 9 })
        {
            if (!_petEquip.TryGetValue(sub, out var list) || list.Count == 0) continue;
            var cat = new EncyclopediaCategory { Id = $"petequip_{sub}", Name = PetPartName[sub] };
            foreach (var (level, id) in list) cat.Items.Add(PetEquipItem(sub, level, id));
            petEquip.Categories.Add(cat);
        }
        // Unlike the other groups, the pet group is left out entirely when it has no categories.
        if (petEquip.Categories.Count > 0) groups.Add(petEquip);
        GameLog.D($"[EquipEncy] BuildGroups · 武器子类={weapons.Categories.Count} 防具={armor.Categories.Count} 灵饰={ling.Categories.Count} 玉魄={yupo.Categories.Count} 召唤兽装备={petEquip.Categories.Count}");
        return groups;
    }
}
