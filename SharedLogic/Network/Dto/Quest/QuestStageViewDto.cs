/*
 * One quest stage: whether it is current, and its objectives, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestStageViewDto
{
    public bool IsCurrent { get; set; }
    public List<QuestObjectiveViewDto>? Objectives { get; set; }
}
