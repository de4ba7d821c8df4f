/*
 * Outcome of a ledger choice: success, reason, the choice and a summary toast text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YinYangLedgerChooseResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Choice { get; set; }
    public string? SummaryToastZh { get; set; }
}
