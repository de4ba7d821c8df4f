/*
 * Sends message-board requests through NetworkAutoload for listing, posting, liking and admin
 * operations, and logs each outcome with GameLog.D. All four go through Net(), which logs and
 * notifies the player when there is no open connection. Posting and admin operations return a bool
 * and show the server's reason as a Fail notice when they do not succeed. Listing and liking
 * return the raw response, or null when offline. Bug posts carry an environment snapshot built
 * from the client version, the first character's name and the OS name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>留言板客户端(和 MarketClient 同节奏):请求经 NetworkAutoload 发送,各分支记 GameLog.D,
///  失败时把服务端 Reason 通过 Feedback.Emit 提示给玩家。</summary>
public static class MessageBoardClient
{
    const string ClientVersion = "v0.1.0";                       // 客户端版本号(环境快照用)

    /// <summary>取 NetworkAutoload;未连接时记日志并提示,返回 null。</summary>
    static NetworkAutoload Net()
    {
        var net = NetworkAutoload.Instance;
        // Unlike MarketClient's Net(), this makes no reconnect attempt; a missing instance and a
        // closed connection get the same notice.
        if (net == null || !net.IsOpen)
        {
            GameLog.D("[MessageBoardClient] 未连接服务器 · 操作忽略");
            Feedback.Emit(FeedbackEvent.Notify, "留言板", "未连接服务器(先登录)");
            return null;
        }
        return net;
    }


    public static async Task<ListMessagesResponseDto> ListAsync(string category, string sort, bool includeHidden)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<ListMessagesRequestDto, ListMessagesResponseDto>(
            "list_messages_request", new ListMessagesRequestDto
            {
                Category = category, Sort = sort, IncludeHidden = includeHidden,
            });
        // Logs -1 as the count when the response or its list is null, so a missing reply stands
        // apart from an empty list in the log.
        GameLog.D($"[MessageBoardClient] List cat={category} sort={sort} hidden={includeHidden} → {resp?.Messages?.Count ?? -1} 条 admin={resp?.IsAdmin}");
        return resp;
    }

    /// <summary>发表。category 为 bug 时附带严重度、复现步骤和环境快照。返回是否成功;
    ///  失败时 Feedback.Emit(Fail) 把服务端 Reason 弹给玩家。</summary>
    public static async Task<bool> PostAsync(string category, string content, int? severity, string repro)
    {
        var net = Net(); if (net == null) return false;
        var dto = new PostMessageRequestDto { Category = category, Content = content };
        // Only the exact category "bug" adds severity, repro steps and the environment snapshot.
        // For every other category those fields stay unset and the severity and repro arguments
        // are ignored.
        if (category == "bug") { dto.Severity = severity; dto.Repro = repro; dto.Env = BuildEnv(); }
        var resp = await net.SendRequestAsync<PostMessageRequestDto, PostMessageResponseDto>(
            "post_message_request", dto);
        // A null response is treated as a failure, and Feedback then receives a null reason.
        if (resp != null && resp.Success)
        {
            GameLog.D($"[MessageBoardClient] Post 成功 id={resp.Id} cat={category}");
            return true;
        }
        GameLog.D($"[MessageBoardClient] Post 失败 · {resp?.Reason}");
        Feedback.Emit(FeedbackEvent.Fail, "发表失败", resp?.Reason);
        return false;
    }

    public static async Task<LikeMessageResponseDto> LikeAsync(long messageId)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<LikeMessageRequestDto, LikeMessageResponseDto>(
            "like_message_request", new LikeMessageRequestDto { MessageId = messageId });
        GameLog.D($"[MessageBoardClient] Like msg={messageId} → liked={resp?.Liked} count={resp?.LikeCount}");
        return resp;
    }

    /// <summary>
    /// reply and status default to null, and op is sent as given.
    /// </summary>
    public static async Task<bool> AdminOpAsync(long messageId, string op, string reply = null, string status = null)
    {
        var net = Net(); if (net == null) return false;
        var resp = await net.SendRequestAsync<AdminMessageOpRequestDto, AdminMessageOpResponseDto>(
            "admin_message_op_request", new AdminMessageOpRequestDto
            {
                MessageId = messageId, Op = op, Reply = reply, Status = status,
            });
        if (resp != null && resp.Success) { GameLog.D($"[MessageBoardClient] AdminOp msg={messageId} op={op} OK"); return true; }
        GameLog.D($"[MessageBoardClient] AdminOp msg={messageId} op={op} 失败 · {resp?.Reason}");
        Feedback.Emit(FeedbackEvent.Fail, "操作失败", resp?.Reason);   // 管理员回复 / 状态切换 失败要可见
        return false;
    }

    // 环境快照:给 admin 复现(版本 / 角色 / 系统)。
    static List<string> BuildEnv()
    {
        // The version always comes first, then the character name only when it is non-empty, then
        // the OS name. For example, a named character gives three entries and an empty store gives
        // two.
        var env = new List<string> { $"版本 {ClientVersion}" };
        var name = ClientStore.Instance?.Characters?.FirstOrDefault()?.Name;
        if (!string.IsNullOrEmpty(name)) env.Add("角色 " + name);
        env.Add("系统 " + Godot.OS.GetName());
        return env;
    }
}
