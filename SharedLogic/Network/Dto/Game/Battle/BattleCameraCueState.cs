/*
 * Runs the battle camera as a small state machine whose output is a BattleCameraTransformSample.
 * Apply starts a cue from the current sample in EaseIn, Hold or Static. Tick then moves EaseIn to
 * Hold to Returning to Idle, carrying leftover time across phase edges within one call.
 * BeginSmoothReset, OnTimelinePlaybackEnded and OnUnitCleared end a cue early. Each step stores
 * its result in CurrentSample, which the next cue or return uses as its starting pose.
 */
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Tick never advances Idle or Static; a Static pose stays until another call changes it.
/// </summary>
public enum BattleCameraCuePhase
{
    Idle,
    EaseIn,
    Hold,
    Static,
    Returning,
}

/// <summary>What the battle stage transform should be: zoom and pixel offset.</summary>
public readonly record struct BattleCameraTransformSample(float Zoom, float StageOffsetX, float StageOffsetY, bool IsActive, BattleCameraCuePhase Phase)
{
    /// <summary>
    /// Zoom 1 with zero offsets, inactive and Idle; ResetImmediate and an inactive BeginSmoothReset
    /// return it.
    /// </summary>
    public static readonly BattleCameraTransformSample Identity = new(1f, 0f, 0f, false, BattleCameraCuePhase.Idle);
}

/// <summary>
/// Engine-free camera cue: eases to the cue's zoom / offset (pulled toward a focus unit), holds
/// with optional decaying shake, then eases back to identity. Timeline ticks are 60 per second.
/// </summary>
public sealed class BattleCameraCueState
{
    /// <summary>
    /// Converts cue DurationTicks to seconds; for example, 30 ticks become 0.5 s.
    /// </summary>
    private const double TicksPerSecond = 60d;
    /// <summary>
    /// Ease-in never exceeds 0.12 s; shorter cues ease in over a third of their duration instead.
    /// </summary>
    private const double MaxEaseInSec = 0.12d;
    /// <summary>
    /// X uses sine at this rate and Y uses cosine at 1.3 times it, so the shake traces a curve
    /// rather than a line.
    /// </summary>
    private const double ShakeRadPerSec = 40d;

    /// <summary>
    /// A weight of 1 adds the full distance from the focus unit to the viewport centre; 0 ignores
    /// the focus unit.
    /// </summary>
    private readonly float _focusPullWeight;
    private readonly double _defaultReturnSec;

    private BattleCameraCuePhase _phase;
    /// <summary>
    /// The ease start pose, copied from CurrentSample when a cue or a return begins.
    /// </summary>
    private float _fromZoom = 1f, _fromX, _fromY;
    private float _toZoom = 1f, _toX, _toY;
    private float _shake;
    /// <summary>
    /// Elapsed seconds count within the current phase only; the other three hold the phase lengths
    /// in seconds.
    /// </summary>
    private double _elapsed, _easeIn, _hold, _return;
    /// <summary>
    /// 0 means no focus unit, and OnUnitCleared ignores it.
    /// </summary>
    private int _focusUnit;

    public BattleCameraCueState(float focusPullWeight, double defaultReturnDurationSec)
    {
        // A non-finite pull weight falls back to 0.5, and a non-finite or negative return time
        // becomes 0.
        _focusPullWeight = float.IsFinite(focusPullWeight) ? Math.Clamp(focusPullWeight, 0f, 1f) : 0.5f;
        _defaultReturnSec = double.IsFinite(defaultReturnDurationSec) ? Math.Max(0d, defaultReturnDurationSec) : 0d;
    }

    public BattleCameraTransformSample CurrentSample { get; private set; } = BattleCameraTransformSample.Identity;
    public bool IsActive => CurrentSample.IsActive;

    /// <summary>Frame delta in timeline seconds; on a cue's first frame only the time since the cue started.</summary>
    public static double ResolveEffectiveTickDeltaSec(double deltaSeconds, float speedMultiplier, double? intraFrameElapsedSec = null)
    {
        // For example, a 0.016 s delta at speed 2 gives 0.032, but an intraFrameElapsedSec of 0.01
        // cuts it to 0.01. Speeds below 0.01 rise to 0.01, and a non-finite speed counts as 1.
        double scaled = (double.IsFinite(deltaSeconds) ? Math.Max(0d, deltaSeconds) : 0d)
            * (float.IsFinite(speedMultiplier) ? Math.Max(0.01f, speedMultiplier) : 1f);
        if (intraFrameElapsedSec is double intra && double.IsFinite(intra))
            scaled = Math.Min(scaled, Math.Max(0d, intra));
        return scaled;
    }

    /// <summary>
    /// Reset, clear and release cue types, matched after trimming and ignoring case, go to
    /// BeginSmoothReset instead of starting a cue.
    /// </summary>
    public BattleCameraTransformSample Apply(CameraCueOpPayload payload, float viewportWidth, float viewportHeight, Func<int, WorldPoint?>? resolveUnit)
    {
        var cue = (payload.CueType ?? string.Empty).Trim().ToLowerInvariant();
        // A reset without positive DurationTicks uses the default return time; for example, 12
        // ticks return over 0.2 s.
        if (cue is "reset" or "clear" or "release")
            return BeginSmoothReset(payload.DurationTicks > 0 ? payload.DurationTicks / TicksPerSecond : _defaultReturnSec);

        // Zero, negative or non-finite zoom falls back to 1; non-finite offsets fall back to 0.
        float zoom = float.IsFinite(payload.Zoom) && payload.Zoom > 0f ? payload.Zoom : 1f;
        float x = float.IsFinite(payload.OffsetX) ? payload.OffsetX : 0f;
        float y = float.IsFinite(payload.OffsetY) ? payload.OffsetY : 0f;
        // Recorded even when the unit cannot be resolved, so OnUnitCleared still ends the cue for
        // that unit.
        _focusUnit = payload.FocusUnit;
        // With weight 0.5, viewport width 800 and focus X 600, x gains (400 - 600) * 0.5 = -100. A
        // null resolver or result leaves the offsets unpulled.
        if (payload.FocusUnit != 0 && resolveUnit?.Invoke(payload.FocusUnit) is WorldPoint focus)
        {
            x += (viewportWidth * 0.5f - focus.X) * _focusPullWeight;
            y += (viewportHeight * 0.5f - focus.Y) * _focusPullWeight;
        }

        // Starting from the pose shown now means that interrupting a cue mid-ease does not jump.
        _fromZoom = CurrentSample.Zoom;
        _fromX = CurrentSample.StageOffsetX;
        _fromY = CurrentSample.StageOffsetY;
        _toZoom = zoom;
        _toX = x;
        _toY = y;
        _shake = float.IsFinite(payload.ShakeAmplitude) ? Math.Max(0f, payload.ShakeAmplitude) : 0f;
        _elapsed = 0d;
        // Negative DurationTicks count as zero.
        double duration = Math.Max(0, payload.DurationTicks) / TicksPerSecond;
        // With no duration and no shake, the pose applies at once as Static and does not return by
        // itself; it counts as active only while it differs from identity.
        if (duration <= 0d && _shake <= 0f)
        {
            _phase = BattleCameraCuePhase.Static;
            return CurrentSample = Sample(zoom, x, y);
        }
        // For example, 30 ticks (0.5 s) give an ease-in of min(0.12, 0.1667) = 0.12 and a hold of
        // 0.38; 15 ticks (0.25 s) give 0.0833 and 0.1667.
        _easeIn = Math.Min(MaxEaseInSec, duration / 3d);
        _hold = Math.Max(0d, duration - _easeIn);
        // The return length is fixed here from the default, not from the payload.
        _return = _defaultReturnSec;
        // A zero-duration cue with shake starts in Hold with zero hold time, so its shake decay is
        // 0 and the next Tick begins the return.
        _phase = _easeIn > 0d ? BattleCameraCuePhase.EaseIn : BattleCameraCuePhase.Hold;
        return CurrentSample = Evaluate();
    }

    public BattleCameraTransformSample Tick(double deltaSeconds, float viewportWidth, float viewportHeight, Func<int, WorldPoint?>? resolveUnit)
    {
        // Non-finite or non-positive deltas still re-evaluate the active phase without advancing
        // time.
        if (_phase is BattleCameraCuePhase.Idle or BattleCameraCuePhase.Static) return CurrentSample;
        _elapsed += double.IsFinite(deltaSeconds) && deltaSeconds > 0 ? deltaSeconds : 0d;
        // Leftover time carries forward: with an ease-in of 0.12 and elapsed 0.15, Hold starts
        // with 0.03 already spent.
        if (_phase == BattleCameraCuePhase.EaseIn && _elapsed >= _easeIn)
        {
            _elapsed -= _easeIn;
            _phase = BattleCameraCuePhase.Hold;
        }
        // The return starts from the unshaken target pose and uses the return length fixed in
        // Apply.
        if (_phase == BattleCameraCuePhase.Hold && _elapsed >= _hold)
        {
            _elapsed -= _hold;
            _fromZoom = _toZoom;
            _fromX = _toX;
            _fromY = _toY;
            StartReturn(_return);
        }
        // A fully elapsed return, including one of 0 s, ends in Idle with the identity sample.
        if (_phase == BattleCameraCuePhase.Returning && _elapsed >= _return)
        {
            ResetImmediate();
            return CurrentSample;
        }
        return CurrentSample = Evaluate();
    }

    /// <summary>Eases from where the camera is now back to identity over <paramref name="durationSec"/>.</summary>
    public BattleCameraTransformSample BeginSmoothReset(double durationSec)
    {
        // An inactive camera, including a Static cue already at identity, reports identity and
        // leaves its phase as it was.
        if (!IsActive) return CurrentSample = BattleCameraTransformSample.Identity;
        _fromZoom = CurrentSample.Zoom;
        _fromX = CurrentSample.StageOffsetX;
        _fromY = CurrentSample.StageOffsetY;
        // Shake stops at once; the return eases only zoom and offsets.
        _shake = 0f;
        _elapsed = 0d;
        StartReturn(double.IsFinite(durationSec) ? Math.Max(0d, durationSec) : 0d);
        // A zero-second reset skips easing and goes straight to Idle.
        if (_return <= 0d)
        {
            ResetImmediate();
            return CurrentSample;
        }
        return CurrentSample = Evaluate();
    }

    public void OnTimelinePlaybackEnded()
    {
        // A cue that is already returning keeps its own timing, while an active Static or easing
        // cue starts returning over the default time.
        if (IsActive && _phase != BattleCameraCuePhase.Returning)
            BeginSmoothReset(_defaultReturnSec);
    }

    /// <summary>A cue focused on a cleared unit ends at once.</summary>
    public void OnUnitCleared(int unitId)
    {
        // Unit 0 never matches, since 0 marks no focus unit.
        if (unitId != 0 && _focusUnit == unitId) ResetImmediate();
    }

    public void ResetImmediate()
    {
        // The from and to poses are left as they are; the next Apply or return overwrites them
        // before use.
        _phase = BattleCameraCuePhase.Idle;
        _focusUnit = 0;
        _shake = 0f;
        _elapsed = 0d;
        CurrentSample = BattleCameraTransformSample.Identity;
    }

    /// <summary>
    /// Callers set the from pose first, and _elapsed keeps whatever time they leave in it.
    /// </summary>
    private void StartReturn(double durationSec)
    {
        _toZoom = 1f;
        _toX = 0f;
        _toY = 0f;
        _shake = 0f;
        _return = durationSec;
        _phase = BattleCameraCuePhase.Returning;
    }

    private BattleCameraTransformSample Evaluate()
    {
        switch (_phase)
        {
            case BattleCameraCuePhase.EaseIn:
            {
                // Smoothstep of progress: halfway through the ease-in t is 0.5, and a quarter
                // through it is 0.15625.
                float t = Smooth(_easeIn <= 0 ? 1f : (float)(_elapsed / _easeIn));
                return Sample(Lerp(_fromZoom, _toZoom, t), Lerp(_fromX, _toX, t), Lerp(_fromY, _toY, t));
            }
            case BattleCameraCuePhase.Hold:
            {
                // Shake fades linearly over the hold: at 0.19 s of a 0.38 s hold, decay is 0.5; a
                // zero hold means no shake.
                float decay = _hold <= 0 ? 0f : (float)Math.Clamp(1d - _elapsed / _hold, 0d, 1d);
                float sx = (float)(Math.Sin(_elapsed * ShakeRadPerSec) * _shake * decay);
                float sy = (float)(Math.Cos(_elapsed * ShakeRadPerSec * 1.3d) * _shake * decay);
                return Sample(_toZoom, _toX + sx, _toY + sy);
            }
            case BattleCameraCuePhase.Returning:
            {
                // Eases from the from pose toward identity on the same smoothstep curve.
                float t = Smooth(_return <= 0 ? 1f : (float)(_elapsed / _return));
                return Sample(Lerp(_fromZoom, 1f, t), Lerp(_fromX, 0f, t), Lerp(_fromY, 0f, t));
            }
            default:
                return CurrentSample;
        }
    }

    private BattleCameraTransformSample Sample(float zoom, float x, float y)
    {
        // A zoom within 0.0001 of 1 and offsets within 0.01 count as identity.
        bool identity = Math.Abs(zoom - 1f) < 0.0001f && Math.Abs(x) < 0.01f && Math.Abs(y) < 0.01f;
        // Only Static depends on the pose and is active unless it equals identity; every other
        // phase is active unless it is Idle.
        bool active = _phase != BattleCameraCuePhase.Static ? _phase != BattleCameraCuePhase.Idle : !identity;
        // An inactive sample always reports Idle as its phase.
        return new BattleCameraTransformSample(zoom, x, y, active, active ? _phase : BattleCameraCuePhase.Idle);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Computes 3t^2 - 2t^3 on t clamped to 0..1, giving zero slope at both ends.
    /// </summary>
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
