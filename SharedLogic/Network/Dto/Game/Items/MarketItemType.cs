/*
 * Market entry kinds with implicit values Item = 0 and Pet = 1, the same numbers as
 * ListingCategory.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum MarketItemType
{
    Item,
    Pet,
}
