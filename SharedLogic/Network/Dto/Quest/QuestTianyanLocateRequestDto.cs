/*
 * Names the quest to locate by numeric id and string key.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestTianyanLocateRequestDto
{
    public int QuestId { get; set; }
    public string QuestKey { get; set; } = "";
}
