/*
 * Request data carrying an Index, X and Y coordinates, and a Dir.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MoveFurnitureRequestDto
{
    public int Index { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Dir { get; set; }
}
