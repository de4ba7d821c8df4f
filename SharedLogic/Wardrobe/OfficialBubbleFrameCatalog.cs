/*
 * Keeps an in-memory table of bubble frames loaded from JSON, exposed as an eid-sorted list and an
 * eid lookup. Load builds fresh collections and only assigns them after a successful parse. It
 * also publishes the stage background hashes to OfficialBubbleFrameAssets. A failed parse leaves
 * the catalog and the hashes untouched, and before any successful load both are empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Wardrobe;

/// <summary>
/// 官服冒泡框目录（按 eid 索引）。表数据来自官服资源，经 <see cref="Load"/> 装入；未装入时为空。
/// </summary>
public static class OfficialBubbleFrameCatalog
{
    public sealed class Entry
    {
        public int Eid { get; set; }
        public int ResId { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public bool AllowColor { get; set; }
        public int CoordOffX { get; set; }
        public int CoordOffY { get; set; }
        public int SprOffX { get; set; }
        public int UpHeightOff { get; set; }
    }

    private sealed class Document
    {
        public List<Entry> Frames { get; set; } = new();
        public List<string> StageBackgroundShas { get; set; } = new();
    }

    private static IReadOnlyList<Entry> _all = Array.Empty<Entry>();
    private static Dictionary<int, Entry> _byEid = new();

    public static IReadOnlyList<Entry> All => _all;

    public static bool TryGet(int eid, [NotNullWhen(true)] out Entry? entry) => _byEid.TryGetValue(eid, out entry);

    /// <summary>
    /// 装入 { "frames": [...], "stage_background_shas": [...] }。eid &lt;= 0 或重复 eid 的条目被跳过，
    /// 目录按 eid 升序。无效 JSON 返回 false 且保留原目录。
    /// </summary>
    public static bool Load(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        Document? doc;
        try { doc = JsonSerializer.Deserialize<Document>(json, NetworkSerializer.Options); }
        catch (JsonException) { return false; }
        if (doc == null) return false;
        var byEid = new Dictionary<int, Entry>();
        foreach (var e in doc.Frames)
            if (e != null && e.Eid > 0) byEid.TryAdd(e.Eid, e);
        _byEid = byEid;
        // Example: eids 7, 3, 7 in the document yield the list [3, 7], holding the first entry
        // with eid 7.
        _all = byEid.Values.OrderBy(e => e.Eid).ToArray();
        // Blank hash strings are dropped before publishing.
        OfficialBubbleFrameAssets.StageBackgroundShas = doc.StageBackgroundShas.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        return true;
    }
}
