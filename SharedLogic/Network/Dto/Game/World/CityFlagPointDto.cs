/*
 * One flag point: an index and float X and Y.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CityFlagPointDto
{
    public int Index { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}
