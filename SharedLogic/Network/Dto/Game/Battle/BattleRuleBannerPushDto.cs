/*
 * Carries the special-rule banner. Visible defaults to true, so only an explicit false clears it;
 * the text fields may be null and the round counts default to 0.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Push <c>battle.rule_banner_push</c>: the special-rule banner; Visible false clears it.</summary>
public class BattleRuleBannerPushDto
{
    public bool Visible { get; set; } = true;
    public string? RuleCode { get; set; }
    public string? TitleZh { get; set; }
    public string? DescZh { get; set; }
    public string? ExtraHintZh { get; set; }
    public int TargetRounds { get; set; }
    public int CurrentRound { get; set; }
    public string? EnvironmentKey { get; set; }
    public string? EnvironmentLabelZh { get; set; }
    public string? AtmospherePreset { get; set; }
    public string? SettleOutcomeLabelZh { get; set; }
}
