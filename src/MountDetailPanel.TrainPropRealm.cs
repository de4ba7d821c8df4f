/*
 * Builds and refreshes three sub-dialogs of the mount panel: training a mount with the character's
 * experience, picking the mount's main attribute, and cultivating the equipped ornament's realm.
 * Each Ensure…Built method creates its controls once and reuses them while the Godot object is
 * still valid. Each Render… method re-reads the current mount and character, repaints, and hides
 * its dialog when no mount is selected. The Open… methods build, show centered and then render, in
 * that order. Confirm handlers check their input and pass the network call to
 * RunMountMutationAsync, and `_actionInFlight` blocks repeat submissions and disables the buttons.
 */
using System;
using System.Linq;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

public partial class MountDetailPanel : DataBoundPanel
{
    /// <summary>
    /// Creates the training dialog only once; if the cached dialog was freed, the validity check
    /// lets it be rebuilt instead of using a dead node.
    /// </summary>
    private void EnsureTrainDialogBuilt()
    {
        if (_trainDialog != null && GodotObject.IsInstanceValid(_trainDialog)) return;

        _trainDialog = CreatePetStandardDialog("MountTrainDialog", "坐骑驯养", 460, 244);

        CreateNineSlice(_trainDialog, "TrainInfoBox", 16, 40, 428, 66,
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248",
            OfficialSkinPresets.DarkInsetPanelPatch);

        _trainInfoRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "TrainInfoRt");
        OfficialSkinPresets.ApplyBox(_trainInfoRt, 28, 46, 404, 54);
        _trainInfoRt.SingleLine = false;
        _trainInfoRt.BoundHeight = 0;
        _trainInfoRt.LineSpace = 5;
        _trainInfoRt.FontSize = 16;
        _trainInfoRt.DefaultColorRgb = 0xF5EED8;
        _trainInfoRt.EdgeColorRgb = 0x1A120B;
        _trainInfoRt.EdgeLen = 1;
        _trainInfoRt.Interactive = false;
        // The info text is display-only, and ignoring the mouse lets clicks fall through to
        // whatever lies beneath it.
        _trainInfoRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        _trainDialog.AddChild(_trainInfoRt);

        CreateLabel(_trainDialog, "LblTrainExp", 16, 114, 76, 28, "投入经验", 16, 0xFFFFFF);

        _trainExpInput = OfficialSkinPresets.InstantiateKit<OfficialInput>("res://client/scripts/ui/official_kit/OfficialInput.tscn", "EditTrainExp");
        OfficialSkinPresets.ApplyBox(_trainExpInput, 96, 114, 348, 28);
        _trainExpInput.BgFramePaths = OfficialSkinPresets.Frames(PetStatPillSpec);
        _trainExpInput.BgStretchFlag = 3;
        _trainExpInput.BgPatchMargins = PetStatPillPatch;
        _trainExpInput.FontSize = 16;
        _trainExpInput.TextColorRgb = 0x121423;
        _trainExpInput.EdgeLen = 0;
        _trainExpInput.TextOffset = OfficialSkinPresets.Vec(0f, -1f);
        // The placeholder hint shows only while the input is empty; the null check is needed
        // because this handler is attached before the hint label is created below.
        _trainExpInput.ValueChanged += text =>
        {
            if (_trainInputHint != null)
                _trainInputHint.Visible = string.IsNullOrEmpty(text);
        };
        _trainDialog.AddChild(_trainExpInput);

        // The hint label sits 10 pixels inside the input box so it reads as placeholder text over
        // the empty field.
        _trainInputHint = CreateLabel(_trainDialog, "TrainInputHint", 106, 114, 328, 28,
            "点击下方快捷按钮或直接输入人物经验", 16, 0x8A847C, 0, 0);

        // The one-level and to-cap presets are computed at click time so they reflect the mount's
        // current level; both can return 0, which ApplyTrainPresetExp reports as the level cap
        // being reached.
        CreatePresetButton(_trainDialog, "BtnTrainNextLv", 16, 152, 98, 30, "升 1 级", false, 16)
            .Activated += () => ApplyTrainPresetExp(ComputeExpForOneLevel());
        CreatePresetButton(_trainDialog, "BtnTrain10W", 124, 152, 98, 30, "10 万", false, 16)
            .Activated += () => ApplyTrainPresetExp(100000L);
        CreatePresetButton(_trainDialog, "BtnTrain100W", 232, 152, 98, 30, "100 万", false, 16)
            .Activated += () => ApplyTrainPresetExp(1000000L);
        CreatePresetButton(_trainDialog, "BtnTrainToCap", 340, 152, 98, 30, "升满上限", false, 16)
            .Activated += () => ApplyTrainPresetExp(ComputeExpToLevelCap());

        _trainConfirmBtn = CreatePresetButton(_trainDialog, "BtnTrainConfirm", 216, 194, 108, 32, "确 定", true, 16);
        _trainConfirmBtn.Activated += OnConfirmTrainExpClicked;
        CreatePresetButton(_trainDialog, "BtnTrainCancel", 336, 194, 108, 32, "取 消", false, 16)
            .Activated += () => HideOneDialog(_trainDialog);
    }

    /// <summary>
    /// A non-positive amount only comes from the computed presets (no mount, or mount at or above
    /// its cap); it shows a toast and leaves the input untouched, while the fixed 100,000 and
    /// 1,000,000 presets always pass.
    /// </summary>
    private void ApplyTrainPresetExp(long amount)
    {
        if (amount <= 0)
        {
            ToastManager.Instance?.ShowToast("坐骑驯养", "当前坐骑已达当前人物允许的最高等级。", 2.0f);
            return;
        }

        // The hint is hidden explicitly so it is correct whether or not SetText raises
        // ValueChanged.
        _trainExpInput?.SetText(amount.ToString());
        if (_trainInputHint != null) _trainInputHint.Visible = false;
    }

    /// <summary>
    /// Returns the experience still missing for the next level, or 0 when there is no mount or it
    /// is at the cap, which comes from the character level (1 when no character). The server's
    /// NextLevelExp is preferred, with the local formula as fallback; e.g. level 10, NextLevelExp
    /// 0, Exp 1000 gives 50×11² = 6050 − 1000 = 5050. The result is clamped to at least 1.
    /// </summary>
    private long ComputeExpForOneLevel()
    {
        var character = TargetCharacter();
        var mount = CurrentMount();
        if (mount == null) return 0;

        int cap = MountNetClient.GetMountLevelCap(character?.Level ?? 1);
        if (mount.Level >= cap) return 0;
        long required = mount.NextLevelExp > 0 ? mount.NextLevelExp : GetMountExpForLevel(mount.Level + 1);
        return Math.Max(1L, required - mount.Exp);
    }

    /// <summary>
    /// Adds the formula requirement for every level from the next one up to the cap, subtracts
    /// current exp, and clamps to at least 1. Example: level 10, Exp 1000, cap 12 gives 6050 + 7200
    /// − 1000 = 12250. If the character has positive exp below that, such as 5000, the preset
    /// becomes 5000 so it never asks for more than the character holds.
    /// </summary>
    private long ComputeExpToLevelCap()
    {
        var character = TargetCharacter();
        var mount = CurrentMount();
        if (mount == null) return 0;

        int cap = MountNetClient.GetMountLevelCap(character?.Level ?? 1);
        if (mount.Level >= cap) return 0;

        long totalToCap = 0;
        for (int level = mount.Level + 1; level <= cap; level++)
            totalToCap += GetMountExpForLevel(level);
        long cappedDelta = Math.Max(1L, totalToCap - mount.Exp);
        if (character != null && character.Exp > 0 && character.Exp < cappedDelta)
            return character.Exp;
        return cappedDelta;
    }

    /// <summary>
    /// Quadratic table of 50 × level², valid for levels 1 to 150 and 0 outside that range; level 20
    /// needs 20,000.
    /// </summary>
    private static long GetMountExpForLevel(int targetLevel)
    {
        return (targetLevel > 0 && targetLevel <= 150)
            ? 50L * targetLevel * targetLevel
            : 0L;
    }

    /// <summary>
    /// Refreshes the training text. The remaining exp comes only from NextLevelExp minus Exp,
    /// floored at 0, and is forced to 0 at the cap. The #Y, #G and #W tokens are inline color
    /// markers for the rich text control.
    /// </summary>
    private void RenderTrainSubDialog()
    {
        var character = TargetCharacter();
        var mount = CurrentMount();
        if (mount == null)
        {
            HideOneDialog(_trainDialog);
            return;
        }

        int cap = MountNetClient.GetMountLevelCap(character?.Level ?? 1);
        long diff = mount.Level >= cap ? 0 : Math.Max(0L, mount.NextLevelExp - mount.Exp);

        _trainInfoRt?.SetContent(
            $"当前等级：#Y{mount.Level}/{cap}#W    距下级还需：#G{diff:N0}#W\n" +
            $"人物可用经验：#Y{(character?.Exp ?? 0):N0}#W（等级上限 = 人物等级 + 15）");

        // Re-syncs the hint with the input, since the input keeps its text between openings of the
        // dialog.
        if (_trainInputHint != null && _trainExpInput != null)
            _trainInputHint.Visible = string.IsNullOrEmpty(_trainExpInput.GetText());

        // Confirm stays disabled while a mutation is in flight, matching the guard in the click
        // handler.
        _trainConfirmBtn?.SetDisabledState(_actionInFlight);
    }

    /// <summary>
    /// Requires a character, a mount and no pending action; the trimmed text must parse as a
    /// positive integer, so decimals or thousands separators are rejected. The amount sent is
    /// capped at the character's exp: typing 200000 with 150000 available sends 150000.
    /// </summary>
    private void OnConfirmTrainExpClicked()
    {
        var character = TargetCharacter();
        var mount = CurrentMount();
        if (character == null || mount == null || _actionInFlight) return;

        string text = _trainExpInput?.GetText()?.Trim() ?? "";
        if (!long.TryParse(text, out long amount) || amount <= 0)
        {
            ToastManager.Instance?.ShowToast("坐骑驯养", "请输入大于 0 的人物经验值。", 2.2f);
            return;
        }
        if (character.Exp <= 0)
        {
            ToastManager.Instance?.ShowToast("坐骑驯养", "当前人物可用经验不足。", 2.2f);
            return;
        }

        long sendAmount = Math.Min(amount, character.Exp);
        RunMountMutationAsync(() => MountNetClient.TrainExpAsync(_targetCharId, mount.MountId, sendAmount));
    }

    /// <summary>
    /// The pending attribute is seeded before rendering because the render selects the radio
    /// matching `_pendingMainAttr`; an unknown or empty stored attribute falls back to "力量".
    /// </summary>
    private void OpenMainPropSubDialog()
    {
        var mount = CurrentMount();
        if (mount == null) return;
        EnsureMainPropDialogBuilt();
        _pendingMainAttr = MountNetClient.ValidMainAttributes.Contains(mount.MainAttribute)
            ? mount.MainAttribute
            : "力量";
        ShowCenteredSubDialog(_mainPropDialog);
        RenderMainPropSubDialog();
    }

    private void EnsureMainPropDialogBuilt()
    {
        if (_mainPropDialog != null && GodotObject.IsInstanceValid(_mainPropDialog)) return;

        _mainPropDialog = CreatePetStandardDialog("MountMainPropDialog", "更换主属性", 320, 320);

        _mpCurrentRt = CreateLabel(_mainPropDialog, "MpHeader", 16, 40, 288, 24, "当前主属性：-", 16, 0xFFD966, 1, 1);
        CreateNineSlice(_mainPropDialog, "MpLightCard", 20, 70, 280, 188,
            "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084",
            OfficialSkinPresets.LightPanelPatch);

        // One radio per entry in MainPropOptions, stacked 34 pixels apart from y = 82, all sharing
        // one selection group name. `attrName` is declared inside the loop, so each closure
        // captures its own option id.
        for (int i = 0; i < MainPropOptions.Length; i++)
        {
            string attrName = MainPropOptions[i].Id;
            string label = MainPropOptions[i].Label;
            float y = 82 + i * 34;
            var radio = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
                "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", $"SelectProp_{i}");
            OfficialSkinPresets.ApplyBox(radio, 32, y, 256, 28);
            radio.IndicatorFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
            radio.IndicatorSize = OfficialSkinPresets.Vec(20f, 20f);
            radio.LabelGap = 10;
            radio.SelectionGroup = "mount_main_prop_group";
            radio.FontSize = 16;
            radio.TextColorRgb = 0x121423;
            radio.EdgeLen = 0;
            radio.CaptionText = label;
            radio.SelectionChanged += selected =>
            {
                // Skips changes made by RenderMainPropSubDialog and skips deselection events, so
                // only a user's pick updates the pending attribute.
                if (_mpSuppressSelect || !selected) return;
                _pendingMainAttr = attrName;
            };
            _mainPropDialog.AddChild(radio);
            // `_mpChecks` is indexed in parallel with MainPropOptions, and the render loop relies
            // on that alignment.
            _mpChecks[i] = radio;
        }

        CreatePresetButton(_mainPropDialog, "BtnMpConfirm", 48, 272, 100, 32, "确 定", true, 16)
            .Activated += OnConfirmMainPropClicked;
        CreatePresetButton(_mainPropDialog, "BtnMpCancel", 172, 272, 100, 32, "取 消", false, 16)
            .Activated += () => HideOneDialog(_mainPropDialog);
    }

    private void RenderMainPropSubDialog()
    {
        var mount = CurrentMount();
        if (mount == null) { HideOneDialog(_mainPropDialog); return; }

        // A blank stored attribute is shown as "未选择" rather than an empty header.
        _mpCurrentRt?.SetContent("当前主属性：" + (string.IsNullOrWhiteSpace(mount.MainAttribute) ? "未选择" : mount.MainAttribute));

        // The suppress flag is reset in finally; if an exception left it set, every later user
        // selection would be ignored.
        _mpSuppressSelect = true;
        try
        {
            for (int i = 0; i < MainPropOptions.Length; i++)
                _mpChecks[i]?.SetSelectedState(string.Equals(MainPropOptions[i].Id, _pendingMainAttr, StringComparison.Ordinal));
        }
        finally { _mpSuppressSelect = false; }
    }

    /// <summary>
    /// Choosing the attribute the mount already has closes the dialog with no request. Otherwise
    /// the dialog is hidden only when the server reports success, so after a failure it stays open
    /// for another try.
    /// </summary>
    private void OnConfirmMainPropClicked()
    {
        var mount = CurrentMount();
        if (mount == null || _actionInFlight) return;
        if (string.Equals(mount.MainAttribute, _pendingMainAttr, StringComparison.Ordinal))
        {
            HideOneDialog(_mainPropDialog);
            return;
        }

        RunMountMutationAsync(async () =>
        {
            var result = await MountNetClient.ChangeMainAttrAsync(_targetCharId, mount.MountId, _pendingMainAttr);
            if (result.Success) HideOneDialog(_mainPropDialog);
            return result;
        });
    }

    /// <summary>
    /// Opens only when a mount is selected, then builds, shows and renders in the order the other
    /// sub-dialogs use.
    /// </summary>
    private void OpenRealmSubDialog()
    {
        if (CurrentMount() == null) return;
        EnsureRealmDialogBuilt();
        ShowCenteredSubDialog(_realmDialog);
        RenderRealmSubDialog();
    }

    private void EnsureRealmDialogBuilt()
    {
        if (_realmDialog != null && GodotObject.IsInstanceValid(_realmDialog)) return;

        _realmDialog = CreatePetStandardDialog("MountRealmDialog", "坐骑修炼", 368, 544);

        // 左侧：当前装饰槽 + 境界按钮
        CreateLabel(_realmDialog, "LblCurOrn", 16, 40, 104, 24, "当前装饰", 16, 0xFFD966, 1, 1);
        const int realmSlotSize = 56;
        _realmOrnSlot = ItemCellRenderer.CreateItemSlot(_realmDialog, "RealmOrnSlot",
            new ItemSlotConfig(realmSlotSize, false, false, "", Control.MouseFilterEnum.Stop,
                OfficialSkinPresets.Vec(38f, 76f), false, null, null, null));
        // A left or right press on the ornament slot asks for confirmation before unequipping, but
        // only while an ornament is worn and nothing is in flight. AcceptEvent consumes the click
        // so it does not reach other controls.
        _realmOrnSlot.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mb
                && mb.Pressed
                && (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                // The mount is read at click time, not captured when the dialog is built, because
                // the dialog outlives mount switches.
                var mount2 = CurrentMount();
                if (mount2 != null && mount2.OrnamentItemId is int oid && !_actionInFlight)
                {
                    var mm = MountNetClient.TryGetOrnament(oid);
                    string name = mm?.Name ?? "坐骑装饰";
                    OfficialModalHelper.ShowConfirm(
                        "卸下坐骑装饰",
                        $"确定卸下【{name}】并退回背包吗？",
                        () =>
                        {
                            RunMountMutationAsync(() =>
                                MountNetClient.UnequipOrnamentAsync(_targetCharId, mount2.MountId));
                        },
                        null,
                        "确 定",
                        "取 消");
                    _realmOrnSlot.AcceptEvent();
                }
            }
        };
        // Tooltip text is produced on each hover; 8 and 100 are shown as the realm and durability
        // maxima, the same limits the render uses for its captions and button states.
        BindHoverTip(_realmOrnSlot, () =>
        {
            var mount = CurrentMount();
            if (mount == null || mount.OrnamentItemId == null) return ("当前未穿戴装饰", "点击下方背包栏内的专属坐骑装饰即可装配。");
            var meta = MountNetClient.TryGetOrnament((int)mount.OrnamentItemId);
            return (meta?.Name ?? "坐骑装饰",
                $"境界 {mount.OrnamentRealm}/{8} 阶 · 耐久 {mount.OrnamentDurability}/{100}\n点击可卸下装饰。");
        });

        _realmLevelRt = CreateLabel(_realmDialog, "RealmLvRt", 14, 130, 108, 24, "未穿戴", 16, 0xF5EED8, 1, 1);

        // One button handles both realm upgrade and attribute switching; its caption is set in
        // RenderRealmSubDialog.
        _realmUpgradeBtn = CreatePresetButton(_realmDialog, "BtnRealmUpgrade", 18, 160, 100, 30, "境界提升", true, 16);
        _realmUpgradeBtn.Activated += OnRealmUpgradeOrSwitchClicked;
        _realmRepairBtn = CreatePresetButton(_realmDialog, "BtnRealmRepair", 18, 198, 100, 30, "耐久修补", false, 16);
        _realmRepairBtn.Activated += OnRepairOrnamentClicked;

        // 右侧：6 行属性
        string[] labels = { "当前境界", "所需经验", "现有经验", "装饰耐久", "现有银两", "成长灵气" };
        // Six label/value rows, 33 pixels apart. `_realmRowVals` indices are 0 realm, 1 required
        // exp, 2 character exp, 3 durability, 4 silver, 5 growth, and the render writes them by
        // these positions.
        for (int i = 0; i < 6; i++)
        {
            float y = 44 + i * 33;
            CreateLabel(_realmDialog, $"LblRealmStat{i}", 126, y, 72, 28, labels[i], 16, 0xFFFFFF);
            _realmRowVals[i] = CreateStatPill(_realmDialog, $"PillRealmStat{i}", 200, y, 152, 28, "-", 0, 16);
        }

        // 底部 5×4 格子
        CreateNineSlice(_realmDialog, "RealmBagBox", 16, 258, 336, 268,
            "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248",
            OfficialSkinPresets.DarkInsetPanelPatch);
        CreateLabel(_realmDialog, "LblRealmGridHint", 20, 263, 328, 24,
            "点击下方装饰穿戴，或用摄灵珠/福禄丹培养", 16, 0xF5EED8, 1, 1);
        // Fills `_realmBagSlots` with the 5×4 cultivation grid and routes clicks to
        // OnRealmBagSlotClicked.
        BuildFiveByFourGrid(_realmDialog, "Realm", 38, 290, 58, 56,
            _realmBagSlots, OnRealmBagSlotClicked);
    }

    private void RenderRealmSubDialog()
    {
        var character = TargetCharacter();
        var mount = CurrentMount();
        if (mount == null)
        {
            HideOneDialog(_realmDialog);
            return;
        }

        // `hasOrn` drives every branch below: slot painting, button states and the right-hand
        // rows.
        bool hasOrn = mount.OrnamentItemId != null;
        var meta = hasOrn
            ? MountNetClient.TryGetOrnament((int)mount.OrnamentItemId!)
            : null;

        if (_realmOrnSlot != null)
        {
            // The icon is looked up by item name first, with the mount preview icon for this shape
            // and ornament as fallback; it is null when no ornament metadata is found.
            var icon = meta != null
                ? (ItemIconLoader.LoadItemIcon(meta.Name, false)
                   ?? MountNetClient.LoadMountPreviewIcon(mount.ShapeId, meta.OrnamentId))
                : null;
            ItemCellRenderer.PaintOfficialSlot(_realmOrnSlot, new ItemCellInfo(
                Filled: hasOrn,
                Name: hasOrn ? (meta?.Name ?? "坐骑装饰") : "",
                FallbackDesc: "",
                StackText: null,
                TypeText: null,
                LevelText: null,
                QualityText: null,
                Page: 0,
                Slot: 0,
                Disabled: false,
                Selection: 0,
                Hidden: false,
                TooltipSource: hasOrn ? ItemInstanceTooltip.Source.MountOrnament : ItemInstanceTooltip.Source.None,
                FooterDesc: "",
                IconOverride: icon,
                HoverSkillName: null,
                WornPart: 0,
                TooltipInstance: default,
                DisplayName: null,
                Locked: false,
                OverlayWdf: null,
                OverlayHash: 0u,
                BlackMask: false,
                CoverWdf: null,
                CoverHash: 0u,
                Uid: 0L,
                OverlaySpec: null,
                CoverSpec: null,
                IsQuestItem: false,
                ItemId: hasOrn ? mount.OrnamentItemId.Value : 0,
                IsStackableOverride: null),
                attachTooltip: false);
        }

        if (_realmLevelRt != null) _realmLevelRt.SetContent(hasOrn ? $"{mount.OrnamentRealm}/{8}阶" : "未穿戴");

        if (_realmUpgradeBtn != null)
        {
            // At realm 8 or above the caption switches to the attribute-switch label; without an
            // ornament the button is disabled.
            _realmUpgradeBtn.CaptionText = hasOrn && mount.OrnamentRealm >= 8 ? "切属性" : "炼 化";
            _realmUpgradeBtn.SetDisabledState(!hasOrn || _actionInFlight);
        }
        // Repair is disabled with no ornament, at full durability (100) or while an action is
        // pending.
        _realmRepairBtn?.SetDisabledState(!hasOrn || mount.OrnamentDurability >= 100 || _actionInFlight);

        if (hasOrn)
        {
            // An empty stat type is shown as "伤害". A stored positive stat value wins; otherwise it
            // is derived from realm and stat type.
            string stat = string.IsNullOrEmpty(mount.OrnamentStatType) ? "伤害" : mount.OrnamentStatType;
            int curStat = mount.OrnamentStatValue > 0
                ? mount.OrnamentStatValue
                : MountNetClient.GetOrnamentStatValue(mount.OrnamentRealm, stat);
            var curMeta = MountNetClient.TryGetRealm(mount.OrnamentRealm);
            var nextMeta = MountNetClient.TryGetRealm(mount.OrnamentRealm + 1);
            _realmRowVals[0]?.SetContent($"{mount.OrnamentRealm}阶 (+{curStat}{stat})");
            // The upgrade cost needs both this realm and the next realm to have metadata and the
            // realm to be below 8; any other case falls to the max-realm text.
            if (mount.OrnamentRealm < 8 && curMeta != null && nextMeta != null)
            {
                // Costs under 10,000 are shown as is; larger ones use integer division into 万, so
                // 35000 shows as "3万".
                string expStr = curMeta.UpgradeExpToNext < 10000 ? curMeta.UpgradeExpToNext.ToString() : $"{curMeta.UpgradeExpToNext / 10000}万";
                _realmRowVals[1]?.SetContent($"{expStr}(需{nextMeta.RequiredMountLevel}级)");
            }
            else
            {
                // At max realm, or when realm metadata is missing, the row shows the fixed cost of
                // switching attributes instead.
                _realmRowVals[1]?.SetContent("满阶切属性10万两");
            }
            _realmRowVals[3]?.SetContent($"{mount.OrnamentDurability}/{100}");
        }
        else
        {
            _realmRowVals[0]?.SetContent("未穿戴饰品");
            _realmRowVals[1]?.SetContent("下方选饰品装配");
            _realmRowVals[3]?.SetContent("-");
        }
        _realmRowVals[2]?.SetContent($"{character?.Exp ?? 0:N0}");
        // Silver comes from the client wallet and shows 0 when the store or wallet is absent.
        _realmRowVals[4]?.SetContent(OfficialSkinPresets.FormatXyqCurrency(ClientStore.Instance?.Wallet?.Silver ?? 0, true, true, true));
        // Shows initial plus post-natal growth to two decimals, followed by aura progress.
        _realmRowVals[5]?.SetContent($"{mount.InitialGrowth:F2}+{mount.PostNatalGrowth:F2} (灵{mount.AuraProgress})");

        // 底部格子：最多 20 格 (5 cols × 4 rows)。
        var remain = FindRealmCultivationSlots();
        // `_realmSlotDtos` is rebuilt each render, with null placeholders for empty cells, so its
        // index lines up with the grid position.
        _realmSlotDtos.Clear();
        for (int i = 0; i < BoxSlotCount; i++)
        {
            var slot = _realmBagSlots[i];
            if (slot == null) continue;
            if (i < remain.Count)
            {
                // The page index is passed shifted by one when building the shared bag cell.
                var rc = remain[i].Item1;
                _realmSlotDtos.Add(rc);
                ItemCellRenderer.PaintOfficialSlot(slot,
                    InventoryPanel.BuildSharedBagCellInfo(rc.PageIndex + 1, rc.SlotIndex, false, 0, false),
                    attachTooltip: true);
            }
            else
            {
                // Empty cells are painted blank with a Bag tooltip source and their own slot
                // index.
                _realmSlotDtos.Add(null);
                ItemCellRenderer.PaintOfficialSlot(slot,
                    new ItemCellInfo(
                        Filled: false,
                        Name: "",
                        FallbackDesc: "",
                        StackText: null,
                        TypeText: null,
                        LevelText: null,
                        QualityText: null,
                        Page: 0,
                        Slot: i,
                        Disabled: false,
                        Selection: 0,
                        Hidden: false,
                        TooltipSource: ItemInstanceTooltip.Source.Bag,
                        FooterDesc: "",
                        IconOverride: null,
                        HoverSkillName: null,
                        WornPart: 0,
                        TooltipInstance: default,
                        DisplayName: null,
                        Locked: false,
                        OverlayWdf: null,
                        OverlayHash: 0u,
                        BlackMask: false,
                        CoverWdf: null,
                        CoverHash: 0u,
                        Uid: 0L,
                        OverlaySpec: null,
                        CoverSpec: null,
                        IsQuestItem: false,
                        ItemId: 0,
                        IsStackableOverride: null),
                    attachTooltip: true);
            }
        }

    }
}
