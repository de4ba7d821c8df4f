/*
 * Keeps per-unit tint, pose and scale overrides for battle presentation. They are filled from
 * timeline ops or direct Apply calls and read through GetActiveTint, GetActivePose and
 * EvaluateScale. Callers pass their own clock in seconds to each call, and nothing here advances
 * time. Tick(now) drops expired tints and poses and finished scale tweens that end at 1. It
 * returns the units that changed, plus units still mid-tween. Each layer carries a priority and a
 * sequence number, so the newest layer of the highest priority wins.
 */
using System.Globalization;
using System.Text.Json;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Presentation;

/// <summary>
/// ParseBlend maps blend names onto these; any unrecognized name becomes Tint.
/// </summary>
public enum BattleUnitTintBlendKind
{
    Tint = 0,
    Add = 1,
    Multiply = 2,
    Screen = 3,
}

/// <summary>An RGBA colour in 0..1.</summary>
public readonly record struct BattleTintColor(float R, float G, float B, float A)
{
    /// <summary>Parses "#RRGGBB", "#RRGGBBAA" or the same without '#'.</summary>
    public static bool TryParseHex(string? hex, out BattleTintColor color)
    {
        color = default;
        var s = (hex ?? string.Empty).Trim().TrimStart('#');
        // Surrounding whitespace and every leading '#' are stripped first, and then exactly 6 or 8
        // hex digits must remain.
        if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return false;
        // Six digits get an opaque alpha appended, so "FF8000" becomes 0xFF8000FF and then (1,
        // 0.50196, 0, 1), with red in the top byte.
        if (s.Length == 6) v = (v << 8) | 0xFF;
        color = new BattleTintColor(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }
}

/// <summary>One tint on a unit. Op tints (priority 1) draw over the stance tint of a snapshot (priority 0).</summary>
public sealed class BattleUnitTintLayer
{
    public int Unit { get; init; }
    public BattleTintColor Color { get; init; }
    public float Intensity { get; init; }
    public BattleUnitTintBlendKind BlendKind { get; init; }
    public BattleUnitMaterialMode Mode { get; init; }
    public float PulseSpeedHz { get; init; }
    public int Priority { get; init; }
    /// <summary>
    /// Taken from one counter shared by all units, so among layers of equal priority the larger
    /// value is newer.
    /// </summary>
    public long Sequence { get; init; }
    public string? FoundNodePath { get; init; }
    public double StartSec { get; init; }
    /// <summary>Null keeps the tint until it is replaced or cleared.</summary>
    public double? EndSec { get; init; }
}

/// <summary>
/// EndSec null holds the pose until it is replaced or cleared; otherwise Tick removes the pose once
/// now reaches EndSec.
/// </summary>
public sealed record BattleUnitPoseState(string Pose, bool Loop, double StartSec, double? EndSec);

/// <summary>
/// Per-unit presentation state: tint layers, a held pose and a scale override, on a clock
/// in seconds. Ops carry ticks at 60 per second.
/// </summary>
public sealed class BattleUnitMaterialState
{
    private const double TicksPerSecond = 60d;

    /// <summary>
    /// A linear tween from one scale to another, starting at StartSec; a DurationSec of 0 means it
    /// is already at the target.
    /// </summary>
    private sealed class ScaleTrack
    {
        public float FromX, FromY, ToX, ToY;
        public double StartSec, DurationSec;
    }

    /// <summary>
    /// A unit has an entry here only while it has at least one layer, and both ApplyTint and Tick
    /// remove lists that become empty.
    /// </summary>
    private readonly Dictionary<int, List<BattleUnitTintLayer>> _tints = new();
    private readonly Dictionary<int, BattleUnitPoseState> _poses = new();
    private readonly Dictionary<int, ScaleTrack> _scales = new();
    private long _nextSequence;

    public bool HasAnyActiveState => _tints.Count > 0 || _poses.Count > 0 || _scales.Count > 0;

    /// <summary>
    /// Returns the affected unit id, or 0 with nothing changed when the payload names no positive
    /// unit. ApplyPoseOp and ApplyScaleOp follow the same contract.
    /// </summary>
    public int ApplyTintOp(TimelineOp op, double nowSec)
    {
        var payload = op.ReadPayload<UnitTintOpPayload>();
        if (payload.Unit <= 0) return 0;
        // Extras are read from raw op fields: found_node_path only when it is a string,
        // material_mode through ReadMode, and material_param only when it is a JSON number.
        ApplyTint(payload.Unit, payload, nowSec,
            ReadString(op, "found_node_path"),
            ReadMode(op),
            op.Fields.TryGetValue("material_param", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetSingle() : null,
            isPersistentSnapshot: false);
        return payload.Unit;
    }

    public int ApplyPoseOp(TimelineOp op, double nowSec)
    {
        var payload = op.ReadPayload<UnitPoseOpPayload>();
        if (payload.Unit <= 0) return 0;
        ApplyPose(payload.Unit, payload, nowSec);
        return payload.Unit;
    }

    public int ApplyScaleOp(TimelineOp op, double nowSec)
    {
        var payload = op.ReadPayload<UnitScaleOpPayload>();
        if (payload.Unit <= 0) return 0;
        ApplyScale(payload.Unit, payload, nowSec);
        return payload.Unit;
    }

    /// <summary>
    /// A tint replaces the unit's layer of the same priority; no intensity or an unreadable colour
    /// clears that layer. DurationTicks 0 keeps it until replaced.
    /// </summary>
    public void ApplyTint(int unit, UnitTintOpPayload payload, double nowSec, string? foundNodePath,
        BattleUnitMaterialMode? materialMode, float? materialParam, bool isPersistentSnapshot)
    {
        // Op tints take priority 1 and snapshot tints priority 0, and each kind holds at most one
        // layer, so a unit has two layers at most.
        int priority = isPersistentSnapshot ? 0 : 1;
        if (!_tints.TryGetValue(unit, out var layers))
            layers = _tints[unit] = new List<BattleUnitTintLayer>();
        layers.RemoveAll(l => l.Priority == priority);
        // NaN, infinite, zero or negative intensity counts as none; intensity above 1 is clamped
        // to 1.
        if (payload.Intensity > 0f && float.IsFinite(payload.Intensity) && BattleTintColor.TryParseHex(payload.ColorHex, out var color))
        {
            // Example: DurationTicks 90 applied at 2.0 s ends at 3.5 s. A missing or non-finite
            // pulse speed becomes 0, and a negative one is clamped to 0.
            layers.Add(new BattleUnitTintLayer
            {
                Unit = unit,
                Color = color,
                Intensity = Math.Clamp(payload.Intensity, 0f, 1f),
                BlendKind = ParseBlend(payload.BlendMode),
                Mode = materialMode ?? BattleUnitMaterialMode.None,
                PulseSpeedHz = materialParam is { } hz && float.IsFinite(hz) ? Math.Max(0f, hz) : 0f,
                Priority = priority,
                Sequence = ++_nextSequence,
                FoundNodePath = foundNodePath,
                StartSec = nowSec,
                EndSec = payload.DurationTicks > 0 ? nowSec + payload.DurationTicks / TicksPerSecond : null,
            });
        }
        // Removing an empty unit keeps HasAnyActiveState and GetTrackedUnits from counting it.
        if (layers.Count == 0) _tints.Remove(unit);
    }

    /// <summary>An empty or "idle" pose clears the held pose; HoldTicks 0 holds it until replaced.</summary>
    public void ApplyPose(int unit, UnitPoseOpPayload payload, double nowSec)
    {
        // Names that are only whitespace count as empty; the stored name is trimmed but keeps its
        // case.
        var pose = payload.Pose?.Trim();
        if (string.IsNullOrEmpty(pose) || string.Equals(pose, "idle", StringComparison.OrdinalIgnoreCase))
        {
            _poses.Remove(unit);
            return;
        }
        // Example: HoldTicks 30 at 1.0 s ends at 1.5 s. Replacing a pose restarts its StartSec.
        _poses[unit] = new BattleUnitPoseState(pose, payload.Loop, nowSec,
            payload.HoldTicks > 0 ? nowSec + payload.HoldTicks / TicksPerSecond : null);
    }

    /// <summary>Tweens from the scale shown now to the target over DurationTicks (0 applies at once).</summary>
    public void ApplyScale(int unit, UnitScaleOpPayload payload, double nowSec)
    {
        // Starting from the scale evaluated now lets a new op mid-tween continue without a jump;
        // with no track it starts from 1.
        var (fromX, fromY, _) = EvaluateScale(unit, nowSec);
        // Non-finite or non-positive targets become 1. The new track replaces any earlier one, and
        // negative DurationTicks count as 0.
        float toX = float.IsFinite(payload.ScaleX) && payload.ScaleX > 0f ? payload.ScaleX : 1f;
        float toY = float.IsFinite(payload.ScaleY) && payload.ScaleY > 0f ? payload.ScaleY : 1f;
        _scales[unit] = new ScaleTrack
        {
            FromX = fromX, FromY = fromY, ToX = toX, ToY = toY,
            StartSec = nowSec, DurationSec = Math.Max(0, payload.DurationTicks) / TicksPerSecond,
        };
    }

    /// <summary>The highest priority live layer, the newest among equals.</summary>
    public BattleUnitTintLayer? GetActiveTint(int unit)
    {
        if (!_tints.TryGetValue(unit, out var layers)) return null;
        BattleUnitTintLayer? best = null;
        // Example: an op tint at priority 1 beats a newer snapshot tint at priority 0. EndSec is
        // not checked here, so expiry only takes effect when Tick runs.
        foreach (var l in layers)
            if (best == null || l.Priority > best.Priority || (l.Priority == best.Priority && l.Sequence > best.Sequence))
                best = l;
        return best;
    }

    public int GetTintLayerCount(int unit) => _tints.TryGetValue(unit, out var layers) ? layers.Count : 0;

    /// <summary>
    /// Likewise returns a pose past its EndSec until Tick removes it.
    /// </summary>
    public BattleUnitPoseState? GetActivePose(int unit) => _poses.GetValueOrDefault(unit);

    public (float ScaleX, float ScaleY, bool HasOverride) EvaluateScale(int unit, double nowSec)
    {
        if (!_scales.TryGetValue(unit, out var s)) return (1f, 1f, false);
        // Progress is clamped to the range 0 to 1. Example: a tween from 1 to 2 over 0.5 s gives
        // 1.5 at 0.25 s in, and holds 2 after it ends.
        float p = s.DurationSec <= 0 ? 1f : (float)Math.Clamp((nowSec - s.StartSec) / s.DurationSec, 0d, 1d);
        return (s.FromX + (s.ToX - s.FromX) * p, s.FromY + (s.ToY - s.FromY) * p, true);
    }

    /// <summary>Drops expired tints and poses and finished scale-backs to 1; returns the units that changed.</summary>
    public IReadOnlyList<int> Tick(double nowSec)
    {
        var changed = new HashSet<int>();
        foreach (var (unit, layers) in _tints.ToArray())
        {
            if (layers.RemoveAll(l => l.EndSec is { } end && nowSec >= end) > 0) changed.Add(unit);
            if (layers.Count == 0) _tints.Remove(unit);
        }
        foreach (var (unit, pose) in _poses.ToArray())
        {
            if (pose.EndSec is { } end && nowSec >= end)
            {
                _poses.Remove(unit);
                changed.Add(unit);
            }
        }
        foreach (var (unit, s) in _scales.ToArray())
        {
            // A finished tween whose target is 1 (within 1e-4) is dropped and reported. A finished
            // tween to any other scale stays as a lasting override and is not reported. A running
            // tween is reported on every Tick so callers keep updating it.
            bool done = s.DurationSec <= 0 || nowSec >= s.StartSec + s.DurationSec;
            if (done && MathF.Abs(s.ToX - 1f) < 1e-4f && MathF.Abs(s.ToY - 1f) < 1e-4f)
            {
                _scales.Remove(unit);
                changed.Add(unit);
            }
            else if (!done)
            {
                changed.Add(unit);
            }
        }
        return changed.ToList();
    }

    public IEnumerable<int> GetTrackedUnits() => _tints.Keys.Concat(_poses.Keys).Concat(_scales.Keys).Distinct().ToList();

    public void ClearUnit(int unit)
    {
        _tints.Remove(unit);
        _poses.Remove(unit);
        _scales.Remove(unit);
    }

    /// <summary>
    /// The sequence counter is not reset, so layers added later still rank as newer.
    /// </summary>
    public void ClearAll()
    {
        _tints.Clear();
        _poses.Clear();
        _scales.Clear();
    }

    /// <summary>Pose names to the battle action keys the unit model plays; other names pass through.</summary>
    public static string MapPoseToBattleAction(string pose)
    {
        // Matching ignores case and surrounding space. An unmatched name comes back trimmed with
        // its case kept: " Run " gives "Run", " HURT " gives "hit", and null gives "idle".
        var p = (pose ?? string.Empty).Trim();
        return p.ToLowerInvariant() switch
        {
            "" or "idle" or "stand" => "idle",
            "defend" or "guard" or "block" => "defend",
            "hit" or "hurt" or "stagger" or "stun" => "hit",
            "dead" or "death" or "down" => "death",
            "cast" or "chant" or "channel" => "cast",
            "attack" or "strike" => "attack",
            _ => p,
        };
    }

    private static BattleUnitTintBlendKind ParseBlend(string? blend) => (blend ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "add" or "additive" => BattleUnitTintBlendKind.Add,
        "multiply" or "mul" => BattleUnitTintBlendKind.Multiply,
        "screen" => BattleUnitTintBlendKind.Screen,
        _ => BattleUnitTintBlendKind.Tint,
    };

    private static string? ReadString(TimelineOp op, string name) =>
        op.Fields.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts a number only if it is a defined enum value, or a string that Enum.TryParse accepts
    /// ignoring case; anything else gives null, which ApplyTint turns into None.
    /// </summary>
    private static BattleUnitMaterialMode? ReadMode(TimelineOp op)
    {
        if (!op.Fields.TryGetValue("material_mode", out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && Enum.IsDefined(typeof(BattleUnitMaterialMode), n))
            return (BattleUnitMaterialMode)n;
        if (v.ValueKind == JsonValueKind.String && Enum.TryParse<BattleUnitMaterialMode>(v.GetString(), true, out var m))
            return m;
        return null;
    }
}
