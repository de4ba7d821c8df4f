/*
 * Point list reply: flag name, scene int and indexed points; Points starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CityFlagPointsResponseDto
{
    public bool Success { get; set; }
    public string? FlagName { get; set; }
    public int Scene { get; set; }
    public List<CityFlagPointDto> Points { get; set; } = new();
    public string? Reason { get; set; }
}
