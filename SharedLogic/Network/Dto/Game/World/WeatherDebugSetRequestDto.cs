/*
 * Request payload holding the integer weather value a debug set should apply.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WeatherDebugSetRequestDto
{
    public int Weather { get; set; }
}
