/*
 * Query reply holding the rescue and dispatch state, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RescueDispatchQueryResponseDto
{
    public RescueDispatchStatePushDto? State { get; set; }
}
