using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 聊天 客户端。
///
/// 与 <see cref="TeamClient"/> 一样的 Register/Unregister 配对模式 + 取消注册的 Handler
/// 防止老 Panel 残留回调到新 Panel；helpgm 沿用 <see cref="NetworkAutoload.SystemChatMessage"/> 事件。
/// </summary>
public static class ChatClient
{
    /// <summary>
    /// Reports only the connection state; it does not try to reconnect.
    /// </summary>
    public static bool IsOpen
    {
        get
        {
            var net = NetworkAutoload.Instance;
            return net != null && net.IsOpen;
        }
    }

    /// <summary>订阅 chat_push 服务端推送。
    /// 返回 <c>true</c> 表示订阅成功，<c>false</c> 则 NetworkAutoload 不可用——调用方【必须】将
    /// 自身标记为未注册并守住 <see cref="Unregister"/>，否则 IsRegistered 永久卡死（HUD 消息面板
    /// 不可见、发言永不可用、helpgm 确认失效）。</summary>
    public static bool Register(Action<ChatPushDto> onPush, Action<string> onSystemMessage)
    {
        var net = NetworkAutoload.Instance;
        // Returns false without touching _activePushHandler, so a previous panel's handler stays
        // active.
        if (net == null) return false;
        // 使用 handler forwarder 避免删/推期间的事件订阅竞态
        _activePushHandler = onPush;
        // The dispatcher is registered on every call; it is a static method, so it never captures
        // a panel's callback.
        net.RegisterPushHandler<ChatPushDto>("chat_push", OnChatPushDispatch);
        // helpgm 系统消息复用 NetworkAutoload.SystemChatMessage 事件 → 转给所有订阅者
        // 用 -= / += 防止 Panel 重复 Register 时泄漏（理论上不会，但保险）
        net.SystemChatMessage -= onSystemMessage;
        net.SystemChatMessage += onSystemMessage;
        return true;
    }

    public static void Unregister(Action<ChatPushDto> onPush, Action<string> onSystemMessage)
    {
        // 只在自己"仍是 active handler"时才移除推送回调，否则不动另一个订阅。
        // helpgm 系统消息订阅用 -= 解绑（不影响其他订阅，和是否活跃无关）。
        if (_activePushHandler == onPush)
        {
            _activePushHandler = null;
            // dict 中的 dispatcher 留着也无碍：这里置 null 后回调已是 no-op
        }
        var net = NetworkAutoload.Instance;
        // The push handler is already cleared above, so it is released even when the network
        // object is gone.
        if (net == null) return;
        net.SystemChatMessage -= onSystemMessage;
    }

    private static Action<ChatPushDto>? _activePushHandler;
    private static void OnChatPushDispatch(ChatPushDto dto) => _activePushHandler?.Invoke(dto);

    public static async Task<ChatHistoryResponseDto?> HistoryAsync()
    {
        var net = NetworkAutoload.Instance;
        // Returns null without reconnecting when closed; the caller must treat null as both
        // offline and failed.
        if (net == null || !net.IsOpen) return null;
        return await net.SendRequestAsync<ChatHistoryRequestDto, ChatHistoryResponseDto>(
            "chat_history_request", new ChatHistoryRequestDto());
    }

    public static async Task<ChatSendResponseDto?> SendAsync(int channel, string text)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        return await net.SendRequestAsync<ChatSendRequestDto, ChatSendResponseDto>(
            "chat_send_request", new ChatSendRequestDto { Channel = channel, Text = text });
    }
}
