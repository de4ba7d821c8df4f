namespace Lordemex.SharedLogic.Network.Dto.Quest;

public class QuestRewardChoiceRequestDto
{
}
