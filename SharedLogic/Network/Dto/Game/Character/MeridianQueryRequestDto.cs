/*
 * Asks for the meridian state of one character by id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MeridianQueryRequestDto
{
    public long CharacterId { get; set; }
}
