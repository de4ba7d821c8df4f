namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Battle-wide presentation rules, each a JSON document.</summary>
public class BattleCommonVisualDto
{
    public string? DamageNumberJson { get; set; }
    public string? DeathRuleJson { get; set; }
    public string? MeleeRuleJson { get; set; }
}
