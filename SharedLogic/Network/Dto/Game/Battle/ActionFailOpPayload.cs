namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"action_fail" op: the unit's action fails; a tip shows for DurationTicks.</summary>
public class ActionFailOpPayload
{
    public int Unit { get; set; }
    public int DurationTicks { get; set; }
    public string? TipText { get; set; }
}
