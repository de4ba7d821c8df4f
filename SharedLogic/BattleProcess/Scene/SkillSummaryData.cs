namespace Lordemex.SharedLogic.BattleProcess.Scene;

/// <summary>A skill as the battle command panel lists it.</summary>
public class SkillSummaryData
{
    public string Id { get; set; } = "";
    /// <summary>"敌方" / "友方" / ...</summary>
    public string TargetSide { get; set; } = "";
    public int TargetCount { get; set; }
    /// <summary>"auto_submit_no_target" for skills submitted without picking a target.</summary>
    public string UiInteractionKind { get; set; } = "";
}
