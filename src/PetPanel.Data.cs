/*
 * Holds one pet's state as an immutable record nested in the partial PetPanel class, with every
 * property settable only through an object initializer. As a record it compares by value, property
 * by property, and a `with` expression copies it with chosen properties changed.
 */
using System;
using System.Collections.Generic;

public partial class PetPanel : DataBoundPanel, DORSAREN.UI.OfficialKit.IPanelView<PetPanelViewModel> {
	public partial record PetData {
		public string Name { get; init; }
		public int Level { get; init; }
		public string Carry { get; init; }
		public bool Battling { get; init; }
		public int HpCur { get; init; }
		public int HpMax { get; init; }
		public int MpCur { get; init; }
		public int MpMax { get; init; }
		public int Atk { get; init; }
		public int Def { get; init; }
		public int Spd { get; init; }
		public int SP { get; init; }
		public int Vit { get; init; }
		public int Mag { get; init; }
		public int Str { get; init; }
		public int End { get; init; }
		public int Agi { get; init; }
		public int Pot { get; init; }
		public int AtkApt { get; init; }
		public int DefApt { get; init; }
		public int VitApt { get; init; }
		public int MagApt { get; init; }
		public int SpdApt { get; init; }
		public int DodgeApt { get; init; }
		public string Lifespan { get; init; }
		public float Growth { get; init; }
		public string Element { get; init; }
		public int Loyalty { get; init; }
		public int ExpCur { get; init; }
		public int ExpMax { get; init; }
		public int Eq0 { get; init; }
		public int Eq1 { get; init; }
		public int Eq2 { get; init; }
		/// <summary>
		/// Unlike SuperBless, this and the other collection properties have no initializer, so they
		/// stay null unless the initializer sets them.
		/// </summary>
		public IReadOnlyList<string> Skills { get; init; }
		public IReadOnlyList<string> SkillsMagic { get; init; }
		public IReadOnlyCollection<string> MustHaveSkills { get; init; }
		public string Model { get; init; }
		public string EquipSlotsJson { get; init; }
		public string EquipItemsJson { get; init; }
		public int UnlockedSlots { get; init; }
		public int SkillSlotHardCap { get; init; }
		public IReadOnlyCollection<string> LockedSkills { get; init; }
		public IReadOnlyCollection<string> MustHaveSkillsMagic { get; init; }
		/// <summary>
		/// Nullable, so null here differs from zero; MagicDamage follows the same rule.
		/// </summary>
		public int? MagicDefense { get; init; }
		public bool IsMutated { get; init; }
		public bool IsAdvanced { get; init; }
		public string AuthCode { get; init; }
		public int VariantColorIndex { get; init; }
		public int MengyingThemeId { get; init; }
		public int ChildJinyiShapeId { get; init; }
		public bool HasAccessory { get; init; }
		public int AccessoryColorIndex { get; init; }
		public int? MagicDamage { get; init; }
		public int BattleSpd { get; init; }
		public int StarLevel { get; init; }
		/// <summary>
		/// Defaults to an empty array, so it reads as empty rather than null when left unset.
		/// </summary>
		public IReadOnlyList<string> SuperBless { get; init; } = Array.Empty<string>();
		public int Spirit { get; init; }
	}
}
