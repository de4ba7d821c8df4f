/*
 * Mount ornament removal request: character id and mount id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UnequipMountOrnamentRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
}
