/*
 * Describes one battle unit in a session snapshot: its identity and model, side and formation
 * placement, appearance options, liveness and resource values, and its skill, status and cooldown
 * lists.
 */
using Lordemex.SharedLogic.BattleProcess.Scene;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>One unit of a battle snapshot. Side 1 is the enemy side; Type 2 is a pet.</summary>
public class BattleSessionUnitDto
{
    public int Number { get; set; }
    public string InstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ModelKey { get; set; } = "";
    public ModelEntityViewDto? ModelView { get; set; }
    public int Side { get; set; }
    /// <summary>
    /// Stored apart from Side; nothing here keeps the two in step.
    /// </summary>
    public bool IsPlayerSide { get; set; }
    public int Type { get; set; }
    public string Kind { get; set; } = "";
    public int Level { get; set; }
    public int Position { get; set; }
    public string Formation { get; set; } = "";
    public int FormationSlot { get; set; }
    public int CharacterId { get; set; }
    public int PetId { get; set; }
    public int OwnerUnitNumber { get; set; }
    /// <summary>
    /// Held as a raw string that is empty by default; it is not parsed here.
    /// </summary>
    public string OfficialWardrobeJson { get; set; } = "";
    public string OfficialWardrobeModel { get; set; } = "";
    public int WeaponSubClass { get; set; }
    public int WeaponLevel { get; set; }
    public int AttackStyle { get; set; }
    public int CaptureRemaining { get; set; }
    public bool IsEliteBoss { get; set; }
    public bool IsElf { get; set; }
    public bool IsChild { get; set; }
    public bool IsMutated { get; set; }
    public bool IsAdvanced { get; set; }
    public string? AuthCode { get; set; }
    public int VariantColorIndex { get; set; }
    public int MengyingThemeId { get; set; }
    public int ChildJinyiShapeId { get; set; }
    public bool HasAccessory { get; set; }
    public int AccessoryColorIndex { get; set; }
    /// <summary>
    /// Defaults to true, so a unit built without setting it counts as alive.
    /// </summary>
    public bool IsAlive { get; set; } = true;
    public bool IsHidden { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int TrueMaxHp { get; set; }
    public int Mp { get; set; }
    public int MaxMp { get; set; }
    public int Rage { get; set; }
    public int MaxRage { get; set; }
    public int LingYuan { get; set; }
    /// <summary>
    /// ResumeStatuses, StatusNames, FabaoSummaries, LingBaoSummaries and SkillDisableReasons may be
    /// null and need a null check. SkillSummaries, EquipSpecialSummaries, OwnedSkillNames and
    /// Cooldowns start empty instead.
    /// </summary>
    public List<BattleSessionStatusDto>? ResumeStatuses { get; set; }
    public List<string>? StatusNames { get; set; }
    public List<SkillSummaryData> SkillSummaries { get; set; } = new();
    public List<SkillSummaryData> EquipSpecialSummaries { get; set; } = new();
    public List<SkillSummaryData>? FabaoSummaries { get; set; }
    public List<SkillSummaryData>? LingBaoSummaries { get; set; }
    public List<string> OwnedSkillNames { get; set; } = new();
    public Dictionary<string, int> Cooldowns { get; set; } = new();
    public Dictionary<string, string>? SkillDisableReasons { get; set; }
}
