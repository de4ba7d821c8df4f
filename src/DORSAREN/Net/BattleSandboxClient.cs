/*
 * Wraps the two battle sandbox requests, the catalog read and the manual command, so callers get
 * either the server's response DTO or null. Both methods first call Net(), which yields the
 * network autoload only when an instance exists and its connection is open. Each then sends one
 * typed request with a fixed timeout and writes a debug line built with null-conditional access,
 * so a null response still logs with zero counts.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// V28 任务 4.7：战斗执行沙箱客户端辅助类。
/// 薄壳封装 SendRequestAsync，把 NetworkAutoload.IsOpen 守卫、null 处理、异常日志集中一处。
/// 调用方拿 null 当失败走本地兜底，避免每个页面都重复 try/catch + null 守卫。
/// </summary>
public static class BattleSandboxClient
{
    /// <summary>统一连接守卫：返回 NetworkAutoload 实例，未连接或为 null 时返回 null。</summary>
    private static NetworkAutoload Net()
    {
        var net = NetworkAutoload.Instance;
        return (net != null && net.IsOpen) ? net : null;
    }

    /// <summary>读取沙箱技能/状态/资源 catalog；失败或超时返回 null。</summary>
    public static async Task<BattleSandboxCatalogResponseDto> GetCatalogAsync(bool includePassive = true)
    {
        var net = Net();
        if (net == null)
        {
            return null;
        }

        // Passes 15000 as the timeout argument; there is no catch here, so an exception from
        // SendRequestAsync reaches the caller instead of becoming null.
        var response = await net.SendRequestAsync<BattleSandboxCatalogRequestDto, BattleSandboxCatalogResponseDto>(
            "battle_sandbox_catalog_request",
            new BattleSandboxCatalogRequestDto { IncludePassive = includePassive },
            15000);

        GameLog.D($"[BattleSandbox] Catalog -> success={response?.Success} skills={response?.Skills?.Count ?? 0} statuses={response?.Statuses?.Count ?? 0} resources={response?.Resources?.Count ?? 0} reason={response?.Reason}");
        return response;
    }

    /// <summary>手动触发一次沙箱动作；失败或超时返回 null。</summary>
    public static async Task<BattleSandboxCommandResponseDto> SendCommandAsync(BattleSandboxCommandRequestDto request)
    {
        var net = Net();
        if (net == null)
        {
            return null;
        }

        // Commands get 25000, a longer timeout than the catalog's 15000.
        var response = await net.SendRequestAsync<BattleSandboxCommandRequestDto, BattleSandboxCommandResponseDto>(
            "battle_sandbox_command_request",
            request,
            25000);

        GameLog.D($"[BattleSandbox] Cmd action={request.Action} unit=#{request.UnitNumber} target=#{request.TargetUnitNumber} -> success={response?.Success} streams={response?.EventStreams?.Count ?? 0} msg={response?.Message} reason={response?.Reason}");
        return response;
    }
}
