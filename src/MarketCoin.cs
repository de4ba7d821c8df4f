/// <summary>市场挂单币种；整数值即协议里的 coin（0=银两 1=元宝）。</summary>
public enum MarketCoin
{
    Silver = 0,
    Yuanbao = 1,
}
