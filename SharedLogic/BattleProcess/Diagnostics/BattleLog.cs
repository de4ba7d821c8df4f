namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

public static class BattleLog
{
}
