/*
 * Storage expansion result: success, reason, the opened storage page count, the cost as a long,
 * and optional storage state and wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemExpandStorageResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int OpenedStoragePages { get; set; }
    public long Cost { get; set; }
    public ItemStorageStateDto? State { get; set; }
    public WalletDto? Wallet { get; set; }
}
