/*
 * Rack reply: success and reason, then optional rack state, character and inventory snapshots, any
 * of which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipmentRackResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public EquipmentRackStateDto? State { get; set; }
    public CharacterDto? Character { get; set; }
    public InventoryDto? Inventory { get; set; }
}
