/*
 * Names the quest by id, key and name and lists its reward choices, which default to an empty
 * list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>quest_reward_choice_prompt 推送。</summary>
public class QuestRewardChoicePromptDto
{
    public int QuestId { get; set; }
    public string QuestKey { get; set; } = "";
    public string QuestName { get; set; } = "";
    public List<QuestRewardChoiceOptionDto> Choices { get; set; } = new();
}
