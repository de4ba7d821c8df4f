/*
 * Asks to equip skin set SetId on skill SkillId of one character.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetSkillSkinEquipRequestDto
{
    public long CharacterId { get; set; }
    public string SkillId { get; set; } = "";
    public string SetId { get; set; } = "";
}
