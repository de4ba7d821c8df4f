/*
 * Listability verdict for one pet id, with an optional reason string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketSellPetRuleDto
{
    public long PetId { get; set; }
    public bool Listable { get; set; }
    public string? Reason { get; set; }
}
