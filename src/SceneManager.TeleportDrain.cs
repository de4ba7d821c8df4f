/*
 * Queues, runs and drops authority teleport requests so they apply in arrival order and only for
 * the live connection generation. PlayTeleportAsync either runs a request at once under the
 * _drainingTeleports flag or enqueues it with a TaskCompletionSource that the caller awaits. The
 * drain loop then takes requests from the head of _pendingTeleports and completes each source with
 * the load result, or with false when the request is skipped or purged. Each request carries the
 * connection generation and an order sequence allocated on arrival. The query helpers scan
 * _inFlightTeleport and the queue so other code can ask whether a newer same-generation move is
 * still coming.
 */
using DORSAREN.Autoload;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


public partial class SceneManager : Node
{
    /// <summary>
    /// M3 · 作废不属于当前 authority 代次（及可选顺序下界之前）的历史待执行传送，
    /// 防止串场/掉线/对方正在切网时的旧切场随后回放。
    /// </summary>
    private void PurgeStalePendingTeleports(long expectedConnGen, long minExclusiveOrderSeq = 0)
    {
        // A non-positive expected generation purges nothing, so an unknown connection never
        // empties the queue.
        if (_pendingTeleports.Count == 0 || expectedConnGen <= 0)
            return;

        // Rotates the queue once using the count taken before the loop. Each item is dequeued and
        // either re-enqueued at the back or resolved, so survivors keep their relative order.
        // Looping on the live Count would never end, because kept items go back in.
        var n = _pendingTeleports.Count;
        var purged = 0;
        for (var i = 0; i < n; i++)
        {
            var item = _pendingTeleports.Dequeue();
            if (!AuthorityMoveOrderCoordinator.IsPendingTeleportStale(
                    item.ConnectionGen,
                    item.AuthorityOrderSeq,
                    expectedConnGen,
                    minExclusiveOrderSeq))
            {
                _pendingTeleports.Enqueue(item);
                continue;
            }

            purged++;
            // Resolving with false releases any caller awaiting this entry in PlayTeleportAsync,
            // which then returns false.
            item.Tcs.TrySetResult(false);
        }

        if (purged > 0)
        {
            GameLog.W(
                $"[SceneManager] 已作废过期代次/旧序号待执行传送 · purged={purged} expectedConnGen={expectedConnGen} minExclusiveSeq={minExclusiveOrderSeq} remaining={_pendingTeleports.Count}");
        }
    }

    private bool IsSelfContainedTeleport(QueuedTeleportRequest item)
    {
        // True when applying the request does not depend on an unfinished scene. That means a
        // reload, or a no-reload move into the current scene and owner once the scene is fully
        // committed.
        if (item?.Dto == null)
            return false;

        // A missing ReloadScene counts as a reload.
        return (item.Dto.ReloadScene ?? true) ||
            (_sceneFullyCommitted &&
             item.Dto.SceneId == CurrentSceneId &&
             item.Dto.InstanceOwnerId == CurrentInstanceOwnerId);
    }

    /// <summary>
    /// Reload target may still be pending; match its target instead of the old scene.
    /// </summary>
    private bool IsSelfContainedOrMatchesPendingTarget(
        QueuedTeleportRequest item,
        int pendingSceneId,
        long pendingInstanceOwnerId)
    {
        if (item?.Dto == null)
            return false;
        // The checks run in a fixed order: reload, then the pending target, then the committed
        // current scene. Example: the pending target is scene 5 with owner 0 and the item is a
        // no-reload move to scene 5, owner 0. It matches even though the current scene is still
        // the old one.
        if (item.Dto.ReloadScene ?? true)
            return true;
        if (item.Dto.SceneId == pendingSceneId && item.Dto.InstanceOwnerId == pendingInstanceOwnerId)
            return true;
        return _sceneFullyCommitted &&
               item.Dto.SceneId == CurrentSceneId &&
               item.Dto.InstanceOwnerId == CurrentInstanceOwnerId;
    }

    /// <summary>
    /// A newer same-generation authority move is already applied, in flight,
    /// or queued for the pending target.
    /// </summary>
    private bool HasConcurrentNewerAuthorityMoveForPendingCommit(
        long connGen,
        long activeWm,
        int pendingSceneId,
        long pendingInstanceOwnerId)
    {
        if (connGen <= 0)
            return false;
        // A generation the client has already left can never count as concurrent.
        if ((NetworkAutoload.Instance?.ClientConnectionGen ?? 0L) != connGen)
            return false;
        // An already applied newer move short-circuits before the in-flight and queue scans.
        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(connGen, activeWm))
            return true;

        // Read the field once so both checks see the same request.
        var inFlight = _inFlightTeleport;
        if (inFlight is not null &&
            inFlight.ConnectionGen == connGen &&
            inFlight.AuthorityOrderSeq > activeWm &&
            IsSelfContainedOrMatchesPendingTarget(inFlight, pendingSceneId, pendingInstanceOwnerId))
        {
            return true;
        }

        foreach (var q in _pendingTeleports)
        {
            if (q is null)
                continue;
            if (q.ConnectionGen != connGen)
                continue;
            // Only strictly newer sequences count. With activeWm 7, an entry with seq 7 is ignored
            // and one with seq 8 qualifies.
            if (q.AuthorityOrderSeq <= activeWm)
                continue;
            if (IsSelfContainedOrMatchesPendingTarget(q, pendingSceneId, pendingInstanceOwnerId))
            {
                return true;
            }
        }
        return false;
    }

    private bool HasNewerSameGenReloadTeleport(long connGen, long activeWm)
    {
        // Unlike the pending-commit check, this ignores the live generation and applied moves and
        // looks only at reloads.
        if (connGen <= 0)
            return false;

        static bool IsReload(QueuedTeleportRequest item)
        {
            // A request without a Dto is treated as a reload here, whereas IsSelfContainedTeleport
            // returns false for it.
            return item?.Dto == null ||
                   (item.Dto.ReloadScene ?? true);
        }

        var inFlight = _inFlightTeleport;
        if (inFlight is not null &&
            inFlight.ConnectionGen == connGen &&
            inFlight.AuthorityOrderSeq > activeWm &&
            IsReload(inFlight))
        {
            return true;
        }

        foreach (var q in _pendingTeleports)
        {
            if (q is null)
                continue;
            if (q.ConnectionGen != connGen)
                continue;
            if (q.AuthorityOrderSeq <= activeWm)
                continue;
            if (IsReload(q))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 在指定 authority 上下文中执行 Encounter 应用；
    /// 进入前快照、退出后还原。
    /// </summary>
    private void ApplyEncounterWithAuthorityContext(
        long connGen,
        long orderSeq,
        Action applyAction)
    {
        // The outer context is saved so nested calls restore it, and the finally restores it even
        // if applyAction throws.
        var previousConnGen = _activeEncounterApplyConnGen;
        var previousOrderSeq = _activeEncounterApplyOrderSeq;
        // Without a positive generation, both values are cleared to 0 and orderSeq is dropped.
        _activeEncounterApplyConnGen = connGen > 0 ? connGen : 0;
        _activeEncounterApplyOrderSeq = connGen > 0 ? orderSeq : 0;
        try
        {
            applyAction();
        }
        finally
        {
            _activeEncounterApplyConnGen = previousConnGen;
            _activeEncounterApplyOrderSeq = previousOrderSeq;
        }
    }

    /// <summary>
    /// Checks whether a same-generation authority teleport strictly after
    /// <paramref name="afterOrderSeq"/> is still alive (in-flight, or still queued).
    /// </summary>
    private bool HasLiveSameGenTeleportAfter(long connGen, long afterOrderSeq)
    {
        // A sequence of 0 is allowed here, so any live same-generation request with seq 1 or
        // higher counts.
        if (connGen <= 0 || afterOrderSeq < 0)
            return false;

        var inFlight = _inFlightTeleport;
        if (inFlight is not null &&
            inFlight.ConnectionGen == connGen &&
            inFlight.AuthorityOrderSeq > afterOrderSeq)
        {
            return true;
        }

        foreach (var q in _pendingTeleports)
        {
            if (q is null)
                continue;
            if (q.ConnectionGen != connGen)
                continue;
            if (q.AuthorityOrderSeq <= afterOrderSeq)
                continue;
            // Any newer same-generation entry is enough; its target and reload flag are not
            // checked.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Latest self-contained same-generation teleport strictly newer than
    /// <paramref name="orderSeq"/>.
    /// </summary>
    private QueuedTeleportRequest FindLatestSelfContainedNewerTeleport(long connGen, long orderSeq)
    {
        if (connGen <= 0 || orderSeq < 0)
            return null;

        // Keeps the highest sequence. The in-flight request is taken first and a queued entry
        // replaces it only if strictly greater. Example: in-flight seq 9 and queued self-contained
        // seq 8 and 11 give 11.
        QueuedTeleportRequest best = null;
        var inFlight = _inFlightTeleport;
        if (inFlight is not null &&
            inFlight.ConnectionGen == connGen &&
            inFlight.AuthorityOrderSeq > orderSeq &&
            IsSelfContainedTeleport(inFlight))
        {
            best = inFlight;
        }

        foreach (var q in _pendingTeleports)
        {
            if (q.ConnectionGen != connGen)
                continue;
            if (q.AuthorityOrderSeq <= orderSeq)
                continue;
            if (!IsSelfContainedTeleport(q))
                continue;
            if (best == null || q.AuthorityOrderSeq > best.AuthorityOrderSeq)
                best = q;
        }
        return best;
    }

    private bool HasNewerSameGenPendingTeleport(long connGen, long orderSeq)
    {
        // Also true when only the in-flight request qualifies, and only self-contained requests
        // count.
        return FindLatestSelfContainedNewerTeleport(connGen, orderSeq) != null;
    }

    /// <summary>
    /// 队首为无需重载的同 generation、更高 seq 目标。
    /// </summary>
    private bool HasQueuedSameTargetNoReloadTeleport(
        long connGen,
        long afterOrderSeq,
        int sceneId,
        long instanceOwnerId)
    {
        if (connGen <= 0 || _pendingTeleports.Count == 0)
            return false;
        // Only the queue head is inspected; a matching entry further back returns false.
        var head = _pendingTeleports.Peek();
        return head.ConnectionGen == connGen &&
               head.AuthorityOrderSeq > afterOrderSeq &&
               head.Dto is { ReloadScene: false } &&
               head.Dto.SceneId == sceneId &&
               head.Dto.InstanceOwnerId == instanceOwnerId;
    }

    /// <summary>
    /// Plays a teleport event now, or queues it while the scene is busy.
    /// </summary>
    public async Task<bool> PlayTeleportAsync(TeleportEventDto dto, bool defaultFade = true)
    {
        if (dto == null)
            return false;

        var connGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
        // A sequence is allocated on every call, including calls that end up queued, so arrival
        // order fixes the sequence.
        var orderSeq = AuthorityMoveOrder.AllocateSeq();
        // While the scene is not committed, a no-reload move into the current scene could apply to
        // a scene that is about to be replaced, so it waits.
        var deferSameCommitted =
            !_sceneFullyCommitted &&
            !_initialSceneLoadedAwaitingTeleportConfirm &&
            dto.ReloadScene == false &&
            dto.SceneId == CurrentSceneId &&
            dto.InstanceOwnerId == CurrentInstanceOwnerId;
        var deferReconnectTarget =
            dto.ReloadScene == false &&
            AuthorityMoveOrder.MatchesPendingReconnectTarget(connGen, orderSeq, dto.SceneId, dto.InstanceOwnerId);
        // A non-empty queue alone forces queueing, so a new request never overtakes older ones.
        if (!IsSceneObjectsInitialized ||
            deferSameCommitted ||
            deferReconnectTarget ||
            IsInBattle || _battleTransitioning || _isSwitching || _drainingTeleports ||
            _drainingReconnectPose || _pendingReconnectPoseRequest != null ||
            _pendingTeleports.Count > 0)
        {
            // Continuations run asynchronously, so an awaiting caller does not resume inside the
            // drain loop's TrySetResult.
            var tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingTeleports.Enqueue(
                new QueuedTeleportRequest(dto, defaultFade, tcs, connGen, orderSeq));
            GameLog.I(
                $"[SceneManager] 传送事件入队等待 scene={dto.SceneId} ({dto.X},{dto.Y}) gen={connGen} seq={orderSeq} objInit={IsSceneObjectsInitialized} deferSame={deferSameCommitted} deferReconnTarget={deferReconnectTarget} inBattle={IsInBattle} battleTrans={_battleTransitioning} switching={_isSwitching} reconn={_drainingReconnectPose} queue={_pendingTeleports.Count}");
            // Only reload requests schedule a drain, and only when no blocker is set; no-reload
            // requests wait for some other drain trigger.
            if ((dto.ReloadScene ?? true) &&
                IsSceneObjectsInitialized &&
                !IsInBattle && !_battleTransitioning && !_isSwitching && !_drainingTeleports &&
                !_drainingReconnectPose && _pendingReconnectPoseRequest == null)
            {
                // The deferred call runs later on the main loop, after this method has reached its
                // await.
                Callable.From(() => RunObservedAsync(DrainPendingTeleportsAsync(),
                    "DrainPendingTeleportsAsync")).CallDeferred();
            }

            return await tcs.Task;
        }

        // Set before executing so concurrent calls queue and DrainPendingTeleportsAsync returns
        // early.
        _drainingTeleports = true;
        var directReq = new QueuedTeleportRequest(
            dto,
            defaultFade,
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
            connGen,
            orderSeq);
        var loaded = false;
        try
        {
            loaded = await ExecuteTeleportNowAsync(dto, defaultFade, connGen, orderSeq, directReq);
            // The finally repeats TrySetResult, so if ExecuteTeleportNowAsync throws, the source
            // still completes with the default false.
            directReq.Tcs.TrySetResult(loaded);
            // Same as async DrainPendingTeleportsAsync: older queued teleports may target
            // a different scene and must not wait for another Poll while idle.
            await DrainPendingTeleportsCoreAsync();
            return loaded;
        }
        finally
        {
            directReq.Tcs.TrySetResult(loaded);
            _drainingTeleports = false;
        }
    }

    private async Task DrainPendingTeleportsAsync()
    {
        // Recovery work counts as pending even with an empty queue, so the core still reaches
        // RecoverUnconfirmedOnlineSceneAfterDrainAsync.
        var hasPendingPostCommitRecovery =
            !_sceneFullyCommitted && _pendingUnconfirmedSwitchConnGen > 0;
        var hasPendingInitialConfirmRecovery =
            _initialSceneLoadedAwaitingTeleportConfirm && !_sceneFullyCommitted;
        var hasPendingWork =
            _pendingTeleports.Count > 0 ||
            hasPendingPostCommitRecovery ||
            hasPendingInitialConfirmRecovery;
        if (_drainingTeleports || !IsSceneObjectsInitialized ||
            !hasPendingWork ||
            IsInBattle || _battleTransitioning || _isSwitching ||
            _drainingReconnectPose)
        {
            return;
        }

        _drainingTeleports = true;
        try
        {
            await DrainPendingTeleportsCoreAsync();
        }
        finally
        {
            _drainingTeleports = false;
        }
    }

    private void PurgeSameGenTeleportsBeforeSeq(
        long connGen,
        long exclusiveBeforeSeq)
    {
        // Beyond same-generation entries, entries from any other known generation are purged too.
        if (_pendingTeleports.Count == 0 || exclusiveBeforeSeq <= 0)
            return;

        var n = _pendingTeleports.Count;
        var purged = 0;
        for (var i = 0; i < n; i++)
        {
            var item = _pendingTeleports.Dequeue();
            // Example with connGen 4 and exclusiveBeforeSeq 10: gen 3 seq 20 is purged as
            // cross-generation, gen 4 seq 9 is purged, gen 4 seq 10 is kept, and gen 0 seq 5 is
            // purged because an unknown generation counts as the same.
            var purgeCrossGen = connGen > 0 && item.ConnectionGen > 0 &&
                item.ConnectionGen != connGen;
            var purgeSameGen = (connGen <= 0 || item.ConnectionGen <= 0 ||
                item.ConnectionGen == connGen) &&
                item.AuthorityOrderSeq < exclusiveBeforeSeq;
            if (!purgeCrossGen && !purgeSameGen)
            {
                _pendingTeleports.Enqueue(item);
                continue;
            }

            purged++;
            item.Tcs.TrySetResult(false);
        }

        if (purged > 0)
        {
            GameLog.I(
                $"[SceneManager] 已作废被更新重载传送超越的前置挂起项 · purged={purged} connGen={connGen} beforeSeq={exclusiveBeforeSeq} remaining={_pendingTeleports.Count}");
        }
    }

    private async Task DrainPendingTeleportsCoreAsync()
    {
        // The conditions are rechecked on every pass because each await can change scene or battle
        // state. When a blocker appears, the remaining entries stay queued for a later drain.
        while (_pendingTeleports.Count > 0 &&
               IsInsideTree() &&
               IsSceneObjectsInitialized &&
               !IsInBattle && !_battleTransitioning && !_isSwitching &&
               !_drainingReconnectPose)
        {
            // Peek first so the head is removed only once its fate is decided.
            var next = _pendingTeleports.Peek();
            var liveConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
            // The generation is only compared when a network instance exists and the entry has a
            // positive generation.
            if (NetworkAutoload.Instance is not null &&
                next.ConnectionGen > 0 &&
                next.ConnectionGen != liveConnGen)
            {
                var skipped = _pendingTeleports.Dequeue();
                GameLog.D($"[SceneManager] 跳过过期代次传送 · reqGen={skipped.ConnectionGen} liveGen={liveConnGen} scene={skipped.Dto?.SceneId}");
                skipped.Tcs.TrySetResult(false);
                continue;
            }

            if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                    next.ConnectionGen, next.AuthorityOrderSeq))
            {
                var skipped = _pendingTeleports.Dequeue();
                GameLog.D(
                    $"[SceneManager] 跳过已被同代次更高顺序号覆盖的排队传送 · gen={skipped.ConnectionGen} seq={skipped.AuthorityOrderSeq} scene={skipped.Dto?.SceneId}");
                skipped.Tcs.TrySetResult(false);
                continue;
            }

            // A no-reload move into the current scene cannot run before commit. The loop either
            // waits or clears the way to a superseding reload.
            if (!_sceneFullyCommitted && !_initialSceneLoadedAwaitingTeleportConfirm &&
                next.Dto is not null)
            {
                if (next.Dto.ReloadScene == false &&
                    next.Dto.SceneId == CurrentSceneId &&
                    next.Dto.InstanceOwnerId == CurrentInstanceOwnerId)
                {
                    // The probes snapshot the queue. A missing Dto counts as a reload, and a
                    // missing scene or owner becomes 0.
                    var purgeProbes = new List<QueuedTeleportProbe>(_pendingTeleports.Count);
                    foreach (var q in _pendingTeleports)
                    {
                        purgeProbes.Add(new QueuedTeleportProbe(
                            q.ConnectionGen, q.AuthorityOrderSeq,
                            q.Dto == null || (q.Dto.ReloadScene ?? true),
                            q.Dto?.SceneId ?? 0,
                            q.Dto?.InstanceOwnerId ?? 0));
                    }
                    if (!TeleportQueueResolution.TryFindBlockingSupersedingReloadSeq(
                            purgeProbes, liveConnGen, _sceneFullyCommitted,
                            CurrentSceneId, CurrentInstanceOwnerId,
                            out var beforeReload))
                    {
                        // With no blocking reload found, draining stops and the head stays queued
                        // until commit.
                        break;
                    }

                    // Resolves the entries before that reload with false, then re-evaluates the
                    // new head.
                    PurgeSameGenTeleportsBeforeSeq(liveConnGen, beforeReload);
                    continue;
                }
            }

            // Dequeued before executing, so the queue no longer includes it while it runs.
            var req = _pendingTeleports.Dequeue();
            var loaded = false;
            try
            {
                loaded = await ExecuteTeleportNowAsync(
                    req.Dto,
                    req.DefaultFade,
                    req.ConnectionGen,
                    req.AuthorityOrderSeq,
                    req);
            }
            catch (Exception ex)
            {
                GameLog.E($"[SceneManager] DrainPendingTeleportsCoreAsync 异常 · {ex}");
            }

            req.Tcs.TrySetResult(loaded);
        }

        // Runs however the loop ended, whether emptied, blocked or broken out.
        await RecoverUnconfirmedOnlineSceneAfterDrainAsync();
    }
}
