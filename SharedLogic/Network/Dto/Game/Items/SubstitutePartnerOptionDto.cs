/*
 * One substitute option: role id, NameZh and SectNameZh strings, effective skill level, a notes
 * count, and whether it is already active in the party.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SubstitutePartnerOptionDto
{
    public string RoleId { get; set; } = "";
    public string NameZh { get; set; } = "";
    public string SectNameZh { get; set; } = "";
    public int EffectiveSkillLevel { get; set; }
    public int ComprehensionNotesCount { get; set; }
    public bool IsActiveInParty { get; set; }
}
