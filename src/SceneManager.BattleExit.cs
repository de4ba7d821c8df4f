/*
 * Ends a battle and returns to the overworld, then resumes the world. ExitBattleAsync covers the
 * screen, tears down the battle layer, re-captures scene state, reveals, and passes its locals to
 * FinalizeBattleExit through fields. After every await it checks the battle lifecycle generation,
 * the cancellation token and node validity, so a newer battle or a cancel abandons the remaining
 * steps. Its finally block then finalizes, forces a resync reconnect, or only releases waiters.
 * CompletePostBattleExitWorldResumeAndDrainAsync re-reports map Ready and drains queued teleports;
 * the remaining methods freeze and restore the overworld through _battleFreezeSnapshot, place the
 * spawn point, and refresh party visuals.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 场景管理器 — 负责加载 TMJ 地图、生成 NPC、管理传送门
/// </summary>
public partial class SceneManager : Node
{
    /// <summary>
    /// 战中结束退回大世界（IC-PERF-C）：播放转场遮罩 → 清理战层 → 揭幕 → 续世界并排空待执行传送。
    /// 中途被新的战斗生命周期抢走或取消时放弃后续步骤，并在 finally 中收尾等待者。
    /// </summary>
    public async Task ExitBattleAsync(CancellationToken ct = default)
    {
        // A second call while an exit is in flight, or a call outside battle, returns at once, so
        // the method is idempotent.
        if (_battleLayer == null || _battleTransitioning) return;   // 不在战中 / 正在退出，幂等
        _battleTransitioning = true;
        // The state machine's exit generation in smExitGen is only forwarded to the finalize step,
        // through the field copy in ContinueAfterExitBattleWatermark.
        _battleStateMachine.TryBeginExitBattle(out int smExitGen);
        // This exit takes its own lifecycle generation. Any later increment makes exitGen differ
        // from _battleLifecycleGen, and every check below treats that as this exit being
        // superseded.
        int exitGen = ++_battleLifecycleGen;
        var teardown = new DORSAREN.Client.Battle.BattleTransitionPlayer { Name = "BattleTransitionPlayerExit" };
        // The transition player is attached to the tree root, and the finally block frees it on
        // every path.
        GetTree().Root.AddChild(teardown);
        // PERF-D1 v2：退场只采用与进场同一张图片转场，消除结束时暗幕节点并行闪灭造成的厚度假象。
        var pickedEffect = DORSAREN.Client.Battle.BattleTransitionPlayer.PickRandom();
        GameLog.D($"[SceneManager.ExitBattle·IC-PERF-D1] 随机转场 effect={pickedEffect}");
        // These flags record which steps have run, so the finally block neither repeats cleanup
        // nor completes the exit waiters twice.
        bool exitWaitersCompleted = false;
        bool battleLayerCleaned = false;
        bool exitFinalized = false;
        bool postExitRecoveryScheduled = false;
        // These pre-cleanup captures reach the finalize step only when the finally block does the
        // cleanup itself, for example after the cover animation throws. The normal path
        // re-captures them after cleanup.
        int capturedResumeSceneGen = _sceneTransitionGeneration;
        int capturedResumeSceneId = CurrentSceneId;
        long capturedResumeOwnerId = CurrentInstanceOwnerId;
        int capturedResumeNavLayer = CurrentNavLayer;
        // The cleanup and finalize steps live in SceneManager.HandoffAndExit and read this exit's state from
        // fields; each call hands the locals over and takes the updated flags back.
        bool NetBreakerExitBattle()
        {
            // The local flag is pushed into the field before cleanup and read back after it. The
            // finally block relies on this copy to know whether the battle layer really went away.
            this.battleLayerCleaned = battleLayerCleaned;
            bool cleaned = CleanupBattleLayerAfterExit();
            battleLayerCleaned = this.battleLayerCleaned;
            return cleaned;
        }
        // All captured locals and the token are pushed into fields for FinalizeBattleExit, and
        // only the three flags it may change are pulled back. The main path passes false and
        // awaits the returned task; the finally block passes true and discards it.
        bool ContinueAfterExitBattleWatermark(bool deferPostExitRecovery, out Task postExitTask)
        {
            this.exitGen = exitGen;
            this.smExitGen = smExitGen;
            this.battleLayerCleaned = battleLayerCleaned;
            this.exitFinalized = exitFinalized;
            this.exitWaitersCompleted = exitWaitersCompleted;
            this.postExitRecoveryScheduled = postExitRecoveryScheduled;
            this.capturedResumeSceneGen = capturedResumeSceneGen;
            this.capturedResumeSceneId = capturedResumeSceneId;
            this.capturedResumeOwnerId = capturedResumeOwnerId;
            this.capturedResumeNavLayer = capturedResumeNavLayer;
            // Storing ct lets the finalize step observe this exit's cancellation, not that of some
            // other call.
            this.battleExitCt = ct;
            bool finalized = FinalizeBattleExit(deferPostExitRecovery, out postExitTask);
            exitFinalized = this.exitFinalized;
            exitWaitersCompleted = this.exitWaitersCompleted;
            postExitRecoveryScheduled = this.postExitRecoveryScheduled;
            return finalized;
        }
        try
        {
            // The cover plays first, so removing the battle layer happens behind the mask.
            await teardown.PlayCoverAsync(pickedEffect);
            // After the await, a newer lifecycle, a cancel, or a freed SceneManager all abandon
            // the rest. The finally block then decides how to recover.
            if (exitGen != _battleLifecycleGen || ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this))
                return;
            // If cleanup reports failure, the remaining steps are skipped and the finally block
            // retries the cleanup or falls back to a resync.
            if (!NetBreakerExitBattle())
                return;
            // Scene values are captured again after cleanup, so finalize and the later Ready
            // report compare against the world as it stands without the battle layer.
            capturedResumeSceneGen = _sceneTransitionGeneration;
            capturedResumeSceneId = CurrentSceneId;
            capturedResumeOwnerId = CurrentInstanceOwnerId;
            capturedResumeNavLayer = CurrentNavLayer;
            // The reveal runs only after cleanup succeeded, so the world is uncovered with the
            // battle layer already gone.
            await teardown.PlayRevealAsync(pickedEffect);
            if (exitGen != _battleLifecycleGen || ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this))
                return;
            // Awaiting the returned task makes this method's Task finish only after the post-exit
            // work. A null task means there is nothing further to await.
            if (ContinueAfterExitBattleWatermark(false, out Task postDrain) && postDrain != null)
            {
                await postDrain;
            }
            return;
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, so callers see normal completion; the
            // finally block still runs its recovery.
            GameLog.E($"[SceneManager] ExitBattleAsync 异常 · {e}");
        }
        finally
        {
            // The transition node may already be freed with the tree, which is why its validity is
            // checked before QueueFree.
            if (GodotObject.IsInstanceValid(teardown)) teardown.QueueFree();
            // Recovery runs only if this exit still owns the current lifecycle and the
            // transitioning flag is still set. Otherwise only the waiter release at the end runs.
            if (exitGen == _battleLifecycleGen && _battleTransitioning)
            {
                // Cleanup is retried only when it has not run or the layer still exists, and never
                // after a cancel or when this node is out of the tree.
                if (!battleLayerCleaned || _battleLayer != null)
                {
                    if (!ct.IsCancellationRequested && GodotObject.IsInstanceValid(this) && IsInsideTree())
                        NetBreakerExitBattle();
                }

                // 仅当战层节点真的清理完毕才允许落完成。否则保持战中状态，交重连路径驱动清理。
                if (battleLayerCleaned && _battleLayer == null)
                {
                    // This is the deferred finalize for paths that stopped early but did clean the
                    // layer. Its post-exit task is discarded here.
                    ContinueAfterExitBattleWatermark(true, out _);
                }
                else
                {
                    // The battle layer state is left as it is, but the transition flags are
                    // cleared so the guard at the top no longer blocks a later exit attempt.
                    _battleTransitioning = false;
                    _abortPendingEnterBattle = false;
                    GameLog.W($"[SceneManager] ExitBattleAsync 提前中止且战层尚未完全清理（battleLayerNull={_battleLayer == null}, cleaned={battleLayerCleaned}），拒绝提前调用 CompleteExitBattle，保留真实状态并触发对位恢复");
                    // Waiters are released with false at most once; the flag stops the final
                    // release below from repeating it.
                    if (!exitWaitersCompleted)
                    {
                        exitWaitersCompleted = true;
                        CompleteBattleExitWaiters(false);
                    }

                    if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                    {
                        var net = NetworkAutoload.Instance;
                        // The forced reconnect happens only on an open link that has a positive
                        // connection generation. With no connection there is nothing to resync.
                        if (net != null && net.IsOpen && net.ClientConnectionGen > 0)
                        {
                            // 清掉提交态，强制重连后走完整进图协议重新提交 Ready。
                            _sceneFullyCommitted = false;
                            // Commit state is cleared before the reconnect, so the reconnect path
                            // runs the full enter-map protocol and submits Ready again.
                            _committedSceneConnGen = 0;
                            net.ForceReconnectDesyncedSession(net.ClientConnectionGen, "exit_battle_aborted_resync");
                        }
                    }
                }
            }

            // This last release covers every path where no earlier step completed the waiters,
            // including a superseded exit, which releases with false.
            if (!exitWaitersCompleted)
            {
                exitWaitersCompleted = true;
                CompleteBattleExitWaiters(false);
            }
        }
    }

    /// <summary>队列中是否有同连接代次、未被已应用权威移动取代、且可执行的传送；reload 类传送另行标出。</summary>
    private bool HasPendingSameGenExecutableTeleport(long liveConnGen, out bool hasReloadTeleport)
    {
        // Example with live generation 5: a request with ReloadScene=false for the committed
        // current scene, and another with ReloadScene=null, both of generation 5. The result is
        // true, and hasReloadTeleport is true because of the second request.
        hasReloadTeleport = false;
        // A non-positive generation means there is no live connection, so nothing can match.
        if (liveConnGen <= 0 || _pendingTeleports.Count == 0) return false;
        // The loop does not stop at the first match, because hasReloadTeleport must consider every
        // matching request.
        bool found = false;
        foreach (var req in _pendingTeleports)
        {
            // Null entries and requests from another connection generation are ignored.
            if (req?.Dto == null || req.ConnectionGen != liveConnGen) continue;
            if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(liveConnGen, req.AuthorityOrderSeq)) continue;
            // A missing ReloadScene counts as a reload. A non-reload request counts only when the
            // scene is committed and its scene and instance owner equal the current ones.
            bool reload = req.Dto.ReloadScene ?? true;
            if (reload || (_sceneFullyCommitted &&
                           req.Dto.SceneId == CurrentSceneId &&
                           req.Dto.InstanceOwnerId == CurrentInstanceOwnerId))
            {
                found = true;
                if (reload) hasReloadTeleport = true;
            }
        }
        return found;
    }

    /// <summary>
    /// 退战后续世界：补报进图 Ready（离线直接补报；在线时若已有同代次待执行传送则让位给排空），
    /// 再处理离线切图的补提交，最后在条件满足时排空待执行传送。
    /// </summary>
    private async Task CompletePostBattleExitWorldResumeAndDrainAsync(
        int exitGen,
        bool resumeWorldAfterBattle,
        int resumeSceneGen,
        int resumeSceneId,
        long resumeOwnerId,
        int resumeNavLayer,
        CancellationToken ct)
    {
        // The world resume runs only when it was requested and this exit is still the current
        // lifecycle, not cancelled, and in the tree. The offline-switch and drain steps below run
        // either way.
        if (resumeWorldAfterBattle &&
            exitGen == _battleLifecycleGen &&
            !ct.IsCancellationRequested &&
            GodotObject.IsInstanceValid(this) &&
            IsInsideTree())
        {
            // Offline mode has no session checks. The resume flag is cleared only if no new battle
            // or exit began during the await.
            if (IsOfflineFallbackAllowed())
            {
                // 离线路径：无会话护栏，直接补报 Ready。
                await ReportEnterMapForMingleiAsync(true, ct);
                if (exitGen == _battleLifecycleGen && !IsInBattle && !_battleTransitioning)
                    _resumeWorldAfterBattle = false;
            }
            else
            {
                var net = NetworkAutoload.Instance;
                if (net != null && net.IsOpen)
                {
                    long liveResumeGen = net.ClientConnectionGen;
                    // Stale queued teleports are purged against the live generation before the
                    // check, so only current-connection entries can pre-empt the report.
                    PurgeStalePendingTeleports(liveResumeGen, 0);
                    if (HasPendingSameGenExecutableTeleport(liveResumeGen, out bool hasReloadTeleport))
                    {
                        // 队列里已有同代次的权威传送：不再补报旧位置，优先排空传送。
                        GameLog.I($"[SceneManager] CompletePostBattleExitWorldResumeAndDrainAsync 检测到同代次待执行权威传送（count={_pendingTeleports.Count}, reload={hasReloadTeleport}），跳过旧位置退战补报并优先排空传送 · gen={liveResumeGen} scene={CurrentSceneId}");
                        // Only a reload teleport un-commits the scene. In both cases the switch is
                        // marked unconfirmed so the drain at the end submits Ready.
                        if (hasReloadTeleport)
                            _sceneFullyCommitted = false;
                        _committedSceneConnGen = 0;
                        _pendingUnconfirmedSwitchConnGen = liveResumeGen;
                        _pendingUnconfirmedSwitchSceneId = CurrentSceneId;
                        _resumeWorldAfterBattle = false;
                    }
                    else
                    {
                        // The switch is marked unconfirmed before the report. If the report is
                        // interrupted, the drain condition at the end still sees
                        // _pendingUnconfirmedSwitchConnGen set.
                        _committedSceneConnGen = 0;
                        _pendingUnconfirmedSwitchConnGen = liveResumeGen;
                        _pendingUnconfirmedSwitchSceneId = CurrentSceneId;
                        // The session snapshot and authority-move watermark are taken before the
                        // await. They detect a session change, or a newer authority move, that
                        // happens while the report is pending.
                        var resumeSnap = RuntimeDataStore.CaptureSessionSnapshot();
                        long resumeWm = AuthorityMoveOrder.PeekCurrentSeq();
                        bool resumeSuperseded = false;
                        // The nav layer starts as the captured value and is replaced by whichever
                        // nav layer callback the report invokes.
                        int confirmedResumeNavLayer = resumeNavLayer;
                        // The predicate is handed to the report, and the same conditions are
                        // checked again after the await. A report that returns after the context
                        // changed therefore cannot commit.
                        bool resumeReported = await ReportEnterMapForMingleiAsync(
                            true, ct,
                            () => exitGen == _battleLifecycleGen &&
                                  !ct.IsCancellationRequested &&
                                  GodotObject.IsInstanceValid(this) &&
                                  IsInsideTree() &&
                                  !IsInBattle &&
                                  !_battleTransitioning &&
                                  !_isSwitching &&
                                  net.IsOpen &&
                                  net.ClientConnectionGen == liveResumeGen &&
                                  (!resumeSnap.HasToken ||
                                      RuntimeDataStore.IsCurrentSession(resumeSnap)),
                            authorityOrderWatermark: resumeWm,
                            requireServerConfirm: true,
                            onSupersededResult: sup => resumeSuperseded = sup,
                            onAppliedNavLayer: nl => confirmedResumeNavLayer = nl,
                            onConfirmedNavLayer: nl => confirmedResumeNavLayer = nl);
                        // If a battle, exit or scene switch began during the await, none of the
                        // commit flags are touched.
                        if (exitGen == _battleLifecycleGen &&
                            !ct.IsCancellationRequested &&
                            GodotObject.IsInstanceValid(this) &&
                            IsInsideTree() &&
                            !IsInBattle &&
                            !_battleTransitioning &&
                            !_isSwitching)
                        {
                            // The binding holds only with the same connection generation and
                            // session, the same scene transition (generation, scene, owner and
                            // confirmed nav layer), and no newer authority move at the watermark.
                            bool resumeReportedBindingOk =
                                net.IsOpen &&
                                net.ClientConnectionGen == liveResumeGen &&
                                (!resumeSnap.HasToken ||
                                    RuntimeDataStore.IsCurrentSession(resumeSnap)) &&
                                IsCurrentSceneTransition(
                                    resumeSceneGen,
                                    resumeSceneId,
                                    resumeOwnerId,
                                    confirmedResumeNavLayer) &&
                                !IsAuthorityMoveSupersededAtWatermark(liveResumeGen, resumeWm);

                            // On success the connection generation is committed and the
                            // unconfirmed marks are cleared. The full commit still requires
                            // CanCommitSceneReady.
                            if (resumeReported && resumeReportedBindingOk)
                            {
                                _committedSceneConnGen = liveResumeGen;
                                _pendingUnconfirmedSwitchConnGen = 0;
                                _pendingUnconfirmedSwitchSceneId = 0;
                                if (CanCommitSceneReady()) _sceneFullyCommitted = true;
                                _resumeWorldAfterBattle = false;
                            }
                            else if (resumeReportedBindingOk)
                            {
                                // 绑定仍有效但补报未成功：清掉假就绪态，交由排空/重连重新提交。
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0;
                                _pendingUnconfirmedSwitchConnGen = liveResumeGen;
                                _pendingUnconfirmedSwitchSceneId = CurrentSceneId;
                                _resumeWorldAfterBattle = false;
                                GameLog.W($"[SceneManager] ExitBattleAsync 退战大世界进图确认未通过 · " +
                                    $"scene={CurrentSceneId} gen={liveResumeGen} superseded={resumeSuperseded}，" +
                                    $"清空假就绪态交由排空/重连恢复");
                            }
                            else
                                _resumeWorldAfterBattle = false;
                        }
                    }
                }
                else
                {
                    // 兜底：链路不在线，清掉提交态等待重连后重新提交。
                    _sceneFullyCommitted = false;
                    // With the link down, commit state is dropped so the reconnect path submits
                    // Ready again.
                    _committedSceneConnGen = 0;
                    if (exitGen == _battleLifecycleGen && !IsInBattle && !_battleTransitioning)
                        _resumeWorldAfterBattle = false;
                }
            }
        }

        // P1·离线 rig 切图兜底补提交：换图当时因链路离线未提交 Ready，此处补提交。
        if (!_sceneFullyCommitted && _pendingOfflineSwitchSceneId > 0 &&
            exitGen == _battleLifecycleGen && !IsInBattle && !_battleTransitioning && !_isSwitching &&
            !_drainingReconnectPose && GodotObject.IsInstanceValid(this) && IsInsideTree())
        {
            // 须核对当前场景与实例 owner 仍是离线切图时的那一张。
            bool emitOfflineReady = IsOfflineFallbackAllowed() && CanCommitSceneReady()
                && CurrentSceneId == _pendingOfflineSwitchSceneId
                && CurrentInstanceOwnerId == _pendingOfflineSwitchInstanceOwnerId;
            // The pending offline switch is consumed here whether or not Ready is emitted, so it
            // is handled at most once.
            _pendingOfflineSwitchSceneId = 0;
            _pendingOfflineSwitchInstanceOwnerId = 0;
            if (emitOfflineReady)
            {
                _committedSceneConnGen = 0;
                _sceneFullyCommitted = true;
                // MapReady is emitted only on the transition from not ready to ready.
                if (!IsMapReady)
                {
                    IsMapReady = true;
                    EmitSignal(SignalName.MapReady);
                }
                // The initial-ready flag is cleared before the content player retries its
                // world-scene-ready step.
                _pendingInitialWorldSceneReady = false;
                ContentPlayer.Instance?.RetryWorldSceneReady();
            }
        }

        // 有积压传送或场景尚未确认提交时排空队列，排空内部再走进图协议提交就绪。
        if ((_pendingTeleports.Count > 0 || (!_sceneFullyCommitted &&
                (_pendingUnconfirmedSwitchConnGen > 0 || _initialSceneLoadedAwaitingTeleportConfirm))) &&
            exitGen == _battleLifecycleGen && !IsInBattle && !_battleTransitioning && !_isSwitching &&
            !_drainingReconnectPose)
        {
            // The drain is started and observed but not awaited, so this method can finish before
            // the drain does.
            RunObservedAsync(DrainPendingTeleportsAsync(), "DrainPendingTeleportsAsync");
        }
    }

    /// <summary>环境特效顶层节点：优先取特效管理器的兄弟节点，否则从游戏根节点下查找。</summary>
    private Node2D ResolveMapEnvironmentFxTopLayer()
    {
        // The top layer is looked up by name beside the environment effects manager first, then
        // under the game root. It returns null when neither exists.
        var topLayer = _mapEnvironmentFx?.GetParent()?.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer");
        if (topLayer == null)
        {
            var gameRoot = GetGameRoot();
            if (gameRoot == null) return null;
            topLayer = gameRoot.GetNodeOrNull<Node2D>("MapEnvironmentFxTopLayer");
        }
        return topLayer;
    }

    /// <summary>
    /// 战斗期间冻结世界层：记录原显隐/处理状态，暂停寻路、队长与镜头，清理待处理交互与冒泡，
    /// 隐藏 YSort/阴影层/环境特效顶层并暂停环境音效。
    /// </summary>
    public void FreezeOverworldForBattle()
    {
        var envTop = ResolveMapEnvironmentFxTopLayer();
        // The snapshot is taken only if none is active. A repeated freeze therefore keeps the
        // original states instead of recording the already hidden ones. Missing nodes default to
        // visible, and processing defaults to off.
        if (!_battleFreezeSnapshot.Active)
        {
            _battleFreezeSnapshot = new BattleWorldFreezeSnapshot
            {
                Active = true,
                OrigYSortVisible = _ySort != null && GodotObject.IsInstanceValid(_ySort) ? _ySort.Visible : true,
                OrigShadowVisible = _shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer) ? _shadowLayer.Visible : true,
                OrigMapEnvProcess = _mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx) && _mapEnvironmentFx.IsProcessing(),
                OrigMapEnvTopVisible = envTop != null && GodotObject.IsInstanceValid(envTop) ? envTop.Visible : true,
            };
        }

        // Pathing, the leader and the camera are paused before the interaction, pickup and bubble
        // cleanup.
        NavPlanExecutor.Suspend();
        if (_partyLeader != null && GodotObject.IsInstanceValid(_partyLeader))
            _partyLeader.SetBattleFrozen(true);
        if (_camera != null && GodotObject.IsInstanceValid(_camera))
            _camera.SetBattleFreeze(true);
        NpcInteractionManager.Instance?.ClearPendingInteractions();
        if (EquipPickupController.Instance?.Active ?? false)
            EquipPickupController.Instance.Cancel();
        ClearOverworldBubblesForBattle();

        if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
            _ySort.Visible = false;
        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
            _shadowLayer.Visible = false;
        if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
        {
            _mapEnvironmentFx.PauseAmbientSounds();
            _mapEnvironmentFx.SetProcess(false);
        }
        if (envTop != null && GodotObject.IsInstanceValid(envTop))
            envTop.Visible = false;
    }

    /// <summary>
    /// 战后恢复世界层：按冻结快照还原显隐与环境特效处理状态（无快照时默认可见，
    /// 环境特效按是否有摆放/音效事件决定），恢复环境音效、镜头、队长与寻路。
    /// </summary>
    public void RestoreOverworldAfterBattle()
    {
        // The snapshot is reset before anything is restored, so a second restore without a freeze
        // falls back to the defaults below.
        var snapshot = _battleFreezeSnapshot;
        _battleFreezeSnapshot = default;
        bool ySortVisible = snapshot.Active ? snapshot.OrigYSortVisible : true;
        bool shadowVisible = snapshot.Active ? snapshot.OrigShadowVisible : true;
        bool envTopVisible = snapshot.Active ? snapshot.OrigMapEnvTopVisible : true;
        // Without a snapshot, environment effects process only when the map has placements or
        // sound events.
        bool envProcess = snapshot.Active
            ? snapshot.OrigMapEnvProcess
            : _mapEnvironmentFx != null && (_mapEnvironmentFx.PlacementCount > 0 || _mapEnvironmentFx.SoundEventCount > 0);

        if (_ySort != null && GodotObject.IsInstanceValid(_ySort))
            _ySort.Visible = ySortVisible;
        if (_shadowLayer != null && GodotObject.IsInstanceValid(_shadowLayer))
            _shadowLayer.Visible = shadowVisible;
        var envTop = ResolveMapEnvironmentFxTopLayer();
        if (envTop != null && GodotObject.IsInstanceValid(envTop))
            envTop.Visible = envTopVisible;
        if (_mapEnvironmentFx != null && GodotObject.IsInstanceValid(_mapEnvironmentFx))
        {
            _mapEnvironmentFx.SetProcess(envProcess);
            _mapEnvironmentFx.ResumeAmbientSounds();
        }
        if (_camera != null && GodotObject.IsInstanceValid(_camera))
            _camera.SetBattleFreeze(false);
        if (_partyLeader != null && GodotObject.IsInstanceValid(_partyLeader))
            _partyLeader.SetBattleFrozen(false);
        NavPlanExecutor.Resume();
    }

    /// <summary>进战前清掉队长身上的冒泡以及地图冒泡层里的全部冒泡节点。</summary>
    private void ClearOverworldBubblesForBattle()
    {
        var bubbles = BubbleManager.Instance;
        if (bubbles != null && GodotObject.IsInstanceValid(bubbles))
        {
            if (_partyLeader != null && GodotObject.IsInstanceValid(_partyLeader))
                bubbles.ClearForTarget(_partyLeader);
            var leaderEntity = PartyManager.Instance?.Leader;
            if (leaderEntity != null && GodotObject.IsInstanceValid(leaderEntity))
                bubbles.ClearForTarget(leaderEntity);
        }

        // Every child of the root's MapBubbleLayer is queued for freeing, not only the leader's
        // bubbles.
        var bubbleLayer = GetTree()?.Root?.GetNodeOrNull<CanvasLayer>("MapBubbleLayer");
        if (bubbleLayer != null && GodotObject.IsInstanceValid(bubbleLayer))
        {
            foreach (var child in bubbleLayer.GetChildren())
            {
                if (child != null && GodotObject.IsInstanceValid(child))
                    child.QueueFree();
            }
        }
    }

    /// <summary>
    /// Spawn resolution has three tiers: an authorized placement that matches scene, owner and nav
    /// layer exactly; then the leader's stored tile on the base overworld layer; then the map's
    /// first entry point or a default tile.
    /// </summary>
    private void ResolveDeterministicSpawnTarget(
        int sceneId,
        long instanceOwnerId,
        int navLayer,
        out int tileX,
        out int tileY,
        out Vector2? exactPixelPos)
    {
        if (ContentPlayer.AuthorizedPlacement is { } authorized &&
            authorized.SceneId == sceneId &&
            authorized.InstanceOwnerId == instanceOwnerId &&
            authorized.NavLayer == navLayer)
        {
            exactPixelPos = new Vector2((float)authorized.X, (float)authorized.Y);
            // Pixel coordinates become tile coordinates by dividing by OCC_TRACE_CELL. The int
            // cast truncates toward zero.
            tileX = (int)(authorized.X / OCC_TRACE_CELL);
            tileY = (int)(authorized.Y / OCC_TRACE_CELL);
            return;
        }

        exactPixelPos = null;
        var leader = GetLeaderCharacter();
        // 仅主世界底层（无实例、navLayer=0）且队长所在地图即目标图时，沿用队长记录的格坐标。
        if (instanceOwnerId == 0 && navLayer == 0 && leader != null && leader.MapId == sceneId)
        {
            tileX = leader.PosX;
            tileY = leader.PosY;
            return;
        }

        // 否则取该图配置的第一个入场点，再没有则用默认格。
        var mapPoints = GameData.Instance?.MapPoints;
        if (mapPoints != null && mapPoints.TryGetValue(sceneId, out var route) && route.Count > 0)
        {
            // An entry point needs at least two values, x then y; a shorter first entry falls
            // through to the default tile.
            var first = route[0];
            if (first != null && first.Length >= 2)
            {
                tileX = route[0][0];
                tileY = route[0][1];
                return;
            }
        }

        tileX = 275;
        tileY = 140;
    }

    private void SetSpawnPosition(int sceneId)
    {
        if (_partyLeader == null)
            return;

        ResolveDeterministicSpawnTarget(
            sceneId, CurrentInstanceOwnerId, CurrentNavLayer,
            out var tileX, out var tileY, out var exactPixelPos);

        // An exact authorized pixel position skips the grid clamping and the walkable search
        // below. The placement epoch still increments.
        if (exactPixelPos is { } authorityPos)
        {
            _partyLeader.TeleportTo(authorityPos);
            _isSpawnPositionApplied = true;
            _authoritativePlacementEpoch++;
            return;
        }

        var spawn = new Vector2I(tileX, tileY);

        if (_mapParser?.AstarGrid != null)
        {
            var grid = _mapParser.AstarGrid;
            var gridRegion = _mapParser.GridRegion;
            // Example: a region at (0,0) of size (100,60) with spawn (120,10) and no first entry
            // point inside it gives the center (50,30).
            if (!gridRegion.HasPoint(spawn))
            {
                // 出生点越出图区：优先用图区内的第一个入场点，否则取图区中心。
                Vector2I orig = spawn;
                var mapPoints = GameData.Instance?.MapPoints;
                if (mapPoints != null && mapPoints.TryGetValue(sceneId, out var mpRoute) && mpRoute.Count > 0
                    && mpRoute[0] != null && mpRoute[0].Length >= 2
                    && gridRegion.HasPoint(new Vector2I(mpRoute[0][0], mpRoute[0][1])))
                {
                    spawn = new Vector2I(mpRoute[0][0], mpRoute[0][1]);
                }
                else
                {
                    spawn = gridRegion.Position + gridRegion.Size / 2;
                }
                GameLog.D($"[SceneManager] 出生点 {orig} 越界地图 {gridRegion} → 兜底 {spawn}");
            }
            // A solid spawn moves to the nearest walkable cell. If none is found, the solid cell
            // is kept.
            if (_mapParser.AstarGrid.IsPointSolid(spawn))
            {
                var walkable = FindNearestWalkable(grid, gridRegion, spawn);
                if (walkable.HasValue) spawn = walkable.Value;
            }
        }

        // This is the inverse of the division in ResolveDeterministicSpawnTarget, so the leader
        // lands on the cell origin.
        _partyLeader.GlobalPosition = new Vector2(spawn.X * OCC_TRACE_CELL, spawn.Y * OCC_TRACE_CELL);
        _isSpawnPositionApplied = true;
        _authoritativePlacementEpoch++;
    }

    /// <summary>参战队伍快照签名：id+model 按位置拼接。</summary>
    private static string ComputePartySig()
    {
        // No characters gives an empty signature. Example: members with ids 7 and 9 and models A
        // and B give "7:A|9:B|".
        var chars = GetSessionCharacters();
        if (chars == null) return "";
        int active = ClientStore.Instance.ActivePartyCount;
        var sb = new StringBuilder();
        for (int i = 0; i < active; i++)
            sb.Append(chars[i].Id).Append(':').Append(chars[i].Model).Append('|');
        return sb.ToString();
    }

    private void OnActiveTitleChanged(long characterId, string titleId, string titleName, bool isHidden)
    {
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        // The refresh is deferred to idle time; the event arguments are not used.
        Callable.From(RefreshPartyMemberNames).CallDeferred();
    }

    private void RefreshPartyMemberNames()
    {
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        var chars = GetSessionCharacters();
        var pm = PartyManager.Instance;
        if (chars == null || pm == null) return;
        // Taking the smaller of the active party count and the entity count keeps both indexes in
        // range.
        int count = Math.Min(ClientStore.Instance.ActivePartyCount, pm.EntityCount);
        for (int i = 0; i < count; i++)
        {
            var ce = pm.GetEntity(i);
            if (ce == null) continue;
            ce.SetCharacterInfo(chars[i].Name ?? "", TitleNetClient.ResolveDisplayTitle(chars[i]));
            ce.SetOfficialWardrobe(chars[i].Model, chars[i].OfficialWardrobeJson);
        }
    }

    public void RefreshPartyMemberWardrobes()
    {
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        var chars = GetSessionCharacters();
        var pm = PartyManager.Instance;
        if (chars == null || pm == null) return;
        int count = Math.Min(ClientStore.Instance.ActivePartyCount, pm.EntityCount);
        for (int i = 0; i < count; i++)
        {
            var ce = pm.GetEntity(i);
            if (ce == null) continue;
            ce.RefreshOfficialWardrobe(chars[i].Model, chars[i].OfficialWardrobeJson);
        }
    }

    public void RefreshPartyMemberWeapons()
    {
        // This refresh runs without the validity and tree checks used by the two refreshes above.
        var chars = GetSessionCharacters();
        var pm = PartyManager.Instance;
        if (chars == null || pm == null) return;
        int count = Math.Min(ClientStore.Instance.ActivePartyCount, pm.EntityCount);
        for (int i = 0; i < count; i++)
        {
            var ce = pm.GetEntity(i);
            if (ce == null) continue;
            ce.SetWeaponFromEquip(chars[i].EquipmentSlots, chars[i].Model);
            ce.SetOfficialWardrobe(chars[i].Model, chars[i].OfficialWardrobeJson);
        }
    }

    private void OnPartyMaybeChanged()
    {
        // Names are refreshed on every call, because titles and names are not part of the
        // signature.
        RefreshPartyMemberNames();
        var currentSig = ComputePartySig();
        // An unchanged id and model signature means no model work is needed.
        if (currentSig == _lastPartySig) return;
        _lastPartySig = currentSig;

        // 参战人数不变时原地换模型，人数变化才整队重建。
        var chars = GetSessionCharacters();
        // Missing session characters count as an empty party, which forces a rebuild if entities
        // exist.
        int active = chars == null ? 0 : ClientStore.Instance.ActivePartyCount;
        var pm = PartyManager.Instance;
        
        // A missing party manager or a changed member count rebuilds the whole party. An equal
        // count swaps models in place and keeps position and shadow.
        if (pm == null || pm.EntityCount != active)
        {
            GameLog.D($"[SceneManager] 参战数变({pm?.EntityCount} → {active}) → 全重建大地图");
            SpawnPartyMembers();
            return;
        }
        int reloaded = 0;
        long reloadMs = 0, swapMs = 0;
        var sw = new Stopwatch();
        for (int i = 0; i < active; i++)
        {
            var ce = pm.GetEntity(i);
            if (ce == null) continue;
            ce.CharacterId = (int)chars[i].Id;
            // The model key is the character's model plus a fixed suffix.
            ce.ModelKey = chars[i].Model + "_普通";
            // The stopwatch splits the time into model reloads and weapon/wardrobe swaps for the
            // performance log.
            sw.Restart();
            ce.ReloadModel();
            reloadMs += sw.ElapsedMilliseconds;
            reloaded++;
            ce.SetCharacterInfo(chars[i].Name ?? "", TitleNetClient.ResolveDisplayTitle(chars[i])); // 称谓+姓名重设(仅标签刷新)
            sw.Restart();
            ce.SetWeaponFromEquip(chars[i].EquipmentSlots, chars[i].Model); // 原地武器层换(保阴影/踩点)
            ce.SetOfficialWardrobe(chars[i].Model, chars[i].OfficialWardrobeJson);
            swapMs += sw.ElapsedMilliseconds;
        }
        GameLog.D($"[SceneManager] 参战集变 · 原地换 {active} 模型(保位置/阴影 · 不重建)· sig={currentSig}");
        GameLog.D($"[Perf·切队长] 大地图 ReloadModel×{reloaded} · 模型重载累计={reloadMs}ms · 武器层加载累计={swapMs}ms");
    }
}
