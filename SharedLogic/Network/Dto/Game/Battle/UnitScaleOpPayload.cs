namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>unit_scale</c> op; DurationTicks 0 applies the scale at once.</summary>
public class UnitScaleOpPayload
{
    public int Unit { get; set; }
    public float ScaleX { get; set; } = 1f;
    public float ScaleY { get; set; } = 1f;
    public int DurationTicks { get; set; }
}
