/*
 * Lean craft reply with no reason: only success, plus an optional inventory and wallet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipCraftExResponseDto
{
    public bool Success { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
