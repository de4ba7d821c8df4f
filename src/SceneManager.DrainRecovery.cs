/*
 * Recovers an online scene whose EnterMap was never confirmed once the pending teleport drain has
 * ended. It also holds small scene helpers: fade reset, the wait for the visible area, player
 * placement, orphan player cleanup, and reconnect entry points. The recovery method first clears
 * its pending marks when offline fallback applies or the connection is closed. It returns without
 * changes when the node is gone or another chain owns the scene. It then folds queued same-scene
 * no-reload teleports into one placement and re-sends EnterMap with an order watermark. It commits
 * only if session, scene and authority order still match after each await, otherwise it requeues
 * the folded teleports, restores the pending marks or forces a desync reconnect.
 */
using DORSAREN.Autoload;
using Godot;
using Lordemex.Client.ContentPlay;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml.Linq;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Dialogue;
using System.Text.Json;

    public partial class SceneManager : Node
    {
        /// <summary>
        /// Runs only when an initial load or a scene switch is still waiting for EnterMap
        /// confirmation. Every later exit either commits the scene, restores the pending marks for
        /// another pass, or clears them and forces a resync. Folded teleports left unconfirmed are
        /// never dropped: they return to the queue head.
        /// </summary>
        private async Task RecoverUnconfirmedOnlineSceneAfterDrainAsync()
        {
            // 排空收口重确认 EnterMap 路径 await 后重查：地图节点仍真实 inTree 且未接手，
            // 否则（节点被卸载/被切图或重连链路接手）让位后续链路恢复/commit（REQ-SCENE-STREAM-CLOSURE-001）。
            if (!Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree() || !IsSceneObjectsInitialized ||
                _sceneFullyCommitted || _isSwitching || IsInBattle || _battleTransitioning ||
                _drainingReconnectPose || _inFlightTeleport != null)
                return;

            // Initial recovery is keyed by a flag. Switch recovery is keyed by the connection
            // generation recorded when the switch went unconfirmed, where 0 means none is pending.
            bool needsInitialRecovery = _initialSceneLoadedAwaitingTeleportConfirm;
            bool needsSwitchRecovery = _pendingUnconfirmedSwitchConnGen > 0L;
            if (!needsInitialRecovery && !needsSwitchRecovery)
                return;

            // Offline play has no server to confirm against, so both pending marks are cleared and
            // nothing is re-sent.
            if (IsOfflineFallbackAllowed())
            {
                _initialSceneLoadedAwaitingTeleportConfirm = false;
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                return;
            }

            var liveNet = NetworkAutoload.Instance;
            // With no open connection no confirmation can arrive; the marks are cleared here and
            // later recovery is left to the reconnect chain.
            if (liveNet == null || !liveNet.IsOpen)
            {
                _initialSceneLoadedAwaitingTeleportConfirm = false;
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                return;
            }

            long liveConnGen = liveNet.ClientConnectionGen;
            // A switch mark only belongs to the connection it was recorded on. Example: pending
            // gen 5 with live gen 6 clears the switch mark; if an initial recovery is also
            // pending, the method carries on with that alone.
            if (needsSwitchRecovery && _pendingUnconfirmedSwitchConnGen != liveConnGen)
            {
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                needsSwitchRecovery = false;
                if (!needsInitialRecovery)
                    return;
            }

            // 先合并排空队尾中与当前图一致、且已附带权威 Dto 的同图免重载传送（主窗口脚本执行/
            // 界面刷新场景），使其在重确认 EnterMap 前先落到角色头像权威坐标，
            // 避免 EnterMap 用旧坐标重新投影服务器运动窗口（REQ-SCENE-STREAM-CLOSURE-001 §4）。
            var mergedSameSceneTeleports = new List<QueuedTeleportRequest>();
            // Highest authority order seq among folded teleports, 0 when none carried one; it
            // becomes the EnterMap watermark and is recorded as applied on commit.
            long mergedFinalSeq = 0L;
            // Set when a folded request carried an explicit ReloadScene value; windows are then
            // closed after commit.
            bool mergedShouldCloseWindows = false;
            // Looks at the queue head each pass, so folding stops at the first request that cannot
            // join, and later requests keep their order.
            while (_pendingTeleports.Count > 0)
            {
                var peeked = _pendingTeleports.Peek();
                // A request tagged with a non-zero generation other than the live one is completed
                // with false and removed; generation 0 means untagged and is not discarded here.
                if (peeked.ConnectionGen > 0L && peeked.ConnectionGen != liveConnGen)
                {
                    var offGen = _pendingTeleports.Dequeue();
                    offGen.EnterMapConfirmed = false;
                    offGen.Tcs.TrySetResult(false);
                    continue;
                }
                // Same-generation requests whose order seq is already covered by an applied move
                // are stale; they are completed with false and skipped.
                if (peeked.ConnectionGen == liveConnGen &&
                    peeked.AuthorityOrderSeq > 0L &&
                    AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                        liveConnGen, peeked.AuthorityOrderSeq))
                {
                    var stale = _pendingTeleports.Dequeue();
                    stale.EnterMapConfirmed = false;
                    stale.Tcs.TrySetResult(false);
                    continue;
                }
                // Requests from another generation or without a Dto stay queued, and folding ends.
                if (peeked.ConnectionGen != liveConnGen || peeked.Dto == null) break;
                // A null ReloadScene counts as a reload, so only an explicit false for the same
                // scene and instance owner can be folded in place.
                if ((peeked.Dto.ReloadScene ?? true) ||
                    peeked.Dto.SceneId != CurrentSceneId ||
                    peeked.Dto.InstanceOwnerId != CurrentInstanceOwnerId)
                    break;
                var merged = _pendingTeleports.Dequeue();
                mergedSameSceneTeleports.Add(merged);
                // Example: folded seqs 7, 9, 8 leave mergedFinalSeq at 9.
                if (merged.AuthorityOrderSeq > mergedFinalSeq)
                    mergedFinalSeq = merged.AuthorityOrderSeq;
                // Any ReloadScene that reaches this point is an explicit false, because null and
                // true broke out above.
                if (merged.Dto.ReloadScene != null)
                    mergedShouldCloseWindows = true;
            }

            // 未确认的原位合并传送放回队首，保持原有顺序。
            void RequeueMergedSameSceneTeleports()
            {
                // Puts folded requests back ahead of whatever is queued now. Example: folded [A,B]
                // with queue [C] gives [A,B,C]. Clearing the list makes later calls, including the
                // one in finally, do nothing.
                if (mergedSameSceneTeleports.Count == 0)
                    return;
                var remaining = _pendingTeleports.ToArray();
                _pendingTeleports.Clear();
                foreach (var request in mergedSameSceneTeleports)
                    _pendingTeleports.Enqueue(request);
                foreach (var request in remaining)
                    _pendingTeleports.Enqueue(request);
                mergedSameSceneTeleports.Clear();
            }

            try
            {
                // Only the last folded Dto is placed, since each folded request overrides the
                // position of the one before it.
                if (mergedSameSceneTeleports.Count > 0)
                {
                    var lastMerged = mergedSameSceneTeleports[^1].Dto;
                    // Placement is cached for content playback; an explicit ReloadScene also
                    // cancels the running navigation plan.
                    ContentPlayer.Instance?.CacheTravelPlacement(lastMerged);
                    if (lastMerged.ReloadScene != null)
                        NavPlanExecutor.Cancel();
                    // 同图免重载导航层随传送切换：同步 CurrentNavLayer 并重装寻路网格再落位（与同图免重载
                    // 传送路径一致），避免排空收口前原位合并把角色停在旧导航层落点。
                    CurrentNavLayer = lastMerged.NavLayer;
                    // The placement epoch is bumped before the layer swap; ApplyTeleportPosition
                    // bumps it again once the leader is moved.
                    _authoritativePlacementEpoch++;
                    // The layer's navigation grid is applied before placement, so the
                    // nearest-walkable search in ApplyTeleportPosition uses the new layer.
                    _mapParser?.ApplyNavigationLayer(CurrentSceneId, lastMerged.NavLayer);
                    ApplyTeleportPosition(lastMerged.X, lastMerged.Y, lastMerged.ExactPosition,
                        lastMerged.WorldPose);
                    if (_partyLeader != null)
                    {
                        // Map blocks around the new spot are loaded; the camera snap is skipped
                        // while the movie theater host is active.
                        _mapParser?.LoadInitialBlocks(_partyLeader.GlobalPosition);
                        if (_movieTheaterHost?.IsActive != true)
                            _camera?.SnapTo(_partyLeader.GlobalPosition);
                    }
                    GameLog.I($"[SceneManager] 排空收口前原位合并 {mergedSameSceneTeleports.Count} 条同图免重载传送 · scene={CurrentSceneId} ({lastMerged.X},{lastMerged.Y}) navLayer={lastMerged.NavLayer} finalSeq={mergedFinalSeq}");
                }

                // 排空期间内存连接可能已被替换，重确认使用的会话快照须在本轮进入重确认前采集。
                long recoveryWm = mergedFinalSeq > 0L
                    ? mergedFinalSeq
                    : AuthorityMoveOrder.PeekCurrentSeq();
                // The watermark above is mergedFinalSeq when something was folded, else the
                // current authority seq. Both it and this session snapshot are taken before the
                // await, because the connection may be replaced during it.
                var recoverySnap = RuntimeDataStore.CaptureSessionSnapshot();
                // Token tied to this node's lifecycle, passed to the report so it can stop when
                // the node goes away.
                var ct = GetLifecycleToken();
                // Set by the report's callback when the server result was superseded; it decides
                // whether a newer queued teleport may take over after a failure.
                bool recoverySuperseded = false;
                // Holds a deferred encounter result; each branch below that finds it non-null
                // forces a desync reconnect or drains it after commit.
                QueuedRuntimeEncounterDrainResult? deferredRecoveryEncounter = null;

                // The report stays valid only while no reconnect pose drain or request takes over.
                bool ok = await ReportEnterMapForMingleiAsync(
                    false,
                    ct,
                    () => !_drainingReconnectPose
                        && _pendingReconnectPoseRequest == null,
                    recoveryWm,
                    requireServerConfirm: true,
                    onSupersededResult: superseded => recoverySuperseded = superseded,
                    onConfirmedNavLayer: _ => AuthorityMoveOrder.RecordApplied(liveConnGen, recoveryWm));
                // After the await another chain may own the scene, so the folded teleports are
                // returned and the pending marks are left for that chain.
                if (!Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree() || _sceneFullyCommitted ||
                    _isSwitching || IsInBattle || _battleTransitioning || _drainingReconnectPose)
                {
                    RequeueMergedSameSceneTeleports();
                    return;
                }

                // The session is unchanged only if the same connection generation is still open
                // and, when the snapshot had a token, that token is still current.
                bool sessionUnchanged = liveNet.IsOpen
                    && liveNet.ClientConnectionGen == liveConnGen
                    && (!recoverySnap.HasToken || RuntimeDataStore.IsCurrentSession(recoverySnap));
                // A confirmed report on an unchanged session still needs CanCommitSceneReady
                // before the scene is committed.
                if (ok && sessionUnchanged && CanCommitSceneReady())
                {
                    // SceneReady 是异步的；重确认成功前先锁死本轮目标身份。若 SceneReady 期间已有新切图/抢占，
                    // 禁止把旧图重确认结果回滚成未提交，或 reap 较新的已提交切图。
                    int initialRecoverSceneId = CurrentSceneId;
                    // Scene and owner are locked in here, so a switch that starts during the
                    // signals below is detected and not overwritten.
                    long initialRecoverOwnerId = CurrentInstanceOwnerId;
                    // True for an initial recovery, or when a world SceneReady was already
                    // deferred; on rollback it restores _pendingInitialWorldSceneReady.
                    bool initialRecoverDeferredReady = _pendingInitialWorldSceneReady || !needsSwitchRecovery;
                    // Pending marks are cleared before commit; the rollback branches below set
                    // them again when commit cannot stand.
                    _initialSceneLoadedAwaitingTeleportConfirm = false;
                    _pendingInitialWorldSceneReady = false;
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                    if (needsSwitchRecovery)
                    {
                        // 切图台气泡直接 SwitchSceneTo 无台内卸载——mG9 后台跳转退场剪枝（初始
                        // IC 跳转后压住）不在此路径运行，须在此补退场；台 UI 残留由 ApplyPlan 代际
                        // guard 在新图自然丢弃（MM-SCRIPT-SCENE-STATE-001）。
                        _mapEnvironmentFx?.LoadMap(CurrentSceneId);
                        // A switch recovery must finish scene setup here: environment effects,
                        // platform session binding and NPC spawning for the current scene.
                        _platformSession?.BindScene(CurrentSceneId);
                        NpcManager.Instance?.SpawnForScene(CurrentSceneId, _ySort, _shadowLayer);
                        // The commit is tied to the live connection generation, so a commit from
                        // an older connection can be told apart.
                        _committedSceneConnGen = liveConnGen;
                        _sceneFullyCommitted = true;
                        // SceneChanged fires at most once per transition generation, even if
                        // another path already committed this one.
                        if (_emittedSceneChangedGeneration != _sceneTransitionGeneration)
                        {
                            _emittedSceneChangedGeneration = _sceneTransitionGeneration;
                            EmitSignal(SignalName.SceneChanged, CurrentSceneId);
                        }
                        // MapReady is raised only on the first transition to ready.
                        if (!IsMapReady)
                        {
                            IsMapReady = true;
                            EmitSignal(SignalName.MapReady);
                        }
                        // Navigation plans and background music follow only after the scene counts
                        // as committed.
                        NavPlanExecutor.OnSceneReady(CurrentSceneId);
                        MusicManager.Instance?.AutoplayMapBgm(CurrentSceneId);
                    }
                    else
                    {
                        // An initial recovery only commits and raises MapReady; its scene setup is
                        // done by the load path.
                        _committedSceneConnGen = liveConnGen;
                        _sceneFullyCommitted = true;
                        if (!IsMapReady)
                        {
                            IsMapReady = true;
                            EmitSignal(SignalName.MapReady);
                        }
                    }

                    // Windows close only when a folded teleport carried an explicit ReloadScene
                    // value.
                    if (mergedSameSceneTeleports.Count > 0 && mergedShouldCloseWindows)
                    {
                        WindowManager.Instance?.CloseAllWindows();
                    }

                    // Tcs 完成会让调用方继续执行原动作，绝不在会话已换代/战斗换图/同生成新切图已接手时先触发就绪。
                    bool sessionCurrentAfterAwait = GodotObject.IsInstanceValid(this)
                        && IsInsideTree()
                        && liveNet.IsOpen
                        && liveNet.ClientConnectionGen == liveConnGen
                        && (!recoverySnap.HasToken || RuntimeDataStore.IsCurrentSession(recoverySnap));
                    // Signal handlers and window closing can run code that changes the scene,
                    // session or queue, so everything is checked again before any teleport is
                    // completed as confirmed. A newer authority move or a live same-generation
                    // teleport after the watermark also counts as a takeover.
                    if (!sessionCurrentAfterAwait
                        || IsInBattle || _battleTransitioning || _isSwitching ||
                        _drainingReconnectPose
                        || CurrentSceneId != initialRecoverSceneId
                        || CurrentInstanceOwnerId != initialRecoverOwnerId
                        || HasConcurrentNewerAuthorityMoveForPendingCommit(
                            liveConnGen, recoveryWm,
                            initialRecoverSceneId, initialRecoverOwnerId) ||
                        HasLiveSameGenTeleportAfter(liveConnGen, recoveryWm))
                    {
                        // Takeover: folded requests go back to the queue head before the flags are
                        // rolled back.
                        RequeueMergedSameSceneTeleports();
                        // State is restored only while the session is current and no battle owns
                        // the scene; otherwise the newer chain owns it.
                        if (sessionCurrentAfterAwait
                            && !IsInBattle && !_battleTransitioning)
                        {
                            // 提交屏障被更高 seq 打断时不能假装 Open 工作区已可发包；
                            // 重新记录待提交，等当前 drain 或下一次发包前屏障重试。
                            bool onlyQueuedSameTargetTeleport = !_isSwitching &&
                                !_drainingReconnectPose &&
                                CurrentSceneId == initialRecoverSceneId &&
                                CurrentInstanceOwnerId == initialRecoverOwnerId &&
                                deferredRecoveryEncounter == null &&
                                HasQueuedSameTargetNoReloadTeleport(
                                    liveConnGen, recoveryWm,
                                    initialRecoverSceneId, initialRecoverOwnerId) &&
                                !HasNewerSameGenReloadTeleport(
                                    liveConnGen, recoveryWm);
                            // When the only takeover is a queued no-reload teleport to the same
                            // target, the commit is undone and the marks are restored, so the
                            // drain handles that teleport and then recovery runs again.
                            if (onlyQueuedSameTargetTeleport)
                            {
                                // Commit and its generation are cleared together, so no later
                                // check takes the scene as ready.
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0L;
                                if (needsSwitchRecovery)
                                {
                                    _pendingUnconfirmedSwitchConnGen = liveConnGen;
                                    _pendingUnconfirmedSwitchSceneId = initialRecoverSceneId;
                                }
                                else
                                {
                                    _initialSceneLoadedAwaitingTeleportConfirm = true;
                                }

                                if (initialRecoverDeferredReady)
                                    _pendingInitialWorldSceneReady = true;
                                // The drain is deferred so it starts after this method has
                                // unwound, and only while the node is still in the tree.
                                if (_pendingTeleports.Count > 0 &&
                                    GodotObject.IsInstanceValid(this) &&
                                    IsInsideTree())
                                    Callable.From(RunDrainPendingTeleports)
                                        .CallDeferred();
                            }
                            else
                            {
                                // Any other takeover also undoes the commit, restoring the pending
                                // marks unless a deferred encounter forces a resync.
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0L;
                                // A deferred encounter cannot be replayed against a taken-over
                                // scene, so the session is forced to resync.
                                if (deferredRecoveryEncounter != null)
                                {
                                    GameLog.W($"[SceneManager] RecoverUnconfirmedOnlineSceneAfterDrainAsync 关窗/就绪信号后复核被抢占且携带暂存遇敌 · scene={initialRecoverSceneId} gen={liveConnGen} wm={recoveryWm}，失败批次并触发失步重连恢复");
                                    liveNet.ForceReconnectDesyncedSession(
                                        liveConnGen,
                                        "scene_desync_resync");
                                }
                                else if (needsSwitchRecovery)
                                {
                                    // Switch recovery is marked again for this generation and
                                    // scene id.
                                    _pendingUnconfirmedSwitchConnGen = liveConnGen;
                                    _pendingUnconfirmedSwitchSceneId = initialRecoverSceneId;
                                }
                                else
                                {
                                    // Initial recovery is marked again and the deferred world
                                    // ready flag is restored.
                                    _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    if (initialRecoverDeferredReady)
                                        _pendingInitialWorldSceneReady = true;
                                }

                                // The drain is rescheduled only without a deferred encounter and
                                // while no switch or reconnect pose drain is running.
                                if (deferredRecoveryEncounter == null &&
                                    _pendingTeleports.Count > 0 &&
                                    !_isSwitching && !_drainingReconnectPose &&
                                    GodotObject.IsInstanceValid(this) &&
                                    IsInsideTree())
                                    Callable.From(RunDrainPendingTeleports)
                                        .CallDeferred();
                            }
                        }
                        else if (sessionCurrentAfterAwait)
                        {
                            // A battle that began during the signals undoes the commit and
                            // restores the marks, so recovery runs again after battle.
                            if (IsInBattle || _battleTransitioning)
                            {
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0L;
                                if (needsSwitchRecovery)
                                {
                                    _pendingUnconfirmedSwitchConnGen = liveConnGen;
                                    _pendingUnconfirmedSwitchSceneId = initialRecoverSceneId;
                                }
                                else
                                {
                                    _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    if (initialRecoverDeferredReady)
                                        _pendingInitialWorldSceneReady = true;
                                }
                            }
                        }
                        // Every takeover path ends here without completing the folded teleports.
                        return;
                    }

                    // Commit held: the folded seq is recorded as applied and every folded request
                    // completes with true. The list is emptied so finally does not requeue them.
                    if (mergedSameSceneTeleports.Count > 0)
                    {
                        if (mergedFinalSeq > 0L)
                            AuthorityMoveOrder.RecordApplied(liveConnGen, mergedFinalSeq);
                        for (int i = 0; i < mergedSameSceneTeleports.Count; i++)
                        {
                            mergedSameSceneTeleports[i].EnterMapConfirmed = true;
                            mergedSameSceneTeleports[i].Tcs.TrySetResult(true);
                        }
                        mergedSameSceneTeleports.Clear();
                    }

                    // 首放 EnterMap 确认在 subsystem 初始化前后的任意时刻先触发，让
                    // SceneReady 错过 DeferredScriptAction 擦亮；初始化完成并 commit 后
                    // 重试一次当前图 SceneReady，使首放关卡剧情可取 Session 快照而非
                    // NOT_INIT 覆盖 active transfer。
                    ContentPlayer.Instance?.RetryWorldSceneReady();
                    // Logged after the world SceneReady retry on the committed scene.
                    GameLog.I($"[SceneManager] 排空收口重确认当前图成功并提交就绪 · scene={CurrentSceneId} switchRecovery={needsSwitchRecovery} mergedFinalSeq={mergedFinalSeq}");

                    // A deferred encounter is handled only after commit, and only while the same
                    // session is still open.
                    if (deferredRecoveryEncounter != null)
                    {
                        bool sessionCurrentForRecovery = GodotObject.IsInstanceValid(this) && IsInsideTree();
                        bool sessionStillOpen = liveNet.IsOpen &&
                            liveNet.ClientConnectionGen == liveConnGen &&
                            (!recoverySnap.HasToken || RuntimeDataStore.IsCurrentSession(recoverySnap));
                        // If the session or node is gone, or a battle started, the encounter is
                        // left to the chain now in charge.
                        if (!sessionCurrentForRecovery || !sessionStillOpen ||
                            IsInBattle || _battleTransitioning)
                        {
                            return;
                        }

                        // A switch or a reconnect pose drain that began after ready counts as a
                        // barrier.
                        bool hasNewerSwitchBarrierAfterReady =
                            _isSwitching || _drainingReconnectPose;
                        // Checks against the scene now current, not the locked target, since the
                        // commit above has stood.
                        bool processSuperseded =
                            HasConcurrentNewerAuthorityMoveForPendingCommit(
                                liveConnGen,
                                recoveryWm,
                                CurrentSceneId,
                                CurrentInstanceOwnerId) || HasLiveSameGenTeleportAfter(liveConnGen, recoveryWm);
                        // Dropping the encounter silently would lose it, so the commit is undone
                        // and a desync reconnect is forced.
                        if (hasNewerSwitchBarrierAfterReady || processSuperseded)
                        {
                            GameLog.W($"[SceneManager] RecoverUnconfirmedOnlineSceneAfterDrainAsync 信号回调后遇切图抢占或更新权威传送并发（switching={_isSwitching} drainingReconn={_drainingReconnectPose} superseded={processSuperseded}）· scene={CurrentSceneId} gen={liveConnGen} wm={recoveryWm}，禁止丢弃暂存遇敌并触发失步重连恢复");
                            _sceneFullyCommitted = false;
                            _committedSceneConnGen = 0L;
                            liveNet.ForceReconnectDesyncedSession(
                                liveConnGen,
                                "scene_desync_resync");
                            return;
                        }

                        // The encounter runs inside the authority context of this generation and
                        // watermark; the callback reads the drain outcome.
                        ApplyEncounterWithAuthorityContext(
                            liveConnGen,
                            recoveryWm,
                            () =>
                            {
                                // Returns Drained, Superseded or Failed; see
                                // DrainQueuedRuntimeEncountersForSndMusic below.
                                var deferredResult = DrainQueuedRuntimeEncountersForSndMusic(
                                    liveConnGen,
                                    recoveryWm);
                                // Superseded: the discarded encounter makes the commit invalid, so
                                // it is undone and the session is forced to resync.
                                if (deferredResult.Outcome == QueuedRuntimeEncounterDrainOutcome.Superseded)
                                {
                                    // barrierArmed=false 无论成功/失败/取消都等待本轮收口后重排；
                                    // 不能只在失败或取消时重排，否则成功路径会永久停滞。
                                    _sceneFullyCommitted = false;
                                    // 丢弃暂存遇敌不是成功收口；清空 epoch 让恢复设置回执异常后仍能重试。
                                    _committedSceneConnGen = 0L;
                                    GameLog.W($"[SceneManager] RecoverUnconfirmedOnlineSceneAfterDrainAsync 队首遇敌被抢占导致暂存遇敌作废 · scene={CurrentSceneId} gen={liveConnGen} wm={recoveryWm}，丢弃并触发失步重连");
                                    // Requeue finds the list empty after the confirmed path above,
                                    // so this call does nothing there.
                                    RequeueMergedSameSceneTeleports();
                                    liveNet.ForceReconnectDesyncedSession(
                                        liveConnGen,
                                        "scene_desync_resync");
                                }
                                else if (deferredResult.Outcome == QueuedRuntimeEncounterDrainOutcome.Failed)
                                {
                                    // 遇敌导流/权限收口失败时本次已提交无效；清空 epoch 阻止 SettingsAck 等链路
                                    // 短路并复用已提交状态重排，最终仍回到同一受门闩保护的导流边界重试。
                                    _sceneFullyCommitted = false;
                                    // Failed: commit and generation are cleared so other chains
                                    // cannot reuse this commit, but no reconnect is forced.
                                    _committedSceneConnGen = 0L;
                                    GameLog.W($"[SceneManager] RecoverUnconfirmedOnlineSceneAfterDrainAsync 队首遇敌导流失败 · scene={CurrentSceneId} gen={liveConnGen} wm={recoveryWm}，复用已提交状态重排队列");
                                    // Same as above: the list was emptied on confirmation.
                                    RequeueMergedSameSceneTeleports();
                                }
                            });
                    }

                    // 重确认成功后排空队伍中剩余的同图免重载传送（无需再 ACK），使其头像/导航/网络坐标
                    // 落在当前图权威落点。
                    if (_pendingTeleports.Count > 0 && !IsInBattle && !_battleTransitioning && !_isSwitching && !_drainingReconnectPose)
                        Callable.From(RunDrainPendingTeleports).CallDeferred();
                    // The drain for remaining same-scene teleports, scheduled above, runs after
                    // this method returns; no further EnterMap is needed for them.
                    return;
                }

                // Failure path: the report was not confirmed or the session changed, so the folded
                // teleports go back first.
                RequeueMergedSameSceneTeleports();

                // A deferred encounter on an unchanged session cannot wait for another recovery
                // pass and forces a resync.
                if (deferredRecoveryEncounter != null &&
                    sessionUnchanged && !IsInBattle)
                {
                    _sceneFullyCommitted = false;
                    _committedSceneConnGen = 0L;
                    liveNet.ForceReconnectDesyncedSession(
                        liveConnGen,
                        "scene_desync_resync");
                    return;
                }

                // If the server superseded the report and a newer same-generation teleport is
                // queued, the drain takes over instead of a reconnect.
                if (recoverySuperseded &&
                    HasLiveSameGenTeleportAfter(liveConnGen, recoveryWm))
                {
                    Callable.From(RunDrainPendingTeleports).CallDeferred();
                    return;
                }

                // 重确认被真实拒绝：清除待恢复标记并通过失步恢复重同步权威工作区。
                _initialSceneLoadedAwaitingTeleportConfirm = false;
                _pendingInitialWorldSceneReady = false;
                _pendingUnconfirmedSwitchConnGen = 0L;
                _pendingUnconfirmedSwitchSceneId = 0;
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                // The reason string tells a failed switch confirmation apart from a failed initial
                // confirmation.
                string desyncReason = needsSwitchRecovery ? "switch_enter_map_unconfirmed" : "init_superseded_enter_map_unconfirmed";
                GameLog.E($"[SceneManager] 排空收口接手传送失败且当前图重确认未通过 · scene={CurrentSceneId} reason={desyncReason}，触发重连恢复");
                // The reconnect is forced only on the same connection; a newer one has its own
                // recovery.
                if (liveNet.IsOpen && liveNet.ClientConnectionGen == liveConnGen)
                {
                    liveNet.ForceReconnectDesyncedSession(
                        liveConnGen, desyncReason);
                }
            }
            finally
            {
                // Runs on every exit, including exceptions from the await, so unconfirmed folded
                // teleports are never lost.
                RequeueMergedSameSceneTeleports();
            }
        }

        /// <summary>请求切换到指定场景。</summary>
        public void SwitchSceneTo(int toSceneId, int tileX, int tileY, long instanceOwnerId = 0, bool exactPosition = false, int navLayer = 0, WorldPoseDto worldPose = null)
        {
            // Always a full reload switch, bound to the lifecycle token; RunObservedAsync observes
            // the task so the caller does not await it.
            RunObservedAsync(
                SwitchSceneToAsync(toSceneId, tileX, tileY, instanceOwnerId, exactPosition,
                    navLayer, worldPose, reloadScene: true, ct: GetLifecycleToken()),
                nameof(SwitchSceneToAsync));
        }

        /// <summary>
        /// Makes the fade rect fully transparent while keeping its RGB; does nothing if the rect is
        /// null or already freed.
        /// </summary>
        private void ResetFadeCurtain()
        {
            if (_fadeRect == null || !GodotObject.IsInstanceValid(_fadeRect))
                return;
            Color color = _fadeRect.Color;
            color.A = 0f;
            _fadeRect.Color = color;
        }

        /// <summary>
        /// Resets only when alpha is above 0.01, leaving a curtain that is already clear untouched.
        /// </summary>
        private void ResetFadeCurtainIfOpaque()
        {
            if (_fadeRect != null && Godot.GodotObject.IsInstanceValid(_fadeRect)
                && _fadeRect.Color.A > 0.01f)
            {
                ResetFadeCurtain();
            }
        }

        /// <summary>
        /// Waits frame by frame until map blocks, mask and NPCs in the camera view are ready, or
        /// leaves early on a tile failure or timeout.
        /// </summary>
        private async Task WaitVisibleAreaAsync()
        {
            // mG 淡出异步完成后节点零子树已卸载，ProcessFrame 落在收尾 FreeChildren 之后
            // 会 ObjectDisposedException 而 push_error（NPC_EXEC_BREAK 窗证据链）。
            if (!IsInsideTree() || _camera == null || _mapParser == null || _partyLeader == null)
            {
                // With no tree, camera, parser or leader there is nothing to wait for, and the
                // frame await below could fail.
                return;
            }
            // Scene and transition generation are captured so the wait ends once a newer
            // transition starts.
            int waitGeneration = _sceneTransitionGeneration;
            int waitSceneId = CurrentSceneId;
            long startMs = System.Environment.TickCount64;
            bool warnedSlow = false;
            bool exitedEarlyOnTileFailure = false;
            bool timedOut = false;
            Rect2 view = new Rect2();
            while (IsInsideTree() && _camera != null && _mapParser != null && _partyLeader != null)
            {
                // A newer transition owns the screen, so this wait returns without the ready log.
                if (waitGeneration != _sceneTransitionGeneration || waitSceneId != CurrentSceneId)
                {
                    return;
                }
                // Camera scroll is forced first, so the view rect matches the leader's new
                // position on this frame.
                _camera.ForceUpdateScroll();
                view = _camera.WorldViewRect;
                // Blocks near the leader are requested each frame; readiness is then checked on
                // the view rect.
                _mapParser.UpdateLoadedBlocks(_partyLeader.GlobalPosition);
                bool mapReady = _mapParser.IsAreaLoaded(view);
                bool tileFailure = _mapParser.HasAreaBlockFailure(view);
                // A missing mask or NPC manager counts as ready, so only the map can hold the
                // wait.
                bool maskReady = _mapMask == null || _mapMask.IsAreaReady(view);
                bool npcReady = NpcManager.Instance == null || NpcManager.Instance.IsAreaReady(view);
                if (mapReady && maskReady && npcReady)
                {
                    break;
                }
                // Tile failures end the wait only once the map area itself reports loaded.
                if (tileFailure && mapReady)
                {
                    // 核心区域已就绪，失败图块仅为部分诊断信息，继续等待会错过
                    // kivo_driver 类地图全量瓦片半失败的发作窗口；降级放行并留痕。
                    exitedEarlyOnTileFailure = true;
                    GameLog.W($"[SceneManager] WaitVisibleAreaAsync 可见区存在失败图块，提前放行解黑幕 · scene={CurrentSceneId} navLayer={CurrentNavLayer} view={view} maskReady={maskReady} npcReady={npcReady}");
                    break;
                }
                // TickCount64 gives elapsed milliseconds without the 32-bit wraparound of
                // TickCount.
                long elapsed = System.Environment.TickCount64 - startMs;
                // Slow-load warning is logged at most once per wait.
                if (!warnedSlow && elapsed >= VisibleAreaWaitWarnMs)
                {
                    warnedSlow = true;
                    GameLog.W($"[SceneManager] WaitVisibleAreaAsync 耗时超过3s · scene={CurrentSceneId} navLayer={CurrentNavLayer} view={view} mapReady={mapReady} hasTileFailure={tileFailure} maskReady={maskReady} npcReady={npcReady}");
                }
                // Past the hard timeout the wait ends anyway, so the fade curtain can lift.
                if (elapsed >= VisibleAreaWaitTimeoutMs)
                {
                    // ads.md E.2.4：核心区域贴图/遮罩/NPC 未就绪超硬截止 → 强制降级放行解黑幕，
                    // 禁止无限等待淹没发起阶段。
                    timedOut = true;
                    GameLog.W($"[SceneManager] WaitVisibleAreaAsync 触发8s硬截止，强制放行解黑幕 · scene={CurrentSceneId} navLayer={CurrentNavLayer} view={view} mapReady={mapReady} hasTileFailure={tileFailure} maskReady={maskReady} npcReady={npcReady}");
                    break;
                }
                // One frame passes between checks, giving loaders time to progress.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // The log records how the wait ended: early on tile failure, on timeout, or on full
            // readiness.
            GameLog.I($"[SceneManager] 切图镜头范围就绪 · scene={CurrentSceneId} view={view} tileFailureEarlyExit={exitedEarlyOnTileFailure} timedOut={timedOut} elapsedMs={System.Environment.TickCount64 - startMs}");
        }

        /// <param name="exactPosition">仅当传送事件的 Dto.ExactPixelPosition 非空时可原样
        /// 应用恢复像素坐标（D.6.1 暂离返回双按钮）；其余路径禁止改变 tile 换图落位契约。</param>
        private void ApplyTeleportPosition(int tileX, int tileY, bool exactPosition,
            WorldPoseDto worldPose, Vector2? exactWorldPixelPos = null)
        {
            // Position source priority: world pose first, then exact world pixels, then the tile
            // snapped to walkable ground.
            if (_partyLeader != null)
            {
                Vector2 spawnPos;
                if (worldPose != null)
                {
                    spawnPos = new Vector2(worldPose.X, worldPose.Y);
                }
                else if (exactWorldPixelPos != null)
                {
                    // MapMove EnterMap 回执：服务端 DestX/DestY 已在本协议折成目标图内真实
                    // 世界像素，客户端原样落位，禁止再按 OCC_TRACE_CELL tile 换算（Cli #1168）。
                    spawnPos = exactWorldPixelPos.Value;
                }
                else
                {
                    // Tile path: unless exactPosition is set, a solid tile is moved to the nearest
                    // walkable tile in the grid region.
                    Vector2I tile = new Vector2I(tileX, tileY);
                    if (!exactPosition && _mapParser?.AstarGrid != null)
                    {
                        AStarGrid2D grid = _mapParser.AstarGrid;
                        Rect2I region = _mapParser.GridRegion;
                        if (grid.IsPointSolid(tile))
                        {
                            // With no walkable tile found, the original tile is kept.
                            var nearest = FindNearestWalkable(grid, region, tile);
                            if (nearest.HasValue)
                            {
                                tile = nearest.Value;
                            }
                        }
                    }
                    // Tile to world pixels: tile (3,4) gives (3*OCC_TRACE_CELL, 4*OCC_TRACE_CELL).
                    spawnPos = new Vector2(
                        tile.X * OCC_TRACE_CELL,
                        tile.Y * OCC_TRACE_CELL);
                }
                // After moving the leader, the spawn is marked applied, the placement epoch is
                // bumped and the party follows the leader's final position.
                _partyLeader.TeleportTo(spawnPos);
                _isSpawnPositionApplied = true;
                _authoritativePlacementEpoch++;
                PartyManager.Instance?.TeleportAll(_partyLeader.GlobalPosition);
            }
            // Facing is set only from a world pose; with no leader the null-conditional call skips
            // it.
            if (worldPose != null)
            {
                _partyLeader?.SetFacing(ContentNpcHeading.ImageRow(8, worldPose.Heading));
            }
        }

        /// <summary>
        /// Frees leftover battle transition players under the root by their fixed node names.
        /// </summary>
        private void CleanupOrphanBattleTransitionPlayers()
        {
            var root = GetTree()?.Root;
            if (root == null)
                return;
            // 代码 UI FullRect 挂载型 VideoStreamPlayer 未释放的游离孤儿 → Godot 退出报 ObjectDB leak。
            // 战斗转场播放器挂载在 Root：预建名 BattleTransitionPlayer 与退场兜底名
            // BattleTransitionPlayerExit，以名定点释放。
            foreach (var name in new[] { "BattleTransitionPlayer", "BattleTransitionPlayerExit" })
            {
                // A missing or freed node is skipped, so calling this more than once does no harm.
                var orphan = root.GetNodeOrNull(name);
                if (orphan != null && GodotObject.IsInstanceValid(orphan))
                {
                    // The node is detached before QueueFree, so it leaves the tree at once, even
                    // though the free happens later.
                    orphan.GetParent()?.RemoveChild(orphan);
                    orphan.QueueFree();
                }
            }
        }

        /// <summary>
        /// 重确认提交后导流切图预检暂存的遇敌：连接代次不符或已被更新权威移动取代则作废，
        /// 目标不再是当前图则失败，否则进战。
        /// </summary>
        private QueuedRuntimeEncounterDrainResult DrainQueuedRuntimeEncountersForSndMusic(long connGen, long orderWatermark)
        {
            // With no stored preflight encounter there is nothing to do, and the drain counts as
            // done.
            if (_pendingPreflightEncounterResponse == null)
                return new QueuedRuntimeEncounterDrainResult(QueuedRuntimeEncounterDrainOutcome.Drained);
            // A generation mismatch counts only when both generations are non-zero; an authority
            // move past the watermark supersedes the encounter as well.
            if ((_pendingPreflightEncounterConnGen > 0 && connGen > 0 && _pendingPreflightEncounterConnGen != connGen)
                || IsAuthorityMoveSupersededAtWatermark(connGen, orderWatermark))
            {
                ClearPendingPreflightEncounter();
                return new QueuedRuntimeEncounterDrainResult(QueuedRuntimeEncounterDrainOutcome.Superseded);
            }
            // Without a leader the position falls back to the origin.
            var pos = _partyLeader?.GlobalPosition ?? Vector2.Zero;
            // The stored encounter must match the current scene, owner, nav layer, position and
            // generation; if not, it is cleared and the drain fails.
            if (!TryConsumePreflightEncounter(true, CurrentSceneId, CurrentInstanceOwnerId, CurrentNavLayer,
                    (int)pos.X, (int)pos.Y, connGen, out var encounter, out _))
            {
                ClearPendingPreflightEncounter();
                return new QueuedRuntimeEncounterDrainResult(QueuedRuntimeEncounterDrainOutcome.Failed);
            }
            // A consumed encounter is applied as a move report, which starts the battle.
            ApplyMoveReport(encounter, false);
            return new QueuedRuntimeEncounterDrainResult(QueuedRuntimeEncounterDrainOutcome.Drained);
        }

        /// <summary>
        /// The field is cleared before completion, so whatever runs after completion finds no
        /// pending request, and a null field completes nothing.
        /// </summary>
        private void CompletePendingReconnectPoseWaiters(bool result)
        {
            var pending = _pendingReconnectPoseRequest;
            _pendingReconnectPoseRequest = null;
            pending?.Tcs.TrySetResult(result);
        }

        /// <summary>
        /// 重连后收敛 SceneManager 的战斗过场标记与场景图。
        /// </summary>
        public void ReconcileAfterReconnect(bool inBattle, WorldPoseDto worldPose)
        {
            // Runs the async reconnect reconcile bound to the lifecycle token; RunObservedAsync
            // observes the task so the caller does not await it.
            RunObservedAsync(
                ReconcileAfterReconnectAsync(
                    inBattle, worldPose, ct: GetLifecycleToken()),
                nameof(ReconcileAfterReconnectAsync));
        }
    }
