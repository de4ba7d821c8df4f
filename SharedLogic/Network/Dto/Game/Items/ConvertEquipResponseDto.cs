/*
 * Conversion result: success, reason, whether a stone was consumed, and an optional inventory
 * snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ConvertEquipResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public bool ConsumedStone { get; set; }
    public InventoryDto? Inventory { get; set; }
}
