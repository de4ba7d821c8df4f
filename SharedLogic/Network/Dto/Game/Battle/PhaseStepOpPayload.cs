namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>"phase_step" op: a boss enters content phase PhaseIndex of PhaseCount.</summary>
public class PhaseStepOpPayload
{
    public int Unit { get; set; }
    public int PhaseIndex { get; set; }
    public int PhaseCount { get; set; }
    public string? PhaseName { get; set; }
    public string? CutinAssetId { get; set; }
}
