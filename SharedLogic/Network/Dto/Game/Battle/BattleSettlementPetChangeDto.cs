/*
 * Carries one pet's change after a battle: its level, whether it died, the experience it gained,
 * and its lifespan and loyalty before and after.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementPetChangeDto
{
    public string? Name { get; set; }
    public int Level { get; set; }
    public bool Died { get; set; }
    public long ExpGained { get; set; }
    public int LifespanBefore { get; set; }
    public int LifespanAfter { get; set; }
    public int LoyaltyBefore { get; set; }
    public int LoyaltyAfter { get; set; }
}
