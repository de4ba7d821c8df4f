namespace Lordemex.SharedLogic.BattleProcess.Stream;

public static class BattleUiActionBuilder
{
}
