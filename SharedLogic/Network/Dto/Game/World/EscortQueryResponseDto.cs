/*
 * Reply to an escort query, holding the current escort state, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EscortQueryResponseDto
{
    public EscortStatePushDto? State { get; set; }
}
