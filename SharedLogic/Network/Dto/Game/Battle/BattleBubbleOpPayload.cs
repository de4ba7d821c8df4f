namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Payload of the <c>battle_bubble</c> op; Clear or blank Text removes the unit's bubble.</summary>
public class BattleBubbleOpPayload
{
    public int Unit { get; set; }
    public string? Text { get; set; }
    public string? Style { get; set; }
    public bool Clear { get; set; }
    public int DurationTicks { get; set; }
}
