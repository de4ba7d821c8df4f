/*
 * Frame indices of one platform action, with optional wait times.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformActionFramesDto
{
    public int[] Frames { get; set; } = Array.Empty<int>();
    public int[]? WaitTimes { get; set; }
}
