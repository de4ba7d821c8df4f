/*
 * Returns Ok, Error and an optional WorldTrajectoryDto for a motion request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentWorldMotionResponseDto
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public WorldTrajectoryDto? Trajectory { get; set; }
}
