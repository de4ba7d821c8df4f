/*
 * Buy request naming a character, a listing and a quantity.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketBuyRequestDto
{
    public long CharacterId { get; set; }
    public long ListingId { get; set; }
    public int Quantity { get; set; }
}
