namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>MarketListingDto.Coin values; 1 is xianyu (jade).</summary>
public enum CoinType
{
    Jade = 1,
}
