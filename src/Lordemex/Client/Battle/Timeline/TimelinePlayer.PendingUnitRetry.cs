/*
 * Keeps per-kind retry queues of visuals that could not be mounted because their unit had no live
 * node, and replays them once the unit resolves again. RetryPendingUnitVisuals drains every queue
 * the same way. Entries for terminal units are dropped, and entries whose unit still does not
 * resolve stay queued. A resolved entry is mounted if it is not already present, then removed.
 * ResolveSnapshotLiveEntity is the shared gate for what counts as live, and badge mounts collect
 * their units so layout runs once per unit at the end. HasAnyPendingUnitRetries, CountPendingItems
 * and ClearPendingUnitRetries must cover the same set of queues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// 拆分 partial：休眠单位（骑乘/时装占位）挂载重试。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>Records unmounted dormant costume/ride placeholders; only mounted when base unit actually remounts.</summary>
    private void RecordSkinMountPendingUnits(BattleVisualSnapshotDto snapshot)
    {
        if (snapshot.UnitStances is null)
        {
            return;
        }

        for (int i = 0; i < snapshot.UnitStances.Count; i++)
        {
            BattleUnitStanceSnapshotDto stance = snapshot.UnitStances[i];
            // Unit number 0 means "no unit". ResolveSnapshotLiveEntity never resolves 0, so queuing
            // it would leave an entry that can never mount.
            if (stance is null || stance.UnitNumber == 0)
            {
                continue;
            }

            // A stance matters only if it carries an active ride with a non-blank mount key, or a
            // non-blank avatar effect id. A null RideActive counts as false, so a stance with a
            // mount key but no active ride and no avatar effect is skipped.
            if ((!stance.RideActive.GetValueOrDefault() || string.IsNullOrWhiteSpace(stance.RideMountKey))
                && string.IsNullOrWhiteSpace(stance.AvatarEffectId))
            {
                continue;
            }

            // Only units that are not live and not terminal are queued for a later mount.
            if (ResolveSnapshotLiveEntity(stance.UnitNumber) is not null || IsUnitTerminal(stance.UnitNumber))
            {
                continue;
            }

            // The unit is drained later by RetryPendingUnitVisuals, which mounts through
            // SyncSingleUnitPendingVisuals once the unit resolves.
            _pendingSkinMountUnits.Add(stance.UnitNumber);
        }
    }

    /// <summary>Refresh persistent camera transform from a dormant snapshot's env record (rewind hydration).</summary>
    private void ApplySnapshotCameraEnvStatic(BattleEnvSnapshotDto? env)
    {
        if (env is null)
        {
            return;
        }

        // A non-finite or non-positive zoom falls back to 1, and non-finite offsets fall back to
        // 0, so a bad record degrades to the neutral camera instead of passing NaN into a cue.
        float zoom = float.IsFinite(env.CameraZoom) && env.CameraZoom > 0f ? env.CameraZoom : 1f;
        float ox = float.IsFinite(env.CameraOffsetX) ? env.CameraOffsetX : 0f;
        float oy = float.IsFinite(env.CameraOffsetY) ? env.CameraOffsetY : 0f;
        const float eps = 0.001f;
        const float offsetEps = 0.5f;
        // Near-neutral values are treated as no override. For example, zoom 1.0004 with offsets
        // (0.3, -0.2) passes all three checks and resets the camera, while zoom 1.002 or an offset
        // of 0.5 applies a cue. Offsets get a looser tolerance than zoom.
        if (MathF.Abs(zoom - 1f) < eps && MathF.Abs(ox) < offsetEps && MathF.Abs(oy) < offsetEps)
        {
            ResetCameraImmediate();
            return;
        }

        // A zoom cue with zero duration and zero shake carries the restored zoom and offset as a
        // static state.
        EnsureCameraController().ApplyCameraCue(new CameraCueOpPayload
        {
            CueType = "zoom",
            Zoom = zoom,
            OffsetX = ox,
            OffsetY = oy,
            ShakeAmplitude = 0f,
            DurationTicks = 0,
        });
        // The afterimage flag is resynced only on the cue path; the reset branch has already
        // returned.
        SyncCameraAfterimagePersistenceFlag();
    }

    /// <summary>
    /// Frees each bubble node that is still valid and not queued for deletion, so QueueFree is not
    /// repeated on one already going away. It then empties the map, which lets
    /// RetryPendingUnitVisuals show queued bubbles again, since it checks this map first.
    /// </summary>
    private void ClearTransientBattleBubblesForSnapshot()
    {
        foreach (ActiveBattleBubble bubble in _battleBubbles.Values)
        {
            if (GodotObject.IsInstanceValid(bubble.Node) && !bubble.Node.IsQueuedForDeletion())
            {
                bubble.Node.QueueFree();
            }
        }

        _battleBubbles.Clear();
    }

    /// <summary>
    /// 在单位 remount/rehydrate 后重放已登记但当时无存活端点的待挂载条目。
    /// </summary>
    private void RetryPendingUnitVisuals(int tick)
    {
        // Returns before reading the clock or allocating when every queue is empty.
        if (!HasAnyPendingUnitRetries())
        {
            return;
        }

        // 使用 GetTicksUsec 作为 retry 时的持久视觉计时起点。
        ulong retryPersistentTicksUsec = Time.GetTicksUsec();
        // Units that get a buff or role badge mounted in this pass are collected here, so their
        // badge layout runs once at the end instead of after each mount.
        HashSet<int> unitsNeedingBadgeLayout = new();
        if (_pendingMaterialExpectations.Count > 0)
        {
            // The material clock advances once per pass, so every unit below is evaluated at the
            // same time.
            double seconds = AdvanceMaterialClockSeconds();
            // Iterates a ToArray copy because entries are removed during the loop; every queue
            // below does the same.
            foreach (KeyValuePair<int, PendingMaterialExpectation> kv in _pendingMaterialExpectations.ToArray())
            {
                int unitId = kv.Key;
                // Terminal units are dropped for good, while units that merely do not resolve yet
                // stay queued for a later pass.
                if (IsUnitTerminal(unitId))
                {
                    _pendingMaterialExpectations.Remove(unitId);
                    continue;
                }

                BattleUnitEntity? entity = ResolveSnapshotLiveEntity(unitId);
                if (entity is null)
                {
                    continue;
                }

                PendingMaterialExpectation exp = kv.Value;
                // Each material part is resynced only when the state still holds what was expected
                // at queue time. For example, an expectation for tint sequence 7 is not synced if
                // the active tint is now sequence 8.
                if (exp.ExpectedTintSequence is { } wantTint
                    && _materialState.GetActiveTint(unitId) is { } tint
                    && tint.Sequence == wantTint)
                {
                    SyncTintForUnit(unitId, entity, seconds);
                }

                if (exp.ExpectedPose is { Length: > 0 } wantPose
                    && _materialState.GetActivePose(unitId) is { } pose
                    && string.Equals(pose.Pose, wantPose, StringComparison.Ordinal))
                {
                    SyncPoseForUnit(unitId, entity);
                }

                // Scale is synced only when an override was expected and the third element of
                // EvaluateScale, taken at the shared clock time, is true.
                if (exp.HasScaleOverride && _materialState.EvaluateScale(unitId, seconds).Item3)
                {
                    SyncScaleForUnit(unitId, entity, seconds);
                }

                // A resolved unit's expectation gets a single attempt and is removed whether or
                // not any part matched.
                _pendingMaterialExpectations.Remove(unitId);
            }

            // Recomputed once after the whole material pass rather than once per unit.
            RefreshMaterialPersistentFlag();
        }

        if (_pendingRoleBadges.Count > 0)
        {
            bool any = false;
            foreach (KeyValuePair<(int UnitId, string BadgeKey), PendingRoleBadge> kv in _pendingRoleBadges.ToArray())
            {
                PendingRoleBadge item = kv.Value;
                if (IsUnitTerminal(item.UnitId))
                {
                    _pendingRoleBadges.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? unit = ResolveSnapshotLiveEntity(item.UnitId);
                if (unit is null)
                {
                    continue;
                }

                // Mounts only if the unit is alive and the badge is absent from both _roleBadges
                // and the tracker, so an existing badge is not mounted twice. The pending entry is
                // removed either way.
                if (IsUnitAliveAndValid(unit, item.UnitId)
                    && !_roleBadges.ContainsKey(kv.Key)
                    && _roleBadgeTracker.GetBadge(item.UnitId, item.BadgeKey) is null)
                {
                    // retryPersistentTicksUsec gives every mount in this pass the same persistent
                    // start time.
                    MountRoleBadgeStatic(item.UnitId, unit, item.BadgeKey, item.Label, item.Slot, tick, retryPersistentTicksUsec);
                    unitsNeedingBadgeLayout.Add(item.UnitId);
                    any = true;
                }

                _pendingRoleBadges.Remove(kv.Key);
            }

            // Role badges, attaches and links all refresh the same flag, and each refreshes it
            // only when something was mounted.
            if (any)
            {
                RefreshLinkBadgeHasPersistent();
            }
        }

        if (_pendingAttaches.Count > 0)
        {
            bool any = false;
            // Reused as the ref target of TryGetAttach across iterations; only the returned bool
            // is used here.
            BattleUnitAttachState existingAttach = default;
            foreach (KeyValuePair<string, PendingAttach> kv in _pendingAttaches.ToArray())
            {
                PendingAttach item = kv.Value;
                // An attach needs both ends. A terminal host or child drops it, while an
                // unresolved end keeps it queued.
                if (IsUnitTerminal(item.HostUnitId) || IsUnitTerminal(item.ChildUnitId))
                {
                    _pendingAttaches.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? host = ResolveSnapshotLiveEntity(item.HostUnitId);
                BattleUnitEntity? child = ResolveSnapshotLiveEntity(item.ChildUnitId);
                if (host is null || child is null)
                {
                    continue;
                }

                // Besides both ends being alive, the attach is skipped when the tracker already
                // holds this attach id.
                if (IsUnitAliveAndValid(host, item.HostUnitId)
                    && IsUnitAliveAndValid(child, item.ChildUnitId)
                    && !_attachTracker.TryGetAttach(item.AttachId, ref existingAttach))
                {
                    MountAttachStatic(item.HostUnitId, item.ChildUnitId, host, child, item.Anchor, tick, retryPersistentTicksUsec);
                    any = true;
                }

                _pendingAttaches.Remove(kv.Key);
            }

            if (any)
            {
                RefreshLinkBadgeHasPersistent();
            }
        }

        if (_pendingLinks.Count > 0)
        {
            bool any = false;
            foreach (KeyValuePair<string, PendingLink> kv in _pendingLinks.ToArray())
            {
                PendingLink item = kv.Value;
                // Same two-ended rule as attaches: a terminal source or target drops the link, and
                // an unresolved end keeps it.
                if (IsUnitTerminal(item.SourceUnitId) || IsUnitTerminal(item.TargetUnitId))
                {
                    _pendingLinks.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? src = ResolveSnapshotLiveEntity(item.SourceUnitId);
                BattleUnitEntity? tgt = ResolveSnapshotLiveEntity(item.TargetUnitId);
                if (src is null || tgt is null)
                {
                    continue;
                }

                if (IsUnitAliveAndValid(src, item.SourceUnitId) && IsUnitAliveAndValid(tgt, item.TargetUnitId))
                {
                    MountLinkStatic(item.LinkId, item.SourceUnitId, item.TargetUnitId, item.Style, item.AssetId, tick, retryPersistentTicksUsec);
                    any = true;
                }

                _pendingLinks.Remove(kv.Key);
            }

            if (any)
            {
                RefreshLinkBadgeHasPersistent();
            }
        }

        if (_pendingBuffBadges.Count > 0)
        {
            foreach (KeyValuePair<(int UnitId, string Kind), BattleBuffBadgeSnapshotDto> kv in _pendingBuffBadges.ToArray())
            {
                BattleBuffBadgeSnapshotDto item = kv.Value;
                if (IsUnitTerminal(item.UnitNumber))
                {
                    _pendingBuffBadges.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? unit = ResolveSnapshotLiveEntity(item.UnitNumber);
                if (unit is null)
                {
                    continue;
                }

                // The return value of MountSingleBuffBadgeStatic decides whether the unit gets a
                // layout pass. A key already present in _buffBadges is simply dequeued.
                if (!_buffBadges.ContainsKey(kv.Key) && MountSingleBuffBadgeStatic(item, unit))
                {
                    unitsNeedingBadgeLayout.Add(item.UnitNumber);
                }

                _pendingBuffBadges.Remove(kv.Key);
            }
        }

        if (_pendingBubbles.Count > 0)
        {
            foreach (KeyValuePair<int, (string Text, string Style)> kv in _pendingBubbles.ToArray())
            {
                int unitId = kv.Key;
                if (IsUnitTerminal(unitId))
                {
                    _pendingBubbles.Remove(unitId);
                    continue;
                }

                if (ResolveSnapshotLiveEntity(unitId) is null)
                {
                    continue;
                }

                // The bubble is shown again through the HUD op path only if none is tracked for
                // the unit. Otherwise the queued text is discarded.
                if (!_battleBubbles.ContainsKey(unitId))
                {
                    EnsureHudIndicators().ApplyBattleBubble(
                        new BattleBubbleOpPayload
                        {
                            Unit = unitId,
                            Text = kv.Value.Text,
                            Style = kv.Value.Style,
                        });
                    SyncHudIndicatorPersistenceFlag();
                }

                _pendingBubbles.Remove(unitId);
            }
        }

        if (_pendingHudIndicatorUnits.Count > 0)
        {
            bool any = false;
            // These entries carry no payload, so resolving the unit is enough. One Tick after the
            // loop redraws indicators for all units that resolved.
            foreach (int unitId in _pendingHudIndicatorUnits.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pendingHudIndicatorUnits.Remove(unitId);
                    continue;
                }

                if (ResolveSnapshotLiveEntity(unitId) is null)
                {
                    continue;
                }

                any = true;
                _pendingHudIndicatorUnits.Remove(unitId);
            }

            // Tick runs at most once per pass, and only if at least one unit resolved and the HUD
            // indicator node exists.
            if (any && _hudIndicators is not null)
            {
                _hudIndicators.Tick(tick);
                SyncHudIndicatorPersistenceFlag();
            }
        }

        if (_pendingBossUnits.Count > 0)
        {
            foreach (int unitId in _pendingBossUnits.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pendingBossUnits.Remove(unitId);
                    continue;
                }

                if (ResolveSnapshotLiveEntity(unitId) is null)
                {
                    continue;
                }

                // The boss bar rereads the unit from its own state. If _bossHpBarMount is null,
                // the entry is still removed.
                _bossHpBarMount?.SyncUnitFromState(unitId);
                SyncHpFeedbackPersistenceFlag();
                _pendingBossUnits.Remove(unitId);
            }
        }

        if (_pendingSchoolQteUnits.Count > 0)
        {
            foreach (int unitId in _pendingSchoolQteUnits.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pendingSchoolQteUnits.Remove(unitId);
                    continue;
                }

                if (ResolveSnapshotLiveEntity(unitId) is null)
                {
                    continue;
                }

                // Redraws only this unit's visible Generic-mode gauges.
                foreach (SchoolGaugeEntry gauge in _schoolQteState.ActiveGauges)
                {
                    if (gauge.Unit != unitId || gauge.Mode != SchoolGaugeMode.Generic || !gauge.Visible)
                    {
                        continue;
                    }

                    RenderGenericGauge(gauge);
                }

                // The HuanMo visual is synced only when the state has an entry for the unit and no
                // visual exists yet.
                if (_schoolQteState.TryGetHuanMoState(unitId, out HuanMoEntry snapshot) && !_huanMoFxVisuals.ContainsKey(unitId))
                {
                    SyncHuanMoVisual(snapshot);
                }

                SyncSchoolQtePersistenceFlag();
                _pendingSchoolQteUnits.Remove(unitId);
            }
        }

        if (_pendingSkinMountUnits.Count > 0)
        {
            foreach (int unitId in _pendingSkinMountUnits.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pendingSkinMountUnits.Remove(unitId);
                    continue;
                }

                BattleUnitEntity? entity = ResolveSnapshotLiveEntity(unitId);
                if (entity is null)
                {
                    continue;
                }

                // A down or dead unit is dequeued without mounting its costume or ride, but the
                // persistence flag is still resynced.
                if (!entity.IsDownDead)
                {
                    SyncSingleUnitPendingVisuals(unitId, entity);
                }

                SyncSkinMountPersistenceFlag();
                _pendingSkinMountUnits.Remove(unitId);
            }
        }

        // Runs after every queue, once per unit: buff badges first, then role badges, then the HUD
        // layout.
        foreach (int badgedUnitId in unitsNeedingBadgeLayout)
        {
            UpdateBuffBadgesForUnit(badgedUnitId);
            LayoutRoleBadgesForUnit(badgedUnitId, retryPersistentTicksUsec);
            _hudIndicators?.RefreshUnitLayout(badgedUnitId);
        }
    }

    /// <summary>Mounts costume/ride placeholders after the base actor is alive again (after apply_snapshot remount).</summary>
    private void SyncSingleUnitPendingVisuals(int unitId, BattleUnitEntity entity)
    {
        // The ride is mounted when the state holds a mounted ride and either no ride visual exists
        // or the current one has a different mount key. For example, a visual with key A and a
        // state with key B remounts.
        if (_skinMountState.TryGetWarRide(unitId, out WarRideEntry? mount)
            && mount is { IsMounted: true })
        {
            if (!_rideVisuals.TryGetValue(unitId, out RideVisual? existing)
                || !string.Equals(existing.MountKey, mount.MountKey, StringComparison.Ordinal))
            {
                // The unit's current direction selects which frames are decoded.
                int dir = ResolveUnitDirection(unitId, entity);
                // A sync payload is rebuilt from the stored ride entry for decoding, with an empty
                // asset id passed on as null.
                WarRideOpPayload payload = new()
                {
                    Unit = mount.Unit,
                    Action = "sync",
                    MountKey = mount.MountKey,
                    RideId = mount.RideId,
                    RideDesc = mount.RideDesc,
                    OffsetY = mount.OffsetY,
                    AssetId = string.IsNullOrEmpty(mount.AssetId) ? null : mount.AssetId,
                    Reversible = mount.Reversible,
                };
                // A failed decode leaves the ride unmounted, and the caller still dequeues the
                // unit, so it is not retried.
                if (TryDecodeMountFrames(payload, dir, out ImageTexture[]? textures, out WasReader.FrameData[]? metadata))
                {
                    MountRideVisual(entity, mount, textures!, metadata!);
                }
            }
        }

        // Avatar effects are keyed by (unit, effect id), and ones already shown are skipped.
        foreach (AvatarEffectEntry entry in _skinMountState.GetUnitAvatarEffects(unitId))
        {
            (int AvatarUnitId, string EffectId) key = (entry.Unit, entry.EffectId);
            if (_avatarVisuals.ContainsKey(key))
            {
                continue;
            }

            // Falls back to the effect key when the entry has no asset id.
            string assetId = !string.IsNullOrEmpty(entry.AssetId) ? entry.AssetId : entry.EffectKey;
            if (TryDecodeAvatarFrames(assetId, out ImageTexture[]? textures, out WasReader.FrameData[]? metadata))
            {
                MountAvatarEffectVisual(entity, entry, textures!, metadata!);
            }
        }
    }

    /// <summary>
    /// This must list the same ten queues as CountPendingItems and
    /// ClearPendingUnitRetries. A new queue has to be added to all three.
    /// </summary>
    private bool HasAnyPendingUnitRetries() =>
        _pendingMaterialExpectations.Count > 0
        || _pendingRoleBadges.Count > 0
        || _pendingAttaches.Count > 0
        || _pendingLinks.Count > 0
        || _pendingBuffBadges.Count > 0
        || _pendingBubbles.Count > 0
        || _pendingHudIndicatorUnits.Count > 0
        || _pendingBossUnits.Count > 0
        || _pendingSchoolQteUnits.Count > 0
        || _pendingSkinMountUnits.Count > 0;

    /// <summary>
    /// Counts entries rather than units. For example, two pending role badges on one unit count as
    /// two.
    /// </summary>
    private int CountPendingItems() =>
        _pendingMaterialExpectations.Count + _pendingRoleBadges.Count + _pendingAttaches.Count +
        _pendingLinks.Count + _pendingBuffBadges.Count + _pendingBubbles.Count +
        _pendingHudIndicatorUnits.Count + _pendingBossUnits.Count +
        _pendingSchoolQteUnits.Count + _pendingSkinMountUnits.Count;

    /// <summary>
    /// Drops every queued retry without mounting anything.
    /// </summary>
    private void ClearPendingUnitRetries()
    {
        _pendingMaterialExpectations.Clear();
        _pendingRoleBadges.Clear();
        _pendingAttaches.Clear();
        _pendingLinks.Clear();
        _pendingBuffBadges.Clear();
        _pendingBubbles.Clear();
        _pendingHudIndicatorUnits.Clear();
        _pendingBossUnits.Clear();
        _pendingSchoolQteUnits.Clear();
        _pendingSkinMountUnits.Clear();
    }

    /// <summary>
    /// 收集快照引用的单位（姿态单位、附着/连线目标、学派量表、Boss 阶段、标记、Buff 徽章）。
    /// 无解析器或无引用单位时返回 true；<paramref name="requireAllReferencedUnits"/> 为 true 时要求全部存活，
    /// 否则任一存活即可。
    /// </summary>
    private bool AreSnapshotReferencedUnitsReady(BattleVisualSnapshotDto snapshot, bool requireAllReferencedUnits)
    {
        // ResolveSnapshotLiveEntity returns null for every unit when there is no resolver, so this
        // early return is what keeps the check from reporting not ready.
        if (_resolve is null)
        {
            return true;
        }

        // A set, so a unit referenced by several records, such as a stance owner that is also a
        // link target, is checked once.
        HashSet<int> referenced = new();
        if (snapshot.UnitStances is not null)
        {
            for (int i = 0; i < snapshot.UnitStances.Count; i++)
            {
                BattleUnitStanceSnapshotDto stanceItem = snapshot.UnitStances[i];
                if (stanceItem is null)
                {
                    continue;
                }

                // Each stance can contribute its own unit, its attach host and its link target; 0
                // is excluded everywhere because it is never live.
                if (stanceItem.UnitNumber != 0)
                {
                    referenced.Add(stanceItem.UnitNumber);
                }

                if (stanceItem.AttachedToUnit != 0)
                {
                    referenced.Add(stanceItem.AttachedToUnit);
                }

                if (stanceItem.LinkedTargetUnit != 0)
                {
                    referenced.Add(stanceItem.LinkedTargetUnit);
                }
            }
        }

        if (snapshot.SchoolGauges is not null)
        {
            for (int i = 0; i < snapshot.SchoolGauges.Count; i++)
            {
                BattleSchoolGaugeSnapshotDto g = snapshot.SchoolGauges[i];
                if (g is not null && g.UnitNumber != 0)
                {
                    referenced.Add(g.UnitNumber);
                }
            }
        }

        if (snapshot.BossPhases is not null)
        {
            for (int i = 0; i < snapshot.BossPhases.Count; i++)
            {
                BattleBossPhaseSnapshotDto p = snapshot.BossPhases[i];
                if (p is not null && p.UnitNumber != 0)
                {
                    referenced.Add(p.UnitNumber);
                }
            }
        }

        if (snapshot.ActiveMarks is not null)
        {
            for (int i = 0; i < snapshot.ActiveMarks.Count; i++)
            {
                BattleActiveMarkSnapshotDto m = snapshot.ActiveMarks[i];
                if (m is not null && m.UnitNumber != 0)
                {
                    referenced.Add(m.UnitNumber);
                }
            }
        }

        if (snapshot.BuffBadges is not null)
        {
            for (int i = 0; i < snapshot.BuffBadges.Count; i++)
            {
                BattleBuffBadgeSnapshotDto b = snapshot.BuffBadges[i];
                if (b is not null && b.UnitNumber != 0)
                {
                    referenced.Add(b.UnitNumber);
                }
            }
        }

        if (referenced.Count == 0)
        {
            return true;
        }

        // requireAllReferencedUnits=true 时必须所有 referenced 都已 mount；
        // 否则任一 live 即可。
        if (requireAllReferencedUnits)
        {
            // Example: with referenced units {3, 5} and only 3 live, this branch returns false,
            // while the any-live branch below returns true.
            foreach (int unitId in referenced)
            {
                if (ResolveSnapshotLiveEntity(unitId) is null)
                {
                    return false;
                }
            }

            return true;
        }

        foreach (int unitId in referenced)
        {
            if (ResolveSnapshotLiveEntity(unitId) is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a unit number to its node, but only when the node is usable for mounting.
    /// </summary>
    private BattleUnitEntity? ResolveSnapshotLiveEntity(int unitId)
    {
        if (unitId == 0 || _resolve is null)
        {
            return null;
        }

        BattleUnitEntity? entity = _resolve(unitId);
        // A node counts as live only if it is a valid instance, not queued for deletion and inside
        // the scene tree. A node that left the tree without being freed resolves to null, so its
        // pending entries stay queued.
        if (entity is null
            || !GodotObject.IsInstanceValid(entity)
            || entity.IsQueuedForDeletion()
            || !entity.IsInsideTree())
        {
            return null;
        }

        return entity;
    }

    /// <summary>
    /// Blank ids become null and all others are trimmed, so " x " and "x" compare equal afterwards.
    /// </summary>
    private static string? NormalizeBattleId(string? battleId)
    {
        if (string.IsNullOrWhiteSpace(battleId))
        {
            return null;
        }

        return battleId.Trim();
    }

    /// <summary>
    /// Trims, then compares with after_action ignoring case; null or blank input gives false.
    /// </summary>
    private static bool IsAfterActionTiming(string? snapshotTiming)
    {
        return !string.IsNullOrWhiteSpace(snapshotTiming)
               && string.Equals(snapshotTiming.Trim(), "after_action", StringComparison.OrdinalIgnoreCase);
    }
}
