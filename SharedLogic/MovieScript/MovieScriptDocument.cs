/*
 * Holds one movie script: timed events plus embedded war scripts. FromJson deserializes and then
 * Normalize repairs nulls and fills in command kinds, so players can rely on non-null lists and
 * case-insensitive args.
 */
using System.Text.Json;
using Lordemex.SharedLogic.Network.Serialization;

namespace Lordemex.SharedLogic.MovieScript;

/// <summary>一部电影剧本：时间轴事件 + 附带的战中剧本（键为剧本 id 或 "war_&lt;id&gt;"）。</summary>
public sealed class MovieScriptDocument
{
    public MovieScriptType ScriptType { get; set; }
    public int TotalDurationMs { get; set; }
    public bool HideMapAnimation { get; set; }
    public List<MovieScriptEvent> Events { get; set; } = new();
    public Dictionary<string, WarScriptDocument> WarScripts { get; set; } = new();

    /// <summary>按线上 JSON 约定（snake_case，读取不区分大小写）解析；指令类别缺省时按指令字补齐。</summary>
    public static MovieScriptDocument FromJson(string json)
    {
        // A JSON null literal becomes a JsonException instead of a null document.
        var doc = JsonSerializer.Deserialize<MovieScriptDocument>(json, NetworkSerializer.Options)
            ?? throw new JsonException("剧本 JSON 为空");
        doc.Normalize();
        return doc;
    }

    internal void Normalize()
    {
        Events ??= new List<MovieScriptEvent>();
        // Null events are dropped first.
        Events.RemoveAll(e => e == null);
        foreach (var ev in Events)
        {
            ev.Command ??= "";
            ev.Args = MovieScriptDslParser.IgnoreCaseCopy(ev.Args);
            // A kind set in the JSON is kept; only Unknown is resolved from the word.
            if (ev.Kind == MovieScriptCommandKind.Unknown && MovieScriptDslParser.TryResolveCommandKind(ev.Command, out var kind))
                ev.Kind = kind;
        }
        WarScripts ??= new Dictionary<string, WarScriptDocument>();
        foreach (var war in WarScripts.Values)
            war?.Normalize();
    }
}
