namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"hp_bar_style" op; HpCap below 0 leaves the unit's HP cap unchanged.</summary>
public class HpBarStyleOpPayload
{
    public int Unit { get; set; }
    public string? Style { get; set; }
    public string? BossName { get; set; }
    public int Segments { get; set; }
    public int CurrentSegment { get; set; }
    public int HpCap { get; set; } = -1;
}
