/*
 * Brings the scene back in line with the server after a reconnect, in one of two ways. With no
 * world pose it waits for any scene switch or queue to finish, then either leaves a flashback for
 * its origin map, confirms the committed scene with the server, or re-enters the current scene; a
 * newer same-generation teleport found in the queue at any checkpoint takes over instead. With a
 * world pose it posts a request object to a field, starts the drain loop if idle and awaits the
 * request's result. The connection generation and order sequence chosen at the top are used by
 * every branch.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using NetAutoload = DORSAREN.Autoload.NetworkAutoload;

public partial class SceneManager : Node
{
    /// <summary>
    /// 重连后对齐场景：有 worldPose 时写入 <see cref="_pendingReconnectPoseRequest"/> 并等待其结果；
    /// 无 worldPose 时依次尝试退出剧场闪回回到原图、确认已提交场景、在当前场景重切。
    /// 真正断线会取消等待，返回 false。
    /// </summary>
    public async Task<bool> ReconcileAfterReconnectAsync(
        bool inBattle,
        Lordemex.SharedLogic.Network.Dto.Game.WorldPoseDto worldPose,
        Func<bool> isStillValid = null,
        CancellationToken ct = default,
        long expectedConnGen = 0,
        long authorityOrderSeq = 0)
    {
        // In battle the reconcile is skipped and reported as done, without touching the scene.
        if (inBattle)
            return true;
        if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
            return false;
        if (isStillValid != null && !isStillValid())
            return false;

        // An explicit generation above zero wins; otherwise the live client generation is used, or
        // 0 when no network autoload exists.
        long targetConnGen = expectedConnGen > 0
            ? expectedConnGen
            : (NetAutoload.Instance?.ClientConnectionGen ?? 0L);
        // A caller-supplied authority sequence is reused so this recovery orders against the same
        // move; 0 or less allocates a fresh one.
        long recoverOrderSeq = authorityOrderSeq > 0
            ? authorityOrderSeq
            : AuthorityMoveOrder.AllocateSeq();
        PurgeStalePendingTeleports(targetConnGen, 0);
        // A battle already owned by a same-generation teleport is settled instead of being torn
        // down as stale.
        if (IsCurrentBattleOwnedBySameGenTeleport(
            targetConnGen, recoverOrderSeq, strictGreater: false, out long battleOwnedScene))
        {
            return SettleReconnectOwnedBattle(targetConnGen, recoverOrderSeq, battleOwnedScene);
        }
        // Stale battle state is cleared without resuming a suspended movie; the recovery below
        // resumes it once the scene is confirmed.
        CleanupStaleBattleOnReconnect(true, true, false, targetConnGen);

        if (worldPose == null)
        {
            // The linked token trips when either the node's lifecycle token or the caller's token
            // is cancelled, and is disposed when this block exits.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(GetLifecycleToken(), ct);
            CancellationToken linkedCt = linkedCts.Token;
            // TryAdoptNewerSameGenTeleportAsync (SceneManager.HandoffAndExit) reads this reconcile's context from fields.
            this.targetConnGen = targetConnGen;
            this.isStillValid = isStillValid;
            this.reconnectCt = ct;
            this.linkedCt = linkedCt;

            // Rechecked after every await, because cancellation, node removal or the caller's
            // validity check can change while frames pass.
            bool IsReconcileStillCurrent() =>
                !linkedCt.IsCancellationRequested
                && GodotObject.IsInstanceValid(this)
                && IsInsideTree()
                && (isStillValid == null || isStillValid());

            // A sequence of 0 or less never counts as having a queued teleport.
            bool HasQueuedSameGenTeleport(long orderSeq) =>
                orderSeq > 0 && FindLatestSelfContainedNewerTeleport(targetConnGen, orderSeq) != null;

            // 等正在进行的切图 / 传送队列 / pose 队列排空
            while ((_isSwitching || _drainingTeleports || _drainingReconnectPose) && IsReconcileStillCurrent())
            {
                // Yields one frame per pass so the switch or drain in progress can advance.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            if (!IsReconcileStillCurrent())
                return false;

            // Repeated after waiting, since a teleport may have taken ownership of a battle during
            // the frames waited.
            if (IsCurrentBattleOwnedBySameGenTeleport(
                targetConnGen, recoverOrderSeq, strictGreater: false, out long zBattleScene))
            {
                return SettleReconnectOwnedBattle(targetConnGen, recoverOrderSeq, zBattleScene);
            }
            PurgeStalePendingTeleports(targetConnGen, 0);
            if (HasQueuedSameGenTeleport(recoverOrderSeq))
                return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);

            // 剧场闪回展示图与真实世界原图不一致：退出闪回，切回原图
            if (_movieTheaterHost != null
                && _movieTheaterHost.TryGetActiveWorldReturnOrigin(out int originSceneId, out Vector2 originPos)
                && originSceneId > 0
                && originSceneId != CurrentSceneId)
            {
                GameLog.I($"[SceneManager] ReconcileAfterReconnect(worldPose=null) 检测到剧场闪回展示图({CurrentSceneId})≠真实世界原图({originSceneId})，退出闪回切回原图确认");
                _movieTheaterHost.ForceAbortIfActive("reconnect_flashback_recover_origin");
                // Starts at the recovery sequence; the callback passed to the switch overwrites it
                // with the sequence the switch reports as effective.
                long flashbackEffectiveSeq = recoverOrderSeq;
                // Dividing the origin position by 20 gives the tile arguments, e.g. X 130 becomes
                // tile 6; the exact position is passed as well.
                bool switched = await SwitchSceneToAsync(
                    originSceneId, (int)(originPos.X / 20f), (int)(originPos.Y / 20f),
                    CurrentInstanceOwnerId, true, CurrentNavLayer, null, false, true, linkedCt, false,
                    isStillValid, true, null, recoverOrderSeq, originPos,
                    seq => flashbackEffectiveSeq = seq, null, false);
                // Captured once so the success test and the fallback test below see the same
                // answer.
                bool stillCurrent = IsReconcileStillCurrent();
                if (switched && stillCurrent)
                {
                    if (HasQueuedSameGenTeleport(flashbackEffectiveSeq))
                        return await TryAdoptNewerSameGenTeleportAsync(flashbackEffectiveSeq);
                    // Only recorded after the switch succeeded and no newer queued teleport was
                    // found.
                    AuthorityMoveOrder.RecordApplied(targetConnGen, flashbackEffectiveSeq);
                    SyncMovieTheaterReturnPoseForCurrentScene();
                    TryResumeSuspendedMovieAfterBattle();
                    return true;
                }
                // On failure a newer queued teleport can still complete the reconcile; otherwise
                // the result is false.
                if (stillCurrent && HasQueuedSameGenTeleport(recoverOrderSeq))
                    return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
                return false;
            }

            // 当前场景尚未提交：最多等 5s 让正在进行的切图落地
            if (!_sceneFullyCommitted && !_isSpawnPositionApplied && CurrentSceneId > 0)
            {
                // Waits at most 5000 ms from this tick, e.g. a start at 10000 stops waiting at
                // 15000, and also stops early when a newer teleport is queued.
                ulong waitStartMs = Time.GetTicksMsec();
                while (!_sceneFullyCommitted
                       && !_isSpawnPositionApplied
                       && Time.GetTicksMsec() - waitStartMs < 5000ul
                       && IsReconcileStillCurrent()
                       && !HasQueuedSameGenTeleport(recoverOrderSeq))
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }

                if (!IsReconcileStillCurrent())
                    return false;
                if (HasQueuedSameGenTeleport(recoverOrderSeq))
                    return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
            }

            // 场景已提交：向服务器确认进图
            if (_sceneFullyCommitted && CurrentSceneId > 0)
            {
                // Reports entry to the current committed scene and awaits the server's
                // acknowledgement under the linked token.
                bool reported = await ReportEnterMapForMingleiAsync(
                    true, linkedCt, isStillValid, recoverOrderSeq, true, null, null, null, null);
                bool stillCurrent = IsReconcileStillCurrent();
                if (reported && stillCurrent)
                {
                    // A teleport queued while the report was awaited takes precedence over
                    // recording this sequence.
                    if (HasQueuedSameGenTeleport(recoverOrderSeq))
                        return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
                    AuthorityMoveOrder.RecordApplied(targetConnGen, recoverOrderSeq);
                    // Checked again after recording, so a teleport queued newer than this sequence
                    // still takes over.
                    if (HasQueuedSameGenTeleport(recoverOrderSeq))
                        return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
                    // Marks the committed scene as belonging to this connection generation and
                    // clears the unconfirmed-switch markers; skipped when the generation is 0.
                    if (_sceneFullyCommitted && targetConnGen > 0)
                    {
                        _committedSceneConnGen = targetConnGen;
                        _pendingUnconfirmedSwitchConnGen = 0L;
                        _pendingUnconfirmedSwitchSceneId = 0;
                    }
                    SyncMovieTheaterReturnPoseForCurrentScene();
                    TryResumeSuspendedMovieAfterBattle();
                    return true;
                }
                if (stillCurrent && HasQueuedSameGenTeleport(recoverOrderSeq))
                    return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
                return false;
            }

            // 场景未提交：在当前场景重切（队长位置优先，否则确定性出生点）
            if (CurrentSceneId > 0)
            {
                // The leader's current position is trusted only once a spawn position has been
                // applied; otherwise a deterministic spawn for this scene, owner and layer is
                // resolved.
                bool useLeaderPosition = _partyLeader != null && _isSpawnPositionApplied;
                int spawnTileX;
                int spawnTileY;
                Vector2? spawnPosition;
                if (useLeaderPosition)
                {
                    spawnPosition = _partyLeader.GlobalPosition;
                    spawnTileX = (int)(spawnPosition.Value.X / 20f);
                    spawnTileY = (int)(spawnPosition.Value.Y / 20f);
                }
                else
                {
                    ResolveDeterministicSpawnTarget(CurrentSceneId, CurrentInstanceOwnerId, CurrentNavLayer,
                        out spawnTileX, out spawnTileY, out spawnPosition);
                }

                // Updated through the callback like the flashback branch, so recording and queue
                // checks use the sequence the switch ended with.
                long recoverEffectiveSeq = recoverOrderSeq;
                bool switched = await SwitchSceneToAsync(
                    CurrentSceneId, spawnTileX, spawnTileY, CurrentInstanceOwnerId,
                    useLeaderPosition || spawnPosition.HasValue, CurrentNavLayer, null, false, true, linkedCt, false,
                    isStillValid, true, null, recoverOrderSeq, spawnPosition,
                    seq => recoverEffectiveSeq = seq, null, false);
                bool stillCurrent = IsReconcileStillCurrent();
                if (switched && stillCurrent)
                {
                    if (HasQueuedSameGenTeleport(recoverEffectiveSeq))
                        return await TryAdoptNewerSameGenTeleportAsync(recoverEffectiveSeq);
                    AuthorityMoveOrder.RecordApplied(targetConnGen, recoverEffectiveSeq);
                    if (HasQueuedSameGenTeleport(recoverEffectiveSeq))
                        return await TryAdoptNewerSameGenTeleportAsync(recoverEffectiveSeq);
                    SyncMovieTheaterReturnPoseForCurrentScene();
                    TryResumeSuspendedMovieAfterBattle();
                    return true;
                }
                // Falls back to the original recovery sequence because the switch did not produce
                // a usable effective one.
                if (stillCurrent && HasQueuedSameGenTeleport(recoverOrderSeq))
                    return await TryAdoptNewerSameGenTeleportAsync(recoverOrderSeq);
                return false;
            }

            // Without a positive scene id there is nothing to re-enter, so the reconnect is not
            // released.
            GameLog.W($"[SceneManager] ReconcileAfterReconnect(worldPose=null) 当前场景未提交且无有效 sceneId={CurrentSceneId}，拒绝放行 Reconnected");
            return false;
        }

        // 有 worldPose：取代旧请求，交给 pose 队列处理并等待结果
        _pendingReconnectPoseRequest?.Tcs.TrySetResult(false);
        var request = new PendingReconnectPoseRequest
        {
            Pose = worldPose,
            IsStillValid = isStillValid,
            Tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
            ReconnectCt = ct,
            ExpectedConnGen = targetConnGen,
            AuthorityOrderSeq = recoverOrderSeq
        };
        // Each request gets the next value of an ever-increasing counter stored on the manager.
        request.Seq = ++_pendingReconnectPoseSeq;
        _pendingReconnectPoseRequest = request;
        // The drain is started only when it is not already running.
        if (!_drainingReconnectPose)
            RunObservedAsync(DrainReconnectWorldPoseAsync(GetLifecycleToken()), "DrainReconnectWorldPoseAsync");

        try
        {
            // Cancellation of the caller's token ends only this wait and maps to false; the posted
            // request itself stays in the field.
            return await request.Tcs.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
