/*
 * Returns one optional settlement summary, plus an optional list of pending settlements of the
 * same summary type.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetLatestPendingSettlementResponseDto
{
    public bool Success { get; set; }
    public BattleSettlementSummaryDto? Settlement { get; set; }
    public List<BattleSettlementSummaryDto>? PendingSettlements { get; set; }
}
