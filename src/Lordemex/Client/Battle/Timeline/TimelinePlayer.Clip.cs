using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

[ScriptPath("res://client/scripts/Battle/timeline/TimelinePlayer.cs")]
public partial class TimelinePlayer : Node
{
    private Func<int, string, Vector2, bool, bool>? _spawnVisual;
    private Action<int>? _removeVisual;
    private Action<int>? _removeBattlePet;
    private Action<int>? _removeFadedPet;
    private Func<int, bool>? _spawnBattlePet;
    private TimelineCursor? _cursor;
    private ulong _started;
    private double _playbackSeconds;
    private bool _awaitingFirstProcessFrame;
    private bool _isPreparingPlayback;
    private ColorRect? _background;
    private TimelineOp? _backgroundTail;
    private ulong _backgroundTailStarted;
    private static FontFile? _officialSong;
    private OfficialRichText? _castNotice;
    private Vector2 _castNoticeAnchor;
    private ulong _castNoticeUntil;
    private bool _pan02HasPersistent;
    private bool _pan03HasPersistent;
    private bool _pan04HasPersistent;
    private bool _pan05HasPersistent;
    private bool _pan10HasPersistent;
    private BattleHudIndicatorsController? _pan05HudIndicators;

    private const float Pan03RoleBadgeBaseScale = 0.78f;
    private const float Pan03RoleBadgeBaseHeightPx = 54f;
    private const float Pan03RoleBadgeHeadBaseLiftPx = 12f;
    private const float Pan03RoleBadgeStackGapPx = 4f;
    private const float Pan03RoleBadgePulseBoost = 0.22f;
    private const float Pan03PulseSpriteBasePx = 46f;
    private const float Pan03PulseSpriteExpandPx = 82f;

    // PAN-03 单位连线渲染器。
    private BattleUnitLinkRenderer? _pan03LinkRenderer;

    // PAN-02 unit material / pose 的 shader 路径
    private const string Pan02MaterialShaderPath = "res://client/shaders/battle_unit_material.gdshader";

    // PAN-02 cached shader resource
    private static Godot.Shader? _pan02MaterialShader;

    // PAN-02 warn-once flag for the shader load failure
    private static bool _pan02ShaderWarned;

    // PAN-02 last clock observed for dt computation (microseconds)
    private ulong _pan02LastClockUsec;

    // PAN-02 accumulated clock seconds (monotonic)
    private double _pan02ClockSeconds;

    private const double Pan04FlashAfterimageDurationTicks = 18.0;

    // PAN-04 timeline-driven monotonic tick.

    // PAN-04 base timeline tick to subtract when feeding the flash-afterimage iterator.


    // PAN-07 Env 环境控制器状态。
    private BattleEnvController? _pan07EnvController;
    private bool _pan07HasPersistent;
    private int? _pan07StartedOpTick;
    private int _fieldTurnTimeoutDeltaSec;
    private int _activeFieldSkillId;
    private int _activeFieldBopen;

    // PAN-08 战斗语音队列。

    private string? _pan09BattleId;

    /// <summary>
    /// 暂存的 AfterAction 快照，等 battle_timeline_start 后再应用。
    /// </summary>
    private BattleVisualSnapshotDto? _pan09DeferredAfterActionSnapshot;

    /// <summary>
    /// 最近一次 snapshot 应用结果。
    /// </summary>
    private Pan09SnapshotApplyResult? _pan09LastResult;

    private bool _pan09BattleLifecycleSubscribed;

    // PAN-10 镜头与残影栈控制器 + 状态
    private BattleCameraCueController? _pan10CameraController;
    private BattleAfterimageController? _pan10AfterimageController;
    private bool _pan10WasTimelinePlaying;

    // QTE pin 在单位 sprite 上方的最小/最大宽度与文字缩放比
    private const float Pan11PinMinWidthPx = 136f;
    private const float Pan11PinMaxWidthPx = 280f;
    private const float Pan11PinBaseWidthPx = 92f;
    private const float Pan11PinCharWidthPx = 14f;
    private const float Pan11GenericGaugeLiftPx = 56f;
    private const float Pan11HuanMoFxFps = 12f;

    // PAN-11 QTE/Intent pin — standalone official rich-text bubble above the unit actor.
    private OfficialBattleIntentPin? _pan11QtePin;
    private int? _pan11QteStartedOpTick;
    private bool _pan11HasPersistent;

    // PAN-12 子系统：技能预览特效
    private const double Pan12MountFrameRateHz = 10.0;
    private const double Pan12AvatarEffectFrameRateHz = 15.0;
    private const float Pan12AvatarHeadLiftPx = 10.0f;
    private const float Pan12FrameSlotLiftPx = 4f;

    // PAN-12 技能预览状态
    private static Lordemex.SharedLogic.Presentation.Pan12SkillSkinIndex? _pan12SharedSkinIndex;
    private static bool _pan12SharedPackProbeAttempted;
    private int? _pan12AvatarStartedOpTick;
    private bool _pan12IndexInitialized;
    private bool _pan12MissingCatalogLogged;
    private bool _pan12HasPersistent;

    /// <summary>
    /// An op uses component art only when it carries component_clips and preparation did not mark
    /// it unready; otherwise rendering falls back to model images.
    /// </summary>
    private bool UseComponents(TimelineOp op)
        => op.Fields.ContainsKey("component_clips") && !_unreadyComponentOps.Contains(op);

    /// <summary>
    /// Clips are keyed by the direction as a decimal string, so a direction with no entry makes
    /// GetProperty throw.
    /// </summary>
    private static JsonElement ComponentClip(TimelineOp op, int direction)
        => op.Fields["component_clips"].GetProperty(direction.ToString());

    /// <summary>
    /// Registering each source yields its sha; the ordinal set drops duplicates shared between
    /// directions, so each source is prepared once.
    /// </summary>
    private static string[] CollectClipShas(TimelineOp op)
    {
        var shas = new HashSet<string>(StringComparer.Ordinal);
        foreach (var clip in op.Fields["component_clips"].EnumerateObject())
            foreach (var source in clip.Value.GetProperty("Sources").EnumerateArray())
                shas.Add(OfficialComponentRuntime.RegisterSource(source));
        return shas.ToArray();
    }

    private async Task PrepareComponentsAsync(ActionTimeline timeline)
    {
        // Unready ops from a previous timeline are dropped first, since the set is keyed by op and
        // would otherwise keep stale entries.
        _unreadyComponentOps.Clear();
        var missingSources = new HashSet<string>(StringComparer.Ordinal);
        var preparable = new List<(TimelineOp Op, string[] Shas)>();
        foreach (TimelineOp op in timeline.Ops.Where(op => op.Fields.ContainsKey("component_clips")))
        {
            var shas = CollectClipShas(op);
            var missing = shas.Where(sha => !OfficialComponentRuntime.IsSourceLocallyAvailable(sha)).ToArray();
            // One missing source makes the whole op unready; ops are never played with partial
            // component art.
            if (missing.Length > 0)
            {
                _unreadyComponentOps.Add(op);
                foreach (var sha in missing)
                    missingSources.Add(sha);
            }
            else
            {
                preparable.Add((op, shas));
            }
        }

        if (missingSources.Count > 0)
        {
            // Best-effort — eine fehlende Source darf den Kampf nicht blockieren.
            WarmMissingTimelineSourcesAsync(missingSources.ToArray());
        }

        // Sources are prepared one after another; the first failure marks the op unready and skips
        // its remaining shas.
        foreach (var (op, shas) in preparable)
        {
            foreach (var sha in shas)
            {
                try
                {
                    await OfficialComponentRuntime.Sources.PrepareAsync(sha);
                }
                catch (Exception ex)
                {
                    _unreadyComponentOps.Add(op);
                    GameLog.W($"[Timeline.COMPONENTS_FALLBACK] sha={sha} reason={ex.Message}");
                    break;
                }
            }
        }
    }

    private static async Task WarmMissingTimelineSourcesAsync(string[] shas)
    {
        // Best-effort — ein fehlgeschlagenes PreWarm darf weder Timeline noch Battle blockieren.
        try
        {
            // All downloads run in parallel, then preparation runs in sequence; any single failure
            // ends the whole warm-up with one warning.
            await Task.WhenAll(shas.Select(sha => OfficialComponentRuntime.EnsureSourceAvailableAsync(sha)));
            foreach (var sha in shas)
                await OfficialComponentRuntime.Sources.PrepareAsync(sha);
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.COMPONENTS_WARM] deferred reason={ex.Message}");
        }
    }

    /// <summary>
    /// Liefert die Bilder fuer den Actor; Komponenten-Assets nutzen den Modellfallback.
    /// </summary>
    private WasAnimCache.Entry ActorImages(TimelineOp op, int direction)
    {
        var asset = S(op, "asset_id");
        // Assets prefixed "components:" have no direct image, so the unit's model fallback
        // supplies frames.
        return asset.StartsWith("components:", StringComparison.Ordinal)
            ? FallbackUnitImages(op, direction)
            : Images(asset, false, direction, false);
    }

    private WasAnimCache.Entry FallbackUnitImages(TimelineOp op, int direction)
    {
        var unit = I(op, "unit");
        var battleEntity = Unit(unit);
        var action = op.Fields.TryGetValue("action", out var value) ? value.GetString() ?? "" : "";
        try
        {
            var actor = Lordemex.Client.Battle.Visual.OfficialActorDefinition.Load(battleEntity);
            // Candidates are tried in order: the exact action, then its family ("rush" for
            // rusha/rushb, "attack" for attacka..attackf), then the actor's idle; an empty action
            // goes straight to idle.
            var candidates = action == "rusha" || action == "rushb"
                ? new[] { action, "rush", actor.Idle }
                : action is "attacka" or "attackb" or "attackc" or "attackd" or "attacke" or "attackf"
                    ? new[] { action, "attack", actor.Idle }
                    : string.IsNullOrEmpty(action) ? new[] { actor.Idle } : new[] { action, actor.Idle };
            foreach (var name in candidates)
            {
                if (string.IsNullOrEmpty(name) || !actor.Actions.TryGetValue(name, out var clip))
                    continue;
                // Normalizes a possibly negative direction into 0..Directions-1, e.g. direction -1
                // with 8 directions gives ((-1 % 8) + 8) % 8 = 7; a clip with no directions always
                // uses rotation 0.
                var rotation = clip.Directions > 0 ? ((direction % clip.Directions) + clip.Directions) % clip.Directions : 0;
                var resolved = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(clip.ImagePath)), rotation);
                if (resolved.IsValid) return resolved;
            }
            // When no candidate decodes, any clip is preferred over the model view, so a unit
            // still shows something rather than vanishing.
            var firstClip = actor.Actions.Values.FirstOrDefault();
            if (firstClip != null)
            {
                var rotation = firstClip.Directions > 0 ? ((direction % firstClip.Directions) + firstClip.Directions) % firstClip.Directions : 0;
                var firstClipPath = ResourcePackRegistry.KeyFromAssetPath(firstClip.ImagePath);
                var clipResolved = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(firstClipPath), rotation);
                if (clipResolved.IsValid) return clipResolved;
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.ACTOR_FALLBACK] unit={unit} action={action} reason={ex.Message}");
        }
        if (BaseModelHd.TryGetView(battleEntity.EntityKey ?? battleEntity.ModelKey, out var view)
            && BaseModelHd.TryResolveActionHandle(view, action, out var handle, false, false))
        {
            // The model view path is indexed over eight directions, so direction -3 maps to 5 and
            // 10 maps to 2.
            var resolved = WasAnimCache.GetOrDecodeHandle(handle, ((direction % 8) + 8) % 8);
            if (resolved.IsValid) return resolved;
        }
        // Reached only when the actor clips and the model view both fail to give a valid image;
        // callers see the throw rather than a blank frame.
        throw new InvalidOperationException($"[Timeline.FALLBACK_MISSING] unit={unit} model={battleEntity.ModelKey} action={action}");
    }

    private void ApplyUnitTintOp(TimelineOp op)
    {
        // The PAN-02 clock advances before the op is applied, so the op's start time and the later
        // evaluation share the same time base.
        var clockSec = AdvancePan02ClockSeconds();
        var unit = _pan02State.ApplyTintOp(op, clockSec);
        // A unit id of zero or below means the op targeted nothing, so no sync or log follows.
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        SyncPan02TintForUnit(unit, unitEntity, clockSec);
        RefreshPan02PersistentFlag();

        var active = _pan02State.GetActiveTint(unit);
        GameLog.I($"[Timeline.PAN02_TINT] unit={unit} active_mode={active?.Mode ?? BattleUnitMaterialMode.None} priority={active?.Priority ?? 0} layers={_pan02State.GetTintLayerCount(unit)}");
    }

    private void ApplyUnitPoseOp(TimelineOp op)
    {
        var clockSec = AdvancePan02ClockSeconds();
        var unit = _pan02State.ApplyPoseOp(op, clockSec);
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        SyncPan02PoseForUnit(unit, unitEntity);
        RefreshPan02PersistentFlag();

        var pose = _pan02State.GetActivePose(unit);
        GameLog.I($"[Timeline.PAN02_POSE] unit={unit} pose={pose?.Pose ?? "idle"} loop={pose?.Loop ?? true} override={pose != null}");
    }

    private void ApplyUnitScaleOp(TimelineOp op)
    {
        var clockSec = AdvancePan02ClockSeconds();
        var unit = _pan02State.ApplyScaleOp(op, clockSec);
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        SyncPan02ScaleForUnit(unit, unitEntity, clockSec);
        RefreshPan02PersistentFlag();

        var (sx, sy, hasOverride) = _pan02State.EvaluateScale(unit, clockSec);
        GameLog.I($"[Timeline.PAN02_SCALE] unit={unit} scale=({sx:F3},{sy:F3}) override={hasOverride}");
    }

    /// <summary>
    /// 推进 PAN-02 材质、姿态与缩放状态。
    /// </summary>
    private void TickPan02MaterialAndPose(int tick)
    {
        // Skips all work when nothing is active and no unit holds an altered material, pose or
        // scale, keeping idle frames cheap.
        if (!_pan02HasPersistent
            && _pan02ModelMaterials.Count == 0
            && _pan02ActorMaterials.Count == 0
            && _pan02AppliedPoses.Count == 0
            && _pan02ScaledUnits.Count == 0)
        {
            return;
        }

        var clockSec = AdvancePan02ClockSeconds();
        // Units are gathered from the state and every cache, so a unit whose effect just ended is
        // still synced once and restored to its base look.
        var affectedUnits = new HashSet<int>(_pan02State.Tick(clockSec));
        foreach (var trackedUnit in _pan02State.GetTrackedUnits())
            affectedUnits.Add(trackedUnit);
        foreach (var unit in _pan02ModelMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02ActorMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02AppliedPoses.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02ScaledUnits)
            affectedUnits.Add(unit);

        foreach (var unit in affectedUnits)
        {
            var unitEntity = _resolve(unit);
            // A freed or dying entity cannot be restored; its caches and state are dropped so
            // later ticks no longer visit it.
            if (unitEntity == null || !GodotObject.IsInstanceValid(unitEntity) || unitEntity.IsQueuedForDeletion())
            {
                PurgePan02UnitCaches(unit);
                _pan02State.ClearUnit(unit);
                continue;
            }

            SyncPan02TintForUnit(unit, unitEntity, clockSec);
            SyncPan02PoseForUnit(unit, unitEntity);
            SyncPan02ScaleForUnit(unit, unitEntity, clockSec);
        }

        // Recomputed after sync so that expired effects stop keeping the tick path alive.
        _pan02HasPersistent = _pan02State.HasAnyActiveState;
    }

    /// <summary>
    /// 清理单位的 PAN-02 状态并恢复其显示。
    /// </summary>
    private void ClearPan02UnitState(int unit)
    {
        _pan02State.ClearUnit(unit);
        // _resolve is checked here because clearing can happen before the resolver is set.
        var unitEntity = _resolve != null ? _resolve(unit) : null;
        if (unitEntity != null && GodotObject.IsInstanceValid(unitEntity) && !unitEntity.IsQueuedForDeletion())
        {
            // Restoration runs before the caches are purged, since restoring reads the saved
            // originals held in them.
            RestorePan02TintForUnit(unit, unitEntity);
            RestorePan02PoseForUnit(unit, unitEntity);
            RestorePan02ScaleForUnit(unit, unitEntity);
        }
        PurgePan02UnitCaches(unit);
        _pan02HasPersistent = _pan02State.HasAnyActiveState;
    }

    /// <summary>
    /// 清理全部单位的 PAN-02 状态并恢复其显示。
    /// </summary>
    private void ClearAllPan02States()
    {
        // Saved model bases and shadow keys are included too, so units with only saved data are
        // still restored.
        var affectedUnits = new HashSet<int>(_pan02State.GetTrackedUnits());
        foreach (var unit in _pan02ModelMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02ActorMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02AppliedPoses.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02ScaledUnits)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02SavedModelBases.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _pan02UnitShadowKeys.Keys)
            affectedUnits.Add(unit);

        foreach (var unit in affectedUnits)
        {
            var unitEntity = _resolve != null ? _resolve(unit) : null;
            if (unitEntity != null && GodotObject.IsInstanceValid(unitEntity) && !unitEntity.IsQueuedForDeletion())
            {
                RestorePan02TintForUnit(unit, unitEntity);
                RestorePan02PoseForUnit(unit, unitEntity);
                RestorePan02ScaleForUnit(unit, unitEntity);
            }
        }

        // Caches are cleared only after every live unit has been restored from them; clearing
        // first would lose the originals.
        _pan02State.ClearAll();
        _pan02ModelMaterials.Clear();
        _pan02SavedModelMaterials.Clear();
        _pan02ActorMaterials.Clear();
        _pan02SavedActorMaterials.Clear();
        _pan02AppliedPoses.Clear();
        _pan02SavedForceLoops.Clear();
        _pan02HiddenIdleActors.Clear();
        _pan02ScaledUnits.Clear();
        _pan02SavedModelBases.Clear();
        _pan02UnitShadowKeys.Clear();
        _pan02SavedShadowBases.Clear();
        // Resetting the clock makes the next advance start a fresh time base rather than compute a
        // gap from the old clock.
        _pan02LastClockUsec = 0;
        _pan02ClockSeconds = 0;
        _pan02HasPersistent = false;
    }

    /// <summary>
    /// 处理战斗、连接相关的逻辑流程。
    /// </summary>
    private void ApplyBattleLinkOp(TimelineOp op)
    {
        var payload = op.ReadPayload<BattleLinkOpPayload>();
        // 兼容协议约定：当 fields.remove=true 时覆盖 payload.Clear。
        var normalized = TryReadPan03Bool(op, "remove") && !payload.Clear
            ? payload with { Clear = true }
            : payload;
        // The cursor tick is preferred so links time from the current playback position; the op's
        // own tick is used when no cursor exists.
        var tick = _cursor?.Tick ?? op.T;
        var nowUsec = Time.GetTicksUsec();
        if (BattleLinkLifecycleTracker.IsRemovePayload(normalized))
        {
            // A clear never creates the renderer; with no renderer there are no links to remove.
            if (_pan03LinkRenderer != null && GodotObject.IsInstanceValid(_pan03LinkRenderer))
            {
                var removeResult = _pan03LinkRenderer.UpsertOrClear(
                    normalized, tick, _resolve, IsUnitTerminal, nowUsec, SpeedMultiplier);
                GameLog.I($"[Timeline.PAN03_LINK] op=clear id='{normalized.LinkId}' src={normalized.SourceUnit} dst={normalized.TargetUnit} removed={removeResult.RemovedLinkIds.Count}");
            }
            RefreshPan03HasPersistent();
            return;
        }
        var renderer = EnsurePan03LinkRenderer();
        if (renderer == null)
        {
            RefreshPan03HasPersistent();
            return;
        }

        var mutation = renderer.UpsertOrClear(
            normalized, tick, _resolve, IsUnitTerminal, nowUsec, SpeedMultiplier);
        RefreshPan03HasPersistent();
        // Processing is turned on only while something persists, so per-frame link updates run
        // just as long as needed.
        if (_pan03HasPersistent) SetProcess(true);
        GameLog.I($"[Timeline.PAN03_LINK] op=upsert id='{mutation.UpsertedLink?.LinkId ?? normalized.LinkId}' src={normalized.SourceUnit} dst={normalized.TargetUnit} style='{normalized.Style}' dur={normalized.DurationTicks} active={renderer.ActiveLinkCount}");
    }

    /// <summary>
    /// 处理单位挂件的挂载与移除。
    /// </summary>
    private void ApplyUnitAttachOp(TimelineOp op)
    {
        var payload = op.ReadPayload<UnitAttachOpPayload>();
        var normalized = TryReadPan03Bool(op, "remove") && !payload.Clear
            ? payload with { Clear = true }
            : payload;
        var tick = _cursor?.Tick ?? op.T;
        // duration_ticks wins over pulse_ticks; with neither, zero is passed to the tracker.
        var durationTicks = TryReadPan03Int(op, "duration_ticks") ?? TryReadPan03Int(op, "pulse_ticks") ?? 0;
        var assetId = TryReadOptionalString(op, "asset_id");
        var nowUsec = Time.GetTicksUsec();
        var mutation = _pan03AttachTracker.Apply(normalized, tick, durationTicks);
        foreach (var removedId in mutation.RemovedAttachIds)
            ReleasePan03AttachVisual(removedId, true);

        var attach = mutation.UpsertedAttach;
        if (attach != null)
        {
            var host = _resolve(attach.HostUnit);
            // A dead or invalid host drops the attach from the tracker as well, so it is not
            // retried on later ticks.
            if (!IsPan03UnitAliveAndValid(host, attach.HostUnit))
            {
                _pan03AttachTracker.RemoveAttach(attach.AttachId);
                ReleasePan03AttachVisual(attach.AttachId, false);
            }
            else
            {
                // Any existing visual for this id is released before a new one is built, so an
                // upsert never leaves two visuals.
                ReleasePan03AttachVisual(attach.AttachId, false);
                var visual = new Pan03AttachVisual
                {
                    State = attach,
                    StartedUsec = nowUsec,
                    PulseDurationSec = (attach.DurationTicks > 0 ? attach.DurationTicks : 36) / 60.0,
                };
                if (!attach.IsEventPulse && attach.ChildUnit != 0)
                {
                    var child = _resolve(attach.ChildUnit);
                    // A dead child aborts the whole upsert, so no pulse sprite or visual is
                    // registered for this attach.
                    if (!IsPan03UnitAliveAndValid(child, attach.ChildUnit))
                    {
                        _pan03AttachTracker.RemoveAttach(attach.AttachId);
                        RefreshPan03HasPersistent();
                        return;
                    }
                    // Only the first original position is kept, so repeated attaches of the same
                    // child still restore to where it stood before any attach.
                    if (!_pan03AttachedChildOriginalPos.ContainsKey(attach.ChildUnit))
                        _pan03AttachedChildOriginalPos[attach.ChildUnit] = child.Position;
                    PositionAttachedChild(host, child, attach);
                }
                SpawnPan03AttachPulseSprite(visual, host, assetId);
                _pan03AttachVisuals[attach.AttachId] = visual;
                GameLog.I($"[Timeline.PAN03_ATTACH] op=upsert id='{attach.AttachId}' host={attach.HostUnit} child={attach.ChildUnit} anchor='{attach.Anchor}' pulse={attach.IsEventPulse} dur={attach.DurationTicks}");
            }
        }
        else if (mutation.RemovedAttachIds.Count > 0)
        {
            GameLog.I($"[Timeline.PAN03_ATTACH] op=clear id='{normalized.AttachId}' removed={mutation.RemovedAttachIds.Count}");
        }

        RefreshPan03HasPersistent();
        if (_pan03HasPersistent) SetProcess(true);
    }
}
