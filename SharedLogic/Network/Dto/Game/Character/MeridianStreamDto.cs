/*
 * One meridian stream of a school: an optional name, role and one-line text, the skills it
 * unlocks, and its node layout.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MeridianStreamDto
{
    public string? StreamName { get; set; }
    public string School { get; set; } = "";
    public string? Role { get; set; }
    public string? Oneliner { get; set; }
    public List<string> UnlockSkills { get; set; } = new();
    public List<MeridianNodeDto> Nodes { get; set; } = new();
}
