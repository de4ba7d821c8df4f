namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>A HUD mark on a unit; Kind "bubble" shows Label as a battle bubble.</summary>
public class BattleActiveMarkSnapshotDto
{
    public int UnitNumber { get; set; }
    public string? Kind { get; set; }
    public string? Label { get; set; }
    public string? Style { get; set; }
    public bool? Visible { get; set; }
}
