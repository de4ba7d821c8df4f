/*
 * Marks a point by X, Y, Radius and an optional Label; the stealth arena uses it as its Exit.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthPointDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Radius { get; set; }
    public string? Label { get; set; }
}
