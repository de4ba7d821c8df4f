/*
 * Restores the player's world pose after a reconnect and settles the matching waiter with true or
 * false. Requests sit in a single slot, `_pendingReconnectPoseRequest`, and one drain loop
 * consumes them. The loop first waits out scene switches and teleport drains. It then either
 * switches to the snapshot's scene or, when the snapshot is stale, re-reports the current map.
 * When a newer same-generation teleport is queued, the request is handed off; the drain's finally
 * block starts `CompleteSupersededReconnectPoseAsync` for each hand-off, which follows that
 * teleport chain until it can commit or fail. The remaining methods commit connection-generation
 * state, settle reconnects that a battle took over, tear down stale battle UI, and start battle
 * entry or exit.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class SceneManager : Node
{
    private async Task DrainReconnectWorldPoseAsync(CancellationToken lifecycleCt)
    {
        // Reentrancy guard. A second caller returns at once, because the running loop re-reads the
        // slot on every pass and picks up any request posted meanwhile.
        if (_drainingReconnectPose)
            return;
        _drainingReconnectPose = true;
        // Reset per drain so that the hand-off list read in the finally block holds only entries
        // from this run.
        supersededWaiters = null;
        try
        {
            while (_pendingReconnectPoseRequest != null && !lifecycleCt.IsCancellationRequested
                && GodotObject.IsInstanceValid(this) && IsInsideTree())
            {
                // Polls once per frame while a scene switch or teleport drain is running, so the
                // pose restore never overlaps them. The wait also stops early if the slot empties
                // or the request's own reconnect token is cancelled.
                while ((_isSwitching || _drainingTeleports) && !lifecycleCt.IsCancellationRequested
                    && GodotObject.IsInstanceValid(this) && IsInsideTree()
                    && _pendingReconnectPoseRequest != null
                    && !_pendingReconnectPoseRequest.ReconnectCt.IsCancellationRequested)
                {
                    // ProcessFrame fires once per frame, so each pass yields exactly one frame.
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }

                // Teardown or shutdown during the wait fails every outstanding pose waiter instead
                // of leaving them pending.
                if (lifecycleCt.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                {
                    CompletePendingReconnectPoseWaiters(false);
                    return;
                }

                // Take the request out of the slot before any further await. A request posted
                // later then lands in the empty slot and is handled on the next pass rather than
                // being overwritten.
                var req = _pendingReconnectPoseRequest;
                _pendingReconnectPoseRequest = null;
                // A request without a pose cannot be restored, so its waiter gets false. The slot
                // is already empty, so returning ends the loop.
                if (req?.Pose == null)
                {
                    req?.Tcs.TrySetResult(false);
                    return;
                }

                // Cancels when either the node lifecycle or this request's reconnect ends. `using
                // var` inside the loop body disposes it at the end of every pass, including passes
                // left through `continue`.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycleCt, req.ReconnectCt);
                var linkedCt = linkedCts.Token;
                // Requests cancelled or invalidated while they waited are completed with false and
                // skipped without touching the scene.
                if (linkedCt.IsCancellationRequested || (req.IsStillValid != null && !req.IsStillValid()))
                {
                    GameLog.D($"[SceneManager] 跳过已过期/取消重连 WorldPose 对位 · seq={req.Seq} scene={req.Pose.SceneId}");
                    req.Tcs.TrySetResult(false);
                    continue;
                }

                // Runs before the superseded checks, so the teleport queue scanned below reflects
                // only the entries the purge keeps for this generation and sequence.
                PurgeStalePendingTeleports(req.ExpectedConnGen, req.AuthorityOrderSeq);

                // When the snapshot is reported superseded, this loop moves on without completing
                // the request itself.
                if (DiscardReconnectSnapshotIfSuperseded(req, req.AuthorityOrderSeq))
                    continue;

                var newerTeleport = FindLatestSelfContainedNewerTeleport(
                    req.ExpectedConnGen, req.AuthorityOrderSeq);
                var hasNewerTeleport = newerTeleport != null;
                // The skip decision depends on whether a newer self-contained teleport exists.
                // With one, the request follows it; without one, the current map is re-confirmed
                // instead of restoring the older snapshot.
                if (AuthorityMoveOrder.ShouldSkipStaleReconnectSnapshot(
                        req.ExpectedConnGen, req.AuthorityOrderSeq, hasNewerTeleport))
                {
                    if (hasNewerTeleport)
                    {
                        GameLog.I($"[SceneManager] 同连接存在更新待执行传送，延后以其结果收口重连对位 · " +
                            $"connGen={req.ExpectedConnGen} reconnectSeq={req.AuthorityOrderSeq} tpSeq={newerTeleport.AuthorityOrderSeq}");
                        // Defers completion behind the newer teleport. The finally block later
                        // starts a continuation that waits for that teleport's outcome.
                        RequeueReconnectPoseBehindNewerTeleport(req, newerTeleport);
                        continue;
                    }

                    GameLog.I($"[SceneManager] 同连接已落地更新权威传送，跳过旧重连快照并核验当前图上报 · " +
                        $"connGen={req.ExpectedConnGen} reconnectSeq={req.AuthorityOrderSeq}");
                    // Captured before the report, so the later superseded checks compare against
                    // the sequence as of the report rather than any value that moved during the
                    // await.
                    var skipConfirmWatermark = AuthorityMoveOrder.PeekCurrentSeq();
                    bool skipConfirmOk;
                    try
                    {
                        // `rethrowCancellation` turns cancellation into an exception, so the catch
                        // below completes the waiter with false instead of treating the result as
                        // a plain failure.
                        skipConfirmOk = await ReportEnterMapForNortafenAsync(
                            logWarnOnFail: true,
                            ct: linkedCt,
                            isStillValid: req.IsStillValid,
                            cavansOrderSeqOverride: skipConfirmWatermark,
                            rethrowCancellation: true);
                    }
                    catch (OperationCanceledException)
                    {
                        req.Tcs.TrySetResult(false);
                        continue;
                    }
                    // Re-checked after the await, because the token, the node or the request may
                    // have changed while the report was in flight.
                    var skipConfirmValid = !linkedCt.IsCancellationRequested
                        && GodotObject.IsInstanceValid(this) && IsInsideTree()
                        && (req.IsStillValid == null || req.IsStillValid());
                    if (skipConfirmOk && skipConfirmValid)
                    {
                        // Only a positive connection generation is committed. The commit also
                        // clears the record of an unconfirmed switch.
                        if (req.ExpectedConnGen > 0)
                        {
                            _committedSceneConnGen = req.ExpectedConnGen;
                            _pendingUnconfirmedSwitchConnGen = 0;
                            _pendingUnconfirmedSwitchSceneId = 0;
                        }

                        // Even after a successful report, a newer move may have arrived during the
                        // await, so each hand-off check runs again before the request can succeed.
                        if (DiscardReconnectSnapshotIfSuperseded(req, skipConfirmWatermark))
                            continue;

                        var skipConfirmNewerTeleport = FindLatestSelfContainedNewerTeleport(
                            req.ExpectedConnGen, req.AuthorityOrderSeq);
                        if (skipConfirmNewerTeleport != null)
                        {
                            GameLog.I($"[SceneManager] 跳过路径上报成功后检测到更新同代次传送，转交确认后再收口 · " +
                                $"connGen={req.ExpectedConnGen} tpSeq={skipConfirmNewerTeleport.AuthorityOrderSeq}");
                            RequeueReconnectPoseBehindNewerTeleport(req, skipConfirmNewerTeleport);
                            continue;
                        }

                        // Superseded at the captured watermark: the request goes back into the
                        // slot for another pass, but only if the slot is empty. A newer request
                        // already waiting there is handled next instead.
                        if (IsAuthorityMoveSupersededAtWatermark(
                                req.ExpectedConnGen, skipConfirmWatermark))
                        {
                            if (_pendingReconnectPoseRequest == null)
                            {
                                _pendingReconnectPoseRequest = req;
                            }
                            continue;
                        }

                        if (_sceneFullyCommitted && req.ExpectedConnGen > 0)
                            _committedSceneConnGen = req.ExpectedConnGen;
                        // Success path of the skip branch: sync the theater return pose and try to
                        // resume a suspended movie before signalling true.
                        SyncMovieTheaterReturnPoseForCurrentScene();
                        TryResumeSuspendedMovieAfterBattle();
                        req.Tcs.TrySetResult(true);
                        continue;
                    }

                    // The report failed while the request is still valid. The same hand-off checks
                    // run, so a newer teleport or an applied move can still carry the request;
                    // otherwise it falls through to false.
                    if (skipConfirmValid)
                    {
                        if (DiscardReconnectSnapshotIfSuperseded(req, skipConfirmWatermark))
                            continue;

                        var skipConfirmNewerTeleport = FindLatestSelfContainedNewerTeleport(
                            req.ExpectedConnGen, req.AuthorityOrderSeq);
                        if (skipConfirmNewerTeleport != null)
                        {
                            GameLog.I($"[SceneManager] 跳过路径上报失败后检测到更新同代次传送，转交接手收口 · " +
                                $"connGen={req.ExpectedConnGen} tpSeq={skipConfirmNewerTeleport.AuthorityOrderSeq}");
                            RequeueReconnectPoseBehindNewerTeleport(req, skipConfirmNewerTeleport);
                            continue;
                        }

                        if (IsAuthorityMoveSupersededAtWatermark(
                                req.ExpectedConnGen, skipConfirmWatermark))
                        {
                            if (_pendingReconnectPoseRequest == null)
                            {
                                _pendingReconnectPoseRequest = req;
                            }
                            continue;
                        }
                    }

                    req.Tcs.TrySetResult(false);
                    continue;
                }

                var pose = req.Pose;
                // A null theater host places no restriction. Otherwise the host must accept a
                // world return pose for this scene.
                var theaterAllowsUnconditionalRestore = _movieTheaterHost == null
                    || _movieTheaterHost.CanAcceptWorldReturnPose(pose.SceneId);
                // A restore is redundant only when the scene is fully committed, the theater
                // allows it, and the positive scene ID and instance owner both match the current
                // ones. In that case the two positional flags become false and the movie theater
                // is preserved.
                var canSkipRedundantReconnectRestore = _sceneFullyCommitted
                    && theaterAllowsUnconditionalRestore
                    && pose.SceneId > 0
                    && pose.SceneId == CurrentSceneId
                    && pose.InstanceOwnerId == CurrentInstanceOwnerId;
                // Starts at the request's own sequence. The callback below only ever raises it:
                // request seq 12 with a confirmed seq of 15 gives 15, while a confirmed seq of 10
                // leaves 12.
                var effectiveOrderSeq = req.AuthorityOrderSeq;
                // Pose coordinates are divided by 20 and truncated toward zero, so X = 415 becomes
                // 20 and X = -15 becomes 0. The full pose is also passed along for the switch to
                // use.
                var reconnectRestoreSucceeded = await SwitchSceneToAsync(
                    pose.SceneId,
                    (int)(pose.X / 20.0),
                    (int)(pose.Y / 20.0),
                    pose.InstanceOwnerId,
                    true,
                    pose.NavLayer,
                    pose,
                    !canSkipRedundantReconnectRestore,
                    !canSkipRedundantReconnectRestore,
                    linkedCt,
                    preserveMovieTheater: canSkipRedundantReconnectRestore,
                    isStillValid: req.IsStillValid,
                    requireEnterMapReport: true,
                    onEnterMapReportResult: null,
                    authorityOrderWatermark: new long?(req.AuthorityOrderSeq),
                    exactWorldPixelPos: null,
                    onFinalConfirmedSeq: seq =>
                    {
                        if (seq > effectiveOrderSeq)
                            effectiveOrderSeq = seq;
                    });
                // Validity after the switch is judged separately from its result, so a successful
                // switch that finished after cancellation is not reported as success.
                var overworldRestoreValid = !linkedCt.IsCancellationRequested
                    && GodotObject.IsInstanceValid(this) && IsInsideTree()
                    && (req.IsStillValid == null || req.IsStillValid());
                if (reconnectRestoreSucceeded && overworldRestoreValid)
                {
                    // Records the highest confirmed sequence as applied before the superseded
                    // checks, and those checks then compare against that same raised value.
                    AuthorityMoveOrder.RecordApplied(req.ExpectedConnGen, effectiveOrderSeq);
                    if (DiscardReconnectSnapshotIfSuperseded(req, effectiveOrderSeq))
                        continue;

                    var newerTeleportAfterRestore = FindLatestSelfContainedNewerTeleport(
                        req.ExpectedConnGen, effectiveOrderSeq);
                    if (newerTeleportAfterRestore != null)
                    {
                        GameLog.I($"[SceneManager] 对位完成后检测到更新同代次传送，转交确认后再收口 · connGen={req.ExpectedConnGen} tpSeq={newerTeleportAfterRestore.AuthorityOrderSeq}");
                        RequeueReconnectPoseBehindNewerTeleport(req, newerTeleportAfterRestore);
                        continue;
                    }

                    // A same-generation move applied after this one means the restored pose is
                    // already out of date. The request is re-queued into an empty slot and
                    // restored again.
                    if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                            req.ExpectedConnGen, effectiveOrderSeq))
                    {
                        if (_pendingReconnectPoseRequest == null)
                        {
                            _pendingReconnectPoseRequest = req;
                        }
                        continue;
                    }

                    TryResumeSuspendedMovieAfterBattle();
                    req.Tcs.TrySetResult(true);
                }
                else
                {
                    // Hand-off checks after a failed switch use the request's original sequence,
                    // because no higher sequence was confirmed.
                    if (overworldRestoreValid)
                    {
                        if (DiscardReconnectSnapshotIfSuperseded(req, req.AuthorityOrderSeq))
                            continue;

                        var newerTeleportAfterFailedRestore = FindLatestSelfContainedNewerTeleport(
                            req.ExpectedConnGen, req.AuthorityOrderSeq);
                        if (newerTeleportAfterFailedRestore != null)
                        {
                            GameLog.I($"[SceneManager] 对位未成功但检测到更新同代次传送，转交接手收口 · connGen={req.ExpectedConnGen} tpSeq={newerTeleportAfterFailedRestore.AuthorityOrderSeq}");
                            RequeueReconnectPoseBehindNewerTeleport(req, newerTeleportAfterFailedRestore);
                            continue;
                        }

                        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                                req.ExpectedConnGen, req.AuthorityOrderSeq))
                        {
                            if (_pendingReconnectPoseRequest == null)
                            {
                                _pendingReconnectPoseRequest = req;
                            }
                            continue;
                        }
                    }

                    // Warns only when the switch itself failed; losing validity alone just
                    // completes with false.
                    if (!reconnectRestoreSucceeded)
                        GameLog.W($"[SceneManager] ReconcileAfterReconnect 对位未成功 · seq={req.Seq} scene={pose.SceneId} pos=({pose.X},{pose.Y})");
                    req.Tcs.TrySetResult(false);
                }
            }
        }
        finally
        {
            // Cleared first, so any drain scheduled below or by a later caller can start.
            _drainingReconnectPose = false;
            // On teardown or cancellation, both the slot's waiters and every handed-off request
            // complete with false; no continuation is started.
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || lifecycleCt.IsCancellationRequested)
            {
                CompletePendingReconnectPoseWaiters(false);
                if (supersededWaiters != null)
                {
                    foreach (var (req, _) in supersededWaiters)
                        req.Tcs.TrySetResult(false);
                }
            }
            else
            {
                // Teleport work counts as pending when the queue is non-empty, or when the scene
                // is not fully committed and a switch is awaiting confirmation or the initial load
                // is awaiting teleport confirmation.
                var hasPendingTeleport = _pendingTeleports.Count > 0
                    || (!_sceneFullyCommitted
                        && (_pendingUnconfirmedSwitchConnGen > 0 || _initialSceneLoadedAwaitingTeleportConfirm));
                if (hasPendingTeleport && !_drainingTeleports && !IsInBattle
                    && !_battleTransitioning && !_isSwitching)
                {
                    // Deferred to a later idle point so the teleport drain does not start inside
                    // this method's unwinding stack.
                    Callable.From(() =>
                    {
                        _ = DrainPendingTeleportsAsync();
                    }).CallDeferred();
                }

                if (supersededWaiters != null)
                {
                    foreach (var (req, newerTeleport) in supersededWaiters)
                    {
                        // Each handed-off request gets its own observed continuation, which
                        // settles that request's waiter.
                        RunObservedAsync(CompleteSupersededReconnectPoseAsync(req, newerTeleport, lifecycleCt), "CompleteSupersededReconnectPoseAsync");
                    }
                }
            }
        }
    }

    // 已让位于更新传送的 WorldPose 对位续跑：等待更新传送真正收口；其若被再次顶替则继续吸收，最终避免丢失重连收口。
    private async Task CompleteSupersededReconnectPoseAsync(
        PendingReconnectPoseRequest req, QueuedTeleportRequest initialNewerTeleport, CancellationToken lifecycleCt)
    {
        // Disposed when the method exits, whichever return path is taken.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycleCt, req.ReconnectCt);
        try
        {
            var linkedCt = linkedCts.Token;
            // Thin local wrappers that fix the argument order and bind `linkedCt`, so every check
            // below uses the same token.
            bool IsTeleportOwningCurrentBattle(PendingReconnectPoseRequest r, QueuedTeleportRequest tp, out long battleSeq)
                => IsTeleportOwnedBySameGenOrNewer(tp, out battleSeq, r);
            bool TrySettleBattleOwnedReconnect(PendingReconnectPoseRequest r, long checkSeq, bool allowDirectCommit)
                => TryFinishSupersededReconnectInBattle(checkSeq, allowDirectCommit, r, linkedCt);
            var currentTeleport = initialNewerTeleport;
            while (true)
            {
                // Before waiting on an unfinished teleport, check whether a battle already owns
                // this reconnect. That battle's entry can settle it without waiting.
                if (!currentTeleport.Tcs.Task.IsCompleted)
                {
                    var myBattle = IsTeleportOwningCurrentBattle(req, currentTeleport, out var myBattleSeq);
                    if (TrySettleBattleOwnedReconnect(req, myBattleSeq, myBattle))
                        return;
                }

                bool teleportSuccess;
                // 监听 _battleEnteredDuringSupersededReconnect，战斗进入时立刻脱离等待完成续跑；等待期间到来的后继传送则让位给 FindLatestSelfContainedNewerTeleport 的正常接力。
                using (var battleWakeCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCt))
                {
                    // Swallows exceptions so that an event raised as the wait source is torn down
                    // does not throw into whoever raised it.
                    Action onBattleEntered = () =>
                    {
                        try { battleWakeCts.Cancel(); } catch { }
                    };
                    // Subscribed before the battle check below, so a battle entered between the
                    // check and the await still cancels the wait.
                    _battleEnteredDuringSupersededReconnect += onBattleEntered;
                    try
                    {
                        // Already in or entering a battle with the teleport still running: cancel
                        // at once so the await below throws immediately and the battle path
                        // decides.
                        if (IsInBattle || _battleTransitioning)
                        {
                            if (!currentTeleport.Tcs.Task.IsCompleted)
                                battleWakeCts.Cancel();
                        }

                        // WaitAsync stops only this wait; the teleport task keeps running and its
                        // own result is unaffected.
                        teleportSuccess = await currentTeleport.Tcs.Task.WaitAsync(battleWakeCts.Token);
                    }
                    catch (OperationCanceledException) when (battleWakeCts.IsCancellationRequested && !linkedCt.IsCancellationRequested)
                    {
                        // Woken by battle entry rather than by the lifecycle. If the battle
                        // settles the reconnect, we are done; otherwise the rethrow reaches the
                        // outer catch, which completes with false.
                        var myBattle = IsTeleportOwningCurrentBattle(req, currentTeleport, out var myBattleSeq);
                        if (TrySettleBattleOwnedReconnect(req, myBattleSeq, myBattle))
                            return;
                        throw;
                    }
                    finally
                    {
                        // Always unsubscribed, so a later battle entry cannot cancel a disposed
                        // source from an old iteration.
                        _battleEnteredDuringSupersededReconnect -= onBattleEntered;
                    }
                }

                // The teleport finished, but the request may have been cancelled or invalidated
                // during the wait.
                if (linkedCt.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
                    || (req.IsStillValid != null && !req.IsStillValid()))
                {
                    req.Tcs.TrySetResult(false);
                    return;
                }

                long latestWm;
                if (!teleportSuccess)
                {
                    // Teleport failed. A battle it started may still own the reconnect, so that is
                    // checked before looking for a successor.
                    var battleOwnsReconnectCommit = IsTeleportOwningCurrentBattle(req, currentTeleport, out var battleOwnedSeq);
                    if (TrySettleBattleOwnedReconnect(req, battleOwnedSeq, battleOwnsReconnectCommit))
                        return;
                    // A newer same-generation teleport after the failed one becomes the one to
                    // follow on the next iteration.
                    var newerAfterFailure = FindLatestSelfContainedNewerTeleport(req.ExpectedConnGen, currentTeleport.AuthorityOrderSeq);
                    if (newerAfterFailure != null)
                    {
                        currentTeleport = newerAfterFailure;
                        continue;
                    }

                    // No successor, but a later same-generation move was applied. Re-report the
                    // map at the current watermark to recover the reconnect from that move.
                    if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(req.ExpectedConnGen, currentTeleport.AuthorityOrderSeq))
                    {
                        latestWm = AuthorityMoveOrder.PeekCurrentSeq();
                        var recovered = await ReportEnterMapForNortafenAsync(
                            logWarnOnFail: true,
                            ct: linkedCt,
                            isStillValid: req.IsStillValid,
                            cavansOrderSeqOverride: latestWm,
                            rethrowCancellation: true);
                        var recoverValid = !linkedCt.IsCancellationRequested
                            && GodotObject.IsInstanceValid(this) && IsInsideTree()
                            && (req.IsStillValid == null || req.IsStillValid());
                        // A battle can still take over after the recovery report. The report's
                        // result decides whether that battle may commit directly.
                        if (recoverValid
                            && TrySettleBattleOwnedReconnect(req, latestWm, recovered))
                            return;
                        if (recovered && recoverValid && !IsAuthorityMoveSupersededAtWatermark(req.ExpectedConnGen, latestWm))
                        {
                            CommitSupersededReconnectSuccess(req);
                            return;
                        }

                        // Recovery did not commit. A teleport newer than the fresh watermark is
                        // followed; otherwise the request fails below.
                        var newerDuringRecover = FindLatestSelfContainedNewerTeleport(req.ExpectedConnGen, latestWm);
                        if (newerDuringRecover != null)
                        {
                            currentTeleport = newerDuringRecover;
                            continue;
                        }
                    }

                    req.Tcs.TrySetResult(false);
                    return;
                }

                var successOwnsBattle = IsTeleportOwningCurrentBattle(req, currentTeleport, out var successBattleSeq);
                // On success, a battle may commit directly if the teleport already confirmed
                // entering the map or it owns the current battle.
                if (TrySettleBattleOwnedReconnect(req, successBattleSeq, currentTeleport.EnterMapConfirmed | successOwnsBattle))
                    return;

                // The confirmed teleport's sequence becomes the watermark for confirming the map
                // and for all later superseded checks.
                var confirmedWatermark = currentTeleport.AuthorityOrderSeq;
                if (!currentTeleport.EnterMapConfirmed)
                {
                    // The teleport itself did not confirm entering the map, so the report is sent
                    // here at that teleport's sequence.
                    var confirmed = await ReportEnterMapForNortafenAsync(
                        logWarnOnFail: true,
                        ct: linkedCt,
                        isStillValid: req.IsStillValid,
                        cavansOrderSeqOverride: confirmedWatermark,
                        rethrowCancellation: true);
                    if (linkedCt.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
                        || (req.IsStillValid != null && !req.IsStillValid()))
                    {
                        req.Tcs.TrySetResult(false);
                        return;
                    }

                    if (!confirmed)
                    {
                        // Confirmation failed, so a battle may not commit directly here.
                        if (TrySettleBattleOwnedReconnect(req, confirmedWatermark, false))
                            return;
                        var newerAfterConfirmFailure = FindLatestSelfContainedNewerTeleport(req.ExpectedConnGen, confirmedWatermark);
                        if (newerAfterConfirmFailure != null)
                        {
                            currentTeleport = newerAfterConfirmFailure;
                            continue;
                        }

                        // Same recovery as the failed-teleport path: re-report at the current
                        // watermark and commit only if nothing newer was applied at it.
                        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(req.ExpectedConnGen, confirmedWatermark))
                        {
                            latestWm = AuthorityMoveOrder.PeekCurrentSeq();
                            var recovered = await ReportEnterMapForNortafenAsync(
                                logWarnOnFail: true,
                                ct: linkedCt,
                                isStillValid: req.IsStillValid,
                                cavansOrderSeqOverride: latestWm,
                                rethrowCancellation: true);
                            var recoverValid = !linkedCt.IsCancellationRequested
                                && GodotObject.IsInstanceValid(this) && IsInsideTree()
                                && (req.IsStillValid == null || req.IsStillValid());
                            if (recovered && recoverValid
                                && !IsAuthorityMoveSupersededAtWatermark(req.ExpectedConnGen, latestWm))
                            {
                                CommitSupersededReconnectSuccess(req);
                                return;
                            }
                        }

                        req.Tcs.TrySetResult(false);
                        return;
                    }
                }

                // The map is now confirmed, so a battle that owns the reconnect may commit it
                // directly.
                if (TrySettleBattleOwnedReconnect(req, confirmedWatermark, true))
                    return;

                var newerAfterTeleport = FindLatestSelfContainedNewerTeleport(
                    req.ExpectedConnGen, confirmedWatermark);
                if (newerAfterTeleport != null)
                {
                    currentTeleport = newerAfterTeleport;
                    continue;
                }

                // Nothing newer was queued or applied after the confirmed teleport, so the
                // reconnect is complete.
                if (!AuthorityMoveOrder.IsSupersededByAppliedSameGen(req.ExpectedConnGen, confirmedWatermark))
                {
                    CommitSupersededReconnectSuccess(req);
                    return;
                }

                // 权威路径接管兜底：顶替上报已成功但未出现更新的传送/战局，再探测一次以拉起最新 WorldPose 对位，防止只剩过期绘制。
                latestWm = AuthorityMoveOrder.PeekCurrentSeq();
                var followUp = await ReportEnterMapForNortafenAsync(
                    logWarnOnFail: true,
                    ct: linkedCt,
                    isStillValid: req.IsStillValid,
                    cavansOrderSeqOverride: latestWm,
                    rethrowCancellation: true);
                var followUpValid = !linkedCt.IsCancellationRequested
                    && GodotObject.IsInstanceValid(this) && IsInsideTree()
                    && (req.IsStillValid == null || req.IsStillValid());
                if (followUpValid && TrySettleBattleOwnedReconnect(req, latestWm, followUp))
                    return;
                if (followUp && followUpValid
                    && !IsAuthorityMoveSupersededAtWatermark(req.ExpectedConnGen, latestWm))
                {
                    CommitSupersededReconnectSuccess(req);
                    return;
                }

                var newerDuringFollowUp = FindLatestSelfContainedNewerTeleport(req.ExpectedConnGen, latestWm);
                // The follow-up found neither a commit nor a newer teleport; leave the loop and
                // fail the request.
                if (newerDuringFollowUp == null)
                    break;
                currentTeleport = newerDuringFollowUp;
            }

            req.Tcs.TrySetResult(false);
        }
        catch (OperationCanceledException)
        {
            // Covers the cancellation rethrown from the battle-wake catch and from reports using
            // `rethrowCancellation`.
            req.Tcs.TrySetResult(false);
        }
        catch (Exception ex)
        {
            GameLog.E($"[SceneManager] CompleteSupersededReconnectPoseAsync 异常 · {ex.Message}");
            req.Tcs.TrySetResult(false);
        }
    }

    /// <summary>
    /// Handlers are attached only while a handed-off continuation awaits its teleport, and each one
    /// cancels that wait.
    /// </summary>
    private event Action _battleEnteredDuringSupersededReconnect;

    /// <summary>以给定水位补报当前图进图；rethrowCancellation 时取消以异常抛出。</summary>
    private async Task<bool> ReportEnterMapForNortafenAsync(
        bool logWarnOnFail = false,
        CancellationToken ct = default,
        Func<bool> isStillValid = null,
        long? cavansOrderSeqOverride = null,
        bool rethrowCancellation = false)
    {
        // The result is read before the cancellation check, so a report that finished just as the
        // token was cancelled still throws when `rethrowCancellation` is set.
        var ok = await ReportEnterMapForMingleiAsync(true, ct, isStillValid, cavansOrderSeqOverride, true, null, null, null, null);
        if (rethrowCancellation)
            ct.ThrowIfCancellationRequested();
        // The warning logs the current scene, owner, layer and override watermark, so a failed
        // confirmation can be matched to its map.
        if (!ok && logWarnOnFail)
            GameLog.W($"[SceneManager] 重连收口补报进图未获确认 · scene={CurrentSceneId} owner={CurrentInstanceOwnerId} layer={CurrentNavLayer} wm={cavansOrderSeqOverride}");
        return ok;
    }

    private bool IsCurrentBattleOwnedBySameGenTeleport(
        long connGen, long minOrderSeq, bool strictGreater, out long battleOrderSeq)
    {
        // True only when a battle is active or entering, the generation is positive and matches
        // the one the battle was entered under, and the battle's entry sequence clears the bound.
        // With a minimum of 10 and an entry sequence of 10, the result is true when
        // `strictGreater` is false and false when it is true.
        if ((IsInBattle || _battleTransitioning)
            && connGen > 0
            && _battleEnteredAuthorityConnGen == connGen
            && (strictGreater
                ? _battleEnteredAuthorityOrderSeq > minOrderSeq
                : _battleEnteredAuthorityOrderSeq >= minOrderSeq))
        {
            battleOrderSeq = _battleEnteredAuthorityOrderSeq;
            return true;
        }
        battleOrderSeq = 0;
        return false;
    }

    private bool SettleReconnectOwnedBattle(long targetConnGen, long targetOrderSeq, long ownedBattleOrderSeq)
    {
        // A teleport newer than the battle's sequence, or an applied move after it, means the
        // battle is not the final state. The scene is marked uncommitted and the network layer is
        // asked to force a resync of this generation.
        if (FindLatestSelfContainedNewerTeleport(targetConnGen, ownedBattleOrderSeq) != null
            || AuthorityMoveOrder.IsSupersededByAppliedSameGen(targetConnGen, ownedBattleOrderSeq))
        {
            GameLog.W($"[SceneManager] ReconcileAfterReconnectAsync 检测到同代次更新传送战局后仍存在更晚移动，触发重连对位收口 · connGen={targetConnGen} battleSeq={ownedBattleOrderSeq}");
            _sceneFullyCommitted = false;
            _committedSceneConnGen = 0;
            NetworkAutoload.Instance?.ForceReconnectDesyncedSession(
                targetConnGen, "reconnect_battle_teleport_conflict_resync");
            return false;
        }

        GameLog.I($"[SceneManager] ReconcileAfterReconnectAsync 保留同代次更新传送触发的有效战局，跳过旧战清理并提交代次释放重连遮罩 · connGen={targetConnGen} targetSeq={targetOrderSeq} battleSeq={ownedBattleOrderSeq}");
        // Otherwise the battle's sequence is recorded as applied and its generation committed, so
        // the reconnect's hold on this generation is released.
        if (targetConnGen > 0)
        {
            if (ownedBattleOrderSeq > 0)
                AuthorityMoveOrder.RecordApplied(targetConnGen, ownedBattleOrderSeq);
            _committedSceneConnGen = targetConnGen;
            _pendingUnconfirmedSwitchConnGen = 0;
            _pendingUnconfirmedSwitchSceneId = 0;
        }
        // The full-commit flag is raised only when the scene reports it can commit; the generation
        // commit above happens either way.
        if (CanCommitSceneReady())
            _sceneFullyCommitted = true;
        SyncMovieTheaterReturnPoseForCurrentScene();
        return true;
    }

    private void CommitSupersededReconnectBattleSuccess(
        PendingReconnectPoseRequest req, long effectiveBattleSeq = 0)
    {
        // Same commit as `CommitSupersededReconnectSuccess`, but it also records the battle's
        // sequence. It does not try to resume a suspended movie, because a battle is in progress.
        if (req.ExpectedConnGen > 0)
        {
            if (effectiveBattleSeq > 0)
                AuthorityMoveOrder.RecordApplied(req.ExpectedConnGen, effectiveBattleSeq);
            _committedSceneConnGen = req.ExpectedConnGen;
            _pendingUnconfirmedSwitchConnGen = 0;
            _pendingUnconfirmedSwitchSceneId = 0;
        }
        if (CanCommitSceneReady())
            _sceneFullyCommitted = true;
        SyncMovieTheaterReturnPoseForCurrentScene();
        req.Tcs.TrySetResult(true);
    }

    private void CommitSupersededReconnectSuccess(PendingReconnectPoseRequest req)
    {
        // The committed generation and cleared switch record mark the reconnect as done for this
        // generation before the waiter is told true.
        if (req.ExpectedConnGen > 0)
        {
            _committedSceneConnGen = req.ExpectedConnGen;
            _pendingUnconfirmedSwitchConnGen = 0;
            _pendingUnconfirmedSwitchSceneId = 0;
        }
        if (CanCommitSceneReady())
            _sceneFullyCommitted = true;
        SyncMovieTheaterReturnPoseForCurrentScene();
        TryResumeSuspendedMovieAfterBattle();
        req.Tcs.TrySetResult(true);
    }

    public bool CleanupStaleBattleOnReconnect(
        bool resetLocalBattleService = true,
        bool restoreOverworld = true,
        bool resumeSuspendedMovie = true,
        long expectedConnGen = 0)
    {
        // Asks the battle state machine how to reconcile. Only the cleanup-and-return action adds
        // to the UI check below.
        var action = _battleStateMachine.ReconcileAfterReconnect(false, false);
        // Evaluated before teardown, since the steps below clear `_battleLayer` and
        // `_battleTransitioning` and would hide that a battle was showing.
        var hadActiveBattleUi = _battleLayer != null
            || action == BattleReconnectReconcileAction.CleanupResidualBattleAndReturnOverworld
            || _battleTransitioning
            || _battleFreezeSnapshot.Active
            || UIManager.Instance?.IsInBattleForUi() == true;

        _battleLifecycleGen++;
        CleanupOrphanBattleTransitionPlayers();
        if (_battleLayer != null)
        {
            if (GodotObject.IsInstanceValid(_battleLayer))
            {
                // Detached from the parent first because QueueFree only deletes at the end of the
                // frame, while removal takes the layer out of the tree at once.
                _battleLayer.GetParent()?.RemoveChild(_battleLayer);
                _battleLayer.QueueFree();
            }
            _battleLayer = null;
        }
        _battleTransitioning = false;
        _abortPendingEnterBattle = false;
        _suppressNextExitSettlement = false;
        _resumeWorldAfterBattle = false;
        // Clearing the entry generation and sequence makes `IsCurrentBattleOwnedBySameGenTeleport`
        // return false afterwards, so no reconnect can be settled by this battle.
        _battleEnteredAuthorityConnGen = 0;
        _battleEnteredAuthorityOrderSeq = 0;
        BubbleManager.Instance?.ClearAllBattleBubbles();

        if (resetLocalBattleService)
        {
            // Errors from the local battle service are logged and swallowed, so the overworld
            // restore below still runs.
            try
            {
                ContentPlayer.Instance?.ClearPendingBattleStart();
                if (DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.IBattleService>() is DORSAREN.Client.Services.Remote.RemoteBattleService rbs)
                    rbs.ClearBattleOnNarrativeAbort();
            }
            catch (Exception e)
            {
                GameLog.E($"[SceneManager] CleanupStaleBattleOnReconnect · 清理本地战斗服务异常 · {e.Message}");
            }
        }

        // Without an overworld restore, every queued teleport waiter is failed, the fallback move
        // order is reset, and any suspended movie state and active theater are stopped.
        if (!restoreOverworld)
        {
            while (_pendingTeleports.Count > 0)
                _pendingTeleports.Dequeue().Tcs.TrySetResult(false);
            _fallbackAuthorityMoveOrder.Reset();
            _suspendedMovieBattleId = null;
            if (_movieScriptPlayer != null && GodotObject.IsInstanceValid(_movieScriptPlayer) && _movieScriptPlayer.HasSuspendedBattleState)
                _movieScriptPlayer.Stop("cleanup_battle_return_login");
            _movieTheaterHost?.ForceAbortIfActive("cleanup_battle_return_login");
        }
        else if (hadActiveBattleUi)
        {
            // Purges against `expectedConnGen` when it is positive; otherwise the network layer's
            // current generation, or 0 if there is no network instance.
            var currentGenForPurge = expectedConnGen > 0
                ? expectedConnGen
                : NetworkAutoload.Instance?.ClientConnectionGen ?? 0;
            // A minimum sequence of 0 passes no lower bound on order sequence into the purge.
            PurgeStalePendingTeleports(currentGenForPurge, 0);
            try
            {
                UIManager.Instance?.NotifyBattleExited();
            }
            catch (Exception e)
            {
                GameLog.E($"[SceneManager] CleanupStaleBattleOnReconnect · NotifyBattleExited 异常 · {e.Message}");
            }
            RestoreOverworldAfterBattle();
            MusicManager.Instance?.StopBattleBgm();
            MusicManager.Instance?.RestoreMapBgm();
            if (resumeSuspendedMovie)
                TryResumeSuspendedMovieAfterBattle();
            CompleteBattleExitWaiters(true);
            GameLog.W("[SceneManager] 已销毁断线期间已终结战斗残留 _battleLayer 并恢复主场景与大世界");
            // Queued teleports that survived the purge are drained after this call returns, but
            // only when no drain or switch is already running.
            if (GodotObject.IsInstanceValid(this) && IsInsideTree()
                && _pendingTeleports.Count > 0 && !_drainingTeleports && !_isSwitching)
            {
                Callable.From(() =>
                {
                    RunObservedAsync(DrainPendingTeleportsAsync(), "DrainPendingTeleportsAsync");
                }).CallDeferred();
            }
        }
        // Returns whether battle UI was active before cleanup, not whether anything was restored.
        return hadActiveBattleUi;
    }

    public void RestoreBattleDisplay()
    {
        // Set before re-entering so the world resumes when this restored battle ends.
        _resumeWorldAfterBattle = true;
        _battleStateMachine.ReconcileAfterReconnect(true, true);
        _battleLifecycleGen++;
        CleanupOrphanBattleTransitionPlayers();
        BubbleManager.Instance?.ClearAllBattleBubbles();
        if (_battleLayer != null)
        {
            // Free deletes immediately, unlike QueueFree, so the old layer no longer exists when
            // EnterBattle starts building the new one.
            if (GodotObject.IsInstanceValid(_battleLayer)) _battleLayer.Free();
            _battleLayer = null;
        }
        _battleTransitioning = false;
        _abortPendingEnterBattle = false;
        EnterBattle();
    }

    public void EnterBattle()
    {
        // Fire-and-forget bound to the node's lifecycle token; RunObservedAsync watches the task.
        RunObservedAsync(EnterBattleAsync(GetLifecycleToken()), "EnterBattleAsync");
    }

    public void ForceExitBattle()
    {
        // Nothing to exit, or an exit already in progress: the request is ignored.
        if (_battleLayer == null) return;
        if (_battleStateMachine.IsExitingBattle) return;
        // Set before both branches, so whichever path finally performs the exit skips its
        // settlement step.
        _suppressNextExitSettlement = true;
        if (_battleTransitioning)
        {
            // 进入流程仍握有转场互斥；请求由其 abort 收尾处移交退场，避免并发阶梯竞争。
            _abortPendingEnterBattle = true;
            return;
        }
        ExitBattle();
    }

    public void ExitBattle()
    {
        // Runs the exit asynchronously under the lifecycle token, with the task observed like
        // EnterBattle.
        RunObservedAsync(ExitBattleAsync(GetLifecycleToken()), "ExitBattleAsync");
    }
}
