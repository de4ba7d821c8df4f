/*
 * Request to take back a listing, named by character id and listing id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketRetrieveRequestDto
{
    public long CharacterId { get; set; }
    public long ListingId { get; set; }
}
