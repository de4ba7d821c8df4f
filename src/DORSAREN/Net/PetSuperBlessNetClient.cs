/*
 * Sends pet super-bless actions and dew-craft requests and returns their reply DTOs without
 * throwing. The bless methods pick an action string and slot index for SendBlessOpWithStatusAsync,
 * and the dew methods share CraftDewWithStatusAsync. Both workers send with a 6000 ms timeout and
 * apply the inventory carried in the reply; the dew worker also applies the wallet. They turn a
 * closed connection, a missing reply or an exception into a Success=false DTO with a Reason. The
 * WithStatus variants also return RequestFailed, which is true only for those locally built
 * failures; the plain variants drop it.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>宠物超级祝福 / 灵露炼制 共用此客户端,统一 Apply Inventory.</summary>
public static class PetSuperBlessNetClient
{
    public static Task<PetSuperBlessOpResponseDto> QueryAsync(long petId)
        => SendBlessOpAsync(petId, "query", 0);

    public static Task<PetSuperBlessOpResponseDto> ToggleLockAsync(long petId, int slotIndex)
        => SendBlessOpAsync(petId, "toggle_lock", slotIndex);

    /// <summary>
    /// RollAsync and RollWithStatusAsync send the same request. Use the latter when a caller must
    /// tell a server refusal (RequestFailed false, Success false) from a request that got no reply.
    /// </summary>
    public static Task<PetSuperBlessOpResponseDto> RollAsync(long petId, string? clientOpId = null)
        => SendBlessOpAsync(petId, "roll", 0, clientOpId);

    public static Task<(PetSuperBlessOpResponseDto Response, bool RequestFailed)> RollWithStatusAsync(
        long petId,
        string clientOpId)
        => SendBlessOpWithStatusAsync(petId, "roll", 0, clientOpId);

    public static Task<PetSuperBlessOpResponseDto> SaveAsync(long petId)
        => SendBlessOpAsync(petId, "save", 0);

    public static Task<PetSuperBlessOpResponseDto> DiscardAsync(long petId)
        => SendBlessOpAsync(petId, "discard", 0);

    private static async Task<PetSuperBlessOpResponseDto> SendBlessOpAsync(
        long petId,
        string action,
        int slotIndex,
        string? clientOpId = null)
    {
        // Only the DTO is kept, so a caller can tell a server refusal from a timeout only by
        // Reason.
        var result = await SendBlessOpWithStatusAsync(petId, action, slotIndex, clientOpId);
        return result.Response;
    }

    private static async Task<(PetSuperBlessOpResponseDto Response, bool RequestFailed)> SendBlessOpWithStatusAsync(
        long petId,
        string action,
        int slotIndex,
        string? clientOpId = null)
    {
        var net = NetworkAutoload.Instance;
        // A null instance or closed connection returns at once, without the reconnect attempt
        // PetStorageOpsClient makes.
        if (net == null || !net.IsOpen)
            return (new PetSuperBlessOpResponseDto { Success = false, PetId = petId, Reason = "未连接服务器(先登录)" }, true);

        try
        {
            var resp = await net.SendRequestAsync<PetSuperBlessOpRequestDto, PetSuperBlessOpResponseDto>(
                "pet_super_bless_op_request",
                new PetSuperBlessOpRequestDto
                {
                    PetId = petId,
                    Action = action,
                    SlotIndex = slotIndex,
                    ClientOpId = clientOpId,
                },
                timeoutMs: 6000);

            if (resp == null)
                return (new PetSuperBlessOpResponseDto { Success = false, PetId = petId, Reason = "请求超时" }, true);

            // Inventory is applied whenever present, including on replies where Success is false.
            if (resp.Inventory != null)
                StateApplier.ApplyInventory(resp.Inventory);
            return (resp, false);
        }
        catch (Exception ex)
        {
            // Any exception while sending is logged, and its message becomes Reason, so callers
            // get a failure DTO instead of an exception.
            GameLog.W("[PetSuperBlessNetClient] " + action + " 异常 pet=" + petId + ": " + ex.Message);
            return (new PetSuperBlessOpResponseDto { Success = false, PetId = petId, Reason = ex.Message }, true);
        }
    }

    // =========================================================================
    // 灵露炼制
    // =========================================================================

    public static Task<PetDewCraftResponseDto> QueryDewCraftAsync()
        => CraftDewAsync(count: 0); // count=0 表示查询

    public static async Task<PetDewCraftResponseDto> CraftDewAsync(
        int count,
        string? clientOpId = null)
    {
        var result = await CraftDewWithStatusAsync(count, clientOpId);
        return result.Response;
    }

    public static async Task<(PetDewCraftResponseDto Response, bool RequestFailed)> CraftDewWithStatusAsync(
        int count,
        string? clientOpId)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return (new PetDewCraftResponseDto { Success = false, Reason = "未连接服务器(先登录)" }, true);

        try
        {
            var resp = await net.SendRequestAsync<PetDewCraftRequestDto, PetDewCraftResponseDto>(
                "pet_dew_craft_request",
                new PetDewCraftRequestDto
                {
                    Count = count,
                    ClientOpId = clientOpId
                },
                timeoutMs: 6000);

            if (resp == null)
                return (new PetDewCraftResponseDto { Success = false, Reason = "请求超时" }, true);

            // Inventory and wallet are each applied when present, before the reply is returned,
            // whatever its Success.
            if (resp.Inventory != null) StateApplier.ApplyInventory(resp.Inventory);
            if (resp.Wallet    != null) StateApplier.ApplyWallet(resp.Wallet);
            return (resp, false);
        }
        catch (Exception ex)
        {
            GameLog.W("[PetSuperBlessNetClient] CraftDew count=" + count + " 异常: " + ex.Message);
            return (new PetDewCraftResponseDto { Success = false, Reason = ex.Message }, true);
        }
    }
}
