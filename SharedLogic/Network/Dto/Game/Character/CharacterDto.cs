/*
 * Full character snapshot sent over the network. It holds identity, level and experience, map
 * position, a SnapshotVersion, equipment, wardrobe and model views, title, and pet and cute pet
 * fields. Nested types in this file split out the rest: CharacterDerivedDto holds derived combat
 * numbers, CharacterStatsDto holds the five attributes and free points, and
 * CharacterCombatSkillDto holds a single skill id. Derived, Stats and Combat are nullable, so a
 * snapshot may omit any of them.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CharacterDto
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string? Name { get; set; }
    public string Model { get; set; } = "";
    public string Race { get; set; } = "";
    public string? Faction { get; set; }
    public bool IsActive { get; set; }
    public int Level { get; set; }
    public long Exp { get; set; }
    public long LevelUpExp { get; set; }
    public int Popularity { get; set; }
    public int MapId { get; set; }
    public int PosX { get; set; }
    public int PosY { get; set; }
    public long SnapshotVersion { get; set; }
    public CharacterDerivedDto? Derived { get; set; }
    public CharacterStatsDto? Stats { get; set; }
    public List<CharacterCombatSkillDto>? Combat { get; set; }
    public int LifeStamina { get; set; }
    public int MaxLifeStamina { get; set; }
    public int LifeVitality { get; set; }
    public int MaxLifeVitality { get; set; }
    /// <summary>
    /// EquipmentSlots maps an int slot key to raw JSON and starts empty. EquipmentSlotUids is a
    /// separate nullable map, also keyed by int, that may be absent.
    /// </summary>
    public Dictionary<int, JsonElement> EquipmentSlots { get; set; } = new();
    public Dictionary<int, long>? EquipmentSlotUids { get; set; }
    public string? EquippedBaseWeapon { get; set; }
    public string? EquippedBaseWeapon2 { get; set; }
    /// <summary>
    /// OfficialWardrobeJson defaults to an empty string, not null, so an unset wardrobe arrives as
    /// "".
    /// </summary>
    public string OfficialWardrobeJson { get; set; } = "";
    public ModelEntityViewDto? ModelView { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public string? ActiveTitleId { get; set; }
    public string? ActiveTitleName { get; set; }
    /// <summary>
    /// Carry limit and expand count are plain ints here; ExpandPetCarryResponseDto reports its own
    /// CarryLimit and MaxCarryLimit separately.
    /// </summary>
    public int PetCarryLimit { get; set; }
    public int PetCarryExpandCount { get; set; }
    /// <summary>
    /// These flatten the values that CutePetStateDto holds as ShapeId, Name, Visible, Level and
    /// Stamina.
    /// </summary>
    public int CutePetShapeId { get; set; }
    public string? CutePetName { get; set; }
    public bool CutePetVisible { get; set; }
    public int CutePetLevel { get; set; }
    public int CutePetStamina { get; set; }
}

/// <summary>角色派生属性（气血/魔法/愤怒与战斗数值）。</summary>
public class CharacterDerivedDto
{
    public int CurrentHp { get; set; }
    public int MaxHp { get; set; }
    public int HpCap { get; set; }
    public int CurrentMp { get; set; }
    public int MaxMp { get; set; }
    public int CurrentRage { get; set; }
    public int MaxRage { get; set; }
    public int Damage { get; set; }
    public int Defense { get; set; }
    public int Speed { get; set; }
    public int BattleSpeed { get; set; }
    public int Dodge { get; set; }
    public int Spirit { get; set; }
    public int Hit { get; set; }
    public int FaShang { get; set; }
    public int FaFang { get; set; }
    public int MagicDamage { get; set; }
    public int MagicDefense { get; set; }
    public int MagicDamageResult { get; set; }
    public int FixedDamage { get; set; }
    public int HealPower { get; set; }
    public int HpRecoverEffect { get; set; }
    public int Block { get; set; }
    public int PierceLevel { get; set; }
    /// <summary>
    /// Most secondary stats pair an int level with a double percent, such as PierceLevel with
    /// PiercePercent. Each percent is its own field and is not computed from the level here.
    /// </summary>
    public double PiercePercent { get; set; }
    public int BerserkLevel { get; set; }
    public double FrenzyPercent { get; set; }
    public int PhysicalCritLevel { get; set; }
    public double PhysicalCritPercent { get; set; }
    public int AntiPhysicalCritLevel { get; set; }
    public double AntiPhysicalCritPercent { get; set; }
    public int MagicCritLevel { get; set; }
    public double SpellCritPercent { get; set; }
    public int AntiMagicCritLevel { get; set; }
    public double AntiMagicCritPercent { get; set; }
    public int SealHitLevel { get; set; }
    public double SealHitPercent { get; set; }
    public int AntiSealLevel { get; set; }
    public double AntiSealPercent { get; set; }
}

/// <summary>角色五维与未分配点。</summary>
public class CharacterStatsDto
{
    public int Constitution { get; set; }
    public int Mana { get; set; }
    public int Strength { get; set; }
    public int Endurance { get; set; }
    public int Agility { get; set; }
    public int FreePoints { get; set; }
}

/// <summary>
/// Holds only a skill id; CharacterDto.Combat lists these per character.
/// </summary>
public class CharacterCombatSkillDto
{
    public int SkillId { get; set; }
}
