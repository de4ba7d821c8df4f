/*
 * Turns battle timeline ops into on-screen and audio feedback: HP, rage and wound changes, hit
 * flashes, floating text, boss HP bars, battle voice and music, camera cues, and afterimages on
 * unit moves. Each handler first records the change in a state object (`_hpFeedbackState`, the
 * voice queue or `_musicState`) and then pushes the result onto the live entity, for example its
 * blood bar, its flash materials or graphic tip cues. `TickHpAndFeedback` and `TickAudio` advance
 * flashes, boss bars and voices each frame, and `TickHpAndFeedback` returns early when no
 * persistence flag, flash cache or mounted boss bar is left. The clear methods restore sprite
 * materials before the flash caches are emptied. Move ops keep per-unit positions and recent-dash
 * marks, so the afterimage style of one move depends on the moves before it.
 */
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
    /// Maps a unit id to its entity. It may be null, so every direct use in this part is
    /// null-guarded.
    /// </summary>
    private Func<int, BattleUnitEntity> _resolve;
    /// <summary>
    /// Read by `TickHpAndFeedback` to decide whether a frame has any work, and reset in
    /// `ClearAllHpFeedbackStates`. Handlers call `SyncHpFeedbackPersistenceFlag` after changing
    /// state so this flag stays current.
    /// </summary>
    private bool _hpFeedbackHasPersistent;
    /// <summary>
    /// Set from the voice queue's `HasActiveOrPending` by `TickAudio` and `ClearAudioUnitState`. It
    /// is false whenever no queue exists.
    /// </summary>
    private bool _audioHasPersistent;
    private BattleBossHpBarMount _bossHpBarMount;
    private BattleVoiceQueueManager _voiceQueue;
    /// <summary>
    /// Tick of the camera cue op that became active during playback. It is null when playback is
    /// stopped or the cue sample is inactive.
    /// </summary>
    private int? _cameraCueStartedOpTick;

    /// <summary>
    /// The sprite in each entry is used to decide whether a base-material change can be carried
    /// into the flash restore cache.
    /// </summary>
    private readonly Dictionary<int, Drawing> _animations = new();
    /// <summary>
    /// Gives the From and To points that decide whether a timed linear move gets an afterimage.
    /// </summary>
    private readonly Dictionary<int, Movement> _movements = new();
    /// <summary>
    /// Home positions are the second fallback for the start point of an instant move.
    /// </summary>
    private readonly Dictionary<int, Vector2> _homes = new();

    private readonly HpFeedbackState _hpFeedbackState = new();
    /// <summary>
    /// Per-unit flash shader materials. Any key here makes the unit part of the tick's flash sync
    /// set, even after its flash state ends.
    /// </summary>
    private readonly Dictionary<int, ShaderMaterial> _actorFlashMaterials = new();
    /// <summary>
    /// Sprite and base material to put back after a flash. The entry is replaced when the base
    /// material changes mid-flash, so the restore uses the newest base.
    /// </summary>
    private readonly Dictionary<int, (Sprite2D Sprite, Material Material)> _flashSavedActorMaterials = new();
    /// <summary>
    /// Its keys, like those of `_actorFlashMaterials`, keep a unit in the per-tick flash sync and
    /// in the set restored by `ClearAllHpFeedbackStates`.
    /// </summary>
    private readonly Dictionary<int, float> _savedModelBaseMaskAlpha = new();
    private readonly BattleMusicControlState _musicState = new();
    /// <summary>
    /// Style of a linear dash currently in flight. It is removed on instant moves and on timed
    /// moves that spawn no afterimage.
    /// </summary>
    private readonly Dictionary<int, BattleAfterimageStyle> _activeLinearDashUnits = new();
    /// <summary>
    /// Entity position after each move op. It is the preferred start point for the next instant
    /// move.
    /// </summary>
    private readonly Dictionary<int, Vector2> _lastKnownPositions = new();
    /// <summary>
    /// Units that dashed recently. A later qualifying linear move uses the Charge style instead of
    /// Normal, and only a non-afterimage move back home removes the mark.
    /// </summary>
    private readonly HashSet<int> _recentDashUnits = new();

    private void OnRageChanged(int unitId, int oldRage, int newRage, TimelineOp op)
    {
        var liveEntity = ResolveHpFeedbackLiveEntity(unitId);
        // The bar maximum falls back to 150 when the entity is missing or its `最大愤怒` is 0 or less.
        // With `最大愤怒` 0 and new rage 75, the bar would show 75/150 = 0.5 if `RecordSpChange`
        // divides by this value.
        var maxRageForBar = liveEntity != null && liveEntity.最大愤怒 > 0 ? liveEntity.最大愤怒 : 150;
        var suppressFloat = IsFloatSuppressed(op);
        var (rageState, rageCue) = _hpFeedbackState.RecordSpChange(unitId, oldRage, newRage, maxRageForBar, op.T, suppressFloat);

        // The blood bar can be freed before the entity is, so its validity is checked on its own.
        if (liveEntity?.BloodBar != null && GodotObject.IsInstanceValid(liveEntity.BloodBar))
        {
            liveEntity.BloodBar.RageRatio = rageState.SpRatio;
            // `RageRatio` is always updated. `SpRatio` mirrors it only when the op's resource_id
            // is "sp", compared case-insensitively.
            if (string.Equals(TryReadOptionalString(op, "resource_id"), "sp", StringComparison.OrdinalIgnoreCase))
            {
                liveEntity.BloodBar.SpRatio = rageState.SpRatio;
            }
        }

        // A tip is spawned only when the state asks for a new one and there is a live entity to
        // attach it to.
        if (rageCue.HasValue && rageCue.Value.ShouldSpawnNewTip && liveEntity != null)
        {
            SpawnGraphicCue(liveEntity, rageCue.Value, op);
        }
    }

    private void OnHpCapChanged(int unitId, int oldHpCap, int newHpCap, TimelineOp op)
    {
        var liveEntity = ResolveHpFeedbackLiveEntity(unitId);
        // A missing true_max_hp is passed as 0. The state's first return value is discarded; only
        // the wound cue is used.
        var trueMaxHp = TryReadHpFeedbackInt(op, "true_max_hp") ?? 0;
        var suppressFloat = IsFloatSuppressed(op);
        var woundCue = _hpFeedbackState.RecordHpCapChange(unitId, oldHpCap, newHpCap, trueMaxHp, op.T, suppressFloat).Item2;

        if (liveEntity != null)
        {
            // The bar is synced whenever the entity is live, even when no cue spawns, so the wound
            // cap stays visible.
            SyncWoundBloodBar(unitId, liveEntity);
            if (woundCue.HasValue && woundCue.Value.ShouldSpawnNewTip)
            {
                SpawnGraphicCue(liveEntity, woundCue.Value, op);
            }
        }
    }

    private void OnHitOp(TimelineOp op)
    {
        var unitId = TryReadHpFeedbackInt(op, "unit") ?? 0;
        // An op with no unit, or with unit 0, has no target and is ignored.
        if (unitId == 0)
        {
            return;
        }

        // The flash is skipped only for an explicit JSON false. A missing flash field, or any
        // other value, still flashes.
        var skipFlash = op.Fields.TryGetValue("flash", out var flashElement) &&
                        flashElement.ValueKind == JsonValueKind.False;
        var liveEntity = ResolveHpFeedbackLiveEntity(unitId);
        if (!skipFlash)
        {
            var style = TryReadOptionalString(op, "style");
            var hitMaskAlpha = TryReadHpFeedbackFloat(op, "mask_alpha");
            var hitFlashDurationOverride = ResolveHitFlashDurationOverride(op);
            _hpFeedbackState.TriggerHitFlash(unitId, style, hitMaskAlpha, hitFlashDurationOverride, op.T);
            if (liveEntity != null)
            {
                SyncHitFlashForUnit(unitId, liveEntity);
            }
            // The flag is refreshed here so that the next `TickHpAndFeedback` does not return
            // early while this new flash is fading.
            SyncHpFeedbackPersistenceFlag();
        }

        // The hit word cue is evaluated whether or not the flash was skipped.
        var hitCue = _hpFeedbackState.EvaluateHitWordCue(op);
        if (hitCue.HasValue && hitCue.Value.ShouldSpawnNewTip && liveEntity != null)
        {
            SpawnGraphicCue(liveEntity, hitCue.Value, op);
        }
    }

    private void OnFloatingTextOp(TimelineOp op)
    {
        var cues = _hpFeedbackState.ProcessFloatingTextOp(op);
        if (cues.Count == 0)
        {
            return;
        }

        // Every cue from one op is applied to the entity of the first cue's unit.
        var unitId = cues[0].UnitId;
        var liveEntity = ResolveHpFeedbackLiveEntity(unitId);
        if (liveEntity == null)
        {
            return;
        }

        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            if (cue.ShouldSpawnNewTip)
            {
                SpawnGraphicCue(liveEntity, cue, op);
            }
            else if (cue.ShouldUpgradeToneOnly)
            {
                TryUpgradeLatestGraphicTipTone(liveEntity, cue.Text, MapCueTone(cue.Tone));
            }
        }
    }

    private void OnHpFeedbackUnitDowned(int unit)
    {
        _hpFeedbackState.MarkUnitDowned(unit);
        // The boss bar is hidden but keeps its state, so a revive can mount it again.
        _bossHpBarMount?.HideUnitBarKeepState(unit);
        var entity = _resolve?.Invoke(unit);
        // Materials are restored only on an entity that is still live. Otherwise the caches are
        // dropped so they do not keep references to a freed sprite.
        if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
        {
            RestoreHitFlashForUnit(unit, entity);
        }
        else
        {
            PurgeFlashCaches(unit);
        }
        SyncHpFeedbackPersistenceFlag();
    }

    private void OnHpFeedbackUnitRevived(int unit)
    {
        var entity = _resolve?.Invoke(unit);
        var hasLiveEntity = entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion();
        // -1 stands for an unknown HP when no live entity exists.
        var currentHp = hasLiveEntity ? entity!.气血 : -1;
        // The larger of the stored wound cap's true max and the entity's `最大气血` (clamped at 0) is
        // used. With a cap of 800 and `最大气血` 1000, the value passed is 1000.
        var spawnTrueMaxHp = Math.Max(
            _hpFeedbackState.GetWoundCap(unit)?.TrueMaxHp ?? 0,
            hasLiveEntity ? Math.Max(0, entity!.最大气血) : 0);
        var bossState = _hpFeedbackState.MarkUnitRevived(unit, currentHp, spawnTrueMaxHp, CurrentTick);
        // The boss bar is mounted again only when the revive state asks for it.
        if (bossState != null && bossState.ShouldMountBossBar)
        {
            EnsureBossHpBarMount().SyncUnitFromState(unit);
        }

        if (hasLiveEntity)
        {
            SyncWoundBloodBar(unit, entity!);
        }
        SyncHpFeedbackPersistenceFlag();
    }

    private void OnActorBaseMaterialChanged(int unit, Material newBaseMaterial)
    {
        // The new base replaces the saved one only while the unit is mid-flash, meaning one of the
        // flash caches holds it; the restore then puts back the current base. If the sprite is
        // gone, its saved entry is dropped.
        if (_animations.TryGetValue(unit, out var drawingForBase) &&
            GodotObject.IsInstanceValid(drawingForBase.Sprite) &&
            !drawingForBase.Sprite.IsQueuedForDeletion())
        {
            if (_flashSavedActorMaterials.ContainsKey(unit) || _actorFlashMaterials.ContainsKey(unit))
            {
                _flashSavedActorMaterials[unit] = (drawingForBase.Sprite, newBaseMaterial);
            }
        }
        else
        {
            _flashSavedActorMaterials.Remove(unit);
        }

        // An alpha above 0.001 means the flash is still visible, so it is reapplied over the new
        // base. Otherwise both caches are dropped and the new base stays as set.
        if (_hpFeedbackState.GetHitFlashAlpha(unit) > 0.001f)
        {
            var liveEntity = ResolveHpFeedbackLiveEntity(unit);
            if (liveEntity != null)
            {
                SyncHitFlashForUnit(unit, liveEntity);
            }
        }
        else
        {
            _actorFlashMaterials.Remove(unit);
            _flashSavedActorMaterials.Remove(unit);
        }
    }

    private void TickHpAndFeedback(int tick, double deltaSeconds)
    {
        // The frame is skipped when there is no persistent feedback, no flash cache and no mounted
        // boss bar.
        if (!_hpFeedbackHasPersistent && _actorFlashMaterials.Count == 0 &&
            _savedModelBaseMaskAlpha.Count == 0 &&
            (_bossHpBarMount == null || !_bossHpBarMount.HasMountedBars))
        {
            return;
        }

        // Speed is kept at 0.01 or more and negative deltas count as 0. A delta of 0.016 s at
        // speed 2 gives a scaled dt of 0.032 s.
        var speed = Math.Max(0.01d, SpeedMultiplier);
        var scaledDt = Math.Max(0d, deltaSeconds) * speed;
        // The elapsed time given to each flash is its intra-frame time since its start tick,
        // scaled by speed and capped at the frame's scaled dt.
        var touchedFlashUnits = new HashSet<int>(_hpFeedbackState.TickHitFlashes(scaledDt,
            (_, startTick) => Math.Min(scaledDt, ComputeWave8BIntraFrameElapsedSec(startTick) * speed)));
        // Units the state still tracks, and units with cached materials or saved mask alpha, are
        // synced too, so a finished flash still gets its materials restored.
        foreach (var unitId in _hpFeedbackState.TrackedFlashUnits)
        {
            touchedFlashUnits.Add(unitId);
        }

        foreach (var unitId in _actorFlashMaterials.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        foreach (var unitId in _savedModelBaseMaskAlpha.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }

        foreach (var unitId in touchedFlashUnits)
        {
            var liveEntity = ResolveHpFeedbackLiveEntity(unitId);
            if (liveEntity == null)
            {
                // A unit with no live entity has its caches purged instead of synced.
                PurgeFlashCaches(unitId);
                continue;
            }

            SyncHitFlashForUnit(unitId, liveEntity);
        }

        _bossHpBarMount?.Tick();
        SyncHpFeedbackPersistenceFlag();
    }

    private void ClearHpFeedbackUnitState(int unit)
    {
        // State is cleared first, so the restore below works from cleared state and the
        // persistence flag sync sees the result.
        _hpFeedbackState.ClearUnit(unit);
        _bossHpBarMount?.ClearUnit(unit);
        var entity = _resolve?.Invoke(unit);
        if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
        {
            RestoreHitFlashForUnit(unit, entity);
        }
        else
        {
            PurgeFlashCaches(unit);
        }
        SyncHpFeedbackPersistenceFlag();
    }

    private void ClearAllHpFeedbackStates()
    {
        // The union covers every unit that may hold a flash material or a saved alpha, so each one
        // can be restored before the caches are emptied.
        var touchedFlashUnits = new HashSet<int>(_hpFeedbackState.TrackedFlashUnits);
        foreach (var unitId in _actorFlashMaterials.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        foreach (var unitId in _savedModelBaseMaskAlpha.Keys)
        {
            touchedFlashUnits.Add(unitId);
        }
        // Restoring must run before the caches are cleared below, because the cleared caches hold
        // the saved materials.
        foreach (var unitId in touchedFlashUnits)
        {
            var entity = _resolve?.Invoke(unitId);
            if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
            {
                RestoreHitFlashForUnit(unitId, entity);
            }
        }
        _bossHpBarMount?.ClearAll();
        _hpFeedbackState.ClearAll();
        _actorFlashMaterials.Clear();
        _flashSavedActorMaterials.Clear();
        _savedModelBaseMaskAlpha.Clear();
        _hpFeedbackHasPersistent = false;
    }

    private void PrecheckAudioOp(TimelineOp op)
    {
        if (op.Op == "battle_voice")
        {
            var payload = op.ReadPayload<BattleVoiceOpPayload>();
            var voiceId = (payload.VoiceId ?? string.Empty).Trim();
            // Preloading is skipped for clear ops, empty voice ids and ids with the
            // summon_trigger: prefix. A failed preload is logged as a warning and does not stop
            // the op.
            if (!payload.Clear && !string.IsNullOrEmpty(voiceId) &&
                !voiceId.StartsWith("summon_trigger:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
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
            // A prefetch is requested only when the op has no positive music id, its event key
            // does not parse to an id, and the sound is not already cached.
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
        // The transition is computed even when no `MusicManager` exists, so `_musicState` stays in
        // step either way.
        var transition = _musicState.ApplyOp(payload, hasMusicManager: hasAutoload);
        // The generation is captured, so each async callback commits against the request that
        // issued it.
        var reqGen = transition.Generation;

        if (mm != null)
        {
            switch (transition.Route)
            {
                case BattleMusicDispatchRoute.Stop:
                    mm.StopBattleBgm(transition.FadeMs);
                    break;
                case BattleMusicDispatchRoute.RestoreDefault:
                    mm.RestoreDefaultBattleBgm(payload.IsAdvanced, transition.FadeMs, (ok, committedId) =>
                        _musicState.CommitAsyncResult(reqGen, ok, committedId, null));
                    break;
                case BattleMusicDispatchRoute.ByMusicId:
                    mm.ChangeBattleBgmById(transition.TargetMusicId, transition.Loop, transition.FadeMs,
                        (ok, committedId) => _musicState.CommitAsyncResult(reqGen, ok, committedId, null));
                    break;
                // The event route commits id 0 with the committed event name, while the id routes
                // commit no event name.
                case BattleMusicDispatchRoute.ByEvent:
                    mm.ChangeBattleBgmByEvent(transition.TargetMusicEvent, transition.Loop, transition.FadeMs,
                        (ok, committedEvent) => _musicState.CommitAsyncResult(reqGen, ok, 0, committedEvent));
                    break;
            }
        }

        GameLog.I(
            $"[Timeline.BATTLE_MUSIC] t={op.T} action={transition.Action} route={transition.Route} gen={reqGen} music_id={transition.TargetMusicId} event='{transition.TargetMusicEvent}' adv={transition.ExplicitIsAdvanced?.ToString() ?? "null"} fade_ms={transition.FadeMs} loop={transition.Loop} mm_gen={mm?.BattleBgmGeneration ?? 0}");
    }

    private void ApplyBattleVoiceOp(TimelineOp op)
    {
        var payload = op.ReadPayload<BattleVoiceOpPayload>();
        var voiceQueue = EnsureVoiceQueue();
        BattleVoiceEnqueueResult result;
        // An entrance_stage voice is only staged, not played, and returns without a persistence
        // sync. Its summon flag comes from the op's is_summon, then from the entity's `IsPet`, and
        // is false otherwise.
        if (string.Equals(payload.Scene, "entrance_stage", StringComparison.OrdinalIgnoreCase))
        {
            var isSummon = TryReadAudioOptionalBool(op, "is_summon") ?? _resolve?.Invoke(payload.Unit)?.IsPet ?? false;
            voiceQueue.StageEntranceVoice(payload, isSummon);
            GameLog.D($"[Timeline.BATTLE_VOICE_STAGE] t={op.T} unit={payload.Unit} summon={isSummon} voice='{payload.VoiceId}' staged={voiceQueue.State.StagedEntranceCount}");
            return;
        }
        // entrance_flush plays the staged entrance voices, with a preferred summon flag that may
        // be null.
        if (string.Equals(payload.Scene, "entrance_flush", StringComparison.OrdinalIgnoreCase))
        {
            var preferSummon = TryReadAudioOptionalBool(op, "prefer_summon");
            var flushed = voiceQueue.FlushEntranceVoices(preferSummon);
            SyncAudioPersistenceFlag();
            GameLog.I($"[Timeline.BATTLE_VOICE_FLUSH] t={op.T} started='{flushed.StartedVoice?.VoiceId ?? ""}' queued='{flushed.QueuedVoice?.VoiceId ?? ""}'");
            return;
        }
        result = voiceQueue.Enqueue(payload);
        SyncAudioPersistenceFlag();
        GameLog.I($"[Timeline.BATTLE_VOICE] t={op.T} unit={payload.Unit} tier='{payload.PriorityTier}' prio={BattleVoiceQueueState.ResolvePriority(payload)} scene='{payload.Scene}' clear={result.Cleared} started='{result.StartedVoice?.VoiceId ?? ""}' queued='{result.QueuedVoice?.VoiceId ?? ""}' stopped='{result.StoppedVoice?.VoiceId ?? ""}' pending={voiceQueue.PendingCount}");
    }

    private void OnUnitSpawned(int unitId, TimelineOp op)
    {
        // voice_id is used first and summon_voice second. With neither of them and no
        // play_appear_voice set to true, nothing is queued.
        var voiceId = TryReadAudioOptionalString(op, "voice_id");
        if (string.IsNullOrEmpty(voiceId))
        {
            voiceId = TryReadAudioOptionalString(op, "summon_voice");
        }
        var playAppear = TryReadAudioOptionalBool(op, "play_appear_voice") == true;
        if (string.IsNullOrEmpty(voiceId) && !playAppear)
        {
            return;
        }

        var priorityTier = TryReadAudioOptionalString(op, "voice_priority_tier");
        var durationMs = TryReadAudioOptionalInt(op, "voice_duration_ms");
        var result = EnsureVoiceQueue().TryEnqueueSummonSpawnVoice(
            unitId,
            string.IsNullOrEmpty(voiceId) ? null : voiceId,
            string.IsNullOrEmpty(priorityTier) ? "role" : priorityTier,
            durationMs,
            1f);
        // The persistence flag and log are updated only when the queue accepts the voice.
        if (result.Accepted)
        {
            SyncAudioPersistenceFlag();
            GameLog.I($"[Timeline.PAN08_SUMMON_VOICE] t={op.T} unit={unitId} started='{result.StartedVoice?.VoiceId ?? ""}' queued='{result.QueuedVoice?.VoiceId ?? ""}'");
        }
    }

    private void TickAudio(int tick, double deltaSeconds)
    {
        if (_voiceQueue == null)
        {
            _audioHasPersistent = false;
            return;
        }
        // The queue gets the raw delta, unlike HP feedback, which scales it by playback speed.
        _voiceQueue.Tick(deltaSeconds);
        _audioHasPersistent = _voiceQueue.HasActiveOrPending;
    }

    private void ClearAudioUnitState(int unit)
    {
        if (_voiceQueue != null)
        {
            _voiceQueue.ClearUnit(unit);
        }
        _audioHasPersistent = _voiceQueue != null && _voiceQueue.HasActiveOrPending;
    }

    private void ClearAllAudioStates()
    {
        if (_voiceQueue != null)
        {
            _voiceQueue.ClearAll();
        }
        // Battle BGM is stopped at once, with a fade of 0, only while a custom override is active
        // or pending. Then the music state leaves battle.
        if (_musicState.IsCustomOverride || _musicState.HasPendingCustomOverride)
        {
            MusicManager.Instance?.StopBattleBgm(0);
        }
        _musicState.ExitBattle();
        _audioHasPersistent = false;
    }

    private void ApplyCameraCueOp(TimelineOp op)
    {
        var payload = op.ReadPayload<CameraCueOpPayload>();
        var sample = EnsureCameraController().ApplyCameraCue(payload);
        // The start tick is recorded only during playback with an active cue sample, and is
        // cleared otherwise.
        _cameraCueStartedOpTick = IsPlaying && sample.IsActive ? op.T : null;
        SyncCameraAfterimagePersistenceFlag();
        GameLog.I($"[Timeline.PAN10_CAMERA_CUE] t={op.T} cue='{payload.CueType}' focus={payload.FocusUnit} " +
                  $"zoom={payload.Zoom:F2} off=({payload.OffsetX:F1},{payload.OffsetY:F1}) " +
                  $"shake={payload.ShakeAmplitude:F1} dur={payload.DurationTicks} phase={sample.Phase}");
    }

    private void OnUnitMoveOp(int unitId, TimelineOp op)
    {
        // A unit id of 0, no resolver, or an entity that is not live ends the op with no position
        // update.
        if (unitId == 0 || _resolve == null)
        {
            return;
        }

        var entity = _resolve(unitId);
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return;
        }

        // Only a JSON true forces an afterimage. Without it, the state's spawn rules decide.
        var explicitAfterimage = op.Fields.TryGetValue("afterimage", out var explicitElement) &&
                                 explicitElement.ValueKind == JsonValueKind.True;

        // Keyframe moves need at least two keys. Shorter or missing arrays fall through to the
        // linear path.
        if (op.Fields.TryGetValue("keys", out var keysElement) &&
            keysElement.ValueKind == JsonValueKind.Array &&
            keysElement.GetArrayLength() >= 2)
        {
            var keyCount = keysElement.GetArrayLength();
            var keys = new List<MoveKeyframe>(keyCount);
            for (var i = 0; i < keyCount; i++)
            {
                var element = keysElement[i];
                var point = Point(element);
                // A missing or non-number tick counts as 0, and negative ticks are clamped to 0.
                var tick = element.TryGetProperty("tick", out var tickElement) && tickElement.ValueKind == JsonValueKind.Number
                    ? Math.Max(0, tickElement.GetInt32())
                    : 0;
                keys.Add(new MoveKeyframe(tick, point.X, point.Y));
            }

            var shouldSpawnKeyframe = BattleAfterimageState.ShouldSpawnForKeyframeMove(keys, out var keyframeDurationTicks);
            if (explicitAfterimage || shouldSpawnKeyframe)
            {
                // Ticks convert at 60 per second with a minimum of one tick. A 30-tick path gives
                // 0.5 s, and 0 ticks gives 1/60 s.
                var durationSec = Math.Max(1, keyframeDurationTicks) / 60d;
                // A keyframe path always uses the Charge trail and marks the unit as a recent
                // dash.
                EnsureAfterimageController().BeginDashTrail(unitId, durationSec, BattleAfterimageStyle.Charge);
                _recentDashUnits.Add(unitId);
                SyncCameraAfterimagePersistenceFlag();
            }

            _lastKnownPositions[unitId] = entity.Position;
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

        // A move of zero ticks is instant, and its start point is taken from the last known
        // position, then the home position, then the current position.
        if (durationTicks == 0)
        {
            _activeLinearDashUnits.Remove(unitId);
            var beforePosition = _lastKnownPositions.TryGetValue(unitId, out var lastKnownPosition)
                ? lastKnownPosition
                : _homes.TryGetValue(unitId, out var homePos) ? homePos : entity.Position;
            // The Teleport afterimage is placed at the start point. With no last known or home
            // position, that start point is the current position.
            if (explicitAfterimage || BattleAfterimageState.ShouldSpawnForLinearMove(
                    beforePosition.X, beforePosition.Y,
                    entity.Position.X, entity.Position.Y,
                    0,
                    isBackToHome))
            {
                EnsureAfterimageController().TrySpawnForUnit(
                    unitId,
                    BattleAfterimageStyle.Teleport,
                    overrideWorldPos: beforePosition);
                _recentDashUnits.Add(unitId);
                SyncCameraAfterimagePersistenceFlag();
            }
            _lastKnownPositions[unitId] = entity.Position;
            return;
        }

        // A timed move needs a tracked `Movement` for its From and To points. Without one, no
        // afterimage spawns.
        if (_movements.TryGetValue(unitId, out var movement) &&
            (explicitAfterimage || BattleAfterimageState.ShouldSpawnForLinearMove(
                movement.From.X, movement.From.Y, movement.To.X, movement.To.Y,
                durationTicks,
                isBackToHome)))
        {
            // A unit that dashed recently chains into Charge. The unit is then marked again, so
            // following moves keep chaining.
            var style = _recentDashUnits.Contains(unitId)
                ? BattleAfterimageStyle.Charge
                : BattleAfterimageStyle.Normal;
            _activeLinearDashUnits[unitId] = style;
            _recentDashUnits.Add(unitId);
            EnsureAfterimageController().TrySpawnForUnit(
                unitId,
                style,
                overrideWorldPos: movement.From);
            SyncCameraAfterimagePersistenceFlag();
        }
        else
        {
            _activeLinearDashUnits.Remove(unitId);
            // Only a move back home with no afterimage ends the dash chain.
            if (isBackToHome)
            {
                _recentDashUnits.Remove(unitId);
            }
        }

        // The post-op position is recorded, and the next instant move uses it as its start point.
        _lastKnownPositions[unitId] = entity.Position;
    }
}
