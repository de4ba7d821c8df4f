/*
 * Extra render layer whose Opacity moves toward TargetOpacity over RemainingMs milliseconds.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapPlatformExtraLayerDto
{
    public int Layer { get; set; }
    public double Opacity { get; set; }
    public double TargetOpacity { get; set; }
    public double RemainingMs { get; set; }
}
