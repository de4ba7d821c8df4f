/*
 * Asks to grant a character a mount of a shape id, with a name and a main attribute string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantMountRequestDto
{
    public long CharacterId { get; set; }
    public int ShapeId { get; set; }
    public string Name { get; set; } = "";
    public string MainAttribute { get; set; } = "";
}
