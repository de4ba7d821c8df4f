/*
 * Purchase reply with Silver and Xianyu amounts and an optional inventory snapshot.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketBuyResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long Silver { get; set; }
    public long Xianyu { get; set; }
    public InventoryDto? Inventory { get; set; }
}
