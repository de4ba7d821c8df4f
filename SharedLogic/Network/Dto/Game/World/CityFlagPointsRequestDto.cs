/*
 * Point list request naming an item by slot reference.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CityFlagPointsRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
}
