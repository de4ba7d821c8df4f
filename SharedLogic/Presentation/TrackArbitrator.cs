/*
 * Keeps per-unit presentation tracks and one list of pending boundary events on a double tick
 * clock that only AdvanceToTick moves forward. Each submit method validates its payload and
 * replaces any earlier track in its lane. Replacing a track removes that track's pending events by
 * track id, then the new track's boundaries are scheduled. AdvanceToTick returns the events that
 * have come due, sorted by tick, then retires finished tracks and settles the unit's ground
 * position. GetRenderState samples the live tracks at the current tick. Track ids come from one
 * counter shared by every lane and unit, so each event stays tied to the track that scheduled it.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Presentation;

/// <summary>What a unit's tracks show at the arbitrator's current tick.</summary>
public readonly record struct RenderState(
    PlanarPoint GroundPos,
    PlanarTrackKind ActivePlanarTrack,
    bool IsHidden,
    double HeightOffset,
    double HorizontalOffsetX,
    float OpacityMultiplier,
    bool HasAnyActiveState);

/// <summary>
/// Per-unit tracks on one monotonic tick clock (60 per second): one planar track (jump_attack
/// and force_move move the ground position, flash_move hides / strikes / hides back), one lingbao
/// stage and one action-fail stagger. A newer op of a lane replaces the older one. Phase boundaries
/// come out of <see cref="AdvanceToTick"/> as <see cref="BoundaryEvent"/>s in tick order.
/// </summary>
public sealed class TrackArbitrator
{
    /// <summary>
    /// Peak sideways shake in pixels for an action-fail stagger; FailShakePeriodTicks below is one
    /// full oscillation.
    /// </summary>
    private const double FailShakeAmplitudePx = 6d;
    private const double FailShakePeriodTicks = 8d;

    private enum PlanarOp { Jump, Flash, Force }

    /// <summary>
    /// Phase meanings by op: Jump is out, hold, back; Flash is hide, strike, back-hide; Force is
    /// move, then return in Phase3, with Phase2 left at 0.
    /// </summary>
    private sealed class PlanarTrack
    {
        public int Id;
        public PlanarOp Op;
        public int StartTick;
        public PlanarPoint From, To, Home;
        public int Phase1, Phase2, Phase3;
        public double CurveHeight;
        public bool Stay;
        /// <summary>
        /// A track ends at StartTick + Total.
        /// </summary>
        public int Total => Phase1 + Phase2 + Phase3;
    }

    /// <summary>
    /// Used for both the lingbao lane and the action-fail lane.
    /// </summary>
    private sealed class TimedTrack
    {
        public int Id;
        public int StartTick;
        public int DurationTicks;
    }

    /// <summary>
    /// Ground is where the unit rests while it has no planar track. Home is where non-stay planar
    /// ops return to.
    /// </summary>
    private sealed class UnitTracks
    {
        public PlanarPoint Home;
        public PlanarPoint Ground;
        public PlanarTrack? Planar;
        public TimedTrack? LingBao;
        public TimedTrack? Fail;
    }

    /// <summary>
    /// The track id lets DropEvents remove only a replaced track's events.
    /// </summary>
    private sealed record ScheduledEvent(int TrackId, BoundaryEvent Event);

    private readonly Dictionary<int, UnitTracks> _units = new();
    private readonly List<ScheduledEvent> _pending = new();
    private double _tick;
    /// <summary>
    /// Pre-incremented, so real ids start at 1 and a track of 0 from a submit means none was made.
    /// </summary>
    private int _nextTrackId;

    public double CurrentTick => _tick;

    /// <summary>Units with a live track or a boundary still to come.</summary>
    public int TrackedUnitCount => _units.Count(pair => IsActive(pair.Key, pair.Value));

    /// <summary>
    /// Scans the pending list for each unit.
    /// </summary>
    public bool HasAnyActiveState => _units.Any(pair => IsActive(pair.Key, pair.Value));

    /// <summary>
    /// A new unit also gets its Ground set to home. A running planar track keeps the Home it copied
    /// at start.
    /// </summary>
    public void SetHome(int unit, PlanarPoint home) => Ensure(unit, home).Home = home;

    /// <summary>Moves the idle ground position to where the unit stands now; a unit on a planar track keeps its track.</summary>
    public void SyncLiveGroundPosIfIdle(int unit, PlanarPoint home, PlanarPoint livePos)
    {
        var tracks = Ensure(unit, home);
        tracks.Home = home;
        // The ground position is only overwritten while no planar track is live.
        if (tracks.Planar == null) tracks.Ground = livePos;
    }

    /// <summary>
    /// The stage is matched case-insensitively. Durations are only checked for being non-negative
    /// here, and the start tick is used as given.
    /// </summary>
    public bool TrySubmitLingBaoStage(int startTick, LingBaoStageOpPayload payload, PlanarPoint home, out int track, out string error)
    {
        track = 0;
        var stage = (payload.Stage ?? string.Empty).Trim().ToLowerInvariant();
        if (stage is not ("pre" or "main" or "post"))
        {
            error = $"unknown lingbao stage '{payload.Stage}'";
            return false;
        }
        if (!CheckTicks(out error, payload.DurationTicks)) return false;
        var tracks = Ensure(payload.Unit, home);
        // The older lingbao track's events are dropped before its replacement is stored.
        if (tracks.LingBao != null) DropEvents(tracks.LingBao.Id);
        track = ++_nextTrackId;
        tracks.LingBao = new TimedTrack { Id = track, StartTick = startTick, DurationTicks = payload.DurationTicks };
        int end = startTick + payload.DurationTicks;
        var outcome = (payload.Outcome ?? string.Empty).Trim().ToLowerInvariant();
        switch (stage)
        {
            // A pre stage schedules end events only for abort-like outcomes; otherwise its track
            // simply expires in AdvanceToTick.
            case "pre":
                Schedule(track, BoundaryEventKind.LingBaoPreStart, payload.Unit, startTick, assetId: payload.AssetId);
                if (outcome is "short_abort" or "abort" or "aborted" or "interrupted")
                {
                    Schedule(track, BoundaryEventKind.LingBaoPreShortAbortEnd, payload.Unit, end);
                    Schedule(track, BoundaryEventKind.LingBaoEnd, payload.Unit, end);
                }
                break;
            case "main":
                Schedule(track, BoundaryEventKind.LingBaoMainStart, payload.Unit, startTick, assetId: payload.AssetId);
                // A resource commit fires at the end of the stage and only for a nonzero delta.
                if (payload.LingYuanDelta != 0)
                    Schedule(track, BoundaryEventKind.LingBaoResourceCommit, payload.Unit, end, lingYuanDelta: payload.LingYuanDelta);
                break;
            // Only "post" reaches this branch, because the stage was checked above.
            default:
                Schedule(track, BoundaryEventKind.LingBaoPostStart, payload.Unit, startTick, assetId: payload.AssetId);
                Schedule(track, BoundaryEventKind.LingBaoEnd, payload.Unit, end);
                break;
        }
        return true;
    }

    public bool TrySubmitJumpAttack(int startTick, JumpAttackOpPayload payload, PlanarPoint home, double now, out int track, out string error)
    {
        track = 0;
        if (!CheckTarget(payload.ToX, payload.ToY, out error) || !CheckTicks(out error, payload.OutTicks, payload.HoldTicks, payload.BackTicks))
            return false;
        if (!double.IsFinite(payload.CurveHeight))
        {
            error = "curve height is not finite";
            return false;
        }
        // A jump schedules no boundary events. With all-zero phases it ends at the next advance.
        track = StartPlanar(payload.Unit, home, now, new PlanarTrack
        {
            Op = PlanarOp.Jump, StartTick = startTick, To = new PlanarPoint(payload.ToX, payload.ToY),
            Phase1 = payload.OutTicks, Phase2 = payload.HoldTicks, Phase3 = payload.BackTicks, CurveHeight = payload.CurveHeight,
        });
        return true;
    }

    public bool TrySubmitFlashMove(int startTick, FlashMoveOpPayload payload, PlanarPoint home, double now, out int track, out string error)
    {
        track = 0;
        if (!CheckTarget(payload.ToX, payload.ToY, out error) || !CheckTicks(out error, payload.HideTicks, payload.StrikeTicks, payload.BackHideTicks))
            return false;
        var to = new PlanarPoint(payload.ToX, payload.ToY);
        track = StartPlanar(payload.Unit, home, now, new PlanarTrack
        {
            Op = PlanarOp.Flash, StartTick = startTick, To = to,
            Phase1 = payload.HideTicks, Phase2 = payload.StrikeTicks, Phase3 = payload.BackHideTicks,
        });
        // Leaving the strike point leaves an afterimage there.
        if (!string.IsNullOrWhiteSpace(payload.AfterimageAssetId))
            Schedule(track, BoundaryEventKind.FlashAfterimageSpawn, payload.Unit,
                startTick + payload.HideTicks + payload.StrikeTicks, assetId: payload.AfterimageAssetId, targetPos: to);
        return true;
    }

    public bool TrySubmitForceMove(int startTick, ForceMoveOpPayload payload, PlanarPoint home, double now, out int track, out string error)
    {
        track = 0;
        // In stay mode the return ticks are neither checked nor used, and Phase3 is 0.
        bool stay = TimelineMath.NormalizeForceMoveFinish(payload.Finish) == "stay";
        if (!CheckTarget(payload.ToX, payload.ToY, out error) || !CheckTicks(out error, payload.MoveTicks, stay ? 0 : payload.ReturnTicks))
            return false;
        var to = new PlanarPoint(payload.ToX, payload.ToY);
        track = StartPlanar(payload.Unit, home, now, new PlanarTrack
        {
            Op = PlanarOp.Force, StartTick = startTick, To = to, Stay = stay,
            Phase1 = payload.MoveTicks, Phase3 = stay ? 0 : payload.ReturnTicks,
        });
        // For example, start 200, move 12 and return 18 give ForceMoveReturnedHome at 230; in stay
        // mode ForceMoveSettled fires at 212.
        if (stay)
            Schedule(track, BoundaryEventKind.ForceMoveSettled, payload.Unit, startTick + payload.MoveTicks, targetPos: to);
        else
            Schedule(track, BoundaryEventKind.ForceMoveReturnedHome, payload.Unit, startTick + payload.MoveTicks + payload.ReturnTicks);
        return true;
    }

    public bool TrySubmitActionFail(int startTick, ActionFailOpPayload payload, PlanarPoint home, double now, out int track, out string error)
    {
        track = 0;
        if (!CheckTicks(out error, payload.DurationTicks)) return false;
        var tracks = Ensure(payload.Unit, home);
        if (tracks.Fail != null) DropEvents(tracks.Fail.Id);
        track = ++_nextTrackId;
        // A fail submitted late starts its stagger from now.
        tracks.Fail = new TimedTrack { Id = track, StartTick = Math.Max(startTick, (int)Math.Floor(now)), DurationTicks = payload.DurationTicks };
        // The tip keeps the submitted tick, so a late one fires on the next advance.
        Schedule(track, BoundaryEventKind.ActionFailTip, payload.Unit, startTick, tipText: payload.TipText);
        return true;
    }

    /// <summary>Advances the clock (never backwards), ends finished tracks and returns the boundaries reached, in tick order.</summary>
    public IReadOnlyList<BoundaryEvent> AdvanceToTick(double tick)
    {
        // NaN, infinity and earlier ticks leave the clock unchanged.
        if (double.IsFinite(tick) && tick > _tick) _tick = tick;
        // OrderBy is stable, so events on the same tick keep the order they were scheduled in.
        var due = _pending.Where(e => e.Event.EventTick <= _tick).OrderBy(e => e.Event.EventTick).ToList();
        foreach (var e in due) _pending.Remove(e);

        // Events are collected before tracks are retired, so a track's final events are returned
        // on the same call that ends it.
        foreach (var tracks in _units.Values)
        {
            if (tracks.Planar is { } p && _tick >= p.StartTick + p.Total)
            {
                // A stay force_move settles at its target; every other planar op ends at the
                // track's copy of Home.
                tracks.Ground = p.Op == PlanarOp.Force && p.Stay ? p.To : p.Home;
                tracks.Planar = null;
            }
            if (tracks.LingBao is { } l && _tick >= l.StartTick + l.DurationTicks) tracks.LingBao = null;
            if (tracks.Fail is { } f && _tick >= f.StartTick + f.DurationTicks) tracks.Fail = null;
        }
        return due.Select(e => e.Event).ToList();
    }

    public RenderState GetRenderState(int unit, PlanarPoint home)
    {
        // An unknown unit gets a neutral state at the given home and is not created.
        if (!_units.TryGetValue(unit, out var tracks))
            return new RenderState(home, PlanarTrackKind.None, false, 0d, 0d, 1f, false);

        var ground = tracks.Ground;
        var kind = PlanarTrackKind.None;
        bool hidden = false;
        double height = 0d;
        // A track whose start is still ahead is not sampled, so the unit shows at its resting
        // ground.
        if (tracks.Planar is { } p && _tick >= p.StartTick)
            (ground, kind, hidden, height) = SamplePlanar(p, _tick - p.StartTick);

        double offsetX = 0d;
        // A zero duration is skipped to avoid dividing by zero. For example, duration 30 at t = 2
        // gives fade ≈ 0.933 and sin(π/2) = 1, so the offset is ≈ 5.6 px.
        if (tracks.Fail is { } f && f.DurationTicks > 0 && _tick >= f.StartTick)
        {
            double t = _tick - f.StartTick;
            double fade = Math.Clamp(1d - t / f.DurationTicks, 0d, 1d);
            offsetX = FailShakeAmplitudePx * fade * Math.Sin(2d * Math.PI * t / FailShakePeriodTicks);
        }
        // Hidden units get opacity 0; otherwise the multiplier is 1.
        return new RenderState(ground, kind, hidden, height, offsetX, hidden ? 0f : 1f, IsActive(unit, tracks));
    }

    /// <summary>Stops the unit's planar track where it stands now; false when it had none.</summary>
    public bool CancelPlanarTrack(int unit)
    {
        if (!_units.TryGetValue(unit, out var tracks) || tracks.Planar is not { } p) return false;
        // A track that has not started leaves the ground where it was.
        if (_tick >= p.StartTick) tracks.Ground = SamplePlanar(p, _tick - p.StartTick).Ground;
        DropEvents(p.Id);
        tracks.Planar = null;
        return true;
    }

    public void ClearUnit(int unit)
    {
        _units.Remove(unit);
        // Removes every pending event for the unit, whatever its track.
        _pending.RemoveAll(e => e.Event.Unit == unit);
    }

    public void ClearAll()
    {
        // The clock and the track-id counter are not reset.
        _units.Clear();
        _pending.Clear();
    }

    private int StartPlanar(int unit, PlanarPoint home, double now, PlanarTrack track)
    {
        var tracks = Ensure(unit, home);
        tracks.Home = home;
        // A newer planar op takes over from wherever the older one has the unit now.
        if (tracks.Planar is { } old)
        {
            // Sampled at the caller's now rather than the arbitrator's clock. The new track's From
            // is taken from this position.
            if (now >= old.StartTick) tracks.Ground = SamplePlanar(old, now - old.StartTick).Ground;
            DropEvents(old.Id);
        }
        track.Id = ++_nextTrackId;
        track.From = tracks.Ground;
        track.Home = home;
        tracks.Planar = track;
        return track.Id;
    }

    /// <summary>
    /// Flash is hidden at From, then visible at To, then hidden at Home until the end. Jump arcs
    /// with height CurveHeight × sin(πq); for example, CurveHeight 40 and out 20 at t = 10 give q =
    /// 0.5, height 40, halfway across. Force slides to To, then either stays or slides home; end2
    /// equals end1 because Phase2 is 0.
    /// </summary>
    private static (PlanarPoint Ground, PlanarTrackKind Kind, bool Hidden, double Height) SamplePlanar(PlanarTrack p, double t)
    {
        double end1 = p.Phase1, end2 = p.Phase1 + p.Phase2, end3 = p.Total;
        switch (p.Op)
        {
            case PlanarOp.Flash:
                if (t < end1) return (p.From, PlanarTrackKind.Mebius3Out, true, 0d);
                if (t < end2) return (p.To, PlanarTrackKind.Mebius3Rest, false, 0d);
                return (p.Home, PlanarTrackKind.Mebius3Post, t < end3, 0d);
            case PlanarOp.Jump:
                if (t < end1)
                {
                    double q = Progress(t, p.Phase1);
                    return (Lerp(p.From, p.To, q), PlanarTrackKind.Lingjiao, false, p.CurveHeight * Math.Sin(Math.PI * q));
                }
                if (t < end2) return (p.To, PlanarTrackKind.Lingjiao, false, 0d);
                if (t < end3)
                {
                    double q = Progress(t - end2, p.Phase3);
                    return (Lerp(p.To, p.Home, q), PlanarTrackKind.Lingjiao, false, p.CurveHeight * Math.Sin(Math.PI * q));
                }
                return (p.Home, PlanarTrackKind.None, false, 0d);
            default:
                if (t < end1) return (Lerp(p.From, p.To, Progress(t, p.Phase1)), PlanarTrackKind.Lingjiao, false, 0d);
                if (p.Stay) return (p.To, PlanarTrackKind.None, false, 0d);
                if (t < end3) return (Lerp(p.To, p.Home, Progress(t - end2, p.Phase3)), PlanarTrackKind.Lingjiao, false, 0d);
                return (p.Home, PlanarTrackKind.None, false, 0d);
        }
    }

    /// <summary>
    /// A zero-length span counts as complete, so its phase jumps straight to its end point.
    /// </summary>
    private static double Progress(double t, int span) => span <= 0 ? 1d : Math.Clamp(t / span, 0d, 1d);

    private static PlanarPoint Lerp(PlanarPoint a, PlanarPoint b, double q) => new(a.X + (b.X - a.X) * q, a.Y + (b.Y - a.Y) * q);

    /// <summary>
    /// A unit stays active while any pending event names it, even after all its tracks have ended.
    /// </summary>
    private bool IsActive(int unit, UnitTracks tracks) =>
        tracks.Planar != null || tracks.LingBao != null || tracks.Fail != null || _pending.Any(e => e.Event.Unit == unit);

    /// <summary>
    /// An existing unit's Home is not updated here.
    /// </summary>
    private UnitTracks Ensure(int unit, PlanarPoint home)
    {
        if (!_units.TryGetValue(unit, out var tracks))
            _units[unit] = tracks = new UnitTracks { Home = home, Ground = home };
        return tracks;
    }

    private void Schedule(int trackId, BoundaryEventKind kind, int unit, double tick,
        string? assetId = null, PlanarPoint? targetPos = null, int? lingYuanDelta = null, string? tipText = null) =>
        _pending.Add(new ScheduledEvent(trackId, new BoundaryEvent
        {
            Kind = kind, Unit = unit, EventTick = tick, AssetId = assetId, TargetPos = targetPos,
            LingYuanDelta = lingYuanDelta, TipText = tipText,
        }));

    private void DropEvents(int trackId) => _pending.RemoveAll(e => e.TrackId == trackId);

    private static bool CheckTarget(double x, double y, out string error)
    {
        error = double.IsFinite(x) && double.IsFinite(y) ? string.Empty : "target position is not finite";
        return error.Length == 0;
    }

    /// <summary>
    /// Only negative values are rejected; the upper cap is left to TimelineMath.
    /// </summary>
    private static bool CheckTicks(out string error, params int[] ticks)
    {
        error = ticks.Any(t => t < 0) ? "negative phase ticks" : string.Empty;
        return error.Length == 0;
    }
}
