/*
 * Purchase reply with a currency balance and an optional bag state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ShopBuyResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public long Balance { get; set; }
    public ItemStorageStateDto? Bag { get; set; }
}
