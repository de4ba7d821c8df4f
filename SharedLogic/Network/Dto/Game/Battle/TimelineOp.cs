using System.Text.Json;
using System.Text.Json.Serialization;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// One timeline op: tick "t", name "op", and every other field kept raw (snake_case keys) in
/// <see cref="Fields"/>.
/// </summary>
public class TimelineOp
{
    [JsonPropertyName("t")]
    public int T { get; set; }

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Fields { get; set; } = new();

    /// <summary>Reads the fields as a typed payload (snake_case field names); never null.</summary>
    public TPayload ReadPayload<TPayload>() where TPayload : new()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(Fields);
        return JsonSerializer.Deserialize<TPayload>(json, NetworkSerializer.Options) ?? new TPayload();
    }

    /// <summary>Builds an op whose fields are the payload's non-null properties.</summary>
    public static TimelineOp Create<TPayload>(int t, string op, TPayload payload)
    {
        var fields = new Dictionary<string, JsonElement>();
        var element = JsonSerializer.SerializeToElement(payload, NetworkSerializer.Options);
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Null)
                    fields[property.Name] = property.Value;
            }
        }
        return new TimelineOp { T = t, Op = op, Fields = fields };
    }
}
