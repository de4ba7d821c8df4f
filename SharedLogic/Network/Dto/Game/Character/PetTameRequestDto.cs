/*
 * Asks to tame the pet identified by PetId; nothing else is sent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetTameRequestDto
{
    public long PetId { get; set; }
}
