/*
 * Snapshots one buff badge on a unit under explicit snake_case JSON names: buff id, title and
 * status name, stack count, remaining turns, Permanent and ShowRedDot flags, and a Visible flag
 * that stays null when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleBuffBadgeSnapshotDto
{
    [JsonPropertyName("unit_number")]
    public int UnitNumber { get; set; }
    [JsonPropertyName("buff_id")]
    public string? BuffId { get; set; }
    [JsonPropertyName("buff_title")]
    public string? BuffTitle { get; set; }
    [JsonPropertyName("status_name")]
    public string? StatusName { get; set; }
    [JsonPropertyName("stacks")]
    public int Stacks { get; set; }
    [JsonPropertyName("remaining_turns")]
    public int RemainingTurns { get; set; }
    [JsonPropertyName("permanent")]
    public bool Permanent { get; set; }
    [JsonPropertyName("show_red_dot")]
    public bool ShowRedDot { get; set; }
    [JsonPropertyName("visible")]
    public bool? Visible { get; set; }
}
