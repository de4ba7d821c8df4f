namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"huanmo" op: a transformation form shown on a unit; action "clear" (or Clear) ends it.</summary>
public class HuanMoOpPayload
{
    public int Unit { get; set; }
    public string? Action { get; set; }
    public string? FormKey { get; set; }
    public string? AssetId { get; set; }
    public int Stage { get; set; }
    public int DurationTicks { get; set; }
    public bool Clear { get; set; }
}
