namespace Lordemex.SharedLogic.BattleProcess.Protocol;

/// <summary>Action-bar progress (0..1) per unit number at one moment.</summary>
public class ActionBarSnapshot
{
    public Dictionary<int, float> AllUnitsProgress { get; set; } = new();
}
