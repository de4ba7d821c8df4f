/*
 * Thin wrappers that query a shop's state and buy items by sending typed requests through
 * NetworkAutoload. Each returns null when there is no network instance, and otherwise returns the
 * response from SendRequestAsync.
 */
using System;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class ShopNet
{
    public static async Task<ShopStateDto?> QueryAsync(string shopId)
    {
        var net = NetworkAutoload.Instance;
        if (net == null) return null;
        return await net.SendRequestAsync<ShopQueryRequestDto, ShopStateDto>(
            "shop_query_request",
            new ShopQueryRequestDto { ShopId = shopId });
    }

    /// <summary>
    /// The shop id, item id and count are passed through as given, with no client-side checks.
    /// </summary>
    public static async Task<ShopBuyResponseDto?> BuyAsync(string shopId, int itemId, int count)
    {
        var net = NetworkAutoload.Instance;
        if (net == null) return null;
        return await net.SendRequestAsync<ShopBuyRequestDto, ShopBuyResponseDto>(
            "shop_buy_request",
            new ShopBuyRequestDto
            {
                ShopId = shopId,
                ItemId = itemId,
                Count = count,
            });
    }
}
