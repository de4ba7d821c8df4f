/*
 * A world position held as a pair of single-precision floats.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WorldPointDto
{
    public float X { get; set; }
    public float Y { get; set; }
}
