namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Persistent battle visuals at one point. IsFull means the lists are complete (anything absent is
/// cleared); otherwise the snapshot is partial. SnapshotTiming "after_action" applies after the action plays.
/// </summary>
public class BattleVisualSnapshotDto
{
    public string? BattleId { get; set; }
    public bool? IsFull { get; set; }
    public string? SnapshotTiming { get; set; }
    public long? AuthoritativeActionSeq { get; set; }
    public List<BattleUnitStanceSnapshotDto> UnitStances { get; set; } = new();
    public List<BattleSchoolGaugeSnapshotDto> SchoolGauges { get; set; } = new();
    public List<BattleBossPhaseSnapshotDto> BossPhases { get; set; } = new();
    public List<BattleActiveMarkSnapshotDto> ActiveMarks { get; set; } = new();
    public List<BattleBuffBadgeSnapshotDto> BuffBadges { get; set; } = new();
    public BattleEnvSnapshotDto? BattleEnv { get; set; }
}
