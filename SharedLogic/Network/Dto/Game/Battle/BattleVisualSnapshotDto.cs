using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Persistent battle visuals at one point. IsFull means the lists are complete (anything absent is
/// cleared); otherwise the snapshot is partial. SnapshotTiming "after_action" applies after the action plays.
/// </summary>
public class BattleVisualSnapshotDto
{
    [JsonPropertyName("battle_id")]
    public string? BattleId { get; set; }
    [JsonPropertyName("is_full")]
    public bool? IsFull { get; set; }
    [JsonPropertyName("snapshot_timing")]
    public string? SnapshotTiming { get; set; }
    [JsonPropertyName("authoritative_action_seq")]
    public long? AuthoritativeActionSeq { get; set; }
    [JsonPropertyName("unit_stances")]
    public List<BattleUnitStanceSnapshotDto> UnitStances { get; set; } = new();
    [JsonPropertyName("school_gauges")]
    public List<BattleSchoolGaugeSnapshotDto> SchoolGauges { get; set; } = new();
    [JsonPropertyName("boss_phases")]
    public List<BattleBossPhaseSnapshotDto> BossPhases { get; set; } = new();
    [JsonPropertyName("active_marks")]
    public List<BattleActiveMarkSnapshotDto> ActiveMarks { get; set; } = new();
    [JsonPropertyName("buff_badges")]
    public List<BattleBuffBadgeSnapshotDto> BuffBadges { get; set; } = new();
    [JsonPropertyName("battle_env")]
    public BattleEnvSnapshotDto? BattleEnv { get; set; }
}
