/// <summary>商店商品库存类型。</summary>
public enum ShopItemType
{
    /// <summary>
    /// First member, value 0, so it is the enum's default.
    /// </summary>
    StackableUnlimited,
    StackableLimited,
    Unique,
}
