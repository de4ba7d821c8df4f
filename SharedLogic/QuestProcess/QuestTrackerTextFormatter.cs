/*
 * Takes the first non-blank of the quest's prompt, description, detail and name, converts CRLF to
 * LF, trims every line and drops empty ones before rejoining with LF.
 */
using Lordemex.SharedLogic.Network.Dto.Quest;

namespace Lordemex.SharedLogic.QuestProcess;

/// <summary>任务追踪栏的一行文字（富文本，可含热点链接）。</summary>
public static class QuestTrackerTextFormatter
{
    /// <summary>优先追踪提示，其次简述、详述，最后任务名；多行合并时去掉空行。</summary>
    public static string BuildBBCode(QuestViewDto? quest)
    {
        if (quest == null) return "";
        string text = FirstNonBlank(quest.TrackerPrompt, quest.Desc, quest.DetailDescription, quest.Name);
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0);
        return string.Join("\n", lines);
    }

    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v!;
        return "";
    }
}
