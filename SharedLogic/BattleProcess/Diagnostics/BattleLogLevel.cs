/*
 * Severity levels passed to IBattleLogger.Log, from least to most severe.
 */
namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

public enum BattleLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
