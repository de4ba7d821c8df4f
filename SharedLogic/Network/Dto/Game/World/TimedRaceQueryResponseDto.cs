/*
 * Race query reply holding the race state, which may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TimedRaceQueryResponseDto
{
    public TimedRaceStatePushDto? State { get; set; }
}
