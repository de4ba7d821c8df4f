/*
 * Tower panel data for one gameplay id, covering floor selection and progress, daily advances,
 * rollback and weekly settlement flags, and the weekly pool.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TowerInfoDto
{
    public string GameplayId { get; set; } = "";
    public string? NpcLocationZh { get; set; }
    public string? ModeRuleSummaryZh { get; set; }
    /// <summary>
    /// SelectedFloor, HighestClearedFloor, NextEliteFloor and MaxFloor are all floor numbers.
    /// </summary>
    public int SelectedFloor { get; set; }
    public int MaxFloor { get; set; }
    public int HighestClearedFloor { get; set; }
    public bool IsSelectedFloorElite { get; set; }
    public string? SelectedFloorAiDescZh { get; set; }
    public int NextEliteFloor { get; set; }
    /// <summary>
    /// Read against DailyAdvanceCap; for example, 2 used of 5 leaves 3 advances today.
    /// </summary>
    public int DailyAdvanceUsed { get; set; }
    public int DailyAdvanceCap { get; set; }
    public string? SweepPolicyDescZh { get; set; }
    /// <summary>
    /// A Supports flag says the mode has the feature, and the matching Can flag says whether it is
    /// usable now.
    /// </summary>
    public bool SupportsRollback { get; set; }
    public bool CanRollbackToday { get; set; }
    public bool SupportsWeeklySettle { get; set; }
    public bool CanWeeklySettle { get; set; }
    /// <summary>
    /// These amounts are longs, and WeeklyPoolIssued is read against WeeklyPoolCap.
    /// </summary>
    public long WeeklyXianyuEstimate { get; set; }
    public long WeeklyPoolIssued { get; set; }
    public long WeeklyPoolCap { get; set; }
    public List<TowerFloorNodeDto> FloorNodes { get; set; } = new();
    public List<TowerFloorAffixDto> SelectedFloorAffixes { get; set; } = new();
}
