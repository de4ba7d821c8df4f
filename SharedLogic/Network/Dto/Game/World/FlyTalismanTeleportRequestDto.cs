/*
 * Teleport request that uses the item in Slot to reach the city at CityIndex.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FlyTalismanTeleportRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
    public int CityIndex { get; set; }
}
