/*
 * Furniture operation result; it uses Ok rather than Success, with a reason, furniture JSON and an
 * optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FurnitureOpResponseDto
{
    public bool Ok { get; set; }
    public string? Reason { get; set; }
    public string? FurnitureJson { get; set; }
    public InventoryDto? Inventory { get; set; }
}
