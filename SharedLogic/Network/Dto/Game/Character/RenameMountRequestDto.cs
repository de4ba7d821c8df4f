/*
 * Sets a new Name for one mount of a character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RenameMountRequestDto
{
    public long CharacterId { get; set; }
    public long MountId { get; set; }
    public string Name { get; set; } = "";
}
