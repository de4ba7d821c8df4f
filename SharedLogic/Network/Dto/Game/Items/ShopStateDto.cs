/*
 * Shop snapshot with priced items that start as an empty list; Currency is a string, not a
 * ShopCurrency value, and this type does no mapping between them.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ShopStateDto
{
    public string? ShopId { get; set; }
    /// <summary>Currency code: "silver", "xianyu" or "hunyu".</summary>
    public string? Currency { get; set; }
    public long Balance { get; set; }
    public List<ShopStateItemDto> Items { get; set; } = new();
}

public class ShopStateItemDto
{
    public int ItemId { get; set; }
    public string Name { get; set; } = "";
    public long Price { get; set; }
}
