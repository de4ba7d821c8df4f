/*
 * Identify result: success, reason, an integer cost, and optional inventory and wallet snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class IdentifyItemResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int Cost { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
