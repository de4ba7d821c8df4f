/*
 * Two independent pieces for official map platforms. OfficialMapMotion is a self-contained
 * timeline at 30 ticks per second that waits, walks between waypoints, and chooses facing and
 * animation frames. OfficialMapPlatformController applies incoming platform states to the scene.
 * ApplyState creates one WAS-backed node per part id under the Y-sort root, places it and tweens
 * it toward its target, and selects the frame list for its action. It also updates map mask layers
 * and extra-layer opacity, and _Process then steps the frames. Configure must run before
 * ApplyState, and ClearMap reverts every map-level change on a map switch or when the node leaves
 * the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Deterministic 30Hz timeline for an official non-player map character/platform.</summary>
public sealed class OfficialMapMotion
{
    public const int TicksPerSecond = 30;
    private readonly int[][] _points;
    private readonly int _speed;
    private readonly int _standFrames, _walkFrames, _directions;
    /// <summary>
    /// Only the low 16 bits of each value are used, to size waits.
    /// </summary>
    private readonly Func<uint> _random;
    /// <summary>
    /// _clock drives both frame counters; _dx, _dy and _segmentTicks describe the segment currently
    /// being walked.
    /// </summary>
    private int _current, _segmentTicks, _dx, _dy, _clock, _standFrame, _walkFrame, _standDirection, _walkDirection;
    private bool _walking;
    public Vector2I Position { get; private set; }
    public bool Walking => _walking;
    public int Frame => Walking ? _walkFrame : _standFrame;
    public int Direction => Walking ? _walkDirection : _standDirection;
    public int WaitTicks { get; private set; }
    public int RemainingTicks { get; private set; }
    /// <summary>
    /// initialPoint must index points, and each point holds at least x and y; the timeline starts
    /// standing on that point.
    /// </summary>
    public OfficialMapMotion(int[][] points, int speed, int initialPoint, int standFrames, int walkFrames, int directions, Func<uint> random)
    {
        _points = points; _speed = speed; _current = initialPoint; _standFrames = standFrames; _walkFrames = walkFrames; _directions = directions; _random = random;
        Position = new Vector2I(points[_current][0], points[_current][1]);
    }

    public void Tick()
    {
        // A tick that finishes a walk (RemainingTicks 0, no wait) starts a new wait of 30 to 119
        // ticks, and the standing pose keeps the last walking direction.
        if (WaitTicks > 0) WaitTicks--;
        else if (RemainingTicks == 0) { WaitTicks = (int)(_random() & 0xFFFF) % 90 + TicksPerSecond; _standDirection = _walkDirection; }

        // A walk starts on the same tick that the wait counts down to zero.
        if (RemainingTicks == 0 && WaitTicks == 0)
        {
            var from = _points[_current];
            _current = (_current + 1) % _points.Length;
            var to = _points[_current];
            // With one waypoint, _current stays 0 and the character only waits again, for 10 to 39
            // ticks.
            if (_points.Length == 1) WaitTicks = (int)(_random() & 0xFFFF) % TicksPerSecond + 10;
            else
            {
                _dx = to[0] - from[0]; _dy = to[1] - from[1];
                // Integer math: for dx=30, dy=40 and speed 20, the length is 50, so 4*50/20+1
                // gives 11 ticks; short hops still take at least 4 ticks.
                _segmentTicks = Math.Max(4, 4 * (int)Math.Sqrt(_dx * _dx + _dy * _dy) / _speed + 1);
                RemainingTicks = _segmentTicks;
                // oct is always 0..31 because of the mask.
                var oct = ((637813 - (int)((float)Math.Atan2(_dx, _dy) * 10000f)) % 62800 / 1962) & 31;
                // For other direction counts, oct is bucketed evenly; with 4 directions and oct
                // 30, (4+30)%32/8 gives 0.
                _walkDirection = _directions == 8 ? Direction8[oct] : (16 / _directions + oct) % 32 / (32 / _directions);
            }
        }
        // Decrements once even on the tick the segment starts, so that tick already shows
        // movement.
        if (RemainingTicks > 0 && WaitTicks == 0) RemainingTicks--;
        var point = _points[_current];
        // Position is the target minus the remaining share of the delta; with 11 segment ticks, dx
        // 30 and 10 ticks left, x is the target minus 27.
        Position = RemainingTicks == 0 ? new Vector2I(point[0], point[1])
            : new Vector2I(point[0] - RemainingTicks * _dx / _segmentTicks, point[1] - RemainingTicks * _dy / _segmentTicks);
        _walking = WaitTicks == 0;
        // The clock is not reset when switching between standing and walking; it is only wrapped
        // into the new cycle length.
        _clock = (_clock + 1) % ((Walking ? _walkFrames : _standFrames) * 2);
        // Frames change on odd clock values, so each frame is held for 2 ticks; with 4 walk
        // frames, clock values 1, 3, 5 and 7 give frames 0 to 3.
        if ((_clock & 1) != 0) { if (Walking) _walkFrame = _clock / 2; else _standFrame = _clock / 2; }
    }

    private static readonly byte[] Direction8 = { 0, 0, 0, 4, 4, 4,4, 1, 1, 1, 1, 1, 5, 5, 2, 2, 2, 2, 2, 6, 6, 6, 6, 3, 3, 3, 3,3, 7, 7, 0, 0 };
}

/// <summary>Lifecycle controller for official map-2050/2052 WAS platform animation states.</summary>
public partial class OfficialMapPlatformController : Node
{
    /// <summary>
    /// Per-part render state: Frames is the entry of Actions for the current Action, Cursor indexes
    /// Frames.Frames, and Elapsed carries leftover seconds between _Process calls.
    /// </summary>
    private sealed class Part { public Node2D Node = null!; public LayeredWasStack Layers = null!; public Dictionary<string, MapPlatformActionFramesDto> Actions = new(StringComparer.Ordinal); public MapPlatformActionFramesDto? Frames; public int Cursor; public int Direction; public double Elapsed; public string Action = ""; }
    private const double NpcFrameStepSeconds = 1.0 / 30.0;
    private Node2D _ySort = null!;
    private MapParser _mapParser = null!;
    private MapMask _mapMask = null!;
    private Tween? _motion;
    private readonly Dictionary<string, Part> _parts = new();
    private readonly HashSet<int> _disabledLayers = new();
    private readonly Dictionary<int, float> _opacities = new();
    private int _mapId, _phase, _mapOriginalZ;
    public event Action<MapPlatformStateDto>? StateApplied;

    public void Configure(Node2D ySort, MapParser mapParser, MapMask mapMask)
    {
        // The parser's z index is captured once so ClearMap can restore it and ApplyState can
        // offset from it without accumulating.
        _ySort = ySort; _mapParser = mapParser; _mapMask = mapMask; _mapOriginalZ = _mapParser.ZIndex;
        // Animation stays off until the first state arrives.
        SetProcess(false);
    }

    /// <summary>Match MapSprite2D.cs LoadSanitizedReader(): mirrored dfPackName always needs the EntryUID path.</summary>
    private static WasReader LoadSanitizedReader(MapPlatformPartDto definition)
    {
        WasReader? reader = null;
        // The entry uid is formatted as eight hex digits, so uid 0x1A2B becomes "0x00001A2B".
        if (!string.IsNullOrEmpty(definition.PackName) && definition.EntryUid != 0)
            reader = LayeredWasStack.LoadPackReader(definition.PackName, $"0x{definition.EntryUid:X8}");
        // Falls back to the asset library when the pack lookup is skipped or finds nothing.
        if (reader is null && !string.IsNullOrEmpty(definition.AssetSha256) && OfficialAssetLibrary.Describe(definition.AssetSha256) is { } asset)
            reader = LayeredWasStack.LoadPackReader(asset.PackName, $"0x{asset.EntryId:X8}");
        if (reader is null || !reader.IsValid) throw new InvalidDataException($"Missing official platform WAS shape={definition.ShapeId} uid=0x{definition.EntryUid:X8}");
        return reader;
    }

    public void ApplyState(MapPlatformStateDto state)
    {
        if (_mapId != state.MapId)
        {
            // ClearMap restores the original z first, so the -10 offset is applied once per map.
            ClearMap(); _mapId = state.MapId;
            // Map 2050/2052 platform parts are official high sprites that pass
            // behind the map-2050 seafloor water layer, not above all map art.
            _mapParser.ZIndex = _mapOriginalZ - 10;
            _mapMask.SetPlatformLayerSorting(state.MapId == 1253);
        }
        _motion?.Kill();
        // One parallel tween per state, so every part move and opacity fade in this state runs at
        // the same time and is cancelled by the next state.
        _motion = CreateTween().SetParallel(true);
        foreach (var definition in state.Parts)
        {
            if (!_parts.TryGetValue(definition.Id, out var part))
            {
                // Platform shapes are independent WAS containers, not MapInfo
                // uGridID indices. Unlike the finite terrain tile table, sparse
                // official platform ids must not interrupt a 0..n shape search.
                var reader = LoadSanitizedReader(definition);
                var node = new Node2D { Name = "OfficialPlatform_" + definition.Id };
                _ySort.AddChild(node);
                var layers = new LayeredWasStack(node, "OfficialPlatformLayer");
                layers.SetLayers(new List<WasReader> { reader });
                part = new Part { Node = node, Layers = layers, Actions = definition.Actions ?? new(StringComparer.Ordinal) };
                _parts.Add(definition.Id, part);
                GameLog.I($"[OfficialPlatform·Part] map={state.MapId} shape={definition.ShapeId} uid=0x{definition.EntryUid:X8}");
            }
            else if (definition.Actions is { Count: > 0 } && part.Actions.Count == 0) { part.Actions = definition.Actions; part.Actions.TryGetValue(part.Action, out part.Frames); }
            // Each state snaps the part to its reported position before any tween moves it toward
            // the target.
            part.Node.Position = new Vector2((float)definition.WorldX, (float)definition.WorldY);
            // Dynamic WASDB layer lives inside the dynamic Y-sort root.
            // Source z is not an absolute canvas order: the official client
            // adjusts actor/platform layers in bands so one actor can pass
            // behind a higher platform and in front of a lower one.
            part.Node.ZIndex = SourceSortBand(definition.SourceZ);
            part.Node.SetMeta("official_source_z", definition.SourceZ);
            // A change of action or direction restarts the animation; the first frame index is
            // shown, or 0 when the action has no frames.
            if (part.Action != definition.Action || part.Direction != definition.Direction)
            {
                part.Action = definition.Action; part.Direction = definition.Direction; part.Cursor = 0; part.Elapsed = 0;
                part.Actions.TryGetValue(definition.Action, out part.Frames);
                part.Layers.ShowFrame(part.Direction, part.Frames is { Frames.Length: > 0 } ? part.Frames.Frames[0] : 0);
                GameLog.D($"[OfficialPlatform·Action] map={state.MapId} part={definition.Id} action={part.Action} direction={part.Direction} des_frames={part.Frames?.Frames.Length ?? 0}");
            }
            // Fixed parts, or states with no time left, stay at the snapped position.
            if (!definition.Fixed && state.RemainingMs > 0)
                _motion.TweenProperty(part.Node, "position", new Vector2((float)definition.TargetWorldX, (float)definition.TargetWorldY), state.RemainingMs / 1000);
        }
        if (state.View is not null) ApplyView(state.View);
        if (_phase != state.Phase)
            GameLog.I($"[OfficialPlatform·Phase] map={state.MapId} phase={state.Phase} world=({state.WorldX:F2},{state.WorldY:F2}) remaining_ms={state.RemainingMs:F0} riders={state.Riders.Count}");
        _phase = state.Phase;
        // StateApplied fires only after parts, view and phase are all updated.
        SetProcess(true);
        StateApplied?.Invoke(state);
    }

    public override void _Process(double delta)
    {
        foreach (var part in _parts.Values)
        {
            // Parts with fewer than two frames are static, so nothing is scheduled for them.
            if (part.Frames is not { Frames.Length: >= 2 } frames) continue;
            part.Elapsed += delta;
            // Each frame lasts its wait entry in 1/30 s steps; missing or non-positive entries
            // count as 1.
            int waitTime(int cursor) => frames.WaitTimes is { } wait && cursor < wait.Length && wait[cursor] > 0 ? wait[cursor] : 1;
            var stepSeconds = NpcFrameStepSeconds * waitTime(part.Cursor);
            if (part.Elapsed < stepSeconds) continue;
            // Catches up over several frames after a long delta: with waits [2,1] and 0.08 s
            // elapsed, the cursor moves to 1 with about 0.013 s left over, and only the final
            // frame is drawn.
            do
            {
                part.Elapsed -= stepSeconds; part.Cursor = (part.Cursor + 1) % frames.Frames.Length;
                stepSeconds = NpcFrameStepSeconds * waitTime(part.Cursor);
            } while (part.Elapsed >= stepSeconds);
            part.Layers.ShowFrame(part.Direction, frames.Frames[part.Cursor]);
        }
    }

    private void ApplyView(MapPlatformRenderDto view)
    {
        // Only the difference from the previous set is sent to the mask, then the new set replaces
        // the tracked one.
        var disabled = new HashSet<int>(view.DisabledMapMaskLayers);
        foreach (var layer in _disabledLayers)
            if (!disabled.Contains(layer)) _mapMask.SetLayerDisabled(layer, false);
        foreach (var layer in disabled)
            if (!_disabledLayers.Contains(layer)) _mapMask.SetLayerDisabled(layer, true);
        _disabledLayers.Clear(); foreach (var layer in disabled) _disabledLayers.Add(layer);
        foreach (var extra in view.ExtraLayers)
        {
            var opacity = (float)extra.Opacity;
            var target = (float)extra.TargetOpacity;
            // Opacity is written immediately only when it differs from the last value recorded for
            // that layer.
            if (!_opacities.TryGetValue(extra.Layer, out var current) || current != opacity)
                _mapParser.SetExtraLayerOpacity(extra.Layer, opacity);
            _opacities[extra.Layer] = opacity;
            if (extra.RemainingMs > 0)
            {
                // Copied into a local so the tween callback uses this layer.
                int layer = extra.Layer;
                // ApplyView is called only from ApplyState, after the shared tween exists.
                _motion!.TweenMethod(Callable.From<float>(value => _mapParser.SetExtraLayerOpacity(layer, value)),
                    (double)opacity, (double)target, extra.RemainingMs / 1000);
            }
        }
    }

    /// <summary>
    /// Maps the fixed set of source z values to z bands -4..4 under the Y-sort root.
    /// </summary>
    public static int SourceSortBand(int source) => source switch
    {
        0 => 0,
        1000 => 1,
        2000 => 2,
        3000 => 3,
        4000 => 4,
        -100 => -1,
        -500 => -2,
        -1000 => -3,
        -4000 => -4,
        // Actors can occupy several high/low bands after entering or lifting.
        // Do not invent a medium band for missing actor records: that made
        // Amure appear against the seafloor layer after the platform rose.
        _ => throw new ArgumentException($"Unknown official platform sort value: {source}"),
    };

    /// <summary>
    /// Safe to call before Configure, since the mask and parser are null-checked.
    /// </summary>
    public void ClearMap()
    {
        _motion?.Kill(); _motion = null;
        foreach (var part in _parts.Values) { part.Node.GetParent().RemoveChild(part.Node); part.Node.QueueFree(); }
        _parts.Clear();
        if (_mapMask is not null)
        {
            // Re-enables every mask layer the view disabled and resets every touched extra layer
            // to full opacity.
            foreach (var layer in _disabledLayers) _mapMask.SetLayerDisabled(layer, false);
            _mapMask.SetPlatformLayerSorting(false);
        }
        if (_mapParser is not null)
        {
            foreach (var layer in _opacities.Keys) _mapParser.SetExtraLayerOpacity(layer, 1f);
            _mapParser.ZIndex = _mapOriginalZ;
        }
        // Resetting _mapId to 0 makes the next ApplyState take the map-change path.
        _disabledLayers.Clear(); _opacities.Clear(); _mapId = 0; _phase = 0;
        SetProcess(false);
    }
    /// <summary>
    /// Leaving the tree restores the map to its original layering.
    /// </summary>
    public override void _ExitTree() => ClearMap();
}
