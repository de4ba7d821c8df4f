/*
 * Shop query naming the shop; ShopId defaults to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ShopQueryRequestDto
{
    public string ShopId { get; set; } = "";
}
