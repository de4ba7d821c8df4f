/*
 * Holds per-subtype weapon style tables parsed from a JSON document with a "子类名" name block and a
 * "造型" style block, and answers lookups by subtype, level and channel. TryInit parses under a lock
 * through BuildTables and replaces both static dictionaries together, while TryValidate runs the
 * same parse and keeps nothing. Every public query first calls EnsureLoaded, which logs an error
 * and installs empty tables if nothing was injected, so lookups then yield empty results or null.
 * Reset clears both tables, and the next query falls back to empty again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// 武器造型映射:登录后由 <c>StaticDataClient</c> 拉取数据注入(顶层 "子类名"/"造型" 两块)。
/// 造型表分四段:低级点查 / 普通段 / 强化段 / Lv150、Lv160 单档。
/// 渲染器按子类与等级用 <see cref="Levels(int,string)"/> / <see cref="GetEncyclopedia(int)"/> / <see cref="Styles(int,int,string)"/> 取值。
/// </summary>
public static class WeaponStyleMap
{
    /// <summary>
    /// Serialises writes to both table fields so they are set or cleared as a pair; the query
    /// methods read the fields without taking it.
    /// </summary>
    private static readonly object _lock = new();
    public static bool IsLoaded => _byType != null;

    /// <summary>未注入时记录错误并以空表兜底。</summary>
    public static void EnsureLoaded()
    {
        // Once the empty fallback is installed, IsLoaded reports true and later calls return here,
        // so the error is logged once per unloaded period rather than on every query.
        if (_byType != null) return;
        GameLog.E("[WeaponStyleMap] 未注入(武器造型映射须登录后 StaticDataClient 拉取 Init)· 返空");
        lock (_lock)
        {
            // The ??= keeps any tables a concurrent TryInit installed between the unlocked check
            // and taking the lock.
            _typeNames ??= new Dictionary<int, string> { };
            _byType ??= new Dictionary<int, TypeEntry> { };
        }
    }

    /// <summary>
    /// 清空已加载的映射。
    /// </summary>
    public static void Reset()
    {
        lock (_lock)
        {
            _typeNames = null;
            _byType = null;
        }
    }

    /// <summary>
    /// 校验但不加载.
    /// </summary>
    public static bool TryValidate(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Building and discarding the tables applies the same range checks and
            // required-property lookups as TryInit, so any exception, whether from parsing, a
            // missing property or an out-of-range level, becomes false.
            _ = BuildTables(doc.RootElement);
            return true;
        }
        catch (Exception ex)
        {
            GameLog.E($"[WeaponStyleMap] TryValidate 解析失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 由 StaticDataClient 登录后注入 · 顶层 "子类名"/"造型" 两块。
    /// </summary>
    public static bool TryInit(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) { GameLog.E("[WeaponStyleMap] Init · 空 json · 跳过"); return false; }
        lock (_lock)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                (Dictionary<int, string> tn, Dictionary<int, TypeEntry> bt) = BuildTables(doc.RootElement);
                // Both fields are assigned only after BuildTables finishes, so a failed parse
                // leaves the previously loaded tables untouched.
                _typeNames = tn;
                _byType = bt;
                GameLog.D($"[WeaponStyleMap] 加载完成 · 武器类型={tn.Count} · 造型表={bt.Count}");
                return true;
            }
            catch (Exception ex)
            {
                GameLog.E($"[WeaponStyleMap] Init 解析失败: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// The success flag is dropped, so a failure is visible only in the log.
    /// </summary>
    public static void Init(string json) => TryInit(json);

    /// <summary>
    /// 校验等级区间 · 越界抛 <see cref="InvalidDataException"/>;调用方 TryInit/TryValidate 返 false。
    /// </summary>
    static void ValidateLevelBand(int sub, string bandName, int min, int max)
    {
        if (!DORSAREN.Network.WeaponStyleLevelBandValidator.IsValidBand(min, max))
            throw new InvalidDataException(
                $"WeaponStyleMap 子类 {sub} {bandName} 等级区间越界: [{min}, {max}]（合法范围 0..200）");
    }

    static void AppendLevelBandSafe(List<int> dst, int min, int max)
    {
        DORSAREN.Network.WeaponStyleLevelBandValidator.AppendBandLevelsSafe(dst, min, max);
    }

    /// <summary>
    /// Keys that are not integers are skipped in both blocks, and a repeated key keeps its last
    /// value. A subtype missing "低级", "普通段" or "强化段" throws and fails the whole document, whereas
    /// "150" and "160" are optional and used only when they are JSON objects.
    /// </summary>
    static (Dictionary<int, string>, Dictionary<int, TypeEntry>) BuildTables(JsonElement root)
    {
        Dictionary<int, string> tn = new ();
        JsonElement namesEl = root.GetProperty("子类名");
        foreach (JsonProperty kv in namesEl.EnumerateObject())
            if (int.TryParse(kv.Name, out int id)) tn[id] = kv.Value.GetString() ?? "";

        Dictionary<int, TypeEntry> bt = new ();
        JsonElement types = root.GetProperty("造型");
        foreach (JsonProperty kv in types.EnumerateObject())
        {
            if (!int.TryParse(kv.Name, out int sub)) continue;
            JsonElement v = kv.Value;
            TypeEntry e = new ();
            foreach (JsonProperty lk in v.GetProperty("低级").EnumerateObject())
                if (int.TryParse(lk.Name, out int lv))
                {
                    // Low-level keys get the same per-level range check that ValidateLevelBand
                    // applies to band bounds.
                    if (!DORSAREN.Network.WeaponStyleLevelBandValidator.IsValidLevel(lv))
                        throw new InvalidDataException(
                            $"WeaponStyleMap 子类 {sub} 低级等级越界: {lv}（合法范围 0..200）");
                    e.Low[lv] = ParseStyle(lk.Value);
                }
            JsonElement nb = v.GetProperty("普通段");
            e.NormMin = nb.GetProperty("min").GetInt32();
            e.NormMax = nb.GetProperty("max").GetInt32();
            ValidateLevelBand(sub, "普通段", e.NormMin, e.NormMax);
            // Every level inside the band shares this one list of styles.
            e.Norm = nb.GetProperty("造型").EnumerateArray().Select(ParseStyle).ToList();
            JsonElement eb = v.GetProperty("强化段");
            e.EnhMin = eb.GetProperty("min").GetInt32();
            e.EnhMax = eb.GetProperty("max").GetInt32();
            ValidateLevelBand(sub, "强化段", e.EnhMin, e.EnhMax);
            e.Enh = eb.GetProperty("造型").EnumerateArray().Select(ParseStyle).ToList();
            if (v.TryGetProperty("150", out JsonElement l150) && l150.ValueKind == JsonValueKind.Object)
                e.Lv150 = ParseStyle(l150);
            if (v.TryGetProperty("160", out JsonElement l160) && l160.ValueKind == JsonValueKind.Object)
                e.Lv160 = ParseStyle(l160);
            bt[sub] = e;
        }
        return (tn, bt);
    }

    /// <summary>
    /// An absent or non-numeric icon becomes 0, and a null name becomes an empty string; a missing
    /// "名称" or "id" throws.
    /// </summary>
    static Style ParseStyle(JsonElement e)
        => new (
            e.GetProperty("名称").GetString() ?? "",
            e.GetProperty("id").GetInt32(),
            e.TryGetProperty("icon1", out JsonElement i1) && i1.ValueKind == JsonValueKind.Number ? i1.GetInt64() : 0,
            e.TryGetProperty("icon2", out JsonElement i2) && i2.ValueKind == JsonValueKind.Number ? i2.GetInt64() : 0);

    /// <summary>全部武器类型 (子类号, 名称),按子类号排序。</summary>
    public static IReadOnlyList<(int Type, string Name)> WeaponTypes()
    {
        EnsureLoaded();
        // Returns a fresh copy ordered by subtype number, so callers see ascending ids regardless
        // of JSON order.
        return _typeNames.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>子类 sub 在频道 channel 下有造型的等级(升序去重)。</summary>
    public static IReadOnlyList<int> Levels(int sub, string channel)
    {
        EnsureLoaded();
        if (!_byType.TryGetValue(sub, out TypeEntry e)) return new List<int>();
        List<int> levs = new ();
        levs.AddRange(e.Low.Keys);
        // The "掉落" channel lists only the low-level keys; any other channel, null included, also
        // adds both band ranges and the optional 150/160 levels.
        if (channel != "掉落")
        {
            AppendLevelBandSafe(levs, e.NormMin, e.NormMax);
            AppendLevelBandSafe(levs, e.EnhMin, e.EnhMax);
            if (e.Lv150 != null) levs.Add(150);
            if (e.Lv160 != null) levs.Add(160);
        }
        // For example, low keys {10, 20} and a normal band 20..22 give 10, 20, 21, 22, with the
        // overlapping 20 kept once.
        return levs.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>子类 sub 的全量造型(Low/Norm/Enh/Lv150/Lv160);未知子类返 null。</summary>
    public static WpnEncy? GetEncyclopedia(int sub)
    {
        EnsureLoaded();
        if (!_byType.TryGetValue(sub, out TypeEntry e)) return null;
        return new WpnEncy(e.Low.Select(kv => (kv.Key, kv.Value)).ToList(),
                           e.NormMin, e.NormMax, e.Norm,
                           e.EnhMin, e.EnhMax, e.Enh, e.Lv150, e.Lv160);
    }

    /// <summary>子类 sub 在 level 档的造型列表。</summary>
    public static IReadOnlyList<Style> Styles(int sub, int level, string channel)
    {
        EnsureLoaded();
        if (!_byType.TryGetValue(sub, out TypeEntry e)) return new List<Style>();
        // Checks run in a fixed order: low point, normal band, enhanced band, then 150 and 160. A
        // level 150 that falls inside the enhanced band therefore returns the band list, not
        // Lv150.
        if (e.Low.TryGetValue(level, out Style? low)) return new List<Style> { low };
        if (level >= e.NormMin && level <= e.NormMax) return e.Norm;
        if (level >= e.EnhMin && level <= e.EnhMax) return e.Enh;
        if (level == 150 && e.Lv150 != null) return new List<Style> { e.Lv150 };
        if (level == 160 && e.Lv160 != null) return new List<Style> { e.Lv160 };
        return new List<Style>();
    }

    /// <summary>一个子类的完整造型表。</summary>
    sealed class TypeEntry
    {
        /// <summary>
        /// Sorted, so GetEncyclopedia reports low levels in ascending order.
        /// </summary>
        public readonly SortedDictionary<int, Style> Low = new ();
        public int NormMin, NormMax;
        public List<Style> Norm = new ();
        public int EnhMin, EnhMax;
        public List<Style> Enh = new ();
        public Style? Lv150; // nLev=150 档
        public Style? Lv160; // nLev=160 档
    }

    static Dictionary<int, string>? _typeNames; // 子类名
    static Dictionary<int, TypeEntry>? _byType; // 造型表

    /// <summary>
    /// Icon1 and Icon2 are 0 when the source entry had no numeric icon.
    /// </summary>
    public sealed record Style(string Name, int Id, long Icon1, long Icon2);

    /// <summary>子类的全量造型。</summary>
    public sealed record WpnEncy(
        IReadOnlyList<(int Key, Style St)> Low,
        int NormMin, int NormMax, IReadOnlyList<Style> Norm,
        int EnhMin, int EnhMax, IReadOnlyList<Style> Enh,
        Style? Lv150, Style? Lv160);
}
