/// <summary>任务目标类型。</summary>
public enum QuestObjectiveType
{
    /// <summary>
    /// Values are implicit: 0, 1 and 2 in declaration order.
    /// </summary>
    TalkToNpc,
    KillMonster,
    ReachLocation,
}
