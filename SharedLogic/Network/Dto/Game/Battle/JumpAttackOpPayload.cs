namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"jump_attack" op: leap out to (ToX, ToY), hold, leap back; CurveHeight is the arc peak in px.</summary>
public class JumpAttackOpPayload
{
    public int Unit { get; set; }
    public double ToX { get; set; }
    public double ToY { get; set; }
    public int OutTicks { get; set; }
    public int HoldTicks { get; set; }
    public int BackTicks { get; set; }
    public double CurveHeight { get; set; }
}
