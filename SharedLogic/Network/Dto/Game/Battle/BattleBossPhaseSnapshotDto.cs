/*
 * Snapshots a boss phase bar for one unit under explicit snake_case JSON names: optional
 * visibility, name and style, the segment count, the current segment and its optional ratio, and
 * the phase index, count and name.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleBossPhaseSnapshotDto
{
    [JsonPropertyName("unit_number")]
    public int UnitNumber { get; set; }
    /// <summary>
    /// Visible is a nullable bool, so a JSON reply that omits it leaves null rather than false.
    /// </summary>
    [JsonPropertyName("visible")]
    public bool? Visible { get; set; }
    [JsonPropertyName("boss_name")]
    public string? BossName { get; set; }
    [JsonPropertyName("style")]
    public string? Style { get; set; }
    [JsonPropertyName("segments")]
    public int Segments { get; set; }
    [JsonPropertyName("current_segment")]
    public int CurrentSegment { get; set; }
    [JsonPropertyName("current_segment_ratio")]
    public float? CurrentSegmentRatio { get; set; }
    [JsonPropertyName("phase_index")]
    public int PhaseIndex { get; set; }
    [JsonPropertyName("phase_count")]
    public int PhaseCount { get; set; }
    [JsonPropertyName("phase_name")]
    public string? PhaseName { get; set; }
}
