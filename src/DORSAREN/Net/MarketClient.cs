/*
 * Runs each market action as one request and response over NetworkAutoload, acting for the first
 * character in ClientStore. Pet lists and browse results feed their model bindings and views into
 * BaseModelHd before they are returned, so callers can render the models they contain. Listing an
 * item, buying and retrieving apply any returned inventory to ClientStore and show the server's
 * reason through Feedback. The action calls go through Net(), which notifies the player when
 * offline, while the pet-list, close, fee-preview and catalog calls check the connection
 * themselves without any notice; the last three also catch exceptions.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

/// <summary>市场网络请求 + 响应处理。</summary>
public static class MarketClient
{
    /// <summary>
    /// Yields the Id of the first character, or 0 when the store is missing or has no characters.
    /// The action requests send this value without checking it, while ListLeaderPetsAsync refuses
    /// to send when it is 0 or below.
    /// </summary>
    public static long LeaderId()
    {
        var chars = ClientStore.Instance?.Characters;
        return chars is { Count: > 0 } ? chars[0].Id : 0L;
    }

    /// <summary>
    /// Returns the connection only when it exists and is open. Otherwise it shows a notice and
    /// returns null, and callers then return null or false instead of sending. When the connection
    /// exists but is closed, it also calls EnsureReconnect so a later retry can succeed.
    /// </summary>
    static NetworkAutoload Net()
    {
        var net = NetworkAutoload.Instance;
        if (net == null) { Feedback.Emit(FeedbackEvent.Notify, "操作失败", "网络未就绪"); return null; }
        if (!net.IsOpen) { net.EnsureReconnect(); Feedback.Emit(FeedbackEvent.Notify, "未连接服务器", "正在自动重连,请稍后再试"); return null; }
        return net;
    }

    /// <summary>拉队首角色宠物列表(不含存放),供上架选宠 / 下架重建。</summary>
    public static async Task<ListPetsResponseDto> ListLeaderPetsAsync()
    {
        var net = NetworkAutoload.Instance;
        var lid = LeaderId();
        // Gives up silently, unlike Net(): no notice and no reconnect, just null.
        if (net == null || !net.IsOpen || lid <= 0) return null;
        var resp = await net.SendRequestAsync<ListPetsRequestDto, ListPetsResponseDto>(
            "list_pets_request", new ListPetsRequestDto { CharacterId = lid, IncludeStorage = false });
        if (resp != null)
        {
            // Registers the bindings, each pet's view and its model alias with BaseModelHd so the
            // returned pets can be displayed; a null Pets list skips the per-pet step.
            BaseModelHd.Ingest(resp.ModelBindings);
            if (resp.Pets != null)
                foreach (var it in resp.Pets) { BaseModelHd.IngestView(it.ModelView); BaseModelHd.RegisterEntityAlias(it.Model, it.ModelView); }
        }
        return resp;
    }

    /// <summary>
    /// Each filter field is copied into the request as it stands, including any fields left unset.
    /// </summary>
    public static async Task<MarketBrowseResponseDto> BrowseAsync(int category, int page,
        MarketSearchFilter filter = default)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<MarketBrowseRequestDto, MarketBrowseResponseDto>(
            "market_browse_request", new MarketBrowseRequestDto
            {
                Category = category, Page = page,
                NameLike = filter.NameLike,
                LevelMin = filter.LevelMin, LevelMax = filter.LevelMax,
                PriceMin = filter.PriceMin, PriceMax = filter.PriceMax,
                ItemKind = filter.ItemKind, CoinFilter = filter.CoinFilter,
                SlotsMin = filter.SlotsMin, SlotsMax = filter.SlotsMax,
                SkillNumMin = filter.SkillNumMin, SkillNumMax = filter.SkillNumMax,
            });
        if (resp != null)
        {
            BaseModelHd.Ingest(resp.ModelBindings);
            if (resp.Listings != null)
                foreach (var l in resp.Listings)
                {
                    BaseModelHd.IngestView(l.ModelView);
                    // IngestView is called even when PetDetail is null, in which case it receives
                    // null.
                    BaseModelHd.IngestView(l.PetDetail?.ModelView);
                    if (l.PetDetail != null)
                        BaseModelHd.RegisterEntityAlias(l.PetDetail.Model, l.PetDetail.ModelView ?? l.ModelView);
                }
        }
        return resp;
    }

    /// <summary>
    /// quantity defaults to 0 and is sent unchanged, unlike PreviewFeeAsync, which raises it to at
    /// least 1.
    /// </summary>
    public static async Task<MarketListItemResponseDto> ListItemAsync(int pageIndex, int slotIndex, int coin, long price, int quantity = 0)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<MarketListItemRequestDto, MarketListItemResponseDto>(
            "market_list_item_request", new MarketListItemRequestDto
            {
                CharacterId = LeaderId(), PageIndex = pageIndex, SlotIndex = slotIndex,
                Coin = coin, Price = price, Quantity = quantity,
            });
        // Applies the returned slots to ClientStore so the local inventory follows the server
        // after the listing.
        if (resp?.Inventory != null) ClientStore.Instance?.ApplyInventory(resp.Inventory.Slots);
        // A null response counts as a failure; EmitResult shows nothing unless a reason is
        // present.
        EmitResult(resp?.Success ?? false, "上架", resp?.Reason);
        return resp;
    }

    /// <summary>
    /// Unlike the item calls, no inventory is applied from this response.
    /// </summary>
    public static async Task<MarketListPetResponseDto> ListPetAsync(long petId, int coin, long price)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<MarketListPetRequestDto, MarketListPetResponseDto>(
            "market_list_pet_request", new MarketListPetRequestDto
            {
                CharacterId = LeaderId(), PetId = petId, Coin = coin, Price = price,
            });
        EmitResult(resp?.Success ?? false, "上架", resp?.Reason);
        return resp;
    }

    public static async Task<MarketBuyResponseDto> BuyAsync(long listingId, int quantity = 1)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<MarketBuyRequestDto, MarketBuyResponseDto>(
            "market_buy_request", new MarketBuyRequestDto { CharacterId = LeaderId(), ListingId = listingId, Quantity = quantity });
        if (resp?.Inventory != null) ClientStore.Instance?.ApplyInventory(resp.Inventory.Slots);
        EmitResult(resp?.Success ?? false, "购买", resp?.Reason);
        return resp;
    }

    public static async Task<MarketRetrieveResponseDto> RetrieveAsync(long listingId)
    {
        var net = Net(); if (net == null) return null;
        var resp = await net.SendRequestAsync<MarketRetrieveRequestDto, MarketRetrieveResponseDto>(
            "market_retrieve_request", new MarketRetrieveRequestDto { CharacterId = LeaderId(), ListingId = listingId });
        if (resp?.Inventory != null) ClientStore.Instance?.ApplyInventory(resp.Inventory.Slots);
        EmitResult(resp?.Success ?? false, "取回", resp?.Reason);
        return resp;
    }

    /// <summary>关闭市场面板:通知服务端清除该玩家的页面订阅(防后台 market_update_push)。失败静默。</summary>
    public static async Task ClosedAsync()
    {
        // Skips the request when offline and swallows any exception, so closing the panel never
        // fails because of the network.
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return;
        try
        {
            await net.SendRequestAsync<MarketClosedRequestDto, MarketClosedResponseDto>(
                "market_closed_request", new MarketClosedRequestDto());
        }
        catch { /* 尽力而为:断线/超时都无所谓 */ }
    }

    /// <summary>
    /// Does nothing when NetworkAutoload.Instance is null.
    /// </summary>
    public static void RegisterUpdatePush(Action<MarketUpdatePushDto> callback)
        => NetworkAutoload.Instance?.RegisterPushHandler<MarketUpdatePushDto>("market_update_push", callback);

    /// <summary>上架费预览。网络不可用或请求异常时返回 Success = false 的结果(Reason 说明原因)。</summary>
    public static async Task<MarketFeePreviewResponseDto> PreviewFeeAsync(int coin, long unitPrice, int quantity, long requestSeq)
    {
        var net = NetworkAutoload.Instance;
        // Failures come back as a response with Success false rather than null, and carry
        // requestSeq back so the caller can match the result to its request.
        if (net == null || !net.IsOpen) return new MarketFeePreviewResponseDto { Success = false, RequestSeq = requestSeq, Reason = "未连接服务器" };
        try
        {
            return await net.SendRequestAsync<MarketFeePreviewRequestDto, MarketFeePreviewResponseDto>(
                "market_fee_preview_request", new MarketFeePreviewRequestDto
                {
                    Coin = coin, UnitPrice = unitPrice, Quantity = Math.Max(1, quantity), RequestSeq = requestSeq,
                });
        }
        catch (Exception ex) { return new MarketFeePreviewResponseDto { Success = false, RequestSeq = requestSeq, Reason = ex.Message }; }
    }

    /// <summary>可上架物品目录。网络不可用或请求异常时返回 null。</summary>
    public static async Task<MarketSellCatalogResponseDto> GetSellCatalogAsync(long characterId)
    {
        // Uses the characterId passed in rather than LeaderId(). Being offline or an exception
        // both yield null.
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen) return null;
        try
        {
            return await net.SendRequestAsync<MarketSellCatalogRequestDto, MarketSellCatalogResponseDto>(
                "market_sell_catalog_request", new MarketSellCatalogRequestDto { CharacterId = characterId });
        }
        catch { return null; }
    }

    /// <summary>
    /// Shows Success or Fail feedback only when the reason is non-empty; a successful purchase with
    /// an empty reason shows nothing.
    /// </summary>
    static void EmitResult(bool ok, string title, string reason)
    {
        if (string.IsNullOrEmpty(reason)) return;
        Feedback.Emit(ok ? FeedbackEvent.Success : FeedbackEvent.Fail, title, reason);
    }
}
