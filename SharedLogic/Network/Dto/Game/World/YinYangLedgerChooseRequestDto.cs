/*
 * Request carrying a hunt id and a choice string for that ledger.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class YinYangLedgerChooseRequestDto
{
    public string? HuntId { get; set; }
    public string? Choice { get; set; }
}
