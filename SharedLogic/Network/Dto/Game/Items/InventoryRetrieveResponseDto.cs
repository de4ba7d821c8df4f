/*
 * Has no success flag; only an optional reason and an optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class InventoryRetrieveResponseDto
{
    public string? Reason { get; set; }
    public InventoryDto? Inventory { get; set; }
}
