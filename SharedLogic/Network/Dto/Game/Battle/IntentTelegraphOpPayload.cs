namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"intent_telegraph" op: what an enemy is about to do (severity normal / support / elite / critical).</summary>
public class IntentTelegraphOpPayload
{
    public int Unit { get; set; }
    public string? IntentKey { get; set; }
    public string? Severity { get; set; }
    public int TargetUnit { get; set; }
    public string? Label { get; set; }
    public string? SubTag { get; set; }
    public bool Visible { get; set; } = true;
    public bool Clear { get; set; }
}
