/*
 * Reply to a skill skin equip: a success flag, an optional reason, the updated character and a map
 * of equipped entries.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SetSkillSkinEquipResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public CharacterDto? Character { get; set; }
    public Dictionary<string, string>? Equipped { get; set; }
}
