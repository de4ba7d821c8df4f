/*
 * Replies to a settlement acknowledgement with Success, an optional Reason, the numeric
 * SettlementStatus code and an optional settlement summary.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AckBattleSettlementResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    /// <summary>Same codes as <see cref="BattleSettlementSummaryDto.SettlementStatus"/>; 3 = acknowledged.</summary>
    public int SettlementStatus { get; set; }
    public BattleSettlementSummaryDto? Settlement { get; set; }
}
