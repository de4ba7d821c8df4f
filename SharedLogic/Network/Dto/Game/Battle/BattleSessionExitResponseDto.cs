/*
 * Exit reply: success, optional reason, and nullable settlement and character results.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionExitResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public BattleSettlementSummaryDto? Settlement { get; set; }
    public List<BattleCharResultDto>? UpdatedCharacters { get; set; }
}
