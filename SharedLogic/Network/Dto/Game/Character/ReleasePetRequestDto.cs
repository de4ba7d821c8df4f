/*
 * Asks to release the pet identified by PetId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReleasePetRequestDto
{
    public long PetId { get; set; }
}
