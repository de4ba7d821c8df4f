/*
 * Asks for a pending settlement; BattleId is optional and may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetLatestPendingSettlementRequestDto
{
    public string? BattleId { get; set; }
}
