using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Push <c>battle.rule_banner_push</c>: the special-rule banner; Visible false clears it. Names are
/// pinned because the HUD also parses it with default JSON options.
/// </summary>
public class BattleRuleBannerPushDto
{
    [JsonPropertyName("visible")] public bool Visible { get; set; } = true;
    [JsonPropertyName("rule_code")] public string? RuleCode { get; set; }
    [JsonPropertyName("title_zh")] public string? TitleZh { get; set; }
    [JsonPropertyName("desc_zh")] public string? DescZh { get; set; }
    [JsonPropertyName("extra_hint_zh")] public string? ExtraHintZh { get; set; }
    [JsonPropertyName("target_rounds")] public int TargetRounds { get; set; }
    [JsonPropertyName("current_round")] public int CurrentRound { get; set; }
    [JsonPropertyName("environment_key")] public string? EnvironmentKey { get; set; }
    [JsonPropertyName("environment_label_zh")] public string? EnvironmentLabelZh { get; set; }
    [JsonPropertyName("atmosphere_preset")] public string? AtmospherePreset { get; set; }
    [JsonPropertyName("settle_outcome_label_zh")] public string? SettleOutcomeLabelZh { get; set; }
}
