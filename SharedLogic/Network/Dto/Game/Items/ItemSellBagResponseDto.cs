/*
 * Sell result with success, reason, and optional storage state and wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemSellBagResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public ItemStorageStateDto? State { get; set; }
    public WalletDto? Wallet { get; set; }
}
