using System.Collections.Generic;
using DORSAREN.GameFunc.Npc;
using DORSAREN.IO;
using DORSAREN.Mission;
using DORSAREN.Net;
using DORSAREN.NPC;
using DORSAREN.Services.GameData;
using DORSAREN.Services.Models;
using DORSAREN.UI.OfficialKit;
using DORSAREN.UI.OfficialKit.AngelMode;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Npc;
using Lordemex.SharedLogic.Network.Dto.Save;
using Lordemex.SharedLogic.Network.Dto.Skin;


    /// <summary>
    /// 坐骑面板。
    /// </summary>
    public partial class MountDetailPanel : DataBoundPanel
    {
        /// <summary>
        /// Restores every saved panel field, including widget references and the in-flight request
        /// flags. A flag saved as true comes back true.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void RestoreGodotObjectData(global::Godot.Bridge.GodotSerializationInfo info)
        {
            // The base class restores its own fields first. Each property after that is optional:
            // a name missing from the saved info leaves the field at its declared initial value,
            // such as _selectedSkillId 13001 or _spPendingCount 1, instead of resetting it to
            // zero.
            base.RestoreGodotObjectData(info);
            if (info.TryGetProperty(MountDetailPanel.PropertyName._targetCharId, out var _targetCharId))
                this._targetCharId = _targetCharId.As<long>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._selectedMountId, out var _selectedMountId))
                this._selectedMountId = _selectedMountId.As<long>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._lastSyncedNameMountId, out var _lastSyncedNameMountId))
                this._lastSyncedNameMountId = _lastSyncedNameMountId.As<long>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._uiBuilt, out var _uiBuilt))
                this._uiBuilt = _uiBuilt.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mountFetchInFlight, out var _mountFetchInFlight))
                this._mountFetchInFlight = _mountFetchInFlight.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._petFetchInFlight, out var _petFetchInFlight))
                this._petFetchInFlight = _petFetchInFlight.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._actionInFlight, out var _actionInFlight))
                this._actionInFlight = _actionInFlight.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._pendingOpenMode, out var _pendingOpenMode))
                this._pendingOpenMode = _pendingOpenMode.As<global::MountDetailPanel.PendingOpenMode>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._petsLoadedForCharId, out var _petsLoadedForCharId))
                this._petsLoadedForCharId = _petsLoadedForCharId.As<long>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._listHeaderLabel, out var _listHeaderLabel))
                this._listHeaderLabel = _listHeaderLabel.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mountScroll, out var _mountScroll))
                this._mountScroll = _mountScroll.As<OfficialScrollList>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mountScrollBar, out var _mountScrollBar))
                this._mountScrollBar = _mountScrollBar.As<OfficialScrollBar>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._modelPreview, out var _modelPreview))
                this._modelPreview = _modelPreview.As<PetModelPreview>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._rainbowDyeBtn, out var _rainbowDyeBtn))
                this._rainbowDyeBtn = _rainbowDyeBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._rideBtn, out var _rideBtn))
                this._rideBtn = _rideBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._xiangRuiBtn, out var _xiangRuiBtn))
                this._xiangRuiBtn = _xiangRuiBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._editName, out var _editName))
                this._editName = _editName.As<OfficialInput>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._renameBtn, out var _renameBtn))
                this._renameBtn = _renameBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._bonusSummaryRt, out var _bonusSummaryRt))
                this._bonusSummaryRt = _bonusSummaryRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._ornamentSlot, out var _ornamentSlot))
                this._ornamentSlot = _ornamentSlot.As<OfficialItemSlot>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._summonHeaderRt, out var _summonHeaderRt))
                this._summonHeaderRt = _summonHeaderRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._summonManageBtn, out var _summonManageBtn))
                this._summonManageBtn = _summonManageBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valLevelRt, out var _valLevelRt))
                this._valLevelRt = _valLevelRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valSpeedRt, out var _valSpeedRt))
                this._valSpeedRt = _valSpeedRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valGrowthRt, out var _valGrowthRt))
                this._valGrowthRt = _valGrowthRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valGoodwillRt, out var _valGoodwillRt))
                this._valGoodwillRt = _valGoodwillRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valMainPropRt, out var _valMainPropRt))
                this._valMainPropRt = _valMainPropRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._valSatietyRt, out var _valSatietyRt))
                this._valSatietyRt = _valSatietyRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._selectMainPropBtn, out var _selectMainPropBtn))
                this._selectMainPropBtn = _selectMainPropBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._xiuLianBtn, out var _xiuLianBtn))
                this._xiuLianBtn = _xiuLianBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedBtn, out var _feedBtn))
                this._feedBtn = _feedBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._xunYangBtn, out var _xunYangBtn))
                this._xunYangBtn = _xunYangBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._freeBtn, out var _freeBtn))
                this._freeBtn = _freeBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeBtn, out var _dyeBtn))
                this._dyeBtn = _dyeBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._showOrnamentChk, out var _showOrnamentChk))
                this._showOrnamentChk = _showOrnamentChk.As<OfficialSelectButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._weaponRuleHintRt, out var _weaponRuleHintRt))
                this._weaponRuleHintRt = _weaponRuleHintRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._suppressOrnamentToggle, out var _suppressOrnamentToggle))
                this._suppressOrnamentToggle = _suppressOrnamentToggle.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._viewSkillBtn, out var _viewSkillBtn))
                this._viewSkillBtn = _viewSkillBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._progressExp, out var _progressExp))
                this._progressExp = _progressExp.As<OfficialProgressBar>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._richExp, out var _richExp))
                this._richExp = _richExp.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skillDialog, out var _skillDialog))
                this._skillDialog = _skillDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skPointsValRt, out var _skPointsValRt))
                this._skPointsValRt = _skPointsValRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skExchangeBtn, out var _skExchangeBtn))
                this._skExchangeBtn = _skExchangeBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skBranchTabs, out var _skBranchTabs))
                this._skBranchTabs = _skBranchTabs.As<OfficialTabGroup>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skDetailTitle, out var _skDetailTitle))
                this._skDetailTitle = _skDetailTitle.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skDescScroll, out var _skDescScroll))
                this._skDescScroll = _skDescScroll.As<OfficialScrollList>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skDescRt, out var _skDescRt))
                this._skDescRt = _skDescRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skViewSummonBtn, out var _skViewSummonBtn))
                this._skViewSummonBtn = _skViewSummonBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skResetBtn, out var _skResetBtn))
                this._skResetBtn = _skResetBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._activeSkillBranchIdx, out var _activeSkillBranchIdx))
                this._activeSkillBranchIdx = _activeSkillBranchIdx.As<int>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._selectedSkillId, out var _selectedSkillId))
                this._selectedSkillId = _selectedSkillId.As<int>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._skillPointDialog, out var _skillPointDialog))
                this._skillPointDialog = _skillPointDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._summonDialog, out var _summonDialog))
                this._summonDialog = _summonDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedDialog, out var _feedDialog))
                this._feedDialog = _feedDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._trainDialog, out var _trainDialog))
                this._trainDialog = _trainDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mainPropDialog, out var _mainPropDialog))
                this._mainPropDialog = _mainPropDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._realmDialog, out var _realmDialog))
                this._realmDialog = _realmDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeDialog, out var _dyeDialog))
                this._dyeDialog = _dyeDialog.As<OfficialDialog>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spPriceRt, out var _spPriceRt))
                this._spPriceRt = _spPriceRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spNumEdit, out var _spNumEdit))
                this._spNumEdit = _spNumEdit.As<OfficialInput>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spTotalRt, out var _spTotalRt))
                this._spTotalRt = _spTotalRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spCashRt, out var _spCashRt))
                this._spCashRt = _spCashRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spMinusBtn, out var _spMinusBtn))
                this._spMinusBtn = _spMinusBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spAddBtn, out var _spAddBtn))
                this._spAddBtn = _spAddBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spConfirmBtn, out var _spConfirmBtn))
                this._spConfirmBtn = _spConfirmBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spPendingCount, out var _spPendingCount))
                this._spPendingCount = _spPendingCount.As<int>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._spSuppressInput, out var _spSuppressInput))
                this._spSuppressInput = _spSuppressInput.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._sumTitleRt, out var _sumTitleRt))
                this._sumTitleRt = _sumTitleRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._sumScroll, out var _sumScroll))
                this._sumScroll = _sumScroll.As<OfficialScrollList>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._sumConfirmBtn, out var _sumConfirmBtn))
                this._sumConfirmBtn = _sumConfirmBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._sumSuppressToggle, out var _sumSuppressToggle))
                this._sumSuppressToggle = _sumSuppressToggle.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedHintRt, out var _feedHintRt))
                this._feedHintRt = _feedHintRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedDetailRt, out var _feedDetailRt))
                this._feedDetailRt = _feedDetailRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedConfirmBtn, out var _feedConfirmBtn))
                this._feedConfirmBtn = _feedConfirmBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedAutoBtn, out var _feedAutoBtn))
                this._feedAutoBtn = _feedAutoBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._feedIsSatiety, out var _feedIsSatiety))
                this._feedIsSatiety = _feedIsSatiety.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._selectedFeedSlotUid, out var _selectedFeedSlotUid))
                this._selectedFeedSlotUid = _selectedFeedSlotUid.As<long>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._trainInfoRt, out var _trainInfoRt))
                this._trainInfoRt = _trainInfoRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._trainExpInput, out var _trainExpInput))
                this._trainExpInput = _trainExpInput.As<OfficialInput>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._trainInputHint, out var _trainInputHint))
                this._trainInputHint = _trainInputHint.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._trainConfirmBtn, out var _trainConfirmBtn))
                this._trainConfirmBtn = _trainConfirmBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mpCurrentRt, out var _mpCurrentRt))
                this._mpCurrentRt = _mpCurrentRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._pendingMainAttr, out var _pendingMainAttr))
                this._pendingMainAttr = _pendingMainAttr.As<string>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._mpSuppressSelect, out var _mpSuppressSelect))
                this._mpSuppressSelect = _mpSuppressSelect.As<bool>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._realmOrnSlot, out var _realmOrnSlot))
                this._realmOrnSlot = _realmOrnSlot.As<OfficialItemSlot>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._realmLevelRt, out var _realmLevelRt))
                this._realmLevelRt = _realmLevelRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._realmUpgradeBtn, out var _realmUpgradeBtn))
                this._realmUpgradeBtn = _realmUpgradeBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._realmRepairBtn, out var _realmRepairBtn))
                this._realmRepairBtn = _realmRepairBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyePreview, out var _dyePreview))
                this._dyePreview = _dyePreview.As<PetModelPreview>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeDirBtn, out var _dyeDirBtn))
                this._dyeDirBtn = _dyeDirBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeCostRt, out var _dyeCostRt))
                this._dyeCostRt = _dyeCostRt.As<OfficialRichText>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeOkBtn, out var _dyeOkBtn))
                this._dyeOkBtn = _dyeOkBtn.As<OfficialButton>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeBodyIdx, out var _dyeBodyIdx))
                this._dyeBodyIdx = _dyeBodyIdx.As<int>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeOrnIdx, out var _dyeOrnIdx))
                this._dyeOrnIdx = _dyeOrnIdx.As<int>();
            if (info.TryGetProperty(MountDetailPanel.PropertyName._dyeMountIdLoaded, out var _dyeMountIdLoaded))
                this._dyeMountIdLoaded = _dyeMountIdLoaded.As<long>();
        }
        private List<MountInfoDto> _mounts = new();
        private List<PetListItemDto> _pets = new();
        /// <summary>
        /// Four summon slots, with a parallel avatar array of the same length. Index i in both
        /// arrays refers to the same pet slot.
        /// </summary>
        private readonly OfficialItemSlot[] _petSlots = new OfficialItemSlot[4];
        private readonly TextureRect[] _petSlotAvatars = new TextureRect[4];

        // ═══ 技能树 ═══
        private readonly OfficialItemSlot[] _skSlots = new OfficialItemSlot[8];
        private readonly OfficialButton[] _skAddBtns = new OfficialButton[8];
        private readonly OfficialRichText[] _skLvBadges = new OfficialRichText[8];
        private readonly int[] _skSlotSkillIds = new int[8];
        /// <summary>
        /// The default selection is the first id of the first branch in SkillBranches. If that
        /// table changes, this value should stay an id listed there.
        /// </summary>
        private int _selectedSkillId = 13001;
        private int _spPendingCount = 1;

        // ═══ 物品栏饲料/修炼物（背包）═══
        private readonly OfficialItemSlot[] _feedSlots = new OfficialItemSlot[20];
        private readonly List<InventorySlotDto> _feedSlotDtos = new(20);

        // ═══ 主属性选择的单选复选框 ═══
        private readonly OfficialSelectButton[] _mpChecks = new OfficialSelectButton[5];
        /// <summary>
        /// The default pending attribute is an Id from MainPropOptions. It is compared against
        /// those Ids, not against the Labels.
        /// </summary>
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
        /// <summary>
        /// The Vector4I patches give nine-slice margins in pixels for the stat pill and the
        /// experience bar background.
        /// </summary>
        private static readonly Vector4I PetStatPillPatch = new(10, 0, 11, 0);
        private static readonly Vector4I PetExpBgPatch = new(32, 5, 38, 3);

        /// <summary>
        /// Each branch lists its skill ids in display order. A branch's length decides how many of
        /// the eight skill slots get filled; the longest, 敏捷, uses seven.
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
        /// Swatch tints are packed 0xRRGGBB values with no alpha byte. Each index is the colour
        /// choice stored as the body or ornament dye index.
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
        /// Builds the header and the multi-line detail text for the current mount's ornament slot.
        /// It returns one of three shapes: empty strings when there is no mount, a "not equipped"
        /// prompt when no ornament is worn, and otherwise the realm, bonus and durability lines.
        /// </summary>
        private (string Name, string Detail) BuildOrnamentInfo()
        {
            var m = CurrentMount();
            // With no current mount, both strings are empty. Callers get a value they can display
            // as blank rather than a null tuple.
            if (m is null) return ("", "");
            // This returns before any ornament lookup, so a mount without an ornament never
            // reaches TryGetOrnament or the stat computation. The detail text tells the player
            // where to equip one.
            if (!m.OrnamentItemId.HasValue) return ("未穿戴装饰", "点击打开「修炼」界面从背包选取专属坐骑装饰装配。");
            var meta = MountNetClient.TryGetOrnament(m.OrnamentItemId.Value);
            // A null or empty stat type is shown as "伤害". The same fallback type feeds the value
            // lookup on the next line, so the label and the number always refer to the same stat.
            string type = string.IsNullOrEmpty(m.OrnamentStatType) ? "伤害" : m.OrnamentStatType;
            // A stored stat value above zero is used as it is. Zero or a negative value falls back
            // to a lookup by realm and stat type. A mount at realm 3 whose saved value is 0 shows
            // whatever GetOrnamentStatValue(3, type) returns, so the display is never a literal +0
            // while that lookup gives a positive number.
            int val = m.OrnamentStatValue > 0 ? m.OrnamentStatValue : MountNetClient.GetOrnamentStatValue(m.OrnamentRealm, type);
            // If the ornament has no metadata entry, the header falls back to a generic name built
            // from the raw item id. An unknown item still gets a heading and a detail block
            // instead of a blank slot.
            string head = meta?.Name ?? $"坐骑装饰#{m.OrnamentItemId.Value}";
            // The "/8" realm cap and "/100" durability cap are fixed in the text here, not read
            // from the mount or ornament data. If the server allows a different maximum, this line
            // will show the wrong denominator.
            string detail = $"境界：{m.OrnamentRealm}/{8} 阶\n" +
                            $"加成：统御召唤兽 {type} +{val}\n" +
                            $"耐久：{m.OrnamentDurability}/{100}\n" +
                            "左键或右键点击可卸下装饰，点击「修炼」可炼化/修补";
            return (head, detail);
        }

        /// <summary>
        /// Handles a click on one of the ornament dye swatches. idx is expected to fall within the
        /// six ornament buttons and tints declared below; it is not range-checked here.
        /// </summary>
        private void OnDyeOrnMethod(int idx)
        {
            var m = CurrentMount();
            // The ornament colour index is only recorded when an ornament is worn. Without this
            // guard, _dyeOrnIdx could change for a mount that has nothing to dye, and the
            // sub-dialog would re-render a choice the player cannot apply.
            if (m == null || !m.OrnamentItemId.HasValue)
            {
                // The toast is the only feedback for a refused dye click. The method returns
                // without touching the dye state.
                ToastManager.Instance?.ShowToast("坐骑染色", "当前坐骑未穿戴装饰，无法为装饰配色。", 2.2f, 0.4f, true);
                return;
            }
            // The index is stored before re-rendering, because RenderDyeSubDialog reads the
            // panel's current selection when it draws. Passing false picks the ornament side of
            // the dye sub-dialog, not the body side.
            _dyeOrnIdx = idx;
            RenderDyeSubDialog(false);
        }

        public partial class MethodName : DataBoundPanel.MethodName
        {
            public MethodName() { }
        }
    }
