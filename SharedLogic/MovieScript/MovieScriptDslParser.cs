/*
 * Compiles the line-based movie script DSL into a MovieScriptDocument. Parse walks the lines once,
 * carrying the current time forward: @ directives set document fields or open and close war
 * blocks, lines inside a war block become war commands, and other lines become timed events after
 * an optional leading time. TryTokenize splits a command, AddArgs turns the rest into named and
 * numbered args, and TryResolveCommandKind maps the command word. Errors are collected rather than
 * thrown, each tagged with the source path and line number, and any error leaves the result
 * without a document.
 */
using System.Globalization;
using System.Text;

namespace Lordemex.SharedLogic.MovieScript;

/// <summary>DSL 编译结果：Ok 时 Document 可播放，否则 Errors 给出"第 N 行：原因"。</summary>
public sealed class MovieScriptDslParseResult
{
    /// <summary>
    /// Ok needs both no errors and a document; Parse sets the document only when no error was
    /// recorded.
    /// </summary>
    public bool Ok => Errors.Count == 0 && Document != null;
    public MovieScriptDocument? Document { get; init; }
    public List<string> Errors { get; } = new();
}

/// <summary>
/// 电影剧本 DSL（逐行）：
/// <code>
/// # 注释（也可用 //）
/// @type FullStage            剧本类型（名称或整数）
/// @duration 12000            总时长（毫秒，可省）
/// @hide_map_animation true
/// 0   [SCRIPT_START]
/// 25  [CHAR,CREATE,ID=hero,Index=0,X=52,Y=80,Direction=3]
/// 50  CHAR MOVE ID=hero X=60 Y=80 EndDirection=1
/// 1200ms [CTRL,NextPlot,10001]
/// @war 10001 试炼           附带的战中剧本，至 @end 结束
/// PlayWar Alineup=1 Elineup=2
/// Attack AttackID=1 VictimID=2 HpChange=120
/// @end
/// </code>
/// 行首时间为官方帧（每帧 40ms）或带 ms 后缀的毫秒，省略则沿用上一行；指令写成 [指令,子操作,键=值,…] 或以空白分隔。
/// 第二项不含 '=' 时为子操作，其余不含 '=' 的项按出现次序存为键 "1"、"2"…；值可用双引号包住以含逗号、空格。
/// </summary>
public static class MovieScriptDslParser
{
    /// <summary>
    /// Case-insensitive aliases; several words map to one kind, such as SAY and TALK to Chat.
    /// </summary>
    private static readonly Dictionary<string, MovieScriptCommandKind> CommandWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SCRIPT_START"] = MovieScriptCommandKind.ScriptStart, ["START"] = MovieScriptCommandKind.ScriptStart,
        ["SCRIPT_END"] = MovieScriptCommandKind.ScriptEnd, ["END"] = MovieScriptCommandKind.ScriptEnd,
        ["WAIT"] = MovieScriptCommandKind.Wait,
        ["KEY_WAIT"] = MovieScriptCommandKind.KeyWait, ["CLICK"] = MovieScriptCommandKind.KeyWait,
        ["HERO"] = MovieScriptCommandKind.Hero,
        ["CHAR"] = MovieScriptCommandKind.Char, ["PLAYER"] = MovieScriptCommandKind.Char,
        ["NPC"] = MovieScriptCommandKind.Npc,
        ["MONSTER"] = MovieScriptCommandKind.Monster,
        ["GROUP"] = MovieScriptCommandKind.Group, ["GROUP_NPC"] = MovieScriptCommandKind.Group,
        ["WORD"] = MovieScriptCommandKind.Word, ["TEXT"] = MovieScriptCommandKind.Word,
        ["CHAT"] = MovieScriptCommandKind.Chat, ["SAY"] = MovieScriptCommandKind.Chat, ["TALK"] = MovieScriptCommandKind.Chat,
        ["MASK"] = MovieScriptCommandKind.Mask,
        ["CURTAIN"] = MovieScriptCommandKind.Curtain,
        ["CAMERA"] = MovieScriptCommandKind.Camera, ["CAM"] = MovieScriptCommandKind.Camera,
        ["MAP"] = MovieScriptCommandKind.Map,
        ["BGM"] = MovieScriptCommandKind.Bgm, ["MUSIC"] = MovieScriptCommandKind.Bgm,
        ["SOUND"] = MovieScriptCommandKind.Sound, ["SFX"] = MovieScriptCommandKind.Sound,
        ["VIDEO"] = MovieScriptCommandKind.Video,
        ["EFFECT"] = MovieScriptCommandKind.Effect, ["FX"] = MovieScriptCommandKind.Effect,
        ["MOUSE"] = MovieScriptCommandKind.Mouse,
        ["CTRL"] = MovieScriptCommandKind.Ctrl,
    };

    /// <summary>指令字 → 类别；也接受枚举名本身（如 KeyWait）。</summary>
    public static bool TryResolveCommandKind(string? command, out MovieScriptCommandKind kind)
    {
        kind = MovieScriptCommandKind.Unknown;
        string word = (command ?? "").Trim();
        if (word.Length == 0) return false;
        if (CommandWords.TryGetValue(word, out kind)) return true;
        // Enum.TryParse also accepts numeric strings, so "3" is rejected explicitly; "keywait"
        // still resolves to KeyWait.
        return Enum.TryParse(word, true, out kind) && kind != MovieScriptCommandKind.Unknown && !int.TryParse(word, out _);
    }

    public static MovieScriptDslParseResult Parse(string? text, string? sourcePath)
    {
        var doc = new MovieScriptDocument();
        var errors = new List<string>();
        // A non-blank source path prefixes every error message.
        string where = string.IsNullOrWhiteSpace(sourcePath) ? "" : sourcePath.Trim() + " ";
        // atMs and frame persist across lines so a line without a time reuses the previous one;
        // order numbers events in file order.
        int atMs = 0, frame = 0, order = 0;
        WarScriptDocument? war = null;
        int warLine = 0;
        // CRLF is normalized so a stray carriage return does not end up in the last token.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Only whole-line comments are removed; a # later in a line stays part of it.
            string line = StripComment(lines[i]).Trim();
            if (line.Length == 0) continue;
            void Error(string message) => errors.Add($"{where}第 {i + 1} 行：{message}");

            if (line[0] == '@')
            {
                var (directive, rest) = SplitFirst(line.Substring(1));
                switch (directive.ToLowerInvariant())
                {
                    case "war":
                        // A second @war before @end is reported and ignored, leaving the first
                        // block open.
                        if (war != null) { Error("@war 未以 @end 结束"); break; }
                        var (idText, name) = SplitFirst(rest);
                        if (!int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int warId))
                        {
                            Error("@war 需要整数 id");
                            break;
                        }
                        war = new WarScriptDocument { WarScriptId = warId, Name = name };
                        warLine = i + 1;
                        break;
                    case "end":
                        if (war == null) { Error("@end 没有对应的 @war"); break; }
                        // Keyed by the id as text; a later block with the same id replaces the
                        // earlier one.
                        doc.WarScripts[war.WarScriptId.ToString(CultureInfo.InvariantCulture)] = war;
                        war = null;
                        break;
                    case "type":
                        // An integer is cast directly to the script type; otherwise the enum name
                        // is matched ignoring case.
                        if (int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typeValue))
                            doc.ScriptType = (MovieScriptType)typeValue;
                        else if (Enum.TryParse(rest, true, out MovieScriptType type))
                            doc.ScriptType = type;
                        else
                            Error("未知剧本类型 " + rest);
                        break;
                    case "duration":
                        if (!TryParseTime(rest, out int durationMs, out _)) Error("@duration 需要时长");
                        else doc.TotalDurationMs = durationMs;
                        break;
                    case "hide_map_animation":
                        // A bare @hide_map_animation means true; otherwise only true, 1, yes or on
                        // turn it on.
                        doc.HideMapAnimation = rest.Length == 0 || IsTrue(rest);
                        break;
                    default:
                        Error("未知指示 @" + directive);
                        break;
                }
                continue;
            }

            // Inside a war block no time prefix is read; the whole line is one war command.
            if (war != null)
            {
                if (!TryTokenize(line, out var warTokens, out string? warError)) { Error(warError!); continue; }
                // Leading dots on the war command word are dropped, so ".Attack" reads as
                // "Attack".
                var cmd = new WarScriptCommand { Cmd = warTokens[0].TrimStart('.') };
                AddArgs(cmd.Args, warTokens, 1);
                // The resolve result is not checked, so an unrecognized word is still added with
                // the kind the war parser reports.
                WarScriptDslParser.TryResolveCommandKind(cmd.Cmd, out var warKind);
                cmd.Kind = warKind;
                war.Commands.Add(cmd);
                continue;
            }

            // 行首时间（帧或毫秒）
            var (head, tail) = SplitFirst(line);
            // A head starting with a digit is always taken as a time, so a command word cannot
            // start with a digit.
            if (head.Length > 0 && char.IsDigit(head[0]))
            {
                if (!TryParseTime(head, out atMs, out frame)) { Error("无法识别的时间 " + head); continue; }
                line = tail;
                if (line.Length == 0) { Error("时间后缺少指令"); continue; }
            }
            if (!TryTokenize(line, out var tokens, out string? tokenError)) { Error(tokenError!); continue; }

            // Order increases by one per accepted event, recording file order among events that
            // share a time.
            var ev = new MovieScriptEvent { AtMs = atMs, SourceFrame = frame, Order = order++, Command = tokens[0] };
            TryResolveCommandKind(ev.Command, out var kind);
            ev.Kind = kind;
            int argStart = 1;
            // Example: [CTRL,NextPlot,10001] gives Oper NEXTPLOT and Args {"1": "10001"};
            // [CHAR,ID=hero] has no Oper.
            if (tokens.Count > 1 && tokens[1].IndexOf('=') < 0)
            {
                ev.Oper = tokens[1].Trim().ToUpperInvariant();
                argStart = 2;
            }
            AddArgs(ev.Args, tokens, argStart);
            doc.Events.Add(ev);
        }
        // An unclosed block is reported at its @war line, not at the end of the file.
        if (war != null) errors.Add($"{where}第 {warLine} 行：@war 未以 @end 结束");
        // Any error, even one, withholds the whole document.
        var result = new MovieScriptDslParseResult { Document = errors.Count == 0 ? doc : null };
        result.Errors.AddRange(errors);
        return result;
    }

    /// <summary>帧数（×40ms）或 "&lt;n&gt;ms" 毫秒。</summary>
    internal static bool TryParseTime(string text, out int atMs, out int frame)
    {
        atMs = frame = 0;
        string t = text.Trim();
        if (t.EndsWith("ms", StringComparison.OrdinalIgnoreCase))
        {
            // NumberStyles.None rejects signs and spaces, so "-5ms" and "5 ms" fail.
            if (!int.TryParse(t[..^2], NumberStyles.None, CultureInfo.InvariantCulture, out atMs)) return false;
            // Frames truncate: 1210ms gives frame 30 while atMs stays 1210.
            frame = atMs / MovieScriptConstants.OfficialFrameMs;
            return true;
        }
        if (!int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out frame)) return false;
        // Example: 25 frames become 1000 ms.
        atMs = MovieScriptConstants.OfficialFrameToMs(frame);
        return true;
    }

    /// <summary>切分一行指令：[a,b,c] 以逗号分隔，否则以空白分隔；双引号内原样保留（\" 转义）。</summary>
    internal static bool TryTokenize(string line, out List<string> tokens, out string? error)
    {
        tokens = new List<string>();
        error = null;
        string body = line.Trim();
        // Bracket form needs the closing ] at the very end; the inner text is split on commas.
        bool bracket = body.StartsWith('[');
        if (bracket)
        {
            if (!body.EndsWith(']')) { error = "缺少右括号 ]"; return false; }
            body = body[1..^1];
        }
        var sb = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (quoted)
            {
                // Inside quotes only \" is an escape; any other backslash is kept as is.
                if (c == '\\' && i + 1 < body.Length && body[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else sb.Append(c);
                continue;
            }
            // Quotes mark a token as present, so "" in space-separated form still yields an empty
            // token.
            if (c == '"') { quoted = true; any = true; continue; }
            bool separator = bracket ? c == ',' : char.IsWhiteSpace(c);
            if (separator)
            {
                // Bracket form keeps empty fields, so [A,,B] gives three tokens, the middle one
                // empty; whitespace form drops runs of spaces.
                if (bracket || any || sb.Length > 0) tokens.Add(bracket ? sb.ToString().Trim() : sb.ToString());
                sb.Clear();
                any = false;
                continue;
            }
            sb.Append(c);
            any = true;
        }
        if (quoted) { error = "引号未闭合"; return false; }
        if (bracket || any || sb.Length > 0) tokens.Add(bracket ? sb.ToString().Trim() : sb.ToString());
        // An empty first token, as in [,X], is rejected as a missing command word.
        if (tokens.Count == 0 || tokens[0].Length == 0) { error = "缺少指令字"; return false; }
        return true;
    }

    internal static void AddArgs(Dictionary<string, string> args, List<string> tokens, int start)
    {
        int positional = 0;
        for (int i = start; i < tokens.Count; i++)
        {
            string token = tokens[i];
            int eq = token.IndexOf('=');
            // eq > 0 requires a key, so "=x" is treated as positional; a repeated key keeps its
            // last value.
            if (eq > 0) args[token[..eq].Trim()] = token[(eq + 1)..].Trim();
            else if (token.Length > 0) args[(++positional).ToString(CultureInfo.InvariantCulture)] = token;
        }
    }

    internal static Dictionary<string, string> IgnoreCaseCopy(Dictionary<string, string>? source)
    {
        // Keys compare ignoring case, so ID and Id collapse into one entry holding the value
        // enumerated last.
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (source != null)
            foreach (var kv in source)
                if (kv.Key != null) copy[kv.Key] = kv.Value ?? "";
        return copy;
    }

    private static string StripComment(string line)
    {
        string t = line.TrimStart();
        if (t.StartsWith('#') || t.StartsWith("//", StringComparison.Ordinal)) return "";
        return line;
    }

    private static (string Head, string Tail) SplitFirst(string text)
    {
        string t = text.Trim();
        int i = 0;
        while (i < t.Length && !char.IsWhiteSpace(t[i])) i++;
        // Returns the first whitespace-free word and the trimmed rest; a single word yields an
        // empty tail.
        return (t[..i], t[i..].Trim());
    }

    private static bool IsTrue(string value) => value.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on";
}
