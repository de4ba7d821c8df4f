/*
 * Character skill command: an Op string, a skill name or id, a target account and an optional
 * source type.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CharSkillRequestDto
{
    public string Op { get; set; } = "";
    public string SkillName { get; set; } = "";
    public long TargetAccountId { get; set; }
    public int SkillId { get; set; }
    public string? SourceType { get; set; }
}
