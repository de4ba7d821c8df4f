/*
 * Binds each property to an explicit snake_case JSON name, so renaming a C# property leaves the
 * wire format unchanged. When the JSON omits them, Ops stays an empty list and TickRate stays 60.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A server-compiled action timeline; ticks run at <see cref="TickRate"/> per second.</summary>
public record ActionTimeline
{
    [JsonPropertyName("action_seq")]
    public long ActionSeq { get; set; }

    [JsonPropertyName("duration")]
    public int Duration { get; set; }

    [JsonPropertyName("tick_rate")]
    public double TickRate { get; set; } = 60;

    [JsonPropertyName("ops")]
    public List<TimelineOp> Ops { get; set; } = new();

    [JsonPropertyName("visual_snapshot")]
    public BattleVisualSnapshotDto? VisualSnapshot { get; set; }
}
