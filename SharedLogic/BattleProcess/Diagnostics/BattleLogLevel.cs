namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

public enum BattleLogLevel
{
}
