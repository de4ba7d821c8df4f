namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>unit_pose</c> op; HoldTicks 0 holds the pose until replaced.</summary>
public class UnitPoseOpPayload
{
    public int Unit { get; set; }
    public string? Pose { get; set; }
    public bool Loop { get; set; }
    public int HoldTicks { get; set; }
}
