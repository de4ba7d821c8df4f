/*
 * One leaderboard row: rank, player label, total effective damage, counted and total runs, tier
 * label and final-blow flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WorldBossLeaderboardRowDto
{
    public int Rank { get; set; }
    public string? PlayerLabelZh { get; set; }
    public long TotalEffectiveDamage { get; set; }
    public int CountedRuns { get; set; }
    public int TotalRuns { get; set; }
    public string? TierLabelZh { get; set; }
    public bool HasFinalBlow { get; set; }
}
