/*
 * Asks for the title list of one character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleListRequestDto
{
    public long CharacterId { get; set; }
}
