/*
 * Synthesis result: success, reason, and optional inventory and wallet snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GemSynthesizeResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
