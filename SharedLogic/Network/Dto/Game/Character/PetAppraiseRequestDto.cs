/*
 * Asks to appraise the pet with the given id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAppraiseRequestDto
{
    public long PetId { get; set; }
}
