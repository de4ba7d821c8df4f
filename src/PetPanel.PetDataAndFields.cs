/*
 * Holds the pet panel's data shapes and the state it keeps between refreshes: a record carrying
 * one pet's stats, aptitudes, equipment, skills and look, a private skill-slot record, and the
 * lists and arrays the panel fills later. The aptitude text helpers read _currentPet and turn one
 * aptitude each into label text. When no pet is selected they return an empty string, so labels
 * clear instead of throwing.
 */
using Godot;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN;


public partial class PetPanel : DataBoundPanel, IPanelView<PetPanelViewModel>
{
    /// <summary>
    /// Pairs a skill name and description with its slot state; _allSkillSlots holds these in slot
    /// order.
    /// </summary>
    private record SkillSlotData(string SkillName, string Desc, SkillSlotState State);

    public partial record PetData
    {
        /// <summary>
        /// The first 33 parameters, Name through Eq2, are required and positional, so their order
        /// must not change. Every later one is optional: collections default to null, both JSON
        /// strings to "{}", VariantColorIndex to -1, and MagicDefense and MagicDamage to null,
        /// which is distinct from zero.
        /// </summary>
        public PetData(
            string Name, int Level, string Carry, bool Battling,
            int HpCur, int HpMax, int MpCur, int MpMax,
            int Atk, int Def, int Spd, int SP,
            int Vit, int Mag, int Str, int End, int Agi, int Pot,
            int AtkApt, int DefApt, int VitApt, int MagApt, int SpdApt, int DodgeApt,
            string Lifespan, float Growth, string Element,
            int Loyalty, int ExpCur, int ExpMax,
            int Eq0, int Eq1, int Eq2,
            System.Collections.Generic.IReadOnlyList<string> Skills = null,
            System.Collections.Generic.IReadOnlyList<string> SkillsMagic = null,
            System.Collections.Generic.IReadOnlyCollection<string> MustHaveSkills = null,
            string Model = null,
            string EquipSlotsJson = "{}", string EquipItemsJson = "{}",
            int UnlockedSlots = 0, int SkillSlotHardCap = 0,
            System.Collections.Generic.IReadOnlyCollection<string> LockedSkills = null,
            System.Collections.Generic.IReadOnlyCollection<string> MustHaveSkillsMagic = null,
            int? MagicDefense = null,
            bool IsMutated = false,
            bool IsAdvanced = false,
            string AuthCode = "",
            int VariantColorIndex = -1,
            int MengyingThemeId = 0,
            int ChildJinyiShapeId = 0,
            bool HasAccessory = false,
            int AccessoryColorIndex = 0,
            int? MagicDamage = null,
            int BattleSpd = 0,
            int StarLevel = 0,
            System.Collections.Generic.IReadOnlyList<string> SuperBless = null,
            int Spirit = 0)
        {
            // Each argument is copied to the property of the same name. A parameter added to the
            // signature needs its own line here, or that property keeps its default value.
            this.Name = Name;
            this.Level = Level;
            this.Carry = Carry;
            this.Battling = Battling;
            this.HpCur = HpCur;
            this.HpMax = HpMax;
            this.MpCur = MpCur;
            this.MpMax = MpMax;
            this.Atk = Atk;
            this.Def = Def;
            this.Spd = Spd;
            this.SP = SP;
            this.Vit = Vit;
            this.Mag = Mag;
            this.Str = Str;
            this.End = End;
            this.Agi = Agi;
            this.Pot = Pot;
            this.AtkApt = AtkApt;
            this.DefApt = DefApt;
            this.VitApt = VitApt;
            this.MagApt = MagApt;
            this.SpdApt = SpdApt;
            this.DodgeApt = DodgeApt;
            this.Lifespan = Lifespan;
            this.Growth = Growth;
            this.Element = Element;
            this.Loyalty = Loyalty;
            this.ExpCur = ExpCur;
            this.ExpMax = ExpMax;
            this.Eq0 = Eq0;
            this.Eq1 = Eq1;
            this.Eq2 = Eq2;
            this.Skills = Skills;
            this.SkillsMagic = SkillsMagic;
            this.MustHaveSkills = MustHaveSkills;
            this.Model = Model;
            this.EquipSlotsJson = EquipSlotsJson;
            this.EquipItemsJson = EquipItemsJson;
            this.UnlockedSlots = UnlockedSlots;
            this.SkillSlotHardCap = SkillSlotHardCap;
            this.LockedSkills = LockedSkills;
            this.MustHaveSkillsMagic = MustHaveSkillsMagic;
            this.MagicDefense = MagicDefense;
            this.IsMutated = IsMutated;
            this.IsAdvanced = IsAdvanced;
            this.AuthCode = AuthCode;
            this.VariantColorIndex = VariantColorIndex;
            this.MengyingThemeId = MengyingThemeId;
            this.ChildJinyiShapeId = ChildJinyiShapeId;
            this.HasAccessory = HasAccessory;
            this.AccessoryColorIndex = AccessoryColorIndex;
            this.MagicDamage = MagicDamage;
            this.BattleSpd = BattleSpd;
            this.StarLevel = StarLevel;
            this.SuperBless = SuperBless;
            this.Spirit = Spirit;
        }
    }

    /// <summary>
    /// Does no setup; every field is initialized by its own initializer.
    /// </summary>
    public PetPanel()
    {
    }

    /// <summary>
    /// Starts as an empty list rather than null, so code can iterate it before any pets are loaded.
    /// </summary>
    private System.Collections.Generic.List<PetPanel.PetData> _displayPets = new System.Collections.Generic.List<PetPanel.PetData>();

    private string _petNameRaw = "";
    /// <summary>
    /// Fixed at length 5, the same length as _officialAddBtns and _officialSubBtns. All entries
    /// start at 0.
    /// </summary>
    private readonly int[] _petPend = new int[5];
    /// <summary>
    /// Starts empty rather than null, like the other collections.
    /// </summary>
    private System.Collections.Generic.List<PetListItemDto> _ownedPets = new System.Collections.Generic.List<PetListItemDto>();
    /// <summary>
    /// Array.Empty keeps this non-null before the first load, so loops over it simply run zero
    /// times.
    /// </summary>
    private PetPanel.SkillSlotData[] _allSkillSlots = System.Array.Empty<PetPanel.SkillSlotData>();
    private System.Collections.Generic.IReadOnlyList<PetCifuSkillEntry> _curStarCifu = System.Array.Empty<PetCifuSkillEntry>();

    // ===== OFFICIAL theme node refs (SP2b-5.4.107B) =====
    private readonly System.Collections.Generic.List<Godot.TextureRect> _officialStarIcons = new System.Collections.Generic.List<Godot.TextureRect>();
    /// <summary>
    /// Starts empty rather than null, so string comparisons against it need no null check.
    /// </summary>
    private string _cosmeticBaseKey = "";
    /// <summary>
    /// Both arrays have 5 slots whose elements stay null until buttons are assigned.
    /// </summary>
    private readonly OfficialButton[] _officialAddBtns = new OfficialButton[5];
    private readonly OfficialButton[] _officialSubBtns = new OfficialButton[5];

    /// <summary>
    /// ?. yields a null string when _currentPet is null, and ?? turns that into "". For example,
    /// AtkApt 1200 gives "1200".
    /// </summary>
    private string AtkAptText()
    {
        return _currentPet?.AtkApt.ToString() ?? "";
    }

    /// <summary>
    /// Follows the same null-to-empty pattern as AtkAptText, applied to DefApt.
    /// </summary>
    private string DefAptText()
    {
        return _currentPet?.DefApt.ToString() ?? "";
    }

    private string VitAptText()
    {
        return _currentPet?.VitApt.ToString() ?? "";
    }

    private string MagAptText()
    {
        return _currentPet?.MagApt.ToString() ?? "";
    }

    private string SpdAptText()
    {
        return _currentPet?.SpdApt.ToString() ?? "";
    }

    /// <summary>
    /// Follows the same null-to-empty pattern for DodgeApt, the last of the six aptitudes.
    /// </summary>
    private string DodgeAptText()
    {
        return _currentPet?.DodgeApt.ToString() ?? "";
    }
}
