/*
 * Holds the auto-battle Enabled flag, a plan list that defaults to empty, and an optional active
 * snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoBattleConfigDto
{
    public bool Enabled { get; set; }
    public List<AutoBattlePlanDto>? Plans { get; set; } = new();
    public AutoBattlePlanDto? ActiveSnapshot { get; set; }
}
