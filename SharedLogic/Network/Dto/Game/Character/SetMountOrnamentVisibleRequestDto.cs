/*
 * Carries a mount and a HideOrnament flag, whose sense is the reverse of Visible in the cute-pet
 * request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetMountOrnamentVisibleRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public bool HideOrnament { get; set; }
}
