namespace Lordemex.SharedLogic.BattleProcess.Protocol;

public class ActionBarPredictorBridge
{
}
