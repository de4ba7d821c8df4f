/*
 * Asks to grant a character a pet by model and kind; MaxApt, MaxSkill, MaxGrowth, MagicBuild,
 * Advanced and SetActive are independent flags.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class GrantPetRequestDto
{
    public string Model { get; set; } = "";
    public long CharacterId { get; set; }
    public string Kind { get; set; } = "";
    public bool MaxApt { get; set; }
    public bool MaxSkill { get; set; }
    public bool MaxGrowth { get; set; }
    public bool MagicBuild { get; set; }
    public bool Advanced { get; set; }
    public bool SetActive { get; set; }
}
