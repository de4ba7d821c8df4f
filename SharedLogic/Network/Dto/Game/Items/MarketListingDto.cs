/*
 * One market entry: Category takes ListingCategory codes (0 item, 1 pet), Price is paired with a
 * Coin code, PetDetail and ModelView are optional extras, and ExpireAtUnix holds the expiry as a
 * Unix time count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketListingDto
{
    public ModelEntityViewDto? ModelView { get; set; }
    public long Id { get; set; }
    public int Category { get; set; }
    public int ItemKind { get; set; }
    public int ItemId { get; set; }
    public long Uid { get; set; }
    public int ItemCount { get; set; }
    public string? InstanceData { get; set; }
    public string DisplayName { get; set; } = "";
    public string? Model { get; set; }
    public int Level { get; set; }
    public int Coin { get; set; }
    public long Price { get; set; }
    public bool IsMine { get; set; }
    public string? SellerName { get; set; }
    public long SellerAccountId { get; set; }
    public long ExpireAtUnix { get; set; }
    public PetListItemDto? PetDetail { get; set; }
}
