/*
 * Sell catalog query; its only input is a character id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketSellCatalogRequestDto
{
    public long CharacterId { get; set; }
}
