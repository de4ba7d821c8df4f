/*
 * Race progress snapshot with timers, stage and chest-wave counts, score, hint texts and an
 * optional leaderboard.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>限时竞速状态。</summary>
public class TimedRaceStatePushDto
{
    public bool Active { get; set; }
    public bool AutoOpenHud { get; set; }
    public string? GameplayId { get; set; }
    public string? TitleZh { get; set; }
    public string? PhaseTitleZh { get; set; }
    public int RemainingSeconds { get; set; }
    public int TotalSeconds { get; set; }
    /// <summary>
    /// Absolute expiry in Unix milliseconds, unlike RemainingSeconds, so divide by 1000 before
    /// comparing it with second values.
    /// </summary>
    public long ExpiresAtUnixMs { get; set; }
    public int ClearedStages { get; set; }
    public int TotalStages { get; set; }
    /// <summary>
    /// A double, so 3 of 8 stages can read as 37.5.
    /// </summary>
    public double CompletionPct { get; set; }
    public int ScorePoints { get; set; }
    public int SpawnedChestWaves { get; set; }
    public int TotalChestWaves { get; set; }
    public string? NextTargetHintZh { get; set; }
    public string? WheelTriggerHintZh { get; set; }
    public string? StatusNoticeZh { get; set; }
    public List<TimedRaceLeaderboardRowDto>? Leaderboard { get; set; }
}
