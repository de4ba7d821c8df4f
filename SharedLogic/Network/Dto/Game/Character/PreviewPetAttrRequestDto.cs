/*
 * Pet counterpart of the character preview request: five attribute values, with Magic and Stamina
 * in place of Mana and Endurance, and a RequestSeq.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewPetAttrRequestDto
{
    public long PetId { get; set; }
    public int Constitution { get; set; }
    public int Magic { get; set; }
    public int Strength { get; set; }
    public int Stamina { get; set; }
    public int Agility { get; set; }
    public long RequestSeq { get; set; }
}
