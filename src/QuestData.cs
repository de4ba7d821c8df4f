using Godot;

/// <summary>任务目标条目</summary>
public class QuestObjective
{
    /// <summary>目标描述（如"与大战洋芋选择和平"）</summary>
    public string Description;
    /// <summary>当前进度</summary>
    public int Current;
    /// <summary>总进度</summary>
    public int Total;
    /// <summary>是否已完成</summary>
    public bool IsCompleted;
    /// <summary>目标类型</summary>
    public QuestObjectiveType Type;
    /// <summary>是否关联目标 NPC</summary>
    public bool HasNpcLink;
    /// <summary>NPC 世界坐标</summary>
    public Vector2 NpcWorldPos;
    /// <summary>NPC 名称（用于地图打点）</summary>
    public string NpcName;

    /// <summary>格式化进度文本</summary>
    public string GetProgressText()
    {
        // Objectives without a positive total show only the description, with no count.
        if (Total > 0)
            return $"{Description} {Current}/{Total}";
        return Description;
    }
}

/// <summary>任务条目（显示在右侧任务列表中）</summary>
public class QuestEntry
{
    /// <summary>任务 ID（用于判断是否为同一个任务的更新）</summary>
    public int Id;
    /// <summary>任务名称</summary>
    public string Name;
    /// <summary>目标列表</summary>
    public QuestObjective[] Objectives;
    /// <summary>是否为特殊任务（显示时加 [ ] 和特殊颜色）</summary>
    public bool IsSpecial;
    /// <summary>特殊任务颜色（如 PK 信息的红色）</summary>
    public Color? SpecialColor;
    /// <summary>是否在任务追踪列表中显示</summary>
    public bool IsTracked = true;
}
