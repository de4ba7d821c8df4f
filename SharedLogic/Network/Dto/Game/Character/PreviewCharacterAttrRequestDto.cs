/*
 * Asks for derived character stats under five given attribute values; the response has its own
 * RequestSeq field, which lets a caller pair replies with requests.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewCharacterAttrRequestDto
{
    public long CharacterId { get; set; }
    public int Constitution { get; set; }
    public int Mana { get; set; }
    public int Strength { get; set; }
    public int Endurance { get; set; }
    public int Agility { get; set; }
    public long RequestSeq { get; set; }
}
