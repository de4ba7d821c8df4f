/*
 * Picks a character's active pet; PetId is nullable, so it may be left out.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSwitchActiveRequestDto
{
    public long CharacterId { get; set; }
    public long? PetId { get; set; }
}
