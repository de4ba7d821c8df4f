/*
 * Retrieve reply with an optional inventory snapshot and failure reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketRetrieveResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public InventoryDto? Inventory { get; set; }
}
