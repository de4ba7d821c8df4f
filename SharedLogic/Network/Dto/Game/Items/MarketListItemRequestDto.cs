/*
 * Listing request for an inventory item located by PageIndex and SlotIndex, with quantity, coin
 * code and price.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListItemRequestDto
{
    public long CharacterId { get; set; }
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public int Quantity { get; set; }
    public int Coin { get; set; }
    public long Price { get; set; }
}
