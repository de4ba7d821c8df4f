namespace Lordemex.SharedLogic.BattleProcess.Scene;

/// <summary>Client-side targeting hints for one skill.</summary>
public class SkillClientHintData
{
    public string SkillId { get; set; } = "";
    public string TargetSide { get; set; } = "";
    public int TargetCount { get; set; }
    public bool RequiresTarget { get; set; } = true;
    public string Hint { get; set; } = "";
}
