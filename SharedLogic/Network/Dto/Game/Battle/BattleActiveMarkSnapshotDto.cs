using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A HUD mark on a unit; Kind "bubble" shows Label as a battle bubble.</summary>
public class BattleActiveMarkSnapshotDto
{
    [JsonPropertyName("unit_number")]
    public int UnitNumber { get; set; }
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    [JsonPropertyName("style")]
    public string? Style { get; set; }
    [JsonPropertyName("visible")]
    public bool? Visible { get; set; }
}
