namespace Lordemex.SharedLogic.BattleProcess.Stream;

public class StreamMeta
{
}
