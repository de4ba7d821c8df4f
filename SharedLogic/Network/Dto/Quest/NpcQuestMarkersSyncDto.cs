/*
 * Markers is nullable, with no default empty list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>某地图 NPC 头顶任务标记快照。</summary>
public class NpcQuestMarkersSyncDto
{
    public int SceneId { get; set; }
    public List<NpcQuestMarkerDto>? Markers { get; set; }
}
