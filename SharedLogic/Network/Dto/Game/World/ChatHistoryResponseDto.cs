/*
 * Chat history reply; Messages starts empty and reuses ChatPushDto entries.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ChatHistoryResponseDto
{
    public List<ChatPushDto> Messages { get; set; } = new();
}
