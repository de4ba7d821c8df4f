/*
 * Builds the mount detail window's controls once, in absolute pixel positions on a MainW by 556
 * frame. The frame holds a mount list on the left and a model stage with a preview and a dye
 * button on the right. Below them are action buttons, a name editor, an ornament slot, four
 * controlled-pet slots, stat pills, an experience bar and a skill button. Each control is wired to
 * handlers elsewhere in the class, such as dialog openers, async mutations and hover tips, and
 * starts with placeholders like "-" and "0/50". The helpers at the end create skinned nine-slice
 * frames, rich-text labels and hidden standard sub-dialogs.
 */
using System;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;

    public partial class MountDetailPanel : DataBoundPanel
    {
        // ── 构建主布局 ───────────────────────────────────────────────

        private void BuildMainLayout()
        {
            // _uiBuilt is set before any node is created, so a repeated call returns at once and
            // adds no duplicate nodes or second event subscriptions. Because the flag is already
            // set, a build that throws partway is not retried either.
            if (_uiBuilt) return;
            _uiBuilt = true;
            // Keeps the panel's current position and sizes it to MainW by 556; the chrome call
            // below gets the same 556 height so the frame and the window agree.
            OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, MainW, 556f);
            OfficialModalHelper.BuildWindowChrome(this, MainW, 556f, "坐骑属性", OnCloseRequested, out _);

            // "(0/10)" is placeholder text. MouseFilter is switched to Stop right after because
            // CreateLabel sets Ignore, and without that change clicks would never reach GuiInput.
            _listHeaderLabel = CreateLabel(this, "ListHeaderLabel", 12f, 35f, 182f, 24f, "坐骑列表 (0/10)", 16, 0xFFFFFF, 0, 1);
            _listHeaderLabel.MouseFilter = Control.MouseFilterEnum.Stop;
            _listHeaderLabel.GuiInput += (InputEvent ev) =>
            {
                // Reacts only to a left press on an account with more than one character; a null
                // store or null character list counts as zero. AcceptEvent keeps the click from
                // reaching controls underneath.
                if (ev is InputEventMouseButton mb && mb.Pressed
                    && mb.ButtonIndex == MouseButton.Left
                    && (ClientStore.Instance?.Characters?.Count ?? 0) > 1)
                {
                    OnSwitchCharacterClicked();
                    _listHeaderLabel.AcceptEvent();
                }
            };
            BindHoverTip(_listHeaderLabel, () =>
            {
                // Returns an empty title and body for accounts with at most one character,
                // matching the click guard above.
                if ((ClientStore.Instance?.Characters?.Count ?? 0) <= 1)
                    return ("", "");
                return ("切换查看角色", "当前账号拥有多个角色，点击可切换查看其他角色的坐骑列表。");
            });

            // Returns the list control and its scroll bar. The list gets its row colors from
            // ResolveMountRowColorRgb and reports row activation to OnMountRowActivated.
            var (listRt, listBar) = OfficialModalHelper.CreateScrollListWithBar(
                this, "MountList", 12f, 60f, 182f, 186f, 30f,
                14f, true);
            _mountScroll = listRt;
            _mountScrollBar = listBar;
            _mountScroll.RowColorRgbResolver = ResolveMountRowColorRgb;
            _mountScroll.RowActivated += OnMountRowActivated;

            // The stage occupies x 205 to 394 and y 40 to 212, to the right of the list. With
            // Ignore the stage itself takes no mouse input, while its preview and dye-button
            // children still receive clicks.
            var modelStage = CreateNineSlice(this, "ModelStageBg",
                205f, 40f, 189f, 172f,
                "res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596",
                OfficialSkinPresets.DialogContentPatch, stretchFlag: 3, tileCenter: true);
            modelStage.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The preview size is read back from the stage after ApplyBox and rounded, so a 189 by
            // 172 stage gives a 189 by 172 preview placed at the stage's origin.
            int previewW = Mathf.RoundToInt(modelStage.Size.X), previewH = Mathf.RoundToInt(modelStage.Size.Y);
            _modelPreview = new PetModelPreview
            {
                Name = "MountModelPreview",
                AutoPlay = false,
                ClickToCycleAction = false
            };
            // With Pass, events this handler does not accept continue up to the stage. Left clicks
            // are accepted below after turning the model one direction step.
            _modelPreview.MouseFilter = Control.MouseFilterEnum.Pass;
            _modelPreview.Init(previewW, previewH);
            OfficialSkinPresets.ApplyBox(_modelPreview, 0f, 0f, previewW, previewH);
            _modelPreview.Visible = false;
            _modelPreview.GuiInput += (InputEvent ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    _modelPreview?.RotateDirection(1);
                    _modelPreview?.AcceptEvent();
                }
            };
            modelStage.AddChild(_modelPreview);

            // The button sits at (8, 8) inside the stage, is 20 px square and has no caption, so
            // only its frames show. It opens the same dye dialog as _dyeBtn further down.
            _rainbowDyeBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", "ModelStageDyeBtn");
            OfficialSkinPresets.ApplyBox(_rainbowDyeBtn, 8f, 8f, 20f, 20f);
            _rainbowDyeBtn.StretchFlag = 0;
            _rainbowDyeBtn.TileCenter = false;
            _rainbowDyeBtn.SetFrames(OfficialSkinPresets.Frames(RainbowDyeSpec));
            _rainbowDyeBtn.CaptionText = "";
            _rainbowDyeBtn.Activated += () => OpenDyeSubDialog();
            BindHoverTip(_rainbowDyeBtn, () => ("坐骑染色", "消耗颜灵果为坐骑本体与专属装饰更换染色方案。"));
            modelStage.AddChild(_rainbowDyeBtn);

            // The ride and XiangRui buttons share the row at y 218. Each is 88 wide, at x 205 and
            // 306, so the second ends at 394, the stage's right edge.
            _rideBtn = CreatePresetButton(this, "ButtonRide", 205f, 218f, 88f, 26f, "骑 乘", isRed: true, fontSize: 16);
            _rideBtn.Activated += () => OnToggleRideClickedAsync();
            BindHoverTip(_rideBtn, () => ("坐骑骑乘", "骑乘或下马当前选中的坐骑。\n常规坐骑及休闲祥瑞非战时按官服规则收起武器，战骑与进战后正常展示。"));
            _xiangRuiBtn = CreatePresetButton(this, "ButtonXiangRui", 306f, 218f, 88f, 26f, "祥 瑞", isRed: false, fontSize: 16);
            _xiangRuiBtn.Activated += OnOpenXiangRuiMallClicked;

            CreateLabel(this, "LblName", 12f, 248f, 40f, 26f, "名称", 16, 0xFFFFFF, 0, 1);
            // The name input is capped at 12 characters. Pressing Enter and the rename button both
            // call OnRenameClickedAsync, and the submitted string is discarded, so both routes run
            // the same call.
            _editName = OfficialSkinPresets.InstantiateKit<OfficialInput>(
                "res://client/scripts/ui/official_kit/OfficialInput.tscn", "EditMountName");
            OfficialSkinPresets.ApplyBox(_editName, 54f, 248f, 138f, 26f);
            _editName.BgFramePaths = OfficialSkinPresets.Frames(PetStatPillSpec);
            _editName.BgStretchFlag = 3;
            _editName.BgPatchMargins = PetStatPillPatch;
            _editName.FontSize = 16;
            _editName.TextColorRgb = 0x121423;
            _editName.EdgeLen = 0;
            _editName.TextOffset = OfficialSkinPresets.Vec(0f, -1f);
            _editName.MaxLength = 12;
            _editName.Submitted += (string submitted) => OnRenameClickedAsync();
            AddChild(_editName);
            _renameBtn = CreatePresetButton(this, "ButtonRename", 198f, 248f, 58f, 26f, "改名", isRed: true, fontSize: 16);
            _renameBtn.Activated += () => OnRenameClickedAsync();

            // Starts empty and sits to the right of the rename button, in the same row.
            _bonusSummaryRt = CreateLabel(this, "LblBonusSummary", 258f, 250f, 136f, 24f, "", 16, 0xFFD966, 2);

            CreateLabel(this, "LblOrnament", 12f, 300f, 40f, 22f, "装饰", 16, 0xFFFFFF, 0, 1);
            // The slot is placed at (54, 288) in BuildOrnamentSlot, beside the "装饰" label at y
            // 300.
            BuildOrnamentSlot();

            // The "(0/4)" placeholder matches the four slots that BuildControlledPetSlots creates.
            _summonHeaderRt = CreateLabel(this, "LblSummonHeader", 120f, 278f, 200f, 22f, "统驭召唤兽 (0/4)", 16, 0xFFD966);
            BuildControlledPetSlots();
            _summonManageBtn = CreatePresetButton(this, "ButtonSummon", 332f, 309f, 62f, 28f, "统驭", isRed: false, fontSize: 16);
            _summonManageBtn.Activated += () => OpenSummonSubDialog();

            CreateLabel(this, "LblLevel", 12f, 350f, 48f, 26f, "等级", 16, 0xFFFFFF, 0, 1);
            _valLevelRt = CreateStatPill(this, "PillLevel", 62f, 350f, 124f, 26f, "-", alignMode: 0, fontSize: 16);

            CreateLabel(this, "LblSpeed", 198f, 350f, 48f, 26f, "移速", 16, 0xFFFFFF, 0, 1);
            _valSpeedRt = CreateStatPill(this, "PillSpeed", 248f, 350f, 146f, 26f, "-", alignMode: 1, fontSize: 16);
            // The speed pill gets a tooltip only. The goodwill and satiety pills below also pass a
            // click action, and that action is attached to the parent of the returned text, like
            // this tooltip.
            AttachPillAction(_valSpeedRt.GetParent<Control>(), "SpeedTipHit", () => ("大地图个性化移速",
                "仅单人或作为队长骑乘该坐骑时，大地图触发 +5%~+35% 个性化加速；跟随队员保留外观展示而不叠乘速度。"));

            CreateLabel(this, "LblGrowth", 12f, 380f, 48f, 26f, "成长", 16, 0xFFFFFF, 0, 1);
            _valGrowthRt = CreateStatPill(this, "PillGrowth", 62f, 380f, 124f, 26f, "-", alignMode: 0, fontSize: 16);
            AttachPillAction(_valGrowthRt.GetParent<Control>(), "GrowthTipHit", BuildGrowthTooltip);

            CreateLabel(this, "LblGoodwill", 198f, 380f, 48f, 26f, "好感", 16, 0xFFFFFF, 0, 1);
            _valGoodwillRt = CreateStatPill(this, "PillGoodwill", 248f, 380f, 80f, 26f, "-", alignMode: 1, fontSize: 16);
            // Clicking the goodwill pill opens the feed dialog with false, and the satiety pill
            // opens it with true.
            AttachPillAction(_valGoodwillRt.GetParent<Control>(), "GoodwillHit",
                () => ("坐骑好感度", "好感度影响人物属性加成系数，战斗每满 10 场 -1 点（切磋不扣），可用普通装备喂养提升。\n点击直接打开好感度喂养界面。"),
                () => OpenFeedSubDialog(false));
            _xiuLianBtn = CreatePresetButton(this, "ButtonXiuLian", 334f, 380f, 60f, 26f, "修炼", isRed: false, fontSize: 16);
            _xiuLianBtn.Activated += () => OpenRealmSubDialog();

            CreateLabel(this, "LblMainProp", 12f, 410f, 48f, 26f, "主属", 16, 0xFFFFFF, 0, 1);
            _valMainPropRt = CreateStatPill(this, "PillMainProp", 62f, 410f, 60f, 26f, "-", alignMode: 1, fontSize: 16);
            _selectMainPropBtn = CreatePresetButton(this, "ButtonMainProp", 126f, 410f, 60f, 26f, "更换", isRed: false, fontSize: 16);
            _selectMainPropBtn.Activated += () => OpenMainPropSubDialog();

            CreateLabel(this, "LblSatiety", 198f, 410f, 48f, 26f, "饱食", 16, 0xFFFFFF, 0, 1);
            _valSatietyRt = CreateStatPill(this, "PillSatiety", 248f, 410f, 80f, 26f, "-", alignMode: 1, fontSize: 16);
            AttachPillAction(_valSatietyRt.GetParent<Control>(), "SatietyHit",
                () => ("坐骑饱食度", "饱食度影响被统御召唤兽的统御技能与内丹放大效果，可用烹饪或三级药品补充。\n点击直接打开饱食度喂养界面。"),
                () => OpenFeedSubDialog(true));
            _feedBtn = CreatePresetButton(this, "ButtonFeed", 334f, 410f, 60f, 26f, "喂养", isRed: false, fontSize: 16);
            _feedBtn.Activated += () =>
            {
                // The default is true only when a mount exists, satiety is below 100 and goodwill
                // is at least 100. For example, satiety 80 with goodwill 100 gives true (the
                // satiety pill's value); satiety 80 with goodwill 90, or no mount, gives false.
                var mountRef = CurrentMount();
                bool defaultTab = mountRef is not null && mountRef.Satiety < 100 && mountRef.Goodwill >= 100;
                OpenFeedSubDialog(defaultTab);
            };

            // The bottom row has three 66-wide buttons at x 12, 84 and 156, with 6 px gaps between
            // them.
            _xunYangBtn = CreatePresetButton(this, "ButtonXunYang", 12f, 440f, 66f, 26f, "驯养", isRed: false, fontSize: 16);
            _xunYangBtn.Activated += () => OpenTrainSubDialog();
            _freeBtn = CreatePresetButton(this, "ButtonFree", 84f, 440f, 66f, 26f, "放生", isRed: false, fontSize: 16);
            _freeBtn.Activated += OnReleaseMountClicked;
            _dyeBtn = CreatePresetButton(this, "ButtonDye", 156f, 440f, 66f, 26f, "染色", isRed: false, fontSize: 16);
            _dyeBtn.Activated += () => OpenDyeSubDialog();

            // The checkbox covers x 232 to 394 on the same row as the buttons.
            _showOrnamentChk = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>(
                "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", "CheckShowOrnament");
            OfficialSkinPresets.ApplyBox(_showOrnamentChk, 232f, 441f, 162f, 24f);
            _showOrnamentChk.IndicatorFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
            _showOrnamentChk.IndicatorSize = OfficialSkinPresets.Vec(22f, 22f);
            _showOrnamentChk.BtnLeftWidth = 22;
            _showOrnamentChk.LabelGap = 4;
            _showOrnamentChk.SelectionGroup = "";
            _showOrnamentChk.CaptionText = "显示坐骑饰品";
            _showOrnamentChk.FontSize = 16;
            _showOrnamentChk.TextColorRgb = 0xffffff;
            _showOrnamentChk.EdgeColorRgb = 0x1A120B;
            _showOrnamentChk.EdgeLen = 1;
            // The checkbox starts selected. SelectionChanged is subscribed only after this call,
            // so the initial state never reaches OnShowOrnamentSelectionChanged.
            _showOrnamentChk.SetSelectedState(true);
            _showOrnamentChk.SelectionChanged += OnShowOrnamentSelectionChanged;
            BindHoverTip(_showOrnamentChk, () => ("显示坐骑饰品", "控制坐骑饰品外观显隐；取消勾选仅隐藏造型，不卸下饰品、不扣任何属性加成。"));
            AddChild(_showOrnamentChk);

            // Passing singleLine false makes CreateLabel leave the height unbounded and
            // top-aligned, so the 38 px box can hold a wrapped second line.
            _weaponRuleHintRt = CreateLabel(this, "LblWeaponRuleHint", 12f, 468f, 382f, 38f,
                "常规坐骑及休闲祥瑞非战时按官服规则收起武器，战骑与进战后正常展示",
                16, 0xF5EED8, 0, 1, singleLine: false);

            CreateLabel(this, "LblExp", 12f, 514f, 40f, 24f, "经验", 16, 0xFFFFFF, 0, 1);
            // The track covers 54 to 286 by 517 to 535. The bar below is inset 2 px left and right
            // and 1 px top and bottom (56, 518, 228 by 16), and the text label spans the same 56
            // to 284 width over it.
            CreateNineSlice(this, "ExpTrackBg", 54f, 517f, 232f, 18f, PetExpBgSpec, PetExpBgPatch, 1, tileCenter: true);
            _progressExp = OfficialSkinPresets.InstantiateKit<OfficialProgressBar>(
                "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn", "MountProgressExp");
            OfficialSkinPresets.ApplyBox(_progressExp, 56f, 518f, 228f, 16f);
            _progressExp.FillFrames = OfficialSkinPresets.Frames(PetExpFillSpec);
            _progressExp.FillStretchFlag = 0;
            // A ratio of 0 and the "0/50" text are starting placeholders.
            _progressExp.SetRatio(0f);
            AddChild(_progressExp);

            _richExp = CreateLabel(this, "RichLabelExp", 56f, 514f, 228f, 24f, "0/50", 16, 0xFFFFFF, 1, 1);

            _viewSkillBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", "ButtonViewSkill");
            // 300 plus 94 puts the right edge at 394, in line with the stage and the buttons
            // above.
            OfficialSkinPresets.ApplyBox(_viewSkillBtn, 300f, 508f, 94f, 35f);
            _viewSkillBtn.StretchFlag = 0;
            _viewSkillBtn.TileCenter = false;
            _viewSkillBtn.SetFrames(OfficialSkinPresets.Frames(PetChaKanBtnSpec));
            _viewSkillBtn.CaptionText = "查看技能";
            _viewSkillBtn.FontSize = 16;
            _viewSkillBtn.CaptionAlign = 17;
            _viewSkillBtn.CaptionOffset = OfficialSkinPresets.Vec(10f, 0f);
            _viewSkillBtn.ColorRgb = 0xffffff;
            _viewSkillBtn.ColorEnterRgb = 0xFFD966;
            _viewSkillBtn.ColorDisableRgb = 0x8A847C;
            _viewSkillBtn.EdgeLen = 1;
            _viewSkillBtn.EdgeColorRgb = 0x1A120B;
            _viewSkillBtn.Activated += ToggleSkillDialog;
            AddChild(_viewSkillBtn);
        }

        private void BuildOrnamentSlot()
        {
            // 52 px slot at x 54, the same left edge as the name input.
            int sz = 52;
            _ornamentSlot = ItemCellRenderer.CreateItemSlot(
                this, "MountOrnamentSlot",
                new ItemSlotConfig(
                    Size: sz,
                    TransparentBackdrop: false,
                    AllowSelect: false,
                    SlotGroup: "",
                    MouseFilter: Control.MouseFilterEnum.Stop,
                    Position: OfficialSkinPresets.Vec(54f, 288f)));
            _ornamentSlot.GuiInput += (InputEvent ev) =>
            {
                // Only left or right presses are handled; other events are neither processed nor
                // accepted.
                if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
                if (mb.ButtonIndex != MouseButton.Left && mb.ButtonIndex != MouseButton.Right) return;
                var mount = CurrentMount();
                // With no mount, or with an action already in flight, the handler returns before
                // AcceptEvent, so the click is not accepted.
                if (mount is null || _actionInFlight)
                    return;
                // A worn ornament leads to an unequip confirmation, using the ornament's name or a
                // fallback. An empty slot opens the realm dialog instead. In the confirm callback,
                // mount is the object captured at click time, while _targetCharId is read when the
                // callback runs.
                if (mount.OrnamentItemId.HasValue)
                {
                    string oName = MountNetClient.TryGetOrnament(mount.OrnamentItemId.Value)?.Name ?? "坐骑装饰";
                    OfficialModalHelper.ShowConfirm("卸下坐骑装饰",
                        $"确定将坐骑【{DisplayMountName(mount)}】穿戴的【{oName}】卸下并退回背包吗？",
                        () => RunMountMutationAsync(() =>
                            MountNetClient.UnequipOrnamentAsync(_targetCharId, mount.MountId)));
                }
                else
                    OpenRealmSubDialog();
                _ornamentSlot.AcceptEvent();
            };
            BindHoverTip(_ornamentSlot, BuildMainSlotTooltip);
        }
        private void BuildControlledPetSlots()
        {
            // The x positions are 52 apart. With 46-wide slots this leaves 6 px gaps, and the last
            // slot ends at 322, before the summon button at 332.
            float[] slotXs = { 120f, 172f, 224f, 276f };
            for (int i = 0; i < 4; i++)
            {
                // A for loop shares one variable across iterations, so the tooltip closure needs
                // this copy. Capturing i would give 4 for every slot.
                int capturedIdx = i;
                var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                    "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", $"ControlledPetSlot{i}");
                OfficialSkinPresets.ApplyBox(slot, slotXs[i], 300f, 46f, 46f);
                slot.BkFramePaths = OfficialSkinPresets.Frames(
                    "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
                slot.BkStretchFlag = 1;
                slot.BkPatchMargins = OfficialSkinPresets.AvatarSlotPatch;
                slot.BkSize = OfficialSkinPresets.Vec(46f, 46f);
                slot.HoverFramePaths = OfficialSkinPresets.Frames(
                    "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
                // The selection offset and overlay size are derived from the same 46 by 46 slot
                // size.
                var (selOffset, overlaySize) = OfficialSkinPresets.ResolveItemOverlayBox(OfficialSkinPresets.Vec(46f, 46f));
                slot.SelOffset = selOffset;
                slot.OverlaySize = overlaySize;
                slot.AllowSelect = false;
                // Icon frames are left empty; the pet picture is the avatar child added below.
                slot.IconFramePaths = Array.Empty<string>();
                slot.SlotClicked += () => OpenSummonSubDialog();
                BindHoverTip(slot, () => BuildPetSlotTooltip(capturedIdx));
                AddChild(slot);
                // The avatar is 38 px at (4, 4), centred in the 46 px slot (4 + 38 + 4 = 46).
                // Ignore lets clicks fall through to the slot's SlotClicked.
                var avatar = ClassicImage.Of(null, true);
                avatar.Name = $"PetAvatar{i}";
                avatar.MouseFilter = Control.MouseFilterEnum.Ignore;
                avatar.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                avatar.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                OfficialSkinPresets.ApplyBox(avatar, 4f, 4f, 38f, 38f);
                slot.AddChild(avatar);
                // Both arrays are indexed 0 to 3, so each needs at least four entries.
                _petSlots[i] = slot;
                _petSlotAvatars[i] = avatar;
            }
        }

        /// <summary>
        /// Builds a skinned dialog shell sized winW by winH at (0, 0) and returns it hidden.
        /// </summary>
        private OfficialDialog CreatePetStandardDialog(string nodeName, string title,
            float winW, float winH, bool draggable = true, bool rightClickClose = true,
            bool addAsChild = true)
        {
            var dlg = OfficialSkinPresets.InstantiateKit<OfficialDialog>(
                "res://client/scripts/ui/official_kit/OfficialDialog.tscn", nodeName);
            OfficialSkinPresets.ApplyBox(dlg, 0f, 0f, winW, winH);
            dlg.WindowSourceId = nodeName;
            dlg.WindowTitle = title;
            dlg.Draggable = draggable;
            dlg.DragBarHeight = 32f;
            dlg.RightClickClose = rightClickClose;
            dlg.ShellBgFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
            dlg.ShellBgStretchFlag = 3;
            dlg.ShellBgMargins = OfficialSkinPresets.DialogShellPatch;
            dlg.TitleBarFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/55a1af19e423ac2a67e5b37d8d55e655589d542607e98f67b573e2addd3a5178.tp@官服原始_20261027_55:0x00000F0A:3504");
            dlg.TitleBarRect = new(OfficialSkinPresets.Vec(0f, 0f), OfficialSkinPresets.Vec(winW, 31f));
            // The title head width is winW minus 76, clamped to the range 120 to 184. For example,
            // winW 400 gives 184, winW 250 gives 174 and winW 180 gives 120. The head is then
            // centred at (winW - headW) / 2.
            float headW = Mathf.Min(184f, Math.Max(120f, winW - 76f));
            dlg.TitleHeadFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/dddb8fb5d1e5a33af3a4d359f98be09485649968b96afc2b13b3e1123feda877.tp@官服原始_20261027_dd:0x000014FD:3552");
            dlg.TitleHeadRect = new(OfficialSkinPresets.Vec((winW - headW) * 0.5f, 0f), OfficialSkinPresets.Vec(headW, 27f));
            // The title text is inset 36 px on each side, so its width is winW - 72.
            dlg.TitleTextRect = new(OfficialSkinPresets.Vec(36f, 4f), OfficialSkinPresets.Vec(winW - 72f, 24f));
            dlg.TitleFontSize = 16;
            dlg.TitleColorRgb = 0xffffff;
            dlg.BuiltinCloseFrames = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068");
            // The 18 px close button sits 26 px in from the right edge, leaving an 8 px margin.
            dlg.BuiltinCloseRect = new(OfficialSkinPresets.Vec(winW - 26f, 6f), OfficialSkinPresets.Vec(18f, 18f));
            // With addAsChild false the dialog is returned without a parent, and the caller must
            // place it.
            if (addAsChild)
                AddChild(dlg);
            dlg.RefreshShell();
            // The TitleBar and TitleHead nodes are looked up after RefreshShell and skipped when
            // absent. Each found node gets its patch margins set and is refreshed again.
            var barTitlePanel = dlg.GetNodeOrNull<OfficialNineSlice>("TitleBar");
            if (barTitlePanel != null)
            {
                barTitlePanel.PatchMargins = OfficialSkinPresets.DialogTitleBarPatch;
                barTitlePanel.RefreshVisual();
            }
            var titleHead = dlg.GetNodeOrNull<OfficialNineSlice>("TitleHead");
            if (titleHead != null)
            {
                titleHead.PatchMargins = OfficialSkinPresets.DialogTitlePlatePatch;
                titleHead.RefreshVisual();
            }
            dlg.Hide();
            return dlg;
        }

        // ── 壳层构造（官服原始图，与 Pet* naming 同口径） ──────────────────

        private static OfficialNineSlice CreateNineSlice(Control parent, string name,
            float x, float y, float w, float h, string frameSpec, Vector4I patch,
            int stretchFlag = 3, bool tileCenter = false)
        {
            // Mouse input is always Ignore, so nine-slice frames never block clicks on the
            // controls they sit behind.
            var ns = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", name);
            OfficialSkinPresets.ApplyBox(ns, x, y, w, h);
            ns.StretchFlag = stretchFlag;
            ns.PatchMargins = patch;
            ns.TileCenter = tileCenter;
            ns.FramePaths = OfficialSkinPresets.Frames(frameSpec);
            ns.MouseFilter = Control.MouseFilterEnum.Ignore;
            parent.AddChild(ns);
            return ns;
        }

        private static OfficialRichText CreateLabel(Control parent, string name,
            float x, float y, float w, float h, string text, int fontSize, int colorRgb,
            int alignMode = 0, int edgeLen = 1, bool singleLine = true)
        {
            var rt = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn", name);
            OfficialSkinPresets.ApplyBox(rt, x, y, w, h);
            rt.FontSize = fontSize;
            rt.DefaultColorRgb = colorRgb;
            rt.EdgeColorRgb = 0x1A120B;
            rt.EdgeLen = edgeLen;
            rt.AlignMode = alignMode;
            rt.SingleLine = singleLine;
            // A single-line label is bounded to its box height and uses vertical align 1. A
            // multi-line label gets bound height 0 and vertical align 0.
            rt.BoundHeight = singleLine ? h : 0f;
            rt.VerticalBoundAlign = singleLine ? 1 : 0;
            rt.Interactive = false;
            // Labels ignore the mouse by default; callers that need clicks, such as the list
            // header, set the filter back to Stop.
            rt.MouseFilter = Control.MouseFilterEnum.Ignore;
            parent.AddChild(rt);
            // Null text is shown as an empty string.
            rt.SetContent(text ?? "");
            return rt;
        }
    }
