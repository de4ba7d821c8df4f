/*
 * Names a character and one of its mounts to release.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReleaseMountRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
}
