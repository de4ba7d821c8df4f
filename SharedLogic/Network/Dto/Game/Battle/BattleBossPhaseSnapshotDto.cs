namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleBossPhaseSnapshotDto
{
    public int UnitNumber { get; set; }
    public bool? Visible { get; set; }
    public string? BossName { get; set; }
    public string? Style { get; set; }
    public int Segments { get; set; }
    public int CurrentSegment { get; set; }
    public float? CurrentSegmentRatio { get; set; }
    public int PhaseIndex { get; set; }
    public int PhaseCount { get; set; }
    public string? PhaseName { get; set; }
}
