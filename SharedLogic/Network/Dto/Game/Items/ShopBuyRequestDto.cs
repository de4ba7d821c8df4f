/*
 * Shop purchase request: shop id, item id and count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ShopBuyRequestDto
{
    public string ShopId { get; set; } = "";
    public int ItemId { get; set; }
    public int Count { get; set; }
}
