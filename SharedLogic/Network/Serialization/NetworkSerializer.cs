using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Serialization;

/// <summary>
/// The wire format shared by client and server: System.Text.Json with snake_case names
/// (e.g. "session_token", "runtime_query_limits"); reading ignores case.
/// </summary>
public static class NetworkSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public static byte[] SerializeToUtf8Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static JsonElement SerializeToElement<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>A missing, null or malformed payload gives default instead of throwing.</summary>
    public static T? DeserializePayload<T>(JsonElement payload)
    {
        if (payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return default;
        try
        {
            return payload.Deserialize<T>(Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
