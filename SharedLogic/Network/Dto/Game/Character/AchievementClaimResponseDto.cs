/*
 * Single-claim result: Ok or ErrorMessage, an optional Sync snapshot, and any GrantedTitle.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AchievementClaimResponseDto
{
    public AchievementSyncDto? Sync { get; set; }
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
    public string? GrantedTitle { get; set; }
}
