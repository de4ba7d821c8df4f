/*
 * Message list reply with an admin flag and a nullable message list.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ListMessagesResponseDto
{
    public bool Success { get; set; }
    public bool IsAdmin { get; set; }
    public List<MessageItemDto>? Messages { get; set; }
}
