/*
 * Listing request for a pet by id, with a coin code and price.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListPetRequestDto
{
    public long CharacterId { get; set; }
    public long PetId { get; set; }
    public int Coin { get; set; }
    public long Price { get; set; }
}
