/*
 * Drives the clip-level visuals of timeline playback. Before playback, it sorts the ops that carry
 * component clips into ready ones and ones that must fall back, and it starts a background warm-up
 * for any sources that are not local. Actor images come from the op's asset, or for component
 * assets from the unit's actor definition and then its base model. Tint, pose and scale ops record
 * state in the material state against a shared material clock, and that state is pushed onto the
 * resolved unit node. Link and attach ops update their renderer or tracker, and per-frame
 * processing is turned on while anything persistent remains.
 */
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
    /// <summary>
    /// Recomputed from the material state after each tick and each clear. When it is false and
    /// every material, pose and scale cache is empty, TickMaterialAndPose returns without doing any
    /// work.
    /// </summary>
    private bool _materialHasPersistent;
    /// <summary>
    /// Refreshed after every link and attach op. When it is true, processing is switched on so
    /// links and attach visuals keep updating each frame.
    /// </summary>
    private bool _linkBadgeHasPersistent;
    private bool _trackHasPersistent;
    private bool _hudIndicatorHasPersistent;
    private bool _cameraAfterimageHasPersistent;
    private BattleHudIndicatorsController? _hudIndicators;

    private const float RoleBadgeBaseScale = 0.78f;
    private const float RoleBadgeBaseHeightPx = 54f;
    private const float RoleBadgeHeadBaseLiftPx = 12f;
    private const float RoleBadgeStackGapPx = 4f;
    private const float RoleBadgePulseBoost = 0.22f;
    private const float PulseSpriteBasePx = 46f;
    private const float PulseSpriteExpandPx = 82f;

    // 单位连线渲染器。
    private BattleUnitLinkRenderer? _linkRenderer;

    // Unit material / pose 的 shader 路径
    private const string MaterialShaderPath = "res://client/shaders/battle_unit_material.gdshader";

    // Cached shader resource
    private static Godot.Shader? _materialShader;

    // Warn-once flag for the shader load failure
    private static bool _materialShaderWarned;

    // Last clock observed for dt computation (microseconds)
    private ulong _materialLastClockUsec;

    // Accumulated clock seconds (monotonic)
    private double _materialClockSeconds;

    private const double FlashAfterimageDurationTicks = 18.0;

    // Timeline-driven monotonic tick.

    // Base timeline tick to subtract when feeding the flash-afterimage iterator.


    // Env 环境控制器状态。
    private BattleEnvController? _envController;
    private bool _envHasPersistent;
    private int? _envStartedOpTick;
    private int _fieldTurnTimeoutDeltaSec;
    private int _activeFieldSkillId;
    private int _activeFieldBopen;

    // 战斗语音队列。

    private string? _battleId;

    /// <summary>
    /// 暂存的 AfterAction 快照，等 battle_timeline_start 后再应用。
    /// </summary>
    private BattleVisualSnapshotDto? _deferredAfterActionSnapshot;

    /// <summary>
    /// 最近一次 snapshot 应用结果。
    /// </summary>
    private SnapshotApplyResult? _lastResult;

    private bool _battleLifecycleSubscribed;

    // 镜头与残影栈控制器 + 状态
    private BattleCameraCueController? _cameraController;
    private BattleAfterimageController? _afterimageController;
    private bool _wasTimelinePlaying;

    // QTE pin 在单位 sprite 上方的最小/最大宽度与文字缩放比
    private const float PinMinWidthPx = 136f;
    private const float PinMaxWidthPx = 280f;
    private const float PinBaseWidthPx = 92f;
    private const float PinCharWidthPx = 14f;
    private const float GenericGaugeLiftPx = 56f;
    private const float HuanMoFxFps = 12f;

    // QTE/Intent pin — standalone official rich-text bubble above the unit actor.
    private OfficialBattleIntentPin? _qtePin;
    private int? _qteStartedOpTick;
    private bool _schoolQteHasPersistent;

    // 技能预览特效
    private const double MountFrameRateHz = 10.0;
    private const double AvatarEffectFrameRateHz = 15.0;
    private const float AvatarHeadLiftPx = 10.0f;
    private const float FrameSlotLiftPx = 4f;

    // 技能预览状态
    private static Lordemex.SharedLogic.Presentation.SkillSkinIndex? _sharedSkinIndex;
    private static bool _sharedPackProbeAttempted;
    private int? _avatarStartedOpTick;
    private bool _indexInitialized;
    private bool _missingCatalogLogged;
    private bool _skinMountHasPersistent;

    /// <summary>
    /// An op plays its component clips only when it has a component_clips field and
    /// PrepareComponentsAsync did not put it in _unreadyComponentOps, either because a source was
    /// missing or because preparing a source threw.
    /// </summary>
    private bool UseComponents(TimelineOp op)
        => op.Fields.ContainsKey("component_clips") && !_unreadyComponentOps.Contains(op);

    /// <summary>
    /// Clips are keyed by the direction as a decimal string, so direction 3 reads property "3".
    /// GetProperty throws if that direction is absent.
    /// </summary>
    private static JsonElement ComponentClip(TimelineOp op, int direction)
        => op.Fields["component_clips"].GetProperty(direction.ToString());

    /// <summary>
    /// Every source of every direction's clip is registered, and the distinct ids are collected
    /// with ordinal comparison. A source shared by several directions is therefore checked and
    /// prepared only once.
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
        // Clearing first makes the unready set describe only this timeline, so ops from a previous
        // timeline never linger in it.
        _unreadyComponentOps.Clear();
        var missingSources = new HashSet<string>(StringComparer.Ordinal);
        var preparable = new List<(TimelineOp Op, string[] Shas)>();
        // Each op with component clips lands in exactly one bucket: unready if any of its sources
        // is not local, otherwise preparable together with its source list.
        foreach (TimelineOp op in timeline.Ops.Where(op => op.Fields.ContainsKey("component_clips")))
        {
            var shas = CollectClipShas(op);
            var missing = shas.Where(sha => !OfficialComponentRuntime.IsSourceLocallyAvailable(sha)).ToArray();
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

        // The warm-up task is started and not awaited, so preparation goes on at once. Nothing
        // here takes these ops out of the unready set, so they keep their fallback for this
        // timeline even if the download finishes mid-battle.
        if (missingSources.Count > 0)
        {
            // Best-effort — eine fehlende Source darf den Kampf nicht blockieren.
            WarmMissingTimelineSourcesAsync(missingSources.ToArray());
        }

        // Sources are prepared one at a time in op order. The first exception marks that op
        // unready and skips its remaining sources, while later ops are still tried.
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

    /// <summary>
    /// Missing sources are downloaded in parallel and then prepared one by one. Any exception, from
    /// a single download or a prepare, ends the whole warm-up and is only logged.
    /// </summary>
    private static async Task WarmMissingTimelineSourcesAsync(string[] shas)
    {
        // Best-effort — ein fehlgeschlagenes PreWarm darf weder Timeline noch Battle blockieren.
        try
        {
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
        // Assets whose id starts with "components:" are not looked up through Images; they resolve
        // through the unit's own actor clips instead.
        var asset = S(op, "asset_id");
        return asset.StartsWith("components:", StringComparison.Ordinal)
            ? FallbackUnitImages(op, direction)
            : Images(asset, false, direction, false);
    }

    /// <summary>
    /// Tries three sources in order: the candidate clip names in the unit's actor definition, then
    /// the definition's first clip, then the base model's handle for the action. The first valid
    /// decode wins, and if none is valid the method throws, so callers get either a usable entry or
    /// an exception.
    /// </summary>
    private WasAnimCache.Entry FallbackUnitImages(TimelineOp op, int direction)
    {
        var unit = I(op, "unit");
        var battleEntity = Unit(unit);
        // A missing or null action becomes the empty string, which leaves only the idle clip as a
        // candidate.
        var action = op.Fields.TryGetValue("action", out var value) ? value.GetString() ?? "" : "";
        try
        {
            var actor = Lordemex.Client.Battle.Visual.OfficialActorDefinition.Load(battleEntity);
            // The name is widened to its family before idle. For example, "rushb" tries ["rushb",
            // "rush", Idle], "attackc" tries ["attackc", "attack", Idle], "cast" tries ["cast",
            // Idle], and an empty action tries only [Idle].
            var candidates = action == "rusha" || action == "rushb"
                ? new[] { action, "rush", actor.Idle }
                : action is "attacka" or "attackb" or "attackc" or "attackd" or "attacke" or "attackf"
                    ? new[] { action, "attack", actor.Idle }
                    : string.IsNullOrEmpty(action) ? new[] { actor.Idle } : new[] { action, actor.Idle };
            foreach (var name in candidates)
            {
                // Names that are empty, including an empty Idle, or that are absent from the
                // definition's actions are skipped.
                if (string.IsNullOrEmpty(name) || !actor.Actions.TryGetValue(name, out var clip))
                    continue;
                // The direction is wrapped into the clip's range even when negative. For example,
                // direction -1 with 4 directions gives ((-1 % 4) + 4) % 4 = 3. A clip that
                // declares 0 directions always uses rotation 0.
                var rotation = clip.Directions > 0 ? ((direction % clip.Directions) + clip.Directions) % clip.Directions : 0;
                var resolved = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(clip.ImagePath)), rotation);
                if (resolved.IsValid) return resolved;
            }
            // If no candidate decodes validly, the first clip in the definition's action
            // collection is used rather than nothing.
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
            // A failure to load the definition or decode a clip is only logged, so the base-model
            // attempt below still runs.
            GameLog.W($"[Timeline.ACTOR_FALLBACK] unit={unit} action={action} reason={ex.Message}");
        }
        // The entity key is preferred over the model key. The base model is addressed with eight
        // directions, so direction -3 maps to ((-3 % 8) + 8) % 8 = 5.
        if (BaseModelHd.TryGetView(battleEntity.EntityKey ?? battleEntity.ModelKey, out var view)
            && BaseModelHd.TryResolveActionHandle(view, action, out var handle, false, false))
        {
            var resolved = WasAnimCache.GetOrDecodeHandle(handle, ((direction % 8) + 8) % 8);
            if (resolved.IsValid) return resolved;
        }
        throw new InvalidOperationException($"[Timeline.FALLBACK_MISSING] unit={unit} model={battleEntity.ModelKey} action={action}");
    }

    private void ApplyUnitTintOp(TimelineOp op)
    {
        // The material clock advances before the op is applied, so the op's start time and the later
        // evaluation share the same time base.
        var clockSec = AdvanceMaterialClockSeconds();
        var unit = _materialState.ApplyTintOp(op, clockSec);
        // ApplyTintOp returns the affected unit id. Zero or a negative value means the op touched
        // no unit, so nothing is synced or logged.
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        // The node is updated right away with the same clock value the op was stamped with,
        // instead of waiting for the next TickMaterialAndPose.
        SyncTintForUnit(unit, unitEntity, clockSec);
        RefreshMaterialPersistentFlag();

        var active = _materialState.GetActiveTint(unit);
        // When no tint layer remains active, the log shows mode None and priority 0.
        GameLog.I($"[Timeline.PAN02_TINT] unit={unit} active_mode={active?.Mode ?? BattleUnitMaterialMode.None} priority={active?.Priority ?? 0} layers={_materialState.GetTintLayerCount(unit)}");
    }

    private void ApplyUnitPoseOp(TimelineOp op)
    {
        // Same flow as the tint op, except that SyncPoseForUnit takes no clock value.
        var clockSec = AdvanceMaterialClockSeconds();
        var unit = _materialState.ApplyPoseOp(op, clockSec);
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        SyncPoseForUnit(unit, unitEntity);
        RefreshMaterialPersistentFlag();

        var pose = _materialState.GetActivePose(unit);
        // Without a pose override the log reports idle with looping on.
        GameLog.I($"[Timeline.PAN02_POSE] unit={unit} pose={pose?.Pose ?? "idle"} loop={pose?.Loop ?? true} override={pose != null}");
    }

    private void ApplyUnitScaleOp(TimelineOp op)
    {
        var clockSec = AdvanceMaterialClockSeconds();
        var unit = _materialState.ApplyScaleOp(op, clockSec);
        if (unit <= 0) return;

        var unitEntity = _resolve(unit);
        SyncScaleForUnit(unit, unitEntity, clockSec);
        RefreshMaterialPersistentFlag();

        // Scale is evaluated at the same clock value used for the sync, so the logged value
        // matches what was just applied.
        var (sx, sy, hasOverride) = _materialState.EvaluateScale(unit, clockSec);
        GameLog.I($"[Timeline.PAN02_SCALE] unit={unit} scale=({sx:F3},{sy:F3}) override={hasOverride}");
    }

    /// <summary>
    /// 推进材质、姿态与缩放状态。
    /// </summary>
    private void TickMaterialAndPose(int tick)
    {
        // When nothing is persistent and no unit has a cached material, applied pose or scale, the
        // tick returns before the material clock is advanced.
        if (!_materialHasPersistent
            && _modelMaterials.Count == 0
            && _actorMaterials.Count == 0
            && _appliedPoses.Count == 0
            && _scaledUnits.Count == 0)
        {
            return;
        }

        var clockSec = AdvanceMaterialClockSeconds();
        // Units are gathered from every place that may hold state: units whose state changed this
        // tick, every tracked unit, and every unit with a cached material, pose or scale. A unit
        // whose override just ended is therefore synced once more.
        var affectedUnits = new HashSet<int>(_materialState.Tick(clockSec));
        foreach (var trackedUnit in _materialState.GetTrackedUnits())
            affectedUnits.Add(trackedUnit);
        foreach (var unit in _modelMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _actorMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _appliedPoses.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _scaledUnits)
            affectedUnits.Add(unit);

        foreach (var unit in affectedUnits)
        {
            var unitEntity = _resolve(unit);
            // A unit whose node is gone, invalid or queued for deletion has its caches and state
            // dropped instead of being synced, so the freed node is not touched again.
            if (unitEntity == null || !GodotObject.IsInstanceValid(unitEntity) || unitEntity.IsQueuedForDeletion())
            {
                PurgeMaterialUnitCaches(unit);
                _materialState.ClearUnit(unit);
                continue;
            }

            SyncTintForUnit(unit, unitEntity, clockSec);
            SyncPoseForUnit(unit, unitEntity);
            SyncScaleForUnit(unit, unitEntity, clockSec);
        }

        // The flag is recomputed last, after Tick has had the chance to expire states.
        _materialHasPersistent = _materialState.HasAnyActiveState;
    }

    /// <summary>
    /// 清理单位的材质、姿态与缩放状态并恢复其显示。
    /// </summary>
    private void ClearMaterialUnitState(int unit)
    {
        // State is cleared before restoring, and restoring happens only for a live node. The
        // caches are purged either way.
        _materialState.ClearUnit(unit);
        // A null _resolve is tolerated here, so clearing works even when no resolver is set.
        var unitEntity = _resolve != null ? _resolve(unit) : null;
        if (unitEntity != null && GodotObject.IsInstanceValid(unitEntity) && !unitEntity.IsQueuedForDeletion())
        {
            RestoreTintForUnit(unit, unitEntity);
            RestorePoseForUnit(unit, unitEntity);
            RestoreScaleForUnit(unit, unitEntity);
        }
        PurgeMaterialUnitCaches(unit);
        _materialHasPersistent = _materialState.HasAnyActiveState;
    }

    /// <summary>
    /// 清理全部单位的材质、姿态与缩放状态并恢复其显示。
    /// </summary>
    private void ClearAllMaterialStates()
    {
        // This set is wider than the one in TickMaterialAndPose: units with saved model bases or
        // shadow keys are included too, so they are restored as well.
        var affectedUnits = new HashSet<int>(_materialState.GetTrackedUnits());
        foreach (var unit in _modelMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _actorMaterials.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _appliedPoses.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _scaledUnits)
            affectedUnits.Add(unit);
        foreach (var unit in _savedModelBases.Keys)
            affectedUnits.Add(unit);
        foreach (var unit in _unitShadowKeys.Keys)
            affectedUnits.Add(unit);

        foreach (var unit in affectedUnits)
        {
            var unitEntity = _resolve != null ? _resolve(unit) : null;
            if (unitEntity != null && GodotObject.IsInstanceValid(unitEntity) && !unitEntity.IsQueuedForDeletion())
            {
                RestoreTintForUnit(unit, unitEntity);
                RestorePoseForUnit(unit, unitEntity);
                RestoreScaleForUnit(unit, unitEntity);
            }
        }

        // The caches are emptied only after the restore loop has run for every unit. The clock
        // fields return to 0 together with the state.
        _materialState.ClearAll();
        _modelMaterials.Clear();
        _savedModelMaterials.Clear();
        _actorMaterials.Clear();
        _savedActorMaterials.Clear();
        _appliedPoses.Clear();
        _savedForceLoops.Clear();
        _hiddenIdleActors.Clear();
        _scaledUnits.Clear();
        _savedModelBases.Clear();
        _unitShadowKeys.Clear();
        _savedShadowBases.Clear();
        _materialLastClockUsec = 0;
        _materialClockSeconds = 0;
        _materialHasPersistent = false;
    }

    /// <summary>
    /// 处理战斗、连接相关的逻辑流程。
    /// </summary>
    private void ApplyBattleLinkOp(TimelineOp op)
    {
        var payload = op.ReadPayload<BattleLinkOpPayload>();
        // 兼容协议约定：当 fields.remove=true 时覆盖 payload.Clear。
        var normalized = TryReadLinkBadgeBool(op, "remove") && !payload.Clear
            ? payload with { Clear = true }
            : payload;
        // The cursor's current tick is preferred over the op's own time, so a late-applied op
        // starts at the playback position. Without a cursor, op.T is used.
        var tick = _cursor?.Tick ?? op.T;
        var nowUsec = Time.GetTicksUsec();
        // Removal never creates a renderer. With no live renderer there is nothing to clear, and
        // only the persistent flag is refreshed.
        if (BattleLinkLifecycleTracker.IsRemovePayload(normalized))
        {
            if (_linkRenderer != null && GodotObject.IsInstanceValid(_linkRenderer))
            {
                var removeResult = _linkRenderer.UpsertOrClear(
                    normalized, tick, _resolve, IsUnitTerminal, nowUsec, SpeedMultiplier);
                GameLog.I($"[Timeline.PAN03_LINK] op=clear id='{normalized.LinkId}' src={normalized.SourceUnit} dst={normalized.TargetUnit} removed={removeResult.RemovedLinkIds.Count}");
            }
            RefreshLinkBadgeHasPersistent();
            return;
        }
        // If no renderer can be obtained, the link is dropped, but the flag is still refreshed.
        var renderer = EnsureLinkRenderer();
        if (renderer == null)
        {
            RefreshLinkBadgeHasPersistent();
            return;
        }

        var mutation = renderer.UpsertOrClear(
            normalized, tick, _resolve, IsUnitTerminal, nowUsec, SpeedMultiplier);
        RefreshLinkBadgeHasPersistent();
        // Processing is switched on when something persistent remains; nothing here switches it
        // off.
        if (_linkBadgeHasPersistent) SetProcess(true);
        GameLog.I($"[Timeline.PAN03_LINK] op=upsert id='{mutation.UpsertedLink?.LinkId ?? normalized.LinkId}' src={normalized.SourceUnit} dst={normalized.TargetUnit} style='{normalized.Style}' dur={normalized.DurationTicks} active={renderer.ActiveLinkCount}");
    }

    /// <summary>
    /// 处理单位挂件的挂载与移除。
    /// </summary>
    private void ApplyUnitAttachOp(TimelineOp op)
    {
        var payload = op.ReadPayload<UnitAttachOpPayload>();
        var normalized = TryReadLinkBadgeBool(op, "remove") && !payload.Clear
            ? payload with { Clear = true }
            : payload;
        var tick = _cursor?.Tick ?? op.T;
        // duration_ticks wins over pulse_ticks, and 0 is used when neither field is present. For
        // example, only pulse_ticks=24 gives 24.
        var durationTicks = TryReadLinkBadgeInt(op, "duration_ticks") ?? TryReadLinkBadgeInt(op, "pulse_ticks") ?? 0;
        var assetId = TryReadOptionalString(op, "asset_id");
        var nowUsec = Time.GetTicksUsec();
        var mutation = _attachTracker.Apply(normalized, tick, durationTicks);
        // Every attach id the tracker reports as removed has its visual released before any new
        // visual is built.
        foreach (var removedId in mutation.RemovedAttachIds)
            ReleaseAttachVisual(removedId, true);

        var attach = mutation.UpsertedAttach;
        if (attach != null)
        {
            var host = _resolve(attach.HostUnit);
            // When the host is dead or invalid, the attach is taken out of the tracker and its
            // visual released, so no attach survives without a host.
            if (!IsUnitAliveAndValid(host, attach.HostUnit))
            {
                _attachTracker.RemoveAttach(attach.AttachId);
                ReleaseAttachVisual(attach.AttachId, false);
            }
            else
            {
                // Any older visual under the same id is released first, so upserting an existing
                // id does not leave two sprites.
                ReleaseAttachVisual(attach.AttachId, false);
                var visual = new AttachVisual
                {
                    State = attach,
                    StartedUsec = nowUsec,
                    PulseDurationSec = (attach.DurationTicks > 0 ? attach.DurationTicks : 36) / 60.0,
                };
                // Only non-pulse attaches that name a child unit move that child.
                if (!attach.IsEventPulse && attach.ChildUnit != 0)
                {
                    var child = _resolve(attach.ChildUnit);
                    if (!IsUnitAliveAndValid(child, attach.ChildUnit))
                    {
                        // A dead child drops the attach and returns early, before any visual is
                        // stored or processing is enabled.
                        _attachTracker.RemoveAttach(attach.AttachId);
                        RefreshLinkBadgeHasPersistent();
                        return;
                    }
                    // The child's position is saved only the first time, so repeated upserts keep
                    // the original position rather than one that was already moved.
                    if (!_attachedChildOriginalPos.ContainsKey(attach.ChildUnit))
                        _attachedChildOriginalPos[attach.ChildUnit] = child.Position;
                    PositionAttachedChild(host, child, attach);
                }
                SpawnAttachPulseSprite(visual, host, assetId);
                // The visual is stored after its pulse sprite is spawned, replacing any entry with
                // the same id.
                _attachVisuals[attach.AttachId] = visual;
                GameLog.I($"[Timeline.PAN03_ATTACH] op=upsert id='{attach.AttachId}' host={attach.HostUnit} child={attach.ChildUnit} anchor='{attach.Anchor}' pulse={attach.IsEventPulse} dur={attach.DurationTicks}");
            }
        }
        else if (mutation.RemovedAttachIds.Count > 0)
        {
            GameLog.I($"[Timeline.PAN03_ATTACH] op=clear id='{normalized.AttachId}' removed={mutation.RemovedAttachIds.Count}");
        }

        RefreshLinkBadgeHasPersistent();
        if (_linkBadgeHasPersistent) SetProcess(true);
    }
}
