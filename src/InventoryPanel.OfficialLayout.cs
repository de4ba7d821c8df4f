/*
 * Builds and refreshes the horizontal inventory window from a mounted scene host. Static helpers
 * read shared bag slots from ClientStore and turn them into ItemCellInfo records for other views.
 * BuildOfficial mounts the scene through OfficialWholeUiHost, wires the hero tabs, the bag grid
 * and the bottom controls, then runs the refresh passes, which read fields the setup steps fill
 * in. Bag page tabs are gated by StorageData.OpenedBagCount clamped to 2..BAG_COUNT. Picking a
 * locked tab snaps the selection back and offers an expansion dialog that ends in an async
 * request. Each equipment refresh tears down and rebuilds the worn overlays, the gourd widget and
 * the character model, then fixes the draw order.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Save;
using DORSAREN.UI.OfficialKit;

public partial class InventoryPanel : DataBoundPanel, IPanelView<InventoryViewModel>
{
    /// <summary>纵版等无官服容器格子的面板：按共享背包数据构建图标单元，供合成 UI 预览。</summary>
    public static InventorySlotDto GetSharedBagSlot(int bagNumber1Based, int slotIndex)
    {
        // Converts the 1-based bag number to a 0-based page and clamps it, so bag 3 reads page 2,
        // and 0 or a negative number reads page 0.
        int pageIdx = Math.Clamp(bagNumber1Based - 1, 0, BAG_COUNT - 1);
        var store = ClientStore.Instance;
        // Returns null when there is no store, the player is not logged in or the inventory is not
        // loaded yet; callers treat null as an empty slot.
        if (store == null || !store.IsLoggedIn || store.Inventory == null) return null;
        // Takes the first entry that matches both page and slot and has a positive ItemId. Records
        // with ItemId 0 or below count as empty, and if there are duplicates the first one wins.
        return store.Inventory.FirstOrDefault(x =>
            x.PageIndex == pageIdx && x.SlotIndex == slotIndex && x.ItemId > 0);
    }

    /// <summary>
    /// Builds the display record for one shared bag cell. When the slot is empty, or its item is
    /// currently picked up, the cell is blank but keeps Page and Slot so drops and clicks
    /// still map to the right position.
    /// </summary>
    public static ItemCellInfo BuildSharedBagCellInfo(
        int bagNumber1Based,
        int slotIndex,
        bool disabled = false,
        int selection = 0,
        bool hidden = false)
    {
        // Clamped the same way as in GetSharedBagSlot so Page matches the page the slot was
        // actually read from.
        int pageIdx = Math.Clamp(bagNumber1Based - 1, 0, BAG_COUNT - 1);
        // Uses the same clamped pageIdx for the pickup check, so a picked-up item hides from the
        // cell it was taken from.
        var it = GetSharedBagSlot(bagNumber1Based, slotIndex);
        // The blank record ignores the disabled, selection and hidden arguments and always uses
        // false, 0 and false.
        if (it == null || (EquipPickupController.Instance?.IsBagSlotPicked(pageIdx, slotIndex) ?? false))
            return new ItemCellInfo(
                Filled: false,
                Name: "",
                FallbackDesc: "",
                StackText: null,
                TypeText: null,
                LevelText: null,
                QualityText: null,
                Page: pageIdx,
                Slot: slotIndex,
                Disabled: false,
                Selection: 0,
                Hidden: false,
                TooltipSource: ItemInstanceTooltip.Source.None,
                FooterDesc: "");

        // The name is resolved first because it is the fallback lookup key when the item
        // definition cannot be found by id.
        string itemName = ItemInstanceTooltip.NameOf(it);
        var instData = it.InstanceData;
        // Looks up the definition by id first, then by name. If GameData is missing or both
        // lookups fail, the description is an empty string, and a null Desc also becomes an empty
        // string.
        string descForTooltip = GameData.Instance != null &&
                                (GameData.Instance.TryGetItemById(it.ItemId, out var def) ||
                                 GameData.Instance.TryGetItem(itemName, out def))
            ? (def.Desc ?? "")
            : "";
        // Repeats the same two lookups; the item is flagged as a quest item only when a definition
        // is found and marks itself as one.
        bool sharedQuest = GameData.Instance != null &&
                           (GameData.Instance.TryGetItemById(it.ItemId, out var questDef) ||
                            GameData.Instance.TryGetItem(itemName, out questDef)) &&
                           questDef.IsQuestItem;

        // StackText is set only for counts above 1, so a single item shows no number.
        return new ItemCellInfo(
            Filled: true,
            Name: itemName,
            FallbackDesc: descForTooltip,
            StackText: it.ItemCount > 1 ? it.ItemCount.ToString() : null,
            TypeText: ItemBadgeKit.ResolveType(instData),
            LevelText: ItemBadgeKit.ResolveLevel(instData),
            QualityText: ItemBadgeKit.ResolveQuality(instData),
            Page: pageIdx,
            Slot: slotIndex,
            Disabled: disabled,
            Selection: selection,
            Hidden: hidden,
            TooltipSource: ItemInstanceTooltip.Source.Bag,
            FooterDesc: "",
            DisplayName: ItemInstanceTooltip.ShownNameOf(it),
            Locked: it.Locked,
            Uid: it.Uid,
            IsQuestItem: sharedQuest,
            ItemId: it.ItemId,
            Bound: it.Bound);
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. The build must come first because
    /// the refresh calls read _horizBagTabGroup, _charSubpage and _officialPetScroll, which the
    /// setup steps assign.
    /// </summary>
    private Task BuildOfficial()
    {
        // 占位框 InventoryHost 已由 UIManager.BuildOfficialWindow 内置（Root=HOST），
        // 此处直接用全局坐标挂载，不再 AddChild 第二个占位框。
        BuildOfficialHorizontal();
        // May call SwitchBag when the remembered bag is beyond the pages that are currently
        // opened.
        RefreshOfficialBagSelection();
        RefreshOfficialEquipment();
        RefreshWallet();
        PopulateItemGrid();
        RefreshOfficialPetList();
        RefreshPetModel();
        RefreshOfficialMountSubpage(false);
        // Logs the active tab, the bag and the window bounds after all refresh passes have run.
        GameLog.I($"[OfficialInventory] mode=horizontal_only tab={_currentTab} bag={_currentBag} size={OfficialBounds}");
        return Task.CompletedTask;
    }

    private void BuildOfficialHorizontal()
    {
        // Every later setup step reads nodes through _officialHost, so the scene must be mounted
        // before them. HideNodes then hides the listed scene paths that this layout does not use.
        _officialHost = OfficialWholeUiHost.Mount(this, InventoryHorizontalScenePath);
        _officialHost.HideNodes("ButtonKey", "ImageLace", "ButtonSwap", "ImageSwap", "ButtonDrop", "ImageBox", "StaticPage_1/ButtonAdd");
        // Tabs come first because they create the subpages that the equipment refresh draws into.
        SetupOfficialHeroTabs();
        SetupOfficialBagGridHorizontal();
        SetupOfficialControlsHorizontal();
    }

    /// <summary>
    /// 官服横排·页签（`project-inventory.tscn` · `GroupButtonHero`）：
    /// 人物 / 召唤兽 / 坐骑三页，纯文本 captions。
    /// </summary>
    private void SetupOfficialHeroTabs()
    {
        // If the tab group is missing, no subpages are loaded and no tab handler is attached.
        var hero = _officialHost.Field<OfficialTabGroup>("GroupButtonHero");
        if (hero == null) return;
        hero.Captions = new[] { "人物", "召唤兽", "坐骑" };
        hero.Direction = 0;
        hero.InterGap = 6;                      // 控件间距=6
        hero.ButtonSize = OfficialSkinPresets.Vec(90f, 28f);
        hero.FontSize = 16;
        OfficialSkinPresets.ApplyBox(hero, 18f, 40f, 282f, 28f);
        OfficialSkinPresets.StyleOfficialTabGroup(hero,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch);

        // 子页内容采用按 tab 索引懒加载；切 tab 时经由 SwitchTab 激活/隐藏对应子页。
        int targetTab = Math.Clamp(_currentTab, 0, 2);
        // Preloads the subpages for the tab group, starting from the target tab, and returns them
        // keyed by tab index. TryGetValue sets the field to null when an index is absent.
        var contents = _officialHost.PreloadLazySubpages(hero, targetTab);
        contents.TryGetValue(0, out _charSubpage);
        contents.TryGetValue(1, out _petSubpage);
        contents.TryGetValue(2, out _mountSubpage);
        // SwitchTab shows and hides pages through _tabContents, indexed 0 to 2.
        _tabContents[0] = _charSubpage;
        _tabContents[1] = _petSubpage;
        _tabContents[2] = _mountSubpage;
        // Each subpage is configured only if it was loaded, so a missing page is skipped silently.
        if (_charSubpage != null) SetupOfficialCharSubpageHorizontal(_charSubpage);
        if (_petSubpage != null) SetupOfficialPetSubpageHorizontal(_petSubpage);
        if (_mountSubpage != null) SetupOfficialMountSubpageHorizontal(_mountSubpage);
        // Switches only after all subpages are configured, so the first page shown is already laid
        // out.
        SwitchTab(targetTab);

        // On each tab change the page is switched, the mount page is refreshed when index 2 is
        // picked, and the new index is broadcast on UIEventBus.
        hero.TabSelected += idx =>
        {
            SwitchTab(idx);
            if (idx == 2)
                RefreshOfficialMountSubpage(false);
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.InventoryTabChanged, idx);
        };
    }

    private void SetupOfficialCharSubpageHorizontal(Control page)
    {
        // Scene nodes this layout does not use; any that are missing are skipped.
        string[] unusedNodes =
        {
            "ImageMask", "RichLabelMaskTips", "ButtonSuitIcon", "ButtonPhoto", "RichLabelTips",
            "RefPanelMinghunEnter", "ButtonLeft", "ButtonRight"
        };
        foreach (string path in unusedNodes)
        {
            if (page.GetNodeOrNull<CanvasItem>(path) is { } canvasItem)
                canvasItem.Visible = false;
        }

        // For each bag index from 1 to BAG_COUNT, hides the hover panel and lets clicks pass
        // through the icon to whatever lies under it.
        for (int i = 1; i <= BAG_COUNT; i++)
        {
            if (page.GetNodeOrNull<CanvasItem>($"RefPanelHover{i}") is { } hover)
                hover.Visible = false;
            if (page.GetNodeOrNull<Control>($"ImageIcon{i}") is { } icon)
                icon.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        // The two buttons sit around x = 165 with a 10-pixel gap: suitX = 165 - 112 - 5 = 48 and
        // yupoX = 165 + 5 = 170. The first button spans 48 to 160 and the second spans 170 to 282.
        const float btnW = 112f, btnH = 30f, alignedGap = 10f;
        float suitX = 165f - btnW - alignedGap * 0.5f;
        float yupoX = 165f + alignedGap * 0.5f;
        // The group is placed at suitX, so the suit button inside it goes at local 0,0.
        if (page.GetNodeOrNull<Control>("PanelEquipmentSchemeActions") is { } schemeGroup)
            OfficialSkinPresets.ApplyBox(schemeGroup, suitX, 402f, btnW, btnH);
        if (page.GetNodeOrNull<OfficialButton>("PanelEquipmentSchemeActions/ButtonSuitAll") is { } suit)
        {
            // CheckMode None makes it act as a plain push button with no toggled state.
            suit.CheckMode = OfficialButton.CheckStateEnum.None;
            OfficialSkinPresets.ApplyBox(suit, 0f, 0f, btnW, btnH);
            OfficialSkinPresets.StylePresetButton(suit,
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                OfficialSkinPresets.BlueSecondaryButtonPatch,
                goldLightBg: false);
            // The font is refreshed after styling so the new preset takes effect.
            suit.RefreshFont();
            // Activating the button toggles a window through UIManager by its numeric id.
            suit.Activated += () => UIManager.Instance?.ToggleWindow(52);
        }

        // Creates the second button only when it does not already exist, so running setup again
        // does not add a duplicate.
        if (page.GetNodeOrNull<OfficialButton>("ButtonFabao") == null)
        {
            OfficialModalHelper.CreatePresetButton(
                page, "ButtonFabao", "法宝灵宝", yupoX, 402f, btnW, btnH, () => UIManager.Instance?.ToggleWindow(75), primaryRed: false);
        }
    }

    private void SetupOfficialPetSubpageHorizontal(Control page)
    {
        // Attaches the pet model preview before the list is built; if ImagePhoto is absent, no
        // preview is created.
        MountPetModelPreviewOnPhoto(page);

        // Restyles the headline nine-slice, and RefreshVisual applies the new frames and margins.
        if (page.GetNodeOrNull<OfficialNineSlice>("ImageDone4") is OfficialNineSlice headline)
        {
            headline.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248");
            headline.StretchFlag = 3;
            headline.PatchMargins = OfficialSkinPresets.DarkInsetPanelPatch;
            headline.TileCenter = false;
            headline.RefreshVisual();
        }
        // Places the bar background at x 302, 14 wide and 232 tall, the same box the scroll bar
        // gets below.
        if (page.GetNodeOrNull<Control>("ImageBarBg") is { } barBg)
            OfficialSkinPresets.ApplyBox(barBg, 302f, 80f, 14f, 232f);

        // The list box is placed at x 168 with width 130, so it ends at 298 and leaves a 4-pixel
        // gap before the bar at 302.
        var list = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "HorizSummonList");
        OfficialSkinPresets.ApplyBox(list, 168f, 82f, 130f, 228f);
        list.ConfigureStandardDarkVirtualList(
            130f,
            30f,
            4f,
            1);
        // Row colours come from ResolveOfficialPetRowColorRgb, and activating a row goes to
        // OnPetRowSelected.
        list.RowColorRgbResolver = ResolveOfficialPetRowColorRgb;
        list.RowActivated += OnPetRowSelected;
        // The list is added directly to the page, and the reference is kept in _officialPetScroll
        // for later refreshes.
        page.AddChild(list); // 官服横排列表直接进动态壳
        _officialPetScroll = list;

        // The scroll bar is configured and bound only when the scene provides it; otherwise the
        // list scrolls without it.
        if (page.GetNodeOrNull<OfficialScrollBar>("VScrollSingleBar") is { } sb)
        {
            OfficialModalHelper.ConfigureVerticalScrollBar(sb, 302f, 80f, 232f, 14f);
            _officialPetScroll.BindScrollBar(sb);
        }

        // Icons 1 to 4 ignore the mouse so they do not block clicks on the rows under them.
        for (int i = 1; i <= 4; i++)
        {
            if (page.GetNodeOrNull<Control>("ImageIcon" + i) is { } icon)
                icon.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
    }

    private void MountPetModelPreviewOnPhoto(Control page)
    {
        var photoNode = page.GetNodeOrNull<Control>("ImagePhoto");
        if (photoNode == null) return;
        // Turning clipping off lets the model draw outside the photo frame.
        photoNode.ClipContents = false;
        _petModelPreview = new PetModelPreview();
        _petModelPreview.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _petModelPreview.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The render size is the photo size rounded to whole pixels; for example 120.4 by 200.6
        // becomes 120 by 201.
        _petModelPreview.Init(Mathf.RoundToInt(photoNode.Size.X), Mathf.RoundToInt(photoNode.Size.Y));
        // The preview starts hidden until a pet is shown.
        _petModelPreview.Visible = false;
        photoNode.AddChild(_petModelPreview);
    }

    private void SetupOfficialMountSubpageHorizontal(Control page)
    {
        InitOfficialMountSubpageHorizontal(page);
    }

    private void SetupOfficialBagGridHorizontal()
    {
        // The grid has a fixed 20 slots. A slot missing from the scene leaves a null entry in both
        // arrays, so any code reading them must check for null.
        int slotCount = 20;
        _itemCells = new OfficialItemSlot[slotCount];
        _officialBagSlots = new OfficialItemSlot[slotCount];
        for (int i = 0; i < slotCount; i++)
        {
            // Slot paths are 0-based, Slot0 through Slot19.
            string slotPath = $"StaticPage_1/ItemBoxItems/Slot{i}";
            var rawSlot = _officialHost.Field<OfficialItemSlot>(slotPath);
            if (rawSlot != null)
            {
                _officialBagSlots[i] = rawSlot;
                AttachBagSlotCell(rawSlot, i);
            }
        }
    }

    /// <summary>
    /// Highlights only the slot whose index equals _selectedBagSlot. Freed or missing slots are
    /// skipped, and an index outside 0..19 leaves every slot unselected.
    /// </summary>
    private void SyncOfficialBagSlotSelection()
    {
        if (_officialBagSlots == null) return;
        for (int i = 0; i < _officialBagSlots.Length; i++)
        {
            var slot = _officialBagSlots[i];
            if (slot != null && GodotObject.IsInstanceValid(slot))
                slot.SetSelectedState(i == _selectedBagSlot);
        }
    }

    private void AttachBagSlotCell(OfficialItemSlot rawSlot, int index)
    {
        // Configures the slot that already exists in the scene instead of creating a new one, and
        // the return value is discarded. The lambda captures index, so input on the cell reaches
        // OnItemCellInput with its grid position.
        var _ = ItemCellRenderer.CreateItemSlot(
            parent: null,
            name: null,
            config: new ItemSlotConfig(
                Size: 50,
                TransparentBackdrop: false,
                AllowSelect: false,
                SlotGroup: "inv_bag_slots",
                MouseFilter: Control.MouseFilterEnum.Stop,
                Position: null,
                HideSelectedFrame: false,
                OnGuiInput: e => OnItemCellInput(e, index)),
            existingSlot: rawSlot);
        // Every cell starts unselected; SyncOfficialBagSlotSelection applies the highlight later.
        rawSlot.SetSelectedState(false);
        _itemCells[index] = rawSlot;
    }

    private void SetupOfficialControlsHorizontal()
    {
        _horizBagTabGroup = _officialHost.Field<OfficialTabGroup>("StaticPage_1/GroupButtonPagesBottom");
        if (_horizBagTabGroup != null)
        {
            OfficialSkinPresets.ApplyBox(_horizBagTabGroup, 0f, 234f, 282f, 26f);
            OfficialSkinPresets.StyleBagPageTabGroup(
                _horizBagTabGroup,
                targetSpanW: 282f,
                gap: 2,
                btnH: 26f);
            // The tab index is 0-based while _currentBag is 1-based, so bag 1 selects tab 0.
            _horizBagTabGroup.SelectedIndex = Math.Clamp(_currentBag - 1, 0, BAG_COUNT - 1);
            _horizBagTabGroup.TabSelected += OnOfficialBagTabSelected;
            // 客户端只选择展示页；背包锁定一律以 RefreshOfficialBagSelection 的账号计数为真源。
            RefreshOfficialBagTabLockVisuals();
        }

        // Both the organize and sell buttons use the same red preset. Only the sell button is also
        // kept in a field, _officialSellPageBtn.
        if (_officialHost.Field<OfficialButton>("PanelInventoryActions/ButtonOrganizePage") is { } organize)
        {
            OfficialSkinPresets.StylePresetButton(organize,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch,
                goldLightBg: false);
            organize.RefreshFont();
            organize.Activated += HandleOrganizeCurrentBag;
        }
        if (_officialHost.Field<OfficialButton>("PanelInventoryActions/ButtonSellPage") is { } sell)
        {
            _officialSellPageBtn = sell;
            OfficialSkinPresets.StylePresetButton(sell,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch,
                goldLightBg: false);
            sell.RefreshFont();
            sell.Activated += HandleSellCurrentBag;
        }

        // Styles resource rows 0 to 2 identically and skips any row that is missing.
        for (int i = 0; i < 3; i++)
        {
            if (_officialHost.Field<OfficialRichText>($"PanelResources/PanelResourceRow{i}/RichLabelResource{i}") is { } resourceText)
            {
                resourceText.FontSize = 16;
                resourceText.SingleLine = true;
                resourceText.BoundHeight = 26f;
                resourceText.VerticalBoundAlign = OfficialRichText.VerticalBoundAlignType.Center;
                resourceText.DefaultColorRgb = 0xF5EED8;
                resourceText.EdgeColorRgb = 0x1A120B;
                resourceText.EdgeLen = 1;
            }
        }
    }

    private void RefreshOfficialBagSelection()
    {
        // The count is at least 2, so a stored value of 0 or 1 still unlocks the first two pages.
        int openedBagCount = Math.Clamp(StorageData.OpenedBagCount, 2, BAG_COUNT);
        // When the current bag is no longer opened, the view moves to the last opened page and
        // returns without touching the tab group here.
        if (_currentBag > openedBagCount)
        {
            SwitchBag(openedBagCount);
            return;
        }
        if (_horizBagTabGroup != null)
        {
            // Keeps the selected tab inside the opened range.
            _horizBagTabGroup.SelectedIndex = Math.Clamp(_currentBag - 1, 0, openedBagCount - 1);
            RefreshOfficialBagTabLockVisuals();
        }
    }

    /// <summary>
    /// 横版背包页签按**已开包数**锁定：已开=原色、未开=灰。
    /// 锁定格仍可点入——点入会触发开包弹窗（OnOfficialBagTabSelected）。
    /// </summary>
    private void RefreshOfficialBagTabLockVisuals()
    {
        // Applies the locked look only; tabs stay clickable, and OnOfficialBagTabSelected decides
        // what a click does.
        if (_horizBagTabGroup == null) return;
        int openedBagCount = Math.Clamp(StorageData.OpenedBagCount, 2, BAG_COUNT);
        var buttons = _horizBagTabGroup.Buttons;
        for (int idx = 0; idx < buttons.Count; idx++)
        {
            var existing = buttons[idx];
            if (existing == null || !GodotObject.IsInstanceValid(existing)) continue;
            // With three pages opened, tabs 0 to 2 keep the normal look and tabs 3 and above are
            // dimmed with alpha 150.
            bool opened = idx < openedBagCount;
            existing.Modulate = opened ? ClassicColorRules.WHITE : ClassicColorRules.With(ClassicColorRules.TEXT_DIM, 0.72f);
            existing.AlphaByte = opened ? 255 : 150;
        }
    }

    private void OnOfficialBagTabSelected(int idx)
    {
        int openedBagCount = Math.Clamp(StorageData.OpenedBagCount, 2, BAG_COUNT);
        // The tab index is 0-based and bags are 1-based, so tab 2 means bag 3.
        int targetBag = idx + 1;
        if (targetBag <= openedBagCount)
        {
            SwitchBag(targetBag);
            return;
        }
        // 锁定页签回弹到当前页的选中态（不应用未开包数据）。
        RefreshOfficialBagSelection();
        // When every page is already opened, a warning is shown and no dialog appears.
        if (openedBagCount >= BAG_COUNT)
        {
            Feedback.Emit(FeedbackEvent.Warning, "扩充背包", $"背包已达上限（{BAG_COUNT} 页）");
            return;
        }
        // Only the next page can be unlocked: with 3 pages opened, the dialog offers page 4 at the
        // cost for opening from 3.
        int nextPage = openedBagCount + 1;
        long cost = ItemStorageOpsClient.GetNextBagExpandCost(openedBagCount);
        // On confirm the request starts fire-and-forget; cancelling leaves everything as it was.
        OfficialModalHelper.ShowConfirm("扩充背包",
            $"当前已开通前 {openedBagCount}/{BAG_COUNT} 页背包。\n解锁第 {nextPage} 页背包需花费 {ClassicColorRules.MoneyRich(cost)} 银两，确认开通吗？",
            () => _ = ExpandBagPageAsync(nextPage, cost),
            confirmText: "确认开通",
            cancelText: "取 消");
    }

    /// <summary>向 Node 发起开通指定背包页，并按官方效果同步已开页签与目标背包。</summary>
    private async Task ExpandBagPageAsync(int expectedTargetPage, long expectedCost)
    {
        // Sends the page and cost the player confirmed along with the request.
        var resp = await ItemStorageOpsClient.ExpandBagAsync(expectedTargetPage, expectedCost);
        // The panel may be freed during the await, so it stops there, and it also stops on a null
        // or failed response without showing anything.
        if (!GodotObject.IsInstanceValid(this) || resp == null || !resp.Success) return;
        RefreshOfficialBagTabLockVisuals();
        // Switches to the page count the server reports, clamped to 1..BAG_COUNT, which is the
        // newest opened page.
        SwitchBag(Math.Clamp(resp.OpenedBagPages, 1, BAG_COUNT));
    }

    private void RefreshOfficialEquipment()
    {
        RefreshOfficialMountSubpage(false);
        // Without a character subpage only the mount page is refreshed.
        if (_charSubpage == null) return;

        // 已佩戴装备：未拾起时隐藏默认影子，再按 EquipmentSlots 叠加真实格子
        foreach (var overlay in _officialWornOverlays)
        {
            if (!GodotObject.IsInstanceValid(overlay)) continue;
            overlay.GetParent()?.RemoveChild(overlay);
            overlay.QueueFree();
        }
        _officialWornOverlays.Clear();
        if (_officialYupo != null && GodotObject.IsInstanceValid(_officialYupo))
        {
            _officialYupo.GetParent()?.RemoveChild(_officialYupo);
            _officialYupo.QueueFree();
            _officialYupo = null;
        }
        // Only the first character's equipment is shown; eq is null when there are no characters.
        var chars = ClientStore.Instance?.Characters;
        var eq = chars != null && chars.Count > 0 ? chars[0].EquipmentSlots : null;
        foreach (var (equipNode, iconNode, slot, imgMod) in HorizontalWornBindings)
        {
            if (_charSubpage.GetNodeOrNull<Control>(equipNode) is not { } equipBtn) continue;
            equipBtn.Visible = true;
            equipBtn.MouseFilter = Control.MouseFilterEnum.Pass;
            // A slot counts as worn only when it has an item that is not picked up. The != true
            // comparison treats a missing pickup controller as not picked.
            bool hasWorn = eq != null && eq.ContainsKey(slot) &&
                           EquipPickupController.Instance?.IsWornPicked(slot) != true;
            // The default placeholder icon shows only while the slot has no worn item.
            if (_charSubpage.GetNodeOrNull<CanvasItem>(iconNode) is { } iconNode2)
                iconNode2.Visible = !hasWorn;
            // An overlay is created for every binding, worn or not, and sized to fill its
            // equipment button.
            var worn = MakeWornSlot(slot, imgMod, true);
            worn.Position = Vector2.Zero;
            worn.Size = equipBtn.Size;
            worn.MouseFilter = Control.MouseFilterEnum.Pass;
            equipBtn.AddChild(worn);
            _officialWornOverlays.Add(worn);
        }

        // 右侧留白放置官服橙火葫芦（补全「没有右下角葫芦」+ 可点）
        ClipContents = false;
        if (_officialHost?.Root is { } r) r.ClipContents = false;
        _charSubpage.ClipContents = false;
        var yupoAnchor = _charSubpage.GetNodeOrNull<Control>("RefPanelMinghunEnter");
        // The gourd takes the anchor node's position, or 109,332 when the anchor is missing.
        var gourdPos = yupoAnchor?.Position ?? OfficialSkinPresets.Vec(109f, 332f);
        var yupoWrap = MakeYupoWidget();
        // Only the first child of the wrapper is kept: it is detached, the wrapper is freed, and
        // the child is reparented to the subpage.
        _officialYupo = yupoWrap.GetChild<Control>(0);
        yupoWrap.RemoveChild(_officialYupo);
        yupoWrap.QueueFree();
        _officialYupo.Position = gourdPos;
        _charSubpage.AddChild(_officialYupo);

        // 角色模型（官方旧 FrameThumb/模型源）重建
        if (_officialAvatar != null && GodotObject.IsInstanceValid(_officialAvatar))
        {
            _officialAvatar.GetParent()?.RemoveChild(_officialAvatar);
            _officialAvatar.QueueFree();
            _officialAvatar = null;
        }
        var chars2 = ClientStore.Instance?.Characters;
        // The model is built only when a character exists and the photo node is present.
        if (chars2 != null && chars2.Count > 0
            && _charSubpage.GetNodeOrNull<Control>("ImagePhotoBck") is { } photoNode)
        {
            photoNode.ClipContents = false;
            var thumb = new CharacterModelThumb { MouseFilter = Control.MouseFilterEnum.Ignore, AllowOverflow = true };
            OfficialSkinPresets.ApplyBox(thumb, 0f, 0f, photoNode.Size.X, photoNode.Size.Y);
            thumb.LoadCharacter(chars2[0], Mathf.RoundToInt(photoNode.Size.X), Mathf.RoundToInt(photoNode.Size.Y), 16f);
            photoNode.AddChild(thumb);
            _officialAvatar = thumb;
            // The appearance signature is stored so RefreshOfficialAvatarIfChanged can skip
            // reloads when nothing has changed.
            _officialAvatarSignature = OfficialWardrobeStageRenderer.BuildAppearanceSignature(chars2[0]);
        }
        else
        {
            _officialAvatarSignature = "";
        }
        // Runs last because the gourd and the overlays were added after the scene's own children.
        EnsureOfficialCharSubpageLayerOrder();
    }

    /// <summary>
    /// 人物页层级：人物底图沉底，装备按钮、装备图标与葫芦依次置顶。
    /// </summary>
    private void EnsureOfficialCharSubpageLayerOrder()
    {
        // Moving to index 0 draws the background first, at the bottom. Moving to -1 puts a child
        // at the end, drawn on top. Each equipment button is followed by its icon, and the gourd
        // goes last so it is topmost.
        if (_charSubpage == null || !GodotObject.IsInstanceValid(_charSubpage)) return;
        if (_charSubpage.GetNodeOrNull<Control>("ImagePhotoBck") is { } photoBack)
        {
            photoBack.ClipContents = false;
            _charSubpage.MoveChild(photoBack, 0);
        }
        foreach (var (equipNode, iconNode, _, _) in HorizontalWornBindings)
        {
            if (_charSubpage.GetNodeOrNull<Node>(equipNode) is { } equip)
                _charSubpage.MoveChild(equip, -1);
            if (_charSubpage.GetNodeOrNull<Node>(iconNode) is { } icon)
                _charSubpage.MoveChild(icon, -1);
        }
        // The gourd is moved only while it is still a child of this subpage.
        if (_officialYupo != null && GodotObject.IsInstanceValid(_officialYupo)
            && _officialYupo.GetParent() == _charSubpage)
            _charSubpage.MoveChild(_officialYupo, -1);
    }

    /// <summary>
    /// An ordinal comparison of appearance signatures decides whether the model needs reloading.
    /// </summary>
    private void RefreshOfficialAvatarIfChanged()
    {
        if (_officialHost == null || _charSubpage == null || !GodotObject.IsInstanceValid(_charSubpage)) return;
        var chars = ClientStore.Instance?.Characters;
        if (chars == null || chars.Count <= 0) return;
        string sig = OfficialWardrobeStageRenderer.BuildAppearanceSignature(chars[0]);
        if (string.Equals(sig, _officialAvatarSignature, StringComparison.Ordinal)) return;
        // The new signature is recorded before the reload check, so if the avatar or photo node is
        // missing the change is not retried until the appearance changes again.
        _officialAvatarSignature = sig;

        if (_officialAvatar != null && GodotObject.IsInstanceValid(_officialAvatar)
            && _charSubpage.GetNodeOrNull<Control>("ImagePhotoBck") is { } photoNode)
        {
            // Reloads the existing thumbnail in place instead of rebuilding it.
            _officialAvatar.LoadCharacter(chars[0],
                Mathf.RoundToInt(photoNode.Size.X), Mathf.RoundToInt(photoNode.Size.Y), 16f);
        }
    }
}
