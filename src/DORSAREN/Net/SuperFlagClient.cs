/*
 * Wraps the server requests for a bag item's recorded teleport points: listing, adding,
 * overwriting, deleting and teleporting to one. Every public method first goes through Net(), and
 * when that yields null the method returns null or false without sending anything. Each request
 * names the item through the same slot reference built by Slot. A failed reply with a non-empty
 * reason is shown through Feedback. Only a successful teleport changes client state, by applying
 * the returned wallet.
 */
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>「超级合成旗」— 记录点功能。</summary>
public static class SuperFlagClient
{
    /// <summary>
    /// Gives null in two cases: no network instance exists yet, or the connection is not open. In
    /// the second case a reconnect is started, but the current call is still dropped, so the user
    /// has to try again.
    /// </summary>
    private static NetworkAutoload? Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null) { Feedback.Emit(FeedbackEvent.Notify, "超级合成旗", "网络未就绪"); return null; }
        if (!net.IsOpen) { net.EnsureReconnect(); Feedback.Emit(FeedbackEvent.Notify, "超级合成旗", "正在自动重连,请稍后再试"); return null; }
        return net;
    }

    /// <summary>
    /// Kind is always 0 here; only the bag and slot indices change between calls.
    /// </summary>
    private static ItemSlotRefDto Slot(int bagIdx, int slotIdx)
        => new() { Kind = 0, PageOrBagIndex = bagIdx, SlotIndex = slotIdx };

    /// <summary>请求本器物记录点列表。</summary>
    public static async Task<SuperFlagRecordsResponseDto?> QueryRecordsAsync(int bagIdx, int slotIdx)
    {
        var net = Net();
        if (net == null) return null;
        // A null reply is handed back to the caller unchanged and raises no notice; the log line
        // and the reason check both guard against it.
        var resp = await net.SendRequestAsync<SuperFlagRecordsRequestDto, SuperFlagRecordsResponseDto>(
            "super_flag_records_request", new SuperFlagRecordsRequestDto { Slot = Slot(bagIdx, slotIdx) });
        GameLog.D($"[SuperFlag] 记录点 → success={resp?.Success} 记录{resp?.Records?.Count ?? 0}/{resp?.MaxRecords} 成本银{resp?.SilverCost}活{resp?.VitalityCost}");
        if (resp != null && !resp.Success && !string.IsNullOrEmpty(resp.Reason)) Feedback.Emit(FeedbackEvent.Fail, "超级合成旗", resp.Reason);
        return resp;
    }

    /// <summary>记录传送点(场景 + 坐标 + 备注)。</summary>
    public static async Task<SuperFlagAddResponseDto?> AddRecordAsync(int bagIdx, int slotIdx, int scene, int x, int y, string note)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<SuperFlagAddRequestDto, SuperFlagAddResponseDto>(
            "super_flag_add_request",
            new SuperFlagAddRequestDto { Slot = Slot(bagIdx, slotIdx), Scene = scene, X = x, Y = y, Note = note });
        GameLog.D($"[SuperFlag] 记录 场景{scene}({x},{y}) '{note}' → success={resp?.Success} 共{resp?.Records?.Count ?? 0}");
        if (resp != null && !resp.Success && !string.IsNullOrEmpty(resp.Reason)) Feedback.Emit(FeedbackEvent.Fail, "超级合成旗", resp.Reason);
        return resp;
    }

    /// <summary>覆盖第 <paramref name="index"/> 条记录。</summary>
    public static async Task<SuperFlagAddResponseDto?> OverwriteAsync(int bagIdx, int slotIdx, int index, int scene, int x, int y, string note)
    {
        var net = Net();
        if (net == null) return null;
        // Overwrite and delete reuse the add response type, so callers read the updated record
        // list the same way for all three edits.
        var resp = await net.SendRequestAsync<SuperFlagOverwriteRequestDto, SuperFlagAddResponseDto>(
            "super_flag_overwrite_request",
            new SuperFlagOverwriteRequestDto { Slot = Slot(bagIdx, slotIdx), Index = index, Scene = scene, X = x, Y = y, Note = note });
        if (resp != null && !resp.Success && !string.IsNullOrEmpty(resp.Reason)) Feedback.Emit(FeedbackEvent.Fail, "超级合成旗", resp.Reason);
        return resp;
    }

    /// <summary>删除第 <paramref name="index"/> 条记录。</summary>
    public static async Task<SuperFlagAddResponseDto?> DeleteAsync(int bagIdx, int slotIdx, int index)
    {
        var net = Net();
        if (net == null) return null;
        var resp = await net.SendRequestAsync<SuperFlagDeleteRequestDto, SuperFlagAddResponseDto>(
            "super_flag_delete_request",
            new SuperFlagDeleteRequestDto { Slot = Slot(bagIdx, slotIdx), Index = index });
        if (resp != null && !resp.Success && !string.IsNullOrEmpty(resp.Reason)) Feedback.Emit(FeedbackEvent.Fail, "超级合成旗", resp.Reason);
        return resp;
    }

    /// <summary>
    /// Gives true only when the server reports success. An unready network, a null reply and a
    /// refused teleport all give false.
    /// </summary>
    public static async Task<bool> TeleportAsync(int bagIdx, int slotIdx, int recordIndex)
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<SuperFlagTeleportRequestDto, SuperFlagTeleportResponseDto>(
            "super_flag_teleport_request",
            new SuperFlagTeleportRequestDto { Slot = Slot(bagIdx, slotIdx), RecordIndex = recordIndex });
        GameLog.D($"[SuperFlag] 传送 rec={recordIndex} → success={resp?.Success} reason={resp?.Reason}");
        if (resp != null && resp.Success)
        {
            // The wallet from the reply is applied only when both it and the client store exist;
            // if either is missing the update is skipped without notice.
            if (resp.Wallet != null) ClientStore.Instance?.ApplyWallet(resp.Wallet);
            return true;
        }
        // resp! cannot be null here, because for a null resp the reason reads as null and
        // IsNullOrEmpty has already returned true.
        if (!string.IsNullOrEmpty(resp?.Reason)) Feedback.Emit(FeedbackEvent.Fail, "超级合成旗", resp!.Reason);
        return false;
    }
}
