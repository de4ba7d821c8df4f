/*
 * Holds only the trigger cells, a nullable list of int arrays read from the trigger_cells JSON
 * key.
 */
using System.Text.Json.Serialization;

namespace DORSAREN.Network;

/// <summary>teleport_points 目录校验用的最小条目口径（字段名同 TeleportPoint）。</summary>
public sealed class TeleportPointCatalogEntrySchema
{
	[JsonPropertyName("trigger_cells")] public List<int[]>? TriggerCells { get; set; }
}
