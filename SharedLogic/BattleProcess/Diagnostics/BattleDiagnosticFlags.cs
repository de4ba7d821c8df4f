namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

public static class BattleDiagnosticFlags
{
    /// <summary>Whether battle-state dumps are written automatically (toggled from the test panel).</summary>
    public static bool AutoDumpEnabled { get; set; }
}
