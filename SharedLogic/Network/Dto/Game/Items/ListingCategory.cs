/*
 * Numeric codes for the int Category fields, so the values must stay 0 and 1.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>MarketListingDto.Category values.</summary>
public enum ListingCategory
{
    Item = 0,
    Pet = 1,
}
