namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleEffectBatchDeclaration
{
}
