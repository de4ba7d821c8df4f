/*
 * Runs the client side of choosing one quest reward. Server pushes and already-synced pending
 * quests both become a prompt panel, and picking an option sends a claim RPC whose result is
 * applied to the wallet, inventory, pets and quest list. Prompt openings are deferred onto the
 * main loop with Callable.CallDeferred. A shared session-state object decides whether a prompt is
 * held back during battle, and whether a claim is refused because one for the same quest is
 * already running. RegisterPush must run before pushes can arrive; it also hooks battle exit so
 * that a held-back prompt is shown again afterwards.
 */
using DORSAREN.Autoload;
using Godot;
using Lordemex.Contracts;
using Lordemex.SharedLogic.Network.Dto.Quest;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORSAREN.Net;

/// <summary>
/// 客户端任务领奖二选一：监听 quest_reward_choice_prompt 推送 + 发起 quest_reward_choice_req RPC。
///
/// 仅在 IsOpen（在线已连接）时可领取。
/// </summary>
public static class QuestRewardChoiceNetClient
{
    /// <summary>
    /// Timeout in milliseconds for the claim RPC; a null reply is reported to the player as a
    /// timeout.
    /// </summary>
    private const int RpcTimeoutMs = 8000;
    /// <summary>
    /// Set once the push handler is added, so repeated RegisterPush calls do not register duplicate
    /// handlers.
    /// </summary>
    private static bool _pushRegistered;
    /// <summary>
    /// Stays false while UIEventBus.Instance is null, so a later RegisterPush call can still
    /// subscribe to BattleExited.
    /// </summary>
    private static bool _battleHooked;
    /// <summary>
    /// One instance shared by every path here: in-flight claims, dismissed quests and the prompt
    /// held back during battle.
    /// </summary>
    private static readonly QuestRewardChoiceSessionState _session = new();

    internal static QuestRewardChoiceSessionState SessionState => _session;

    /// <summary>
    /// 注册推送监听（幂等）；NetworkAutoload 未就绪时延迟重试。
    /// </summary>
    public static void RegisterPush()
    {
        var adapter = NetworkAutoload.Instance;
        if (adapter is null) 
        { 
            // Re-queues itself for a later frame until the autoload exists, so early callers need
            // not wait for it.
            Callable.From(RegisterPush).CallDeferred(); 
            return; 
        }
        if (!_pushRegistered)
        {
            adapter.RegisterPushHandler<QuestRewardChoicePromptDto>(
                "quest_reward_choice_prompt",
                dto =>
                {
                    // Prompts with no choices are dropped before anything is queued for the main
                    // thread.
                    if (dto == null || dto.Choices == null || dto.Choices.Count == 0) return;
                    // 必须在主线程弹窗（避免 _Ready/Network 线程访问 SceneTree 导致崩溃）
                    Callable.From(() => OnPromptArrived(dto)).CallDeferred();
                });
            _pushRegistered = true;
            GameLog.D("[QuestRewardChoiceNet] 已注册 quest_reward_choice_prompt 推送");
        }

        if (!_battleHooked && UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleExited += OnBattleExited;
            _battleHooked = true;
        }
    }

    public static void NotifyPendingSyncQuests(IReadOnlyList<QuestViewDto> quests)
    {
        // The session state picks at most one prompt from the synced list; null means there is
        // nothing to show.
        var prompt = _session.PickNextPendingSyncPrompt(quests);
        if (prompt is null) return;
        // Routed through OpenPromptIfIdle, so a sync that arrives during battle or while window 72
        // is visible does not pop the panel.
        Callable.From(() => OpenPromptIfIdle(prompt)).CallDeferred();
    }

    public static void MarkDismissedInSession(int questId) => _session.MarkDismissedInSession(questId);

    public static void ClearSessionState() => _session.ClearSessionState();

    /// <summary>
    /// Sync 中已有待领取二选一阶段 → 从已拉取列表打开领奖弹窗（不消费一次性推送）。
    /// </summary>
    public static bool TryOpenPendingPromptForQuest(TaskRegistry.TaskCategory cat)
    {
        if (cat is null || !cat.PendingRewardChoice
            || cat.RewardChoices is null || cat.RewardChoices.Count == 0)
            return false;
        // Opening a quest's prompt on request clears any earlier dismissal of that quest in the
        // session state.
        _session.UnmarkDismissedInSession(cat.QuestId);
        // Builds the prompt from the locally synced category instead of waiting for a push; a null
        // key or name becomes an empty string.
        OpenPromptPanel(new QuestRewardChoicePromptDto
        {
            QuestId = cat.QuestId,
            QuestKey = cat.QuestKey ?? string.Empty,
            QuestName = cat.Name ?? string.Empty,
            Choices = cat.RewardChoices,
        });
        return true;
    }

    /// <summary>
    /// 客户端领奖按钮也直接走二选一流程（RPC + 刷新本地任务/钱包/背包）。
    /// </summary>
    public static async Task<QuestRewardChoiceResponseDto> ClaimQuickChoiceAsync(int questId, string questKey, string rewardChoiceId)
    {
        var adapter = NetworkAutoload.Instance;
        if (adapter is null || !adapter.IsOpen)
            return new QuestRewardChoiceResponseDto
            {
                Success = false,
                ErrorMessage = "当前处于离线/断线状态，无法领取任务奖励。",
            };

        // Blocks a second concurrent claim for the same quest id; the finally block's EndClaim
        // releases it on every exit path after this point.
        if (!_session.TryBeginClaim(questId))
            return new QuestRewardChoiceResponseDto
            {
                Success = false,
                ErrorMessage = "正在领取该任务奖励，请勿重复提交。",
            };

        // Passed to EndClaim; becomes true only on success or AlreadyCompleted, and stays false on
        // timeout, failure or exception.
        var clearDismissed = false;
        try
        {
            var req = new QuestRewardChoiceRequestDto
            {
                QuestId = questId,
                QuestKey = questKey ?? string.Empty,
                RewardChoiceId = rewardChoiceId ?? string.Empty,
            };
            var resp = await adapter.SendRequestAsync<QuestRewardChoiceRequestDto, QuestRewardChoiceResponseDto>(
                "quest_reward_choice_req", req, RpcTimeoutMs);
            if (resp is null)
                return new QuestRewardChoiceResponseDto
                {
                    Success = false,
                    ErrorMessage = "领奖请求超时，请稍后再试。",
                };

            // AlreadyCompleted is treated like success, so local state is still refreshed from
            // whatever the server sent back.
            if (resp.Success || resp.AlreadyCompleted)
            {
                clearDismissed = true;
                _session.UnmarkDismissedInSession(questId);
                if (resp.Wallet is not null) StateApplier.ApplyWallet(resp.Wallet);
                if (resp.Inventory is not null) StateApplier.ApplyInventory(resp.Inventory);
                if (resp.RefreshPets)
                {
                    UIManager.Instance?.RefreshActivePet();
                    // A failed pet list query is logged and swallowed, so the claim result is
                    // still returned.
                    try { await PetStorageOpsClient.QueryAsync(); }
                    catch (Exception ex) { GameLog.W($"[QuestRewardChoiceNet] 刷新宠物列表失败（不阻断主流程）: {ex.Message}"); }
                }
                if (resp.Sync is not null)
                    TaskRegistry.Instance?.ApplyServerQuests(resp.Sync);
            }

            return resp;
        }
        catch (Exception ex)
        {
            // Exceptions from the RPC or from applying state become a failed response instead of
            // reaching the panel callback.
            GameLog.W($"[QuestRewardChoiceNet] ClaimQuickChoiceAsync 异常: {ex.Message}");
            return new QuestRewardChoiceResponseDto { Success = false, ErrorMessage = $"领奖失败：{ex.Message}" };
        }
        finally
        {
            _session.EndClaim(questId, clearDismissed);
        }
    }

    /// <summary>
    /// 收到服务器推送后开窗。
    /// </summary>
    private static void OnPromptArrived(QuestRewardChoicePromptDto dto)
    {
        // While the UI reports battle, the session state keeps the prompt for OnBattleExited
        // instead of showing it.
        if (_session.DeferPromptIfInBattle(dto, UIManager.Instance?.IsInBattleForUi() ?? false))
            return;

        OpenPromptPanel(dto);
    }

    private static void OnBattleExited()
    {
        // Reopens the prompt held back during battle on a later frame, passing again through the
        // battle and window checks.
        var pending = _session.TakeDeferredPrompt();
        if (pending is null) return;
        Callable.From(() => OpenPromptIfIdle(pending)).CallDeferred();
    }

    private static void OpenPromptIfIdle(QuestRewardChoicePromptDto dto)
    {
        if (_session.DeferPromptIfInBattle(dto, UIManager.Instance?.IsInBattleForUi() ?? false))
            return;
        var wm = WindowManager.Instance;
        // While window 72 is visible, the prompt is dropped rather than queued.
        if (wm != null && wm.IsWindowVisible(72))
            return;
        OpenPromptPanel(dto);
    }

    private static void OpenPromptPanel(QuestRewardChoicePromptDto dto)
    {
        // A missing WindowManager or an unregistered panel leads only to a warning, and no prompt
        // is shown.
        var panel = WindowManager.Instance?.GetOrCreatePanel<QuestRewardChoicePanel>(
            QuestRewardChoicePanel.WINDOW_ID);
        if (panel is null)
        {
            GameLog.W("[QuestRewardChoiceNet] QuestRewardChoicePanel 未在 WindowManager 注册，无法弹出领奖窗口");
            return;
        }

        // The choice callback returns true for success or an already completed quest, and false
        // otherwise, after showing a toast either way.
        panel.OpenForCallback(
            string.IsNullOrWhiteSpace(dto.QuestName) ? "任务奖励" : dto.QuestName,
            dto.Choices,
            async choiceId =>
            {
                var resp = await ClaimQuickChoiceAsync(dto.QuestId, dto.QuestKey, choiceId);
                if (resp.Success)
                {
                    ToastManager.Instance?.ShowToast("领取成功", "已领取所选任务奖励。", 2f, 0.4f, true);
                    return true;
                }
                if (resp.AlreadyCompleted)
                {
                    ToastManager.Instance?.ShowToast("任务提示", "该任务奖励已领取。", 2f, 0.4f, true);
                    return true;
                }

                // If the server still requires a choice and sends a new list, the open panel's
                // options are replaced before the error toast.
                if (resp.RequiresRewardChoice)
                {
                    var fallbackChoices = resp.RewardChoices;
                    if (fallbackChoices is { Count: > 0 })
                        panel.UpdateChoices(fallbackChoices);
                }

                var msg = string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "未能领取奖励，请重试。" : resp.ErrorMessage;
                ToastManager.Instance?.ShowToast("领奖未成功", msg, 2f, 0.4f, true);
                return false;
            },
            onCancelled: () => MarkDismissedInSession(dto.QuestId),
            subtitleHint: "任务目标已达成，请任选 1 项奖励领取：");
    }
}
