/*
 * Describes a shop entry and derives its per-purchase cap and stock-badge visibility from its
 * type, stock, name and item id.
 */
using System.Runtime.InteropServices;

/// <summary>
/// 商品记录；<see cref="MaxPerBuy" /> 为单次购买的数量上限
/// </summary>
public record ShopItem(
	string Id,
	string IconPath,
	string Name,
	long UnitPrice,
	ShopItemType ItemType,
	int? Stock,
    int ItemId = 0)
{
    /// <summary>
    /// Unlimited stackables cap at 9999, limited stackables at current stock (a null Stock gives
    /// 0), and unique or any other type at 1.
    /// </summary>
    public int MaxPerBuy =>
		ItemType switch
		{
			ShopItemType.StackableUnlimited => 9999,
			ShopItemType.StackableLimited => Stock ?? 0,
			ShopItemType.Unique => 1,
			_ => 1
		};

	/// <summary>
	/// 仅有限库存且可叠加的物品显示库存徽标。
	/// </summary>
    public bool ShowStockBadge => ItemType == ShopItemType.StackableLimited &&
                                  ItemBadgeKit.IsStackableItem(Name, ItemId, explicitStackable: ItemType != ShopItemType.Unique);
}
