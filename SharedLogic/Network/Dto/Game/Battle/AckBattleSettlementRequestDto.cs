/*
 * Acknowledges a battle settlement by BattleId, which defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AckBattleSettlementRequestDto
{
    public string BattleId { get; set; } = "";
}
