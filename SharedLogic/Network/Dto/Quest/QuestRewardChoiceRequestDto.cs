/*
 * Picks one reward choice id for the quest given by id and key.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestRewardChoiceRequestDto
{
    public int QuestId { get; set; }
    public string QuestKey { get; set; } = "";
    public string RewardChoiceId { get; set; } = "";
}
