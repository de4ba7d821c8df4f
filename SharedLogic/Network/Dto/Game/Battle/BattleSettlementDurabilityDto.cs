/*
 * One item's durability change as doubles before and after, plus broken and unequip outcomes.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementDurabilityDto
{
    public string? ItemName { get; set; }
    public double DurabilityBefore { get; set; }
    public double DurabilityAfter { get; set; }
    public bool Broken { get; set; }
    public bool UnequippedToBag { get; set; }
    public bool LeftOnBodyBagFull { get; set; }
}
