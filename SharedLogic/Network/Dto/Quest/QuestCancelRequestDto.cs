/*
 * Identifies the quest to cancel by numeric id and string key.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestCancelRequestDto
{
    public int QuestId { get; set; }
    public string QuestKey { get; set; } = "";
}
