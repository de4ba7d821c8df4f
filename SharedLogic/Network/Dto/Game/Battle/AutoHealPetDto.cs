/*
 * Carries a pet's id with its current and maximum HP and MP.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoHealPetDto
{
    public long PetId { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Mp { get; set; }
    public int MaxMp { get; set; }
}
