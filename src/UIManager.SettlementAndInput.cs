/*
 * Shows battle settlement results and handles the Esc, Tab, F9 and Alt hotkey input for this
 * partial UIManager, and also forwards forge operations to the character service after checking
 * their bag slots. Settlement summaries arrive in three ways: pushes from the battle service's
 * OnSettlementUpdated event, which are run later through CallDeferred; a check after the battle
 * exit reveal; and a check on session start or reconnect. All of them are filtered by
 * IsSettlementAlreadyActiveOrAcked and end in PresentBattleSettlement, which either opens the
 * settlement panel directly or shows a notice banner that acks silently when clicked or when it
 * times out. The async flows share _settlementFlowSeq, so only the flow started last may present
 * after its awaits. _lastAutoPresentedSettlement and _inFlightSilentAckBattleIds hold the
 * session's dedup state. Forge requests check each slot's page, slot, uid and item id against the
 * live bag before anything is sent.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// UIManager - UI管理器
/// 参照 Pal3 UiManager.cs 实现
/// 处理对话和菜单的消息广播
/// </summary>
public partial class UIManager : Node
{
    /// <summary>
    /// 结算状态已存在或已消费 fingerprint。用于拦截任务完成推送、事件链与查询链
    /// 重复入队，避免 Banner 在查看窗口打开时被兜底入口替换。
    ///
    /// 旧实现把"历史面板 CurrentSummary visible"算作 already-active，
    /// 导致查看结算历史页时新战自动弹窗被永久屏蔽（A3 根因）。
    /// </summary>
    private bool IsSettlementAlreadyActiveOrAcked(BattleSettlementSummaryDto summary)
    {
        // A null summary or a blank battle id can never match the dedup state, so it is reported
        // as not active and the caller decides on its own.
        if (summary == null || string.IsNullOrWhiteSpace(summary.BattleId)) return false;
        if (summary.SettlementStatus == 3) return true; // 真实 3 ACK 锁
        // Status 1 or 2 ignores the Acked flag, so an earlier ack alone never suppresses such a
        // summary. For other statuses, an ack suppresses only when no revive prompt is left
        // unconfirmed. Example: status 0 with Acked true, NeedsRevivePrompt true and
        // ReviveConfirmed false falls through to the checks below.
        bool isPendingStatus = summary.SettlementStatus == 1 || summary.SettlementStatus == 2;
        if (!isPendingStatus && summary.Acked &&
            !(summary.NeedsRevivePrompt && !summary.ReviveConfirmed)) return true; // 已成功发放且无待确认复活提示
        // 本会话已为同 battleId+status 自动展示过（命中确认按钮/关闭提示按钮）
        if (_lastAutoPresentedSettlement is var (lastBid, lastStatus) &&
            string.Equals(lastBid, summary.BattleId, StringComparison.Ordinal) &&
            lastStatus == summary.SettlementStatus) return true;
        // 非阻断提示已展示
        if (settlementNoticeBanner != null && GodotObject.IsInstanceValid(settlementNoticeBanner) &&
            settlementNoticeBanner.IsHandlingBattle(summary.BattleId)) return true;
        // 兜底 ACK 在飞
        if (_inFlightSilentAckBattleIds.Contains(summary.BattleId)) return true;
        return false;
    }

    /// <summary>
    /// Subscribes OnBattleSettlementUpdated to the current IBattleService. If the locator now
    /// returns a different instance, the handler is moved from the old instance to the new one, so
    /// repeated calls never stack handlers. Any exception leaves the subscription as it was.
    /// </summary>
    private void EnsureBattleSettlementServiceSubscribed()
    {
        try
        {
            var svc = ServiceLocator.Get<IBattleService>();
            // The reference check makes repeated calls with the same service instance do nothing.
            if (svc == null || ReferenceEquals(_settlementServiceSubscribed, svc)) return;

            if (_settlementServiceSubscribed != null)
                _settlementServiceSubscribed.OnSettlementUpdated -= OnBattleSettlementUpdated;

            _settlementServiceSubscribed = svc;
            _settlementServiceSubscribed.OnSettlementUpdated += OnBattleSettlementUpdated;
        }
        catch
        {
            // 测试/降级环境可能尚未注册 IBattleService。
        }
    }

    /// <summary>
    /// The presentation is queued with CallDeferred, so the node and window work runs later during
    /// the scene tree's idle processing instead of inside the service callback.
    /// </summary>
    private void OnBattleSettlementUpdated(BattleSettlementSummaryDto? summary)
    {
        if (summary == null) return;
        Callable.From(() => TryPresentLateSettlement(summary)).CallDeferred();
    }

    /// <summary>
    /// Presents a pushed summary only when the node and HUD are live, the network is open, no
    /// battle or scene switch is in progress, and the summary is still the service's
    /// PendingSettlement by battle id. Every failed check returns silently, so a push that arrives
    /// during battle is dropped here and left to the after-exit flow.
    /// </summary>
    private void TryPresentLateSettlement(BattleSettlementSummaryDto? summary)
    {
        // Checked again because the deferred call can run after the node has been freed or has
        // left the tree.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        if (!_hudInitialized || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer)) return;
        if (System.Environment.GetEnvironmentVariable("CLASSIC_DRYRUN") == "1") return;
        if (NetworkAutoload.Instance?.IsOpen != true) return;
        if (summary == null || string.IsNullOrWhiteSpace(summary.BattleId)) return;
        // These lines repeat the status rules of IsSettlementAlreadyActiveOrAcked, so a finished
        // summary leaves before the service lookup.
        if (summary.SettlementStatus == 3) return;
        bool isPendingStatus = summary.SettlementStatus == 1 || summary.SettlementStatus == 2;
        if (!isPendingStatus && summary.Acked &&
            !(summary.NeedsRevivePrompt && !summary.ReviveConfirmed))
            return;
        if (SceneManager.Instance != null &&
            (SceneManager.Instance.IsInBattle ||
             SceneManager.Instance.IsBattleTransitioning ||
             SceneManager.Instance.IsSwitching)) return;
        // Any exception from the lookup or from reading the service's properties cancels
        // presentation instead of escaping from the deferred call.
        try
        {
            var battleSvc = ServiceLocator.Get<IBattleService>();
            if (battleSvc.IsInBattle) return;
            // A push whose battle id no longer matches PendingSettlement is ignored, so a stale
            // push cannot replace the current settlement.
            if (battleSvc.PendingSettlement == null ||
                !string.Equals(battleSvc.PendingSettlement.BattleId, summary.BattleId, StringComparison.Ordinal))
                return;
        }
        catch { return; }
        if (IsSettlementAlreadyActiveOrAcked(summary)) return;
        PresentBattleSettlement(summary);
    }

    /// <summary>
    /// Runs the check only when the reveal asks for one. The pre-increment gives this flow a new
    /// sequence number, which makes any flow still awaiting give up at its next seq check.
    /// </summary>
    private void OnBattleExitRevealCompleted(bool shouldCheckSettlement)
    {
        if (!shouldCheckSettlement) return;
        // The task is discarded; its exceptions are caught and logged inside the async method.
        _ = PresentPendingSettlementAfterBattleExitAsync(++_settlementFlowSeq);
    }

    private void OnGameSessionStartedPendingSettlement()
    {
        _ = CheckPendingSettlementOnSessionReadyAsync(++_settlementFlowSeq);
    }

    /// <summary>
    /// A reconnect starts a refresh of the active pet and then runs the same session-ready check as
    /// a fresh session, with a new sequence number.
    /// </summary>
    private void OnNetworkReconnectedPendingSettlement()
    {
        RefreshActivePetAsync();
        _ = CheckPendingSettlementOnSessionReadyAsync(++_settlementFlowSeq);
    }

    /// <summary>
    /// Waits on WaitForPendingBattleEndSyncAsync with a bound of 5500, then takes the service's
    /// PendingSettlement. If none is cached and the network is open, it falls back to a server
    /// query. After each await it checks again that the node is valid and that seq still equals
    /// _settlementFlowSeq. Example: if a reconnect starts flow 8 while this flow 7 is waiting, flow
    /// 7 returns without presenting.
    /// </summary>
    private async Task PresentPendingSettlementAfterBattleExitAsync(int seq)
    {
        if (!_hudInitialized || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
            return;
        if (System.Environment.GetEnvironmentVariable("CLASSIC_DRYRUN") == "1")
            return;

        try
        {
            // Subscribing here lets later pushes reach TryPresentLateSettlement even when the
            // service was registered after this node started.
            EnsureBattleSettlementServiceSubscribed();
            var svc = ServiceLocator.Get<IBattleService>();
            await svc.WaitForPendingBattleEndSyncAsync(5500);

            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || seq != _settlementFlowSeq)
                return;

            var summary = svc.PendingSettlement;
            if (summary == null && NetworkAutoload.Instance?.IsOpen == true)
            {
                var latest = await svc.QueryLatestPendingSettlementAsync();
                // PendingSettlement is read again after the query because the query may have set
                // it; the response's own Settlement is only the fallback.
                summary = svc.PendingSettlement ?? latest?.Settlement;
            }

            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || seq != _settlementFlowSeq)
                return;
            // A battle entered, or a transition started, during the awaits cancels presentation.
            if (SceneManager.Instance != null &&
                (SceneManager.Instance.IsInBattle ||
                 SceneManager.Instance.IsBattleTransitioning))
                return;

            // PresentBattleSettlement applies the dedup rules, so a summary that was already shown
            // or acked is not shown twice.
            if (summary != null)
                PresentBattleSettlement(summary);
        }
        catch (Exception ex)
        {
            GameLog.W($"[UIManager] PresentPendingSettlementAfterBattleExitAsync 异常 · {ex.Message}");
        }
    }

    /// <summary>
    /// Session-ready variant. It requires an open network up front, yields one frame, then keeps
    /// yielding frames while SceneManager reports a scene switch, and only then queries the server.
    /// The seq and battle checks guard it after each await, as in the after-exit flow.
    /// </summary>
    private async Task CheckPendingSettlementOnSessionReadyAsync(int seq)
    {
        if (!_hudInitialized || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
            return;

        if (System.Environment.GetEnvironmentVariable("CLASSIC_DRYRUN") == "1")
            return;

        if (NetworkAutoload.Instance?.IsOpen != true)
            return;

        try
        {
            EnsureBattleSettlementServiceSubscribed();
            // At least one frame always passes before the check, even when no scene switch is in
            // progress.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The loop also ends when the node is freed or leaves the tree, so it does not keep
            // waiting on a dead node; the check below then returns.
            while (GodotObject.IsInstanceValid(this) && IsInsideTree() && SceneManager.Instance?.IsSwitching == true)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || seq != _settlementFlowSeq)
                return;
            if (SceneManager.Instance != null &&
                (SceneManager.Instance.IsInBattle || SceneManager.Instance.IsBattleTransitioning))
                return;

            var svc = ServiceLocator.Get<IBattleService>();
            if (svc.IsInBattle)
                return;

            // This flow always queries the server, but a cached PendingSettlement still takes
            // priority over the query result.
            var latest = await svc.QueryLatestPendingSettlementAsync();
            var summary = svc.PendingSettlement ?? latest?.Settlement;

            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || seq != _settlementFlowSeq)
                return;
            if (SceneManager.Instance != null &&
                (SceneManager.Instance.IsInBattle || SceneManager.Instance.IsBattleTransitioning))
                return;

            if (summary != null)
                PresentBattleSettlement(summary);
        }
        catch (Exception ex)
        {
            GameLog.W($"[UIManager] CheckPendingSettlementOnSessionReadyAsync 异常 · {ex.Message}");
        }
    }

    /// <summary>
    /// 展示战斗结算：
    /// 没有奖励的战斗直接打开详情页，避免无意义的确认弹窗。
    /// </summary>
    public void PresentBattleSettlement(BattleSettlementSummaryDto summary)
    {
        if (summary == null || windowManager == null || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
            return;

        // 重复推送不再重复展示 Banner 或打开详情页：用户已经点开结算后，
        // 再收到同一 authoritative ack/fact 时不能把详情页重置回 Step2。
        if (IsSettlementAlreadyActiveOrAcked(summary)) return;

        // The panel is opened directly when the banner says this summary should skip the notice,
        // or when no live banner node exists, so a settlement is not lost for lack of a banner.
        if (OfficialSettlementNoticeBanner.ShouldDirectOpenPanel(summary) ||
            settlementNoticeBanner == null ||
            !GodotObject.IsInstanceValid(settlementNoticeBanner))
        {
            ShowBattleSettlementPanel(summary);
            return;
        }

        // Banner path: a click opens the panel and acks, and a timeout only acks. Both acks go
        // through AckSettlementSilentlyAsync, which removes duplicates by battle id.
        settlementNoticeBanner.ShowSettlementNotice(
            summary,
            onClicked: clickedSummary =>
            {
                ShowBattleSettlementPanel(clickedSummary);
                _ = AckSettlementSilentlyAsync(clickedSummary);
            },
            onTimeout: expiredSummary => _ = AckSettlementSilentlyAsync(expiredSummary));
    }

    /// <summary>
    /// 通知横幅消失但玩家未点开详情（6 秒自动消失 / 用户导航进下一场战斗 / 场景切换）
    /// 时静默发一次 Ack（已领取）让 banner 进 Terminal 窗口并消失。
    /// 不暴露给玩家——玩家已不关心这场 battle；ack 是数据账目闭环，使 Terminal 条目进 30 天暂存窗。
    /// 跨场景切换时 UIManager 节点重建，本会话聚合推送 _pendingSettlement 丢失，靠 Banner
    /// 的 Locked + 二次 ACK 兜底。
    /// </summary>
    private async Task AckSettlementSilentlyAsync(BattleSettlementSummaryDto? summary)
    {
        // Summaries that are already acked, or that have a blank id, need no ack. HashSet.Add
        // returns false when an ack for this battle id is still awaiting, so a second caller
        // returns without touching the set or the finally block.
        if (summary == null || summary.Acked || string.IsNullOrWhiteSpace(summary.BattleId)) return;
        var battleId = summary.BattleId;
        if (!_inFlightSilentAckBattleIds.Add(battleId)) return; // 已有同 battleId 在飞，去重
        bool ackSucceeded = false;
        try
        {
            var battleService = ServiceLocator.Get<IBattleService>();
            if (battleService == null) return;
            var ackResp = await battleService.AckSettlementAsync(battleId);
            if (ackResp != null && ackResp.Success)
            {
                // Setting Acked on this same summary object makes later dedup checks treat it as
                // done, for statuses other than 1 and 2.
                summary.Acked = true;
                ackSucceeded = true;
                // 兜底 ACK 成功后写入自动展示事实（best-effort：若实例已被 Dispose 也无妨）
                _lastAutoPresentedSettlement = (battleId, summary.SettlementStatus);
            }
            else
            {
                // 静默 ack 未成功：不写 _lastAutoPresentedSettlement → 下次重连可重试
                GameLog.W($"[UIManager] AckSettlementSilentlyAsync 未确认成功 · battleId={battleId} reason={ackResp?.Reason ?? "null"}，释放重连重试资格");
            }
        }
        catch (Exception ex)
        {
            // 兜底 ack 内部异常：不写 _lastAutoPresentedSettlement → 下次重连可重试
            GameLog.W($"[UIManager] AckSettlementSilentlyAsync 异常 · battleId={battleId} err={ex.Message}，释放重连重试资格");
        }
        finally
        {
            // The id is removed in finally, so a failed or throwing ack frees the battle for a
            // later retry.
            _inFlightSilentAckBattleIds.Remove(battleId);
            // ack 未成功且面板不再持有该 battle → 清除会话级自动展示事实，使下次重连可重试。
            if (!ackSucceeded &&
                _lastAutoPresentedSettlement is var (lastBidInFinally, _) &&
                string.Equals(lastBidInFinally, battleId, StringComparison.Ordinal))
            {
                // After a failure, the session mark for this battle is cleared only when the
                // settlement panel no longer shows it. While the panel is still open on that
                // battle, the mark stays and the banner path does not present it again.
                var panelInner = windowManager?.GetPanel<BattleSettlementPanel>(BattleSettlementPanel.WINDOW_ID);
                bool panelStillOpen = panelInner != null && panelInner.Visible &&
                                      panelInner.CurrentSummary != null &&
                                      string.Equals(panelInner.CurrentSummary.BattleId, battleId, StringComparison.Ordinal);
                if (!panelStillOpen)
                    _lastAutoPresentedSettlement = null;
            }
        }
    }

    /// <summary>
    /// 打开战斗结算面板。
    /// 历史面板入口传入 previewMode=true 时，确认后只关闭面板，不发送 ACK。
    /// </summary>
    public void ShowBattleSettlementPanel(BattleSettlementSummaryDto summary, bool previewMode = false)
    {
        if (summary == null || windowManager == null || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
            return;

        // If the visible panel already shows the same battle id and status, reopening is skipped
        // so the panel is not reset to its start. The session mark is still written for
        // non-preview calls.
        var existingPanel = windowManager.GetPanel<BattleSettlementPanel>(BattleSettlementPanel.WINDOW_ID);
        if (existingPanel != null &&
            existingPanel.Visible &&
            existingPanel.CurrentSummary != null &&
            string.Equals(existingPanel.CurrentSummary.BattleId, summary.BattleId, StringComparison.Ordinal) &&
            existingPanel.CurrentSummary.SettlementStatus == summary.SettlementStatus)
        {
            // 标记会话级自动展示（即使 ShowWindow 跳过也要记录，防止 Banner 路径后续重复展示）
            if (!previewMode && !string.IsNullOrWhiteSpace(summary.BattleId))
                _lastAutoPresentedSettlement = (summary.BattleId, summary.SettlementStatus);
            return;
        }

        // GetOrCreatePanel can create the panel on first use. A null result returns without
        // writing the session mark.
        var panel = windowManager.GetOrCreatePanel<BattleSettlementPanel>(BattleSettlementPanel.WINDOW_ID);
        if (panel == null)
            return;

        panel.OpenWithSummary(summary, previewMode);
        // 新结算展示时写入会话级自动展示事实；历史页查看不调用本入口，故不影响判据
        if (!previewMode && !string.IsNullOrWhiteSpace(summary.BattleId))
            _lastAutoPresentedSettlement = (summary.BattleId, summary.SettlementStatus);
        // ShowWindow runs after OpenWithSummary, so the panel already holds the summary when it
        // becomes visible.
        windowManager.ShowWindow(76);
    }

    /// <summary>
    /// First asks windowManager.HasVisibleBusinessWindow(3), then scans the HUD layer's direct
    /// children for a visible BasePanel whose WindowId is non-negative and not 3. Both Esc handlers
    /// use this to leave Esc to an open window.
    /// </summary>
    private bool HasAnyVisibleBusinessWindow()
    {
        if (windowManager != null && windowManager.HasVisibleBusinessWindow(3))
            return true;
        if (hudLayer != null && GodotObject.IsInstanceValid(hudLayer))
        {
            foreach (var child in hudLayer.GetChildren(false))
            {
                // Panels with a negative WindowId are never counted.
                if (child is BasePanel panel && panel.Visible && panel.WindowId >= 0 && panel.WindowId != 3)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only a RemoteBattleService can supply an id: first its CurrentBattleSessionId, otherwise the
    /// BattleId of its visual snapshot. Any other service type, or both values empty, gives null.
    /// </summary>
    private string? ResolveCurrentBattleSessionId()
    {
        var remote = ServiceLocator.Get<IBattleService>() as DORSAREN.Client.Services.Remote.RemoteBattleService;
        if (remote != null)
        {
            if (!string.IsNullOrEmpty(remote.CurrentBattleSessionId))
                return remote.CurrentBattleSessionId;

            var snapshotBattleId = remote.GetVisualSnapshot()?.BattleId;
            if (!string.IsNullOrEmpty(snapshotBattleId))
                return snapshotBattleId;
        }

        return null;
    }

    /// <summary>
    /// Closes and frees the tracked exit modal when it is still a live object, then clears all
    /// three tracking fields in every case, so no stale reference carries over to a later battle.
    /// </summary>
    private void CloseBattleExitConfirmModal()
    {
        if (_battleExitConfirmModal != null && GodotObject.IsInstanceValid(_battleExitConfirmModal))
        {
            _battleExitConfirmModal.CloseModal(false);
            _battleExitConfirmModal.QueueFree();
        }

        _battleExitConfirmModal = null;
        _battleExitConfirmSessionId = null;
        _battleExitConfirmBattleNode = null;
    }

    /// <summary>战斗中 Esc（SCENE 域）：未被弹窗/技能栏消费时弹出退出确认，由战斗层响应「退出战斗」。</summary>
    public OfficialConfirmModal? TryHandleBattleEscape()
    {
        // Returns null whenever Esc belongs elsewhere: outside battle, when Esc already closed a
        // panel in this process frame, when any modal or select overlay is active, when a skill,
        // item or summon bar is visible, or when a business window is open.
        if (!IsInBattle() && !IsInBattleForUi())
            return null;
        // Comparing against the current process frame stops the Esc that just closed a panel from
        // also opening this confirmation.
        if (BasePanel.LastEscClosedFrame == Engine.GetProcessFrames())
            return null;
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal || OfficialModalHelper.HasActiveSelectOverlay)
            return null;
        if ((BattleSkillBar.Instance != null && BattleSkillBar.Instance.Visible) ||
            (BattleItemBar.Instance != null && BattleItemBar.Instance.Visible) ||
            (BattleSummonBar.Instance != null && BattleSummonBar.Instance.Visible))
            return null;
        if (HasAnyVisibleBusinessWindow())
            return null;

        // 只允许一个退出确认，并绑定当前战斗 session/node，避免旧弹窗跨战斗误退。
        CloseBattleExitConfirmModal();
        // The session id and the BattleContent node are captured now and compared again when the
        // player confirms.
        var battleSessionId = ResolveCurrentBattleSessionId();
        var battleNode = GetTree()?.Root.FindChild("BattleContent", true, false);

        // The modal is attached to the HUD layer only when that layer is live and visible;
        // otherwise it is attached to this node.
        Node? battleHost = hudLayer is { } h && GodotObject.IsInstanceValid(h) && h.Visible
            ? hudLayer
            : (Node?)this;
        var modal = OfficialModalHelper.ShowConfirm(
            "退出战斗",
            "退出战斗将直接判负，是否确认退出？",
            () =>
            {
                // The fields are copied to locals and cleared first, so the tracking state is
                // released even when a check below returns early.
                var pendingBattleSessionId = _battleExitConfirmSessionId;
                var pendingBattleNode = _battleExitConfirmBattleNode;
                _battleExitConfirmModal = null;
                _battleExitConfirmSessionId = null;
                _battleExitConfirmBattleNode = null;

                // The exit goes ahead only while a BattleContent node exists or _inBattleUiMode is
                // set.
                if (!IsInBattle() && !_inBattleUiMode)
                    return;

                // A null captured node skips this check; otherwise the current BattleContent must
                // be the same live node. Example: a modal from battle A left open into battle B
                // finds a different node and does nothing.
                if (pendingBattleNode != null)
                {
                    var currentBattleNode = GetTree()?.Root.FindChild("BattleContent", true, false);
                    if (!GodotObject.IsInstanceValid(pendingBattleNode) || currentBattleNode != pendingBattleNode)
                        return;
                }

                // The same rule applies to the session id: a null or empty captured id skips the
                // comparison, and any mismatch cancels the exit.
                if (!string.IsNullOrEmpty(pendingBattleSessionId))
                {
                    var currentBattleSessionId = ResolveCurrentBattleSessionId();
                    if (!string.Equals(currentBattleSessionId, pendingBattleSessionId, StringComparison.Ordinal))
                        return;
                }

                SceneManager.Instance?.ExitBattle();
            },
            () =>
            {
                _battleExitConfirmModal = null;
                _battleExitConfirmSessionId = null;
                _battleExitConfirmBattleNode = null;
            },
            "退出战斗",
            "继续战斗",
            0,
            battleHost);

        // Tracking is set only when ShowConfirm returns a modal. A null result leaves the fields
        // as CloseBattleExitConfirmModal cleared them.
        if (modal != null)
        {
            _battleExitConfirmModal = modal;
            _battleExitConfirmSessionId = battleSessionId;
            _battleExitConfirmBattleNode = battleNode;
        }

        return modal;
    }

    /// <summary>
    /// 大地图 Esc（SCENE 域）：切换 EscSystemMenuPanel。
    /// 单一入口复用 ToggleWindow(74)，避免重开实例丢表单状态。
    /// 仅在大地图（无 BattleContent）下响应。
    /// </summary>
    public bool TryHandleOverworldEscape()
    {
        // Overworld counterpart of the battle Esc gate. It also requires an initialized HUD and no
        // playing narrative. Returning true reports that this Esc was used.
        if (!_hudInitialized || IsInBattle() || IsInBattleForUi())
            return false;
        if (BasePanel.LastEscClosedFrame == Engine.GetProcessFrames())
            return false;
        if (OfficialConfirmModal.AnyActiveModal || OfficialBuyingConfirmModal.AnyActiveModal || OfficialModalHelper.HasActiveSelectOverlay)
            return false;
        // 剧情播放中 Esc 由 ContentPlayPanel 自身处理，UIManager 不抢这一帧以免冲突。
        if (ContentPlayer.Instance?.IsNarrativePlaying == true)
            return false;
        // 已有业务窗口可见时不弹系统菜单。
        if (HasAnyVisibleBusinessWindow())
            return false;

        GameLog.D("[Hotkey] Escape → ToggleWindow(EscSystemMenuPanel)");
        // True is returned even when windowManager is null and nothing toggles.
        windowManager?.ToggleWindow(74);
        return true;
    }

    /// <summary>
    /// 键盘快捷键监听（只监 Alt 组合，不吃用户正常按键）。
    /// 绑定来自 HotkeyRegistry.Overworld。
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Only fresh presses count. Releases and auto-repeat echoes are ignored, so holding a
        // hotkey toggles its window only once.
        if (@event is not InputEventKey keyEvent || !keyEvent.Pressed || keyEvent.Echo)
            return;

        // 电影院模式下只放行 Esc，其余按键一律吞掉。
        if (_movieTheaterModeActive || (SceneManager.Instance?.IsInMovieTheaterInputBlocked ?? false))
        {
            // Both the logical and the physical key codes are compared, so Escape passes when
            // either one reports it. Every other key is marked handled and stops here.
            long keyCode = (long)keyEvent.Keycode;
            long physicalKeyCode = (long)keyEvent.PhysicalKeycode;
            const long EscapeKeycode = 4194305; // Key.Escape keeps ContentPlay's own close path.
            if (keyCode != EscapeKeycode && physicalKeyCode != EscapeKeycode)
            {
                GetViewport()?.SetInputAsHandled();
                return;
            }
        }

        // 无 Alt 修饰键：只接 Tab/F9，不吃普通按键
        if (keyEvent.Keycode == Key.Tab && !keyEvent.AltPressed && !keyEvent.CtrlPressed)
        {
            // In battle, or before the HUD is initialized, Tab is left unhandled so other nodes
            // still receive it.
            if (!_hudInitialized || IsInBattle())
                return;

            GameLog.D("[Hotkey] Tab → 小地图");
            windowManager.ToggleWindow(10);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (keyEvent.Keycode == Key.F9 && !keyEvent.AltPressed && !keyEvent.CtrlPressed)
        {
            // F9 is marked handled even when the toggle is skipped, so no other node receives it.
            if (_hudInitialized && !IsInBattle())
                MapFlightClient.Instance?.Toggle();
            GetViewport().SetInputAsHandled();
            return;
        }
        // From here on, only Alt combinations are matched.
        if (!keyEvent.AltPressed)
            return;

        // The first registry entry whose Key matches wins. An entry flagged SkipInBattle ends the
        // search in battle, without trying later entries for the same key.
        foreach (var hk in HotkeyRegistry.Overworld)
        {
            if (keyEvent.Keycode != hk.Key)
                continue;
            if (hk.SkipInBattle && IsInBattle())
            {
                GameLog.D($"[Hotkey] {hk.Combo}({hk.Label}) · 战斗中跳过(SkipInBattle)");
                return;
            }
            GameLog.D($"[Hotkey] {hk.Combo} → ToggleWindow({hk.WindowId}) · {hk.Label}");
            windowManager.ToggleWindow(hk.WindowId);
            // 不做 SetInputAsHandled：不屏蔽其余按键处理
            return;
        }
    }

    /// <summary>
    /// 判断当前是否在战斗中
    /// </summary>
    private bool IsInBattle()
    {
        // 参考原版IsInBattle()，检查战斗容器节点是否存在
        var battleContainer = GetTree().Root.FindChild("BattleContent", true, false);
        // FindChild searches recursively from Root with owned set to false, so a BattleContent
        // node added at runtime without an owner is also found. Any node with that name anywhere
        // in the tree counts as a battle.
        return battleContainer != null;
    }

    /// <summary>解析锻造槽 ID（slotId="page_slot"）为页号与页内槽号。</summary>
    private static bool TryParseForgeSlotCoords(string slotId, out int page, out int slot)
    {
        // Both outputs start at -1, so a failed parse leaves them negative. The split must give
        // exactly two parts: "2_15" gives page 2 and slot 15, while "2_15_1", "215" or a null id
        // all fail.
        page = slot = -1;
        var seg = (slotId ?? "").Split('_');
        return seg.Length == 2
            && int.TryParse(seg[0], out page)
            && int.TryParse(seg[1], out slot);
    }

    /// <summary>返回背包真实占格 DTO，清空态为 null。所有锻造操作统一锚定 slot uid。</summary>
    private static bool TryResolveForgeSlot(string slotId, out InventorySlotDto? slotDto)
    {
        slotDto = null;
        if (!TryParseForgeSlotCoords(slotId, out var page, out var slot))
            return false;
        var inv = ClientStore.Instance?.Inventory;
        if (inv == null)
            return false;
        // Only a row with matching page and slot and an ItemId above 0 counts as occupied, so an
        // empty row at that position returns false with slotDto left null.
        foreach (var s in inv)
        {
            if (s.PageIndex == page && s.SlotIndex == slot && s.ItemId > 0)
            {
                slotDto = s;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 返回该槽真实占格道具 ID（0/null = 空）。统一锚定 ClientStore（背包事实单一真相），
    /// 不回落面板本地数据。
    /// </summary>
    private static bool TryResolveForgeSlotItemId(string slotId, out int itemId)
    {
        if (TryResolveForgeSlot(slotId, out var slot))
        {
            itemId = slot.ItemId;
            return true;
        }
        // itemId is 0 whenever the id cannot be parsed, the inventory is missing or the slot is
        // empty.
        itemId = 0;
        return false;
    }

    /// <summary>锻造面板"元身"分页判定：
    /// （元身幻化 / 元身重洗 / 洗玉魄气息 / 拆御灵 / 拆御蛊 / 拆龙纹）。
    /// canonical category = 204；旧快照 InstanceData.Target160TemplateId 走 fallback。</summary>
    private static bool IsYuanShenInventorySlot(InventorySlotDto? slot)
    {
        if (slot == null)
            return false;
        // The template's category 204 is tested first. An item whose template is missing or has
        // another category still counts when its InstanceData object has a Target160TemplateId
        // property.
        if (GameData.Instance != null && GameData.Instance.TryGetItemById(slot.ItemId, out var itemData) && itemData.Category == 204)
            return true;
        if (slot.InstanceData is { ValueKind: System.Text.Json.JsonValueKind.Object } inst &&
            inst.TryGetProperty("Target160TemplateId", out _))
            return true;
        return false;
    }

    /// <summary>主装备入槽判定：category=2 (装备) ∧ subCategory∈[1,6] ∧ 等阶 = 150。
    /// 等阶优先取 InstanceData.LevelRequire，否则取道具模板 LevelLimit。</summary>
    private static bool Is150MainEquipInventorySlot(InventorySlotDto? slot)
    {
        if (slot == null || GameData.Instance == null || !GameData.Instance.TryGetItemById(slot.ItemId, out var itemData))
            return false;
        if (itemData.Category != 2 || itemData.SubCategory < 1 || itemData.SubCategory > 6)
            return false;
        // Example: a subCategory 3 equipment item whose InstanceData LevelRequire is 150 passes
        // even if the template LevelLimit is 140. Without a numeric LevelRequire the template
        // value decides, and a non-numeric LevelLimit leaves 0, which fails.
        int eqLevel = 0;
        if (slot.InstanceData is { ValueKind: System.Text.Json.JsonValueKind.Object } inst &&
            inst.TryGetProperty("LevelRequire", out var lr) &&
            lr.ValueKind == System.Text.Json.JsonValueKind.Number)
            eqLevel = lr.GetInt32();
        else if (itemData.LevelLimit.ValueKind == System.Text.Json.JsonValueKind.Number)
            eqLevel = itemData.LevelLimit.GetInt32();
        return eqLevel == 150;
    }

    /// <summary>灵饰特性（穿孔/配魄/双击重根）客户端意图处理 —— 单一路由执行口。</summary>
    private async Task HandleForgeLingShiTraitOpAsync(ICharacterService svc, string op, string equipSlotId, string matSlotId)
    {
        // 锻造放入时原本只捕获槽 ID，后续交互会重新按“当前槽位”取物。
        // 真实附身流程会立即刷新背包，因此旧 ID 很容易已经指向后续新放入的物品；
        // 再同时发送 ID 和事实 UID/ItemID 会被服务器强一致校验拒绝。
        if (!TryParseForgeSlotCoords(equipSlotId, out var eqPage, out var eqSlot) ||
            !TryParseForgeSlotCoords(matSlotId, out var matPage, out var matSlot) ||
            !TryResolvePinnedForgeSlotIdentity(eqPage, eqSlot, out var expectedEquipUid, out var expectedEquipItemId) ||
            !TryResolvePinnedForgeSlotIdentity(matPage, matSlot, out var expectedMatUid, out var expectedMatItemId))
        {
            // Both slot ids must parse, and each slot must match both the identity the forge panel
            // pinned and the live bag row. Any mismatch shows a warning, refreshes the panel and
            // sends nothing.
            Feedback.Emit(FeedbackEvent.Warning, "灵饰特性", "灵饰或材料槽位道具已变化，请刷新后重新放入");
            windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
            return;
        }

        // The pinned equipment uid, equipment item id and material uid go with the request for the
        // server's own consistency check. The panel refreshes only when the call reports success.
        if (await svc.LingShiTraitOpAsync(op, equipSlotId, matSlotId, false,
            expectedEquipUid, expectedEquipItemId, expectedMatUid))
        {
            windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
        }
    }

    /// <summary>
    /// Finds the first bag row at this page and slot and requires both its Uid and its ItemId to
    /// equal the expected values. No row there, or no inventory, counts as a mismatch.
    /// </summary>
    private static bool TryVerifyBagSlotIdentity(int page, int slot, long expectedUid, int expectedItemId)
    {
        var inventory = ClientStore.Instance?.Inventory;
        if (inventory == null) return false;

        for (int i = 0; i < inventory.Count; i++)
        {
            var row = inventory[i];
            if (row.PageIndex != page || row.SlotIndex != slot) continue;
            return row.Uid == expectedUid && row.ItemId == expectedItemId;
        }

        return false;
    }

    /// <summary>
    /// Public entry that discards the returned task, so callers get no result; feedback comes from
    /// warnings and the panel refresh. The default matPage and matSlot of -1 mean no material slot,
    /// which skips the material check.
    /// </summary>
    public void RequestForgeCraftExOp(string op, int targetPage, int targetSlot,
        long expectedTargetUid, int expectedTargetItemId,
        int matPage = -1, int matSlot = -1,
        long? expectedMatUid = null, int? expectedMatItemId = null,
        bool useSilverFallback = false, int? expectedReforgeCount = null)
    {
        var svc = ServiceLocator.Get<ICharacterService>();
        if (svc == null) return;
        _ = HandleForgeCraftExPinnedOpAsync(svc, op, targetPage, targetSlot, expectedTargetUid, expectedTargetItemId,
            matPage, matSlot, expectedMatUid, expectedMatItemId, useSilverFallback, expectedReforgeCount);
    }

    private async Task HandleForgeCraftExPinnedOpAsync(ICharacterService svc, string op, int targetPage, int targetSlot,
        long expectedTargetUid, int expectedTargetItemId,
        int matPage, int matSlot, long? expectedMatUid, int? expectedMatItemId, bool useSilverFallback,
        int? expectedReforgeCount = null)
    {
        // Any op other than the three named ones uses the decompose label in its feedback.
        string opName = op switch
        {
            "huanhua" => "元身幻化",
            "reforge_yuanshen" => "元身重洗",
            "reroll_yupo_qixi" => "玉魄洗炼",
            _ => "分解",
        };

        // The target must still hold the uid and item id the caller pinned; otherwise nothing is
        // sent.
        if (!TryVerifyBagSlotIdentity(targetPage, targetSlot, expectedTargetUid, expectedTargetItemId))
        {
            Feedback.Emit(FeedbackEvent.Warning, opName, "目标槽位道具已变化，请刷新后重新放入");
            windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
            return;
        }

        // 精炼石是强制操作数；缺失或与预览时不一致必须拒绝，
        // 绝不能用 uid=0 回退，否则服务器可能把分解降级成不耗材料的元身重铸。
        if (matPage >= 0 && matSlot >= 0)
        {
            // Both expected values must be present and must match the bag. A missing value is
            // rejected just like a changed item.
            if (!expectedMatUid.HasValue || !expectedMatItemId.HasValue ||
                !TryVerifyBagSlotIdentity(matPage, matSlot, expectedMatUid.Value, expectedMatItemId.Value))
            {
                Feedback.Emit(FeedbackEvent.Warning, opName, "材料槽位道具已变化，请刷新后重新放入");
                windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
                return;
            }
        }

        if (await svc.EquipCraftExOpAsync(op, targetPage, targetSlot, matPage, matSlot, useSilverFallback,
            expectedTargetUid, expectedTargetItemId, expectedMatUid, expectedMatItemId, expectedReforgeCount))
        {
            // The panel refreshes only when the service returns true.
            windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID)?.RefreshFromExternalOp();
        }
    }

    /// <summary>
    /// Takes the identity from the forge panel's pinned work slot, then confirms it against the
    /// live bag. uid and itemId can still hold the pinned values when the result is false, for
    /// example after the bag row has changed.
    /// </summary>
    private bool TryResolvePinnedForgeSlotIdentity(int page, int slot, out long uid, out int itemId)
    {
        uid = 0;
        itemId = 0;
        var panel = windowManager?.GetPanel<OfficialForgePanel>(OfficialForgePanel.WINDOW_ID);
        if (panel == null || !panel.TryGetPinnedWorkSlotIdentity(page, slot, out uid, out itemId))
            return false;
        return TryVerifyBagSlotIdentity(page, slot, uid, itemId);
    }
}
