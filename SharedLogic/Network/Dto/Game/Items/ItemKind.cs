/*
 * Three explicit values counted from 0: equipment, consumable and material.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>MarketListingDto.ItemKind values.</summary>
public enum ItemKind
{
    Equipment = 0,
    Consumable = 1,
    Material = 2,
}
