/*
 * Sends two account-targeted commands, joining a school and granting popularity, through the same
 * null-returning connection guard as the other clients. On success, each applies the returned
 * Character to local state and emits Success feedback. If the server sent no Reason, that feedback
 * falls back to a message built from the request. Otherwise each emits Fail feedback with the
 * server reason or a generic text. JoinGuildAsync hands the raw response back to its caller, while
 * GrantPopularityAsync returns nothing.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net
{
    /// <summary>
    /// 门派/人气 GM 指令的客户端封装（门派技能面板需要的入口）。
    /// 成功灌回 State（StateApplier.ApplyCharacter）+ 吐 Success 反馈；失败吐 Fail 反馈。
    /// 请求带目标账号（targetAccountId，0=自己）。
    /// </summary>
    public static class GuildSkillClient
    {
        /// <summary>
        /// Same behaviour as the talisman client's guard, with different feedback titles: null with
        /// a notice, plus a reconnect request when the connection is closed.
        /// </summary>
        private static NetworkAutoload Net()
        {
            var net = NetworkAutoload.Instance;
            if (net == null) { Feedback.Emit(FeedbackEvent.Notify, "操作失败", "网络未就绪", null); return null; }
            if (!net.IsOpen)
            {
                net.EnsureReconnect();
                Feedback.Emit(FeedbackEvent.Notify, "未连接服务器", "正在自动重连,请稍后再试", null);
                return null;
            }
            return net;
        }

        /// <summary>加入门派（GM）。targetAccountId=0 → 自己；>0 → 管理员操作指定账号。</summary>
        public static async Task<JoinGuildResponseDto> JoinGuildAsync(string school, long targetAccountId = 0)
        {
            var net = Net();
            if (net == null) return null;
            var res = await net.SendRequestAsync<JoinGuildRequestDto, JoinGuildResponseDto>(
                "join_guild_request", new JoinGuildRequestDto { School = school, TargetAccountId = targetAccountId });
            if (res != null && res.Success)
            {
                if (res.Character != null) StateApplier.ApplyCharacter(res.Character);
                // With a null Reason the message names the requested school; the last argument
                // differs per command and is passed through unchanged.
                Feedback.Emit(FeedbackEvent.Success, "加入门派", res.Reason ?? $"已拜入 {school}", "学习");
            }
            else
            {
                // This branch also covers a null response, which gets the generic fallback text.
                Feedback.Emit(FeedbackEvent.Fail, "加入门派", res?.Reason ?? "失败(看控制台)", null);
            }
            // The response is returned whether or not it succeeded, so callers must check Success;
            // it is null when no connection was available.
            return res;
        }

        /// <summary>获得人气（GM）。targetAccountId=0 → 自己；>0 → 管理员操作指定账号。</summary>
        public static async Task GrantPopularityAsync(int amount, long targetAccountId = 0)
        {
            var net = Net();
            if (net == null) return;
            var res = await net.SendRequestAsync<GrantPopularityRequestDto, GrantPopularityResponseDto>(
                "grant_popularity_request", new GrantPopularityRequestDto { Amount = amount, TargetAccountId = targetAccountId });
            if (res != null && res.Success)
            {
                if (res.Character != null) StateApplier.ApplyCharacter(res.Character);
                // With a null Reason and amount 50, the message reads "人气 +50".
                Feedback.Emit(FeedbackEvent.Success, "获得人气", res.Reason ?? $"人气 +{amount}", "成功");
            }
            else
            {
                Feedback.Emit(FeedbackEvent.Fail, "获得人气", res?.Reason ?? "失败(看控制台)", null);
            }
        }
    }
}
