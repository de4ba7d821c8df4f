/*
 * Applies server-built battle visual snapshots to the client scene, either from a cached bootstrap
 * snapshot, at the start of a timeline session, or held until the session ends. Each snapshot goes
 * through a reconciler that chooses Reject, Legacy (boss HP feedback and HUD marks only) or
 * FullAtomic, where material, link/attach/role-badge and buff-badge state is cleared and rebuilt
 * from the snapshot. Units the snapshot names that have no live entity yet and are not terminal
 * are recorded in pending collections, which TickSnapshot and EndSnapshotTimelineSession retry
 * through RetryPendingUnitVisuals. The expected order is BeginSnapshotTimelineSession,
 * TickSnapshot per tick, then EndSnapshotTimelineSession; ClearSnapshotState resets all of it.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Handles any cached bootstrap snapshot first, then the timeline's own snapshot, so a
    /// bootstrap can land before the action's snapshot is applied or deferred.
    /// </summary>
    public void BeginSnapshotTimelineSession(ActionTimeline? timeline)
    {
        // The strict pass only takes a bootstrap whose referenced units are all ready; when it
        // returns false, a second pass with requireAllReferencedUnits false is tried, and its
        // result is ignored.
        if (!TryConsumeBootstrapVisualSnapshot(requireAllReferencedUnits: true))
            _ = TryConsumeBootstrapVisualSnapshot(requireAllReferencedUnits: false);
        // A null timeline or a timeline without a snapshot ends the session start after the
        // bootstrap handling.
        var snapshot = timeline?.VisualSnapshot;
        if (snapshot == null)
            return;
        // A full snapshot timed after the action is held until EndSnapshotTimelineSession, so the
        // action's own transient visuals are not overwritten mid-play. Partial or earlier-timed
        // snapshots apply at tick 0.
        if (snapshot.IsFull == true && IsAfterActionTiming(snapshot.SnapshotTiming))
        {
            // There is a single deferred slot, so a second deferral before
            // EndSnapshotTimelineSession replaces the first snapshot, which is then never applied.
            _deferredAfterActionSnapshot = snapshot;
            GameLog.D($"[Timeline.PAN09_DEFER] battle='{snapshot.BattleId}' seq={snapshot.AuthoritativeActionSeq} " +
                      $"timing='{snapshot.SnapshotTiming}' deferred_until_end=true");
            return;
        }
        // Tick 0 places these visuals at the start of the action; the reconciler can still reject
        // the snapshot.
        ApplyFullVisualSnapshot(snapshot, tick: 0);
    }
    /// <summary>
    /// Called when the timeline finishes; it either applies the held after-action snapshot or
    /// retries visuals for units that were still pending.
    /// </summary>
    public void EndSnapshotTimelineSession()
    {
        // The slot is cleared before the apply, so the same deferred snapshot can be applied at
        // most once.
        var deferred = _deferredAfterActionSnapshot;
        _deferredAfterActionSnapshot = null;
        if (deferred != null)
        {
            ApplyFullVisualSnapshot(deferred, CurrentTick);
            // When a deferred snapshot exists, this call applies it and skips the pending retry.
            return;
        }
        RetryPendingUnitVisuals(CurrentTick);
    }
    /// <summary>
    /// The parameterless overload always uses the strict readiness check.
    /// </summary>
    public bool TryConsumeBootstrapVisualSnapshot() => TryConsumeBootstrapVisualSnapshot(requireAllReferencedUnits: true);
    /// <summary>
    /// Returns true only when a cached snapshot for the active battle passes the readiness
    /// predicate and the reconciler accepts it.
    /// </summary>
    public bool TryConsumeBootstrapVisualSnapshot(bool requireAllReferencedUnits)
    {
        // The cache is keyed by ActiveBattleId and the lambda decides per candidate whether its
        // referenced units are ready enough; a false result or a null snapshot means nothing is
        // applied.
        if (!BattleVisualCache.TryConsumeInitialVisualSnapshot(
                ActiveBattleId,
                candidate => AreSnapshotReferencedUnitsReady(candidate, requireAllReferencedUnits),
                out var snapshot)
            || snapshot == null)
            return false;
        // The battle id is adopted from the snapshot only when none is set yet, and only if the
        // normalized value is non-empty.
        if (string.IsNullOrEmpty(_battleId))
        {
            var normalized = NormalizeBattleId(snapshot.BattleId);
            if (!string.IsNullOrEmpty(normalized))
                _battleId = normalized;
        }
        // Accepted reflects the reconciler's decision, so a Reject result makes this method return
        // false even though a snapshot was taken from the cache.
        return ApplyFullVisualSnapshot(snapshot, CurrentTick).Accepted;
    }

    /// <summary>
    /// Called per tick; the peek keeps the strict consume from running when no bootstrap is cached
    /// for the active battle.
    /// </summary>
    public void TickSnapshot(int tick)
    {
        // Each tick uses the strict check, so here a bootstrap waits until all its referenced
        // units are ready.
        if (BattleVisualCache.PeekInitialVisualSnapshot(ActiveBattleId) != null)
            TryConsumeBootstrapVisualSnapshot(requireAllReferencedUnits: true);
        // Pending retries run only while some unit still has queued visuals.
        if (HasAnyPendingUnitRetries())
            RetryPendingUnitVisuals(tick);
    }
    /// <summary>
    /// Drops every queued visual that involves the given unit, for example when that unit should no
    /// longer receive late snapshot visuals.
    /// </summary>
    public void InvalidatePendingForUnit(int unitId)
    {
        // Unit 0 is ignored, matching the snapshot loops, which treat 0 as no unit.
        if (unitId == 0) return;
        _pendingMaterialExpectations.Remove(unitId);
        // Matching keys are copied with ToArray before removal, because removing from a Dictionary
        // while enumerating it throws.
        foreach (var key in _pendingRoleBadges.Keys.Where(k => k.Unit == unitId).ToArray())
            _pendingRoleBadges.Remove(key);
        // Attaches and links are dropped when the unit is at either end, host or child, source or
        // target.
        foreach (var kv in _pendingAttaches.Where(kv => kv.Value.HostUnitId == unitId || kv.Value.ChildUnitId == unitId).ToArray())
            _pendingAttaches.Remove(kv.Key);
        foreach (var kv in _pendingLinks.Where(kv => kv.Value.SourceUnitId == unitId || kv.Value.TargetUnitId == unitId).ToArray())
            _pendingLinks.Remove(kv.Key);
        foreach (var key in _pendingBuffBadges.Keys.Where(k => k.Unit == unitId).ToArray())
            _pendingBuffBadges.Remove(key);
        _pendingBubbles.Remove(unitId);
        _pendingHudIndicatorUnits.Remove(unitId);
        _pendingBossUnits.Remove(unitId);
        _pendingSchoolQteUnits.Remove(unitId);
        _pendingSkinMountUnits.Remove(unitId);
    }
    public SnapshotApplyResult ApplyFullVisualSnapshot(BattleVisualSnapshotDto snapshot)
        => ApplyFullVisualSnapshot(snapshot, CurrentTick);
    /// <summary>
    /// Runs the reconciler and dispatches on its mode; the tick is passed to the apply steps that
    /// place visuals in the timeline.
    /// </summary>
    public SnapshotApplyResult ApplyFullVisualSnapshot(BattleVisualSnapshotDto snapshot, int tick)
    {
        // The reconciler decides the mode, and its result is stored even on Reject, so
        // _lastResult always reflects the most recent attempt.
        var result = _reconciler.Reconcile(snapshot);
        _lastResult = result;
        // Any mode other than Reject, Legacy and FullAtomic falls to default and returns the
        // result without applying anything.
        switch (result.Mode)
        {
            case SnapshotApplyMode.Reject:
                GameLog.W($"[Timeline.PAN09_REJECT] reason={result.RejectReason} diag='{result.Diagnostic}'");
                return result;
            // Legacy mode applies only the partial subset and leaves other current visuals
            // untouched.
            case SnapshotApplyMode.Legacy:
                if (string.IsNullOrEmpty(_battleId))
                    _battleId = NormalizeBattleId(result.BattleId);
                ApplyLegacyPartialSnapshotInternal(snapshot, tick);
                GameLog.I($"[Timeline.PAN09_LEGACY] diag='{result.Diagnostic}' " +
                          $"suppress_replay={result.SuppressTransientReplay}");
                return result;
            // FullAtomic replaces the snapshot-driven visual state wholesale and then logs
            // per-section counts plus the number of pending items.
            case SnapshotApplyMode.FullAtomic:
                if (string.IsNullOrEmpty(_battleId))
                    _battleId = NormalizeBattleId(result.BattleId);
                ApplyFullAtomicSnapshotInternal(snapshot, result, tick);
                GameLog.I($"[Timeline.PAN09_FULL] diag='{result.Diagnostic}' " +
                          $"stances={snapshot.UnitStances.Count} gauges={snapshot.SchoolGauges.Count} " +
                          $"boss={snapshot.BossPhases.Count} marks={snapshot.ActiveMarks.Count} " +
                          $"buffs={snapshot.BuffBadges.Count} weather='{snapshot.BattleEnv?.Weather}' " +
                          $"pending_items={CountPendingItems()}");
                return result;
            default:
                return result;
        }
    }
    public void ClearSnapshotState()
    {
        ClearSnapshotState(clearAllCachedBootstraps: false);
    }
    /// <summary>
    /// Resets every piece of snapshot state held by this player and removes cached bootstraps,
    /// either all of them or only the active battle's.
    /// </summary>
    public void ClearSnapshotState(bool clearAllCachedBootstraps)
    {
        // Lifecycle subscriptions are dropped first so no battle event reaches the player while
        // its state is being torn down.
        UnsubscribeBattleLifecycle();
        // The id is read before _battleId is cleared, because ActiveBattleId may depend
        // on it and the cached bootstrap must be removed for the battle that was active.
        var removedBattleId = ActiveBattleId;
        _deferredAfterActionSnapshot = null;
        ClearPendingUnitRetries();
        _lastResult = null;
        _battleId = null;
        // The reconciler is reset too, so the next snapshot is judged without memory of the
        // cleared battle.
        _reconciler.Reset();
        // With clearAllCachedBootstraps false, only the bootstrap for the battle that was active
        // is removed and others stay cached.
        if (clearAllCachedBootstraps)
            BattleVisualCache.ClearAllInitialVisualSnapshots();
        else
            BattleVisualCache.ClearInitialVisualSnapshot(removedBattleId);
    }
    /// <summary>
    /// Applies boss HP feedback and HUD indicators only when their lists are non-empty; nothing is
    /// cleared and no pending units are recorded in this mode.
    /// </summary>
    private void ApplyLegacyPartialSnapshotInternal(BattleVisualSnapshotDto snapshot, int tick)
    {
        if (snapshot.BossPhases != null && snapshot.BossPhases.Count > 0)
            ApplyHpFeedbackVisualSnapshot(snapshot, tick);
        if (snapshot.ActiveMarks != null && snapshot.ActiveMarks.Count > 0)
            ApplyHudIndicatorVisualSnapshot(snapshot, tick);
    }
    /// <summary>
    /// Each section is applied to live units and then recorded as pending for units not yet
    /// spawned, in a fixed order ending with environment and camera.
    /// </summary>
    private void ApplyFullAtomicSnapshotInternal(
        BattleVisualSnapshotDto snapshot,
        SnapshotApplyResult result,
        int tick)
    {
        // Old pending retries are cleared first, so entries from an earlier snapshot cannot be
        // applied after this one replaces them.
        ClearPendingUnitRetries();
        // Transient bubbles are removed before the snapshot state is laid down, so the rebuilt
        // state starts without them.
        ClearTransientBattleBubblesForSnapshot();
        ApplyMaterialStancesAtomic(snapshot.UnitStances);
        ApplyLinkBadgeStancesAtomic(snapshot.UnitStances, tick);
        ApplySchoolQteVisualSnapshot(snapshot);
        RecordSchoolQtePendingUnits(snapshot);
        ApplySkinMountVisualSnapshot(snapshot);
        RecordSkinMountPendingUnits(snapshot);
        ApplyHpFeedbackVisualSnapshot(snapshot, tick);
        // Runs after the HP feedback step; bosses with Visible false get their bar hidden while
        // its state is kept.
        SyncBossHiddenOverrides(snapshot.BossPhases);
        RecordPendingBossUnits(snapshot.BossPhases);
        ApplyBuffBadgesAtomic(snapshot.BuffBadges);
        ApplyHudIndicatorVisualSnapshot(snapshot, tick);
        RecordPendingMarks(snapshot.ActiveMarks);
        ApplyEnvVisualSnapshot(snapshot);
        ApplySnapshotCameraEnvStatic(snapshot.BattleEnv);
        // Per-frame processing is turned on only while some unit still waits to spawn, so
        // TickSnapshot can keep retrying.
        if (HasAnyPendingUnitRetries())
            SetProcess(true);
    }
    /// <summary>
    /// Rebuilds tint, pose and scale overrides from the stances; live units are synced now, others
    /// get an expectation recorded for the retry path.
    /// </summary>
    private void ApplyMaterialStancesAtomic(IReadOnlyList<BattleUnitStanceSnapshotDto>? stances)
    {
        // Clearing first means a unit missing from the snapshot loses any earlier material
        // override, and an empty or null list leaves every unit without one.
        ClearAllMaterialStates();
        if (stances == null || stances.Count == 0)
            return;
        // One clock value is taken for the whole pass, so every unit's overrides share the same
        // start time.
        var clock = AdvanceMaterialClockSeconds();
        for (var i = 0; i < stances.Count; i++)
        {
            var stance = stances[i];
            if (stance == null || stance.UnitNumber == 0)
                continue;
            var unit = stance.UnitNumber;
            // A tint needs both a non-blank hex and a positive intensity; the blend mode defaults
            // to tint and the zero duration with isPersistentSnapshot marks it as lasting state.
            if (!string.IsNullOrWhiteSpace(stance.TintHex) && stance.TintIntensity > 0f)
            {
                _materialState.ApplyTint(unit,
                    new UnitTintOpPayload
                    {
                        Unit = unit,
                        ColorHex = stance.TintHex.Trim(),
                        Intensity = stance.TintIntensity,
                        BlendMode = string.IsNullOrWhiteSpace(stance.BlendMode) ? "tint" : stance.BlendMode.Trim(),
                        DurationTicks = 0
                    },
                    clock,
                    foundNodePath: null,
                    materialMode: null,
                    materialParam: null,
                    isPersistentSnapshot: true);
            }
            // A pose named idle, in any case, counts as no override and is not applied.
            if (!string.IsNullOrWhiteSpace(stance.Pose) &&
                !string.Equals(stance.Pose.Trim(), "idle", StringComparison.OrdinalIgnoreCase))
            {
                _materialState.ApplyPose(unit,
                    new UnitPoseOpPayload
                    {
                        Unit = unit,
                        Pose = stance.Pose.Trim(),
                        Loop = true,
                        HoldTicks = 0
                    },
                    clock);
            }
            // Scale is applied only when an axis differs from 1 by more than 0.0001; for example
            // 1.00005 by 1 is skipped while 1.2 by 1 is applied.
            if (MathF.Abs(stance.ScaleX - 1f) > 0.0001f || MathF.Abs(stance.ScaleY - 1f) > 0.0001f)
            {
                _materialState.ApplyScale(unit,
                    new UnitScaleOpPayload
                    {
                        Unit = unit,
                        ScaleX = stance.ScaleX,
                        ScaleY = stance.ScaleY,
                        DurationTicks = 0
                    },
                    clock);
            }
            // A live entity gets tint, pose and scale synced immediately from the state just
            // written.
            var entity = ResolveSnapshotLiveEntity(unit);
            if (entity != null)
            {
                SyncTintForUnit(unit, entity, clock);
                SyncPoseForUnit(unit, entity);
                SyncScaleForUnit(unit, entity, clock);
            }
            else
            {
                var tint = _materialState.GetActiveTint(unit);
                var pose = _materialState.GetActivePose(unit);
                var hasScale = _materialState.EvaluateScale(unit, clock).HasOverride;
                // An expectation is stored only when some override is active, recording the tint
                // sequence, pose name and whether scale overrides.
                if ((tint != null || pose != null) || hasScale)
                {
                    _pendingMaterialExpectations[unit] = new PendingMaterialExpectation(
                        tint?.Sequence,
                        pose?.Pose,
                        hasScale);
                }
            }
        }
        // The persistent flag is recomputed once after all units are processed.
        RefreshMaterialPersistentFlag();
    }
    /// <summary>
    /// Rebuilds role badges, static attaches and links from the stances; each mounts only when its
    /// units are alive and valid, and is queued only when a unit is missing and none involved is
    /// terminal.
    /// </summary>
    private void ApplyLinkBadgeStancesAtomic(IReadOnlyList<BattleUnitStanceSnapshotDto>? stances, int tick)
    {
        ClearAllLinkBadgeStates();
        if (stances == null || stances.Count == 0)
            return;
        // One microsecond timestamp is shared by every mount in this pass.
        var nowUsec = Time.GetTicksUsec();
        for (var i = 0; i < stances.Count; i++)
        {
            var stance = stances[i];
            if (stance == null || stance.UnitNumber == 0)
                continue;
            var unit = stance.UnitNumber;
            // The badge key prefers RoleBadgeKey and otherwise uses the RoleBadge text; for
            // example an empty key with RoleBadge " Tank " gives key and label "Tank", and the
            // slot defaults to top_right.
            var badgeKey = !string.IsNullOrWhiteSpace(stance.RoleBadgeKey)
                ? stance.RoleBadgeKey.Trim()
                : (stance.RoleBadge ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(badgeKey))
            {
                var label = string.IsNullOrWhiteSpace(stance.RoleBadge) ? badgeKey : stance.RoleBadge.Trim();
                var slot = string.IsNullOrWhiteSpace(stance.RoleBadgeSlot) ? "top_right" : stance.RoleBadgeSlot.Trim();
                var entity = ResolveSnapshotLiveEntity(unit);
                // An entity that exists but fails IsUnitAliveAndValid is neither mounted nor
                // queued.
                if (IsUnitAliveAndValid(entity, unit))
                    MountRoleBadgeStatic(unit, entity!, badgeKey, label, slot, tick, nowUsec);
                else if (entity == null && !IsUnitTerminal(unit))
                    _pendingRoleBadges[(unit, badgeKey)] = new PendingRoleBadge(unit, badgeKey, label, slot);
            }
            // A unit attached to itself is ignored; the anchor defaults to guard and pulse anchors
            // are skipped here.
            if (stance.AttachedToUnit != 0 && stance.AttachedToUnit != unit)
            {
                var anchor = string.IsNullOrWhiteSpace(stance.AttachAnchor)
                    ? "guard"
                    : stance.AttachAnchor.Trim();
                if (!BattleUnitAttachTracker.IsPulseAnchor(anchor))
                {
                    var host = ResolveSnapshotLiveEntity(stance.AttachedToUnit);
                    var child = ResolveSnapshotLiveEntity(unit);
                    // Both host and child must be alive and valid to mount; queuing needs at least
                    // one of them missing and neither terminal.
                    if (IsUnitAliveAndValid(host, stance.AttachedToUnit)
                        && IsUnitAliveAndValid(child, unit))
                    {
                        MountAttachStatic(stance.AttachedToUnit, unit, host!, child!, anchor, tick, nowUsec);
                    }
                    else if ((host == null || child == null)
                        && !IsUnitTerminal(stance.AttachedToUnit)
                        && !IsUnitTerminal(unit))
                    {
                        // The id follows the same "attach:host:child:anchor" form that
                        // MountAttachStatic builds, so a pending entry and its later mount
                        // refer to the same attach.
                        var attachId = $"attach:{stance.AttachedToUnit}:{unit}:{anchor}";
                        _pendingAttaches[attachId] =
                            new PendingAttach(attachId, stance.AttachedToUnit, unit, anchor);
                    }
                }
            }
            // The style defaults to chain and is part of the id, so the same source and target
            // with two styles make two separate links, and a pending link uses the same id its
            // later mount will.
            if (stance.LinkedTargetUnit != 0 && stance.LinkedTargetUnit != unit)
            {
                var style = string.IsNullOrWhiteSpace(stance.LinkStyle) ? "chain" : stance.LinkStyle.Trim();
                var assetId = stance.LinkAssetId ?? string.Empty;
                var linkId = $"link:{unit}:{stance.LinkedTargetUnit}:{style}";
                var src = ResolveSnapshotLiveEntity(unit);
                var dst = ResolveSnapshotLiveEntity(stance.LinkedTargetUnit);
                if (IsUnitAliveAndValid(src, unit) && IsUnitAliveAndValid(dst, stance.LinkedTargetUnit))
                {
                    MountLinkStatic(linkId, unit, stance.LinkedTargetUnit, style, assetId, tick, nowUsec);
                }
                else if ((src == null || dst == null)
                    && !IsUnitTerminal(unit)
                    && !IsUnitTerminal(stance.LinkedTargetUnit))
                {
                    // A later stance with the same id replaces the earlier pending entry.
                    _pendingLinks[linkId] = new PendingLink(linkId, unit, stance.LinkedTargetUnit, style, assetId);
                }
            }
        }
        RefreshLinkBadgeHasPersistent();
        // Processing is turned on only when persistent link, attach and role-badge visuals exist, so they can be kept
        // updated each frame.
        if (_linkBadgeHasPersistent)
            SetProcess(true);
    }
    /// <summary>
    /// Mounts a link with zero duration, so it stays until cleared; without a renderer nothing is
    /// mounted.
    /// </summary>
    private void MountLinkStatic(
        string linkId,
        int sourceUnitId,
        int targetUnitId,
        string style,
        string assetId,
        int tick,
        ulong nowUsec)
    {
        var mount = EnsureLinkRenderer();
        if (mount == null)
            return;
        // The resolver, terminal check and speed multiplier are handed to the renderer together
        // with the payload.
        mount.UpsertOrClear(
            new BattleLinkOpPayload
            {
                LinkId = linkId,
                SourceUnit = sourceUnitId,
                TargetUnit = targetUnitId,
                Style = style,
                AssetId = assetId,
                DurationTicks = 0
            },
            tick,
            _resolve,
            IsUnitTerminal,
            nowUsec,
            SpeedMultiplier);
    }
    /// <summary>
    /// Registers the badge with the tracker and builds a visual only when the tracker reports an
    /// active badge to show.
    /// </summary>
    private void MountRoleBadgeStatic(
        int unitId,
        BattleUnitEntity entity,
        string badgeKey,
        string rawLabel,
        string rawSlot,
        int tick,
        ulong nowUsec)
    {
        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (layer == null)
            return;
        var effectiveLabel = string.IsNullOrWhiteSpace(rawLabel) ? badgeKey : rawLabel.Trim();
        var effectiveSlot = string.IsNullOrWhiteSpace(rawSlot) ? "top_right" : rawSlot.Trim();
        // Stacks 1, no permanence, no red dot and a one-tick pulse describe a plain static role
        // badge.
        var mut = _roleBadgeTracker.Apply(
            new RoleBadgeOpPayload
            {
                Unit = unitId,
                BadgeKey = badgeKey,
                Label = effectiveLabel,
                Slot = effectiveSlot,
                Visible = true
            },
            tick,
            sourceUnit: null,
            stacks: 1,
            remainingTurns: 0,
            permanent: false,
            showRedDot: false,
            pulseTicks: 1,
            clear: false);
        // When the tracker asks to unload or has no active badge, any existing visual is left as
        // it is.
        if (mut.ShouldUnloadVisual || mut.ActiveBadge == null)
            return;
        var key = (unitId, badgeKey);
        // The previous visual for the same unit and key is freed before a new node is made, so a
        // repeat mount does not stack nodes.
        FreeRoleBadgeVisual(key);
        var badge = OfficialSkinPresets.InstantiateKit<OfficialBattleBuffBadge>(
            "res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.tscn", $"RoleBadge_{unitId}_{badgeKey}");
        // An absolute z-index of 1006 sits one above buff badges at 1005, so role badges draw over
        // them.
        badge.ZIndex = 1006;
        badge.ZAsRelative = false;
        badge.Scale = OfficialSkinPresets.Vec(RoleBadgeBaseScale, RoleBadgeBaseScale);
        layer.AddChild(badge);
        var s = mut.ActiveBadge.Summary;
        // The badge is configured from the tracker's summary, not from the raw arguments.
        badge.Configure(s.Label, s.AggregatedStacks, s.MaxRemainingTurns, s.IsPermanent, s.ShowRedDot);
        // A pulse duration of 0 means the static badge shows no pulse animation.
        _roleBadges[key] = new RoleBadgeVisual
        {
            Node = badge,
            Unit = entity,
            Slot = mut.ActiveBadge.Slot,
            PulseStartedUsec = nowUsec,
            PulseDurationSec = 0.0
        };
        // Layout runs after registration so this badge is placed among the unit's other badges.
        LayoutRoleBadgesForUnit(unitId, nowUsec);
    }
    /// <summary>
    /// Mounts a lasting attach of child to host and moves the child to its attached position.
    /// </summary>
    private void MountAttachStatic(
        int hostUnitId,
        int childUnitId,
        BattleUnitEntity host,
        BattleUnitEntity child,
        string rawAnchor,
        int tick,
        ulong nowUsec)
    {
        var anchor = string.IsNullOrWhiteSpace(rawAnchor) ? "guard" : rawAnchor.Trim();
        if (BattleUnitAttachTracker.IsPulseAnchor(anchor))
            return;
        // The same id form as the pending path lets the tracker treat a re-mount as an upsert of
        // one attach.
        var syntheticAttachId = $"attach:{hostUnitId}:{childUnitId}:{anchor}";
        var mut = _attachTracker.Apply(
            new UnitAttachOpPayload
            {
                AttachId = syntheticAttachId,
                HostUnit = hostUnitId,
                ChildUnit = childUnitId,
                Anchor = anchor
            },
            tick,
            durationTicks: 0);
        // Nothing is positioned when the tracker gives no upserted attach or marks it as an event
        // pulse.
        var active = mut.UpsertedAttach;
        if (active == null || active.IsEventPulse)
            return;
        // The child's position is saved only the first time, so mounting again keeps the
        // pre-attach position instead of an already-attached one.
        if (!_attachedChildOriginalPos.ContainsKey(childUnitId))
            _attachedChildOriginalPos[childUnitId] = child.Position;
        // The child is moved only after its original position is stored.
        PositionAttachedChild(host, child, active);
        _attachVisuals[active.AttachId] = new AttachVisual
        {
            State = active,
            PulseSprite = null,
            StartedUsec = nowUsec,
            PulseDurationSec = 0.0
        };
    }

    /// <summary>
    /// Replaces all buff badges with the snapshot's set; every unit that had or gets a badge is
    /// re-laid out afterwards.
    /// </summary>
    private void ApplyBuffBadgesAtomic(IReadOnlyList<BattleBuffBadgeSnapshotDto>? badges)
    {
        // Units that had badges before are collected too, so their layout is refreshed even when
        // the snapshot gives them none.
        var touchedUnits = new HashSet<int>();
        foreach (var kv in _buffBadges)
        {
            touchedUnits.Add(kv.Key.Item1);
            // Only nodes that are still valid and not already queued for deletion are freed.
            if (GodotObject.IsInstanceValid(kv.Value.Node) && !kv.Value.Node.IsQueuedForDeletion())
                kv.Value.Node.QueueFree();
        }
        _buffBadges.Clear();
        if (badges != null)
        {
            for (var i = 0; i < badges.Count; i++)
            {
                var item = badges[i];
                // Entries with no unit or a blank buff id are skipped.
                if (item == null || item.UnitNumber == 0 || string.IsNullOrWhiteSpace(item.BuffId))
                    continue;
                if (item.Visible == false)
                    continue;
                // A non-permanent badge needs stacks or remaining turns; for example Stacks 0,
                // RemainingTurns 0, Permanent false is dropped, while Stacks 2 is kept.
                if (!item.Permanent && item.Stacks <= 0 && item.RemainingTurns <= 0)
                    continue;
                var entity = ResolveSnapshotLiveEntity(item.UnitNumber);
                if (entity == null)
                {
                    // A badge for a missing, non-terminal unit is queued by unit and trimmed buff
                    // id; a later entry for the same pair replaces it.
                    if (!IsUnitTerminal(item.UnitNumber))
                        _pendingBuffBadges[(item.UnitNumber, item.BuffId.Trim())] = item;
                    continue;
                }
                if (MountSingleBuffBadgeStatic(item, entity))
                    touchedUnits.Add(item.UnitNumber);
            }
        }
        // One timestamp serves the role-badge layout of every touched unit.
        var now = Time.GetTicksUsec();
        foreach (var unitId in touchedUnits)
        {
            UpdateBuffBadgesForUnit(unitId);
            LayoutRoleBadgesForUnit(unitId, now);
        }
        // Processing is enabled only while some buff badge exists.
        if (_buffBadges.Count > 0)
            SetProcess(true);
    }
    /// <summary>
    /// Builds one badge node on the unit's float layer and returns false when no layer is
    /// available.
    /// </summary>
    private bool MountSingleBuffBadgeStatic(BattleBuffBadgeSnapshotDto item, BattleUnitEntity entity)
    {
        var layer = DamageFloatDisplay.GetOrCreateFloatLayer(entity);
        if (layer == null)
            return false;
        var buffId = item.BuffId.Trim();
        // The title falls back from BuffTitle to StatusName to the trimmed buff id.
        var title = !string.IsNullOrWhiteSpace(item.BuffTitle)
            ? item.BuffTitle.Trim()
            : !string.IsNullOrWhiteSpace(item.StatusName)
                ? item.StatusName.Trim()
                : buffId;
        var badge = OfficialSkinPresets.InstantiateKit<OfficialBattleBuffBadge>(
            "res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.tscn", $"BuffBadge_{item.UnitNumber}_{buffId}");
        // An absolute z-index of 1005 places buff badges just under role badges.
        badge.ZIndex = 1005;
        badge.ZAsRelative = false;
        badge.Scale = OfficialSkinPresets.Vec(RoleBadgeBaseScale, RoleBadgeBaseScale);
        layer.AddChild(badge);
        badge.Configure(
            title,
            item.Stacks,
            item.RemainingTurns,
            item.Permanent,
            item.ShowRedDot);
        // The key uses the trimmed buff id, matching the pending key.
        _buffBadges[(item.UnitNumber, buffId)] = new ActiveBuffBadge(badge, entity);
        return true;
    }

    /// <summary>
    /// Hides the bar for each boss with Visible false while keeping its state; without a bar mount
    /// nothing is done.
    /// </summary>
    private void SyncBossHiddenOverrides(IReadOnlyList<BattleBossPhaseSnapshotDto>? bossPhases)
    {
        if (bossPhases == null || _bossHpBarMount == null)
            return;
        for (var i = 0; i < bossPhases.Count; i++)
        {
            var boss = bossPhases[i];
            if (boss == null || boss.UnitNumber == 0) continue;
            // Only an explicit false hides the bar; a null Visible leaves it as it is.
            if (boss.Visible == false)
                _bossHpBarMount.HideUnitBarKeepState(boss.UnitNumber);
        }
    }
    /// <summary>
    /// Queues marks for units not yet spawned, splitting labelled bubbles from other HUD
    /// indicators.
    /// </summary>
    private void RecordPendingMarks(IReadOnlyList<BattleActiveMarkSnapshotDto>? marks)
    {
        if (marks == null)
            return;
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            if (mark == null || mark.UnitNumber == 0)
                continue;
            if (mark.Visible == false)
                continue;
            // Only marks for units that have not spawned and are not terminal are queued; live
            // units already got theirs from ApplyHudIndicatorVisualSnapshot.
            if (ResolveSnapshotLiveEntity(mark.UnitNumber) != null)
                continue;
            if (IsUnitTerminal(mark.UnitNumber))
                continue;
            // A bubble mark with a label is stored per unit with style defaulting to
            // dark_translucent, so a later bubble for the same unit replaces the earlier one.
            if (string.Equals(mark.Kind, "bubble", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mark.Label))
            {
                var style = string.IsNullOrWhiteSpace(mark.Style) ? "dark_translucent" : mark.Style.Trim();
                _pendingBubbles[mark.UnitNumber] = (mark.Label.Trim(), style);
            }
            else
            {
                // Other kinds, and bubbles without a label, are recorded by unit only in the HUD
                // indicator set.
                _pendingHudIndicatorUnits.Add(mark.UnitNumber);
            }
        }
    }
    /// <summary>
    /// Queues visible bosses whose unit has no live entity yet and is not terminal.
    /// </summary>
    private void RecordPendingBossUnits(IReadOnlyList<BattleBossPhaseSnapshotDto>? bossPhases)
    {
        if (bossPhases == null)
            return;
        for (var i = 0; i < bossPhases.Count; i++)
        {
            var boss = bossPhases[i];
            if (boss == null || boss.UnitNumber == 0)
                continue;
            if (boss.Visible == false)
                continue;
            // The pending set holds each unit once, however many phases name it.
            if (ResolveSnapshotLiveEntity(boss.UnitNumber) == null && !IsUnitTerminal(boss.UnitNumber))
                _pendingBossUnits.Add(boss.UnitNumber);
        }
    }
    /// <summary>
    /// Collects units needing a school or QTE retry from visible gauges and from stances.
    /// </summary>
    private void RecordSchoolQtePendingUnits(BattleVisualSnapshotDto snapshot)
    {
        if (snapshot.SchoolGauges != null)
        {
            for (var i = 0; i < snapshot.SchoolGauges.Count; i++)
            {
                var gauge = snapshot.SchoolGauges[i];
                // Unlike marks and bosses, a gauge needs Visible to be true to be queued.
                if (gauge == null || gauge.UnitNumber == 0 || !gauge.Visible)
                    continue;
                if (ResolveSnapshotLiveEntity(gauge.UnitNumber) == null && !IsUnitTerminal(gauge.UnitNumber))
                    _pendingSchoolQteUnits.Add(gauge.UnitNumber);
            }
        }
        if (snapshot.UnitStances != null)
        {
            for (var i = 0; i < snapshot.UnitStances.Count; i++)
            {
                var stance = snapshot.UnitStances[i];
                // A stance with a HuanMoForm also needs the school/QTE retry, even when the unit has no
                // visible gauge.
                if (stance == null || stance.UnitNumber == 0 || string.IsNullOrWhiteSpace(stance.HuanMoForm))
                    continue;
                // A unit found in both loops is added to the set once.
                if (ResolveSnapshotLiveEntity(stance.UnitNumber) == null && !IsUnitTerminal(stance.UnitNumber))
                    _pendingSchoolQteUnits.Add(stance.UnitNumber);
            }
        }
    }
}
