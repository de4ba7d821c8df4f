namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"foot_indicator" op: a ring / arrow under a unit (camp friendly / hostile / observer).</summary>
public class FootIndicatorOpPayload
{
    public int Unit { get; set; }
    public string? Camp { get; set; }
    public bool ShowRing { get; set; } = true;
    public bool ShowArrow { get; set; }
    public float ArrowAngleDeg { get; set; }
    public bool Visible { get; set; } = true;
    public bool Clear { get; set; }
}
