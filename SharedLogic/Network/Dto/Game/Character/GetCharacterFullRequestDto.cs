/*
 * Asks for the full snapshot of one character by long id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GetCharacterFullRequestDto
{
    public long CharacterId { get; set; }
}
