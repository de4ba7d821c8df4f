/*
 * Battle scene states, running from outside any battle, through waiting for the battle to start,
 * to idle.
 */
namespace Lordemex.SharedLogic.BattleProcess.Scene;

public enum BattleSceneState
{
    NotInBattle,
    等待战斗开始,
    Idle,
}
