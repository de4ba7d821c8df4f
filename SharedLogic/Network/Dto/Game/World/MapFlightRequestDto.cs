/*
 * Request to start or stop flying at a position on a map.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapFlightRequestDto
{
    public bool Flying { get; set; }
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
