namespace Lordemex.SharedLogic.BattleProcess.Entities;

public class BattleAction
{
}
