/*
 * Keeps per-unit visual overrides driven by timeline ops: tint materials, pose overrides and
 * scaling anchored at the foot. Each override saves the original state the first time it applies
 * and puts that state back on restore. The Sync methods read the active pose and scale from
 * _materialState, and when nothing is active they hand off to the matching Restore method, which
 * undoes only what the saved-state dictionaries recorded. A forward-only tick, advanced by
 * AdvanceTracksAndSync, drives the track arbitrator, boundary events, visual sync of touched units
 * and transient effects. Godot instance ids bound per unit detect when a unit id resolves to a new
 * node, and that unit's track state is then cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// 消费协议无关的 <see cref="TimelineOp"/>，驱动单位的材质/姿态/缩放与轨道演出。
/// 轨道当前恢复基线/持久目标仍是 battle-home。
/// </summary>
public partial class TimelinePlayer : Node
{
    /// <summary>
    /// A non-null value marks a running timeline session; ResolveUiOpTick and the submit start-tick
    /// resolution both branch on it.
    /// </summary>
    private TaskCompletionSource<bool> _completion;
    private bool _adhocInjection;
    /// <summary>
    /// Only moves forward, because AdvanceTracksAndSync takes the Max with each target; it may hold
    /// a fractional tick.
    /// </summary>
    private double _monotonicTick;
    /// <summary>
    /// Session start tick. During a session, UI op ticks are measured from this value.
    /// </summary>
    private int _timelineBaseTick;
    /// <summary>
    /// Per-unit hit offset; scale sync and scale restore add its delta after foot locking so the
    /// shake survives both.
    /// </summary>
    private readonly Dictionary<int, (long untilMs, Vector2 delta)> _jitterState = new();
    private readonly Dictionary<int, Vector2> _modelBasePositions = new();
    private readonly Dictionary<int, PaletteDrawing> _palettes = new();
    private readonly Dictionary<int, (BattleUnitEntity Entity, bool Visible, Sprite2D Sprite)> _shadows = new();
    private readonly Dictionary<int, float> _standHeights = new();
    /// <summary>
    /// Units in a terminal state. Pose sync never hides their idle actor, and pose restore never
    /// plays idle for them.
    /// </summary>
    private readonly HashSet<int> _terminal = new();
    private readonly Dictionary<int, float> _spawnScales = new();
    private readonly BattleUnitMaterialState _materialState = new();
    private readonly Dictionary<int, ShaderMaterial> _modelMaterials = new();
    /// <summary>
    /// Model material from before the tint override; it is written back only if the Model still
    /// holds the override.
    /// </summary>
    private readonly Dictionary<int, Material> _savedModelMaterials = new();
    private readonly Dictionary<int, ShaderMaterial> _actorMaterials = new();
    /// <summary>
    /// Stores the sprite with its material so restore can confirm it is writing back to the same
    /// sprite.
    /// </summary>
    private readonly Dictionary<int, (Sprite2D sprite, Material material)> _savedActorMaterials = new();
    /// <summary>
    /// Last pose and loop pair applied per unit; a change in either one triggers a fresh apply.
    /// </summary>
    private readonly Dictionary<int, (string Pose, bool Loop)> _appliedPoses = new();
    /// <summary>
    /// Filled with TryAdd so the value from before the first pose survives later pose changes.
    /// </summary>
    private readonly Dictionary<int, bool?> _savedForceLoops = new();
    /// <summary>
    /// The exact actor sprite hidden by pose sync; only that sprite is shown again on restore.
    /// </summary>
    private readonly Dictionary<int, Sprite2D> _hiddenIdleActors = new();
    private readonly HashSet<int> _scaledUnits = new();
    /// <summary>
    /// Model position and scale captured before scaling, without jitter, so it can serve as the
    /// scaling base and the restore target.
    /// </summary>
    private readonly Dictionary<int, (Vector2 position, Vector2 scale)> _savedModelBases = new();
    private readonly Dictionary<int, HashSet<ulong>> _unitShadowKeys = new();
    /// <summary>
    /// Keyed by Godot instance id, so the external shadow record and the entity's own Shadow child
    /// each keep a separate snapshot.
    /// </summary>
    private readonly Dictionary<ulong, (Sprite2D sprite, Vector2 position, Vector2 scale)> _savedShadowBases = new();
    private readonly TrackArbitrator _arbitrator = new();
    private readonly List<TransientFx> _transientFx = new();
    /// <summary>
    /// Instance id last bound to each unit id; a different id later means the unit id now resolves
    /// to another node.
    /// </summary>
    private readonly Dictionary<int, ulong> _boundEntityInstanceIds = new();
    /// <summary>
    /// Home fixed on the first successful resolve and never overwritten afterwards.
    /// </summary>
    private readonly Dictionary<int, Vector2> _immutableHomes = new();
    /// <summary>
    /// Units whose visuals are synced on every advance.
    /// </summary>
    private readonly HashSet<int> _touchedUnits = new();

    /// <summary>
    /// Removes both the override and the saved entry for the Model and for the actor; a node is
    /// written back only if it still holds this system's tint material, so a material swapped in by
    /// other code is left alone.
    /// </summary>
    private void RestoreTintForUnit(int unitId, BattleUnitEntity entity)
    {
        if (_modelMaterials.Remove(unitId, out var modelMat))
        {
            _savedModelMaterials.Remove(unitId, out var saved);
            if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model)
                && !entity.Model.IsQueuedForDeletion()
                && entity.Model.Material == modelMat)
            {
                entity.Model.Material = saved;
            }
        }
        else
        {
            // No override is recorded, so a stray saved entry is dropped and the next tint
            // captures a fresh original.
            _savedModelMaterials.Remove(unitId);
        }

        if (_actorMaterials.Remove(unitId, out var actorMat))
        {
            _savedActorMaterials.Remove(unitId, out var savedActor);
            if (_animations.TryGetValue(unitId, out var draw)
                && GodotObject.IsInstanceValid(draw.Sprite)
                && !draw.Sprite.IsQueuedForDeletion())
            {
                // Restore priority: palette material first, then the premultiplied assembly
                // material for component drawings, then the saved material only if it belongs to
                // this same sprite, otherwise null.
                if (draw.Sprite.Material == actorMat)
                {
                    // 解除染色时回到组件材质语义，
                    // 而非恢复成普通单图材质。
                    if (_palettes.TryGetValue(unitId, out var pal))
                    {
                        draw.Sprite.Material = pal.Material;
                    }
                    else if (draw.Components != null)
                    {
                        draw.Sprite.Material = OfficialAssemblyMaterial.Premultiplied();
                    }
                    else if (ReferenceEquals(savedActor.sprite, draw.Sprite))
                    {
                        draw.Sprite.Material = savedActor.material;
                    }
                    else
                    {
                        draw.Sprite.Material = null;
                    }
                }

                // 同 actor 的组件节点也须逐层解除材质。
                if (draw.Components != null)
                {
                    // Children drawn behind the parent are skipped, and only children still
                    // carrying this unit's tint material are reset.
                    foreach (var child in draw.Sprite.GetChildren(false).OfType<Sprite2D>())
                    {
                        if (!GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion())
                        {
                            continue;
                        }

                        if (!child.ShowBehindParent && child.Material == actorMat)
                        {
                            child.Material = OfficialAssemblyMaterial.Premultiplied();
                        }
                    }
                }
            }
            else if (savedActor.sprite != null)
            {
                if (GodotObject.IsInstanceValid(savedActor.sprite)
                    && !savedActor.sprite.IsQueuedForDeletion()
                    && savedActor.sprite.Material == actorMat)
                {
                    // 未注册 Drawing 时保留既有兜底恢复。
                    savedActor.sprite.Material = savedActor.material;
                }
            }
        }
        else
        {
            _savedActorMaterials.Remove(unitId);
        }
    }

    /// <summary>
    /// A palette record wins even when inactive: an inactive palette yields zero and does not fall
    /// back to the Model value. Without a palette, a missing or freed Model also yields zero.
    /// </summary>
    private Vector2 ResolveEffectiveLightGold(int unitId, BattleUnitEntity entity)
    {
        if (_palettes.TryGetValue(unitId, out var record))
        {
            return record.Active ? record.Coefficients : Vector2.Zero;
        }
        if (entity.Model == null || !GodotObject.IsInstanceValid(entity.Model))
        {
            return Vector2.Zero;
        }

        return entity.Model.OfficialLightGold;
    }

    /// <summary>
    /// Detection looks for an ordinal substring in the shader source. A null material, a non-shader
    /// material or a shader with empty code all return false.
    /// </summary>
    private static bool IsPremultipliedMaterial(Material material)
    {
        if (material is ShaderMaterial sm && sm.Shader != null)
        {
            var code = sm.Shader.Code;
            if (!string.IsNullOrEmpty(code) && code.Contains("blend_premul_alpha", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sets every uniform on each call, so one material can be reused across tint changes. Enum
    /// modes are cast to int and the color is packed as RGBA in a Vector4.
    /// </summary>
    private static void ApplyTintUniforms(ShaderMaterial mat, BattleUnitTintLayer tint, double nowSec, bool premultipliedAlpha, Vector2 lightGold, float maskAlpha, float stealthAlpha, Color legacyTintColor, float legacyTintStrength)
    {
        mat.SetShaderParameter("official_light_gold", lightGold);
        mat.SetShaderParameter("mask_alpha", maskAlpha);
        mat.SetShaderParameter("stealth_alpha", stealthAlpha);
        mat.SetShaderParameter("tint_col", legacyTintColor);
        mat.SetShaderParameter("tint_strength", legacyTintStrength);
        mat.SetShaderParameter("premultiplied_alpha", premultipliedAlpha);
        mat.SetShaderParameter("material_mode", (int)tint.Mode);
        mat.SetShaderParameter("material_color", new Vector4(tint.Color.R, tint.Color.G, tint.Color.B, tint.Color.A));
        mat.SetShaderParameter("material_intensity", tint.Intensity);
        mat.SetShaderParameter("blend_kind", (int)tint.BlendKind);
        mat.SetShaderParameter("pulse_speed", tint.PulseSpeedHz);
        // effect_time 由 sim-time 驱动。
        mat.SetShaderParameter("effect_time", (float)nowSec);
    }

    /// <summary>
    /// Each call does one of three things: restores when no pose is active, applies a pose that
    /// differs from the last one applied, or re-enforces the visibility of the actor and the Model.
    /// </summary>
    private void SyncPoseForUnit(int unitId, BattleUnitEntity entity)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return;
        }

        var pose = _materialState.GetActivePose(unitId);
        if (pose == null)
        {
            // 没有 active pose：若之前姿态覆盖改写过 animation/loop，则恢复。
            RestorePoseForUnit(unitId, entity);
            return;
        }

        // Model 可能尚未构建；直接返回，等 Model 出现后下一帧再同步。
        if (entity.Model == null || !GodotObject.IsInstanceValid(entity.Model)
            || entity.Model.IsQueuedForDeletion())
        {
            return;
        }

        // For example, a last applied pair of pose P with Loop false, followed by an active pose P
        // with Loop true, still counts as changed and is reapplied.
        var needsApply = !_appliedPoses.TryGetValue(unitId, out var applied)
            || !string.Equals(applied.Pose, pose.Pose, StringComparison.Ordinal)
            || applied.Loop != pose.Loop;
        if (needsApply)
        {
            // 第一次应用：保存原始 ForceLoop，再叠加 pose 的 loop。
            _savedForceLoops.TryAdd(unitId, entity.Model.ForceLoop);
            entity.Model.ForceLoop = pose.Loop;

            // 演出中的 pose 由 Model 承担，循环中的 actor 退位。
            // 只隐藏本系统此前显示中的 idle；恢复时仅恢复我们自己隐藏的那一份。
            if (_animations.TryGetValue(unitId, out var activeDrawing)
                && Loops(activeDrawing)
                && !_terminal.Contains(unitId)
                && GodotObject.IsInstanceValid(activeDrawing.Sprite)
                && !activeDrawing.Sprite.IsQueuedForDeletion())
            {
                activeDrawing.Sprite.Visible = false;
                _hiddenIdleActors[unitId] = activeDrawing.Sprite;
                entity.Model.Visible = true;
                entity.Model.SetProcess(true);
            }

            // The pose is mapped to a battle action name and played, and only then recorded as
            // applied.
            var action = BattleUnitMaterialState.MapPoseToBattleAction(pose.Pose);
            entity.PlayOfficialAction(action);
            _appliedPoses[unitId] = (pose.Pose, pose.Loop);
            return;
        }

        // 当前 pose 与最后一次应用的相同，但 actor 的 Visible 可能被外部重新设置过，
        // 所以每帧重新检查：本系统隐藏的 actor 必须保持隐藏，Model 保持显示。
        if (_hiddenIdleActors.TryGetValue(unitId, out var hidden)
            && _animations.TryGetValue(unitId, out var drawing)
            && ReferenceEquals(drawing.Sprite, hidden))
        {
            if (GodotObject.IsInstanceValid(hidden) && hidden.Visible)
            {
                hidden.Visible = false;
            }

            if (!entity.Model.Visible)
            {
                entity.Model.Visible = true;
                entity.Model.SetProcess(true);
            }
        }
    }

    private void RestorePoseForUnit(int unitId, BattleUnitEntity entity)
    {
        // All three records are removed up front, so a second call is a no-op through the early
        // return.
        var hadApplied = _appliedPoses.Remove(unitId);
        var hadSavedLoop = _savedForceLoops.Remove(unitId, out var savedLoop);
        var hadHidden = _hiddenIdleActors.Remove(unitId, out var hidden);
        if (!hadApplied && !hadSavedLoop && !hadHidden)
        {
            return;
        }

        if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            // ForceLoop is restored before idle is played, so the idle action runs with the
            // original loop setting.
            if (hadSavedLoop)
            {
                entity.Model.ForceLoop = savedLoop;
            }
            // 非终态且本系统曾应用 pose 时回到 idle。
            if (hadApplied && !_terminal.Contains(unitId) && !entity.IsDownDead)
            {
                entity.PlayOfficialAction("待战");
            }
        }

        // 本系统隐藏过 actor 时立刻把它显示回来，否则 idle 资产会永久卡住。
        if (hadHidden && hidden != null && GodotObject.IsInstanceValid(hidden)
            && !hidden.IsQueuedForDeletion()
            && _animations.TryGetValue(unitId, out var drawing)
            && ReferenceEquals(drawing.Sprite, hidden))
        {
            hidden.Visible = true;
            if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model)
                && !entity.Model.IsQueuedForDeletion())
            {
                entity.Model.Visible = false;
                entity.Model.SetProcess(false);
            }
        }
    }

    /// <summary>
    /// The target scale multiplies the saved base scale. For example, a base of (2,2) with a factor
    /// of 1.2 on both axes gives (2.4,2.4), placed about the foot at the origin, and then the
    /// jitter is added.
    /// </summary>
    private void SyncScaleForUnit(int unitId, BattleUnitEntity entity, double nowSec)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return;
        }

        var (scaleX, scaleY, active) = _materialState.EvaluateScale(unitId, nowSec);
        if (!active)
        {
            RestoreScaleForUnit(unitId, entity);
            return;
        }

        // Recorded so restore knows the drawing sprite needs resetting even when no Model base was
        // saved.
        _scaledUnits.Add(unitId);
        // 受击 jitter 偏移叠加在缩放结果之上。
        var jitter = _jitterState.TryGetValue(unitId, out var j) ? j.delta : Vector2.Zero;

        // Model 上保存 base transform，缩放以脚心 (x=0,y=0) 为支点，
        // 而非模型 bounds 中心：先整体缩放再按脚点锁回零点，受击 jitter
        // 在链尾叠加，不受锁影响。脚点解析：有站位记录用站位，否则用当前
        // Model.Position。
        if (entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            // The base is captured once, on the first active call, and reused until restore
            // removes it.
            if (!_savedModelBases.TryGetValue(unitId, out var savedModel))
            {
                // 基准不得含 jitter，否则锁脚会把 jitter 抵消；优先用站位记录。
                Vector2 basePos;
                if (_modelBasePositions.TryGetValue(unitId, out var stationed))
                {
                    basePos = stationed;
                }
                else
                {
                    basePos = entity.Model.Position;
                }
                savedModel = (basePos, entity.Model.Scale);
                _savedModelBases[unitId] = savedModel;
            }
            var modelFt = BattleUnitFootScaleMath.ScaleAboutFoot(
                savedModel.position.X, savedModel.position.Y,
                savedModel.scale.X, savedModel.scale.Y,
                savedModel.scale.X * scaleX, savedModel.scale.Y * scaleY,
                0f, 0f);
            entity.Model.Position = new Vector2(modelFt.PositionX + jitter.X, modelFt.PositionY + jitter.Y);
            entity.Model.Scale = new Vector2(modelFt.ScaleX, modelFt.ScaleY);
        }

        if (_animations.TryGetValue(unitId, out var draw) && GodotObject.IsInstanceValid(draw.Sprite) && !draw.Sprite.IsQueuedForDeletion())
        {
            // Spawn scale defaults to 1 and stand height to 0. For example, a height of 40 with a
            // spawn scale of 0.5 gives a baseY of -20.
            var spawn = _spawnScales.GetValueOrDefault(unitId, 1f);

            var baseY = -_standHeights.GetValueOrDefault(unitId) * spawn;
            // 以脚点为支点，同 Model 锁脚。
            var drawFt = BattleUnitFootScaleMath.ScaleAboutFoot(
                0f, baseY, spawn, spawn,
                spawn * scaleX, spawn * scaleY, 0f, 0f);

            draw.Sprite.Position = new Vector2(drawFt.PositionX + jitter.X, drawFt.PositionY + jitter.Y);
            draw.Sprite.Scale = new Vector2(drawFt.ScaleX, drawFt.ScaleY);
        }

        // 影子随身体同比例缩放。
        if (_shadows.TryGetValue(unitId, out var shadowRec)
            && GodotObject.IsInstanceValid(shadowRec.Sprite)
            && !shadowRec.Sprite.IsQueuedForDeletion())
        {
            // The external shadow record scales by the same factors, using its own snapshot as the
            // base.
            ApplyFootScaleToShadowSprite(unitId, shadowRec.Sprite, scaleX, scaleY);
        }

        // 单位自身的 Shadow 子节点同样跟随。
        var modelShadow = entity.GetNodeOrNull<Sprite2D>("Shadow");
        if (modelShadow != null && GodotObject.IsInstanceValid(modelShadow) && !modelShadow.IsQueuedForDeletion())
        {
            ApplyFootScaleToShadowSprite(unitId, modelShadow, scaleX, scaleY);
        }
    }

    /// <summary>快照/恢复/脚点，与 Model 脚点锁共用 <see cref="BattleUnitFootScaleMath"/>，
    /// 杜绝两套缩放支点各算各的。</summary>
    private void ApplyFootScaleToShadowSprite(int unitId, Sprite2D shadow, float sx, float sy)
    {
        var key = shadow.GetInstanceId();
        if (!_savedShadowBases.TryGetValue(key, out var saved))
        {
            saved = (shadow, shadow.Position, shadow.Scale);
            _savedShadowBases[key] = saved;
            if (!_unitShadowKeys.TryGetValue(unitId, out var keys))
            {
                keys = new HashSet<ulong>();
                _unitShadowKeys[unitId] = keys;
            }

            keys.Add(key);
        }
        var ft = BattleUnitFootScaleMath.ScaleAboutFoot(
            saved.position.X, saved.position.Y, saved.scale.X, saved.scale.Y,
            saved.scale.X * sx, saved.scale.Y * sy, 0f, 0f);
        shadow.Position = new Vector2(ft.PositionX, ft.PositionY);
        shadow.Scale = new Vector2(ft.ScaleX, ft.ScaleY);
    }

    private void RestoreScaleForUnit(int unitId, BattleUnitEntity entity)
    {
        // All three records are removed first; if none existed the call returns, so repeated
        // restores are cheap.
        var hadApplied = _scaledUnits.Remove(unitId);
        var hadModelBase = _savedModelBases.Remove(unitId, out var savedModel);
        var hadShadowKeys = _unitShadowKeys.Remove(unitId, out var shadowKeys);
        if (!hadApplied && !hadModelBase && !hadShadowKeys)
        {
            return;
        }

        // 恢复时保留当前正在跑的受击 jitter（防止恢复瞬间把仍在摇动的 Model 跳回原位），
        // 但把缩放基准还原成本系统开始施加前的值。
        var jitter = _jitterState.TryGetValue(unitId, out var j) ? j.delta : Vector2.Zero;

        // The Model returns to its saved base plus the current jitter only if a base had been
        // captured.
        if (hadModelBase && entity.Model != null && GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
        {
            entity.Model.Position = new Vector2(savedModel.position.X + jitter.X, savedModel.position.Y + jitter.Y);
            entity.Model.Scale = savedModel.scale;
        }

        if (hadApplied && _animations.TryGetValue(unitId, out var draw) && GodotObject.IsInstanceValid(draw.Sprite) && !draw.Sprite.IsQueuedForDeletion())
        {
            var spawn = _spawnScales.GetValueOrDefault(unitId, 1f);

            var baseY = -_standHeights.GetValueOrDefault(unitId) * spawn;
            // The drawing sprite is reset to computed defaults rather than a snapshot: x is 0, y
            // is the stand-height base, both offset by jitter, with a uniform spawn scale.
            draw.Sprite.Position = new Vector2(jitter.X, baseY + jitter.Y);
            draw.Sprite.Scale = new Vector2(spawn, spawn);
        }

        // 影子按入口前的快照据实恢复（锁脚写入的 Shadow.Position 不得作恢复支点）。
        if (hadShadowKeys && shadowKeys != null)
        {
            // A key whose snapshot is already gone or whose sprite has been freed is skipped; its
            // snapshot entry is still removed.
            foreach (var key in shadowKeys)
            {
                if (_savedShadowBases.Remove(key, out var saved)
                    && GodotObject.IsInstanceValid(saved.sprite)
                    && !saved.sprite.IsQueuedForDeletion())
                {
                    saved.sprite.Position = saved.position;
                    saved.sprite.Scale = saved.scale;
                }
            }
        }
    }

    /// <summary>
    /// Rounds up so the session base is never before the current tick. For example, 12.3 becomes
    /// 13.
    /// </summary>
    private void BeginTrackTimelineSession()
    {
        _timelineBaseTick = (int)Math.Ceiling(_monotonicTick);
    }

    private bool TryResolveSubmitStartTick(TimelineOp op, out int submitStartTick, out string error)
    {
        return TimelineMath.TryResolveSubmitStartTick(
            op.T,
            _timelineBaseTick,
            _monotonicTick,
            _completion != null,
            _adhocInjection,
            out submitStartTick,
            out error);
    }

    /// <summary>
    /// The duration is computed before the start tick is resolved; any error from resolving is
    /// passed by ref into the range check.
    /// </summary>
    private bool CanAcceptTrackTimelineOp(TimelineOp op, out string error)
    {
        var duration = TimelineMath.GetOpDurationTicks(op);
        if (!TryResolveSubmitStartTick(op, out var startTick, out error))
            return false;
        return TimelineMath.TryValidateOpScheduleRange(op.T, duration, startTick, ref error);
    }

    /// <summary>
    /// A submit never lands earlier than the current forward-only tick.
    /// </summary>
    private double ResolveCurrentTickForSubmit(int submitStartTick)
    {
        return Math.Max(_monotonicTick, submitStartTick);
    }

    /// <summary>
    /// True only for a live entity whose recorded instance id differs. A null or freed entity
    /// returns false, so its state is kept.
    /// </summary>
    private bool IsEntityRebound(int unitId, BattleUnitEntity entity)
    {
        return entity != null
            && GodotObject.IsInstanceValid(entity)
            && !entity.IsQueuedForDeletion()
            && _boundEntityInstanceIds.TryGetValue(unitId, out var boundInstanceId)
            && boundInstanceId != entity.GetInstanceId();
    }

    private void PruneReboundEntities()
    {
        if (_resolve == null || _boundEntityInstanceIds.Count == 0)
        {
            return;
        }

        // Keys are copied first because ClearTrackUnitState changes the dictionary during the
        // loop.
        foreach (var unitId in _boundEntityInstanceIds.Keys.ToArray())
        {
            var entity = _resolve(unitId);
            if (IsEntityRebound(unitId, entity))
            {
                ClearTrackUnitState(unitId);
            }
        }
    }

    /// <summary>
    /// An invalid entity returns false without touching the binding. A live entity with a different
    /// instance id first clears the old unit state, then rebinds.
    /// </summary>
    private bool EnsureEntityBinding(int unitId, BattleUnitEntity entity)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return false;
        }

        var instanceId = entity.GetInstanceId();
        if (_boundEntityInstanceIds.TryGetValue(unitId, out var existing)
            && existing != instanceId)
        {
            ClearTrackUnitState(unitId);
        }

        _boundEntityInstanceIds[unitId] = instanceId;
        return true;
    }

    /// <summary>
    /// The home source is chosen in this order: the entity's HomePosition, then the _homes entry,
    /// then the current Position. The result is fixed in _immutableHomes, _homes is filled only if
    /// absent, and the arbitrator receives the home on every call.
    /// </summary>
    private bool TryResolveHome(int unit, out BattleUnitEntity entity, out PlanarPoint homePoint)
    {
        entity = null;
        homePoint = default;
        if (_resolve == null)
        {
            return false;
        }

        var candidate = _resolve(unit);
        if (!EnsureEntityBinding(unit, candidate))
        {
            return false;
        }

        entity = candidate;
        // 单位死亡后 BattleUnitEntity.HomePosition 可能回落到 Position；保留
        // 运行时绑定的不可变 home，防止死亡位置成为恢复/持久终态。
        if (!_immutableHomes.TryGetValue(unit, out var home))
        {
            if (entity.HasHomePosition)
            {
                home = entity.HomePosition;
            }
            else if (_homes.TryGetValue(unit, out var legacyHome))
            {
                home = legacyHome;
            }
            else
            {
                home = entity.Position;
            }

            _immutableHomes[unit] = home;
        }

        if (!_homes.ContainsKey(unit))
        {
            _homes[unit] = home;
        }
        homePoint = new PlanarPoint(home.X, home.Y);
        _arbitrator.SetHome(unit, homePoint);
        return true;
    }

    /// <summary>
    /// In a session the tick is relative to the session base, rounded and clamped at 0. For
    /// example, an event tick of 105.6 with a base of 100 gives 6, and 98 gives 0.
    /// </summary>
    private int ResolveUiOpTick(double eventTick)
    {
        if (_completion != null)
        {
            return Math.Max(0, (int)Math.Round(eventTick - _timelineBaseTick));
        }

        // ADHOC 不经 timeline；为每次 submit 生成独立 ID，保证同目标并发命令共存。
        return unchecked((int)((Godot.Time.GetTicksUsec() * 60UL / 1_000_000UL) & 0x7fffffff));
    }

    private void AdvanceTracksAndSync(double targetTick)
    {
        // 只做数值 Max，时钟单调不回退。
        if (!TimelineMath.IsFinite(targetTick))
        {
            return;
        }

        _monotonicTick = Math.Max(_monotonicTick, targetTick);
        // Rebound units are pruned before the early return, so stale state is cleared even when
        // nothing is tracked.
        PruneReboundEntities();

        if (_arbitrator.TrackedUnitCount == 0
            && _transientFx.Count == 0
            && _touchedUnits.Count == 0)
        {
            return;
        }

        // Boundary events are handled before the visual sync, so units see the track state after
        // the boundary has passed.
        var boundaryEvents = _arbitrator.AdvanceToTick(_monotonicTick);
        for (var i = 0; i < boundaryEvents.Count; i++)
        {
            HandleBoundaryEvent(boundaryEvents[i]);
        }

        // The loop runs over a snapshot, so the set may change during sync without breaking the
        // iteration.
        foreach (var unit in _touchedUnits.ToArray())
        {
            SyncTrackUnitVisuals(unit);
        }

        // Transient effects are sampled at the same forward-only tick as the tracks, and the
        // persistent flag is refreshed last.
        SampleTransientFx(_monotonicTick);
        RefreshTrackPersistentFlag();
    }
}
