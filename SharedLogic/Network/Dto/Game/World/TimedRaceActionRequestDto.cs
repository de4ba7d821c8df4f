/*
 * Named action for the timed race given by GameplayId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TimedRaceActionRequestDto
{
    public string? GameplayId { get; set; }
    public string? Action { get; set; }
}
