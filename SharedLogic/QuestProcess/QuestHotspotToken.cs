namespace Lordemex.SharedLogic.QuestProcess;

/// <summary>任务文本里的一个渲染态热点：kind 为 pos / coord / spawn / npc 等，坐标类热点带 X/Y。</summary>
public sealed class QuestHotspotToken
{
    public string Kind { get; init; } = "";
    public int? X { get; init; }
    public int? Y { get; init; }
    public string DisplayText { get; init; } = "";
}
