/*
 * Grant result with success, reason, the granted count and an optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantEquipmentResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int GrantedCount { get; set; }
    public InventoryDto? Inventory { get; set; }
}
