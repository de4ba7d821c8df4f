/*
 * Equip reply: success, reason, an optional Sfx string, a long Gained amount, and optional
 * character, inventory and wallet snapshots.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipItemResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Sfx { get; set; }
    public long Gained { get; set; }
    public CharacterDto? Character { get; set; }
    public InventoryDto? Inventory { get; set; }
    public WalletDto? Wallet { get; set; }
}
