/*
 * Keeps a process-wide status encyclopedia table loaded from server JSON. Init parses, cleans and
 * indexes a fresh list, id map and group order, then swaps all three in under one lock; readers
 * take the same lock, so none sees a mix of old and new tables. Filter snapshots the list once
 * through All and keeps table order.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Encyclopedia;

/// <summary>
/// 状态百科总表：由服务端下发的 JSON（{ "group_order": [...], "entries": [...] }）装入。
/// </summary>
public static class StatusEncyclopediaCatalog
{
    /// <summary>不筛选开发状态的取值。</summary>
    private const string AllStatuses = "全部";

    private sealed class Document
    {
        public List<string> GroupOrder { get; set; } = new();
        public List<StatusEncyclopediaEntry> Entries { get; set; } = new();
    }

    private static readonly object Gate = new();
    private static IReadOnlyList<StatusEncyclopediaEntry> _entries = Array.Empty<StatusEncyclopediaEntry>();
    private static Dictionary<string, StatusEncyclopediaEntry> _byId = new(StringComparer.Ordinal);
    private static IReadOnlyList<string> _groupOrder = Array.Empty<string>();

    /// <summary>分组显示顺序：先为 JSON 给出的顺序，再按条目首次出现补上未列出的分组。</summary>
    public static IReadOnlyList<string> GroupOrder { get { lock (Gate) return _groupOrder; } }

    /// <summary>替换整张表。空串或无效 JSON 得到空表；无 id 的条目与重复 id 的后者被丢弃。</summary>
    public static void Init(string? json)
    {
        Document? doc = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON is treated like no input, giving an empty table.
            try { doc = JsonSerializer.Deserialize<Document>(json, NetworkSerializer.Options); }
            catch (JsonException) { doc = null; }
        }
        var entries = new List<StatusEncyclopediaEntry>();
        var byId = new Dictionary<string, StatusEncyclopediaEntry>(StringComparer.Ordinal);
        var order = new List<string>();
        var seenGroups = new HashSet<string>(StringComparer.Ordinal);
        // Group names are trimmed and deduplicated ordinally; blank names are skipped, so JSON
        // order wins and later first appearances append.
        void AddGroup(string? g) { if (!string.IsNullOrWhiteSpace(g) && seenGroups.Add(g.Trim())) order.Add(g.Trim()); }
        if (doc != null)
        {
            foreach (var g in doc.GroupOrder) AddGroup(g);
            foreach (var e in doc.Entries)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Id)) continue;
                // Ids are trimmed in place so Get, which trims its argument, matches them.
                e.Id = e.Id.Trim();
                e.Sources ??= Array.Empty<string>();
                e.Aliases ??= Array.Empty<string>();
                // The first entry with an id wins; a later duplicate is skipped entirely,
                // including its group.
                if (!byId.TryAdd(e.Id, e)) continue;
                entries.Add(e);
                // A blank group falls back to the category when recording group order.
                AddGroup(string.IsNullOrWhiteSpace(e.Group) ? e.Category : e.Group);
            }
        }
        // New collections are swapped in together; snapshots returned earlier by All stay
        // unchanged because they are never mutated.
        lock (Gate)
        {
            _entries = entries;
            _byId = byId;
            _groupOrder = order;
        }
    }

    public static IReadOnlyList<StatusEncyclopediaEntry> All() { lock (Gate) return _entries; }

    public static StatusEncyclopediaEntry? Get(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Gate) return _byId.TryGetValue(id.Trim(), out var e) ? e : null;
    }

    /// <summary>
    /// 开发状态为空或「全部」时不按状态筛选，否则需完全相等；关键词（忽略大小写）命中
    /// 名称、id、分类、分组或任一别名即保留。保持总表顺序。
    /// </summary>
    public static IReadOnlyList<StatusEncyclopediaEntry> Filter(string? developmentStatus, string? keyword)
    {
        var status = developmentStatus?.Trim();
        // A blank status or AllStatuses disables the status check; any other value is trimmed and
        // must match exactly, case included.
        bool byStatus = !string.IsNullOrEmpty(status) && status != AllStatuses;
        var kw = keyword?.Trim();
        bool byKeyword = !string.IsNullOrEmpty(kw);
        var result = new List<StatusEncyclopediaEntry>();
        foreach (var e in All())
        {
            if (byStatus && !string.Equals(e.DevelopmentStatus, status, StringComparison.Ordinal)) continue;
            if (byKeyword && !Matches(e, kw!)) continue;
            result.Add(e);
        }
        return result;
    }

    private static bool Matches(StatusEncyclopediaEntry e, string kw)
    {
        static bool Has(string? s, string k) => !string.IsNullOrEmpty(s) && s.Contains(k, StringComparison.OrdinalIgnoreCase);
        // Aliases is non-null for every entry installed by Init, so Any needs no null guard.
        return Has(e.Name, kw) || Has(e.Id, kw) || Has(e.Category, kw) || Has(e.Group, kw) || e.Aliases.Any(a => Has(a, kw));
    }
}
