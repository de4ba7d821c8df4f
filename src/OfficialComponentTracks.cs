/*
 * Keeps the live state of a set of JSON-described nodes and moves it along a tick timeline. The
 * constructor reads the loop bounds and sorts the transitions by their numeric tick. Reset
 * rebuilds every node's property map from Nodes. Run then applies transitions in order from the
 * shared cursor next. Advance turns seconds into ticks at 30 per second. On crossing the loop end
 * it finishes the lap, resets and replays up to the wrapped tick. Run relies on Reset having run
 * first, because next assumes nodes already holds the effect of every earlier transition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

/// <summary>
/// 外观描述里的 Tracks：节点初始状态加按 tick（30/秒）触发的状态变换，循环区间为
/// [LoopStartTick, LoopStartTick+LoopSpanTicks)。格式：
/// { LoopStartTick, LoopSpanTicks, SceneMaskAnchor?, DrawOrder?: [id…],
///   Nodes: [{ Id, Parent, Palette?, Frame?, Visible?, Source?, SourceFrameCount?, Position?: [x,y], Anchor?: [x,y],
///             Alpha?, Sort?, Direction?, MirrorX? }…],
///   Transitions: { "tick": { State: 操作, Events?: [[attributes, data]…] }… } }。
/// 操作：{ Operation: "node.state", Node, Values: {属性: 值} }、{ Operation: "visual.batch", Values: [操作…] }、
/// { Operation: "draw.order", Values: [id…]|null }、{ Operation: "scene.mask", Values: "none"|"owner"|null }。
/// 可视值改变时 VisualRevision 递增，Palette 改变时 PaletteVersion 也递增。
/// </summary>
public sealed class OfficialComponentTracks
{
    /// <summary>
    /// Shared empty array returned by PaletteOperations, so callers always get an array. Clone
    /// makes the element independent of the parsed document.
    /// </summary>
    static readonly JsonElement EmptyOperations = JsonDocument.Parse("[]").RootElement.Clone();

    readonly JsonElement tracks;
    /// <summary>
    /// Sorted ascending by tick. int.Parse throws if a Transitions key is not an integer.
    /// </summary>
    readonly (int Tick, JsonElement Transition)[] transitions;
    /// <summary>
    /// Node id → property name → current JSON value. It starts from the Nodes entries and
    /// node.state operations overwrite it.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, JsonElement>> nodes = new(StringComparer.Ordinal);
    readonly int loopStart, loopSpan;
    /// <summary>
    /// Index of the first transition not yet applied. Run only moves it forward and Reset sets it
    /// back to 0, so a transition is never applied twice within one pass.
    /// </summary>
    int next;
    /// <summary>
    /// Current position in ticks; it can be fractional.
    /// </summary>
    double tick;

    /// <summary>
    /// Raised on every visual change and on every Reset, so any change of drawn state moves it
    /// forward.
    /// </summary>
    public int VisualRevision { get; private set; }
    public int PaletteVersion { get; private set; }
    public string? SceneMaskAnchor { get; private set; }
    /// <summary>当前绘制顺序；轨道没有时为 null。</summary>
    public string[]? DrawOrder { get; private set; }
    /// <summary>已触发的事件（[attributes, data]），按触发顺序累积。</summary>
    public List<JsonElement> Events { get; } = new();

    /// <summary>previous 不为空时接续其时间位置（已触发的事件不再重复记录）。</summary>
    public OfficialComponentTracks(JsonElement tracks, OfficialComponentTracks? previous)
    {
        this.tracks = tracks;
        // A missing LoopStartTick or LoopSpanTicks reads as 0. A span of 0 turns off wrapping in
        // Advance.
        loopStart = tracks.TryGetProperty("LoopStartTick", out var start) ? start.GetInt32() : 0;
        loopSpan = tracks.TryGetProperty("LoopSpanTicks", out var span) ? span.GetInt32() : 0;
        transitions = tracks.TryGetProperty("Transitions", out var list) && list.ValueKind == JsonValueKind.Object
            ? list.EnumerateObject().Select(p => (int.Parse(p.Name, CultureInfo.InvariantCulture), p.Value)).OrderBy(t => t.Item1).ToArray()
            : [];
        // Carrying the counters over keeps them rising across a track swap. Reset then adds one
        // more, so the new instance starts above the previous one, for example 5 → 6.
        if (previous != null) { VisualRevision = previous.VisualRevision; PaletteVersion = previous.PaletteVersion; tick = previous.tick; }
        Reset();
        // Catches up to the carried tick, including that tick. A fresh instance records events
        // from every transition at or before tick 0. A successor uses eventsFrom = +∞, so the
        // catch-up records no event a second time.
        Run(tick, true, previous == null ? double.NegativeInfinity : double.PositiveInfinity);
    }

    /// <summary>回到初始状态；之后从第一条变换重新应用。</summary>
    void Reset()
    {
        // Drops every node, including nodes created only by node.state, before rebuilding from
        // Nodes.
        nodes.Clear();
        next = 0;
        // SceneMaskAnchor and DrawOrder go back to their top-level values, because transitions may
        // have replaced them.
        SceneMaskAnchor = tracks.TryGetProperty("SceneMaskAnchor", out var anchor) ? anchor.GetString() : null;
        DrawOrder = tracks.TryGetProperty("DrawOrder", out var order) ? Ids(order) : null;
        // GetProperty throws if the description has no Nodes array.
        foreach (var node in tracks.GetProperty("Nodes").EnumerateArray())
        {
            var id = node.GetProperty("Id").GetString()!;
            // Every property except Id is stored as-is, Parent included. A later node with the
            // same Id replaces the earlier one.
            nodes[id] = node.EnumerateObject().Where(p => p.Name != "Id").ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
        }
        // Both counters rise on every Reset, because the whole state has been rebuilt.
        VisualRevision++;
        PaletteVersion++;
    }

    /// <summary>
    /// Any non-array value, JSON null included, gives null. That is how draw.order with null Values
    /// clears the order.
    /// </summary>
    static string[]? Ids(JsonElement value) => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v => v.GetString()!).ToArray() : null;

    /// <summary>应用 tick 不晚于 upTo（inclusive 为 false 时早于）的变换；tick 不小于 eventsFrom 的变换记录其事件。</summary>
    void Run(double upTo, bool inclusive, double eventsFrom)
    {
        // Example: transitions at ticks 0, 10 and 20 with next = 1. Run(15, true) applies only
        // tick 10 and leaves next = 2. Run(20, false) would then apply nothing.
        for (; next < transitions.Length && (inclusive ? transitions[next].Tick <= upTo : transitions[next].Tick < upTo); next++)
        {
            var (at, transition) = transitions[next];
            // State is optional, so a transition may carry only events.
            if (transition.TryGetProperty("State", out var state)) Apply(state);
            // Only transitions at or after eventsFrom add their events. This keeps replayed
            // pre-loop events from being recorded again.
            if (at >= eventsFrom && transition.TryGetProperty("Events", out var events))
                foreach (var value in events.EnumerateArray()) Events.Add(value);
        }
    }

    void Apply(JsonElement state)
    {
        // Values is read before the switch, so every operation, visual.batch included, must have a
        // Values property or GetProperty throws.
        var values = state.GetProperty("Values");
        switch (state.GetProperty("Operation").GetString())
        {
            case "visual.batch":
                // Nested operations are applied in array order through the same method.
                foreach (var item in values.EnumerateArray()) Apply(item);
                break;
            case "node.state":
                var id = state.GetProperty("Node").GetString()!;
                // node.state on an id that is not in Nodes creates an empty node.
                if (!nodes.TryGetValue(id, out var node)) nodes[id] = node = new(StringComparer.Ordinal);
                foreach (var value in values.EnumerateObject())
                {
                    // Values are compared by raw JSON text. A value rewritten with identical text
                    // does not raise the revision.
                    if (node.TryGetValue(value.Name, out var old) && old.GetRawText() == value.Value.GetRawText()) continue;
                    node[value.Name] = value.Value;
                    VisualRevision++;
                    // A changed Palette raises both counters.
                    if (value.Name == "Palette") PaletteVersion++;
                }
                break;
            // draw.order and scene.mask raise VisualRevision even when the new value equals the
            // old one.
            case "draw.order":
                DrawOrder = Ids(values);
                VisualRevision++;
                break;
            case "scene.mask":
                // Any non-string value, null included, clears the mask anchor.
                SceneMaskAnchor = values.ValueKind == JsonValueKind.String ? values.GetString() : null;
                VisualRevision++;
                break;
            // Catches every other operation name, including a missing or null one.
            case var name:
                throw new NotSupportedException("rule_unimplemented: 未知部件轨道操作 " + name);
        }
    }

    /// <summary>越过循环终点时回到循环起点并从初始状态重放；没有循环区间时停在最后状态继续累计。</summary>
    public void Advance(double seconds)
    {
        // Zero or negative time is ignored, so the timeline never goes backwards.
        if (seconds <= 0) return;
        // 按 1e-9 取整，避免 0.7 秒 × 30 落在 20.999… 而晚一个 tick。
        var target = Math.Round(tick + seconds * 30d, 9);
        var end = loopStart + loopSpan;
        // Example: loopStart 10, span 20, so end 30. With tick 25 and 0.5 s, target is 40. Run(30,
        // false) finishes the lap. The target wraps to 10 + 30 % 20 = 20. Reset, then replay to
        // 20, recording events only at ticks ≥ 10. A jump over several spans only lands on the
        // modulo position.
        if (loopSpan > 0 && target >= end)
        {
            Run(end, false, double.NegativeInfinity);
            target = loopStart + (target - loopStart) % loopSpan;
            Reset();
            Run(target, true, loopStart);
        }
        else Run(target, true, double.NegativeInfinity);
        tick = target;
    }

    /// <summary>
    /// A missing node or property gives false and leaves value as default, whose ValueKind is
    /// Undefined.
    /// </summary>
    bool TryGet(string id, string name, out JsonElement value)
    {
        value = default;
        return nodes.TryGetValue(id, out var node) && node.TryGetValue(name, out value);
    }

    /// <summary>节点当前帧号；没有 Frame 状态时为 -1。</summary>
    public int Frame(string id) => TryGet(id, "Frame", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1;

    public bool TryGetPosition(string id, out double x, out double y)
    {
        // A Position array is read as doubles; Anchor below is read as ints.
        var has = TryGet(id, "Position", out var v) && v.ValueKind == JsonValueKind.Array;
        x = has ? v[0].GetDouble() : 0;
        y = has ? v[1].GetDouble() : 0;
        return has;
    }

    public bool TryGetAnchor(string id, out int x, out int y)
    {
        var has = TryGet(id, "Anchor", out var v) && v.ValueKind == JsonValueKind.Array;
        x = has ? v[0].GetInt32() : 0;
        y = has ? v[1].GetInt32() : 0;
        return has;
    }

    /// <summary>
    /// Relies on the default element being Undefined. A missing property gives false/false, and a
    /// non-boolean value returns false.
    /// </summary>
    bool TryGetBool(string id, string name, out bool value)
    {
        TryGet(id, name, out var v);
        value = v.ValueKind == JsonValueKind.True;
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    public bool TryGetVisible(string id, out bool visible) => TryGetBool(id, "Visible", out visible);

    public bool TryGetMirrorX(string id, out bool mirror) => TryGetBool(id, "MirrorX", out mirror);

    /// <summary>Parent 为 null 表示挂到根。</summary>
    public bool TryGetParent(string id, out string? parent)
    {
        // Returns true even when Parent is JSON null. This tells an explicit root parent apart
        // from a missing property.
        var has = TryGet(id, "Parent", out var v);
        parent = has && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return has;
    }

    /// <summary>Source 为 null 表示没有图源（节点不可见）。</summary>
    public bool TryGetSource(string id, out string? source)
    {
        // Same pattern as TryGetParent: an explicit null Source returns true with a null source.
        var has = TryGet(id, "Source", out var v);
        source = has && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return has;
    }

    bool TryGetNumber(string id, string name, out double value)
    {
        // A missing or non-number value gives false and 0.
        var has = TryGet(id, name, out var v) && v.ValueKind == JsonValueKind.Number;
        value = has ? v.GetDouble() : 0;
        return has;
    }

    public bool TryGetSourceFrameCount(string id, out int count)
    {
        var has = TryGetNumber(id, "SourceFrameCount", out var value);
        // The cast truncates toward zero, so 2.7 gives 2.
        count = (int)value;
        return has;
    }

    public bool TryGetSort(string id, out double sort) => TryGetNumber(id, "Sort", out sort);

    public bool TryGetAlpha(string id, out double alpha) => TryGetNumber(id, "Alpha", out alpha);

    public bool TryGetDirection(string id, out int direction)
    {
        var has = TryGetNumber(id, "Direction", out var value);
        // Truncated like SourceFrameCount: -1.5 gives -1.
        direction = (int)value;
        return has;
    }

    /// <summary>节点当前的调色板操作；没有时为空数组。</summary>
    public JsonElement PaletteOperations(string id) => TryGet(id, "Palette", out var v) && v.ValueKind == JsonValueKind.Array ? v : EmptyOperations;
}
