using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

// First-commit preflight-encounter fields and helpers of SceneManager.HandoffAndExit.cs, used by nothing: the reload switch keeps
// this state in ReloadSwitchState (SceneManager.SwitchStates.cs: hasPreflightEncounter, preflightEncounterResp,
// reportSuperseded, OnReportSuperseded, ApplyPreflightEncounter). Kept out of the build (see README).
public partial class SceneManager : Node
{
    private bool hasPreflightEncounter;
    private bool reportSuperseded;
    private MapMoveReportResponseDto preflightEncounterResp;

    private void MarkReportSuperseded(bool sup)
    {
        reportSuperseded = sup;
    }

    private void ApplyPreflightEncounter()
    {
        ApplyMoveReport(preflightEncounterResp);
    }
}
