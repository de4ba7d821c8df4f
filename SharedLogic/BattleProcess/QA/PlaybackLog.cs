namespace Lordemex.SharedLogic.BattleProcess.QA;

public class PlaybackLog
{
}
