/*
 * Asks the server for the exact position of a quest's target and reports the result to the player.
 * LocateAsync checks the connection, sends the locate RPC with a 6000 ms timeout, and turns
 * offline, timeout and rejection into deferred feedback messages. On success it defers to the main
 * loop the quest-list sync, a success notice and the Located event.
 */
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Quest;
using System;

namespace DORSAREN.Net;

/// <summary>
/// 客户端任务【天眼】：向服务端定位本次任务对象精确坐标。
/// 本类接收结果 → 同步任务列表 → 提示坐标并触发 Located。
/// </summary>
public static class QuestTianyanNetClient
{
    /// <summary>
    /// 天眼定位成功后触发：携带精确坐标。
    /// </summary>
    public static event Action<QuestTianyanLocateResponseDto> Located;

    /// <summary>
    /// 天眼定位。
    /// </summary>
    public static async System.Threading.Tasks.Task<QuestTianyanLocateResponseDto> LocateAsync(int questId, string questKey)
    {
        var adapter = NetworkAutoload.Instance;
        if (adapter is null || !adapter.IsOpen)
        {
            Callable.From(() => Feedback.Emit(FeedbackEvent.Notify, "天眼定位", "网络尚未连接，请稍后再试")).CallDeferred();
            return null;
        }

        try
        {
            var req = new QuestTianyanLocateRequestDto
            {
                QuestId = questId,
                QuestKey = questKey ?? string.Empty,
            };
            var resp = await adapter.SendRequestAsync<QuestTianyanLocateRequestDto, QuestTianyanLocateResponseDto>(
                "quest_tianyan_locate_req", req, timeoutMs: 6000);
            if (resp is null)
            {
                Callable.From(() => Feedback.Emit(FeedbackEvent.Fail, "天眼定位", "定位请求超时，请稍后再试")).CallDeferred();
                return null;
            }

            if (!resp.Success)
            {
                var err = string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "天眼定位失败" : resp.ErrorMessage;
                Callable.From(() => Feedback.Emit(FeedbackEvent.Fail, "天眼定位", err)).CallDeferred();
                // Offline, timeout and exception return null, while a server rejection returns the
                // response itself, so callers can read its error.
                return resp;
            }

            // The sync, the feedback and the Located event run on a later main-loop frame, so
            // LocateAsync returns before subscribers are invoked.
            Callable.From(() =>
            {
                if (resp.Sync is not null)
                    TaskRegistry.Instance?.ApplyServerQuests(resp.Sync);

                var cost = string.IsNullOrWhiteSpace(resp.CostNote) ? "已揭示精确位置" : resp.CostNote;
                // Without DisplayText the anchor is built from SceneId and the official
                // coordinates, e.g. scene 3 at (120,45) gives 场景[3](120,45).
                var anchor = string.IsNullOrWhiteSpace(resp.DisplayText)
                    ? $"场景[{resp.SceneId}]({resp.OfficialX},{resp.OfficialY})"
                    : resp.DisplayText;
                Feedback.Emit(FeedbackEvent.Success, "天眼定位", $"{anchor} · {cost}");

                Located?.Invoke(resp);
            }).CallDeferred();

            return resp;
        }
        catch (Exception ex)
        {
            // Exceptions are only logged; unlike the other failures, no feedback is shown to the
            // player.
            GameLog.E($"[QuestTianyanNetClient] LocateAsync 异常 · {ex.Message}");
            return null;
        }
    }
}
