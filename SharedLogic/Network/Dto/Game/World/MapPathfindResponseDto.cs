/*
 * Route result that gives reachability, a reason, and the legs in list order.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPathfindResponseDto
{
    public bool Reachable { get; set; }
    public string? Reason { get; set; }
    public List<MapPathLegDto> Legs { get; set; } = new();
}
