/*
 * Identify-all result: success, reason, the count identified and an optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class IdentifyAllResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int IdentifiedCount { get; set; }
    public InventoryDto? Inventory { get; set; }
}
