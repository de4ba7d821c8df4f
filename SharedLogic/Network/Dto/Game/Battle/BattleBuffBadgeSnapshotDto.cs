namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleBuffBadgeSnapshotDto
{
    public int UnitNumber { get; set; }
    public string? BuffId { get; set; }
    public string? BuffTitle { get; set; }
    public string? StatusName { get; set; }
    public int Stacks { get; set; }
    public int RemainingTurns { get; set; }
    public bool Permanent { get; set; }
    public bool ShowRedDot { get; set; }
    public bool? Visible { get; set; }
}
