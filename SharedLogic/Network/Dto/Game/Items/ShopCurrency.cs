/*
 * Shop currencies with implicit values 0, 1 and 2 in declaration order.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum ShopCurrency
{
    Silver,
    Xianyu,
    HunYu,
}
