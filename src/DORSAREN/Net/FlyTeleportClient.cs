/*
 * Lists the cities reachable by flying talisman and teleports with a talisman taken from a given
 * bag slot, using two request-response calls on the shared network connection. Both calls first go
 * through the private Net() guard. When it yields null, QueryCitiesAsync returns an empty list and
 * TeleportAsync returns false, and no request is sent. A teleport writes the returned item-storage
 * state to the local copy only when the server reports success. A failure shows the server's
 * reason, if one is given.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net
{
    /// <summary>
    /// 飞行符（令牌式传送）WS 客户端封装 — 与 ShopClient（list_shop / buy）/ InventoryOverflowClient 同款。
    ///
    /// 协议 msgId：
    ///   - fly_city_list_request   查可传送的城市清单
    ///   - fly_talisman_teleport_request  用指定格里的飞行符传送到 CityIndex
    ///
    /// 错误策略：服务端校验失败 → Success=false + Reason，本端吐一条 Fail 反馈。
    /// 只有传送成功才把回包 State 灌回本地（StateApplier.ApplyItemStorage）。
    /// </summary>
    public static class FlyTeleportClient
    {
        /// <summary>
        /// Yields null in two cases: when there is no network instance, and when the connection is
        /// not open. In the second case it first asks for a reconnect, but the current call is
        /// still dropped, so the user has to try again after the reconnect.
        /// </summary>
        private static NetworkAutoload Net()
        {
            var net = NetworkAutoload.Instance;
            if (net == null) { Feedback.Emit(FeedbackEvent.Notify, "飞行符", "网络未就绪", null); return null; }
            if (!net.IsOpen)
            {
                net.EnsureReconnect();
                Feedback.Emit(FeedbackEvent.Notify, "飞行符", "正在自动重连,请稍后再试", null);
                return null;
            }
            return net;
        }

        /// <summary>
        /// 查询可传送的城市清单。
        /// 网络未就绪/断开或无回包 → 空清单（调用方当作"暂无可传送城市"处理）。
        /// </summary>
        public static async Task<System.Collections.Generic.List<FlyCityDto>> QueryCitiesAsync()
        {
            var net = Net();
            // An empty list rather than null lets callers iterate the result without a null check.
            if (net == null) return new System.Collections.Generic.List<FlyCityDto>();

            var res = await net.SendRequestAsync<FlyCityListRequestDto, FlyCityListResponseDto>(
                "fly_city_list_request", new FlyCityListRequestDto());
            // Logs 0 when either the response or its city list is null.
            GameLog.D($"[FlyTeleport] 城市清单 → {res?.Cities?.Count ?? 0} 城");
            return res?.Cities ?? new System.Collections.Generic.List<FlyCityDto>();
        }

        /// <summary>
        /// 用背包 (bag, slot) 格里的飞行符传送到 CityIndex。
        /// 成功 → 灌回新 State 并返回 true；网络未就绪/断开或失败 → false（有 Reason 时吐 Fail）。
        /// </summary>
        public static async Task<bool> TeleportAsync(int bagIdx, int slotIdx, int cityIndex)
        {
            var net = Net();
            if (net == null) return false;

            var req = new FlyTalismanTeleportRequestDto
            {
                Slot = new ItemSlotRefDto { Kind = 0, PageOrBagIndex = bagIdx, SlotIndex = slotIdx },
                CityIndex = cityIndex,
            };

            var res = await net.SendRequestAsync<FlyTalismanTeleportRequestDto, FlyTalismanTeleportResponseDto>(
                "fly_talisman_teleport_request", req);
            GameLog.D($"[FlyTeleport] 传送 city={cityIndex} → success={res?.Success} reason={res?.Reason}");
            // A null response counts as a failure, the same as Success=false.
            if (res != null && res.Success)
            {
                // 成功 → 把新一帧 State 灌回本地 → 背包面板重绘
                if (res.State != null) StateApplier.ApplyItemStorage(res.State);
                return true;
            }
            // 失败 → 用服务端文案提示，不灌 State
            if (!string.IsNullOrEmpty(res?.Reason)) Feedback.Emit(FeedbackEvent.Fail, "飞行符", res.Reason, null);
            return false;
        }
    }
}
