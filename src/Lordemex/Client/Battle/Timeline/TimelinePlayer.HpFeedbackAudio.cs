using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Lordemex.Client.Battle;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Battle;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>
    /// Maps a unit id to its live battle entity; every handler here treats a null delegate or a
    /// null result as "unit has no entity" and skips the visual work.
    /// </summary>
    private Func<int, BattleUnitEntity> _resolve;
    private bool _pan06HasPersistent;
    private bool _pan08HasPersistent;
    private BattleBossHpBarMount _pan06BossHpBarMount;
    private BattleVoiceQueueManager _pan08VoiceQueue;
    private int? _pan10CameraCueStartedOpTick;

    private readonly Dictionary<int, Drawing> _animations = new();
    private readonly Dictionary<int, Movement> _movements = new();
    private readonly Dictionary<int, Vector2> _homes = new();

    private readonly Pan06HpFeedbackState _pan06State = new();
    private readonly Dictionary<int, ShaderMaterial> _pan06ActorFlashMaterials = new();
    private readonly Dictionary<int, (Sprite2D Sprite, Material Material)> _pan06SavedActorMaterials = new();
    private readonly Dictionary<int, float> _pan06SavedModelBaseMaskAlpha = new();
    private readonly BattleMusicControlState _pan08MusicState = new();
    private readonly Dictionary<int, BattleAfterimageStyle> _pan10ActiveLinearDashUnits = new();
    private readonly Dictionary<int, Vector2> _pan10LastKnownPositions = new();
    private readonly HashSet<int> _pan10RecentDashUnits = new();

    /// <summary>
    /// Records the rage change in the shared feedback state first, so the bar ratio and any cue
    /// come from that state rather than from the raw op values.
    /// </summary>
    private void OnPan06RageChanged(int unitId, int oldRage, int newRage, TimelineOp op)
    {
        var liveEntity = ResolvePan06LiveEntity(unitId);
        // Falls back to a bar maximum of 150 when there is no live entity or its maximum is zero
        // or negative, so the ratio never divides by zero.
        var maxRageForBar = liveEntity != null && liveEntity.最大愤怒 > 0 ? liveEntity.最大愤怒 : 150;
        var suppressFloat = IsPan06FloatSuppressed(op);
        var (rageState, rageCue) = _pan06State.RecordSpChange(unitId, oldRage, newRage, maxRageForBar, op.T, suppressFloat);

        if (liveEntity?.BloodBar != null && GodotObject.IsInstanceValid(liveEntity.BloodBar))
        {
            liveEntity.BloodBar.RageRatio = rageState.SpRatio;
            // The SP ratio is written only when the op names "sp" as its resource; otherwise only
            // the rage ratio moves, so an op without resource_id leaves the SP bar untouched.
            if (string.Equals(TryReadOptionalString(op, "resource_id"), "sp", StringComparison.OrdinalIgnoreCase))
            {
                liveEntity.BloodBar.SpRatio = rageState.SpRatio;
            }
        }

        if (rageCue.HasValue && rageCue.Value.ShouldSpawnNewTip && liveEntity != null)
        {
            SpawnPan06GraphicCue(liveEntity, rageCue.Value, op);
        }
    }

    private void OnPan06HpCapChanged(int unitId, int oldHpCap, int newHpCap, TimelineOp op)
    {
        var liveEntity = ResolvePan06LiveEntity(unitId);
        // A missing true_max_hp becomes 0, and the state is expected to treat 0 as unknown rather
        // than as a real cap.
        var trueMaxHp = TryReadPan06Int(op, "true_max_hp") ?? 0;
        var suppressFloat = IsPan06FloatSuppressed(op);
        var woundCue = _pan06State.RecordHpCapChange(unitId, oldHpCap, newHpCap, trueMaxHp, op.T, suppressFloat).Item2;

        if (liveEntity != null)
        {
            // The blood bar is re-synced from the recorded wound cap even when no cue spawns, so
            // the bar tracks every cap change.
            SyncPan06WoundBloodBar(unitId, liveEntity);
            if (woundCue.HasValue && woundCue.Value.ShouldSpawnNewTip)
            {
                SpawnPan06GraphicCue(liveEntity, woundCue.Value, op);
            }
        }
    }

    private void OnPan06HitOp(TimelineOp op)
    {
        // Unit id 0 is treated as "no unit" and the whole op is ignored, including the hit word
        // cue.
        var unitId = TryReadPan06Int(op, "unit") ?? 0;
        if (unitId == 0)
        {
            return;
        }

        // Only an explicit JSON false skips the flash; a missing field, null, or any other value
        // still flashes.
        var skipFlash = op.Fields.TryGetValue("flash", out var flashElement) &&
                        flashElement.ValueKind == JsonValueKind.False;
        var liveEntity = ResolvePan06LiveEntity(unitId);
        if (!skipFlash)
        {
            var style = TryReadOptionalString(op, "style");
            var hitMaskAlpha = TryReadPan06Float(op, "mask_alpha");
            var hitFlashDurationOverride = ResolvePan06HitFlashDurationOverride(op);
            _pan06State.TriggerHitFlash(unitId, style, hitMaskAlpha, hitFlashDurationOverride, op.T);
            if (liveEntity != null)
            {
                SyncPan06HitFlashForUnit(unitId, liveEntity);
            }
            // Refresh the persistence flag after starting a flash, or the per-frame tick could
            // take its early exit and the flash would never fade.
            SyncPan06PersistenceFlag();
        }

        // The hit word cue is evaluated whether or not the flash was skipped.
        var hitCue = _pan06State.EvaluateHitWordCue(op);
        if (hitCue.HasValue && hitCue.Value.ShouldSpawnNewTip && liveEntity != null)
        {
            SpawnPan06GraphicCue(liveEntity, hitCue.Value, op);
        }
    }

    private void OnPan06FloatingTextOp(TimelineOp op)
    {
        var cues = _pan06State.ProcessFloatingTextOp(op);
        if (cues.Count == 0)
        {
            return;
        }

        // All cues from one floating text op are taken to belong to the unit of the first cue, so
        // one entity lookup serves the whole batch.
        var unitId = cues[0].UnitId;
        var liveEntity = ResolvePan06LiveEntity(unitId);
        if (liveEntity == null)
        {
            return;
        }

        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            if (cue.ShouldSpawnNewTip)
            {
                SpawnPan06GraphicCue(liveEntity, cue, op);
            }
            else if (cue.ShouldUpgradeToneOnly)
            {
                // A cue that only upgrades tone recolours the newest tip already shown instead of
                // adding another one.
                TryUpgradeLatestGraphicTipTone(liveEntity, cue.Text, MapPan06CueTone(cue.Tone));
            }
        }
    }

    /// <summary>
    /// A downed unit's boss bar is hidden but its state kept, so a later revive can show it again.
    /// </summary>
    private void OnPan06UnitDowned(int unit)
    {
        _pan06State.MarkUnitDowned(unit);
        _pan06BossHpBarMount?.HideUnitBarKeepState(unit);
        var entity = _resolve?.Invoke(unit);
        // With a live entity the original material is put back; with a freed or dying one only the
        // caches are dropped, because its sprite must not be touched.
        if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
        {
            RestorePan06HitFlashForUnit(unit, entity);
        }
        else
        {
            PurgePan06FlashCaches(unit);
        }
        SyncPan06PersistenceFlag();
    }

    private void OnPan06UnitRevived(int unit)
    {
        var entity = _resolve?.Invoke(unit);
        var hasLiveEntity = entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion();
        // -1 tells the state that the current HP is unknown because there is no live entity.
        var currentHp = hasLiveEntity ? entity!.气血 : -1;
        // The larger of the recorded true max HP and the entity's max HP is used, so a stale or
        // missing value on either side cannot shrink the cap; both fall back to 0.
        var spawnTrueMaxHp = Math.Max(
            _pan06State.GetWoundCap(unit)?.TrueMaxHp ?? 0,
            hasLiveEntity ? Math.Max(0, entity!.最大气血) : 0);
        var bossState = _pan06State.MarkUnitRevived(unit, currentHp, spawnTrueMaxHp, CurrentTick);
        if (bossState != null && bossState.ShouldMountBossBar)
        {
            EnsurePan06BossHpBarMount().SyncUnitFromState(unit);
        }

        if (hasLiveEntity)
        {
            SyncPan06WoundBloodBar(unit, entity!);
        }
        SyncPan06PersistenceFlag();
    }

    /// <summary>
    /// The saved base material is replaced only while a flash material or a saved material exists
    /// for the unit, so restoring a flash brings back the new base and not the old one.
    /// </summary>
    private void OnPan06ActorBaseMaterialChanged(int unit, Material newBaseMaterial)
    {
        if (_animations.TryGetValue(unit, out var drawingForBase) &&
            GodotObject.IsInstanceValid(drawingForBase.Sprite) &&
            !drawingForBase.Sprite.IsQueuedForDeletion())
        {
            if (_pan06SavedActorMaterials.ContainsKey(unit) || _pan06ActorFlashMaterials.ContainsKey(unit))
            {
                _pan06SavedActorMaterials[unit] = (drawingForBase.Sprite, newBaseMaterial);
            }
        }
        else
        {
            _pan06SavedActorMaterials.Remove(unit);
        }

        // 0.001 is the threshold below which the flash counts as finished; after that the cached
        // materials for the unit are dropped rather than re-synced.
        if (_pan06State.GetHitFlashAlpha(unit) > 0.001f)
        {
            var liveEntity = ResolvePan06LiveEntity(unit);
            if (liveEntity != null)
            {
                SyncPan06HitFlashForUnit(unit, liveEntity);
            }
        }
        else
        {
            _pan06ActorFlashMaterials.Remove(unit);
            _pan06SavedActorMaterials.Remove(unit);
        }
    }

    private void TickPan06HpAndFeedback(int tick, double deltaSeconds)
    {
        // Nothing to animate: no persistent state, no flash or mask caches and no mounted boss
        // bars, so the frame is skipped.
        if (!_pan06HasPersistent && _pan06ActorFlashMaterials.Count == 0 &&
            _pan06SavedModelBaseMaskAlpha.Count == 0 &&
            (_pan06BossHpBarMount == null || !_pan06BossHpBarMount.HasMountedBars))
        {
            return;
        }

        // The speed multiplier is clamped to at least 0.01 and a negative delta to 0, so time
        // never runs backwards or stalls completely.
        var speed = Math.Max(0.01d, SpeedMultiplier);
        var scaledDt = Math.Max(0d, deltaSeconds) * speed;
        // A flash that started within this frame advances only by the time elapsed since it
        // started, scaled and capped at the frame delta, so it does not jump ahead by a whole
        // frame.
        var touchedFlashUnits = new HashSet<int>(_pan06State.TickHitFlashes(scaledDt,
            (_, startTick) => Math.Min(scaledDt, ComputeWave8BIntraFrameElapsedSec(startTick) * speed)));
        // Units tracked by the state and units with leftover material caches are merged, so every
        // unit with a cache gets restored or purged even after its flash has ended.
        foreach (var unitId in _pan06State.TrackedFlashUnits)
        {
            touchedFlashUnits.Add(unitId);
        }

        foreach (var unitId in _pan06ActorFlashMaterials.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        foreach (var unitId in _pan06SavedModelBaseMaskAlpha.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }

        foreach (var unitId in touchedFlashUnits)
        {
            var liveEntity = ResolvePan06LiveEntity(unitId);
            // An entity that no longer resolves has its caches dropped, so freed sprites are never
            // referenced again.
            if (liveEntity == null)
            {
                PurgePan06FlashCaches(unitId);
                continue;
            }

            SyncPan06HitFlashForUnit(unitId, liveEntity);
        }

        _pan06BossHpBarMount?.Tick();
        SyncPan06PersistenceFlag();
    }

    private void ClearPan06UnitState(int unit)
    {
        _pan06State.ClearUnit(unit);
        _pan06BossHpBarMount?.ClearUnit(unit);
        var entity = _resolve?.Invoke(unit);
        if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
        {
            RestorePan06HitFlashForUnit(unit, entity);
        }
        else
        {
            PurgePan06FlashCaches(unit);
        }
        SyncPan06PersistenceFlag();
    }

    private void ClearAllPan06States()
    {
        // Live entities have their original materials restored before the caches and the state are
        // cleared, because clearing first would lose the saved base materials.
        var touchedFlashUnits = new HashSet<int>(_pan06State.TrackedFlashUnits);
        foreach (var unitId in _pan06ActorFlashMaterials.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        foreach (var unitId in _pan06SavedModelBaseMaskAlpha.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        foreach (var unitId in touchedFlashUnits)
        {
            var entity = _resolve?.Invoke(unitId);
            if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
            {
                RestorePan06HitFlashForUnit(unitId, entity);
            }
        }
        _pan06BossHpBarMount?.ClearAll();
        _pan06State.ClearAll();
        _pan06ActorFlashMaterials.Clear();
        _pan06SavedActorMaterials.Clear();
        _pan06SavedModelBaseMaskAlpha.Clear();
        _pan06HasPersistent = false;
    }

    /// <summary>
    /// Warms up assets ahead of time and logs; it never changes playback state.
    /// </summary>
    private void PrecheckPan08Op(TimelineOp op)
    {
        if (op.Op == "battle_voice")
        {
            var payload = op.ReadPayload<BattleVoiceOpPayload>();
            var voiceId = (payload.VoiceId ?? string.Empty).Trim();
            if (!payload.Clear && !string.IsNullOrEmpty(voiceId) &&
                !voiceId.StartsWith("summon_trigger:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A failed preload is only logged, so it cannot stop the timeline.
                    OfficialBattleSound.Preload(voiceId);
                }
                catch (Exception ex)
                {
                    GameLog.W($"[Timeline.PAN08_PRECHECK] 语音预加载跳过 voice='{voiceId}': {ex.Message}");
                }
            }
            GameLog.D(
                $"[Timeline.PAN08_PRECHECK] t={op.T} op=battle_voice unit={payload.Unit} tier='{payload.PriorityTier}' prio={BattleVoiceQueueState.ResolvePriority(payload)} scene='{payload.Scene}' clear={payload.Clear} voice='{voiceId}'");
            return;
        }

        if (op.Op == "battle_music")
        {
            var payload = op.ReadPayload<BattleMusicOpPayload>();
            var eventKey = (payload.MusicEvent ?? string.Empty).Trim();
            // An event needs a sound fetch only when there is no positive music id and the event
            // key cannot be parsed into one.
            if (payload.MusicId <= 0 && !string.IsNullOrEmpty(eventKey) &&
                !BattleMusicControlState.TryParseMusicIdFromEvent(eventKey, out _))
            {
                try
                {
                    if (!BattleVisualCache.TryGetSound(eventKey, out _))
                    {
                        BattleVisualCache.RequestSoundAsync(eventKey, null);
                    }
                }
                catch (Exception ex)
                {
                    GameLog.W($"[Timeline.PAN08_PRECHECK] 战曲事件预拉取跳过 event='{eventKey}': {ex.Message}");
                }
            }
            GameLog.D(
                $"[Timeline.PAN08_PRECHECK] t={op.T} op=battle_music action='{payload.Action}' music_id={payload.MusicId} event='{eventKey}' adv={payload.IsAdvanced?.ToString() ?? "null"} fade_ms={payload.FadeMs} loop={payload.Loop}");
        }
    }

    private void ApplyBattleMusicOp(TimelineOp op)
    {
        var payload = op.ReadPayload<BattleMusicOpPayload>();
        var mm = MusicManager.Instance;
        var hasAutoload = mm != null;
        var transition = _pan08MusicState.ApplyOp(payload, hasMusicManager: hasAutoload);
        // The generation is captured before dispatch so an async callback can tell a stale request
        // from the current one.
        var reqGen = transition.Generation;

        if (mm != null)
        {
            switch (transition.Route)
            {
                case BattleMusicDispatchRoute.Stop:
                    mm.StopBattleBgm(transition.FadeMs);
                    break;
                case BattleMusicDispatchRoute.RestoreDefault:
                    // Each completion is committed with the captured generation; a music id route
                    // reports no event and an event route reports id 0.
                    mm.RestoreDefaultBattleBgm(payload.IsAdvanced, transition.FadeMs, (ok, committedId) =>
                        _pan08MusicState.CommitAsyncResult(reqGen, ok, committedId, null));
                    break;
                case BattleMusicDispatchRoute.ByMusicId:
                    mm.ChangeBattleBgmById(transition.TargetMusicId, transition.Loop, transition.FadeMs,
                        (ok, committedId) => _pan08MusicState.CommitAsyncResult(reqGen, ok, committedId, null));
                    break;
                case BattleMusicDispatchRoute.ByEvent:
                    mm.ChangeBattleBgmByEvent(transition.TargetMusicEvent, transition.Loop, transition.FadeMs,
                        (ok, committedEvent) => _pan08MusicState.CommitAsyncResult(reqGen, ok, 0, committedEvent));
                    break;
            }
        }

        GameLog.I(
            $"[Timeline.BATTLE_MUSIC] t={op.T} action={transition.Action} route={transition.Route} gen={reqGen} music_id={transition.TargetMusicId} event='{transition.TargetMusicEvent}' adv={transition.ExplicitIsAdvanced?.ToString() ?? "null"} fade_ms={transition.FadeMs} loop={transition.Loop} mm_gen={mm?.BattleBgmGeneration ?? 0}");
    }

    private void ApplyBattleVoiceOp(TimelineOp op)
    {
        var payload = op.ReadPayload<BattleVoiceOpPayload>();
        var voiceQueue = EnsurePan08VoiceQueue();
        BattleVoiceEnqueueResult result;
        // Entrance voices are staged but not played until a later entrance_flush op releases them.
        if (string.Equals(payload.Scene, "entrance_stage", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit is_summon value takes precedence; otherwise the entity's pet flag is
            // used, and false when neither is available.
            var isSummon = TryReadPan08OptionalBool(op, "is_summon") ?? _resolve?.Invoke(payload.Unit)?.IsPet ?? false;
            voiceQueue.StageEntranceVoice(payload, isSummon);
            GameLog.D($"[Timeline.BATTLE_VOICE_STAGE] t={op.T} unit={payload.Unit} summon={isSummon} voice='{payload.VoiceId}' staged={voiceQueue.State.StagedEntranceCount}");
            return;
        }
        if (string.Equals(payload.Scene, "entrance_flush", StringComparison.OrdinalIgnoreCase))
        {
            var preferSummon = TryReadPan08OptionalBool(op, "prefer_summon");
            var flushed = voiceQueue.FlushEntranceVoices(preferSummon);
            SyncPan08PersistenceFlag();
            GameLog.I($"[Timeline.BATTLE_VOICE_FLUSH] t={op.T} started='{flushed.StartedVoice?.VoiceId ?? ""}' queued='{flushed.QueuedVoice?.VoiceId ?? ""}'");
            return;
        }
        result = voiceQueue.Enqueue(payload);
        SyncPan08PersistenceFlag();
        GameLog.I($"[Timeline.BATTLE_VOICE] t={op.T} unit={payload.Unit} tier='{payload.PriorityTier}' prio={BattleVoiceQueueState.ResolvePriority(payload)} scene='{payload.Scene}' clear={result.Cleared} started='{result.StartedVoice?.VoiceId ?? ""}' queued='{result.QueuedVoice?.VoiceId ?? ""}' stopped='{result.StoppedVoice?.VoiceId ?? ""}' pending={voiceQueue.PendingCount}");
    }

    private void OnPan08UnitSpawned(int unitId, TimelineOp op)
    {
        var voiceId = TryReadPan08OptionalString(op, "voice_id");
        if (string.IsNullOrEmpty(voiceId))
        {
            voiceId = TryReadPan08OptionalString(op, "summon_voice");
        }
        var playAppear = TryReadPan08OptionalBool(op, "play_appear_voice") == true;
        // There is nothing to queue without a voice id and without the play_appear_voice flag.
        if (string.IsNullOrEmpty(voiceId) && !playAppear)
        {
            return;
        }

        var priorityTier = TryReadPan08OptionalString(op, "voice_priority_tier");
        var durationMs = TryReadPan08OptionalInt(op, "voice_duration_ms");
        // Missing values are normalised: an empty id becomes null, an empty tier becomes "role",
        // and the volume is fixed at 1.
        var result = EnsurePan08VoiceQueue().TryEnqueueSummonSpawnVoice(
            unitId,
            string.IsNullOrEmpty(voiceId) ? null : voiceId,
            string.IsNullOrEmpty(priorityTier) ? "role" : priorityTier,
            durationMs,
            1f);
        if (result.Accepted)
        {
            SyncPan08PersistenceFlag();
            GameLog.I($"[Timeline.PAN08_SUMMON_VOICE] t={op.T} unit={unitId} started='{result.StartedVoice?.VoiceId ?? ""}' queued='{result.QueuedVoice?.VoiceId ?? ""}'");
        }
    }

    private void TickPan08Audio(int tick, double deltaSeconds)
    {
        // Without a voice queue there is never any pending audio, so the persistence flag is
        // cleared.
        if (_pan08VoiceQueue == null)
        {
            _pan08HasPersistent = false;
            return;
        }
        _pan08VoiceQueue.Tick(deltaSeconds);
        _pan08HasPersistent = _pan08VoiceQueue.HasActiveOrPending;
    }

    private void ClearPan08UnitState(int unit)
    {
        if (_pan08VoiceQueue != null)
        {
            _pan08VoiceQueue.ClearUnit(unit);
        }
        _pan08HasPersistent = _pan08VoiceQueue != null && _pan08VoiceQueue.HasActiveOrPending;
    }

    private void ClearAllPan08States()
    {
        if (_pan08VoiceQueue != null)
        {
            _pan08VoiceQueue.ClearAll();
        }
        // Music is stopped immediately, with zero fade, only when a custom override is active or
        // pending; the default battle music is left for the music state's exit.
        if (_pan08MusicState.IsCustomOverride || _pan08MusicState.HasPendingCustomOverride)
        {
            MusicManager.Instance?.StopBattleBgm(0);
        }
        _pan08MusicState.ExitBattle();
        _pan08HasPersistent = false;
    }

    private void ApplyCameraCueOp(TimelineOp op)
    {
        var payload = op.ReadPayload<CameraCueOpPayload>();
        var sample = EnsurePan10CameraController().ApplyCameraCue(payload);
        // The start tick is remembered only while playing and while the cue is still active after
        // being applied; otherwise it is cleared.
        _pan10CameraCueStartedOpTick = IsPlaying && sample.IsActive ? op.T : null;
        SyncPan10PersistenceFlag();
        GameLog.I($"[Timeline.PAN10_CAMERA_CUE] t={op.T} cue='{payload.CueType}' focus={payload.FocusUnit} " +
                  $"zoom={payload.Zoom:F2} off=({payload.OffsetX:F1},{payload.OffsetY:F1}) " +
                  $"shake={payload.ShakeAmplitude:F1} dur={payload.DurationTicks} phase={sample.Phase}");
    }

    private void OnPan10UnitMoveOp(int unitId, TimelineOp op)
    {
        if (unitId == 0 || _resolve == null)
        {
            return;
        }

        var entity = _resolve(unitId);
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return;
        }

        var explicitAfterimage = op.Fields.TryGetValue("afterimage", out var explicitElement) &&
                                 explicitElement.ValueKind == JsonValueKind.True;

        // Keyframed moves need at least two keys; anything shorter falls through to the linear
        // path.
        if (op.Fields.TryGetValue("keys", out var keysElement) &&
            keysElement.ValueKind == JsonValueKind.Array &&
            keysElement.GetArrayLength() >= 2)
        {
            var keyCount = keysElement.GetArrayLength();
            var keys = new List<Pan10MoveKeyframe>(keyCount);
            for (var i = 0; i < keyCount; i++)
            {
                var element = keysElement[i];
                var point = Point(element);
                // A missing, non-numeric or negative tick becomes 0.
                var tick = element.TryGetProperty("tick", out var tickElement) && tickElement.ValueKind == JsonValueKind.Number
                    ? Math.Max(0, tickElement.GetInt32())
                    : 0;
                keys.Add(new Pan10MoveKeyframe(tick, point.X, point.Y));
            }

            var shouldSpawnKeyframe = BattleAfterimageState.ShouldSpawnForKeyframeMove(keys, out var keyframeDurationTicks);
            if (explicitAfterimage || shouldSpawnKeyframe)
            {
                // Ticks are converted to seconds at 60 per second, with a minimum of one tick; for
                // example 30 ticks gives 0.5 s.
                var durationSec = Math.Max(1, keyframeDurationTicks) / 60d;
                EnsurePan10AfterimageController().BeginDashTrail(unitId, durationSec, BattleAfterimageStyle.Charge);
                _pan10RecentDashUnits.Add(unitId);
                SyncPan10PersistenceFlag();
            }

            // The last known position is updated on every path, because the next teleport uses it
            // as its start point.
            _pan10LastKnownPositions[unitId] = entity.Position;
            return;
        }

        var toKind = op.Fields.TryGetValue("to", out var toElement) &&
                     toElement.ValueKind == JsonValueKind.Object &&
                     toElement.TryGetProperty("kind", out var kindElement) &&
                     kindElement.ValueKind == JsonValueKind.String
            ? kindElement.GetString()
            : null;
        var durationTicks = op.Fields.TryGetValue("ticks", out var ticksElement) && ticksElement.ValueKind == JsonValueKind.Number
            ? Math.Max(0, ticksElement.GetInt32())
            : 0;
        var isBackToHome = string.Equals(toKind, "home", StringComparison.OrdinalIgnoreCase);

        // A zero-tick move is a teleport. Its start point is the last known position, then the
        // home position, then the current position, in that order.
        if (durationTicks == 0)
        {
            _pan10ActiveLinearDashUnits.Remove(unitId);
            var beforePosition = _pan10LastKnownPositions.TryGetValue(unitId, out var lastKnownPosition)
                ? lastKnownPosition
                : _homes.TryGetValue(unitId, out var homePos) ? homePos : entity.Position;
            if (explicitAfterimage || BattleAfterimageState.ShouldSpawnForLinearMove(
                    beforePosition.X, beforePosition.Y,
                    entity.Position.X, entity.Position.Y,
                    0,
                    isBackToHome))
            {
                EnsurePan10AfterimageController().TrySpawnForUnit(
                    unitId,
                    BattleAfterimageStyle.Teleport,
                    overrideWorldPos: beforePosition);
                _pan10RecentDashUnits.Add(unitId);
                SyncPan10PersistenceFlag();
            }
            _pan10LastKnownPositions[unitId] = entity.Position;
            return;
        }

        if (_movements.TryGetValue(unitId, out var movement) &&
            (explicitAfterimage || BattleAfterimageState.ShouldSpawnForLinearMove(
                movement.From.X, movement.From.Y, movement.To.X, movement.To.Y,
                durationTicks,
                isBackToHome)))
        {
            // A linear move right after a dash or teleport uses the Charge style; otherwise it
            // uses Normal.
            var style = _pan10RecentDashUnits.Contains(unitId)
                ? BattleAfterimageStyle.Charge
                : BattleAfterimageStyle.Normal;
            _pan10ActiveLinearDashUnits[unitId] = style;
            _pan10RecentDashUnits.Add(unitId);
            EnsurePan10AfterimageController().TrySpawnForUnit(
                unitId,
                style,
                overrideWorldPos: movement.From);
            SyncPan10PersistenceFlag();
        }
        else
        {
            _pan10ActiveLinearDashUnits.Remove(unitId);
            // Returning home without an afterimage ends the dash chain, so the next move goes back
            // to Normal style.
            if (isBackToHome)
            {
                _pan10RecentDashUnits.Remove(unitId);
            }
        }

        _pan10LastKnownPositions[unitId] = entity.Position;
    }
}
