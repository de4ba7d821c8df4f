/*
 * Sends two item-slot requests for a flag item: listing the preset teleport points at the current
 * location, and teleporting to one of them by index. Both requests go through Net(), which refuses
 * to send while there is no connection, and both address the item with a slot reference from
 * Slot(). A reply with a Reason emits failure feedback. Only a successful teleport writes the
 * returned item storage state back to the client.
 */
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 合成旗点击区 + 点击传送 客户端。
/// </summary>
public static class CityFlagClient
{
    /// <summary>
    /// When the socket is closed, it starts a reconnect but still returns null, so the current
    /// action is dropped and the player has to repeat it once connected.
    /// </summary>
    private static NetworkAutoload? Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
        {
            Feedback.Emit(FeedbackEvent.Notify, "合成旗", "网络未就绪");
            return null;
        }
        if (!net.IsOpen)
        {
            // 断开时自动重连，不能让闲置玩家手动重启客户端。
            net.EnsureReconnect();
            Feedback.Emit(FeedbackEvent.Notify, "合成旗", "正在自动重连,请稍后再试");
            return null;
        }
        return net;
    }

    /// <summary>
    /// Kind is always 0 here, and only the bag index and slot index vary.
    /// </summary>
    private static ItemSlotRefDto Slot(int bagIdx, int slotIdx)
        => new()
        {
            Kind = 0,
            PageOrBagIndex = bagIdx,
            SlotIndex = slotIdx
        };

    /// <summary>查询当前位置的预设传送点。Success=false 视为无可用点。</summary>
    public static async Task<CityFlagPointsResponseDto?> QueryPointsAsync(int bagIdx, int slotIdx)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<CityFlagPointsRequestDto, CityFlagPointsResponseDto>(
            "city_flag_points_request",
            new CityFlagPointsRequestDto { Slot = Slot(bagIdx, slotIdx) });
        // The log line uses null-safe access, so a missing reply logs empty values and a point
        // count of 0.
        GameLog.D($"[CityFlag] 预设点 → success={resp?.Success} flag={resp?.FlagName} scene={resp?.Scene} 点{resp?.Points?.Count ?? 0}");
        // A null reply is returned to the caller without any feedback, and only a failure that
        // carries a Reason is shown.
        if (resp != null && !resp.Success && !string.IsNullOrEmpty(resp.Reason))
            Feedback.Emit(FeedbackEvent.Fail, "合成旗", resp.Reason);
        return resp;
    }

    /// <summary>传送到 pointIndex 对应预设点。</summary>
    public static async Task<bool> TeleportAsync(int bagIdx, int slotIdx, int pointIndex)
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<CityFlagTeleportRequestDto, CityFlagTeleportResponseDto>(
            "city_flag_teleport_request",
            new CityFlagTeleportRequestDto
            {
                Slot = Slot(bagIdx, slotIdx),
                PointIndex = pointIndex
            });
        GameLog.D($"[CityFlag] 传送 point={pointIndex} → success={resp?.Success} reason={resp?.Reason}");
        if (resp != null && resp.Success)
        {
            // Success returns true even when no State came back.
            if (resp.State != null) StateApplier.ApplyItemStorage(resp.State);
            return true;
        }
        // A null reply gives a null Reason, so no message is shown.
        if (!string.IsNullOrEmpty(resp?.Reason))
            Feedback.Emit(FeedbackEvent.Fail, "合成旗", resp.Reason);
        return false;
    }
}
