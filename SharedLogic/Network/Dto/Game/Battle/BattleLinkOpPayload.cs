namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"battle_link" op: a beam between two units; Clear removes it.</summary>
public record BattleLinkOpPayload
{
    public string? LinkId { get; set; }
    public int SourceUnit { get; set; }
    public int TargetUnit { get; set; }
    public string? Style { get; set; }
    public string? AssetId { get; set; }
    /// <summary>0 keeps the link until it is cleared.</summary>
    public int DurationTicks { get; set; }
    public bool Clear { get; set; }
}
