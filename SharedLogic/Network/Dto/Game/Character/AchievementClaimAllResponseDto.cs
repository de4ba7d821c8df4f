/*
 * Reports a claim-all result: Ok or an ErrorMessage, an optional Sync snapshot, and separate
 * nullable id lists for claimed achievements, claimed milestones and failed ids.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimAllResponseDto
{
    public AchievementSyncDto? Sync { get; set; }
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string>? ClaimedAchievementIds { get; set; }
    public List<string>? ClaimedMilestoneIds { get; set; }
    public List<string>? FailedIds { get; set; }
}
