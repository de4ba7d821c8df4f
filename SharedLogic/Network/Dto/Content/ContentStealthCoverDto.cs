/*
 * Places one stealth cover at X, Y with a Radius and an optional Label.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthCoverDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public string? Label { get; set; }
    public double Radius { get; set; }
}
