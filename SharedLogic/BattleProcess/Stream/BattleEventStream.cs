namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class BattleEventStream
{
}
