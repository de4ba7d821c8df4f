/*
 * Holds a named, numbered battle script as an ordered command list; Normalize tidies deserialized
 * data in place.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>战中剧本：按序执行的战斗演出指令。</summary>
public sealed class WarScriptDocument
{
    public int WarScriptId { get; set; }
    public string Name { get; set; } = "";
    public List<WarScriptCommand> Commands { get; set; } = new();

    internal void Normalize()
    {
        Commands ??= new List<WarScriptCommand>();
        foreach (var cmd in Commands)
        {
            // Null entries are skipped but stay in the list.
            if (cmd == null) continue;
            cmd.Cmd ??= "";
            // Rebuilding Args with an ignore-case comparer keeps key lookups case-insensitive
            // whatever dictionary deserialization produced.
            cmd.Args = MovieScriptDslParser.IgnoreCaseCopy(cmd.Args);
            // An explicitly set kind is kept; only Unknown is resolved from the command word.
            if (cmd.Kind == WarScriptCommandKind.Unknown && WarScriptDslParser.TryResolveCommandKind(cmd.Cmd, out var kind))
                cmd.Kind = kind;
        }
    }
}
