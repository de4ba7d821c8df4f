namespace Lordemex.SharedLogic.BattleProcess.Scene;

public class SkillClientHintData
{
}
