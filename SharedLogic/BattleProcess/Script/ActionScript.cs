namespace Lordemex.SharedLogic.BattleProcess.Script;

public class ActionScript
{
}
