/*
 * Asks for the race state of the given gameplay id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TimedRaceQueryRequestDto
{
    public string? GameplayId { get; set; }
}
