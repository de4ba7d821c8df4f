using System;
using System.Text.RegularExpressions;
using Godot;

/// <summary>任务内容富文本渲染器 — #D=默认色 / #AR,G,B=颜色 / #I=图标。</summary>
public static class TaskRichText
{
    private static readonly Color C_DEFAULT = ClassicColorRules.WHITE; // g_color_default

    public static RichTextDisplay Make(TaskRegistry.TaskData task, bool showAuthor = true, int fontSize = 14, Color? defaultColor = null)
    {
        var rt = new RichTextDisplay();
        // Links are resolved against the current scene id, or 0 when there is no SceneManager.
        rt.SetCurrentSceneForLink(() => SceneManager.Instance?.CurrentSceneId ?? 0);
        rt.SetFontSize(fontSize);
        rt.SetDefaultColor(defaultColor ?? C_DEFAULT);
        rt.SetInteractive(true);
        rt.SetAutoHeight(true);

        bool hasAuthor = showAuthor && !string.IsNullOrEmpty(task.Author);
        var body = NormalizeQuestHyperlinks(task.BBCodeText ?? string.Empty);
        var bbcode = hasAuthor ? $"#W[{task.Author}]:#D {body}" : body;
        rt.SetText(bbcode);
        return rt;
    }

    public static string NormalizeQuestHyperlinks(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;

        var converted = Regex.Replace(raw,
            @"\[url=(?:hotspot:(?:pos|coord):|coord:)(\d+)[,:_](\d+)[,:_](\d+)\](.*?)\[/url\]",
            m =>
            {
                // Empty or whitespace link text falls back to "(x,y)", so
                // [url=coord:12,30,45][/url] becomes #I/xx/12|(30,45)|30|45#D.
                var display = string.IsNullOrWhiteSpace(m.Groups[4].Value) ? $"({m.Groups[2].Value},{m.Groups[3].Value})" : m.Groups[4].Value;
                return $"#I/xx/{m.Groups[1].Value}|{display}|{m.Groups[2].Value}|{m.Groups[3].Value}#D"; // #I/xx/{scene}|{显示}|{x}|{y}
            }, RegexOptions.IgnoreCase);

        converted = Regex.Replace(converted,
            @"\{pos:(\d+)[,:_](\d+)[,:_](\d+)(?:\|([^}]+))?\}",
            m =>
            {
                var display = string.IsNullOrWhiteSpace(m.Groups[4].Value) ? $"场景{m.Groups[1].Value}({m.Groups[2].Value},{m.Groups[3].Value})" : m.Groups[4].Value;
                return $"#I/xx/{m.Groups[1].Value}|{display}|{m.Groups[2].Value}|{m.Groups[3].Value}#D"; // #I/xx/{scene}|{显示}|{x}|{y}
            }, RegexOptions.IgnoreCase);

        // The lookbehind skips a phrase when #, / or | comes directly before it. Any ± tolerance
        // and the 精确坐标 or 附近 qualifier are matched but left out of the output.
        converted = Regex.Replace(converted,
            @"(?<![#/|])场景\[(\d+)\](?:精确坐标|附近)?\((\d+)(?:±\d+)?,\s*(\d+)(?:±\d+)?\)",
            m => $"#I/xx/{m.Groups[1].Value}|场景{m.Groups[1].Value}({m.Groups[2].Value},{m.Groups[3].Value})|{m.Groups[2].Value}|{m.Groups[3].Value}#D");

        return converted;
    }
}
