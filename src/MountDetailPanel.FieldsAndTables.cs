/*
 * Declares the widget arrays, lookup tables and two helpers of the mount detail panel: pet slots,
 * an eight-slot skill tree, twenty-slot feed and realm bags, five main-attribute checks and
 * six-colour dye pickers. BuildOrnamentInfo turns the current mount's ornament into a title and a
 * multi-line detail text. OnDyeOrnMethod blocks ornament dyeing without an ornament, otherwise
 * stores the chosen index and re-renders the dye sub-dialog. Both read CurrentMount and stop early
 * when it yields null.
 */
using System.Collections.Generic;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;


    /// <summary>
    /// 坐骑面板。
    /// </summary>
    public partial class MountDetailPanel : DataBoundPanel
    {
        private List<MountInfoDto> _mounts = new();
        private List<PetListItemDto> _pets = new();
        private readonly OfficialItemSlot[] _petSlots = new OfficialItemSlot[4];
        private readonly TextureRect[] _petSlotAvatars = new TextureRect[4];

        // ═══ 技能树 ═══
        private readonly OfficialItemSlot[] _skSlots = new OfficialItemSlot[8];
        private readonly OfficialButton[] _skAddBtns = new OfficialButton[8];
        private readonly OfficialRichText[] _skLvBadges = new OfficialRichText[8];
        /// <summary>
        /// Eight entries, matching the eight skill slot, add-button and level-badge arrays by
        /// count.
        /// </summary>
        private readonly int[] _skSlotSkillIds = new int[8];
        /// <summary>
        /// Starts on 13001, the first id of the first SkillBranches entry.
        /// </summary>
        private int _selectedSkillId = 13001;
        private int _spPendingCount = 1;

        // ═══ 物品栏饲料/修炼物（背包）═══
        private readonly OfficialItemSlot[] _feedSlots = new OfficialItemSlot[20];
        /// <summary>
        /// Twenty is only the initial capacity, matching _feedSlots; the list itself starts empty.
        /// </summary>
        private readonly List<InventorySlotDto> _feedSlotDtos = new(20);

        // ═══ 主属性选择的单选复选框 ═══
        private readonly OfficialSelectButton[] _mpChecks = new OfficialSelectButton[5];
        private string _pendingMainAttr = "力量";

        // ═══ 境界（装饰）与修补 ═══
        private readonly OfficialRichText[] _realmRowVals = new OfficialRichText[6];
        private readonly OfficialItemSlot[] _realmBagSlots = new OfficialItemSlot[20];
        private readonly List<InventorySlotDto> _realmSlotDtos = new(20);

        // ═══ 染色对话框 ═══
        private readonly OfficialButton[] _dyeBodyBtns = new OfficialButton[6];
        private readonly OfficialNineSlice[] _dyeBodySwatches = new OfficialNineSlice[6];
        private readonly OfficialButton[] _dyeOrnBtns = new OfficialButton[6];
        private readonly OfficialNineSlice[] _dyeOrnSwatches = new OfficialNineSlice[6];

        public MountDetailPanel() { }

        private static readonly Vector4I PetScrollBarBgPatch = OfficialSkinPresets.ScrollTrackVerticalPatch;
        private static readonly Vector4I PetScrollThumbPatch = OfficialSkinPresets.ScrollThumbVerticalPatch;
        private static readonly Vector4I PetStatPillPatch = new(10, 0, 11, 0);
        private static readonly Vector4I PetExpBgPatch = new(32, 5, 38, 3);

        /// <summary>
        /// Six branches holding 30 ids in all: 3 for the first, 7 for the last and 5 for each of
        /// the other four.
        /// </summary>
        private static readonly (string name, int[] ids)[] SkillBranches = {
            ("辅助", new[] { 13001, 13002, 13003 }),
            ("体质", new[] { 13004, 13005, 13006, 13007, 13026 }),
            ("魔力", new[] { 13008, 13009, 13010, 13011, 13027 }),
            ("力量", new[] { 13012, 13013, 13014, 13015, 13028 }),
            ("耐力", new[] { 13016, 13017, 13018, 13019, 13029 }),
            ("敏捷", new[] { 13020, 13021, 13022, 13023, 13024, 13025, 13030 }),
        };
        /// <summary>
        /// Six RGB values without an alpha byte, one per dye button and swatch.
        /// </summary>
        private static readonly int[] DyeSwatchTints =
        {
            0xFFFFFF, 0xE05044, 0xE8B442, 0x4EC474, 0x4C9CE8, 0xB66CEC,
        };
        // 5 个主属性，附带加成说明
        private static readonly (string Id, string Label)[] MainPropOptions =
        {
            ("体质", "体质（偏重气血加成）"),
            ("力量", "力量（偏重物攻加成）"),
            ("魔力", "魔力（偏重法伤与灵力）"),
            ("耐力", "耐力（偏重防御加成）"),
            ("敏捷", "敏捷（偏重速度加成）"),
        };

        /// <summary>
        /// No mount gives two empty strings, and a mount without an ornament gives a placeholder
        /// title and hint. Otherwise an empty stat type becomes 伤害, and a stored value of 0 or less
        /// is replaced by GetOrnamentStatValue(realm, type). For example, a value of 0 at realm 3
        /// shows GetOrnamentStatValue(3, "伤害").
        /// </summary>
        private (string Name, string Detail) BuildOrnamentInfo()
        {
            var m = CurrentMount();
            if (m is null) return ("", "");
            if (!m.OrnamentItemId.HasValue) return ("未穿戴装饰", "点击打开「修炼」界面从背包选取专属坐骑装饰装配。");
            var meta = MountNetClient.TryGetOrnament(m.OrnamentItemId.Value);
            string type = string.IsNullOrEmpty(m.OrnamentStatType) ? "伤害" : m.OrnamentStatType;
            int val = m.OrnamentStatValue > 0 ? m.OrnamentStatValue : MountNetClient.GetOrnamentStatValue(m.OrnamentRealm, type);
            // Without ornament metadata, the title falls back to the raw item id.
            string head = meta?.Name ?? $"坐骑装饰#{m.OrnamentItemId.Value}";
            // The realm cap of 8 and the durability cap of 100 are fixed in the text.
            string detail = $"境界：{m.OrnamentRealm}/{8} 阶\n" +
                            $"加成：统御召唤兽 {type} +{val}\n" +
                            $"耐久：{m.OrnamentDurability}/{100}\n" +
                            "左键或右键点击可卸下装饰，点击「修炼」可炼化/修补";
            return (head, detail);
        }

        private void OnDyeOrnMethod(int idx)
        {
            var m = CurrentMount();
            if (m == null || !m.OrnamentItemId.HasValue)
            {
                // With no ToastManager instance, the null-conditional call shows nothing, and the
                // method still returns.
                ToastManager.Instance?.ShowToast("坐骑染色", "当前坐骑未穿戴装饰，无法为装饰配色。", 2.2f, 0.4f, true);
                return;
            }
            // The index is stored before the render so the dialog is drawn with the new choice.
            _dyeOrnIdx = idx;
            RenderDyeSubDialog(false);
        }
    }
