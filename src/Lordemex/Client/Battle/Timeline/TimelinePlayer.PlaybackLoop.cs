/*
 * Plays one action timeline and keeps the visuals it leaves behind alive between timelines.
 * PlayAsync prepares components, creates the cursor, stamps the start time, runs and samples tick
 * zero, turns on per-frame processing, then waits on a completion source. _Process resolves that
 * source once the cursor completes, or faults it with any thrown exception. PlayAsync's finally
 * block then frees unkept drawings, restores model state and clears per-timeline collections.
 * Between timelines _Process keeps running wall-clock work (statuses, palettes, loops,
 * carry-overs, tails) until nothing persistent remains. Helpers at the end read op JSON fields and
 * resolve effect frames through WasAnimCache.
 */
using Godot;
using Lordemex.Client.Battle;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Completes only when _Process settles _completion, and rethrows any exception _Process stored
    /// there. The preparing flag is set before the first await, so a second call made during
    /// PrepareComponentsAsync also throws instead of running in parallel.
    /// </summary>
    public async Task PlayAsync(ActionTimeline timeline)
    {
        if (IsPlaying || _isPreparingPlayback)
        {
            throw new InvalidOperationException("TimelinePlayer不能并发播放");
        }
        _isPreparingPlayback = true;
        // Guards the cleanup in finally: if preparation or preload throws before this is set, only
        // the preparing flag is reset and no teardown runs on half-built state.
        bool playbackStarted = false;

        try
        {
            await PrepareComponentsAsync(timeline);
            Preload(timeline);
            _cursor = new TimelineCursor(timeline);
            BeginTrackTimelineSession();
            BeginWave8BTimelineSession(timeline);
            _completion = new TaskCompletionSource<bool>();
            _started = Time.GetTicksUsec();
            _playbackSeconds = 0.0;
            _awaitingFirstProcessFrame = true;
            playbackStarted = true;
            GameLog.I($"[Timeline.PLAY] seq={timeline.ActionSeq} duration={timeline.Duration} path=timeline");
            // Converts microseconds to 60 Hz ticks by multiplying before dividing, to keep integer
            // precision; for example _started = 2,000,000 gives 120.
            long sourceTick = (long)(_started * 60UL / 1000000UL);
            // Advancing to 0.0 runs every op due at the start, with actor tails brought up to the
            // start time before each op executes.
            _cursor.Advance(0.0, op => { AdvanceActorTails(_started); Execute(op, sourceTick); });
            AdvanceActorTails(_started);

            // Samples the tick-zero frame here so movements, track primitives and draw order are
            // correct before the first _Process call.
            SampleMovements(0);
            TickTrackPrimitives(0.0, isTimelineTick: true, 0.0);
            ApplyDrawOrder(0);

            // Frozen, looping and carry-over drawings are left out because _Process samples those
            // on their own wall-clock timelines.
            foreach (Drawing drawing in _drawings.Where(d => !_frozenDrawings.Contains(d) && !Loops(d) && !Carries(d)).ToArray())
            {
                Sample(drawing, 0);
            }

            // From here _Process drives the cursor; awaiting the task yields until it calls
            // TrySetResult or TrySetException.
            SetProcess(true);
            await _completion.Task;
        }
        finally
        {
            _isPreparingPlayback = false;
            if (playbackStarted)
            {
                // Drawings that Keep rejects lose their sprites; the validity check skips sprites
                // that were already freed.
                foreach (Drawing drawing in _drawings.Where(drawing => !Keep(drawing)))
                {
                    if (GodotObject.IsInstanceValid(drawing.Sprite))
                    {
                        drawing.Sprite.QueueFree();
                    }
                }
                var touchedModels = new List<int>();
                // Restores each model's saved process flag, except for units whose animation
                // drawing is kept, and skips units whose entity or model no longer resolves or is
                // freed. A visibility value already in _nativeModelVisible is not overwritten.
                foreach ((int unitId, (BattleUnitEntity model, bool nativeVisible,
                    bool nativeProcess)) in _modelStates)
                {
                    if (_animations.TryGetValue(unitId, out Drawing anim) && Keep(anim))
                    {
                        continue;
                    }
                    BattleUnitEntity current = _resolve.Invoke(unitId);
                    if (current == null || !GodotObject.IsInstanceValid(current)
                        || current.Model == null
                        || !GodotObject.IsInstanceValid(current.Model))
                    {
                        continue;
                    }
                    if (!_nativeModelVisible.ContainsKey(unitId))
                    {
                        _nativeModelVisible[unitId] = nativeVisible;
                    }
                    current.Model.SetProcess(nativeProcess);
                    touchedModels.Add(unitId);
                }
                // Removes exactly the drawings whose sprites were queued for freeing above.
                _drawings.RemoveAll(drawing => !Keep(drawing));
                // Kept, non-carry-over animation drawings of units in _terminal are frozen, so
                // later frames stop sampling them and they hold their last pose.
                foreach (Drawing frozen in _drawings.Where(drawing =>
                    drawing.Animation && !Carries(drawing)
                    && _terminal.Contains(I(drawing.Op, "unit"))))
                {
                    _frozenDrawings.Add(frozen);
                }
                // Unkept animations are dropped together with their per-unit visibility and shadow
                // bookkeeping. The next loop then drops model states with no remaining animation,
                // which leaves the _modelStates keys a subset of the _animations keys.
                foreach (int key in _animations.Keys.Where(key =>
                    !Keep(_animations[key])).ToArray())
                {
                    _animations.Remove(key);
                    _animSpriteDesiredVisible.Remove(key);
                    _animHiddenNativeShadowUnits.Remove(key);
                }
                foreach (int key in _modelStates.Keys.Where(key =>
                    !_animations.ContainsKey(key)).ToArray())
                {
                    _modelStates.Remove(key);
                }
                // Units whose process flag was restored are resynced for visibility, position and
                // opacity after the bookkeeping above changed.
                foreach (int unitId in touchedModels)
                {
                    BattleUnitEntity unit = _resolve.Invoke(unitId);
                    if (unit != null && GodotObject.IsInstanceValid(unit))
                    {
                        SyncTrackUnitVisibility(unitId, unit);
                        SyncEffectiveModelPosition(unitId, unit);
                    }
                    ApplyEffectiveActorOpacity(unitId);
                }
                _movements.Clear();
                _homes.Clear();
                // int.MaxValue orders the remaining visuals as of the end of any timeline.
                ApplyDrawOrder(int.MaxValue);
                // Only looping effects survive the timeline; the key list is built before removal
                // begins.
                foreach (string key in _effects
                    .Where(pair => !Loops(pair.Value)).Select(pair => pair.Key).ToArray())
                {
                    _effects.Remove(key);
                }
                foreach (OfficialBattleSound sound in _sounds.Values.ToArray())
                {
                    if (GodotObject.IsInstanceValid(sound)
                        && !sound.IsQueuedForDeletion())
                    {
                        sound.Release("timeline_end");
                    }
                }
                _sounds.Clear();
                // The background stays while a background tail still exists, because _Process
                // keeps sampling that tail.
                if (_backgroundTail == null)
                {
                    _background?.QueueFree();
                    _background = null;
                }
                _awaitingFirstProcessFrame = false;
                _playbackSeconds = 0.0;
                EndWave8BTimelineSession();
                _completion = null;
                // Because _completion is null, later frames take the tail-only path; processing
                // stays on only while persistent visuals remain.
                SetProcess(HasPersistentVisuals);
            }
        }
    }

    /// <summary>
    /// Moves the timeline start forward by the stall, and also every stored timestamp at or after
    /// the old start, which keeps relative timing intact. Timestamps older than the start belong to
    /// earlier visuals and are left alone. For example, with oldStarted 5,000,000 and stallUsec
    /// 300,000, a drawing started at 5,100,000 moves to 5,400,000, while one started at 4,000,000
    /// stays.
    /// </summary>
    private void ShiftTimelineClock(ulong oldStarted, ulong stallUsec)
    {
        _started += stallUsec;
        if (_backgroundTailStarted >= oldStarted) _backgroundTailStarted += stallUsec;
        if (_castNoticeUntil >= oldStarted) _castNoticeUntil += stallUsec;
        for (int i = 0; i < _spBounceChars.Count; i++)
        {
            // Records and tuples are replaced with shifted copies and written back into their list
            // or dictionary slot.
            if (_spBounceChars[i].StartedUsec >= oldStarted)
                _spBounceChars[i] = _spBounceChars[i] with
                {
                    StartedUsec = _spBounceChars[i].StartedUsec + stallUsec
                };
        }
        foreach (int key in _battleBubbles.Keys.ToArray())
        {
            if (_battleBubbles[key].ExpireAtUsec >= oldStarted)
                _battleBubbles[key] = _battleBubbles[key] with
                {
                    ExpireAtUsec = _battleBubbles[key].ExpireAtUsec + stallUsec
                };
        }
        // Drawing.Started is shifted in place on each drawing.
        foreach (Drawing drawing in _drawings)
            if (drawing.Started >= oldStarted) drawing.Started += stallUsec;
        foreach (int key in _positionTracks.Keys.ToArray())
        {
            if (_positionTracks[key].Started >= oldStarted)
                _positionTracks[key] = _positionTracks[key] with
                {
                    Started = _positionTracks[key].Started + stallUsec
                };
        }
        foreach (int key in _actorAlphaTracks.Keys.ToArray())
        {
            if (_actorAlphaTracks[key].Started >= oldStarted)
                _actorAlphaTracks[key] = _actorAlphaTracks[key] with
                {
                    Started = _actorAlphaTracks[key].Started + stallUsec
                };
        }
        foreach (int key in _actorFades.Keys.ToArray())
        {
            if (_actorFades[key].Start >= oldStarted)
                _actorFades[key] = _actorFades[key] with
                {
                    Start = _actorFades[key].Start + stallUsec
                };
        }
        foreach (int key in _visualRemovalAt.Keys.ToArray())
        {
            if (_visualRemovalAt[key].At >= oldStarted)
                _visualRemovalAt[key] = (_visualRemovalAt[key].At + stallUsec,
                    _visualRemovalAt[key].DeathFade);
        }
        foreach (int key in _actorHeightAt.Keys.ToArray())
        {
            if (_actorHeightAt[key].At >= oldStarted)
                _actorHeightAt[key] = (_actorHeightAt[key].At + stallUsec,
                    _actorHeightAt[key].Height);
        }
        foreach (int key in _statusOpacityAt.Keys.ToArray())
        {
            if (_statusOpacityAt[key].Time >= oldStarted)
                _statusOpacityAt[key] = (_statusOpacityAt[key].Time + stallUsec,
                    _statusOpacityAt[key].Alpha);
        }
    }

    /// <summary>
    /// Runs every frame. Wall-clock visuals come first, then either tail-only work when no timeline
    /// is active, or cursor advancement driven by accumulated scaled frame time.
    /// </summary>
    public override void _Process(double delta)
    {
        bool frameShifted = false;
        // Handles only the first frame after PlayAsync. If more than 100,000 usec (0.1 s) passed
        // since _started, the clock is re-anchored so the timeline does not jump ahead, and
        // frameShifted makes this frame add no playback time.
        if (_awaitingFirstProcessFrame && _completion != null)
        {
            _awaitingFirstProcessFrame = false;
            ulong currentUsec = Time.GetTicksUsec();
            if (currentUsec > _started && currentUsec - _started > 100000UL)
            {
                ulong oldStarted = _started;
                ulong stallUsec = currentUsec - oldStarted;
                ShiftTimelineClock(oldStarted, stallUsec);
                frameShifted = true;
                GameLog.I($"[Timeline.COLD_REANCHOR] stall_ms={stallUsec / 1000.0:F1} tick={_cursor?.Tick ?? 0}");
            }
        }
        TimelineOp tail = _backgroundTail;
        if (tail != null) SampleBackgroundTail(tail);
        // The cast notice is freed once its deadline passes; until then it is repositioned every
        // frame.
        if (_castNotice != null)
        {
            if (Time.GetTicksUsec() >= _castNoticeUntil)
            {
                _castNotice.QueueFree();
                _castNotice = null;
                GameLog.I("[Timeline.CAST_NOTICE_END]");
            }
            else
            {
                PlaceCastNotice(_castNotice);
            }
        }
        ulong nowUsec = Time.GetTicksUsec();
        UpdateSpBounceChars(nowUsec);
        UpdateBattleBubbles(nowUsec);
        UpdateBuffBadges();
        // This tick counts 60 per second of raw wall time and ignores SpeedMultiplier; statuses,
        // palettes and fading statuses all run on it.
        long sourceTick = (long)(Time.GetTicksUsec() * 60UL / 1000000UL);
        foreach (StatusDrawing status in _statuses.Values) SampleStatus(status, sourceTick);
        TickStageAVisuals(sourceTick);
        SampleStatusJitters(sourceTick);
        foreach ((int unitId, PaletteDrawing palette) in _palettes)
        {
            // A palette is gold when its frame offset is non-negative and falls in the first
            // GoldLength frames of each Period. For example, FrameTicks 2, FirstGold 10, Period 8
            // and GoldLength 3: sourceTick 40 gives frame 20, offset 10, 10 % 8 = 2, so active;
            // sourceTick 44 gives offset 12, 12 % 8 = 4, so inactive. Shader and model are written
            // only on a change.
            long frame = sourceTick / palette.FrameTicks;
            long offset = frame - palette.FirstGold;
            bool active = offset >= 0 && offset % palette.Period < palette.GoldLength;
            if (active == palette.Active) continue;
            palette.Active = active;
            Vector2 value = active ? palette.Coefficients : Vector2.Zero;
            palette.Material.SetShaderParameter("official_light_gold", value);
            palette.Model.OfficialLightGold = value;
            GameLog.I($"[Timeline.PALETTE] op={(active ? "gold" : "clear")} unit={unitId} id={palette.StatusId} frame={frame}");
        }
        // Iterates backwards so RemoveAt does not shift unvisited entries. Alpha falls linearly,
        // so duration 30 with elapsed 15 gives 0.5, and the status is freed once elapsed reaches
        // duration.
        for (int i = _fadingStatuses.Count - 1; i >= 0; i--)
        {
            var (status, started, duration) = _fadingStatuses[i];
            long elapsed = sourceTick - started;
            if (elapsed >= duration)
            {
                status.QueueFreeAll();
                _fadingStatuses.RemoveAt(i);
            }
            else
            {
                SampleStatus(status, sourceTick);
                status.SetAlpha(1.0f - ((float)elapsed / duration));
            }
        }
        ulong sampleUsec = Time.GetTicksUsec();
        // A loop's tick is its op tick plus scaled wall time since it started; for example T = 10,
        // 0.5 s elapsed and speed 2 give 10 + 60 = 70. A start time in the future counts as zero
        // elapsed.
        foreach (Drawing loop in _drawings.Where(drawing =>
            Loops(drawing) && !_frozenDrawings.Contains(drawing)))
        {
            ulong elapsedUsec = sampleUsec > loop.Started ? sampleUsec - loop.Started : 0UL;
            Sample(loop, loop.Op.T + (int)(elapsedUsec * 60UL * SpeedMultiplier / 1000000.0f));
        }
        ulong carrySampleUsec = Time.GetTicksUsec();
        AdvanceAlphaTracks(carrySampleUsec);
        // Carry-overs with a position_tail field are skipped here. The set is copied first because
        // the body removes finished carries from _drawings.
        foreach (Drawing carry in _drawings.Where(drawing =>
            Carries(drawing) && !_frozenDrawings.Contains(drawing)
            && !drawing.Op.Fields.ContainsKey("position_tail")).ToArray())
        {
            ulong elapsedUsec = carrySampleUsec > carry.Started
                ? carrySampleUsec - carry.Started : 0UL;
            int elapsedTick = carry.Op.T + (int)(elapsedUsec * 60UL * SpeedMultiplier / 1000000.0f);
            // Animation carries clamp at op.T + duration, then freeze on their end pose. Other
            // carries sample until the until tick, after which their sprite is freed and the
            // drawing is dropped.
            if (carry.Animation)
            {
                int end = carry.Op.T + I(carry.Op, "duration");
                Sample(carry, Math.Min(elapsedTick, end));
                if (elapsedTick >= end)
                {
                    _frozenDrawings.Add(carry);
                    GameLog.I($"[Timeline.ANIM_CARRY_END] unit={I(carry.Op, "unit")} action={S(carry.Op, "action")} tick={end}");
                }
            }
            else if (elapsedTick < I(carry.Op, "until"))
            {
                Sample(carry, elapsedTick);
            }
            else
            {
                carry.Sprite.QueueFree();
                _drawings.Remove(carry);
                GameLog.I($"[Timeline.FX_RELEASE] id={S(carry.Op, "fx_id")} tick={elapsedTick} until={I(carry.Op, "until")}");
            }
        }
        // With no active timeline, only tails and persistent ticks run. The tick comes from
        // _started when it is set and not in the future; otherwise it is the wall-clock tick
        // masked to a non-negative int.
        if (_completion == null)
        {
            ulong tailUsec = Time.GetTicksUsec();
            AdvanceActorTails(tailUsec);
            int preCompletionTick = _started > 0 && tailUsec >= _started
                ? (int)((tailUsec - _started) * 60UL * SpeedMultiplier / 1000000.0f)
                : (int)(sourceTick & int.MaxValue);
            TickTrackPrimitives(0.0, isTimelineTick: false, delta);
            TickMaterialAndPose(preCompletionTick);
            TickLinksAndBadges(preCompletionTick);
            TickHudIndicators(preCompletionTick);
            TickWave8B(preCompletionTick, Math.Max(0.0, delta));
            TickWave9A(preCompletionTick, Math.Max(0.0, delta));
            if (!HasPersistentVisuals) SetProcess(false);
            return;
        }
        // Any exception here is stored in _completion, so PlayAsync's await throws and its cleanup
        // runs instead of the frame loop crashing.
        try
        {
            ulong processUsec = Time.GetTicksUsec();
            // realSeconds is used only to report LastPlaybackMs; cursor time comes from
            // accumulated frames.
            double realSeconds = processUsec >= _started ? (processUsec - _started) / 1000000.0 : 0.0;
            double frameSeconds = frameShifted ? 0.0 : Math.Max(0.0, delta);
            // Playback time accumulates frame delta times speed, with negatives clamped to zero;
            // for example delta 0.016 at speed 1.5 adds 0.024 s. Because of this, later hitches
            // advance by one frame's delta and not by the full wall gap.
            _playbackSeconds += frameSeconds * Math.Max(0.0, SpeedMultiplier);
            double elapsedSeconds = _playbackSeconds;
            // Before each op executes, actor tails are advanced to that op's wall time, so tails
            // stay in order with op effects.
            _cursor.Advance(elapsedSeconds, op => { AdvanceActorTails(TickToTimeUsec(op.T)); Execute(op, sourceTick); });
            // Converts playback seconds back to wall time at the current speed, floored at 0.01 to
            // avoid division by zero, and never lets tails lag behind now.
            ulong tailEndUsec = Math.Max(processUsec, _started + (ulong)(elapsedSeconds * 1000000.0 / Math.Max(0.01, SpeedMultiplier)));
            AdvanceActorTails(tailEndUsec);
            int currentTick = _cursor.Tick;
            SampleMovements(currentTick);
            // Track primitives get a fractional tick, elapsedSeconds * 60, and not the cursor's
            // integer tick.
            TickTrackPrimitives(elapsedSeconds * 60.0, isTimelineTick: true, frameSeconds);
            ApplyDrawOrder(currentTick);
            foreach (Drawing one in _drawings.Where(d => !_frozenDrawings.Contains(d) && !Loops(d) && !Carries(d))) Sample(one, currentTick);
            TickMaterialAndPose(currentTick);
            TickLinksAndBadges(currentTick);
            TickHudIndicators(currentTick);
            TickWave8B(currentTick, frameSeconds);
            TickWave9A(currentTick, frameSeconds);
            // Once the cursor is done, wall-clock duration is recorded and PlayAsync is released;
            // TrySetResult ignores repeat calls on later frames.
            if (_cursor.Completed)
            {
                double milliseconds = realSeconds * 1000.0;
                LastPlaybackMs = milliseconds;
                GameLog.I($"[Timeline.DONE] real_ms={milliseconds:F3} tick={currentTick}");
                _completion.TrySetResult(true);
            }
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Throws when the resolver returns null, for ops that require a live actor.
    /// </summary>
    private BattleUnitEntity Unit(int id) => _resolve(id) ?? throw new InvalidOperationException($"[Timeline.ACTOR_MISSING] id={id}");

    /// <summary>
    /// Maps a 60 Hz tick to wall time at the current speed; for example tick 120 at speed 2 lands
    /// 1,000,000 usec after _started.
    /// </summary>
    private ulong TickToTimeUsec(int tick) =>
        _started + (ulong)(tick * 1000000.0 / (60.0 * Math.Max(0.01, SpeedMultiplier)));

    private static int ElapsedTicksSince(ulong nowUsec, ulong startedUsec, double speedMultiplier) =>
        SharedLogic.Presentation.TimelineMath.ElapsedTicksSince(
            nowUsec,
            startedUsec,
            speedMultiplier);

    public bool IsUnitTerminal(int unitId) => _terminal.Contains(unitId);

    private static int I(TimelineOp op, string name) => op.Fields[name].GetInt32();
    private static string S(TimelineOp op, string name) => op.Fields[name].GetString()!;
    private static Vector2 Point(JsonElement point) => new(point.GetProperty("x").GetSingle(), point.GetProperty("y").GetSingle());
    /// <summary>
    /// Loops, Carries and IsDeathFade treat a missing field as false.
    /// </summary>
    private static bool Loops(Drawing drawing) => drawing.Op.Fields.TryGetValue("loop", out JsonElement value) && value.GetBoolean();
    private static bool Carries(Drawing drawing) => drawing.Op.Fields.TryGetValue("carry_over", out JsonElement value) && value.GetBoolean();
    private static bool IsDeathFade(TimelineOp op) => op.Fields.TryGetValue("reason", out JsonElement value) && value.GetString() == "death_fade";
    /// <summary>
    /// Any pending persistent work keeps _Process enabled between timelines; when all of it is
    /// empty, processing is switched off.
    /// </summary>
    private bool HasPersistentVisuals => _castNotice != null || _spBounceChars.Count > 0 || _battleBubbles.Count > 0 || _buffBadges.Count > 0 || _materialHasPersistent || _linkBadgeHasPersistent || _trackHasPersistent || _hudIndicatorHasPersistent || _hpFeedbackHasPersistent || _audioHasPersistent || _cameraAfterimageHasPersistent || HasEnvPersistent || HasPendingSnapshotWork || HasSchoolQtePersistent || HasSkinMountPersistent || HasStageAPersistent || _statuses.Count > 0 || _statusJitters.Count > 0 || _palettes.Count > 0 || _fadingStatuses.Count > 0 || _animations.Count > 0 || _effects.Count > 0 || _drawings.Any(Carries) || _backgroundTail != null || _actorFades.Count > 0 || _visualRemovalAt.Count > 0 || _actorHeightAt.Count > 0 || _statusOpacityAt.Count > 0 || _positionTracks.Count > 0 || _actorAlphaTracks.Count > 0;

    /// <summary>
    /// Inline tpg slices take priority. Otherwise direction defaults to 0, and draw_style 2 selects
    /// paired SP rows.
    /// </summary>
    private WasAnimCache.Entry EffectImages(TimelineOp op, string asset)
    {
        if (TryDecodeTpgEffectImages(op, out WasAnimCache.Entry tpgEntry))
        {
            return tpgEntry;
        }
        int direction = op.Fields.TryGetValue("dir", out JsonElement dirValue)
            ? dirValue.GetInt32() : 0;
        bool pairedSpRows = op.Fields.TryGetValue("draw_style", out JsonElement drawStyleValue)
            && drawStyleValue.GetInt32() == 2;
        return ResolveSkinOrBaseImages(op, asset, true, direction, pairedSpRows);
    }

    /// <summary>
    /// Returns false when there is no non-empty slices array or no slice has a sha, which lets the
    /// caller fall back to asset lookup; a failed composite decode throws. A slice is either a sha
    /// string or an object with sha256 and an optional grid_x.
    /// </summary>
    private static bool TryDecodeTpgEffectImages(TimelineOp op, out WasAnimCache.Entry entry)
    {
        entry = null;

        if (!op.Fields.TryGetValue("tpg_slices", out JsonElement slicesValue)
            || slicesValue.ValueKind != JsonValueKind.Array
            || slicesValue.GetArrayLength() == 0)
        {
            return false;
        }

        var slots = new List<(string sha256, int gridX)>(slicesValue.GetArrayLength());
        int fallback = 0;
        foreach (JsonElement slice in slicesValue.EnumerateArray())
        {
            string sha = "";
            // The default grid_x is the slice's index in the full array, counting skipped entries.
            // For example, ["a", {"sha256":"b","grid_x":5}, ""] yields (a,0) and (b,5), and the
            // empty third entry is dropped.
            int gridX = fallback;
            if (slice.ValueKind == JsonValueKind.String)
            {
                sha = slice.GetString() ?? "";
            }
            else if (slice.ValueKind == JsonValueKind.Object)
            {
                if (slice.TryGetProperty("sha256", out JsonElement shaValue)
                    && shaValue.ValueKind == JsonValueKind.String)
                {
                    sha = shaValue.GetString() ?? "";
                }
                if (slice.TryGetProperty("grid_x", out JsonElement gxValue)
                    && gxValue.ValueKind == JsonValueKind.Number)
                {
                    gridX = gxValue.GetInt32();
                }
            }
            if (!string.IsNullOrEmpty(sha))
            {
                slots.Add((sha, gridX));
            }
            fallback++;
        }
        if (slots.Count == 0)
        {
            return false;
        }

        // Without tpg_meta, sizes and frame count stay 0, the per-frame arrays stay empty, and the
        // grid count equals the number of usable slices. grid_x is preferred over grid_x_count
        // when both exist.
        int width = 0;
        int height = 0;
        int gridXCount = slots.Count;
        int frameCount = 0;
        int[] frameWidths = [];
        int[] frameHeights = [];
        int[] frameDeltaX = [];
        int[] frameDeltaY = [];

        if (op.Fields.TryGetValue("tpg_meta", out JsonElement metaValue)
            && metaValue.ValueKind == JsonValueKind.Object)
        {
            if (metaValue.TryGetProperty("width", out JsonElement wValue)
                && wValue.ValueKind == JsonValueKind.Number)
            {
                width = wValue.GetInt32();
            }
            if (metaValue.TryGetProperty("height", out JsonElement hValue)
                && hValue.ValueKind == JsonValueKind.Number)
            {
                height = hValue.GetInt32();
            }
            if (metaValue.TryGetProperty("grid_x", out JsonElement gxValue)
                && gxValue.ValueKind == JsonValueKind.Number)
            {
                gridXCount = gxValue.GetInt32();
            }
            else if (metaValue.TryGetProperty("grid_x_count", out JsonElement gxcValue)
                && gxcValue.ValueKind == JsonValueKind.Number)
            {
                gridXCount = gxcValue.GetInt32();
            }
            if (metaValue.TryGetProperty("frame_count", out JsonElement fcValue)
                && fcValue.ValueKind == JsonValueKind.Number)
            {
                frameCount = fcValue.GetInt32();
            }

            frameWidths = ReadIntArray(metaValue, "frame_width");
            frameHeights = ReadIntArray(metaValue, "frame_height");
            frameDeltaX = ReadIntArray(metaValue, "frame_kx");
            frameDeltaY = ReadIntArray(metaValue, "frame_ky");
        }

        // The cache key is the fx_id string when it is present and non-empty; otherwise it is the
        // slice shas joined with "+".
        string compositeId;
        if (op.Fields.TryGetValue("fx_id", out JsonElement idValue)
            && idValue.ValueKind == JsonValueKind.String)
        {
            compositeId = idValue.GetString() ?? "";
        }
        else
        {
            compositeId = string.Join("+", slots.Select(s => s.sha256));
        }
        string cacheIdentity = string.IsNullOrEmpty(compositeId)
            ? string.Join("+", slots.Select(s => s.sha256))
            : compositeId;

        // Non-numeric items become 0 instead of being skipped, which keeps per-frame arrays
        // aligned by index.
        int[] ReadIntArray(JsonElement obj, string propName)
        {
            if (!obj.TryGetProperty(propName, out JsonElement arrVal)
                || arrVal.ValueKind != JsonValueKind.Array)
            {
                return [];
            }
            var values = new int[arrVal.GetArrayLength()];
            int idx = 0;
            foreach (JsonElement item in arrVal.EnumerateArray())
            {
                values[idx++] = item.ValueKind == JsonValueKind.Number
                    ? item.GetInt32() : 0;
            }
            return values;
        }

        WasAnimCache.Entry result = WasAnimCache.GetOrDecodeTpgComposite(
            cacheIdentity,
            slots,
            width,
            height,
            gridXCount,
            frameCount,
            frameWidths,
            frameHeights,
            frameDeltaX,
            frameDeltaY);
        if (!result.IsValid)
        {
            throw new InvalidOperationException(
                $"[Timeline.ASSET_MISSING] tpg={cacheIdentity}");
        }

        entry = result;
        return true;
    }

    /// <summary>
    /// Layer form: asset_id is required and direction is always 0.
    /// </summary>
    private WasAnimCache.Entry EffectImages(JsonElement layer)
    {
        return Images(
            layer.GetProperty("asset_id").GetString()!,
            true,
            0,
            layer.TryGetProperty("draw_style", out JsonElement drawStyleValue)
                && drawStyleValue.GetInt32() == 2);
    }

    /// <summary>
    /// Resolves an asset identity by prefix: handle:, sha256:, or assembly: (non-effect only). Any
    /// other prefix, and every decode failure including these inner throws, is rewrapped as
    /// ASSET_MISSING with the id.
    /// </summary>
    private WasAnimCache.Entry Images(
        string id,
        bool effect = false,
        int direction = 0,
        bool pairedSpRows = false)
    {
        try
        {
            if (id.StartsWith("handle:", StringComparison.Ordinal))
            {
                WasAnimCache.Entry entry = WasAnimCache.GetOrDecode(id, direction);
                return entry.IsValid ? entry : throw new InvalidOperationException($"句柄资源解码失败");
            }
            string path;
            if (id.StartsWith("sha256:", StringComparison.Ordinal))
            {
                string sha = id[7..];
                path = OfficialAssetLibrary.Describe(sha).AssetPath;
            }
            else if (!effect && id.StartsWith("assembly:", StringComparison.Ordinal))
            {
                // Tries a direct handle decode first; if that key has no handle or the handle's
                // entry is invalid, it falls back to the client asset path.
                string key = id["assembly:".Length..];
                if (BaseModelHd.TryResolveAssemblyKey(key, out string handle))
                {
                    WasAnimCache.Entry directEntry = WasAnimCache.GetOrDecodeHandle(handle, direction, null);
                    if (directEntry.IsValid)
                    {
                        return directEntry;
                    }
                }
                path = AssetPaths.ClientAsset(key);
            }
            else throw new InvalidOperationException($"未知资源身份");

            // Effects decode as skill fx with paired-row support. Other assets are mapped through
            // the resource pack key back to a client asset path.
            WasAnimCache.Entry entry2 = effect
                ? WasAnimCache.GetOrDecodeSkillFx(path, direction, pairedSpRows)
                : WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(path)), direction);
            return entry2.IsValid ? entry2 : throw new InvalidOperationException($"资源解码失败");
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"[Timeline.ASSET_MISSING] id={id}", exception);
        }
    }
}
