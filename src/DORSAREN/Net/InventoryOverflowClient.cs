/*
 * Retrieves one overflow-area item by its record id and returns the server response to the caller
 * unprocessed. Unlike the sibling clients, it throws when there is no open connection, it does not
 * request a reconnect, and it applies no state itself.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net
{
    /// <summary>
    /// 背包溢出区取回 WS 客户端封装 — inventory_retrieve_request 是
    /// request-response（SendRequestAsync），返回服务端响应（Success/Reason/State），由调用方处理。
    /// </summary>
    public static class InventoryOverflowClient
    {
        private static NetworkAutoload Net()
        {
            var net = NetworkAutoload.Instance;
            // Callers must catch this exception; a missing instance and a closed connection raise
            // the same message.
            if (net == null || !net.IsOpen) throw new Exception("未连接服务器(先登录)");
            return net;
        }

        /// <summary>
        /// 按溢出记录 ID 取回。返回服务端响应（Success/Reason/State）；
        /// 未连接服务器 → 抛异常。
        /// </summary>
        public static async Task<InventoryRetrieveResponseDto> RetrieveAsync(long overflowId)
        {
            var net = Net();
            var req = new InventoryRetrieveRequestDto { OverflowId = overflowId };
            var res = await net.SendRequestAsync<InventoryRetrieveRequestDto, InventoryRetrieveResponseDto>(
                "inventory_retrieve_request", req);
            // Returned as is, even if null or unsuccessful; applying the State is left to the
            // caller.
            return res;
        }
    }
}
