namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionSnapshotDto
{
    public int BattleType { get; set; }
    public int CurrentRound { get; set; }
    public bool ForbidEscape { get; set; }
    public string FormationSide1 { get; set; } = "";
    public string FormationSide2 { get; set; } = "";
    public FormationSummaryDto? FormationSummary { get; set; }
    public List<BattleSessionUnitDto> Units { get; set; } = new();
    /// <summary>Action-bar progress per unit number, for resuming a battle.</summary>
    public Dictionary<int, float>? ResumeActionBars { get; set; }
    /// <summary>Actions taken so far per unit number, for resuming a battle.</summary>
    public Dictionary<int, int> ResumeActionCounts { get; set; } = new();
}
