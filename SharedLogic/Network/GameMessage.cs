using System.Text.Json;

namespace Lordemex.SharedLogic.Network;

/// <summary>One WebSocket frame: a request, response or push, with its payload kept as raw JSON.</summary>
public class GameMessage
{
    public string Type { get; set; } = "";
    public long Seq { get; set; }
    public JsonElement Payload { get; set; }
    public long Ts { get; set; }
}
