/*
 * One skill row in the sandbox catalog, with a string Id beside a numeric SkillId and an IsPassive
 * flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxSkillEntryDto
{
    public string Id { get; set; } = "";
    public int SkillId { get; set; }
    public string Name { get; set; } = "";
    public string School { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsPassive { get; set; }
}
