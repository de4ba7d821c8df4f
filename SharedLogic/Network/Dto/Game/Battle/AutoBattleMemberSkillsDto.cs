namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>The skills one party member (or pet) may use in auto battle.</summary>
public class AutoBattleMemberSkillsDto
{
    public long OwnerId { get; set; }
    public bool IsPet { get; set; }
    public bool HasLihun { get; set; }
    public List<AutoBattleSkillDto>? Skills { get; set; }
}

public class AutoBattleSkillDto
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public int RageCost { get; set; }
    public string? TargetSide { get; set; }
}
