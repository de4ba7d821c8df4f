/*
 * Snapshot of one escort run, sent to the client to fill its HUD.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>押镖状态：趟数、步数暗雷、禁传送/飞行。</summary>
public class EscortStatePushDto
{
    public bool Active { get; set; }
    public bool AutoOpenHud { get; set; }
    /// <summary>
    /// Defaults to "normal", so a newly built state has a grade key before any assignment.
    /// </summary>
    public string SilverGradeKey { get; set; } = "normal";
    /// <summary>
    /// CurrentRing and MaxRings form a progress and limit pair, as do TodayCompletedRuns and
    /// DailyMaxQuota, and TriggeredAmbushes and MaxAmbushes.
    /// </summary>
    public int CurrentRing { get; set; }
    public int MaxRings { get; set; }
    public int TodayCompletedRuns { get; set; }
    public int DailyMaxQuota { get; set; }
    public string? TargetNpcNameZh { get; set; }
    public string? RewardEstimateZh { get; set; }
    /// <summary>
    /// Read together with AmbushThresholdSteps; for example, values of 30 and 50 show the steps so
    /// far and their limit.
    /// </summary>
    public int AccumulatedSteps { get; set; }
    public int AmbushThresholdSteps { get; set; }
    public int TriggeredAmbushes { get; set; }
    public int MaxAmbushes { get; set; }
    public bool AmbushPendingBattle { get; set; }
    public string? AmbushBannerZh { get; set; }
    public string? StatusNoticeZh { get; set; }
    public bool ForbidTeleport { get; set; }
    public bool ForbidFly { get; set; }
}
