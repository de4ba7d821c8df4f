/*
 * Derived pet stats for a preview: HP and MP caps, damage, defense, speed, magic damage and magic
 * defense, all integers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PreviewPetDerivedDto
{
    public int MaxHp { get; set; }
    public int MaxMp { get; set; }
    public int Damage { get; set; }
    public int Defense { get; set; }
    public int Speed { get; set; }
    public int MagicDamage { get; set; }
    public int MagicDefense { get; set; }
}
