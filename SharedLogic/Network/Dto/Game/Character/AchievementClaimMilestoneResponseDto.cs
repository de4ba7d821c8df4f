/*
 * Returns a milestone claim outcome: Ok or ErrorMessage, an optional Sync, and nullable
 * UnlockedXiangruiId, GrantedTitle and MilestoneId strings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimMilestoneResponseDto
{
    public AchievementSyncDto? Sync { get; set; }
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public string? UnlockedXiangruiId { get; set; }
    public string? GrantedTitle { get; set; }
    public string? MilestoneId { get; set; }
}
