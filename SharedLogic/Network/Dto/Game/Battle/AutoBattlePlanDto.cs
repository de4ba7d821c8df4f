using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// An auto-battle plan as stored on the server. The client copies it to and from its own plan
/// class through JSON, so the names match that class ("id", "name", "units"); units stay raw.
/// </summary>
public class AutoBattlePlanDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("units")]
    public List<JsonElement> Units { get; set; } = new();
}
