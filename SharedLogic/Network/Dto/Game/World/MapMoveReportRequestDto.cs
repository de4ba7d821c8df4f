/*
 * Client report of its position and nav layer on a map, with a switch that can ask for a map
 * transition.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapMoveReportRequestDto
{
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int NavLayer { get; set; }
    public long InstanceOwnerId { get; set; }
    public bool RequestMapTransition { get; set; }
}
