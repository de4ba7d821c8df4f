/*
 * Drives per-unit hit-flash shading, wound-capped blood bars and graphic text cues, holds the
 * battle field's turn-timeout delta, the battle environment controller and the voice queue, and
 * binds the player to a battle session for snapshot reconciliation. Hit flashes are applied
 * lazily: SyncHitFlashForUnit saves the sprite's prior material and the model's base mask alpha in
 * per-unit dictionaries, and RestoreHitFlashForUnit reads them back once the flash alpha fades to
 * about zero. Each Sync*PersistenceFlag method recomputes one flag from live state and switches on
 * per-frame processing when that flag is set, so the node keeps ticking while a flash, boss bar,
 * environment visual or voice is active. Op fields are read from the op's JSON field map through
 * helpers that fall back to null, empty or zero on missing or mistyped values.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using Lordemex.Client.Battle.Timeline;
using Lordemex.Client.Battle.Visual;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.Timeline
{
public partial class TimelinePlayer : Node
{
    private BattleBossHpBarMount EnsureBossHpBarMount()
    {
        // Created once on first use; the resolver lambda reads _resolve at call time, so a later
        // _resolve is picked up, and a null _resolve yields null entities.
        return _bossHpBarMount ??= new BattleBossHpBarMount(id => _resolve?.Invoke(id), () => this, _hpFeedbackState);
    }

    private void SyncHpFeedbackPersistenceFlag()
    {
        // Any of four sources keeps the flag set: active feedback visuals, mounted boss bars,
        // units currently wearing a flash material, or models whose base mask alpha is saved for
        // restore.
        _hpFeedbackHasPersistent = _hpFeedbackState.HasAnyActiveVisual
            || (_bossHpBarMount != null && _bossHpBarMount.HasMountedBars)
            || _actorFlashMaterials.Count > 0
            || _savedModelBaseMaskAlpha.Count > 0;
        // Only turns processing on; this method never calls SetProcess(false).
        if (_hpFeedbackHasPersistent)
        {
            SetProcess(true);
        }
    }

    private void SyncHitFlashForUnit(int unitId, BattleUnitEntity entity)
    {
        float alpha = _hpFeedbackState.GetHitFlashAlpha(unitId);
        // Near-zero alpha counts as finished, so float residue after a fade restores the original
        // look instead of leaving a faint flash.
        if (alpha <= 0.001f)
        {
            RestoreHitFlashForUnit(unitId, entity);
            return;
        }
        if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            // The base alpha is captured only on the first flash frame and reused afterwards, so
            // the flash's own raised alpha is never mistaken for the base.
            if (!_savedModelBaseMaskAlpha.TryGetValue(unitId, out float savedAlpha))
            {
                savedAlpha = entity.Model.ActorMaskAlpha;
                _savedModelBaseMaskAlpha[unitId] = savedAlpha;
            }
            // Max keeps a model that is already more masked from being dimmed: saved 0.3 with
            // flash 0.8 gives 0.8, saved 0.9 with flash 0.5 keeps 0.9.
            float finalModelAlpha = Mathf.Max(savedAlpha, alpha);
            entity.Model.ActorMaskAlpha = finalModelAlpha;
            if (entity.Model.Material is ShaderMaterial modelMat)
            {
                modelMat.SetShaderParameter("mask_alpha", finalModelAlpha);
            }
        }
        // Without a live sprite only the model is flashed.
        if (!_animations.TryGetValue(unitId, out Drawing drawing) || !GodotObject.IsInstanceValid(drawing.Sprite) || drawing.Sprite.IsQueuedForDeletion())
        {
            return;
        }
        // When the sprite still wears its own actor shader, the flash is driven through that
        // material's mask_alpha and the flash bookkeeping is dropped, so restore will not try to
        // swap materials back.
        if (_actorMaterials.TryGetValue(unitId, out ShaderMaterial material)
            && GodotObject.IsInstanceValid(material)
            && ReferenceEquals(drawing.Sprite.Material, material))
        {
            material.SetShaderParameter("mask_alpha", alpha);
            _actorFlashMaterials.Remove(unitId);
            _flashSavedActorMaterials.Remove(unitId);
            return;
        }
        // Otherwise a separate flash material replaces the sprite's material; if no shader can be
        // loaded the sprite stays unflashed.
        Shader shader = LoadMaterialShader();
        if (shader == null)
        {
            return;
        }
        // One flash material per unit is reused across frames and recreated if it has been freed.
        if (!_actorFlashMaterials.TryGetValue(unitId, out ShaderMaterial flashMaterial) || !GodotObject.IsInstanceValid(flashMaterial))
        {
            flashMaterial = new ShaderMaterial { Shader = shader };
            _actorFlashMaterials[unitId] = flashMaterial;
        }
        // The pre-flash material is stored with the sprite it belonged to and refreshed when the
        // unit's sprite was replaced; if the sprite already wears the flash material, null is
        // stored instead of the flash material itself.
        if (!_flashSavedActorMaterials.TryGetValue(unitId, out var savedMaterial) || !ReferenceEquals(savedMaterial.Sprite, drawing.Sprite))
        {
            Material previous = ReferenceEquals(drawing.Sprite.Material, flashMaterial) ? null : drawing.Sprite.Material;
            _flashSavedActorMaterials[unitId] = (drawing.Sprite, previous);
        }
        // Units with Components are drawn from child sprites, which receive the same flash
        // material, and premultiplied alpha is switched on for them.
        bool structuredActor = drawing.Components != null;
        if (!ReferenceEquals(drawing.Sprite.Material, flashMaterial))
        {
            drawing.Sprite.Material = flashMaterial;
        }
        if (structuredActor)
        {
            foreach (Sprite2D child in drawing.Sprite.GetChildren(false).OfType<Sprite2D>())
            {
                // Children drawn behind the parent keep their own material.
                if (GodotObject.IsInstanceValid(child) && !child.IsQueuedForDeletion() && !child.ShowBehindParent && !ReferenceEquals(child.Material, flashMaterial))
                {
                    child.Material = flashMaterial;
                }
            }
        }
        // Every other effect parameter is set to a neutral value so the flash shows only the mask
        // alpha and the light-gold value.
        flashMaterial.SetShaderParameter("official_light_gold", ResolveEffectiveLightGold(unitId, entity));
        flashMaterial.SetShaderParameter("mask_alpha", alpha);
        flashMaterial.SetShaderParameter("stealth_alpha", 1.0f);
        flashMaterial.SetShaderParameter("tint_col", Colors.White);
        flashMaterial.SetShaderParameter("tint_strength", 0.0f);
        flashMaterial.SetShaderParameter("premultiplied_alpha", structuredActor);
        flashMaterial.SetShaderParameter("material_mode", 0);
        flashMaterial.SetShaderParameter("material_intensity", 0.0f);
    }

    /// <summary>
    /// Undoes SyncHitFlashForUnit: the model's mask alpha returns to its saved base, the actor
    /// shader's mask_alpha drops to zero, and the sprite's material is swapped back only if it
    /// still wears the flash material.
    /// </summary>
    private void RestoreHitFlashForUnit(int unitId, BattleUnitEntity entity)
    {
        if (_savedModelBaseMaskAlpha.Remove(unitId, out float savedAlpha)
            && entity.Model != null
            && GodotObject.IsInstanceValid(entity.Model)
            && !entity.Model.IsQueuedForDeletion())
        {
            entity.Model.ActorMaskAlpha = savedAlpha;
            if (entity.Model.Material is ShaderMaterial modelMat)
            {
                modelMat.SetShaderParameter("mask_alpha", savedAlpha);
            }
        }
        if (_actorMaterials.TryGetValue(unitId, out ShaderMaterial material) && GodotObject.IsInstanceValid(material))
        {
            material.SetShaderParameter("mask_alpha", 0.0f);
        }
        // No flash material means the sprite was never swapped, so only a stale saved-material
        // entry is removed.
        if (!_actorFlashMaterials.Remove(unitId, out ShaderMaterial flashMaterial))
        {
            _flashSavedActorMaterials.Remove(unitId);
            return;
        }
        _flashSavedActorMaterials.Remove(unitId, out var saved);
        if (_animations.TryGetValue(unitId, out Drawing drawing) && GodotObject.IsInstanceValid(drawing.Sprite) && !drawing.Sprite.IsQueuedForDeletion())
        {
            if (ReferenceEquals(drawing.Sprite.Material, flashMaterial))
            {
                // Restore order: palette material first, then the premultiplied assembly material
                // for structured actors, then the saved material only if it was saved for this
                // same sprite, otherwise no material.
                if (_palettes.TryGetValue(unitId, out PaletteDrawing paletteDrawing))
                {
                    drawing.Sprite.Material = paletteDrawing.Material;
                }
                else if (drawing.Components != null)
                {
                    drawing.Sprite.Material = OfficialAssemblyMaterial.Premultiplied();
                }
                else
                {
                    drawing.Sprite.Material = ReferenceEquals(saved.Sprite, drawing.Sprite) ? saved.Material : null;
                }
            }
            // Children still wearing the flash material get the premultiplied assembly material
            // back, even when the parent had already been given a different material.
            if (drawing.Components != null)
            {
                foreach (Sprite2D child in drawing.Sprite.GetChildren(false).OfType<Sprite2D>())
                {
                    if (GodotObject.IsInstanceValid(child) && !child.IsQueuedForDeletion() && !child.ShowBehindParent && ReferenceEquals(child.Material, flashMaterial))
                    {
                        child.Material = OfficialAssemblyMaterial.Premultiplied();
                    }
                }
            }
        }
        else if (saved.Sprite != null
            && GodotObject.IsInstanceValid(saved.Sprite)
            && !saved.Sprite.IsQueuedForDeletion()
            && ReferenceEquals(saved.Sprite.Material, flashMaterial))
        {
            // The unit's current drawing is gone, but the sprite that was flashed is still alive
            // and wearing the flash material, so it gets its saved material back directly.
            saved.Sprite.Material = saved.Material;
        }
    }

    private void PurgeFlashCaches(int unitId)
    {
        // Forgets all three per-unit flash records without touching any node; whatever materials
        // are set stay in place.
        _actorFlashMaterials.Remove(unitId);
        _flashSavedActorMaterials.Remove(unitId);
        _savedModelBaseMaskAlpha.Remove(unitId);
    }

    /// <summary>按快照写伤天花板 + 钳当前真气血。</summary>
    private void SyncWoundBloodBar(int unitId, BattleUnitEntity entity)
    {
        if (entity.BloodBar == null || !GodotObject.IsInstanceValid(entity.BloodBar))
        {
            return;
        }
        WoundCapState cap = _hpFeedbackState.GetWoundCap(unitId);
        if (cap == null)
        {
            return;
        }
        entity.BloodBar.HpCapRatio = cap.HpCapRatio;
        // A zero or negative true max skips the ratio update to avoid dividing by zero; only the
        // cap is written.
        if (cap.TrueMaxHp > 0)
        {
            // The live ratio is clamped to the cap: 气血 600 of TrueMaxHp 1000 with cap 0.5 shows
            // 0.5, not 0.6.
            entity.BloodBar.HpRatio = Mathf.Clamp((float) entity.气血 / cap.TrueMaxHp, 0.0f, cap.HpCapRatio);
        }
    }

    /// <summary>图形字提示上屏（经 DamageFloatDisplay）。</summary>
    private void SpawnGraphicCue(BattleUnitEntity entity, CueRecord cue, TimelineOp op)
    {
        if (string.IsNullOrWhiteSpace(cue.Text))
        {
            return;
        }
        // life_ticks falls back to 60 when it is missing, not an int, zero or negative.
        int lifeTicks = TryReadHpFeedbackInt(op, "life_ticks").GetValueOrDefault(60);
        if (lifeTicks <= 0)
        {
            lifeTicks = 60;
        }
        // With a running timeline (completion set and start recorded) the tip's times come from
        // the op tick so it stays in step with playback; otherwise the real clock is used and the
        // expiry passed is zero.
        bool liveTimelineClock = _completion != null && _started != 0;
        ulong nowUsec = liveTimelineClock ? TickToTimeUsec(op.T) : Time.GetTicksUsec();
        ulong expireUsec = liveTimelineClock ? TickToTimeUsec(op.T + lifeTicks) : 0;
        BattleGraphicTipTone tone = MapCueTone(cue.Tone);
        try
        {
            DamageFloatDisplay.SpawnGraphicFontTip(
                entity,
                cue.Text,
                tone,
                lifeTicks,
                expireUsec,
                nowUsec,
                SpeedMultiplier);
            ClientDiag.V($"[Timeline.PAN06_CUE] unit=#{cue.UnitId}({entity.UnitName}) cat={cue.Category} tone={tone} text='{cue.Text}'");
        }
        catch (Exception ex)
        {
            // A failing tip is only logged, so the op that spawned it carries on.
            GameLog.E("[Timeline.PAN06_CUE·ERR] " + ex.Message);
        }
    }

    /// <summary>
    /// Re-tones only the newest child of the unit's float layer, and only if it is a live graphic
    /// tip that is still Neutral and whose text matches exactly; older or already-toned tips are
    /// left unchanged.
    /// </summary>
    private static void TryUpgradeLatestGraphicTipTone(BattleUnitEntity entity, string expectedText, BattleGraphicTipTone targetTone)
    {
        CanvasLayer layer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (layer == null)
        {
            return;
        }
        int childCount = layer.GetChildCount(false);
        if (childCount <= 0)
        {
            return;
        }
        if (layer.GetChild(childCount - 1, false) is OfficialBattleGraphicFontTip tip
            && GodotObject.IsInstanceValid(tip)
            && !tip.IsQueuedForDeletion()
            && tip.Tone == BattleGraphicTipTone.Neutral
            && string.Equals(tip.TipText, expectedText, StringComparison.Ordinal))
        {
            tip.Configure(tip.TipText, targetTone);
        }
    }

    private BattleUnitEntity ResolveHpFeedbackLiveEntity(int unitId)
    {
        BattleUnitEntity entity = _resolve?.Invoke(unitId);
        // Missing, freed, deleting and out-of-tree units all come back as null, so callers treat
        // them alike as absent.
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion() || !entity.IsInsideTree())
        {
            return null;
        }
        return entity;
    }

    private static BattleGraphicTipTone MapCueTone(CueTone tone)
    {
        // Tones without a mapping fall back to Neutral.
        return tone switch
        {
            CueTone.MpCost => BattleGraphicTipTone.MpBlue,
            CueTone.MaxHpWound => BattleGraphicTipTone.MaxHpWound,
            CueTone.Alert => BattleGraphicTipTone.Alert,
            _ => BattleGraphicTipTone.Neutral
        };
    }

    private static bool IsFloatSuppressed(TimelineOp op)
    {
        // Any of suppress_float, silent or initialize set to JSON true, or show_float set to JSON
        // false, suppresses the float; strings, numbers and other kinds are ignored.
        if (op.Fields.TryGetValue("suppress_float", out JsonElement suppress) && suppress.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (op.Fields.TryGetValue("silent", out JsonElement silent) && silent.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (op.Fields.TryGetValue("initialize", out JsonElement initialize) && initialize.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (op.Fields.TryGetValue("show_float", out JsonElement showFloat) && showFloat.ValueKind == JsonValueKind.False)
        {
            return true;
        }
        return false;
    }

    private static double? ResolveHitFlashDurationOverride(TimelineOp op)
    {
        // flash_ms takes precedence over flash_ticks: flash_ms 250 gives 0.25 s, flash_ticks 30
        // gives 0.5 s at 60 ticks per second; missing or non-positive values give null, meaning no
        // override.
        if (TryReadHpFeedbackFloat(op, "flash_ms") is { } ms && ms > 0f)
        {
            return ms / 1000.0;
        }
        if (TryReadHpFeedbackInt(op, "flash_ticks") is { } ticks && ticks > 0)
        {
            return ticks / 60.0;
        }
        return null;
    }

    private static int? TryReadHpFeedbackInt(TimelineOp op, string key)
    {
        // Null for a missing key, a non-number, or a number that does not fit an Int32, such as
        // 1.5.
        if (!op.Fields.TryGetValue(key, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
        {
            return null;
        }
        return value;
    }

    private static float? TryReadHpFeedbackFloat(TimelineOp op, string key)
    {
        // Null for a missing key, a non-number, or a number that cannot be read as a float.
        if (!op.Fields.TryGetValue(key, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out float value))
        {
            return null;
        }
        return value;
    }

    public bool HasEnvPersistent => _envHasPersistent;

    public int ActiveFieldTurnTimeoutDeltaSec => _fieldTurnTimeoutDeltaSec;

    public int ActiveFieldSkillId => _activeFieldSkillId;

    public int ActiveFieldBopen => _activeFieldBopen;

    /// <summary>进程级当前战场回合超时增量（秒）。</summary>
    public static int CurrentFieldTurnTimeoutDeltaSec { get; private set; }
    /// <summary>
    /// 战场回合倒计时同步扩展点：实例级事件与全局静态事件。
    /// bopen<=0 即清零；值未变化时不重复广播。
    /// </summary>
    public event Action<int, int, int> FieldTurnTimeoutDeltaChanged;
    public static event Action<int, int, int> GlobalFieldTurnTimeoutDeltaChanged;

    internal void UpdateFieldTurnTimeoutDelta(int fieldSkillId, int turnTimeoutDeltaSec, int bopen)
    {
        // bopen at or below zero zeroes skill and timeout and stores bopen as zero: (12, 30, -1)
        // is stored as (0, 0, 0).
        int nextSkillId = bopen > 0 ? fieldSkillId : 0;
        int nextTimeout = bopen > 0 ? turnTimeoutDeltaSec : 0;
        int nextBopen = Math.Max(0, bopen);
        // The static value is compared too, so if another instance changed the process-wide delta,
        // this call rebroadcasts even when its own fields already match.
        bool changed = _fieldTurnTimeoutDeltaSec != nextTimeout
                       || _activeFieldSkillId != nextSkillId
                       || _activeFieldBopen != nextBopen
                       || CurrentFieldTurnTimeoutDeltaSec != nextTimeout;
        // State is written before the early return so the static stays aligned either way.
        _activeFieldSkillId = nextSkillId;
        _fieldTurnTimeoutDeltaSec = nextTimeout;
        _activeFieldBopen = nextBopen;
        CurrentFieldTurnTimeoutDeltaSec = nextTimeout;
        if (!changed)
        {
            return;
        }
        // Instance listeners are raised before global ones, both receiving (skillId,
        // timeoutDeltaSec, bopen).
        FieldTurnTimeoutDeltaChanged?.Invoke(nextSkillId, nextTimeout, nextBopen);
        GlobalFieldTurnTimeoutDeltaChanged?.Invoke(nextSkillId, nextTimeout, nextBopen);
        GameLog.I($"[Timeline.BATTLE_ENV_TIMEOUT] field={nextSkillId} bopen={nextBopen} timeout_delta_sec={nextTimeout}");
    }

    /// <summary>当前战场环境控制器（按需创建）。</summary>
    public BattleEnvController EnvController => EnsureEnvController();

    private BattleEnvController EnsureEnvController()
    {
        // 战斗环境层挂在战场舞台节点之下。
        return _envController ??= new BattleEnvController(ResolveBattleStageNode2D, null);
    }

    private void SyncEnvPersistenceFlag()
    {
        // True only when a controller exists and reports an active visual.
        _envHasPersistent = _envController?.HasActiveVisual == true;
        if (_envHasPersistent)
        {
            SetProcess(true);
        }
    }

    /// <summary>
    /// battle_env 指令入口：交由控制器应用；播放中出现过渡或烟花时记下该 op 的 tick，
    /// 供表现钟抵扣帧内偏移。
    /// </summary>
    public void ApplyBattleEnvOp(TimelineOp op)
    {
        if (op == null)
        {
            return;
        }
        var payload = op.ReadPayload<BattleEnvOpPayload>();
        EnvApplyResult result = EnsureEnvController().ApplyOp(payload);
        // The op tick is kept only while playing and only when this op started a transition or
        // spawned a firework; otherwise it is cleared so the next TickBattleEnv uses the full
        // frame delta.
        _envStartedOpTick = IsPlaying && (result.Sample.IsTransitioning || result.SpawnedFirework != null)
            ? op.T
            : null;
        SyncEnvPersistenceFlag();
        GameLog.I($"[Timeline.PAN07_BATTLE_ENV] t={op.T} reset={payload.Reset} "
                  + $"weather='{result.Sample.Weather}' intensity={result.Sample.WeatherIntensity:F2} "
                  + $"overlay='{result.Sample.OverlayPreset}' "
                  + $"dim={result.Sample.CurrentDimAlpha:F2}->{result.Sample.TargetDimAlpha:F2} "
                  + $"form='{result.Sample.FormationPreset}'/{result.Sample.AllyFormationPreset}/{result.Sample.EnemyFormationPreset} "
                  + $"fireworks={result.Sample.ActiveFireworkCount} touched_bg_dim={result.TouchedBgDim}");
    }

    /// <summary>按快照中的服务端 DTO 重建战场环境当前态，并同步回合超时增量。</summary>
    public void ApplyEnvVisualSnapshot(BattleVisualSnapshotDto snapshot)
    {
        if (snapshot?.BattleEnv == null)
        {
            return;
        }
        // A snapshot sets state outright, so no pending op tick may shorten the next tick.
        _envStartedOpTick = null;
        EnvApplyResult result = EnsureEnvController().ApplySnapshot(snapshot.BattleEnv);
        BattleEnvSnapshotDto env = snapshot.BattleEnv;
        // Field skill and timeout are passed only while Bopen is positive.
        UpdateFieldTurnTimeoutDelta(env.Bopen > 0 ? env.FieldSkillId : 0, env.Bopen > 0 ? env.TurnTimeoutDeltaSec : 0, env.Bopen);
        SyncEnvPersistenceFlag();
        GameLog.I($"[Timeline.PAN07_SNAPSHOT] weather='{result.Sample.Weather}' overlay='{result.Sample.OverlayPreset}' "
                  + $"dim={result.Sample.CurrentDimAlpha:F2} form='{result.Sample.FormationPreset}'/{result.Sample.AllyFormationPreset}/{result.Sample.EnemyFormationPreset} "
                  + $"cleared_fireworks={result.ClearedFireworks.Count}");
    }

    /// <summary>
    /// 表现钟：推进控制器。若有待消费的起始 op tick，播放中只推进该 op 自身的帧内经过时间。
    /// </summary>
    public void TickBattleEnv(double realDeltaSec)
    {
        if (_envController == null || !_envController.HasActiveVisual)
        {
            // 无活动表现：清掉起始 tick 与持久标志。
            _envStartedOpTick = null;
            _envHasPersistent = false;
            return;
        }
        // NaN, infinite, zero or negative deltas become zero so the controller never steps
        // backwards.
        double delta = double.IsFinite(realDeltaSec) && realDeltaSec > 0d ? realDeltaSec : 0d;
        // The pending op tick is used once; while playing, the step is the elapsed seconds
        // ComputeWave8BIntraFrameElapsedSec returns for that tick, clamped to [0, frame delta], so
        // an effect started mid-frame is not advanced by the whole frame.
        if (_envStartedOpTick is int opTick)
        {
            _envStartedOpTick = null;
            if (IsPlaying)
            {
                delta = Math.Clamp(ComputeWave8BIntraFrameElapsedSec(opTick), 0d, delta);
            }
        }
        _envController.Tick(delta);
        _envHasPersistent = _envController.HasActiveVisual;
    }

    /// <summary>时间轴会话起播：清掉上次遗留的起始 op tick。</summary>
    public void BeginEnvTimelineSession(ActionTimeline timeline)
    {
        _envStartedOpTick = null;
        SyncEnvPersistenceFlag();
    }

    /// <summary>时间轴会话收尾：清掉起始 op tick。</summary>
    public void EndEnvTimelineSession()
    {
        _envStartedOpTick = null;
        SyncEnvPersistenceFlag();
    }

    public void ClearEnvState()
    {
        _envStartedOpTick = null;
        _envController?.ClearAll();
        _envHasPersistent = false;
        // Also broadcasts a cleared timeout delta when the previous one was non-zero.
        UpdateFieldTurnTimeoutDelta(0, 0, 0);
    }

    // ══════════════════════════════════════════════════════════
    //  语音队列 + 战斗音乐控制
    // ══════════════════════════════════════════════════════════

    /// <summary>当前语音队列管理器（按需创建）。</summary>
    public BattleVoiceQueueManager VoiceQueue => EnsureVoiceQueue();

    /// <summary>播放器级音乐控制状态。</summary>
    public BattleMusicControlState MusicState => _musicState;

    /// <summary>技能语音播报中时，动作音效应静默。</summary>
    public bool ShouldMuteActionSfx(int unitId = 0)
    {
        // Without a queue nothing is being spoken, so action sounds are never muted.
        return _voiceQueue != null && _voiceQueue.ShouldMuteActionSfx(unitId);
    }

    /// <summary>暂存进场语音，待统一发出。</summary>
    public bool StageEntranceVoice(BattleVoiceOpPayload payload, bool isSummon)
    {
        return EnsureVoiceQueue().StageEntranceVoice(payload, isSummon);
    }

    public BattleVoiceEnqueueResult FlushEntranceVoices(bool? preferSummonOverride = null)
    {
        BattleVoiceEnqueueResult result = EnsureVoiceQueue().FlushEntranceVoices(preferSummonOverride);
        // Flushing may start or queue voices, so the audio persistence flag is recomputed.
        SyncAudioPersistenceFlag();
        return result;
    }

    private BattleVoiceQueueManager EnsureVoiceQueue()
    {
        return _voiceQueue ??= new BattleVoiceQueueManager(this, id => _resolve?.Invoke(id));
    }

    private void SyncAudioPersistenceFlag()
    {
        // Set while the voice queue has something playing or pending.
        _audioHasPersistent = _voiceQueue != null && _voiceQueue.HasActiveOrPending;
        if (_audioHasPersistent)
        {
            SetProcess(true);
        }
    }

    private static string TryReadAudioOptionalString(TimelineOp op, string field)
    {
        // Missing, non-string or null values become empty; string values are trimmed.
        return op.Fields.TryGetValue(field, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? (element.GetString() ?? string.Empty).Trim()
            : string.Empty;
    }

    private static bool? TryReadAudioOptionalBool(TimelineOp op, string field)
    {
        // Null for an absent key and for any non-boolean kind, so callers can tell unset apart
        // from false.
        if (!op.Fields.TryGetValue(field, out JsonElement element))
        {
            return null;
        }
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static int TryReadAudioOptionalInt(TimelineOp op, string field)
    {
        // Negative numbers clamp to 0, and missing, non-numeric or out-of-range values give 0, so
        // 0 also stands for unset.
        return op.Fields.TryGetValue(field, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out int value)
            ? Math.Max(0, value)
            : 0;
    }

    // ══════════════════════════════════════════════════════════
    //  快照调和
    // ══════════════════════════════════════════════════════════

    /// <summary>快照调和器。</summary>
    public SnapshotReconciler Reconciler => _reconciler;

    /// <summary>当前战斗 ID——播放器绑定的会话键；无会话时回落调和器当前战斗 ID。</summary>
    public string ActiveBattleId => _battleId ?? _reconciler.CurrentBattleId;

    /// <summary>最近一次快照应用结果。</summary>
    public SnapshotApplyResult LastApplyResult => _lastResult;

    public SnapshotRejectReason LastRejectReason => _lastResult?.RejectReason ?? SnapshotRejectReason.None;

    /// <summary>
    /// Pending work is a deferred after-action snapshot, any queued unit retry, or a cached initial
    /// snapshot for the active battle.
    /// </summary>
    public bool HasPendingSnapshotWork => _deferredAfterActionSnapshot != null
                                       || HasAnyPendingUnitRetries()
                                       || BattleVisualCache.PeekInitialVisualSnapshot(ActiveBattleId) != null;

    /// <summary>开启新的战斗会话：切换战斗时清掉旧战斗的初始快照，并重置搁置快照、单位重试与最近结果。</summary>
    public void BeginBattleSession(string battleId)
    {
        EnsureBattleLifecycleSubscribed();
        // Read before _battleId changes; when no session is bound it comes from the reconciler.
        string previousBattleId = ActiveBattleId;
        string nextBattleId = NormalizeBattleId(battleId);
        // Only switching to a different battle discards the old initial snapshot; beginning the
        // same id again keeps it.
        if (!string.IsNullOrEmpty(previousBattleId) && !string.Equals(previousBattleId, nextBattleId, StringComparison.Ordinal))
        {
            BattleVisualCache.ClearInitialVisualSnapshot(previousBattleId);
        }
        _deferredAfterActionSnapshot = null;
        ClearPendingUnitRetries();
        _lastResult = null;
        _battleId = nextBattleId;
        _reconciler.BeginBattle(_battleId);
    }

    private void EnsureBattleLifecycleSubscribed()
    {
        // Subscribes at most once; with no bus instance nothing is subscribed and a later call
        // tries again.
        if (_battleLifecycleSubscribed || UIEventBus.Instance == null)
        {
            return;
        }
        UIEventBus.Instance.BattleEntered += OnBattleEntered;
        UIEventBus.Instance.BattleExited += OnBattleExited;
        _battleLifecycleSubscribed = true;
    }

    private void UnsubscribeBattleLifecycle()
    {
        if (!_battleLifecycleSubscribed)
        {
            return;
        }
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered -= OnBattleEntered;
            UIEventBus.Instance.BattleExited -= OnBattleExited;
        }
        // The flag is cleared even when the bus instance is gone.
        _battleLifecycleSubscribed = false;
    }

    private void OnBattleEntered()
    {
        string activeBattleId = ActiveBattleId;
        // With no bound battle there is nothing to compare against.
        if (string.IsNullOrEmpty(activeBattleId))
        {
            return;
        }
        // Peeking with null reads whichever initial snapshot the cache holds; its id differing
        // from the active one clears snapshot state with false, whereas exiting a battle clears it
        // with true.
        string enteredBattleId = NormalizeBattleId(BattleVisualCache.PeekInitialVisualSnapshot(null)?.BattleId);
        if (!string.IsNullOrEmpty(enteredBattleId) && !string.Equals(activeBattleId, enteredBattleId, StringComparison.Ordinal))
        {
            ClearSnapshotState(false);
        }
    }

    private void OnBattleExited()
    {
        ClearSnapshotState(true);
    }
}
}
