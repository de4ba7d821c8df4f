namespace Lordemex.SharedLogic.BattleProcess.Scene;

public enum BattleSceneState
{
}
