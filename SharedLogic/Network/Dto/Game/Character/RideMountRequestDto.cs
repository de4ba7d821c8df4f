/*
 * Sets a character's ridden mount; MountId is nullable and may be left out.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RideMountRequestDto
{
    public long CharacterId { get; set; }
    public long? MountId { get; set; }
}
