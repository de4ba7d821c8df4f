namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"tactics_mark" op: a head pin on a unit (kind focus / support / warning).</summary>
public class TacticsMarkOpPayload
{
    public int Unit { get; set; }
    public string? MarkId { get; set; }
    public string? Kind { get; set; }
    public string? Text { get; set; }
    public string? SubTag { get; set; }
    public bool Visible { get; set; } = true;
    public bool Clear { get; set; }
}
