namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

/// <summary>Sink for battle-logic log lines; the host (client or server) supplies one.</summary>
public interface IBattleLogger
{
    void Log(BattleLogLevel level, string message, Exception? exception);
}
