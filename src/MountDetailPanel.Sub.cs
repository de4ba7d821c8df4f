/*
 * Builds and refreshes three sub-dialogs of the mount detail panel: a scrolling list of pets with
 * toggles that put each pet under the current mount's control, a feed dialog with a five-column
 * item grid that raises goodwill or satiety, and the opening of the train dialog. Each render
 * reads the mount from CurrentMount and hides its dialog when that returns null. Changes to the
 * server go through RunMountMutationAsync, or through local async methods that set
 * _actionInFlight, call RenderAll, await MountNetClient, then clear the flag and call Refresh.
 * While _actionInFlight is set, checkboxes and buttons render disabled and click handlers return
 * early. The feed dialog is built once and reused, and its selection is kept as a slot Uid that
 * each render checks against the current matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

/// <summary>
/// MountDetailPanel 的子弹窗逻辑：统驭召唤兽 / 装备喂养 / 坐骑驯养
/// </summary>
public partial class MountDetailPanel
{
    #region 一、统驭召唤兽子弹窗 (Summon Sub-dialog) —— 长列表 + 开关

    /// <summary>
    /// 关键业务：召唤兽统驭开关列表
    /// 
    /// 每行尺寸 310x60，行距 64：
    /// 左侧头像部分 (46x46 头像框 + 38x38 宠物像)，中间名称与级别/统驭状态，右侧复选开关。
    /// </summary>
    private void RenderSummonSubDialog()
    {
        // With no current mount there is nothing to list, so the dialog is closed instead of
        // showing stale rows.
        MountInfoDto mount = CurrentMount();
        if (mount == null) { HideOneDialog(_summonDialog); return; }

        // A null id list is treated as empty, so the count in the title and the Contains checks
        // below still work. The cap of 4 in the title is the same one OnToggleSummonControlClicked
        // enforces.
        List<long> ctrlIds = mount.ControlledPetIds ?? new List<long>();
        _sumTitleRt?.SetContent($"统驭召唤兽 ({ctrlIds.Count}/4)");

        // 刷新长列表
        if (_sumScroll?.ContentRoot == null) return;
        // The list is rebuilt from scratch on every render. QueueFree only frees the old rows at
        // the end of the frame, while the new rows are added at once.
        foreach (Node child in _sumScroll.ContentRoot.GetChildren()) child.QueueFree();

        // This map links a pet id to the mount that controls it. Every row's handlers capture it,
        // so a click acts on ownership as it was at render time.
        Dictionary<long, (long MountId, string MountName)> ownerMap = MountNetClient.GetControlledPetOwnerMap(_targetCharId);

        // The flag stays set while the checkboxes are built, so SetSelectedState cannot fire
        // SelectionChanged into a toggle request. The finally block clears it even if building a
        // row throws.
        _sumSuppressToggle = true;
        try
        {
            for (int i = 0; i < _pets.Count; i++)
            {
                var pet = _pets[i];
                // The id is copied to a local so each row's lambdas keep their own pet's id.
                long capturedPetId = pet.Id;
                bool isControlledHere = ctrlIds.Contains(pet.Id);
                
                // A pet counts as held elsewhere only when the map has an entry for it under a
                // different mount id. An entry for this mount does not count.
                bool isControlledOtherStr = ownerMap.TryGetValue(pet.Id, out var ownerInfo) && ownerInfo.MountId != mount.MountId;

                // 统驭列表实体按钮 (310x60) - 原版长条框 2604 背景
                var row = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"SummonRow_{pet.Id}");
                // Each row sits at y = i * 64, which leaves a 4px gap between 60px rows. For
                // example, the third row (i = 2) starts at y = 128.
                OfficialSkinPresets.ApplyBox(row, 2, i * 64, 310, 60);
                row.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604");
                row.StretchFlag = 3;
                row.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
                row.CheckMode = 0;
                row.CaptionText = "";

                // 宠头像框
                var headSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "HeadSlot");
                OfficialSkinPresets.ApplyBox(headSlot, 8, 7, 46, 46);
                headSlot.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
                headSlot.BkStretchFlag = 1;
                headSlot.BkPatchMargins = OfficialSkinPresets.AvatarSlotPatch;
                headSlot.BkSize = OfficialSkinPresets.Vec(46, 46);
                headSlot.AllowSelect = false;
                headSlot.MouseFilter = Control.MouseFilterEnum.Ignore;
                row.AddChild(headSlot);

                // A non-blank Model takes priority over Kind when the 38px pet avatar is loaded.
                var petImg = ClassicImage.Of(OfficialAvatarLoader.LoadPetAvatar(string.IsNullOrWhiteSpace(pet.Model) ? pet.Kind : pet.Model, 38, false, pet.IsMutated, pet.AuthCode, pet.VariantColorIndex, pet.MengyingThemeId, pet.ChildJinyiShapeId, pet.IsAdvanced), keepAspect: true);
                petImg.MouseFilter = Control.MouseFilterEnum.Ignore;
                petImg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                petImg.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                OfficialSkinPresets.ApplyBox(petImg, 4, 4, 38, 38);
                headSlot.AddChild(petImg);

                // 宠名称与等级描述
                string petName = string.IsNullOrWhiteSpace(pet.Name) ? pet.Kind : pet.Name;
                CreateLabel(row, "Name", 62, 5, 202, 24, petName, fontSize: 16, colorRgb: 0x121423);

                // The status text checks the other mount's claim first, then this mount's, and
                // otherwise shows the pet as not controlled.
                string statStr = isControlledOtherStr ? $"{pet.Level}级 · 已由[{ownerInfo.MountName}]统驭" : (isControlledHere ? $"{pet.Level}级 · 本骑统驭中" : $"{pet.Level}级 · 未统驭");
                // Only pets controlled by this mount get the highlight colour. Pets held by
                // another mount and free pets share the brown colour.
                int statColorRgb = isControlledHere ? BattlingRowRgb : 0x5C3A1E; // 绿为本骑统驭，深褐为其他
                CreateLabel(row, "Lv", 62, 31, 202, 24, statStr, fontSize: 16, colorRgb: statColorRgb);

                // 复选切换开关 (26x26 对号框)
                var check = OfficialSkinPresets.InstantiateKit<OfficialSelectButton>("res://client/scripts/ui/official_kit/OfficialSelectButton.tscn", "SelectCheck");
                OfficialSkinPresets.ApplyBox(check, 272, 17, 26, 26);
                check.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
                check.IndicatorSize = OfficialSkinPresets.Vec(22, 22);
                check.SelectionGroup = "";
                check.CaptionText = ""; // 不带文本
                check.SetSelectedState(isControlledHere);
                // While a request is pending the checkbox is disabled, so toggles cannot pile up.
                check.SetDisabledState(_actionInFlight);

                check.SelectionChanged += selected =>
                {
                    // This skips the change events raised by the render itself, so only user
                    // clicks reach the toggle handler.
                    if (_sumSuppressToggle) return;
                    OnToggleSummonControlClicked(capturedPetId, selected, ownerMap);
                };

                row.AddChild(check);

                // 点击兽行按钮自身亦可触发（切换）
                row.Activated += () =>
                {
                    // A row click asks for the opposite of the state captured at render time. The
                    // row is never disabled, so it checks _actionInFlight itself.
                    if (!_actionInFlight) OnToggleSummonControlClicked(capturedPetId, !isControlledHere, ownerMap);
                };

                _sumScroll.ContentRoot.AddChild(row);
            }
        }
        finally
        {
            _sumSuppressToggle = false;
        }

        // The scroll height is set by hand to match the row layout. For example, 5 pets give 5 *
        // 64 = 320.
        _sumScroll.PrecomputedContentHeight = _pets.Count * 64;
        _sumScroll.RefreshScrollMetrics();
    }

    /// <summary>行操作：统驭兽开关触发机制 / 挤兑确认</summary>
    private void OnToggleSummonControlClicked(long petId, bool wantControl, IReadOnlyDictionary<long, (long MountId, string MountName)> ownerMap)
    {
        MountInfoDto mount = CurrentMount();
        // This guard blocks a second request while one is still running.
        if (mount == null || _actionInFlight) return;

        // Releasing a pet skips the cap and ownership checks and goes straight to the server.
        if (!wantControl)
        {
            // 解除统驭
            RunMountMutationAsync(() => MountNetClient.UncontrolPetAsync(_targetCharId, mount.MountId, petId));
            return;
        }

        // 尝试统驭
        int currentCount = mount.ControlledPetIds?.Count ?? 0;
        // At the cap of 4 the request is refused. The re-render resets the checkbox the user just
        // ticked back to the mount's real state.
        if (currentCount >= 4)
        {
            ToastManager.Instance?.ShowToast("统驭召唤兽", $"单骑最多统驭 {4} 只召唤兽，请先解除其他槽位。", 2.5f, 0.4f, true);
            RenderSummonSubDialog();
            return;
        }

        // If the render-time map shows the pet under another mount, the user must confirm a
        // transfer. Cancelling re-renders so the checkbox clears again.
        if (ownerMap.TryGetValue(petId, out var ownerInfo) && ownerInfo.MountId != mount.MountId)
        {
            // 跨骑挤兑弹窗确认
            OfficialModalHelper.ShowConfirm(
                "转移统驭确认",
                $"该召唤兽目前正由【{ownerInfo.MountName}】统驭，是否将其解除后改由【{DisplayMountName(mount)}】统驭？",
                () => TransferControlledPetAsync(ownerInfo.MountId, mount.MountId, petId),
                () => RenderSummonSubDialog());
            return;
        }

        RunMountMutationAsync(() => MountNetClient.ControlPetAsync(_targetCharId, mount.MountId, petId));
    }

    /// <summary>
    /// A transfer takes two calls in order. The new control request is sent only when the release
    /// reports Success, and its own result is not checked.
    /// </summary>
    private async Task TransferControlledPetAsync(long oldMountId, long newMountId, long petId)
    {
        if (_actionInFlight) return;
        // The flag is set before RenderAll, so the rebuilt UI already shows its controls disabled.
        _actionInFlight = true;
        RenderAll();
        try
        {
            var unResult = await MountNetClient.UncontrolPetAsync(_targetCharId, oldMountId, petId);
            if (unResult.Success)
            {
                await MountNetClient.ControlPetAsync(_targetCharId, newMountId, petId);
            }
        }
        finally
        {
            // The flag is cleared and Refresh runs whether the calls succeed, fail or throw.
            _actionInFlight = false;
            Refresh();
        }
    }
    #endregion

    #region 二、装备喂养子弹窗 (Feed Sub-dialog)

    /// <summary>构建 5x4 物品格网格</summary>
    private static void BuildFiveByFourGrid(Control parent, string prefix, float startX, float startY, float stepX, float stepY, OfficialItemSlot[] slotsOut, Action<int> onSlotLeftClick)
    {
        for (int i = 0; i < BoxSlotCount; i++)
        {
            // The index is copied so each slot's click handler reports its own position.
            int capturedIdx = i;
            // Slots fill row by row, five per row. For example, i = 7 gives column 2 and row 1,
            // which with the feed dialog's values (28, 118, 58, 56) places the slot at (144, 174).
            int col = i % 5;
            int row = i / 5;
            float x = startX + col * stepX;
            float y = startY + row * stepY;

            var slot = ItemCellRenderer.CreateItemSlot(parent, $"{prefix}Slot{i}", new ItemSlotConfig(
                52, false, false, "",
                Control.MouseFilterEnum.Stop, OfficialSkinPresets.Vec(x, y), false,
                null,
                OnLeftClick: () => onSlotLeftClick(capturedIdx)
            ));
            // slotsOut must hold at least BoxSlotCount entries, because it is written by index.
            slotsOut[i] = slot;
        }
    }

    /// <summary>关键业务：打开坐骑专属装备喂养子弹窗</summary>
    private void OpenFeedSubDialog(bool isSatiety)
    {
        if (CurrentMount() == null) return;
        // The dialog is built first so that _feedSetTabSelected exists before it is invoked.
        EnsureFeedDialogBuilt();
        _feedIsSatiety = isSatiety;
        // Opening the dialog clears the selection, so the render picks the first match in the
        // chosen mode.
        _selectedFeedSlotUid = 0;
        _feedSetTabSelected?.Invoke(isSatiety ? 1 : 0);
        ShowCenteredSubDialog(_feedDialog);
        RenderFeedSubDialog();
    }

    /// <summary>延迟构建喂养子弹窗 (348x508)</summary>
    private void EnsureFeedDialogBuilt()
    {
        // The dialog is built again only if it was never created or its node has been freed.
        if (_feedDialog != null && GodotObject.IsInstanceValid(_feedDialog)) return;

        _feedDialog = CreatePetStandardDialog("MountFeedDialog", "坐骑喂养", 348, 508, true, true, true);

        var (feedTabGroup, setFeedTab) = OfficialSkinPresets.MakeOfficialTabBar(new[] { "好感度 · 装备", "饱食度 · 烹药" }, false, idx =>
        {
            // Tab index 1 is the satiety mode and index 0 is goodwill. Switching tabs drops the
            // selection because the two modes list different items.
            _feedIsSatiety = (idx == 1);
            _selectedFeedSlotUid = 0;
            RenderFeedSubDialog();
        }, 0, 154, 30, 8);
        OfficialSkinPresets.ApplyBox(feedTabGroup, 16, 40, 316, 30);
        _feedDialog.AddChild(feedTabGroup);
        _feedSetTabSelected = setFeedTab;

        _feedHintRt = CreateLabel(_feedDialog, "FeedHintRt", 16, 78, 316, 24, "", fontSize: 16, colorRgb: 0xFFFFFF);

        // 喂药格子物品容器 - 经典深色 3248 背景
        CreateNineSlice(_feedDialog, "FeedGridBg", 16, 108, 316, 236, "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", OfficialSkinPresets.DarkInsetPanelPatch, 3);
        
        // Clicks on the grid go to OnFeedSlotClicked with the index of the cell.
        BuildFiveByFourGrid(_feedDialog, "Feed", 28, 118, 58, 56, _feedSlots, OnFeedSlotClicked);

        // 喂药提示详情背景
        CreateNineSlice(_feedDialog, "FeedDetailBg", 16, 352, 316, 94, "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248", OfficialSkinPresets.DarkInsetPanelPatch, 3);
        _feedDetailRt = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "FeedDetailRt");
        OfficialSkinPresets.ApplyBox(_feedDetailRt, 28, 360, 292, 78);
        _feedDetailRt.SingleLine = false;
        _feedDetailRt.BoundHeight = 0;
        _feedDetailRt.LineSpace = 4;
        _feedDetailRt.FontSize = 16;
        _feedDetailRt.DefaultColorRgb = 0xF5EED8;
        _feedDetailRt.EdgeColorRgb = 0x1A120B;
        _feedDetailRt.EdgeLen = 1;
        _feedDetailRt.Interactive = false;
        _feedDetailRt.MouseFilter = Control.MouseFilterEnum.Ignore;
        _feedDialog.AddChild(_feedDetailRt);

        // 喂食操作按钮
        _feedConfirmBtn = CreatePresetButton(_feedDialog, "ButtonFeedConfirm", 36, 458, 128, 32, "喂食装备");
        // Both buttons are wired only once, at build time. Their look and position change on each
        // render.
        _feedConfirmBtn.Activated += OnFeedConfirmClicked;

        // 自动喂饱按钮（紧跟确定按钮之后）
        _feedAutoBtn = CreatePresetButton(_feedDialog, "ButtonAutoFeed", 184, 458, 128, 32, "一键喂饱");
        _feedAutoBtn.Activated += OnAutoFeedSatietyClicked;
    }

    /// <summary>刷新子弹窗内实时装备槽位及匹配详情</summary>
    private void RenderFeedSubDialog()
    {
        var mount = CurrentMount();
        if (mount == null) { HideOneDialog(_feedDialog); return; }

        // This keeps the tab bar in step with _feedIsSatiety when the mode was set from outside
        // the tab bar.
        _feedSetTabSelected?.Invoke(_feedIsSatiety ? 1 : 0);

        var matches = _feedIsSatiety ? FindFeedSatietySlots() : FindFeedGoodwillSlots();

        _feedSlotDtos.Clear();
        // A selection whose slot no longer matches, for example one used up by the last feed, is
        // dropped. The selection then falls back to the first match, if there is one.
        if (_selectedFeedSlotUid != 0 && !matches.Any(m => m.Slot.Uid == _selectedFeedSlotUid))
            _selectedFeedSlotUid = 0;
        if (_selectedFeedSlotUid == 0 && matches.Count > 0)
            _selectedFeedSlotUid = matches[0].Slot.Uid;

        string selName = "";
        int selCount = 0;
        // _feedSlotDtos is rebuilt in cell order, with null for empty cells, so a clicked cell
        // index maps straight to its slot.
        for (int i = 0; i < BoxSlotCount; i++)
        {
            var cell = _feedSlots[i];
            if (cell == null) continue;

            // Only the first BoxSlotCount matches get a cell, and any further matches are not
            // shown.
            if (i < matches.Count)
            {
                var slot = matches[i].Slot;
                _feedSlotDtos.Add(slot);

                bool isSel = slot.Uid == _selectedFeedSlotUid;
                if (isSel)
                {
                    selName = matches[i].Name;
                    selCount = slot.ItemCount;
                }

                cell.SetSelectedState(isSel);
                // The bag page is passed as PageIndex + 1 together with the slot index, so the
                // cell draws the real inventory item.
                ItemCellInfo info = InventoryPanel.BuildSharedBagCellInfo(slot.PageIndex + 1, slot.SlotIndex, disabled: false, selection: isSel ? 1 : 0, hidden: false);
                ItemCellRenderer.PaintOfficialSlot(cell, info, attachTooltip: true);
            }
            else
            {
                _feedSlotDtos.Add(null);
                cell.SetSelectedState(false);
                // Empty cells are painted with a blank info that carries only their index.
                ItemCellRenderer.PaintOfficialSlot(cell, new ItemCellInfo(false, "", "", null, null, null, null, 0, i), attachTooltip: true);
            }
        }

        if (_feedIsSatiety)
        {
            _feedHintRt?.SetContent($"当前饱食：#Y{mount.Satiety}/100#W（统御系数 {mount.SatietyCoef:F2}x）");

            // 一键喂饱预览
            var preview = MountNetClient.BuildAutoFeedPreview(ClientStore.Instance?.Inventory);
            string autoTxt = preview.Candidates.Count == 0
                ? "#R背包暂无安全可用的烹饪或三级药品"
                : $"一键喂饱：{string.Join("、", preview.Candidates.Take(2).Select(u => $"{u.DisplayName}×{u.Slot.ItemCount}"))}（共{preview.TotalUnitCount}件）";

            string selTxt = !string.IsNullOrEmpty(selName)
                ? $"已选耗材：#G{selName}#W (现有 x{selCount})"
                : "请点击上方格子选择要喂食的烹饪/三药";
            _feedDetailRt?.SetContent(selTxt + "\n" + autoTxt);

            // 单次喂食按钮：蓝底皮
            if (_feedConfirmBtn != null)
            {
                // The confirm button is shared by both modes, so its skin, caption and position
                // are set again each render.
                OfficialSkinPresets.StylePresetButton(_feedConfirmBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch);
                _feedConfirmBtn.FontSize = 16;
                // In satiety mode the button sits at x = 36, next to the auto-feed button at x =
                // 184.
                OfficialSkinPresets.ApplyBox(_feedConfirmBtn, 36, 458, 128, 32);
                _feedConfirmBtn.CaptionText = "单次喂食";
                _feedConfirmBtn.SetDisabledState(_actionInFlight || _selectedFeedSlotUid <= 0);
            }

            // 自动喂饱按钮
            if (_feedAutoBtn != null)
            {
                _feedAutoBtn.Visible = true;
                OfficialSkinPresets.ApplyBox(_feedAutoBtn, 184, 458, 128, 32);
                // Auto-feed is disabled when satiety is already at 100 or the preview finds no
                // usable items.
                _feedAutoBtn.SetDisabledState(_actionInFlight || mount.Satiety >= 100 || preview.Candidates.Count == 0);
            }
        }
        else
        {
            _feedHintRt?.SetContent($"当前好感：#Y{mount.Goodwill}/100#W（喂食未锁定普通装备）");
            string selTxt = !string.IsNullOrEmpty(selName)
                ? $"已选普通装备：#G{selName}#W (现有 x{selCount})\n点击下方「喂食装备」消耗 1 件提升坐骑好感度。"
                : "#R背包暂无未锁定的普通装备";
            _feedDetailRt?.SetContent(selTxt);

            // 喂食装备按钮：红底皮
            if (_feedConfirmBtn != null)
            {
                OfficialSkinPresets.StylePresetButton(_feedConfirmBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch);
                _feedConfirmBtn.FontSize = 16;
                // In goodwill mode the button stands alone and is centred: 110 + 128 / 2 = 174,
                // which is half the 348px dialog width.
                OfficialSkinPresets.ApplyBox(_feedConfirmBtn, 110, 458, 128, 32);
                _feedConfirmBtn.CaptionText = "喂食装备";
                _feedConfirmBtn.SetDisabledState(_actionInFlight || _selectedFeedSlotUid <= 0);
            }

            // 好感度模式下隐藏自动喂饱按钮
            if (_feedAutoBtn != null)
            {
                // Auto-feed applies only to satiety, so the button is hidden in goodwill mode.
                _feedAutoBtn.Visible = false;
            }
        }
    }

    private void OnFeedSlotClicked(int idx)
    {
        // Clicks on empty cells, or indexes outside the list built in the last render, are
        // ignored.
        if (idx < 0 || idx >= _feedSlotDtos.Count || _feedSlotDtos[idx] == null) return;
        _selectedFeedSlotUid = _feedSlotDtos[idx].Uid;
        RenderFeedSubDialog();
    }

    private void OnFeedConfirmClicked()
    {
        MountInfoDto mount = CurrentMount();
        if (mount == null || _actionInFlight || _selectedFeedSlotUid <= 0) return;
        // The Uid is copied before the lambda, so a later change of selection cannot change the
        // request. Each confirm feeds exactly 1 unit.
        long uid = _selectedFeedSlotUid;
        if (_feedIsSatiety)
        {
            RunMountMutationAsync(() => MountNetClient.FeedSatietyAsync(_targetCharId, mount.MountId, uid, 1));
        }
        else
        {
            RunMountMutationAsync(() => MountNetClient.FeedGoodwillAsync(_targetCharId, mount.MountId, uid, 1));
        }
    }

    /// <summary>关键业务：自动/一键喂饱坐骑饱食度逻辑</summary>
    private void OnAutoFeedSatietyClicked()
    {
        MountInfoDto mount = CurrentMount();
        if (mount == null || _actionInFlight) return;

        // The handler checks full satiety again and shows a toast, without relying on the button
        // being disabled.
        if (mount.Satiety >= 100)
        {
            ToastManager.Instance?.ShowToast("坐骑饱食", "坐骑饱食度已满，无需补充。", 2f, 0.4f, true);
            return;
        }

        var preview = MountNetClient.BuildAutoFeedPreview(ClientStore.Instance?.Inventory);
        if (preview.Candidates.Count == 0)
        {
            ToastManager.Instance?.ShowToast("一键喂饱", "背包内没有安全可用的未锁定烹饪或三级药品。", 2.5f, 0.4f, true);
            return;
        }

        // The confirm text lists at most four candidates. If there are more, the total is added,
        // so 6 candidates show four names and then " 等6格".
        string outStr = string.Join("、", preview.Candidates.Take(4).Select(p => $"{p.DisplayName}x{p.Slot.ItemCount}"));
        if (preview.Candidates.Count > 4) outStr += $" 等{preview.Candidates.Count}格";

        // Protected slots that the preview skipped are reported, so the user knows why they are
        // missing from the list.
        string skippedNotice = preview.SkippedProtectedCount > 0
            ? $"\n已自动跳过 {preview.SkippedProtectedCount} 格受保护珍品。"
            : "";

        // 弹出自动喂饱确认窗口
        OfficialModalHelper.ShowConfirm(
            "安全一键喂饱确认",
            $"将为坐骑【{DisplayMountName(mount)}】按低价值优先顺序自动喂饱（当前饱食 {mount.Satiety}/100）：\n{outStr}{skippedNotice}",
            () => ExecuteAutoFeedSatietyAsync(mount.MountId));
    }

    /// <summary>执行自动喂饱异步发送请求，并控制行为状态 _actionInFlight</summary>
    private async Task ExecuteAutoFeedSatietyAsync(long mountId)
    {
        if (_actionInFlight) return;
        _actionInFlight = true;
        RenderAll();
        try
        {
            // The call's result is not inspected here. The finally block clears the flag and calls
            // Refresh to reload the state.
            await MountNetClient.AutoFeedSatietyAsync(_targetCharId, mountId, 100);
        }
        finally
        {
            _actionInFlight = false;
            Refresh();
        }
    }
    #endregion

    #region 三、坐骑驯养子弹窗 (Train Sub-dialog)

    private void OpenTrainSubDialog()
    {
        if (CurrentMount() == null) return;
        // The train dialog is built before it is shown, and its experience input is cleared on
        // each open before the render.
        EnsureTrainDialogBuilt();
        ShowCenteredSubDialog(_trainDialog);
        _trainExpInput?.SetText("");
        RenderTrainSubDialog();
    }
    #endregion
}
