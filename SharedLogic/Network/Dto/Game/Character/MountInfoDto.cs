/*
 * State of one mount: identity and level progress, the five character stat bonuses it grants, and
 * its growth values. It also covers satiety and goodwill, ride and controlled-pet links, ornament
 * data, dye JSON, and skills.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MountInfoDto
{
    public long MountId { get; set; }
    public string? Name { get; set; }
    public string Race { get; set; } = "";
    public int ShapeId { get; set; }
    public int Level { get; set; }
    public long Exp { get; set; }
    public long NextLevelExp { get; set; }
    public string? MainAttribute { get; set; }
    public int CharConBonus { get; set; }
    public int CharMagBonus { get; set; }
    public int CharStrBonus { get; set; }
    public int CharStaBonus { get; set; }
    public int CharAgiBonus { get; set; }
    public double InitialGrowth { get; set; }
    public double PostNatalGrowth { get; set; }
    /// <summary>
    /// Sent next to InitialGrowth and PostNatalGrowth rather than computed from them here.
    /// </summary>
    public double TotalGrowth { get; set; }
    public int AuraProgress { get; set; }
    public int Satiety { get; set; }
    public double SatietyCoef { get; set; }
    public int Goodwill { get; set; }
    public int MoveSpeedBonusPct { get; set; }
    public bool IsActiveRide { get; set; }
    public List<long>? ControlledPetIds { get; set; }
    public int? OrnamentItemId { get; set; }
    public int OrnamentRealm { get; set; }
    public int OrnamentDurability { get; set; }
    public string? OrnamentStatType { get; set; }
    public int OrnamentStatValue { get; set; }
    public bool HideOrnament { get; set; }
    public string DyeJson { get; set; } = "";
    /// <summary>
    /// Maps an int key to an int value. The point fields after it give the budget, what remains,
    /// extra exchanged points, and points granted by level.
    /// </summary>
    public Dictionary<int, int>? Skills { get; set; }
    public int TotalSkillPointsBudget { get; set; }
    public int RemainingSkillPoints { get; set; }
    public int ExtraExchangedPoints { get; set; }
    public int LevelGrantedPoints { get; set; }
}
