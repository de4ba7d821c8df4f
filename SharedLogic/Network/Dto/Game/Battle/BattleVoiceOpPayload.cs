namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>battle_voice</c> op. Clear without a unit clears every voice.</summary>
public class BattleVoiceOpPayload
{
    public int Unit { get; set; }
    public string? VoiceId { get; set; }
    public string? PriorityTier { get; set; }
    public string? Scene { get; set; }
    public float Volume { get; set; } = 1f;
    public int DurationMs { get; set; }
    public bool PreemptLower { get; set; } = true;
    public bool Clear { get; set; }
}
