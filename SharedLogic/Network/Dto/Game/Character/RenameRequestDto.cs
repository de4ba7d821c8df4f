/*
 * Asks to rename character CharacterId to NewName.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RenameRequestDto
{
    public long CharacterId { get; set; }
    public string NewName { get; set; } = "";
}
