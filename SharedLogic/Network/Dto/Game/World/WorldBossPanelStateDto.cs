/*
 * One world boss panel snapshot: a success flag with message, session and boss names, banner and
 * status texts, remaining seconds, total and remaining HP with a percentage, participant and run
 * counts, the final-blow player and the leaderboard rows.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>全服世界首领面板状态。</summary>
public class WorldBossPanelStateDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public string? SessionId { get; set; }
    public string? BossNameZh { get; set; }
    public string? TitleBannerZh { get; set; }
    public string? StatusZh { get; set; }
    public int RemainingSeconds { get; set; }
    public long TotalHp { get; set; }
    public long RemainingHp { get; set; }
    public double HpPercentage { get; set; }
    public int ParticipantCount { get; set; }
    public int TotalRunsCount { get; set; }
    public string? FinalBlowPlayerZh { get; set; }
    public List<WorldBossLeaderboardRowDto> Leaderboard { get; set; } = new();
}
