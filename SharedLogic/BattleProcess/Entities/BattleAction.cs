namespace Lordemex.SharedLogic.BattleProcess.Entities;

/// <summary>A player's battle command as the battle session request sends it.</summary>
public class BattleAction
{
    /// <summary>Command type: attack, skill, fabao, special, lingbao, item, defend, protect, summon, recall, capture, flee, auto.</summary>
    public string Type { get; set; } = "";
    public string? SkillId { get; set; }
    public string? ItemId { get; set; }
    public string? TargetInstanceId { get; set; }
    public int TargetSlot { get; set; }
    public bool IsAuto { get; set; }
}
