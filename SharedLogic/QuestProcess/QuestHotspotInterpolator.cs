/*
 * Scans rendered quest text for hotspot link tags and turns each match, in match order, into a
 * token with a lowercase kind, optional integer coordinates and a label stripped of color tags.
 * The two-part coord form is read straight from its regex groups. Pos, coord and spawn targets are
 * split and parsed afterwards. Other kinds keep only their raw target as fallback text.
 */
using System.Text.RegularExpressions;

namespace Lordemex.SharedLogic.QuestProcess;

/// <summary>
/// 渲染态任务热点：<c>[url=hotspot:&lt;kind&gt;:&lt;target&gt;]文字[/url]</c>（kind 为 pos / coord / spawn / npc…，
/// 前缀 hotspot: 可省），以及两段坐标 <c>[url=coord:x,y]文字[/url]</c>。
/// 坐标目标为 "场景,x,y" 或 "x,y"，分隔符可为 , : _。
/// </summary>
public static class QuestHotspotInterpolator
{
    /// <summary>
    /// The first alternative captures the bare coord:x,y form in its own cx/cy groups, and the lazy
    /// label lets several links on one line match separately.
    /// </summary>
    public static readonly Regex RenderedHotspotPattern = new(
        @"\[url=(?:coord:(?<cx>-?\d+)[,:_](?<cy>-?\d+)|(?:hotspot:)?(?<kind>[A-Za-z_]+):(?<target>[^\]]*))\](?<label>.*?)\[/url\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ColorTag = new(@"\[/?color[^\]]*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<QuestHotspotToken> ExtractRenderedHotspots(string? text)
    {
        var tokens = new List<QuestHotspotToken>();
        if (string.IsNullOrEmpty(text)) return tokens;
        foreach (Match m in RenderedHotspotPattern.Matches(text))
        {
            string label = ColorTag.Replace(m.Groups["label"].Value, "").Trim();
            if (m.Groups["cx"].Success && m.Groups["cy"].Success)
            {
                // Both groups admit only an optional minus sign and digits.
                int cx = int.Parse(m.Groups["cx"].Value), cy = int.Parse(m.Groups["cy"].Value);
                tokens.Add(new QuestHotspotToken
                {
                    Kind = "coord",
                    X = cx,
                    Y = cy,
                    DisplayText = label.Length > 0 ? label : $"({cx},{cy})",
                });
                continue;
            }
            string kind = m.Groups["kind"].Value.ToLowerInvariant();
            string target = m.Groups["target"].Value.Trim();
            int? x = null, y = null;
            if (kind is "pos" or "coord" or "spawn")
            {
                // 三段取后两段（场景, x, y），两段即 x, y。
                string[] parts = target.Split(new[] { ',', ':', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Example: "town,12,34" splits into three parts, so offset is 1 and x=12, y=34,
                // while "12:34" uses offset 0. A single part or non-numeric parts leave X and Y
                // null.
                int offset = parts.Length >= 3 ? parts.Length - 2 : 0;
                if (parts.Length >= 2 && int.TryParse(parts[offset], out int px) && int.TryParse(parts[offset + 1], out int py))
                {
                    x = px;
                    y = py;
                }
            }
            tokens.Add(new QuestHotspotToken
            {
                Kind = kind,
                X = x,
                Y = y,
                DisplayText = label.Length > 0 ? label : x.HasValue ? $"({x},{y})" : target,
            });
        }
        return tokens;
    }
}
