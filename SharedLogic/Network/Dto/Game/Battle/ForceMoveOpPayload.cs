namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"force_move" op: pushed to (ToX, ToY) over MoveTicks; Finish "return" comes back over ReturnTicks, "stay" stays.</summary>
public class ForceMoveOpPayload
{
    public int Unit { get; set; }
    public double ToX { get; set; }
    public double ToY { get; set; }
    public int MoveTicks { get; set; }
    public string? Finish { get; set; }
    public int ReturnTicks { get; set; }
}
