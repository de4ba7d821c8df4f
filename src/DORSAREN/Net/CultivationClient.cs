/*
 * Sends three cultivation requests: fetching the learnable state, learning an entry, and choosing
 * the current one. Each can target the player's own account (0) or another account id. All three
 * go through Net(), which starts a reconnect and returns null when the socket is closed. Learn and
 * set-current report success or failure to the player, and only learn writes wallet and character
 * data back.
 */
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 「修炼心得」客户端。
///
/// 同步可学列表、学习修炼、选定当前主修修炼。
/// </summary>
public static class CultivationClient
{
    /// <summary>
    /// Gives notify feedback and returns null for both a missing instance and a closed socket, so
    /// callers only need a single null check.
    /// </summary>
    private static NetworkAutoload? Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
        {
            Feedback.Emit(FeedbackEvent.Notify, "操作失败", "网络未就绪");
            return null;
        }
        if (!net.IsOpen)
        {
            // 心得操作闲置后若长连接休眠，先自动重连，避免玩家手动重启客户端。
            net.EnsureReconnect();
            Feedback.Emit(FeedbackEvent.Notify, "未连接服务器", "正在自动重连,请稍后再试");
            return null;
        }
        return net;
    }

    /// <summary>查目标的修炼数据，供心得页面渲染。</summary>
    /// <param name="targetAccountId">可选：代他人查；0=查自己。成功时返回 Sync。</param>
    public static async Task<CultivationSyncDto?> SyncAsync(long targetAccountId = 0)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<CultivationSyncRequestDto, CultivationSyncResponseDto>(
            "cultivation_sync_request", new CultivationSyncRequestDto { TargetAccountId = targetAccountId });
        // Sync is returned only when Success is true, so a failed reply yields null even if it
        // carries data.
        return resp != null && resp.Success ? resp.Sync : null;
    }

    /// <summary>学习修炼。成功→钱包/角色回写刷新；targetAccountId=代他人学习。</summary>
    public static async Task<CultivationSyncDto?> LearnAsync(string key, bool isPet, int mode, long targetAccountId = 0)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<LearnCultivationRequestDto, LearnCultivationResponseDto>(
            "learn_cultivation_request", new LearnCultivationRequestDto { Key = key, IsPet = isPet, Mode = mode, TargetAccountId = targetAccountId });
        if (resp != null && resp.Success)
        {
            // Unlike the lingshi client, these Apply calls pass no captured session.
            if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet);
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character);
            Feedback.Emit(FeedbackEvent.Success, "修炼", resp.Reason ?? "修炼成功", "学习");
        }
        else
            Feedback.Emit(FeedbackEvent.Fail, "修炼", resp?.Reason ?? "失败(看控制台)");
        // Sync is returned even on failure, whenever the reply includes it.
        return resp?.Sync;
    }

    /// <summary>选定主修修炼。targetAccountId=代他人选定。</summary>
    public static async Task<CultivationSyncDto?> SetCurrentAsync(string key, bool isPet, long targetAccountId = 0)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<SetCurrentCultivationRequestDto, SetCurrentCultivationResponseDto>(
            "set_current_cultivation_request", new SetCurrentCultivationRequestDto { Key = key, IsPet = isPet, TargetAccountId = targetAccountId });
        // Choosing a cultivation writes no wallet or character state back.
        if (resp != null && resp.Success)
            Feedback.Emit(FeedbackEvent.Success, "选定修炼", resp.Reason ?? "已选定", "成功");
        else
            Feedback.Emit(FeedbackEvent.Fail, "选定修炼", resp?.Reason ?? "失败(看控制台)");
        return resp?.Sync;
    }
}
