namespace Lordemex.SharedLogic.BattleProcess.Protocol;

public class ActionBarSnapshot
{
}
