/*
 * Goodwill feeding result: Success or Reason, the mount, and the goodwill gained as an int.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FeedMountGoodwillResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public MountInfoDto? Mount { get; set; }
    public int GoodwillGained { get; set; }
}
