/*
 * Asks to set a character's mount main attribute, named by a string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ChangeMountMainAttrRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public string MainAttribute { get; set; } = "";
}
