namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"war_anim_speedup" op; rates of 1 or a clear remove the speedup, 0 ticks lasts until cleared.</summary>
public class WarAnimSpeedupOpPayload
{
    public int Unit { get; set; }
    public float ModelRate { get; set; } = 1f;
    public float FxRate { get; set; } = 1f;
    public int DurationTicks { get; set; }
    public bool Clear { get; set; }
}
