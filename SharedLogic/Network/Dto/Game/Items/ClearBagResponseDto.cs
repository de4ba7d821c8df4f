/*
 * Result of clearing the bag: success, an optional reason, the count cleared and an optional
 * inventory snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ClearBagResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public int ClearedCount { get; set; }
    public InventoryDto? Inventory { get; set; }
}
