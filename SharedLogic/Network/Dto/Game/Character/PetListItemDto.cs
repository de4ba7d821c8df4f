/*
 * A full listing row for one pet. It covers identity, kind, ownership and storage placement, and
 * appearance variant fields. It also holds level and experience, combat stats, the five base
 * attributes, potentials and growth, plus skill, blessing and equipment data.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetListItemDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Model { get; set; }
    public string Kind { get; set; } = "";
    public string Category { get; set; } = "";
    public string? ShenShouRarity { get; set; }
    public int Level { get; set; }
    public long CurrentExp { get; set; }
    public long MaxExp { get; set; }
    /// <summary>
    /// Nullable, while CarriedByCharacterId is a plain long, so only the active link has a distinct
    /// absent state.
    /// </summary>
    public long? ActiveByCharacterId { get; set; }
    public long CarriedByCharacterId { get; set; }
    public int ActiveStatus { get; set; }
    public int StoragePageIndex { get; set; }
    public bool IsLocked { get; set; }
    public bool IsMutated { get; set; }
    public bool IsAdvanced { get; set; }
    public bool IsLianYao { get; set; }
    public string? AuthCode { get; set; }
    public int VariantColorIndex { get; set; }
    public int ColorScheme { get; set; }
    public int MengyingThemeId { get; set; }
    public int ChildJinyiShapeId { get; set; }
    public bool HasAccessory { get; set; }
    public int AccessoryColorIndex { get; set; }
    public int StarLevel { get; set; }
    public int CurrentHp { get; set; }
    public int MaxHp { get; set; }
    public int CurrentMp { get; set; }
    public int MaxMp { get; set; }
    public int Damage { get; set; }
    public int Defense { get; set; }
    public int Speed { get; set; }
    public int BattleSpeed { get; set; }
    public int MagicPower { get; set; }
    public int MagicDamage { get; set; }
    public int MagicDefense { get; set; }
    public int Spirit { get; set; }
    public int Constitution { get; set; }
    public int Magic { get; set; }
    public int Strength { get; set; }
    public int Stamina { get; set; }
    public int Agility { get; set; }
    /// <summary>
    /// Sent beside the six per-stat potential fields, and no value here is computed from another.
    /// </summary>
    public int Potential { get; set; }
    public int AttackPotential { get; set; }
    public int DefensePotential { get; set; }
    public int HpPotential { get; set; }
    public int MpPotential { get; set; }
    public int SpeedPotential { get; set; }
    public int DodgePotential { get; set; }
    public double Growth { get; set; }
    public int Lifespan { get; set; }
    public int Loyalty { get; set; }
    public string Element { get; set; } = "";
    public string? Trait { get; set; }
    public int TraitChance { get; set; }
    /// <summary>
    /// Skills and LockedSkills start empty; UnlockedSlots and SkillSlotHardCap arrive as plain
    /// numbers.
    /// </summary>
    public List<string> Skills { get; set; } = new();
    public List<string> LockedSkills { get; set; } = new();
    public int UnlockedSlots { get; set; }
    public int SkillSlotHardCap { get; set; }
    public List<string> SuperBless { get; set; } = new();
    /// <summary>
    /// Nullable, whereas SuperBless starts as an empty list.
    /// </summary>
    public List<string>? TempBless { get; set; }
    public List<bool>? BlessLocks { get; set; }
    /// <summary>
    /// Uses the same property names as PetEquipResponseDto, which also sends EquipUidRefsJson.
    /// </summary>
    public string? EquipSlotsJson { get; set; }
    public string? EquipItemsJson { get; set; }
    public ModelEntityViewDto? ModelView { get; set; }
}
