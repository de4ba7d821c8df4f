/*
 * Marks a rectangle of cells as blocked or open, with Rect holding four ints.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformCellPatchDto
{
    public int[] Rect { get; set; } = new int[4];
    public bool Blocked { get; set; }
}
