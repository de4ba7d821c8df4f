/*
 * Three async handlers send director debug commands to the game server through DirectorF2NetClient
 * and report each outcome in the panel's status line and, in most branches, a toast. Each handler
 * first checks IsConnected and returns early if it is false. It then awaits a call that returns a
 * (response, error) pair and checks the error text before the response. On success each handler
 * refreshes what depends on the server state. A tier change refreshes the pet views, a jump
 * cancels navigation and may close the panel, and a narrative toggle copies the flags the server
 * confirmed into fields and may rebuild cards.
 */
using System;
using System.Threading.Tasks;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel
{
    private async Task TriggerApplyBenchmarkTierAsync()
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            SetStatus("未连接游戏服务器，无法原地切换练度。");
            ToastManager.Instance?.ShowToast("导演工具", "未连接游戏服务器，无法原地切换练度。", 2f, 0.4f, true);
            return;
        }

        // The selected level, tier and lineup are copied into locals before the await, so the
        // request and the progress text use the same values even if the selection fields change
        // during the call.
        int level = _selectedBenchmarkLevel;
        string tierKey = _selectedBenchmarkTier;
        string lineupKey = _selectedLineupKey;
        // These lookups supply only the labels for the status and toast texts; FullLabel is read
        // from them without a null check.
        var levelMeta = DirectorF2NetClient.FindBenchmarkLevel(level);
        var tierMeta = DirectorF2NetClient.FindBenchmarkTier(tierKey);
        var lineupMeta = DirectorF2NetClient.FindBenchmarkLineup(lineupKey);
        // Only the fourth element of the returned tuple, a summary string, is used, and only in
        // the progress message.
        string petSummary = ResolveDynamicPetAndShenShouSummary(level, tierKey).Item4;
        SetStatus($"正在原地换装（整队5人·{petSummary}）：【{levelMeta.FullLabel}】×【{tierMeta.FullLabel}】×【{lineupMeta.FullLabel}】...");

        try
        {
            var (response, error) = await DirectorF2NetClient.ApplyBenchmarkTierAsync(tierKey, level, lineupKey);
            if (!string.IsNullOrEmpty(error))
            {
                SetStatus("练度切换提示：" + error);
                ToastManager.Instance?.ShowToast("练度切换提示", error, 4f, 0.4f, true);
                return;
            }
            if (response == null)
            {
                SetStatus("服务端无响应。");
                ToastManager.Instance?.ShowToast("导演工具", "服务端无响应", 2f, 0.4f, true);
                return;
            }
            if (!response.Success)
            {
                // When the server sends no localized text, a fixed local failure message is shown
                // instead.
                string failMessage = string.IsNullOrWhiteSpace(response.MessageZh) ? "练度切换未生效" : response.MessageZh;
                SetStatus(failMessage);
                ToastManager.Instance?.ShowToast("练度切换未生效", failMessage, 4f, 0.4f, true);
                return;
            }

            // Every step here is null-conditional, so a missing UI manager, window manager or
            // panel skips that refresh without failing the success path.
            var windowManager = UIManager.Instance?.GetWindowManager();
            windowManager?.GetPanel<PetPanel>(PetPanel.WINDOW_ID)?.RefreshOwnedPets();
            windowManager?.GetPanel<InventoryPanel>(InventoryPanel.WINDOW_ID)?.RefreshPetTab();
            UIManager.Instance?.RefreshActivePet();

            // Server-provided labels win and local metadata is the fallback; the toast title,
            // however, always uses the local ShortCaption.
            string lineupLabel = string.IsNullOrWhiteSpace(response.LineupLabel) ? lineupMeta.FullLabel : response.LineupLabel;
            string message = string.IsNullOrWhiteSpace(response.MessageZh) ? $"已换装为【{response.TierLabelZh}】×【{lineupLabel}】" : response.MessageZh;
            SetStatus(message);
            ToastManager.Instance?.ShowToast(response.TierLabelZh + " · " + lineupMeta.ShortCaption, message, 4.5f, 0.4f, true);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and shown in the status line only, with no toast.
            GameLog.E("[DirectorStage] TriggerApplyBenchmarkTierAsync 异常: " + ex.Message);
            SetStatus("练度切换异常：" + ex.Message);
        }
    }

    private async Task TriggerJumpToActiveSpawnAsync()
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            SetStatus("未连接游戏服务器，无法直飞当前任务怪。");
            ToastManager.Instance?.ShowToast("导演试演台", "未连接游戏服务器，无法瞬移寻怪", 2f, 0.4f, true);
            return;
        }
        SetStatus("正在定位当前任务怪坐标并瞬移飞渡...");

        try
        {
            // The single argument is passed as null.
            var (response, error) = await DirectorF2NetClient.JumpToActiveSpawnAsync(null);
            if (!string.IsNullOrWhiteSpace(error))
            {
                SetStatus(error);
                ToastManager.Instance?.ShowToast("瞬移寻怪提示", error, 4f, 0.4f, true);
                return;
            }
            // A null response and an unsuccessful one share this branch; the fixed fallback text
            // is used when the response is null or carries no MessageZh.
            if (response == null || !response.Success)
            {
                string failMessage = response?.MessageZh ?? "当前无进行中的捉鬼或悬赏任务，请先接取差事。";
                SetStatus(failMessage);
                ToastManager.Instance?.ShowToast("瞬移寻怪提示", failMessage, 4f, 0.4f, true);
                return;
            }

            // The navigation executor is cancelled only after the server reports that the jump
            // succeeded.
            NavPlanExecutor.Cancel();
            SetStatus(response.MessageZh);
            ToastManager.Instance?.ShowToast("已直飞任务怪身旁", response.MessageZh, 3.5f, 0.4f, true);
            // The panel closes only when the server response sets AutoCloseF2Panel.
            if (response.AutoCloseF2Panel)
            {
                CloseSelfPanel();
            }
        }
        catch (Exception ex)
        {
            GameLog.E("[DirectorStage] TriggerJumpToActiveSpawnAsync 异常: " + ex.Message);
            SetStatus("直飞异常：" + ex.Message);
        }
    }

    private async Task TriggerNarrativeToggleAsync(bool? bypassPassTicketGate, bool? b17ForceNextWildNarrative, string b17ForcedEncounterId)
    {
        if (!DirectorF2NetClient.IsConnected)
        {
            SetStatus("未连接游戏服务器，叙事开关未下发。");
            ToastManager.Instance?.ShowToast("导演工具", "未连接游戏服务器", 2f, 0.4f, true);
            return;
        }

        try
        {
            // The nullable arguments are forwarded unchanged.
            var (response, error) = await DirectorF2NetClient.NarrativeToggleAsync(bypassPassTicketGate, b17ForceNextWildNarrative, b17ForcedEncounterId);
            if (!string.IsNullOrWhiteSpace(error))
            {
                SetStatus(error);
                ToastManager.Instance?.ShowToast("叙事开关提示", error, 4f, 0.4f, true);
                return;
            }
            // A null response returns without any status or toast.
            if (response == null)
            {
                return;
            }

            // _syncingControls is set only while the fields are overwritten, and the finally block
            // ensures it is reset even if an assignment throws.
            _syncingControls = true;
            try
            {
                _narrativeBypassPassGate = response.BypassPassTicketGate;
                _narrativeB17WildPity = response.B17ForceNextWildNarrative;
                // A null forced encounter id is stored as an empty string, so this field never
                // holds null after a reply.
                _narrativeB17ForcedId = response.B17ForcedEncounterId ?? string.Empty;
            }
            finally
            {
                _syncingControls = false;
            }

            // Cards are rebuilt only while module 3 is current.
            if (_currentModule == 3)
            {
                RebuildCards();
            }

            string message = string.IsNullOrWhiteSpace(response.MessageZh) ? "叙事调试开关已更新" : response.MessageZh;
            SetStatus(message);
            // An unsuccessful response still updates the fields and the status; only the toast
            // title differs.
            ToastManager.Instance?.ShowToast(response.Success ? "叙事调试开关已更新" : "开关操作未生效", message, 3f, 0.4f, true);
        }
        catch (Exception ex)
        {
            // Exceptions are only logged, and the status line keeps its earlier text.
            GameLog.E("[DirectorStage] TriggerNarrativeToggleAsync 异常: " + ex.Message);
        }
    }
}
