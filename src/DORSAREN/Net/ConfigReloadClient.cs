/*
 * Attaches a handler to, or removes it from, the network singleton's ConfigReloaded event.
 */
using System;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 服务端触发配置重载的客户端订阅门面。
///
/// NetworkAutoload 暴露 ConfigReloaded 事件，订阅方在场景里挂接一次；
/// 离场时 <see cref="Unsubscribe"/> 防止野指针。
/// </summary>
public static class ConfigReloadClient
{
    /// <summary>订阅"任何配置重载完成后"的回调。</summary>
    public static void Subscribe(Action handler)
    {
        var net = NetworkAutoload.Instance;
        // Without an instance at subscribe time, the handler is simply not attached and nothing
        // retries later.
        if (net != null) net.ConfigReloaded += handler;
    }

    public static void Unsubscribe(Action handler)
    {
        var net = NetworkAutoload.Instance;
        if (net != null) net.ConfigReloaded -= handler;
    }
}
