namespace Lordemex.SharedLogic.BattleProcess.Diagnostics;

public interface IBattleLogger
{
}
