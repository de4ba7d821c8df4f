/*
 * Item listing result: the shared MarketOpResultDto fields plus an optional inventory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListItemResponseDto : MarketOpResultDto
{
    public InventoryDto? Inventory { get; set; }
}
