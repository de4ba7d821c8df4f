/*
 * Sends one give request to the server, returns its response, and applies the inventory and wallet
 * the server sends back only when it reports success. Each failure path (null request, closed
 * connection, null response, thrown exception) returns a new Success=false response instead of
 * throwing, so callers only need to check Success.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 客户端"给予"RPC 封装：调一次服务端 give_item_request、返回响应，并把服务端权威结算推回的本地背包/钱包落地。
/// 给予成功会真正扣减原背包,给他人时并把物品落到目标(服务端权威结算)。因此必须在线且收到服务端响应后才落地,
/// 绝不进行任何离线结算或镜像。离线或超时返回 Success=false,本地库存纹丝不动。
/// </summary>
public static class GiveNetClient
{
    // 与其它玩法 RPC 一致的等待上限(毫秒)。
    private const int RpcTimeoutMs = 8000;

    public static async Task<GiveItemResponseDto> GiveAsync(GiveItemRequestDto request)
    {
        // A null request returns early with no target fields, because there is nothing to echo
        // back.
        if (request == null)
            return new GiveItemResponseDto { Success = false, Message = "给予参数不能为空。" };

        var network = NetworkAutoload.Instance;
        // Checked before sending, so a missing or closed connection never issues the request.
        if (network == null || !network.IsOpen)
            return new GiveItemResponseDto
            {
                Success = false,
                Message = "当前处于离线/断线状态，无法连接服务端完成给予校验。",
                TargetType = request.TargetType,
                TargetId = request.TargetId,
                TargetName = request.TargetName
            };

        try
        {
            var resp = await network.SendRequestAsync<GiveItemRequestDto, GiveItemResponseDto>(
                "give_item_request", request, RpcTimeoutMs);
            // A null response is reported with the timeout message and echoes the request's target
            // fields.
            if (resp == null)
                return new GiveItemResponseDto
                {
                    Success = false,
                    Message = "给予请求超时，请稍后再试。",
                    TargetType = request.TargetType,
                    TargetId = request.TargetId,
                    TargetName = request.TargetName
                };

            // Inventory and wallet are applied separately and only when present; a failed response
            // changes nothing locally, even if it carries either one.
            if (resp.Success)
            {
                if (resp.Inventory != null)
                    StateApplier.ApplyInventory(resp.Inventory);
                if (resp.Wallet != null)
                    StateApplier.ApplyWallet(resp.Wallet);
            }

            return resp;
        }
        catch (Exception e)
        {
            // Any exception, including cancellation, becomes a failed response whose message ends
            // with the exception text.
            return new GiveItemResponseDto
            {
                Success = false,
                Message = "给予失败：" + e.Message,
                TargetType = request.TargetType,
                TargetId = request.TargetId,
                TargetName = request.TargetName
            };
        }
    }
}
