namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>An actor's battle clip set: actions by id, and the idle/cast/hit action names.</summary>
public class BattleActorClipViewDto
{
    public int ShapeId { get; set; }
    public string Idle { get; set; } = "";
    public string Cast { get; set; } = "";
    public string? Hit { get; set; }
    /// <summary>[x, y]</summary>
    public float[] CenterOffset { get; set; } = Array.Empty<float>();
    /// <summary>[x, y]</summary>
    public float[] TopOffset { get; set; } = Array.Empty<float>();
    public Dictionary<string, BattleActorActionClipViewDto> Actions { get; set; } = new();
}
