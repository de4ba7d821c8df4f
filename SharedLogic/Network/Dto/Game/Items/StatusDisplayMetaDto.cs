/*
 * Display metadata for one status: a string Id beside a numeric StatusId, name, tooltip and effect
 * text, string classifiers (kind, category, buff or debuff, duration mode), value field and unit,
 * a source skill, and control, hidden and OwnIdentity flags.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusDisplayMetaDto
{
    public string Id { get; set; } = "";
    public int StatusId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? Tooltip { get; set; }
    public string EffectText { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Category { get; set; } = "";
    public string BuffDebuff { get; set; } = "";
    public string DurationMode { get; set; } = "";
    public string ValueField { get; set; } = "";
    public string ValueUnit { get; set; } = "";
    public string SourceSkill { get; set; } = "";
    public bool IsControl { get; set; }
    public bool Hidden { get; set; }
    public bool OwnIdentity { get; set; }
}
