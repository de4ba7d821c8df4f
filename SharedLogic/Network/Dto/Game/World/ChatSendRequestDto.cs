/*
 * Chat send request with an int channel code and text defaulting to empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ChatSendRequestDto
{
    public int Channel { get; set; }
    public string Text { get; set; } = "";
}
