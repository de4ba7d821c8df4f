/*
 * Sends pet storage, active-pet, page-purchase and carry-expansion requests through the network
 * autoload, and turns each reply into store updates plus user feedback. Every public operation
 * first calls Net(). When Net() yields null, the operation returns false, 0 or null without
 * sending anything. On a successful reply, the storage state is handed to StateApplier before the
 * success message; some calls also pass on wallet and character state. Failures emit only the
 * reply's Reason. Page purchases also keep a lock-guarded, per-session map from target page and
 * cost to a request id, so a retried purchase reuses its id until a reply arrives.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>
/// 仓库 / 参战宠 的网络客户端。
///
///   1) 走 <see cref="NetworkAutoload.SendRequestAsync{TReq,TResp}"/>(WS 请求/响应关联,5s 超时)
///   2) 响应里附带 <see cref="PetStorageStateDto"/> 时,由 <see cref="StateApplier.ApplyPetStorage"/>
///      统一写 <see cref="ClientStore.PetStorage"/>(状态真相显式落盘);
///   3) 错误内嵌于 Response.Success / Reason,客户端 Panel 显示文案(不抛异常)。
/// </summary>
public static class PetStorageOpsClient
{
    /// <summary>
    /// 成功 / 失败 / 提示 统一走 Feedback.Emit;文案为空时不发。
    /// </summary>
    private static void Ok(string title, string msg, string? sound = null)
    {
        if (string.IsNullOrEmpty(msg)) return;
        Feedback.Emit(FeedbackEvent.Success, title, msg, sound);
    }
    /// <summary>
    /// Err and Toast follow the same empty-text rule as Ok, so a null Reason from a missing or
    /// failed reply produces no message.
    /// </summary>
    private static void Err(string title, string msg, string? sound = null)
    {
        if (string.IsNullOrEmpty(msg)) return;
        Feedback.Emit(FeedbackEvent.Fail, title, msg, sound);
    }
    private static void Toast(string title, string msg)
    {
        if (string.IsNullOrEmpty(msg)) return;
        Feedback.Emit(FeedbackEvent.Notify, title, msg);
    }

    /// <summary>
    /// Returns the autoload only when it exists and its connection is open. Otherwise it shows a
    /// Notify toast and returns null, which callers treat as a failed operation.
    /// </summary>
    private static NetworkAutoload? Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null)
        {
            Toast("操作失败", "网络未就绪");
            return null;
        }
        if (!net.IsOpen)
        {
            // 连接瞬断时不报"未登录",改为"正在重连"+ 主动 EnsureReconnect。
            net.EnsureReconnect();
            Toast("未连接服务器", "正在自动重连,请稍后再试");
            return null;
        }
        return net;
    }

    // =========================================================================
    // 仓库
    // =========================================================================

    /// <summary>拉取仓库状态,写入 ClientStore.PetStorage。</summary>
    public static async Task<bool> QueryAsync()
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<PetStorageQueryRequestDto, PetStorageQueryResponseDto>(
            "pet_storage_query_request",
            new PetStorageQueryRequestDto());

        // A null reply and a Success=false reply both reach Err. For null, resp?.Reason is null,
        // so no message is shown.
        if (resp != null && resp.Success)
        {
            StateApplier.ApplyPetStorage(resp.State);
            return true;
        }
        Err("仓库查询失败", resp?.Reason);
        return false;
    }

    /// <summary>宠物入库。<paramref name="pageIndex"/> 传仓库当前页号(1-based)。</summary>
    public static async Task<bool> StoreAsync(long characterId, long petId, int pageIndex)
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<PetStoreRequestDto, PetStoreResponseDto>(
            "pet_store_request",
            new PetStoreRequestDto { CharacterId = characterId, PetId = petId, PageIndex = pageIndex });

        if (resp != null && resp.Success)
        {
            StateApplier.ApplyPetStorage(resp.State);
            // The success text is built from the arguments, not the reply; the third argument is
            // the sound name passed on to Feedback.Emit.
            Ok("存入仓库", $"pet={petId} → 页 {pageIndex}", "放下");
            return true;
        }
        Err("存入失败", resp?.Reason);
        return false;
    }

    /// <summary>宠物出库。<paramref name="pageIndex"/> 传前端当前展示的仓库页(1-based,1=第 1 页)。</summary>
    public static async Task<bool> WithdrawAsync(long characterId, long petId, int pageIndex)
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<PetWithdrawRequestDto, PetWithdrawResponseDto>(
            "pet_withdraw_request",
            new PetWithdrawRequestDto { CharacterId = characterId, PetId = petId, PageIndex = pageIndex });

        if (resp != null && resp.Success)
        {
            StateApplier.ApplyPetStorage(resp.State);
            Ok("取出仓库", $"pet={petId} ← 页 {pageIndex}", "拿起");
            return true;
        }
        Err("取出失败", resp?.Reason);
        return false;
    }

    // =========================================================================
    // 参战宠
    // =========================================================================

    /// <summary>切换/取消参战宠。petId=null 表示取消参战。</summary>
    public static async Task<bool> SwitchActiveAsync(long characterId, long? petId)
    {
        var net = Net();
        if (net == null) return false;
        var resp = await net.SendRequestAsync<PetSwitchActiveRequestDto, PetSwitchActiveResponseDto>(
            "pet_switch_active_request",
            new PetSwitchActiveRequestDto { CharacterId = characterId, PetId = petId });

        if (resp != null && resp.Success)
        {
            StateApplier.ApplyPetStorage(resp.State);
            Ok("切换参战",
                petId == null ? "取消参战" : $"参战 pet={petId}",
                "切换");
            return true;
        }
        Err("切换参战失败", resp?.Reason);
        return false;
    }

    // =========================================================================
    // 扩页
    // =========================================================================

    /// <summary>
    /// 目标页的扩页成本估算(银两):页号限定在 1..50,每页 200 万,上限 3000 万。
    /// </summary>
    public static long GetExtraPageCostSilver(int targetPageNumber)
    {
        // Example: page 3 costs 2,000,000 × 3 = 6,000,000. At page 15, 2,000,000 × 15 reaches the
        // 30,000,000 cap, so pages 15 to 50 all cost 30,000,000. Page 0 or below is clamped to 1,
        // and page 60 to 50.
        int page = Math.Clamp(targetPageNumber, 1, 50);
        return Math.Min(2000000L * page, 30000000L);
    }

    /// <summary>
    /// 扩下一页仓库。目标页缺省为当前拥有页数 + 1,成本缺省按 <see cref="GetExtraPageCostSilver"/> 估算;
    /// 同一账号下相同目标页与成本复用同一 requestId。成功时应用响应里的仓库与钱包状态。
    /// </summary>
    /// <param name="currentSilver">当前客户端钱包银两。</param>
    /// <returns>成功返回新的拥有页数;失败返回 0,失败原因已由本类提示。</returns>
    public static async Task<int> BuyExtraPageAsync(
        long currentSilver,
        int? expectedTargetPage = null,
        long? expectedCost = null,
        string? requestId = null)
    {
        var net = Net();
        if (net == null) return 0;

        // 读当次登录的 acc/tok,防 await 期间账号切换导致响应状态错写到新账号。
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        // With no store or no storage state, the owned count is taken as 0, so the default target
        // becomes page 1.
        int currentOwnedPages = ClientStore.Instance?.PetStorage?.OwnedPageCount ?? 0;
        int actualTargetPage = expectedTargetPage ?? (currentOwnedPages + 1);
        long actualCost = expectedCost ?? GetExtraPageCostSilver(actualTargetPage);
        // The key joins target page and cost, so a retry with the same target and price finds the
        // same request id, while a changed page or price gets a new one. Example: owning 4 pages
        // with no overrides gives target 5, cost 10,000,000 and key pet_storage:5:10000000.
        string pendingKey = $"pet_storage:{actualTargetPage}:{actualCost}";
        string resolvedRequestId = ResolvePendingBuyPageRequestId(reqAcc, reqTok, pendingKey, requestId);

        var resp = await net.SendRequestAsync<PetBuyExtraPageRequestDto, PetBuyExtraPageResponseDto>(
            "pet_buy_extra_page_request",
            new PetBuyExtraPageRequestDto {
                CurrentSilver = currentSilver,
                RequestId = resolvedRequestId,
                ExpectedTargetPage = actualTargetPage,
                ExpectedCost = actualCost
            });

        // If the account or token changed during the await, the reply is dropped with no state
        // applied and no feedback. The pending id is removed only if the map still belongs to the
        // old session.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            ClearPendingBuyPageRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);
            return 0;
        }

        // A null reply leaves the pending id in place, so calling again with the same target and
        // cost sends the same RequestId as the unanswered request.
        if (resp == null)
        {
            Err("扩页失败", "网络请求超时，请稍后重试");
            return 0;
        }

        // Any real reply, success or refusal, ends the pending entry, so the next attempt for this
        // key gets a fresh id.
        ClearPendingBuyPageRequestId(reqAcc, reqTok, pendingKey, resolvedRequestId);

        if (resp.Success)
        {
            // State and Wallet are optional in the reply and applied only when present; the wallet
            // apply receives the captured session.
            if (resp.State != null)  StateApplier.ApplyPetStorage(resp.State);
            if (resp.Wallet != null) StateApplier.ApplyWallet     (resp.Wallet, reqAcc, reqTok);
            Ok("扩页成功", $"已拥 {resp.NewPageCount} 页 · 扣 {ClassicColorRules.MoneyRich(resp.Cost)} 银两", "硬币");
            return resp.NewPageCount;
        }

        // A refusal may still carry storage state, which is applied before the failure message.
        if (resp.State != null) StateApplier.ApplyPetStorage(resp.State);
        Err("扩页失败", resp.Reason);
        return 0;

    }

    // =========================================================================
    // ExpandPetCarry —— 扩大出战宠物数量
    // =========================================================================

    /// <summary>
    /// 扩大出战宠物携带上限。成功时应用响应里的仓库、钱包与角色状态。
    /// 返回 Success=false 时 Reason 直接可给 toast。
    /// </summary>
    public static async Task<ExpandPetCarryResponseDto?> ExpandPetCarryAsync(long characterId)
    {
        // Returns the reply itself. The result is null when Net() refused or no reply arrived;
        // otherwise it is the DTO, whether or not it succeeded.
        var net = Net();
        if (net == null) return null;

        var resp = await net.SendRequestAsync<ExpandPetCarryRequestDto, ExpandPetCarryResponseDto>(
            "expand_pet_carry_request",
            new ExpandPetCarryRequestDto { CharacterId = characterId });

        if (resp != null && resp.Success)
        {
            if (resp.State != null) StateApplier.ApplyPetStorage(resp.State);
            if (resp.Wallet != null) StateApplier.ApplyWallet(resp.Wallet);
            if (resp.Character != null) StateApplier.ApplyCharacter(resp.Character);
            Ok("扩充成功", resp.Reason ?? $"携带上限已提升至 {resp.CarryLimit}/{resp.MaxCarryLimit}", "硬币");
            return resp;
        }
        // The fallback text means a failure message is shown even for a null reply.
        Err("扩充失败", resp?.Reason ?? "扩充失败");
        return resp;
    }

    /// <summary>
    /// Pending purchase ids belong to one session at a time, the acc/tok pair below; every read and
    /// write of these fields happens under _pendingBuyPageSync.
    /// </summary>
    private static readonly object _pendingBuyPageSync = new();
    private static readonly System.Collections.Generic.Dictionary<string, string> _pendingBuyPageRequestIds =
        new(StringComparer.Ordinal);
    private static long? _pendingBuyPageAcc;
    private static string? _pendingBuyPageTok;

    /// <summary>
    /// Returns the request id to send for key. If the session differs from the one owning the map,
    /// the map is cleared and reassigned, so ids never carry across accounts or tokens. A trimmed
    /// explicit id wins and replaces any stored one. Otherwise a stored non-empty id is reused, or
    /// a new GUID in 32-digit "N" form is stored.
    /// </summary>
    private static string ResolvePendingBuyPageRequestId(
        long? acc,
        string? tok,
        string key,
        string? explicitRequestId)
    {
        lock (_pendingBuyPageSync)
        {
            if (_pendingBuyPageAcc != acc || !string.Equals(_pendingBuyPageTok, tok, StringComparison.Ordinal))
            {
                _pendingBuyPageAcc = acc;
                _pendingBuyPageTok = tok;
                _pendingBuyPageRequestIds.Clear();
            }

            if (!string.IsNullOrWhiteSpace(explicitRequestId))
            {
                string normalized = explicitRequestId.Trim();
                _pendingBuyPageRequestIds[key] = normalized;
                return normalized;
            }

            if (!_pendingBuyPageRequestIds.TryGetValue(key, out string? requestId) || string.IsNullOrEmpty(requestId))
            {
                requestId = Guid.NewGuid().ToString("N");
                _pendingBuyPageRequestIds[key] = requestId;
            }

            return requestId;
        }
    }

    /// <summary>
    /// Removes the entry only when session, key and id all still match. This way a late-finishing
    /// call cannot delete an id that a newer explicit request stored under the same key.
    /// </summary>
    private static void ClearPendingBuyPageRequestId(long? acc, string? tok, string key, string requestId)
    {
        lock (_pendingBuyPageSync)
        {
            if (_pendingBuyPageAcc == acc &&
                string.Equals(_pendingBuyPageTok, tok, StringComparison.Ordinal) &&
                _pendingBuyPageRequestIds.TryGetValue(key, out string? currentRequestId) &&
                string.Equals(currentRequestId, requestId, StringComparison.Ordinal))
            {
                _pendingBuyPageRequestIds.Remove(key);
            }
        }
    }
}
