namespace Lordemex.SharedLogic.BattleProcess.Scene;

/// <summary>Client-side hints for one skill; the remote service has none to give yet.</summary>
public class SkillClientHintData
{
}
