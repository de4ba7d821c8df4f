/*
 * Derived character stats shown in a preview: HP and MP caps, hit, damage, defense, speed,
 * FaShang, FaFang and dodge, all integers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewCharacterDerivedDto
{
    public int MaxHp { get; set; }
    public int MaxMp { get; set; }
    public int Hit { get; set; }
    public int Damage { get; set; }
    public int Defense { get; set; }
    public int Speed { get; set; }
    public int FaShang { get; set; }
    public int FaFang { get; set; }
    public int Dodge { get; set; }
}
