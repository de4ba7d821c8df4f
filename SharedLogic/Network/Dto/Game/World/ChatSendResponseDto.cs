/*
 * Send reply with success and optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ChatSendResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
