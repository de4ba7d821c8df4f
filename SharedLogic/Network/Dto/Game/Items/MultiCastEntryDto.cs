/*
 * Pairs one skill id with one target instance id; both default to empty strings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MultiCastEntryDto
{
    public string SkillId { get; set; } = "";
    public string TargetInstanceId { get; set; } = "";
}
