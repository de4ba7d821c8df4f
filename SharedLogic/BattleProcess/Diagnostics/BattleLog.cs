namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

/// <summary>Engine-free battle log front; lines go to the logger the host registered, or nowhere.</summary>
public static class BattleLog
{
    private static IBattleLogger? _logger;

    public static void SetLogger(IBattleLogger? logger) => _logger = logger;

    public static void Warn(string message) => _logger?.Log(BattleLogLevel.Warning, message, null);
}
