namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListItemResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public InventoryDto? Inventory { get; set; }
}
