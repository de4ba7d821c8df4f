/*
 * Describes a guard: patrol start and end points, PatrolPeriodMs, InitialPhase, VisionRange,
 * VisionHalfAngleDeg in degrees, and an optional Name.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentStealthGuardDto
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public int PatrolPeriodMs { get; set; }
    public double InitialPhase { get; set; }
    public double VisionRange { get; set; }
    public double VisionHalfAngleDeg { get; set; }
    public string? Name { get; set; }
}
