/*
 * Names a character, a mount, an item uid and a count for a goodwill feeding request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class FeedMountGoodwillRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public long ItemUid { get; set; }
    public int Count { get; set; }
}
