/*
 * SnapshotVersion is a 64-bit number; both quest lists default to empty rather than null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>权威任务快照：进行中 + 已完成。</summary>
public class QuestSyncDto
{
    public long SnapshotVersion { get; set; }
    public List<QuestViewDto> Quests { get; set; } = new();
    public List<QuestViewDto> CompletedQuests { get; set; } = new();
}
