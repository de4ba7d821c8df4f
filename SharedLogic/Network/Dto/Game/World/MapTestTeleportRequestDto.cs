/*
 * Test teleport to a map id and integer coordinates.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapTestTeleportRequestDto
{
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
