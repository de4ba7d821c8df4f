namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>unit_tint</c> op; DurationTicks 0 keeps the tint until replaced.</summary>
public class UnitTintOpPayload
{
    public int Unit { get; set; }
    public string? ColorHex { get; set; }
    public float Intensity { get; set; } = 1f;
    public string? BlendMode { get; set; }
    public int DurationTicks { get; set; }
}
