namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"war_avatar_effect" op: an effect shown on a unit's battle avatar; Clear removes it (or all of the unit's when EffectId is empty).</summary>
public class WarAvatarEffectOpPayload
{
    public int Unit { get; set; }
    public string? EffectId { get; set; }
    public string? EffectKey { get; set; }
    public string? AssetId { get; set; }
    public string? Slot { get; set; }
    public bool Loop { get; set; }
    public int DurationTicks { get; set; }
    public bool Clear { get; set; }
}
