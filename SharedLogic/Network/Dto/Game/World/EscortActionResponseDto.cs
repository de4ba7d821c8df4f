/*
 * Reply to an escort action, holding the resulting escort state if one was sent.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EscortActionResponseDto
{
    public EscortStatePushDto? State { get; set; }
}
