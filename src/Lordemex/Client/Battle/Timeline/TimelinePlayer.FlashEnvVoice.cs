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
    private BattleBossHpBarMount EnsurePan06BossHpBarMount()
    {
        return _pan06BossHpBarMount ??= new BattleBossHpBarMount(id => _resolve?.Invoke(id), () => this, _pan06State);
    }

    private void SyncPan06PersistenceFlag()
    {
        _pan06HasPersistent = _pan06State.HasAnyActiveVisual
            || (_pan06BossHpBarMount != null && _pan06BossHpBarMount.HasMountedBars)
            || _pan06ActorFlashMaterials.Count > 0
            || _pan06SavedModelBaseMaskAlpha.Count > 0;
        if (_pan06HasPersistent)
        {
            SetProcess(true);
        }
    }

    private void SyncPan06HitFlashForUnit(int unitId, BattleUnitEntity entity)
    {
        float alpha = _pan06State.GetHitFlashAlpha(unitId);
        // Alphas at or below 0.001 count as finished, which restores the unit instead of leaving a
        // near-invisible flash material on it.
        if (alpha <= 0.001f)
        {
            RestorePan06HitFlashForUnit(unitId, entity);
            return;
        }
        if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            // The model's base mask alpha is saved on the first flashing frame only, so later
            // frames compare against the pre-flash value, not a value the flash already raised.
            if (!_pan06SavedModelBaseMaskAlpha.TryGetValue(unitId, out float savedAlpha))
            {
                savedAlpha = entity.Model.ActorMaskAlpha;
                _pan06SavedModelBaseMaskAlpha[unitId] = savedAlpha;
            }
            // The flash can only raise the mask, never lower it: base 0.3 with flash 0.8 gives
            // 0.8, base 0.9 with flash 0.2 keeps 0.9.
            float finalModelAlpha = Mathf.Max(savedAlpha, alpha);
            entity.Model.ActorMaskAlpha = finalModelAlpha;
            if (entity.Model.Material is ShaderMaterial modelMat)
            {
                modelMat.SetShaderParameter("mask_alpha", finalModelAlpha);
            }
        }
        if (!_animations.TryGetValue(unitId, out Drawing drawing) || !GodotObject.IsInstanceValid(drawing.Sprite) || drawing.Sprite.IsQueuedForDeletion())
        {
            return;
        }
        // When the palette-shader material is already on the sprite, the flash is driven through
        // its own mask_alpha instead of swapping materials, and any swap bookkeeping for this unit
        // is dropped.
        if (_pan02ActorMaterials.TryGetValue(unitId, out ShaderMaterial pan02Material)
            && GodotObject.IsInstanceValid(pan02Material)
            && ReferenceEquals(drawing.Sprite.Material, pan02Material))
        {
            pan02Material.SetShaderParameter("mask_alpha", alpha);
            _pan06ActorFlashMaterials.Remove(unitId);
            _pan06SavedActorMaterials.Remove(unitId);
            return;
        }
        Shader shader = LoadPan02MaterialShader();
        if (shader == null)
        {
            return;
        }
        if (!_pan06ActorFlashMaterials.TryGetValue(unitId, out ShaderMaterial flashMaterial) || !GodotObject.IsInstanceValid(flashMaterial))
        {
            flashMaterial = new ShaderMaterial { Shader = shader };
            _pan06ActorFlashMaterials[unitId] = flashMaterial;
        }
        // The saved original material is captured only once per sprite instance; if the sprite was
        // replaced, the entry is refreshed. The flash material itself is never recorded as the
        // "previous" one, so restore cannot put the flash back.
        if (!_pan06SavedActorMaterials.TryGetValue(unitId, out var savedMaterial) || !ReferenceEquals(savedMaterial.Sprite, drawing.Sprite))
        {
            Material previous = ReferenceEquals(drawing.Sprite.Material, flashMaterial) ? null : drawing.Sprite.Material;
            _pan06SavedActorMaterials[unitId] = (drawing.Sprite, previous);
        }
        bool structuredActor = drawing.Components != null;
        if (!ReferenceEquals(drawing.Sprite.Material, flashMaterial))
        {
            drawing.Sprite.Material = flashMaterial;
        }
        if (structuredActor)
        {
            // Structured actors draw through child sprites, so front-facing children get the flash
            // too; children drawn behind the parent keep their own material.
            foreach (Sprite2D child in drawing.Sprite.GetChildren(false).OfType<Sprite2D>())
            {
                if (GodotObject.IsInstanceValid(child) && !child.IsQueuedForDeletion() && !child.ShowBehindParent && !ReferenceEquals(child.Material, flashMaterial))
                {
                    child.Material = flashMaterial;
                }
            }
        }
        flashMaterial.SetShaderParameter("official_light_gold", ResolveEffectiveLightGold(unitId, entity));
        flashMaterial.SetShaderParameter("mask_alpha", alpha);
        flashMaterial.SetShaderParameter("stealth_alpha", 1.0f);
        flashMaterial.SetShaderParameter("tint_col", Colors.White);
        flashMaterial.SetShaderParameter("tint_strength", 0.0f);
        // Structured actors render premultiplied, so the shader must be told which alpha
        // convention the texture uses.
        flashMaterial.SetShaderParameter("premultiplied_alpha", structuredActor);
        flashMaterial.SetShaderParameter("material_mode", 0);
        flashMaterial.SetShaderParameter("material_intensity", 0.0f);
    }

    private void RestorePan06HitFlashForUnit(int unitId, BattleUnitEntity entity)
    {
        if (_pan06SavedModelBaseMaskAlpha.Remove(unitId, out float savedAlpha)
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
        if (_pan02ActorMaterials.TryGetValue(unitId, out ShaderMaterial pan02Material) && GodotObject.IsInstanceValid(pan02Material))
        {
            pan02Material.SetShaderParameter("mask_alpha", 0.0f);
        }
        // With no flash material recorded, the sprite was never swapped, so only the
        // saved-material entry needs dropping.
        if (!_pan06ActorFlashMaterials.Remove(unitId, out ShaderMaterial flashMaterial))
        {
            _pan06SavedActorMaterials.Remove(unitId);
            return;
        }
        _pan06SavedActorMaterials.Remove(unitId, out var saved);
        if (_animations.TryGetValue(unitId, out Drawing drawing) && GodotObject.IsInstanceValid(drawing.Sprite) && !drawing.Sprite.IsQueuedForDeletion())
        {
            // The sprite is restored only if it still holds the flash material; a material set by
            // other code meanwhile is left alone. The palette material wins, then the
            // premultiplied assembly material, then the saved original.
            if (ReferenceEquals(drawing.Sprite.Material, flashMaterial))
            {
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
            saved.Sprite.Material = saved.Material;
        }
    }

    /// <summary>
    /// Drops per-unit flash bookkeeping without touching any node, for units whose visuals are
    /// being discarded.
    /// </summary>
    private void PurgePan06FlashCaches(int unitId)
    {
        _pan06ActorFlashMaterials.Remove(unitId);
        _pan06SavedActorMaterials.Remove(unitId);
        _pan06SavedModelBaseMaskAlpha.Remove(unitId);
    }

    /// <summary>PAN_06：按快照写伤天花板 + 钳当前真气血。</summary>
    private void SyncPan06WoundBloodBar(int unitId, BattleUnitEntity entity)
    {
        if (entity.BloodBar == null || !GodotObject.IsInstanceValid(entity.BloodBar))
        {
            return;
        }
        Pan06WoundCapState cap = _pan06State.GetWoundCap(unitId);
        if (cap == null)
        {
            return;
        }
        entity.BloodBar.HpCapRatio = cap.HpCapRatio;
        // A zero or negative true max HP would divide by zero, so the current ratio is left
        // untouched then. Example: 300 HP of true max 1000 with a cap of 0.25 shows 0.25.
        if (cap.TrueMaxHp > 0)
        {
            entity.BloodBar.HpRatio = Mathf.Clamp((float) entity.气血 / cap.TrueMaxHp, 0.0f, cap.HpCapRatio);
        }
    }

    /// <summary>PAN_06 图形字提示上屏（经 DamageFloatDisplay）。</summary>
    private void SpawnPan06GraphicCue(BattleUnitEntity entity, Pan06CueRecord cue, TimelineOp op)
    {
        if (string.IsNullOrWhiteSpace(cue.Text))
        {
            return;
        }
        // A missing, non-integer or non-positive life falls back to 60 ticks.
        int lifeTicks = TryReadPan06Int(op, "life_ticks").GetValueOrDefault(60);
        if (lifeTicks <= 0)
        {
            lifeTicks = 60;
        }
        // While the timeline clock runs, spawn and expiry times come from op ticks so the tip ages
        // with playback speed; otherwise wall time is used and expiry 0 is passed.
        bool liveTimelineClock = _completion != null && _started != 0;
        ulong nowUsec = liveTimelineClock ? TickToTimeUsec(op.T) : Time.GetTicksUsec();
        ulong expireUsec = (ulong) (liveTimelineClock ? TickToTimeUsec(op.T + lifeTicks) : 0);
        BattleGraphicTipTone tone = MapPan06CueTone(cue.Tone);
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
            GameLog.E("[Timeline.PAN06_CUE·ERR] " + ex.Message);
        }
    }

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
        // Only the newest tip on the layer is checked, and only while it is still neutral with
        // exactly the same text, so an already toned or different tip is never recoloured.
        if (layer.GetChild(childCount - 1, false) is OfficialBattleGraphicFontTip tip
            && GodotObject.IsInstanceValid(tip)
            && !tip.IsQueuedForDeletion()
            && tip.Tone == BattleGraphicTipTone.Neutral
            && string.Equals(tip.TipText, expectedText, StringComparison.Ordinal))
        {
            tip.Configure(tip.TipText, targetTone);
        }
    }

    private BattleUnitEntity ResolvePan06LiveEntity(int unitId)
    {
        BattleUnitEntity entity = _resolve?.Invoke(unitId);
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion() || !entity.IsInsideTree())
        {
            return null;
        }
        return entity;
    }

    private static BattleGraphicTipTone MapPan06CueTone(Pan06CueTone tone)
    {
        return tone switch
        {
            Pan06CueTone.MpCost => BattleGraphicTipTone.MpBlue,
            Pan06CueTone.MaxHpWound => BattleGraphicTipTone.MaxHpWound,
            Pan06CueTone.Alert => BattleGraphicTipTone.Alert,
            _ => BattleGraphicTipTone.Neutral
        };
    }

    /// <summary>
    /// Any one of these flags hides the float; show_float hides only when explicitly false, a
    /// missing key does not.
    /// </summary>
    private static bool IsPan06FloatSuppressed(TimelineOp op)
    {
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

    private static double? ResolvePan06HitFlashDurationOverride(TimelineOp op)
    {
        // Milliseconds win over ticks; ticks are converted at 60 per second, so 30 ticks gives 0.5
        // s. Non-positive values are ignored.
        if (TryReadPan06Float(op, "flash_ms") is { } ms && ms > 0f)
        {
            return ms / 1000.0;
        }
        if (TryReadPan06Int(op, "flash_ticks") is { } ticks && ticks > 0)
        {
            return ticks / 60.0;
        }
        return null;
    }

    private static int? TryReadPan06Int(TimelineOp op, string key)
    {
        // Non-numeric values and numbers outside Int32 range both read as absent.
        if (!op.Fields.TryGetValue(key, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
        {
            return null;
        }
        return value;
    }

    private static float? TryReadPan06Float(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out JsonElement element) || element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out float value))
        {
            return null;
        }
        return value;
    }

    public bool HasPan07Persistent => _pan07HasPersistent;

    public int ActiveFieldTurnTimeoutDeltaSec => _fieldTurnTimeoutDeltaSec;

    public int ActiveFieldSkillId => _activeFieldSkillId;

    public int ActiveFieldBopen => _activeFieldBopen;

    /// <summary>PAN_07：进程级当前战场回合超时增量（秒）。</summary>
    public static int CurrentFieldTurnTimeoutDeltaSec { get; private set; }
    /// <summary>
    /// PAN_07 战场回合倒计时同步扩展点：实例级事件与全局静态事件。
    /// bopen<=0 即清零；值未变化时不重复广播。
    /// </summary>
    public event Action<int, int, int> FieldTurnTimeoutDeltaChanged;
    public static event Action<int, int, int> GlobalFieldTurnTimeoutDeltaChanged;

    internal void UpdateFieldTurnTimeoutDelta(int fieldSkillId, int turnTimeoutDeltaSec, int bopen)
    {
        // A non-positive bopen zeroes the skill and timeout and clamps bopen to 0, whatever skill
        // and delta were passed.
        int nextSkillId = bopen > 0 ? fieldSkillId : 0;
        int nextTimeout = bopen > 0 ? turnTimeoutDeltaSec : 0;
        int nextBopen = Math.Max(0, bopen);
        // The process-wide static is compared too, so another player instance having changed it
        // still triggers a rebroadcast here.
        bool changed = _fieldTurnTimeoutDeltaSec != nextTimeout
                       || _activeFieldSkillId != nextSkillId
                       || _activeFieldBopen != nextBopen
                       || CurrentFieldTurnTimeoutDeltaSec != nextTimeout;
        // State is written before the early return so the static always mirrors the latest call,
        // even when nothing is broadcast.
        _activeFieldSkillId = nextSkillId;
        _fieldTurnTimeoutDeltaSec = nextTimeout;
        _activeFieldBopen = nextBopen;
        CurrentFieldTurnTimeoutDeltaSec = nextTimeout;
        if (!changed)
        {
            return;
        }
        FieldTurnTimeoutDeltaChanged?.Invoke(nextSkillId, nextTimeout, nextBopen);
        GlobalFieldTurnTimeoutDeltaChanged?.Invoke(nextSkillId, nextTimeout, nextBopen);
        GameLog.I($"[Timeline.BATTLE_ENV_TIMEOUT] field={nextSkillId} bopen={nextBopen} timeout_delta_sec={nextTimeout}");
    }

    /// <summary>PAN_07 当前战场环境控制器（按需创建）。</summary>
    public BattleEnvController Pan07EnvController => EnsurePan07EnvController();

    private BattleEnvController EnsurePan07EnvController()
    {
        // 战斗环境层挂在战场舞台节点之下。
        return _pan07EnvController ??= new BattleEnvController(ResolveBattleStageNode2D, null);
    }

    private void SyncPan07PersistenceFlag()
    {
        _pan07HasPersistent = _pan07EnvController?.HasActiveVisual == true;
        if (_pan07HasPersistent)
        {
            SetProcess(true);
        }
    }

    /// <summary>
    /// PAN_07 battle_env 指令入口：交由控制器应用；播放中出现过渡或烟花时记下该 op 的 tick，
    /// 供表现钟抵扣帧内偏移。
    /// </summary>
    public void ApplyBattleEnvOp(TimelineOp op)
    {
        if (op == null)
        {
            return;
        }
        var payload = op.ReadPayload<BattleEnvOpPayload>();
        Pan07EnvApplyResult result = EnsurePan07EnvController().ApplyOp(payload);
        // The tick is kept only when this op started a transition or firework during playback; any
        // other op clears a pending tick.
        _pan07StartedOpTick = IsPlaying && (result.Sample.IsTransitioning || result.SpawnedFirework != null)
            ? op.T
            : null;
        SyncPan07PersistenceFlag();
        GameLog.I($"[Timeline.PAN07_BATTLE_ENV] t={op.T} reset={payload.Reset} "
                  + $"weather='{result.Sample.Weather}' intensity={result.Sample.WeatherIntensity:F2} "
                  + $"overlay='{result.Sample.OverlayPreset}' "
                  + $"dim={result.Sample.CurrentDimAlpha:F2}->{result.Sample.TargetDimAlpha:F2} "
                  + $"form='{result.Sample.FormationPreset}'/{result.Sample.AllyFormationPreset}/{result.Sample.EnemyFormationPreset} "
                  + $"fireworks={result.Sample.ActiveFireworkCount} touched_bg_dim={result.TouchedBgDim}");
    }

    /// <summary>按快照中的服务端 DTO 重建战场环境当前态，并同步回合超时增量。</summary>
    public void ApplyPan07VisualSnapshot(BattleVisualSnapshotDto snapshot)
    {
        if (snapshot?.BattleEnv == null)
        {
            return;
        }
        // A snapshot replaces state outright, so no op-relative frame offset applies to the next
        // tick.
        _pan07StartedOpTick = null;
        Pan07EnvApplyResult result = EnsurePan07EnvController().ApplySnapshot(snapshot.BattleEnv);
        BattleEnvSnapshotDto env = snapshot.BattleEnv;
        UpdateFieldTurnTimeoutDelta(env.Bopen > 0 ? env.FieldSkillId : 0, env.Bopen > 0 ? env.TurnTimeoutDeltaSec : 0, env.Bopen);
        SyncPan07PersistenceFlag();
        GameLog.I($"[Timeline.PAN07_SNAPSHOT] weather='{result.Sample.Weather}' overlay='{result.Sample.OverlayPreset}' "
                  + $"dim={result.Sample.CurrentDimAlpha:F2} form='{result.Sample.FormationPreset}'/{result.Sample.AllyFormationPreset}/{result.Sample.EnemyFormationPreset} "
                  + $"cleared_fireworks={result.ClearedFireworks.Count}");
    }

    /// <summary>
    /// PAN_07 表现钟：推进控制器。若有待消费的起始 op tick，播放中只推进该 op 自身的帧内经过时间。
    /// </summary>
    public void TickPan07BattleEnv(double realDeltaSec)
    {
        if (_pan07EnvController == null || !_pan07EnvController.HasActiveVisual)
        {
            // 无活动表现：清掉起始 tick 与持久标志。
            _pan07StartedOpTick = null;
            _pan07HasPersistent = false;
            return;
        }
        // Non-finite or negative frame deltas are treated as 0 so the controller never steps
        // backwards or by NaN.
        double delta = double.IsFinite(realDeltaSec) && realDeltaSec > 0d ? realDeltaSec : 0d;
        if (_pan07StartedOpTick is int opTick)
        {
            _pan07StartedOpTick = null;
            if (IsPlaying)
            {
                // On the first tick after an op started an effect, the step is limited to the time
                // elapsed since that op within this frame, never more than the real frame delta,
                // so effects begin in step with the op.
                delta = Math.Clamp(ComputeWave8BIntraFrameElapsedSec(opTick), 0d, delta);
            }
        }
        _pan07EnvController.Tick(delta);
        // Persistence follows the controller after each step, so processing can stop once the last
        // effect ends.
        _pan07HasPersistent = _pan07EnvController.HasActiveVisual;
    }

    /// <summary>PAN_07 时间轴会话起播：清掉上次遗留的起始 op tick。</summary>
    public void BeginPan07TimelineSession(ActionTimeline timeline)
    {
        _pan07StartedOpTick = null;
        SyncPan07PersistenceFlag();
    }

    /// <summary>PAN_07 时间轴会话收尾：清掉起始 op tick。</summary>
    public void EndPan07TimelineSession()
    {
        _pan07StartedOpTick = null;
        SyncPan07PersistenceFlag();
    }

    public void ClearPan07EnvState()
    {
        _pan07StartedOpTick = null;
        _pan07EnvController?.ClearAll();
        _pan07HasPersistent = false;
        // Resetting through the update path also broadcasts the zeroed timeout when it had been
        // non-zero.
        UpdateFieldTurnTimeoutDelta(0, 0, 0);
    }

    // ══════════════════════════════════════════════════════════
    //  PAN_08 语音队列 + 战斗音乐控制
    // ══════════════════════════════════════════════════════════

    /// <summary>PAN_08 当前语音队列管理器（按需创建）。</summary>
    public BattleVoiceQueueManager Pan08VoiceQueue => EnsurePan08VoiceQueue();

    /// <summary>PAN_08 播放器级音乐控制状态。</summary>
    public BattleMusicControlState Pan08MusicState => _pan08MusicState;

    /// <summary>技能语音播报中时，动作音效应静默。</summary>
    public bool ShouldMutePan08ActionSfx(int unitId = 0)
    {
        return _pan08VoiceQueue != null && _pan08VoiceQueue.ShouldMuteActionSfx(unitId);
    }

    /// <summary>暂存进场语音，待统一发出。</summary>
    public bool StagePan08EntranceVoice(BattleVoiceOpPayload payload, bool isSummon)
    {
        return EnsurePan08VoiceQueue().StageEntranceVoice(payload, isSummon);
    }

    public BattleVoiceEnqueueResult FlushPan08EntranceVoices(bool? preferSummonOverride = null)
    {
        BattleVoiceEnqueueResult result = EnsurePan08VoiceQueue().FlushEntranceVoices(preferSummonOverride);
        SyncPan08PersistenceFlag();
        return result;
    }

    private BattleVoiceQueueManager EnsurePan08VoiceQueue()
    {
        return _pan08VoiceQueue ??= new BattleVoiceQueueManager(this, id => _resolve?.Invoke(id));
    }

    private void SyncPan08PersistenceFlag()
    {
        _pan08HasPersistent = _pan08VoiceQueue != null && _pan08VoiceQueue.HasActiveOrPending;
        if (_pan08HasPersistent)
        {
            SetProcess(true);
        }
    }

    private static string TryReadPan08OptionalString(TimelineOp op, string field)
    {
        return op.Fields.TryGetValue(field, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? (element.GetString() ?? string.Empty).Trim()
            : string.Empty;
    }

    private static bool? TryReadPan08OptionalBool(TimelineOp op, string field)
    {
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

    /// <summary>
    /// Missing, non-numeric or negative values all read as 0.
    /// </summary>
    private static int TryReadPan08OptionalInt(TimelineOp op, string field)
    {
        return op.Fields.TryGetValue(field, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out int value)
            ? Math.Max(0, value)
            : 0;
    }

    // ══════════════════════════════════════════════════════════
    //  PAN_09 快照调和
    // ══════════════════════════════════════════════════════════

    /// <summary>PAN_09 快照调和器。</summary>
    public Pan09SnapshotReconciler Pan09Reconciler => _pan09Reconciler;

    /// <summary>当前战斗 ID——播放器绑定的会话键；无会话时回落调和器当前战斗 ID。</summary>
    public string ActivePan09BattleId => _pan09BattleId ?? _pan09Reconciler.CurrentBattleId;

    /// <summary>最近一次快照应用结果。</summary>
    public Pan09SnapshotApplyResult LastPan09ApplyResult => _pan09LastResult;

    public Pan09SnapshotRejectReason LastPan09RejectReason => _pan09LastResult?.RejectReason ?? Pan09SnapshotRejectReason.None;

    /// <summary>
    /// A stored initial visual snapshot for the active battle also counts as pending work.
    /// </summary>
    public bool HasPan09PendingWork => _pan09DeferredAfterActionSnapshot != null
                                       || HasAnyPan09PendingUnitRetries()
                                       || BattleVisualCache.PeekInitialVisualSnapshot(ActivePan09BattleId) != null;

    /// <summary>开启新的战斗会话：切换战斗时清掉旧战斗的初始快照，并重置搁置快照、单位重试与最近结果。</summary>
    public void BeginPan09BattleSession(string battleId)
    {
        EnsurePan09BattleLifecycleSubscribed();
        string previousBattleId = ActivePan09BattleId;
        string nextBattleId = NormalizePan09BattleId(battleId);
        // Only the previous battle's initial snapshot is cleared, and only when switching to a
        // different id; re-beginning the same battle keeps it.
        if (!string.IsNullOrEmpty(previousBattleId) && !string.Equals(previousBattleId, nextBattleId, StringComparison.Ordinal))
        {
            BattleVisualCache.ClearInitialVisualSnapshot(previousBattleId);
        }
        _pan09DeferredAfterActionSnapshot = null;
        ClearPan09PendingUnitRetries();
        _pan09LastResult = null;
        _pan09BattleId = nextBattleId;
        _pan09Reconciler.BeginBattle(_pan09BattleId);
    }

    private void EnsurePan09BattleLifecycleSubscribed()
    {
        // Subscription is attempted on each session start until the event bus exists, and happens
        // once.
        if (_pan09BattleLifecycleSubscribed || UIEventBus.Instance == null)
        {
            return;
        }
        UIEventBus.Instance.BattleEntered += OnPan09BattleEntered;
        UIEventBus.Instance.BattleExited += OnPan09BattleExited;
        _pan09BattleLifecycleSubscribed = true;
    }

    private void UnsubscribePan09BattleLifecycle()
    {
        if (!_pan09BattleLifecycleSubscribed)
        {
            return;
        }
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleEntered -= OnPan09BattleEntered;
            UIEventBus.Instance.BattleExited -= OnPan09BattleExited;
        }
        _pan09BattleLifecycleSubscribed = false;
    }

    private void OnPan09BattleEntered()
    {
        string activeBattleId = ActivePan09BattleId;
        if (string.IsNullOrEmpty(activeBattleId))
        {
            return;
        }
        string enteredBattleId = NormalizePan09BattleId(BattleVisualCache.PeekInitialVisualSnapshot(null)?.BattleId);
        // A battle entered under a different id than the bound session resets this player's
        // snapshot state without the full exit clear; an unknown entered id changes nothing.
        if (!string.IsNullOrEmpty(enteredBattleId) && !string.Equals(activeBattleId, enteredBattleId, StringComparison.Ordinal))
        {
            ClearPan09State(false);
        }
    }

    private void OnPan09BattleExited()
    {
        ClearPan09State(true);
    }
}
}
