/*
 * Result of using an item on a pet: success and reason, NeedPick with a Skills list,
 * NeedConflictConfirm, an optional inventory and SoulName, an Sfx string that starts empty, and
 * PetDestroyed.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetUseItemResponseDto
{
    public bool NeedPick { get; set; }
    public List<string> Skills { get; set; } = new();
    public bool NeedConflictConfirm { get; set; }
    public string? Reason { get; set; }
    public bool Success { get; set; }
    public InventoryDto? Inventory { get; set; }
    public string? SoulName { get; set; }
    public string Sfx { get; set; } = "";
    public bool PetDestroyed { get; set; }
}
