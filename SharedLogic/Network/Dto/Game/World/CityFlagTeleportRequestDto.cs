/*
 * Teleport request: item slot reference and index of the chosen point.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CityFlagTeleportRequestDto
{
    public ItemSlotRefDto? Slot { get; set; }
    public int PointIndex { get; set; }
}
