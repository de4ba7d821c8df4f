/*
 * Gives a character's cute pet a new Name, which starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RenameCutePetRequestDto
{
    public long CharacterId { get; set; }
    public string Name { get; set; } = "";
}
