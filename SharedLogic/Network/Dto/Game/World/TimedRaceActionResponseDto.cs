/*
 * Reply to a race action with message text and the resulting race state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TimedRaceActionResponseDto
{
    public string? MessageZh { get; set; }
    public TimedRaceStatePushDto? State { get; set; }
}
