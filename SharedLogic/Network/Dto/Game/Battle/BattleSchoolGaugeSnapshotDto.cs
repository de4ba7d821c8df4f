/*
 * Snapshot of one unit's school gauge. JsonPropertyName fixes the snake_case wire names, so
 * renaming a property does not change the serialized form.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSchoolGaugeSnapshotDto
{
    [JsonPropertyName("unit_number")]
    public int UnitNumber { get; set; }
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }
    [JsonPropertyName("school_key")]
    public string? SchoolKey { get; set; }
    [JsonPropertyName("hud_widget")]
    public string? HudWidget { get; set; }
    [JsonPropertyName("resource_id")]
    public string? ResourceId { get; set; }
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    [JsonPropertyName("value")]
    public int Value { get; set; }
    [JsonPropertyName("max_value")]
    public int MaxValue { get; set; }
    /// <summary>
    /// Nullable, so an absent sub value stays distinct from 0.
    /// </summary>
    [JsonPropertyName("sub_value")]
    public int? SubValue { get; set; }
    /// <summary>
    /// Defaults to true, so a payload without "visible" deserializes as shown.
    /// </summary>
    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;
}
