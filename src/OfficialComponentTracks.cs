using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// 外观描述里的 Tracks：按 tick（30/秒）推进的逐节点关键帧轨道（值保持到下一关键帧），循环区间为
/// [LoopStartTick, LoopStartTick+LoopSpanTicks)。格式：
/// { LoopStartTick, LoopSpanTicks, SceneMaskAnchor?, DrawOrder?: [[tick,[id…]]…], Events?: [[tick,attributes,data]…],
///   Nodes: { id: { Frame|X|Y|AnchorX|AnchorY|Visible|Parent|Sort|Source|SourceFrameCount|Alpha|Direction|MirrorX|Palette: [[tick,value]…] } } }。
/// 可视值换到另一关键帧时 VisualRevision 递增，调色板换帧时 PaletteVersion 递增。
/// </summary>
public sealed class OfficialComponentTracks
{
    static readonly JsonElement EmptyOperations = JsonDocument.Parse("[]").RootElement.Clone();

    sealed class Track
    {
        public int[] Ticks = [];
        public JsonElement[] Values = [];
        public int Index = -1;
    }

    readonly Dictionary<string, Dictionary<string, Track>> nodes = new(StringComparer.Ordinal);
    readonly Track? drawOrder;
    readonly (int Tick, JsonElement Event)[] events;
    readonly int loopStart, loopSpan;
    double tick;

    public int VisualRevision { get; private set; }
    public int PaletteVersion { get; private set; }
    public string? SceneMaskAnchor { get; }
    /// <summary>已触发的事件（[attributes, data]），按触发顺序累积。</summary>
    public List<JsonElement> Events { get; } = new();
    /// <summary>当前绘制顺序；轨道没有时为 null。</summary>
    public string[]? DrawOrder => drawOrder is { Index: >= 0 } d
        ? d.Values[d.Index].EnumerateArray().Select(v => v.GetString()!).ToArray()
        : null;

    /// <summary>previous 不为空时接续其时间位置与修订号。</summary>
    public OfficialComponentTracks(JsonElement tracks, OfficialComponentTracks? previous)
    {
        loopStart = Int(tracks, "LoopStartTick");
        loopSpan = Int(tracks, "LoopSpanTicks");
        SceneMaskAnchor = tracks.TryGetProperty("SceneMaskAnchor", out var anchor) && anchor.ValueKind == JsonValueKind.String
            ? anchor.GetString() : null;
        if (tracks.TryGetProperty("DrawOrder", out var order) && order.ValueKind == JsonValueKind.Array)
            drawOrder = Parse(order);
        if (tracks.TryGetProperty("Nodes", out var nodeTracks) && nodeTracks.ValueKind == JsonValueKind.Object)
            foreach (var node in nodeTracks.EnumerateObject())
                nodes[node.Name] = node.Value.EnumerateObject()
                    .Where(p => p.Value.ValueKind == JsonValueKind.Array)
                    .ToDictionary(p => p.Name, p => Parse(p.Value), StringComparer.Ordinal);
        events = tracks.TryGetProperty("Events", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(e => (e[0].GetInt32(), JsonDocument.Parse(
                $"[{e[1].GetRawText()},{(e.GetArrayLength() > 2 ? e[2].GetRawText() : "{}")}]").RootElement.Clone())).ToArray()
            : [];
        if (previous != null)
        {
            tick = previous.tick;
            VisualRevision = previous.VisualRevision + 1;
            PaletteVersion = previous.PaletteVersion + 1;
        }
        Seek(tick);
        FireEvents(-1, tick);
    }

    static int Int(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    static Track Parse(JsonElement keys) => new()
    {
        Ticks = keys.EnumerateArray().Select(k => k[0].GetInt32()).ToArray(),
        Values = keys.EnumerateArray().Select(k => k[1].Clone()).ToArray(),
    };

    /// <summary>越过循环终点时回到循环起点；没有循环区间时停在原地继续累计。</summary>
    double Wrap(double t) => loopSpan > 0 && t >= loopStart + loopSpan ? loopStart + (t - loopStart) % loopSpan : t;

    public void Advance(double seconds)
    {
        if (seconds <= 0) return;
        double from = tick, raw = tick + seconds * 30d;
        tick = Wrap(raw);
        if (tick < raw) { FireEvents(from, loopStart + loopSpan); FireEvents(loopStart - 1e-9, tick); }
        else FireEvents(from, tick);
        Seek(tick);
    }

    void FireEvents(double after, double upTo)
    {
        foreach (var (at, value) in events)
            if (at > after && at <= upTo) Events.Add(value);
    }

    /// <summary>把每条轨道定位到不晚于 t 的最后关键帧，并据此更新修订号。</summary>
    void Seek(double t)
    {
        bool visual = false, palette = false;
        foreach (var node in nodes.Values)
            foreach (var (name, track) in node)
                if (Locate(track, t))
                {
                    if (name == "Palette") palette = true;
                    else visual = true;
                }
        if (drawOrder != null && Locate(drawOrder, t)) visual = true;
        if (visual || palette) VisualRevision++;
        if (palette) PaletteVersion++;
    }

    static bool Locate(Track track, double t)
    {
        int index = Array.FindLastIndex(track.Ticks, k => k <= t);
        if (index == track.Index) return false;
        track.Index = index;
        return true;
    }

    bool TryGet(string id, string name, out JsonElement value)
    {
        value = default;
        if (!nodes.TryGetValue(id, out var node) || !node.TryGetValue(name, out var track) || track.Index < 0) return false;
        value = track.Values[track.Index];
        return true;
    }

    /// <summary>节点当前帧号；没有 Frame 轨道时为 -1。</summary>
    public int Frame(string id) => TryGet(id, "Frame", out var v) ? v.GetInt32() : -1;

    public bool TryGetPosition(string id, out double x, out double y)
    {
        bool hasX = TryGet(id, "X", out var vx), hasY = TryGet(id, "Y", out var vy);
        x = hasX ? vx.GetDouble() : 0;
        y = hasY ? vy.GetDouble() : 0;
        return hasX || hasY;
    }

    public bool TryGetAnchor(string id, out int x, out int y)
    {
        bool hasX = TryGet(id, "AnchorX", out var vx), hasY = TryGet(id, "AnchorY", out var vy);
        x = hasX ? vx.GetInt32() : 0;
        y = hasY ? vy.GetInt32() : 0;
        return hasX || hasY;
    }

    public bool TryGetVisible(string id, out bool visible)
    {
        visible = TryGet(id, "Visible", out var v) && v.ValueKind == JsonValueKind.True;
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    public bool TryGetMirrorX(string id, out bool mirror)
    {
        mirror = TryGet(id, "MirrorX", out var v) && v.ValueKind == JsonValueKind.True;
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    /// <summary>Parent 轨道值为 null 表示挂到根。</summary>
    public bool TryGetParent(string id, out string? parent)
    {
        bool has = TryGet(id, "Parent", out var v);
        parent = has && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return has;
    }

    public bool TryGetSource(string id, out string? source)
    {
        bool has = TryGet(id, "Source", out var v);
        source = has && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return has;
    }

    public bool TryGetSourceFrameCount(string id, out int count)
    {
        count = TryGet(id, "SourceFrameCount", out var v) ? v.GetInt32() : 0;
        return v.ValueKind == JsonValueKind.Number;
    }

    public bool TryGetSort(string id, out double sort)
    {
        sort = TryGet(id, "Sort", out var v) ? v.GetDouble() : 0;
        return v.ValueKind == JsonValueKind.Number;
    }

    public bool TryGetAlpha(string id, out double alpha)
    {
        alpha = TryGet(id, "Alpha", out var v) ? v.GetDouble() : 1;
        return v.ValueKind == JsonValueKind.Number;
    }

    public bool TryGetDirection(string id, out int direction)
    {
        direction = TryGet(id, "Direction", out var v) ? v.GetInt32() : 0;
        return v.ValueKind == JsonValueKind.Number;
    }

    /// <summary>节点当前的调色板操作；没有时为空数组。</summary>
    public JsonElement PaletteOperations(string id) => TryGet(id, "Palette", out var v) ? v : EmptyOperations;

    /// <summary>
    /// 节点 key 在第 atTick 个 tick（不改变当前时间）的 Y 值，按贴图高度取周期相位；没有 Y 轨道时为 null。
    /// </summary>
    public int? PhaseY(string key, long atTick, int textureHeight)
    {
        if (string.IsNullOrEmpty(key) || !nodes.TryGetValue(key, out var node) || !node.TryGetValue("Y", out var track)) return null;
        int index = Array.FindLastIndex(track.Ticks, k => k <= Wrap(atTick));
        if (index < 0) return null;
        int y = (int)Math.Round(track.Values[index].GetDouble());
        return textureHeight > 0 ? (y % textureHeight + textureHeight) % textureHeight : y;
    }
}
