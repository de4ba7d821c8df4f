/*
 * Holds static helpers for tick-to-time conversion, op durations and payload checks for the five
 * planar ops. TryValidateTrackOp dispatches on the op name to a TryRead*Payload method. Each of
 * these deserializes through TryRead, requires a nonzero unit, checks that positions are finite,
 * and bounds each phase tick to 0..MaxOpDurationTicks through CheckTicks. Any failure clears the
 * payload and sets a message. TryResolveSubmitStartTick works out where an op lands on the clock,
 * and its result is the submitStartTick that TryValidateOpScheduleRange checks against the op's
 * duration.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Presentation;

/// <summary>
/// Tick arithmetic and payload checks for the planar ops (lingbao_stage, jump_attack,
/// flash_move, force_move, action_fail). Ticks are 60 per second.
/// </summary>
public static class TimelineMath
{
    public const double TicksPerSecond = 60d;
    /// <summary>Longest span one op may schedule (30 s).</summary>
    public const int MaxOpDurationTicks = 1800;
    /// <summary>
    /// Shown when an action_fail op's tip text is blank.
    /// </summary>
    public const string DefaultActionFailTipText = "行动失败";

    public static bool IsFinite(double value) => double.IsFinite(value);

    /// <summary>
    /// Truncates toward zero. The speed is floored at 0.01, and a non-finite speed counts as 1. For
    /// example, 90 ticks at speed 1.5 give 90 × 1,000,000 / 90 = 1,000,000 µs.
    /// </summary>
    public static ulong TickDeltaToUsec(int ticks, float speedMultiplier)
    {
        if (ticks <= 0) return 0;
        double speed = float.IsFinite(speedMultiplier) ? Math.Max(0.01d, speedMultiplier) : 1d;
        return (ulong)(ticks * 1_000_000d / (TicksPerSecond * speed));
    }

    /// <summary>
    /// Inverse of TickDeltaToUsec, floored, and 0 when the clock has not moved past the start. For
    /// example, 1,000,000 µs at speed 1.5 give floor(1 × 60 × 1.5) = 90 ticks.
    /// </summary>
    public static int ElapsedTicksSince(ulong nowUsec, ulong startedUsec, double speedMultiplier)
    {
        if (nowUsec <= startedUsec) return 0;
        double speed = double.IsFinite(speedMultiplier) ? Math.Max(0.01d, speedMultiplier) : 1d;
        return (int)Math.Floor((nowUsec - startedUsec) * TicksPerSecond * speed / 1_000_000d);
    }

    /// <summary>Two opacities stacked: 0.5 over 0.8 gives 0.4.</summary>
    public static float CombineOpacity(float baseAlpha, float extraAlpha) =>
        Math.Clamp((float.IsFinite(baseAlpha) ? baseAlpha : 1f) * (float.IsFinite(extraAlpha) ? extraAlpha : 1f), 0f, 1f);

    /// <summary>The stand height raised by a height offset (e.g. a jump arc).</summary>
    public static double CombineHeightOffset(double standHeight, double heightOffset) =>
        (double.IsFinite(standHeight) ? standHeight : 0d) + (double.IsFinite(heightOffset) ? heightOffset : 0d);

    /// <summary>
    /// Blank text falls back to the default; other text is trimmed.
    /// </summary>
    public static string ResolveActionFailTipText(string? tipText) =>
        string.IsNullOrWhiteSpace(tipText) ? DefaultActionFailTipText : tipText.Trim();

    /// <summary>"stay"/"hold" keep the pushed position; anything else returns home.</summary>
    public static string NormalizeForceMoveFinish(string? finish) =>
        (finish ?? string.Empty).Trim().ToLowerInvariant() is "stay" or "hold" ? "stay" : "return";

    /// <summary>The ticks an op occupies, from its phase fields.</summary>
    public static int GetOpDurationTicks(TimelineOp op) => op.Op switch
    {
        "jump_attack" => Sum(op, "out_ticks", "hold_ticks", "back_ticks"),
        "flash_move" => Sum(op, "hide_ticks", "strike_ticks", "back_hide_ticks"),
        "force_move" => Sum(op, "move_ticks", "return_ticks"),
        "lingbao_stage" or "action_fail" => Sum(op, "duration_ticks"),
        _ => 0,
    };

    /// <summary>
    /// Where an op starts on the monotonic clock: inside a timeline at the session base plus the
    /// op's tick, for an ad-hoc op now; outside both there is nothing to schedule against.
    /// </summary>
    public static bool TryResolveSubmitStartTick(int opTick, int timelineBaseTick, double monotonicTick,
        bool timelineActive, bool adhocInjection, out int submitStartTick, out string error)
    {
        submitStartTick = 0;
        error = string.Empty;
        // A negative tick is rejected even for an ad-hoc op, although an ad-hoc op ignores its own
        // tick.
        if (opTick < 0)
        {
            error = $"negative tick {opTick}";
            return false;
        }
        if (adhocInjection)
        {
            // Rounds up so an injected op never starts before now. For example, 120.2 gives 121,
            // and a non-finite clock gives 0.
            submitStartTick = IsFinite(monotonicTick) ? (int)Math.Ceiling(monotonicTick) : 0;
            return true;
        }
        if (!timelineActive)
        {
            error = "no active timeline";
            return false;
        }
        // The sum is taken in long so it cannot wrap. A base of int.MaxValue - 10 and an op tick
        // of 20 give the overflow error.
        long start = (long)timelineBaseTick + opTick;
        if (start > int.MaxValue)
        {
            error = $"start tick overflow base={timelineBaseTick} t={opTick}";
            return false;
        }
        submitStartTick = (int)start;
        return true;
    }

    /// <summary>
    /// Error is passed by ref and is only written on failure, so a caller's earlier message
    /// survives a pass.
    /// </summary>
    public static bool TryValidateOpScheduleRange(int opTick, int durationTicks, int submitStartTick, ref string error)
    {
        if (durationTicks < 0)
        {
            error = $"negative duration {durationTicks}";
            return false;
        }
        if (durationTicks > MaxOpDurationTicks)
        {
            error = $"duration {durationTicks} exceeds {MaxOpDurationTicks} ticks";
            return false;
        }
        // The end tick is checked in long. A start of int.MaxValue - 100 with a duration of 200
        // fails.
        if ((long)submitStartTick + durationTicks > int.MaxValue)
        {
            error = $"end tick overflow start={submitStartTick} dur={durationTicks}";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only validity is reported; the parsed payload is discarded.
    /// </summary>
    public static bool TryValidateTrackOp(TimelineOp op, out string error) => op.Op switch
    {
        "lingbao_stage" => TryReadLingBaoStagePayload(op, out _, out error),
        "jump_attack" => TryReadJumpAttackPayload(op, out _, out error),
        "flash_move" => TryReadFlashMovePayload(op, out _, out error),
        "force_move" => TryReadForceMovePayload(op, out _, out error),
        "action_fail" => TryReadActionFailPayload(op, out _, out error),
        _ => Fail($"not a pan04 op: {op.Op}", out error),
    };

    /// <summary>
    /// A stage must be non-blank, but its value is not checked here.
    /// </summary>
    public static bool TryReadLingBaoStagePayload(TimelineOp op, out LingBaoStageOpPayload? payload, out string error)
    {
        if (!TryRead(op, p => p.Unit, out payload, out error)) return false;
        if (string.IsNullOrWhiteSpace(payload!.Stage)) return Fail("lingbao_stage needs stage", out error, ref payload);
        return CheckTicks(ref payload, out error, payload.DurationTicks);
    }

    public static bool TryReadJumpAttackPayload(TimelineOp op, out JumpAttackOpPayload? payload, out string error)
    {
        if (!TryRead(op, p => p.Unit, out payload, out error)) return false;
        if (!IsFinite(payload!.ToX) || !IsFinite(payload.ToY) || !IsFinite(payload.CurveHeight))
            return Fail("jump_attack has a non-finite position or height", out error, ref payload);
        // Each phase is capped on its own, so the three phases together may exceed
        // MaxOpDurationTicks.
        if (!CheckTicks(ref payload, out error, payload.OutTicks, payload.HoldTicks, payload.BackTicks)) return false;
        // Three zero phases fail, for example out 0, hold 0 and back 0.
        if (payload.OutTicks + payload.HoldTicks + payload.BackTicks <= 0)
            return Fail("jump_attack has no duration", out error, ref payload);
        return true;
    }

    public static bool TryReadFlashMovePayload(TimelineOp op, out FlashMoveOpPayload? payload, out string error)
    {
        if (!TryRead(op, p => p.Unit, out payload, out error)) return false;
        if (!IsFinite(payload!.ToX) || !IsFinite(payload.ToY))
            return Fail("flash_move has a non-finite position", out error, ref payload);
        // Unlike jump_attack, all-zero phases are accepted.
        return CheckTicks(ref payload, out error, payload.HideTicks, payload.StrikeTicks, payload.BackHideTicks);
    }

    public static bool TryReadForceMovePayload(TimelineOp op, out ForceMoveOpPayload? payload, out string error)
    {
        if (!TryRead(op, p => p.Unit, out payload, out error)) return false;
        if (!IsFinite(payload!.ToX) || !IsFinite(payload.ToY))
            return Fail("force_move has a non-finite position", out error, ref payload);
        // ReturnTicks is checked whatever the finish mode is.
        return CheckTicks(ref payload, out error, payload.MoveTicks, payload.ReturnTicks);
    }

    public static bool TryReadActionFailPayload(TimelineOp op, out ActionFailOpPayload? payload, out string error)
    {
        if (!TryRead(op, p => p.Unit, out payload, out error)) return false;
        return CheckTicks(ref payload, out error, payload!.DurationTicks);
    }

    /// <summary>
    /// Only JSON, invalid-operation and format errors become a false result; other exceptions
    /// propagate. A unit of 0 counts as missing.
    /// </summary>
    private static bool TryRead<T>(TimelineOp op, Func<T, int> unitOf, out T? payload, out string error) where T : class, new()
    {
        payload = null;
        error = string.Empty;
        try
        {
            payload = op.ReadPayload<T>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            error = $"{op.Op} payload unreadable: {ex.Message}";
            return false;
        }
        if (unitOf(payload!) == 0)
        {
            payload = null;
            error = $"{op.Op} needs unit";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reports the first bad value. Ticks (10, -3) give "negative ticks -3", and the payload is
    /// cleared so callers never keep a half-checked one.
    /// </summary>
    private static bool CheckTicks<T>(ref T? payload, out string error, params int[] ticks) where T : class
    {
        error = string.Empty;
        foreach (var t in ticks)
        {
            if (t < 0) return Fail($"negative ticks {t}", out error, ref payload);
            if (t > MaxOpDurationTicks) return Fail($"ticks {t} exceed {MaxOpDurationTicks}", out error, ref payload);
        }
        return true;
    }

    /// <summary>
    /// Missing, non-number or non-int32 fields add 0. For example, out 10, hold 5 and a missing
    /// back give 15. The long total is clamped so three large values cannot wrap.
    /// </summary>
    private static int Sum(TimelineOp op, params string[] keys)
    {
        long total = 0;
        foreach (var key in keys)
        {
            if (op.Fields.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v))
                total += v;
        }
        return (int)Math.Clamp(total, int.MinValue, int.MaxValue);
    }

    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }

    /// <summary>
    /// Also nulls the payload, so a failed read never hands one back.
    /// </summary>
    private static bool Fail<T>(string message, out string error, ref T? payload) where T : class
    {
        payload = null;
        error = message;
        return false;
    }
}
