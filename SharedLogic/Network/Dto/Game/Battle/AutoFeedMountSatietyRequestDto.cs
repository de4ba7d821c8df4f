/*
 * Asks to feed a character's mount up to a target satiety value.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoFeedMountSatietyRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public int TargetSatiety { get; set; }
}
