/*
 * Starts a Minglei encounter with a monster at a position on a map.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MingleiEncounterRequestDto
{
    public int MapId { get; set; }
    public long MonsterId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
