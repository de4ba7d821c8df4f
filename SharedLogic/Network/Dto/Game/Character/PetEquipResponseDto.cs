/*
 * Equip reply: inventory, accessory flag and colour index, and the pet's slots, items and uid
 * references as JSON strings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetEquipResponseDto
{
    public bool Success { get; set; }
    public InventoryDto? Inventory { get; set; }
    public bool HasAccessory { get; set; }
    public int AccessoryColorIndex { get; set; }
    public string EquipSlotsJson { get; set; } = "";
    public string EquipItemsJson { get; set; } = "";
    public string EquipUidRefsJson { get; set; } = "";
    public string? Reason { get; set; }
}
