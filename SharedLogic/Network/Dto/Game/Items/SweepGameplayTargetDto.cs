/*
 * One sweep target: a gameplay id, display strings ending in Zh, and two flags, HasCrushBadge and
 * SweepAllowedByRule; all strings default empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class SweepGameplayTargetDto
{
    public string GameplayId { get; set; } = "";
    public string TitleZh { get; set; } = "";
    public string CategoryLabelZh { get; set; } = "";
    public bool HasCrushBadge { get; set; }
    public bool SweepAllowedByRule { get; set; }
    public string BadgeStatusZh { get; set; } = "";
    public string BlockReasonZh { get; set; } = "";
    public string B11DecaySummaryZh { get; set; } = "";
    public string EstimatedRewardZh { get; set; } = "";
}
