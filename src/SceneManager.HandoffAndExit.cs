/*
 * Finishes or abandons scene-switch commits that were handed off to a deferred point, decides
 * whether a reconnect should adopt a newer same-generation teleport, and tears down the battle
 * layer when a battle exits. The handoff path closes windows first and only then rechecks node
 * liveness, connection generation, session and scene drift, because closing windows can change any
 * of them. On success it records the applied authority order and releases waiters with true; on
 * failure it releases them with false and may force a reconnect resync. The reconnect path loops
 * through battle resolution, newer queued teleports, in-flight teleports and a watermark enter-map
 * report, and it reads the shared fields targetConnGen, isStillValid and linkedCt, so these must
 * be set before it runs. Battle exit takes two calls: CleanupBattleLayerAfterExit must set
 * battleLayerCleaned before FinalizeBattleExit will complete the waiters, emit the signals and
 * schedule the post-exit resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using DORSAREN.Network;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class SceneManager : Node
{
    /// <summary>
    /// Connection generation that the reconnect adoption methods compare queued, in-flight and
    /// applied moves and the current battle against.
    /// </summary>
    private long targetConnGen;
    /// <summary>
    /// Optional predicate; when it is non-null and returns false after an await, adoption gives up
    /// and returns false.
    /// </summary>
    private Func<bool> isStillValid;
    /// <summary>
    /// Copied into the PendingReconnectPoseRequest that adoption builds for a newer queued
    /// teleport.
    /// </summary>
    private CancellationToken reconnectCt;
    /// <summary>
    /// Bounds the wait on an in-flight teleport and the enter-map report; if it is cancelled,
    /// adoption returns false.
    /// </summary>
    private CancellationToken linkedCt;

    /// <summary>
    /// Raise-only maxima: the Raise methods below never lower these values.
    /// </summary>
    private long flashbackEffectiveSeq;
    private long recoverEffectiveSeq;

    /// <summary>
    /// Created lazily and filled by RequeueReconnectPoseBehindNewerTeleport; each entry pairs a
    /// superseded reconnect request with the teleport that replaced it.
    /// </summary>
    private List<(PendingReconnectPoseRequest, QueuedTeleportRequest)> supersededWaiters;

    /// <summary>
    /// Set by CleanupBattleLayerAfterExit; FinalizeBattleExit refuses to run until it is true and
    /// _battleLayer is null.
    /// </summary>
    private bool battleLayerCleaned;
    /// <summary>
    /// One-shot guard so a battle exit is finalized once per exit.
    /// </summary>
    private bool exitFinalized;
    /// <summary>
    /// Must still equal _battleLifecycleGen at finalize time; a mismatch means a newer battle
    /// lifecycle started and the stale exit is dropped.
    /// </summary>
    private int exitGen;
    private int smExitGen;
    /// <summary>
    /// Fallback resume target, used only when CurrentSceneId is not positive at finalize time.
    /// </summary>
    private int capturedResumeSceneGen;
    private int capturedResumeSceneId;
    private long capturedResumeOwnerId;
    private int capturedResumeNavLayer;
    private bool exitWaitersCompleted;
    /// <summary>
    /// Keeps post-exit world resume and teleport drain from being scheduled twice for one exit.
    /// </summary>
    private bool postExitRecoveryScheduled;
    /// <summary>
    /// If this token is cancelled, no post-exit recovery is scheduled; otherwise it is passed on to
    /// that recovery task.
    /// </summary>
    private CancellationToken battleExitCt;

    /// <summary>交付点统一提交继续：先关窗、再代次门控（关窗前的异步步骤可能让代次失效），再提交。返回是否已提交。</summary>
    private bool ContinueHandedOffUnifiedCommit(DrainedHandoffState handoff)
    {
        // Windows close if the switch asks for it or any drained entry has its fourth item set;
        // the scan stops at the first true.
        var closeWindows = handoff.Report.SameScene.Switch.closeWindowsOnDeferredCommit;
        foreach (var h in handoff.handedOffDrained) if (h.Item4) { closeWindows = true; break; }
        if (closeWindows)
            WindowManager.Instance?.CloseAllWindows();
        // 代次先重判：关窗前的异步步骤可能已让会话代次失效。
        var headerNetA = NetworkAutoload.Instance;
        // With no network instance the generation reads 0 and headerOpen is false, so an online
        // handoff fails. An offline handoff only needs this node to be alive and in the tree.
        var headerConnGen = headerNetA?.ClientConnectionGen ?? 0L;
        var headerOpen = headerNetA != null && headerNetA.IsOpen;
        // 复核前先核节点存活：关窗副作用可能级联离树释放本节点。
        var headerTreeValid = GodotObject.IsInstanceValid(this) && IsInsideTree()
            && (!handoff.handedOffOnlineSwitch || (headerOpen
                && (handoff.handedOffConnGen <= 0L || headerConnGen == handoff.handedOffConnGen)
                && (handoff.handedOffEntrySnap.HasToken == false || RuntimeDataStore.IsCurrentSession(handoff.handedOffEntrySnap))));
        // Drift means a switch is in progress, the scene or owner changed, or, for an online
        // handoff with a known generation, a newer same-generation move is pending, live,
        // concurrent or already applied.
        var headerSceneDrift = _isSwitching
            || CurrentSceneId != handoff.handedOffSceneId || CurrentInstanceOwnerId != handoff.handedOffInstanceOwnerId
            || (handoff.handedOffOnlineSwitch && handoff.handedOffConnGen > 0
                && (HasNewerSameGenPendingTeleport(handoff.handedOffConnGen, handoff.handedOffOrderSeq)
                    || HasLiveSameGenTeleportAfter(handoff.handedOffConnGen, handoff.handedOffOrderSeq)
                    || HasConcurrentNewerAuthorityMoveForPendingCommit(handoff.handedOffConnGen, handoff.handedOffOrderSeq, handoff.handedOffSceneId, handoff.handedOffInstanceOwnerId)
                    || AuthorityMoveOrder.IsSupersededByAppliedSameGen(handoff.handedOffConnGen, handoff.handedOffOrderSeq)));
        // Active or starting battle also blocks the commit even when the tree and generation
        // checks pass.
        if (!headerTreeValid || IsInBattle || _battleTransitioning || headerSceneDrift)
        {
            // 复核失败：本批传送等待者翻 false，共享 encounter 不再随本次提交落地。
            for (var gi = 0; gi < handoff.handedOffDrained.Count; gi++)
            {
                // Item3 holds the teleport waiters of a drained entry and may be null.
                var arr = handoff.handedOffDrained[gi].Item3;
                if (arr == null) continue;
                for (var j = 0; j < arr.Count; j++)
                {
                    // The flag is written before TrySetResult so anything resuming on the task
                    // reads the final value.
                    arr[j].EnterMapConfirmed = false;
                    arr[j].Tcs.TrySetResult(false);
                }
            }
            // Cleared so a later pass over this handoff finds no waiters to complete again.
            handoff.handedOffDrained.Clear();
            // Records whether an encounter was pending; a pending encounter rules out letting a
            // queued teleport absorb this failure.
            var encT = handoff.handedOffEncounter != null;
            handoff.handedOffEncounter = null;
            // 同目标免重载传送仍在队列且场景未漂移：由该传送收口，仅清未确认切换标记。
            var coveredBySameTargetNoReload = headerTreeValid && !IsInBattle && !_battleTransitioning && !encT
                && !_isSwitching && CurrentSceneId == handoff.handedOffSceneId && CurrentInstanceOwnerId == handoff.handedOffInstanceOwnerId
                && handoff.handedOffOnlineSwitch && handoff.handedOffConnGen > 0L
                && HasQueuedSameTargetNoReloadTeleport(handoff.handedOffConnGen, handoff.handedOffOrderSeq, handoff.handedOffSceneId, handoff.handedOffInstanceOwnerId)
                && !HasNewerSameGenReloadTeleport(handoff.handedOffConnGen, handoff.handedOffOrderSeq)
                && !AuthorityMoveOrder.IsSupersededByAppliedSameGen(handoff.handedOffConnGen, handoff.handedOffOrderSeq);
            if (coveredBySameTargetNoReload)
            {
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                return false;
            }
            // Every remaining failure path resets the committed-scene state.
            _pendingUnconfirmedSwitchConnGen = 0L;
            _pendingUnconfirmedSwitchSceneId = 0;
            _sceneFullyCommitted = false;
            _committedSceneConnGen = 0L;
            // Battle took over without drift: remember the unconfirmed switch so it can be
            // confirmed after the battle. This is skipped while the initial load awaits teleport
            // confirmation, or when the switch is offline or has no generation.
            if (headerTreeValid && (IsInBattle || _battleTransitioning) && !headerSceneDrift)
            {
                // 已入战且场景未漂移：记下未确认切换，待战后确认。
                if (!_initialSceneLoadedAwaitingTeleportConfirm && handoff.handedOffOnlineSwitch && handoff.handedOffConnGen > 0L)
                {
                    _pendingUnconfirmedSwitchConnGen = handoff.handedOffConnGen;
                    _pendingUnconfirmedSwitchSceneId = handoff.handedOffSceneId;
                }
                return false;
            }
            // Drift outside battle: the local scene no longer matches authority. A resync is
            // forced only when the same connection generation is still open.
            if (headerTreeValid && !IsInBattle && !_battleTransitioning && headerSceneDrift)
            {
                GameLog.W($"[SceneManager] SwitchSceneTo 延后提交回调关窗后复核发现更新传送或状态漂移，中止提交并触发重连对位 · scene={handoff.handedOffSceneId} curScene={CurrentSceneId} owner={handoff.handedOffInstanceOwnerId} curOwner={CurrentInstanceOwnerId} gen={handoff.handedOffConnGen} wm={handoff.handedOffOrderSeq} switching={_isSwitching}");
                // 权威状态已与本地装载不一致：同代次连接仍在时强制重连对位。
                if (handoff.handedOffOnlineSwitch && handoff.handedOffConnGen > 0 && headerOpen
                    && headerConnGen == handoff.handedOffConnGen)
                {
                    headerNetA.ForceReconnectDesyncedSession(handoff.handedOffConnGen, "scene_desync_resync");
                }
            }
            return false;
        }
        // 关窗副作用后代次与场景态仍然有效：记录已应用水位并放行等待者。
        for (var hi = 0; hi < handoff.handedOffDrained.Count; hi++)
        {
            AuthorityMoveOrder.RecordApplied(handoff.handedOffDrained[hi].Item1, handoff.handedOffDrained[hi].Item2);
        }
        AuthorityMoveOrder.RecordApplied(handoff.handedOffConnGen, handoff.handedOffOrderSeq);
        for (var gi = 0; gi < handoff.handedOffDrained.Count; gi++)
        {
            var arr = handoff.handedOffDrained[gi].Item3;
            if (arr == null) continue;
            for (var j = 0; j < arr.Count; j++)
            {
                arr[j].EnterMapConfirmed = true;
                arr[j].Tcs.TrySetResult(true);
            }
        }
        handoff.handedOffDrained.Clear();
        // 共享 encounter 仅在非战斗态回放。
        if (handoff.handedOffEncounter != null && !IsInBattle)
        {
            // The field is nulled before the apply so the encounter replays only once; the replay
            // runs inside the handoff's generation and sequence context.
            var encToApply = handoff.handedOffEncounter;
            handoff.handedOffEncounter = null;
            ApplyEncounterWithAuthorityContext(handoff.handedOffConnGen, handoff.handedOffOrderSeq,
                () =>
                {
                    ApplyMoveReport(encToApply, false);
                });
        }
        // Returns true even when an encounter was left pending because of battle.
        return true;
    }

    /// <summary>交付点放弃提交：等待者翻 false；仍有共享 encounter 且同代次连接在线时强制重连对位。</summary>
    private void AbortHandedOffUnifiedCommit(DrainedHandoffState handoff)
    {
        // Same release as the failed recheck above: every waiter gets false, then the list is
        // emptied.
        for (var gi = 0; gi < handoff.handedOffDrained.Count; gi++)
        {
            var arr = handoff.handedOffDrained[gi].Item3;
            if (arr == null) continue;
            for (var j = 0; j < arr.Count; j++)
            {
                arr[j].EnterMapConfirmed = false;
                arr[j].Tcs.TrySetResult(false);
            }
        }
        handoff.handedOffDrained.Clear();
        // Resync only when an encounter was pending, no battle is active, the generation is known,
        // and that same connection is still open; otherwise the encounter and committed state stay
        // as they are.
        if (handoff.handedOffEncounter != null && !IsInBattle && handoff.handedOffConnGen > 0L)
        {
            var net = NetworkAutoload.Instance;
            if (net != null && net.IsOpen && net.ClientConnectionGen == handoff.handedOffConnGen)
            {
                handoff.handedOffEncounter = null;
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                net.ForceReconnectDesyncedSession(handoff.handedOffConnGen, "scene_desync_resync");
            }
        }
    }

    /// <summary>丢弃预检 encounter；若确有 encounter 且同代次连接在线，则撤销提交态并强制重连对位。</summary>
    private bool DropPreflightEncounterAndResync(ReloadSwitchState reload)
    {
        // The preflight encounter is cleared from both the manager and the reload state whatever
        // happens next; hadEncounter is read first so the result still knows.
        ClearPendingPreflightEncounter();
        var hadEncounter = reload.hasPreflightEncounter || reload.Switch.deferredEnterEncounter != null;
        reload.hasPreflightEncounter = false;
        reload.Switch.deferredEnterEncounter = null;
        // Returns true only when a resync was forced; false means there was nothing to drop, or it
        // was dropped without a reconnect.
        if (hadEncounter && !IsInBattle && reload.Switch.onlineSwitch && reload.Switch.switchConnGen > 0L)
        {
            var net = NetworkAutoload.Instance;
            if (net != null && net.IsOpen && net.ClientConnectionGen == reload.Switch.switchConnGen)
            {
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                reload.Switch.switchToEncounterDelivered = true;
                net.ForceReconnectDesyncedSession(reload.Switch.switchConnGen, "scene_desync_resync");
                return true;
            }
        }
        return false;
    }

    /// <summary>同代次是否存在比 afterSeq 更新的移动（已应用、在途或排队中）。</summary>
    private bool HasNewerSameGenMoveAfter(long afterSeq)
    {
        // An applied same-generation move past afterSeq counts only while a scene with a positive
        // id is fully committed.
        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(targetConnGen, afterSeq) && _sceneFullyCommitted && CurrentSceneId > 0)
        {
            return true;
        }
        // Strictly greater: with afterSeq 5, an in-flight teleport at 7 counts and one at 5 does
        // not.
        var inFlight = _inFlightTeleport;
        if (inFlight != null && inFlight.ConnectionGen == targetConnGen && inFlight.AuthorityOrderSeq > afterSeq)
        {
            return true;
        }
        return FindLatestSelfContainedNewerTeleport(targetConnGen, afterSeq) != null;
    }

    /// <summary>战局相关的采纳收口：返回 true 表示已得出 adoptResult。</summary>
    private bool TryResolveAdoptInBattle(long minOrderSeq, out bool adoptResult, long? checkWatermark = null, bool strictGreater = true)
    {
        // checkWatermark, when given, replaces minOrderSeq; strictGreater is passed only to the
        // battle-ownership check.
        var checkSeq = checkWatermark ?? minOrderSeq;
        if (IsCurrentBattleOwnedBySameGenTeleport(targetConnGen, checkSeq, strictGreater, out var ownedSeq))
        {
            // A battle started by a same-generation teleport at or past the checked sequence is
            // settled by SettleReconnectOwnedBattle, whose result is the adoption answer.
            adoptResult = SettleReconnectOwnedBattle(targetConnGen, checkSeq, ownedSeq);
            return true;
        }
        if (IsInBattle || _battleTransitioning)
        {
            if (HasNewerSameGenMoveAfter(checkSeq))
            {
                // A battle not owned by a teleport, alongside a newer unlanded move, cannot be
                // reconciled locally, so committed state is reset and the connection is resynced.
                GameLog.W($"[SceneManager] TryAdoptNewerSameGenTeleportAsync 检测到战局与更新同代次未落地移动冲突，触发权威重连对位 · connGen={targetConnGen} checkSeq={checkSeq}");
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                NetworkAutoload.Instance?.ForceReconnectDesyncedSession(targetConnGen, "reconnect_battle_teleport_conflict_resync");
                adoptResult = false;
                return true;
            }
            // A battle with no newer move is accepted as the reconnect outcome.
            adoptResult = true;
            return true;
        }
        // A false return means no battle is involved and the caller must keep resolving.
        adoptResult = false;
        return false;
    }

    /// <summary>
    /// Parameterless wrapper so the drain can be handed to Callable.From and deferred; the task
    /// runs through RunObservedAsync under its own name.
    /// </summary>
    private void RunDrainPendingTeleports()
    {
        RunObservedAsync(DrainPendingTeleportsAsync(), nameof(DrainPendingTeleportsAsync));
    }

    /// <summary>重连对位时采纳同代次更新的传送：等待其落地或以当前权威水位补报进图。</summary>
    private async Task<bool> TryAdoptNewerSameGenTeleportAsync(long minOrderSeq)
    {
        // Each branch either returns or, after a wait or a superseded watermark, loops to
        // re-evaluate from the battle check.
        while (true)
        {
            if (TryResolveAdoptInBattle(minOrderSeq, out var adopted))
            {
                return adopted;
            }
            var newer = FindLatestSelfContainedNewerTeleport(targetConnGen, minOrderSeq);
            if (newer != null)
            {
                // A null Pose with minOrderSeq as its sequence; the newer teleport, not a pose,
                // decides where the reconnect lands.
                var req = new PendingReconnectPoseRequest
                {
                    Pose = null,
                    IsStillValid = isStillValid,
                    Tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
                    ReconnectCt = reconnectCt,
                    ExpectedConnGen = targetConnGen,
                    AuthorityOrderSeq = minOrderSeq,
                };
                req.Seq = ++_pendingReconnectPoseSeq;
                // A deferred drain is started only if teleports are queued and no drain, battle,
                // transition or switch is under way; otherwise the queued teleport waits for those
                // to finish.
                if (_pendingTeleports.Count > 0 && !_drainingTeleports && !IsInBattle && !_battleTransitioning && !_isSwitching)
                {
                    Callable.From(RunDrainPendingTeleports).CallDeferred();
                }
                await CompleteSupersededReconnectPoseAsync(req, newer, GetLifecycleToken());
                // Only a task that completed with true counts; a faulted, cancelled or
                // still-pending request yields false.
                return req.Tcs.Task.IsCompletedSuccessfully && req.Tcs.Task.Result;
            }
            var inFlight = _inFlightTeleport;
            if (inFlight != null && inFlight.ConnectionGen == targetConnGen && inFlight.AuthorityOrderSeq > minOrderSeq)
            {
                try
                {
                    await inFlight.Tcs.Task.WaitAsync(linkedCt);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                // The await may have outlived the token, the node or the validity predicate, so
                // all are rechecked before going on.
                if (linkedCt.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
                    || (isStillValid != null && !isStillValid()))
                {
                    return false;
                }
                if (TryResolveAdoptInBattle(minOrderSeq, out var adoptedAfterWait))
                {
                    return adoptedAfterWait;
                }
                // The in-flight teleport may have landed or been replaced, so the whole evaluation
                // restarts.
                continue;
            }
            if (TryResolveAdoptInBattle(minOrderSeq, out var adoptedNow))
            {
                return adoptedNow;
            }
            // With nothing newer queued or in flight, going on makes sense only if an applied
            // same-generation move already passed minOrderSeq into a committed scene.
            if (!AuthorityMoveOrder.IsSupersededByAppliedSameGen(targetConnGen, minOrderSeq) || !_sceneFullyCommitted || CurrentSceneId <= 0)
            {
                return false;
            }
            // Example: minOrderSeq 4 and current sequence 9. The report is sent at 9, and the
            // battle check then uses 9 with strictGreater false, so a battle owned at exactly 9
            // also counts.
            var watermark = AuthorityMoveOrder.PeekCurrentSeq();
            var reported = await ReportEnterMapForMingleiAsync(true, linkedCt, isStillValid, watermark, true, null, null, null, null);
            if (linkedCt.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree()
                || (isStillValid != null && !isStillValid()))
            {
                return false;
            }
            if (TryResolveAdoptInBattle(minOrderSeq, out var adoptedAtWatermark, watermark, false))
            {
                return adoptedAtWatermark;
            }
            // If the report succeeded and nothing superseded the watermark, the generation is
            // committed, unconfirmed markers are cleared, and cinema state is resynced.
            if (reported && !IsAuthorityMoveSupersededAtWatermark(targetConnGen, watermark))
            {
                if (_sceneFullyCommitted && targetConnGen > 0L)
                {
                    _committedSceneConnGen = targetConnGen;
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                }
                SyncMovieTheaterReturnPoseForCurrentScene();
                TryResumeSuspendedMovieAfterBattle();
                return true;
            }
            // A move newer than the watermark arrived during the report, so the loop tries to
            // adopt that one instead.
            if (IsAuthorityMoveSupersededAtWatermark(targetConnGen, watermark))
            {
                continue;
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps the maximum: raising to 7 and then to 5 leaves 7.
    /// </summary>
    private void RaiseFlashbackEffectiveSeq(long seq)
    {
        if (seq > flashbackEffectiveSeq)
        {
            flashbackEffectiveSeq = seq;
        }
    }

    private void RaiseRecoverEffectiveSeq(long seq)
    {
        if (seq > recoverEffectiveSeq)
        {
            recoverEffectiveSeq = seq;
        }
    }

    /// <summary>登记被更新传送取代的重连对位等待者；更新传送需重载场景时先清掉其之前的同代次传送。</summary>
    private void RequeueReconnectPoseBehindNewerTeleport(PendingReconnectPoseRequest supReq, QueuedTeleportRequest newerTp)
    {
        // ReloadScene counts as true when unset; a reloading newer teleport makes earlier
        // same-generation teleports pointless, so they are purged.
        if (newerTp?.Dto == null || newerTp.Dto.ReloadScene.GetValueOrDefault(true))
        {
            PurgeSameGenTeleportsBeforeSeq(supReq.ExpectedConnGen, newerTp.AuthorityOrderSeq);
        }
        if (supersededWaiters == null)
        {
            supersededWaiters = new List<(PendingReconnectPoseRequest, QueuedTeleportRequest)>();
        }
        supersededWaiters.Add((supReq, newerTp));
    }

    /// <summary>重连对位已入战时的收口；未入战返回 false。</summary>
    private bool DiscardReconnectSnapshotIfSuperseded(PendingReconnectPoseRequest supReq, long checkOrderSeq)
    {
        // Outside battle nothing is done and the caller handles the request.
        if (!IsInBattle && !_battleTransitioning)
        {
            return false;
        }
        // If a same-generation teleport owns the battle, checking starts from its sequence: with
        // check 3 and owned 6, only moves past 6 count.
        var seq = checkOrderSeq;
        var ownedByTeleport = IsCurrentBattleOwnedBySameGenTeleport(supReq.ExpectedConnGen, checkOrderSeq, false, out var ownedSeq);
        if (ownedByTeleport)
        {
            seq = Math.Max(checkOrderSeq, ownedSeq);
        }
        // Three outcomes: a newer or applied move forces a resync and fails the waiter, a
        // teleport-owned battle commits success, and any other battle just succeeds. Every
        // in-battle path returns true.
        if (FindLatestSelfContainedNewerTeleport(supReq.ExpectedConnGen, seq) != null
            || AuthorityMoveOrder.IsSupersededByAppliedSameGen(supReq.ExpectedConnGen, seq))
        {
            GameLog.W($"[SceneManager] 重连对位已入战且存在更新同代次传送，禁止等待战期冻结传送队列，触发权威重连对位收口 · connGen={supReq.ExpectedConnGen} seq={seq}");
            _sceneFullyCommitted = false;
            _committedSceneConnGen = 0L;
            NetworkAutoload.Instance?.ForceReconnectDesyncedSession(supReq.ExpectedConnGen, "reconnect_battle_teleport_conflict_resync");
            supReq.Tcs.TrySetResult(false);
        }
        else if (ownedByTeleport)
        {
            GameLog.I($"[SceneManager] 重连对位已进入同代次更新权威传送触发的确认战局，同步提交代次并释放重连遮罩 · connGen={supReq.ExpectedConnGen} seq={seq}");
            CommitSupersededReconnectBattleSuccess(supReq, seq);
        }
        else
        {
            GameLog.I($"[SceneManager] 重连对位已进入确认战局，立即释放重连遮罩 · connGen={supReq.ExpectedConnGen} seq={seq}");
            supReq.Tcs.TrySetResult(true);
        }
        return true;
    }

    /// <summary>退出战斗：通知服务与 UI、移除战斗层并恢复大世界与音乐。</summary>
    private bool CleanupBattleLayerAfterExit()
    {
        // Repeat calls after a successful cleanup return at once.
        if (battleLayerCleaned && _battleLayer == null)
        {
            return true;
        }
        try
        {
            // Each notification has its own guard so one failing does not stop the layer removal
            // and world restore below.
            try
            {
                ContentPlayer.Instance?.ClearPendingBattleStart();
                ServiceLocator.Get<IBattleService>()?.NotifyBattleEnded();
            }
            catch (Exception ex)
            {
                GameLog.E("[SceneManager] ExitBattle · svc.NotifyBattleEnded 异常守门 · " + ex.GetType().Name + " · " + ex.Message);
            }
            try
            {
                UIManager.Instance?.NotifyBattleExited();
            }
            catch (Exception ex)
            {
                GameLog.E("[SceneManager] ExitBattle · NotifyBattleExited 异常守门 · " + ex.GetType().Name + " · " + ex.Message);
            }
            if (_battleLayer != null)
            {
                if (GodotObject.IsInstanceValid(_battleLayer))
                {
                    // Detached from its parent first so it leaves the tree now, since QueueFree
                    // only frees at the end of the frame.
                    _battleLayer.GetParent()?.RemoveChild(_battleLayer);
                    _battleLayer.QueueFree();
                }
                // The reference is dropped even if the instance was already freed elsewhere.
                _battleLayer = null;
            }
            BubbleManager.Instance?.ClearAllBattleBubbles();
            RestoreOverworldAfterBattle();
            MusicManager.Instance?.StopBattleBgm(0);
            MusicManager.Instance?.RestoreMapBgm();
            _battleEnteredAuthorityConnGen = 0L;
            _battleEnteredAuthorityOrderSeq = 0L;
            // Success is tied to the layer reference being gone; the outer catch leaves the flag
            // false, so FinalizeBattleExit refuses to run.
            battleLayerCleaned = _battleLayer == null;
            return battleLayerCleaned;
        }
        catch (Exception ex)
        {
            GameLog.E("[SceneManager] ExitBattle · 清理战斗层/恢复大世界异常 · " + ex.GetType().Name + ": " + ex.Message);
            battleLayerCleaned = false;
            return false;
        }
    }

    /// <summary>完成退出战斗：结束状态机、释放等待者、发出揭幕信号，并安排战后恢复大世界与排空传送。</summary>
    private bool FinalizeBattleExit(bool deferPostExitRecovery, out Task postExitTask)
    {
        postExitTask = null;
        // Refuses if already finalized, if a newer battle lifecycle started, or if cleanup has not
        // succeeded.
        if (exitFinalized || exitGen != _battleLifecycleGen || !battleLayerCleaned || _battleLayer != null)
        {
            return false;
        }
        // Set before any callback below so re-entry from a signal handler returns false.
        exitFinalized = true;
        _battleStateMachine.CompleteExitBattle(smExitGen);
        _battleTransitioning = false;
        _abortPendingEnterBattle = false;
        // The suppression flag is consumed once; the reveal signals get its negation.
        var suppressSettlement = _suppressNextExitSettlement;
        _suppressNextExitSettlement = false;
        var resumeWorldAfterBattle = _resumeWorldAfterBattle;
        var resumeSceneGen = _sceneTransitionGeneration;
        var resumeSceneId = CurrentSceneId;
        var resumeOwnerId = CurrentInstanceOwnerId;
        var resumeNavLayer = CurrentNavLayer;
        // No current scene, for example after a teardown, so the target captured earlier is used.
        if (resumeSceneId <= 0)
        {
            resumeSceneGen = capturedResumeSceneGen;
            resumeSceneId = capturedResumeSceneId;
            resumeOwnerId = capturedResumeOwnerId;
            resumeNavLayer = capturedResumeNavLayer;
        }
        try
        {
            TryResumeSuspendedMovieAfterBattle();
        }
        catch (Exception ex)
        {
            GameLog.E("[SceneManager] ExitBattle · TryResumeSuspendedMovieAfterBattle 异常守门 · " + ex.GetType().Name + " · " + ex.Message);
        }
        // Set before the waiters run so code they trigger sees the exit as done.
        exitWaitersCompleted = true;
        CompleteBattleExitWaiters(true);
        try
        {
            // All three notifications share one guard, so a throw in an earlier one skips the
            // rest.
            BattleExitRevealCompleted?.Invoke(!suppressSettlement);
            EmitSignal(SignalName.BattleExitCompleted);
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleExitRevealCompleted, !suppressSettlement);
        }
        catch (Exception ex)
        {
            GameLog.E("[SceneManager] ExitBattle · BattleExitRevealCompleted 异常守门 · " + ex.GetType().Name + " · " + ex.Message);
        }
        // Scheduled at most once per exit, and only while the token is live, the node is in the
        // tree, and no new battle has begun.
        if (!postExitRecoveryScheduled && !battleExitCt.IsCancellationRequested && GodotObject.IsInstanceValid(this) && IsInsideTree()
            && !IsInBattle && !_battleTransitioning)
        {
            postExitRecoveryScheduled = true;
            // Deferred recovery runs on a later idle call and postExitTask stays null; otherwise
            // the caller receives the task and is responsible for it.
            if (deferPostExitRecovery)
            {
                Callable.From(() =>
                {
                    RunObservedAsync(CompletePostBattleExitWorldResumeAndDrainAsync(exitGen, resumeWorldAfterBattle, resumeSceneGen, resumeSceneId, resumeOwnerId, resumeNavLayer, battleExitCt), nameof(CompletePostBattleExitWorldResumeAndDrainAsync));
                }).CallDeferred();
            }
            else
            {
                postExitTask = CompletePostBattleExitWorldResumeAndDrainAsync(exitGen, resumeWorldAfterBattle, resumeSceneGen, resumeSceneId, resumeOwnerId, resumeNavLayer, battleExitCt);
            }
        }
        // True means the exit was finalized, whether or not recovery was scheduled.
        return true;
    }
}
