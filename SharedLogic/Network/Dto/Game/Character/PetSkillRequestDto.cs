/*
 * Asks to add or remove a pet skill, named or numbered; Add picks which, and SkillName and
 * SourceType start empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetSkillRequestDto
{
    public long CharacterId { get; set; }
    public string SkillName { get; set; } = "";
    public bool Add { get; set; }
    public long TargetAccountId { get; set; }
    public int SkillId { get; set; }
    public string SourceType { get; set; } = "";
}
