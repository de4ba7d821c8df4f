/*
 * Carries only an NPC's id and scene id, read from the id and scene_id JSON keys.
 */
using System.Text.Json.Serialization;

namespace DORSAREN.Network;

/// <summary>npcs 目录校验用的最小条目口径（字段名同 NpcData）。</summary>
public sealed class NpcCatalogEntrySchema
{
	[JsonPropertyName("id")] public int Id { get; set; }
	[JsonPropertyName("scene_id")] public int SceneId { get; set; }
}
