/*
 * One bounty task: Accepted and Submitted states, CurrentProgress against TargetCount with
 * CanSubmit as a separate flag, a float refresh interval in minutes, display fields, and silver,
 * Exp and item rewards.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DailyBountyItemDto
{
    public string TaskId { get; set; } = "";
    public bool Accepted { get; set; }
    public bool Submitted { get; set; }
    public float RefreshMinutes { get; set; }
    public string? Title { get; set; }
    public int Stars { get; set; }
    public string? Publisher { get; set; }
    public int LevelTier { get; set; }
    public string? DescBBCode { get; set; }
    public long CurrentProgress { get; set; }
    public long TargetCount { get; set; }
    public bool CanSubmit { get; set; }
    public long RewardSilver { get; set; }
    public long RewardExp { get; set; }
    public List<DailyBountyRewardDto>? Rewards { get; set; }
}
