using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>
/// PAN-09 拆分 partial：休眠单位（骑乘/时装占位）挂载重试。
/// </summary>
public partial class TimelinePlayer
{
    /// <summary>PAN-12：records unmounted dormant costume/ride placeholders; only mounted when base unit actually remounts.</summary>
    private void RecordPan12PendingUnits(BattleVisualSnapshotDto snapshot)
    {
        // A snapshot without stance data queues nothing for a later ride or costume mount.
        if (snapshot.UnitStances is null)
        {
            return;
        }

        for (int i = 0; i < snapshot.UnitStances.Count; i++)
        {
            BattleUnitStanceSnapshotDto stance = snapshot.UnitStances[i];
            // Unit number 0 means "no unit". ResolvePan09LiveEntity never resolves 0, so queuing
            // it would leave an entry that can never mount.
            if (stance is null || stance.UnitNumber == 0)
            {
                continue;
            }

            // A unit qualifies only with an active ride that has a non-blank mount key, or with a
            // non-blank avatar effect id. A null RideActive counts as inactive.
            if ((!stance.RideActive.GetValueOrDefault() || string.IsNullOrWhiteSpace(stance.RideMountKey))
                && string.IsNullOrWhiteSpace(stance.AvatarEffectId))
            {
                continue;
            }

            // Only units that are not live and not terminal are queued for a later mount.
            if (ResolvePan09LiveEntity(stance.UnitNumber) is not null || IsUnitTerminal(stance.UnitNumber))
            {
                continue;
            }

            _pan09PendingPan12Units.Add(stance.UnitNumber);
        }
    }

    /// <summary>PAN-10: refresh persistent camera transform from a dormant snapshot's env record (rewind hydration).</summary>
    private void ApplySnapshotCameraEnvStatic(BattleEnvSnapshotDto? env)
    {
        if (env is null)
        {
            return;
        }

        // Zoom must be finite and above zero, otherwise it falls back to 1. For example, NaN or 0
        // becomes 1, and NaN offsets become 0.
        float zoom = float.IsFinite(env.CameraZoom) && env.CameraZoom > 0f ? env.CameraZoom : 1f;
        float ox = float.IsFinite(env.CameraOffsetX) ? env.CameraOffsetX : 0f;
        float oy = float.IsFinite(env.CameraOffsetY) ? env.CameraOffsetY : 0f;
        const float eps = 0.001f;
        const float offsetEps = 0.5f;
        // Values within tolerance of the default camera reset it instead of applying a cue. For
        // example, zoom 1.0005 with offsets (0.3, -0.4) counts as default.
        if (MathF.Abs(zoom - 1f) < eps && MathF.Abs(ox) < offsetEps && MathF.Abs(oy) < offsetEps)
        {
            ResetPan10CameraImmediate();
            return;
        }

        // Zero duration and zero shake make this a static transform applied at once rather than an
        // animated cue.
        EnsurePan10CameraController().ApplyCameraCue(new CameraCueOpPayload
        {
            CueType = "zoom",
            Zoom = zoom,
            OffsetX = ox,
            OffsetY = oy,
            ShakeAmplitude = 0f,
            DurationTicks = 0,
        });
        // Sync after the cue so the persistence flag reflects the controller's new state.
        SyncPan10PersistenceFlag();
    }

    private void ClearTransientBattleBubblesForSnapshot()
    {
        foreach (ActiveBattleBubble bubble in _battleBubbles.Values)
        {
            // Nodes already freed or queued for deletion are skipped rather than freed again.
            if (GodotObject.IsInstanceValid(bubble.Node) && !bubble.Node.IsQueuedForDeletion())
            {
                bubble.Node.QueueFree();
            }
        }

        // The dictionary is emptied even for entries whose node was already gone, so no stale
        // bubble survives the snapshot.
        _battleBubbles.Clear();
    }

    /// <summary>
    /// PAN-09: 在单位 remount/rehydrate 后重放已登记但当时无存活端点的待挂载条目。
    /// </summary>
    private void RetryPendingPan09UnitVisuals(int tick)
    {
        // Cheap early exit when every retry queue is empty.
        if (!HasAnyPan09PendingUnitRetries())
        {
            return;
        }

        // 使用 GetTicksUsec 作为 retry 时的持久视觉计时起点。
        ulong retryPersistentTicksUsec = Time.GetTicksUsec();
        // Units that gain a role or buff badge in this pass. Their badge layout runs once, after
        // every queue has been processed.
        HashSet<int> unitsNeedingBadgeLayout = new();
        if (_pan09PendingPan02.Count > 0)
        {
            // The PAN-02 clock advances once per pass, so every unit below is evaluated at the
            // same time.
            double pan02Seconds = AdvancePan02ClockSeconds();
            // Every queue is iterated over a ToArray copy because entries are removed inside the
            // loop. The rule is the same for all queues: terminal units are dropped, units not yet
            // live stay for a later pass, and live units are handled once and then removed.
            foreach (KeyValuePair<int, Pan09PendingPan02Expectation> kv in _pan09PendingPan02.ToArray())
            {
                int unitId = kv.Key;
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingPan02.Remove(unitId);
                    continue;
                }

                BattleUnitEntity? entity = ResolvePan09LiveEntity(unitId);
                if (entity is null)
                {
                    continue;
                }

                Pan09PendingPan02Expectation exp = kv.Value;
                // Tint is re-synced only if the state still holds the expected sequence. A newer
                // tint means the recorded expectation no longer applies.
                if (exp.ExpectedTintSequence is { } wantTint
                    && _pan02State.GetActiveTint(unitId) is { } tint
                    && tint.Sequence == wantTint)
                {
                    SyncPan02TintForUnit(unitId, entity, pan02Seconds);
                }

                // Pose is re-synced only if the active pose equals the expected one by ordinal
                // comparison. An empty expected pose skips this.
                if (exp.ExpectedPose is { Length: > 0 } wantPose
                    && _pan02State.GetActivePose(unitId) is { } pose
                    && string.Equals(pose.Pose, wantPose, StringComparison.Ordinal))
                {
                    SyncPan02PoseForUnit(unitId, entity);
                }

                // Scale is re-synced only when the override was expected and the third element of
                // the scale evaluation is true.
                if (exp.HasScaleOverride && _pan02State.EvaluateScale(unitId, pan02Seconds).Item3)
                {
                    SyncPan02ScaleForUnit(unitId, entity, pan02Seconds);
                }

                // Removed even when nothing matched: each live unit gets exactly one retry.
                _pan09PendingPan02.Remove(unitId);
            }

            RefreshPan02PersistentFlag();
        }

        if (_pan09PendingRoleBadges.Count > 0)
        {
            bool any = false;
            foreach (KeyValuePair<(int UnitId, string BadgeKey), Pan09PendingRoleBadge> kv in _pan09PendingRoleBadges.ToArray())
            {
                Pan09PendingRoleBadge item = kv.Value;
                if (IsUnitTerminal(item.UnitId))
                {
                    _pan09PendingRoleBadges.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? unit = ResolvePan09LiveEntity(item.UnitId);
                if (unit is null)
                {
                    continue;
                }

                // A badge is mounted only if neither the local dictionary nor the tracker already
                // holds it, which prevents duplicates.
                if (IsPan03UnitAliveAndValid(unit, item.UnitId)
                    && !_pan03RoleBadges.ContainsKey(kv.Key)
                    && _pan03RoleBadgeTracker.GetBadge(item.UnitId, item.BadgeKey) is null)
                {
                    MountPan03RoleBadgeStatic(item.UnitId, unit, item.BadgeKey, item.Label, item.Slot, tick, retryPersistentTicksUsec);
                    unitsNeedingBadgeLayout.Add(item.UnitId);
                    any = true;
                }

                // Removed whether or not a mount happened, so a badge that fails the alive check
                // is not retried.
                _pan09PendingRoleBadges.Remove(kv.Key);
            }

            if (any)
            {
                RefreshPan03HasPersistent();
            }
        }

        if (_pan09PendingAttaches.Count > 0)
        {
            bool any = false;
            // Reused as the ref buffer for TryGetAttach across iterations; its value is not read
            // afterwards.
            BattleUnitAttachState existingAttach = default;
            foreach (KeyValuePair<string, Pan09PendingAttach> kv in _pan09PendingAttaches.ToArray())
            {
                Pan09PendingAttach item = kv.Value;
                // Both ends must survive. If either host or child is terminal, the attach is
                // dropped, and both must be live before it is tried.
                if (IsUnitTerminal(item.HostUnitId) || IsUnitTerminal(item.ChildUnitId))
                {
                    _pan09PendingAttaches.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? host = ResolvePan09LiveEntity(item.HostUnitId);
                BattleUnitEntity? child = ResolvePan09LiveEntity(item.ChildUnitId);
                if (host is null || child is null)
                {
                    continue;
                }

                if (IsPan03UnitAliveAndValid(host, item.HostUnitId)
                    && IsPan03UnitAliveAndValid(child, item.ChildUnitId)
                    && !_pan03AttachTracker.TryGetAttach(item.AttachId, ref existingAttach))
                {
                    MountPan03AttachStatic(item.HostUnitId, item.ChildUnitId, host, child, item.Anchor, tick, retryPersistentTicksUsec);
                    any = true;
                }

                _pan09PendingAttaches.Remove(kv.Key);
            }

            if (any)
            {
                RefreshPan03HasPersistent();
            }
        }

        if (_pan09PendingLinks.Count > 0)
        {
            bool any = false;
            foreach (KeyValuePair<string, Pan09PendingLink> kv in _pan09PendingLinks.ToArray())
            {
                Pan09PendingLink item = kv.Value;
                // Like attaches, a link needs both endpoints. A terminal endpoint drops the link,
                // and a missing one defers it.
                if (IsUnitTerminal(item.SourceUnitId) || IsUnitTerminal(item.TargetUnitId))
                {
                    _pan09PendingLinks.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? src = ResolvePan09LiveEntity(item.SourceUnitId);
                BattleUnitEntity? tgt = ResolvePan09LiveEntity(item.TargetUnitId);
                if (src is null || tgt is null)
                {
                    continue;
                }

                if (IsPan03UnitAliveAndValid(src, item.SourceUnitId) && IsPan03UnitAliveAndValid(tgt, item.TargetUnitId))
                {
                    MountPan03LinkStatic(item.LinkId, item.SourceUnitId, item.TargetUnitId, item.Style, item.AssetId, tick, retryPersistentTicksUsec);
                    any = true;
                }

                _pan09PendingLinks.Remove(kv.Key);
            }

            if (any)
            {
                RefreshPan03HasPersistent();
            }
        }

        if (_pan09PendingBuffBadges.Count > 0)
        {
            foreach (KeyValuePair<(int UnitId, string Kind), BattleBuffBadgeSnapshotDto> kv in _pan09PendingBuffBadges.ToArray())
            {
                BattleBuffBadgeSnapshotDto item = kv.Value;
                if (IsUnitTerminal(item.UnitNumber))
                {
                    _pan09PendingBuffBadges.Remove(kv.Key);
                    continue;
                }

                BattleUnitEntity? unit = ResolvePan09LiveEntity(item.UnitNumber);
                if (unit is null)
                {
                    continue;
                }

                // A layout refresh is requested only when the buff badge actually mounted.
                if (!_buffBadges.ContainsKey(kv.Key) && MountSingleBuffBadgeStatic(item, unit))
                {
                    unitsNeedingBadgeLayout.Add(item.UnitNumber);
                }

                _pan09PendingBuffBadges.Remove(kv.Key);
            }
        }

        if (_pan09PendingBubbles.Count > 0)
        {
            foreach (KeyValuePair<int, (string Text, string Style)> kv in _pan09PendingBubbles.ToArray())
            {
                int unitId = kv.Key;
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingBubbles.Remove(unitId);
                    continue;
                }

                if (ResolvePan09LiveEntity(unitId) is null)
                {
                    continue;
                }

                // A bubble already on the unit is kept, not replaced by the pending text.
                if (!_battleBubbles.ContainsKey(unitId))
                {
                    EnsurePan05HudIndicators().ApplyBattleBubble(
                        new BattleBubbleOpPayload
                        {
                            Unit = unitId,
                            Text = kv.Value.Text,
                            Style = kv.Value.Style,
                        });
                    SyncPan05PersistenceFlag();
                }

                _pan09PendingBubbles.Remove(unitId);
            }
        }

        if (_pan09PendingPan05Units.Count > 0)
        {
            bool any = false;
            foreach (int unitId in _pan09PendingPan05Units.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingPan05Units.Remove(unitId);
                    continue;
                }

                if (ResolvePan09LiveEntity(unitId) is null)
                {
                    continue;
                }

                // Nothing is mounted per unit here. A single Tick after the loop redraws HUD
                // indicators for every unit that became live.
                any = true;
                _pan09PendingPan05Units.Remove(unitId);
            }

            // If the HUD indicators were never created, live units are still dequeued without a
            // redraw.
            if (any && _pan05HudIndicators is not null)
            {
                _pan05HudIndicators.Tick(tick);
                SyncPan05PersistenceFlag();
            }
        }

        if (_pan09PendingPan06BossUnits.Count > 0)
        {
            foreach (int unitId in _pan09PendingPan06BossUnits.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingPan06BossUnits.Remove(unitId);
                    continue;
                }

                if (ResolvePan09LiveEntity(unitId) is null)
                {
                    continue;
                }

                // The boss bar syncs from state when a mount exists. The unit is dequeued either
                // way.
                _pan06BossHpBarMount?.SyncUnitFromState(unitId);
                SyncPan06PersistenceFlag();
                _pan09PendingPan06BossUnits.Remove(unitId);
            }
        }

        if (_pan09PendingPan11Units.Count > 0)
        {
            foreach (int unitId in _pan09PendingPan11Units.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingPan11Units.Remove(unitId);
                    continue;
                }

                if (ResolvePan09LiveEntity(unitId) is null)
                {
                    continue;
                }

                foreach (Pan11SchoolGaugeEntry gauge in _pan11State.ActiveGauges)
                {
                    // Only visible generic-mode gauges belonging to this unit are re-rendered
                    // here.
                    if (gauge.Unit != unitId || gauge.Mode != Pan11SchoolGaugeMode.Generic || !gauge.Visible)
                    {
                        continue;
                    }

                    RenderPan11GenericGauge(gauge);
                }

                // The HuanMo visual is re-created only if the unit has state for it and no visual
                // exists yet.
                if (_pan11State.TryGetHuanMoState(unitId, out Pan11HuanMoEntry snapshot) && !_pan11HuanMoFxVisuals.ContainsKey(unitId))
                {
                    SyncPan11HuanMoVisual(snapshot);
                }

                SyncPan11PersistenceFlag();
                _pan09PendingPan11Units.Remove(unitId);
            }
        }

        if (_pan09PendingPan12Units.Count > 0)
        {
            foreach (int unitId in _pan09PendingPan12Units.ToArray())
            {
                if (IsUnitTerminal(unitId))
                {
                    _pan09PendingPan12Units.Remove(unitId);
                    continue;
                }

                BattleUnitEntity? entity = ResolvePan09LiveEntity(unitId);
                if (entity is null)
                {
                    continue;
                }

                // Units that are down or dead are dequeued without mounting ride or costume
                // visuals.
                if (!entity.IsDownDead)
                {
                    SyncPan12SingleUnitPendingVisuals(unitId, entity);
                }

                SyncPan12PersistenceFlag();
                _pan09PendingPan12Units.Remove(unitId);
            }
        }

        // Layout runs after every queue, so a unit that gained both a role badge and a buff badge
        // is laid out once.
        foreach (int badgedUnitId in unitsNeedingBadgeLayout)
        {
            UpdateBuffBadgesForUnit(badgedUnitId);
            LayoutPan03RoleBadgesForUnit(badgedUnitId, retryPersistentTicksUsec);
            _pan05HudIndicators?.RefreshUnitLayout(badgedUnitId);
        }
    }

    /// <summary>Mounts PAN-12 costume/ride placeholders after the base actor is alive again (after apply_snapshot remount).</summary>
    private void SyncPan12SingleUnitPendingVisuals(int unitId, BattleUnitEntity entity)
    {
        // The ride mounts only when state says the unit is mounted, and either no visual exists or
        // the existing one shows a different mount key.
        if (_pan12State.TryGetWarRide(unitId, out Pan12WarRideEntry? mount)
            && mount is { IsMounted: true })
        {
            if (!_pan12RideVisuals.TryGetValue(unitId, out Pan12RideVisual? existing)
                || !string.Equals(existing.MountKey, mount.MountKey, StringComparison.Ordinal))
            {
                // Direction is resolved per unit because frame decoding depends on it.
                int dir = ResolvePan12UnitDirection(unitId, entity);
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
                // If decoding fails the ride stays unmounted, and since the caller then dequeues
                // the unit, it is not retried.
                if (TryDecodePan12MountFrames(payload, dir, out ImageTexture[]? textures, out WasReader.FrameData[]? metadata))
                {
                    MountPan12RideVisual(entity, mount, textures!, metadata!);
                }
            }
        }

        foreach (Pan12AvatarEffectEntry entry in _pan12State.GetUnitAvatarEffects(unitId))
        {
            (int AvatarUnitId, string EffectId) key = (entry.Unit, entry.EffectId);
            if (_pan12AvatarVisuals.ContainsKey(key))
            {
                continue;
            }

            // EffectKey is used as the asset id when AssetId is null or empty.
            string assetId = !string.IsNullOrEmpty(entry.AssetId) ? entry.AssetId : entry.EffectKey;
            if (TryDecodePan12AvatarFrames(assetId, out ImageTexture[]? textures, out WasReader.FrameData[]? metadata))
            {
                MountPan12AvatarEffectVisual(entity, entry, textures!, metadata!);
            }
        }
    }

    /// <summary>
    /// This must list the same ten queues as CountPan09PendingItems and
    /// ClearPan09PendingUnitRetries. A new queue has to be added to all three.
    /// </summary>
    private bool HasAnyPan09PendingUnitRetries() =>
        _pan09PendingPan02.Count > 0
        || _pan09PendingRoleBadges.Count > 0
        || _pan09PendingAttaches.Count > 0
        || _pan09PendingLinks.Count > 0
        || _pan09PendingBuffBadges.Count > 0
        || _pan09PendingBubbles.Count > 0
        || _pan09PendingPan05Units.Count > 0
        || _pan09PendingPan06BossUnits.Count > 0
        || _pan09PendingPan11Units.Count > 0
        || _pan09PendingPan12Units.Count > 0;

    private int CountPan09PendingItems() =>
        _pan09PendingPan02.Count + _pan09PendingRoleBadges.Count + _pan09PendingAttaches.Count +
        _pan09PendingLinks.Count + _pan09PendingBuffBadges.Count + _pan09PendingBubbles.Count +
        _pan09PendingPan05Units.Count + _pan09PendingPan06BossUnits.Count +
        _pan09PendingPan11Units.Count + _pan09PendingPan12Units.Count;

    private void ClearPan09PendingUnitRetries()
    {
        _pan09PendingPan02.Clear();
        _pan09PendingRoleBadges.Clear();
        _pan09PendingAttaches.Clear();
        _pan09PendingLinks.Clear();
        _pan09PendingBuffBadges.Clear();
        _pan09PendingBubbles.Clear();
        _pan09PendingPan05Units.Clear();
        _pan09PendingPan06BossUnits.Clear();
        _pan09PendingPan11Units.Clear();
        _pan09PendingPan12Units.Clear();
    }

    /// <summary>
    /// PAN-09: 收集快照引用的单位（姿态单位、附着/连线目标、学派量表、Boss 阶段、标记、Buff 徽章）。
    /// 无解析器或无引用单位时返回 true；<paramref name="requireAllReferencedUnits"/> 为 true 时要求全部存活，
    /// 否则任一存活即可。
    /// </summary>
    private bool AreSnapshotReferencedUnitsReady(BattleVisualSnapshotDto snapshot, bool requireAllReferencedUnits)
    {
        // Without a resolver no unit can be checked, so the snapshot counts as ready.
        if (_resolve is null)
        {
            return true;
        }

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

                // Zero ids mean "no unit" in every collection below and are never added.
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

        // A snapshot that references no unit is ready.
        if (referenced.Count == 0)
        {
            return true;
        }

        // requireAllReferencedUnits=true 时必须所有 referenced 都已 mount；
        // 否则任一 live 即可。
        if (requireAllReferencedUnits)
        {
            foreach (int unitId in referenced)
            {
                if (ResolvePan09LiveEntity(unitId) is null)
                {
                    return false;
                }
            }

            return true;
        }

        // Lenient mode: one live referenced unit is enough.
        foreach (int unitId in referenced)
        {
            if (ResolvePan09LiveEntity(unitId) is not null)
            {
                return true;
            }
        }

        return false;
    }

    private BattleUnitEntity? ResolvePan09LiveEntity(int unitId)
    {
        if (unitId == 0 || _resolve is null)
        {
            return null;
        }

        BattleUnitEntity? entity = _resolve(unitId);
        // A unit counts as live only when the resolved node is still a valid instance, not queued
        // for deletion, and inside the scene tree. A node that exists but is not mounted is not
        // live.
        if (entity is null
            || !GodotObject.IsInstanceValid(entity)
            || entity.IsQueuedForDeletion()
            || !entity.IsInsideTree())
        {
            return null;
        }

        return entity;
    }

    private static string? NormalizePan09BattleId(string? battleId)
    {
        // Blank ids become null, and others are trimmed, so " b1 " and "b1" compare equal.
        if (string.IsNullOrWhiteSpace(battleId))
        {
            return null;
        }

        return battleId.Trim();
    }

    private static bool IsAfterActionTiming(string? snapshotTiming)
    {
        // The comparison ignores case and surrounding whitespace, so " After_Action " matches.
        // Null or blank is never after-action.
        return !string.IsNullOrWhiteSpace(snapshotTiming)
               && string.Equals(snapshotTiming.Trim(), "after_action", StringComparison.OrdinalIgnoreCase);
    }
}
