/*
 * Points to add to each of the five attributes of one pet.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAllocateAttrRequestDto
{
    public long PetId { get; set; }
    public int Constitution { get; set; }
    public int Magic { get; set; }
    public int Strength { get; set; }
    public int Stamina { get; set; }
    public int Agility { get; set; }
}
