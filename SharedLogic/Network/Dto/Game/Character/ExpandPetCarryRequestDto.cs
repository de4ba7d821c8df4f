/*
 * Asks to expand pet carry capacity for one character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExpandPetCarryRequestDto
{
    public long CharacterId { get; set; }
}
