/*
 * Selling rules: a level gate (CanListByLevel and its reason, with the int MinPartyAvgLevel set
 * against the fractional PartyAvgLevel), listing caps for items and pets, min and max prices and
 * listing days for each coin, and per-slot and per-pet listability rules.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketSellCatalogResponseDto
{
    public bool Success { get; set; }
    public bool CanListByLevel { get; set; }
    public string? LevelGateReason { get; set; }
    public int MinPartyAvgLevel { get; set; }
    public double PartyAvgLevel { get; set; }
    public int ItemListingCap { get; set; }
    public int PetListingCap { get; set; }
    public long SilverMinPrice { get; set; }
    public long SilverMaxPrice { get; set; }
    public int SilverDurationDays { get; set; }
    public long XianyuMinPrice { get; set; }
    public long XianyuMaxPrice { get; set; }
    public int XianyuDurationDays { get; set; }
    public string? TemplateKind { get; set; }
    public int? TemplateSlot { get; set; }
    public List<MarketSellSlotRuleDto>? SlotRules { get; set; }
    public List<MarketSellPetRuleDto>? PetRules { get; set; }
}
