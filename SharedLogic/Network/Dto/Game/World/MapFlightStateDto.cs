/*
 * Flight state reply that gives the flying flag, position, success and reason, plus an optional
 * world pose.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MapFlightStateDto
{
    public bool Flying { get; set; }
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string? Reason { get; set; }
    public WorldPoseDto? WorldPose { get; set; }
    public bool Success { get; set; }
}
