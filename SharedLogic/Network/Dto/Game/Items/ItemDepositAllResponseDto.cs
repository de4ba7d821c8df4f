/*
 * Deposit-all result: success, reason, the moved count and optional storage state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemDepositAllResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int MovedCount { get; set; }
    public ItemStorageStateDto? State { get; set; }
}
