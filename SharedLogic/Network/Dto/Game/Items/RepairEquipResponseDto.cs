/*
 * Repair reply where Repaired is separate from Success, with optional inventory and wallet
 * snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RepairEquipResponseDto
{
    public bool Success { get; set; }
    public bool Repaired { get; set; }
    public string? Message { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
