namespace Lordemex.SharedLogic.Network.Dto.Quest;

/// <summary>quest_list_request 请求体（无参数）。</summary>
public class QuestListRequestDto
{
}
