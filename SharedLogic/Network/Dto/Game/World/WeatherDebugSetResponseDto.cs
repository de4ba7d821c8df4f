/*
 * Outcome of a debug weather set: success flag, weather value and optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WeatherDebugSetResponseDto
{
    public bool Success { get; set; }
    public int Weather { get; set; }
    public string? Reason { get; set; }
}
