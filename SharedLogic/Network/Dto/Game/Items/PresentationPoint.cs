/*
 * Mutable point of two doubles; the parameterless constructor lets a serializer create it, while
 * the other sets both values at once.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PresentationPoint
{
    public PresentationPoint() { }

    public PresentationPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }
}
