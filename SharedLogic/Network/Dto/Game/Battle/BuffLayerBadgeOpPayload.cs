namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>buff_layer_badge</c> op: one badge per unit and buff.</summary>
public class BuffLayerBadgeOpPayload
{
    public int Unit { get; set; }
    public string? BuffId { get; set; }
    public int Stacks { get; set; }
    public int RemainingTurns { get; set; }
    public bool Permanent { get; set; }
    public bool ShowRedDot { get; set; }
    public bool Visible { get; set; } = true;
}
