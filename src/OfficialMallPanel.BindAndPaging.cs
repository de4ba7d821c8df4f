/*
 * Sets up the wardrobe mall panel's first page and loads catalogue pages, either from the server
 * or by filtering and grouping a local library. BindWardrobePage builds the category tabs and
 * hooks up the preview, dye circles, paperdoll slots, grid cells and pager. The tab and pager
 * handlers change _category or _page and then call RequestOrRenderCurrentPage. That method waits
 * while a character switch is in progress; otherwise it calls RequestServerPageAsync when server
 * paging is on and a character id is known, or RenderGrid when it is not. RequestServerPageAsync
 * uses _pageRequestSeq and _switchCharSeq to drop stale responses before it copies page state and
 * merges items into _itemsById. GetCategoryGroups caches grouped items per category until
 * InvalidateCatalogFilterCache bumps _catalogVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Wardrobe;
using ItemSlot = DORSAREN.UI.OfficialKit.OfficialItemSlot;

public partial class OfficialMallPanel : DataBoundPanel
{

private void BindWardrobePage()
{
    var flowPage = _shell.Canvas.GetNode<Control>("PanelLayout/PanelMain/PanelPages/FlowPage_0_0");

    var tabs = flowPage.GetNodeOrNull<HBoxContainer>("PanelTabs");
    if (tabs != null)
    {
        // The existing tab children are removed and freed so the tabs can be rebuilt from
        // CategoryTabDefs. RemoveChild takes them out of the container at once, while QueueFree
        // only frees them at the end of the frame, so old and new tabs never sit side by side.
        foreach (var child in tabs.GetChildren())
        {
            tabs.RemoveChild(child);
            child.QueueFree();
        }

        // A fresh Theme sets a 2px separation on this container only, without touching any shared
        // theme.
        var tabTheme = new Theme();
        tabTheme.SetConstant("separation", "HBoxContainer", 2);
        tabs.Theme = tabTheme;
        tabs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        foreach (var (key, label) in CategoryTabDefs)
        {
            // key0 is captured by the Activated lambda below and used as the dictionary key in
            // _categoryTabs.
            var key0 = key;
            var tabBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", "MallCat_" + key0);
            // Labels longer than two characters get an 80px minimum width and shorter ones get
            // 46px; for example, a four-character label gets 80.
            var minWidth = label.Length > 2 ? 80 : 46;
            tabBtn.CustomMinimumSize = new Vector2(minWidth, 28);
            tabBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            tabBtn.CheckMode = OfficialButtonBase.CheckModeEnum.Check;
            // Because every tab shares this SelectionGroup, the tabs behave as one check group.
            // The next lines pre-select the tab whose key equals the current _category.
            tabBtn.SelectionGroup = "mall_wardrobe_cat";
            tabBtn.StretchFlag = OfficialButtonBase.StretchFlags.Patch3x;
            tabBtn.PatchMargins = new Vector4I(14, 0, 16, 0);
            tabBtn.TileCenter = false;
            tabBtn.FontSize = 16;
            tabBtn.ColorRgb = 0xF5EED8;
            tabBtn.ColorEnterRgb = 0xFFD966;
            tabBtn.ColorCheckRgb = 0x121423;
            tabBtn.ColorDisableRgb = 0x8A847C;
            tabBtn.EdgeColorRgb = 0x1A120B;
            tabBtn.EdgeLen = 1;
            tabBtn.EdgeLenCheck = 0;
            tabBtn.CaptionText = label;
            tabBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384"));
            tabBtn.SetSelectedState(key0 == _category);
            tabBtn.Activated += () => SetCategory(key0);
            tabs.AddChild(tabBtn);
            // SetCategory uses this dictionary to update the checked state of every tab.
            _categoryTabs[key0] = tabBtn;
        }
    }

    // The stage header is hidden at once, detached from its parent and then queued for freeing, so
    // it takes no space in the current frame.
    var existingHeader = flowPage.GetNodeOrNull<Control>(
        "PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelScene/PanelStage/PanelHeader");
    if (existingHeader != null)
    {
        existingHeader.Visible = false;
        existingHeader.GetParent()?.RemoveChild(existingHeader);
        existingHeader.QueueFree();
    }

    _previewArt = _shell.Canvas.GetNode<Control>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelScene/PanelStage/PanelArt");
    // PositionPreview runs again every time the art panel is resized, so the preview follows the
    // panel's layout.
    _previewArt.Resized += PositionPreview;
    _mapEffectPreview = new OfficialMapEffectPlayback.PreviewStage(_previewArt);

    _btnResetSkin = _shell.Canvas.GetNode<OfficialButton>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelScene/PanelActions/ButtonEclosion");
    ApplyLightButtonColors(_btnResetSkin);
    BindHoverTip(_btnResetSkin, () => ("恢复原皮", "卸下当前试穿外观，恢复角色原始造型"));
    _btnResetSkin.Activated += () => ResetOutfit(false);

    _btnRotateLeft = _shell.Canvas.GetNode<OfficialButton>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelScene/PanelActions/ButtonRotate/ButtonCore");
    BindHoverTip(_btnRotateLeft, () => ("左转", "点击顺时针旋转预览角色朝向"));
    _btnRotateLeft.Activated += RotateClockwise;

    _btnCycleAction = _shell.Canvas.GetNode<OfficialButton>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelScene/PanelActions/ButtonAction/ButtonCore");
    // The tooltip lambda runs at hover time, so it shows the current value of _currentActionLabel
    // rather than its value at bind time.
    BindHoverTip(_btnCycleAction, () => ("切换动作", "点击循环切换预览动作（当前：" + _currentActionLabel + "）"));
    _btnCycleAction.Activated += CycleAction;

    var dyeRoot = _shell.Canvas.GetNode<Control>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelPreview/CardInset/CardContent/PanelPaperdoll/PanelCenter/PanelDyeSelector");
    // The toggle is hidden and the colour panel is forced visible and set to stop the mouse, so
    // the dye colours are always shown and receive input.
    var dyeToggle = dyeRoot.GetNodeOrNull<Control>("PanelToggle");
    if (dyeToggle != null)
    {
        dyeToggle.Visible = false;
    }

    _dyeColorsContainer = dyeRoot.GetNode<Control>("PanelColors");
    _dyeColorsContainer.Visible = true;
    _dyeColorsContainer.MouseFilter = Control.MouseFilterEnum.Stop;
    _dyeColorsContainer.GuiInput += OnDyeSelectorGuiInput;

    // Each of the five dye circles, PanelColor0 to PanelColor4, goes into _dyeCircleSlots at its
    // own index. Copying i into idx matters because a for loop has a single shared variable;
    // without the copy, every Activated lambda would see 5 once the loop ends.
    for (var i = 0; i < 5; i++)
    {
        var idx = i;
        var colorArt = _dyeColorsContainer.GetNode<Control>(
            $"CardInset/CardContent/PanelColor{i}");
        var colorBtn = colorArt.GetNode<OfficialButton>("ButtonColor");
        var selRing = colorArt.GetNode<Control>("ImageSelected");
        selRing.MouseFilter = Control.MouseFilterEnum.Ignore;
        colorBtn.CheckMode = global::OfficialButtonBase.CheckModeEnum.None;
        colorBtn.FontSize = 16;
        colorBtn.ColorRgb = 0x121423;
        colorBtn.ColorEnterRgb = 0x5C3A1E;
        colorBtn.ColorCheckRgb = 0x121423;
        colorBtn.EdgeLen = 0;
        colorBtn.GuiInput += OnDyeSelectorGuiInput;
        colorBtn.Activated += () => ActivateDyeCircleSlot(idx);

        // The palette image is created hidden and placed inside the circle. Its content and
        // visibility are set later through the DyeCircleSlot's Icon.
        var paletteBg = ClassicImage.Of(null);
        paletteBg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        paletteBg.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        paletteBg.MouseFilter = Control.MouseFilterEnum.Ignore;
        paletteBg.Visible = false;
        OfficialSkinPresets.ApplyBox(paletteBg, 6f, 7f, 27f, 27f);
        colorArt.AddChild(paletteBg);
        // Godot draws later children on top, so the selection ring is moved to the last position
        // to stay above the palette image that was just added.
        colorArt.MoveChild(selRing, colorArt.GetChildCount() - 1);

        var circle = new DyeCircleSlot
        {
            Root = colorArt,
            Button = colorBtn,
            Icon = paletteBg,
            SelectedRing = selRing,
        };
        // The tip reads circle's TipTitle and TipBody at hover time, so changing the DyeCircleSlot
        // changes the tooltip with no rebinding.
        BindHoverTip(colorBtn, () => (circle.TipTitle, circle.TipBody));
        _dyeCircleSlots[i] = circle;
    }

    // These one-frame arrays for the background, hover and selected states are shared by the
    // paperdoll slots and the catalogue grid cells below.
    var paperdollFrames = new[]
    {
        "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860",
    };
    var paperdollHover = new[]
    {
        "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320",
    };
    var paperdollSel = new[]
    {
        "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432",
    };

    // Each PaperdollSlotDefs entry pairs a node path with the slot keys it stands for. A missing
    // node or ItemSlot skips that entry without an error.
    foreach (var (path, slots) in PaperdollSlotDefs)
    {
        var slotRoot = flowPage.GetNodeOrNull<Control>(path);
        var paperdollSlot = slotRoot?.GetNodeOrNull<ItemSlot>("ItemSlot");
        if (paperdollSlot != null)
        {
            // slotRoot cannot be null here, because paperdollSlot was found under it.
            var placeholder = slotRoot!.GetNodeOrNull<Control>("ImageIcon");
            if (placeholder != null)
            {
                // The placeholder icon ignores the mouse so that clicks and hovers reach the
                // ItemSlot underneath.
                placeholder.MouseFilter = Control.MouseFilterEnum.Ignore;
            }

            paperdollSlot.AllowSelect = false;
            paperdollSlot.BkFramePaths = paperdollFrames;
            paperdollSlot.BkStretchFlag = OfficialItemSlot.StretchFlags.Patch3x;
            paperdollSlot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
            paperdollSlot.HoverFramePaths = paperdollHover;
            paperdollSlot.SelectedFramePaths = paperdollSel;
            paperdollSlot.RefreshVisual();
            var paperdollBinding = new PaperdollBinding { Slots = slots, ItemSlot = paperdollSlot, PlaceholderIcon = placeholder };
            _paperdollSlots.Add(paperdollBinding);
            BindHoverTip(paperdollSlot, () => (paperdollBinding.TipTitle, paperdollBinding.TipBody));
            // A click looks up which of the binding's slot keys is currently worn. With none, it
            // does nothing; otherwise it focuses that key and calls StartWear with no item for it.
            paperdollSlot.SlotClicked += () =>
            {
                var wornKey = ResolveWornSlotKey(paperdollBinding.Slots);
                if (wornKey == null)
                {
                    return;
                }

                _focusSlot = wornKey;
                StartWear(null, wornKey);
            };
        }
    }

    var gridRoot = _shell.Canvas.GetNode<Control>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelGrid");
    // The grid cells are the nodes Item0 up to Item(GRID_SLOTS-1). cellIdx is a per-iteration copy
    // for the same reason as idx above.
    for (var i = 0; i < GRID_SLOTS; i++)
    {
        var cellIdx = i;
        var slot = gridRoot.GetNode<ItemSlot>($"Item{i}");
        slot.AllowSelect = false;
        slot.BkFramePaths = paperdollFrames;
        slot.BkStretchFlag = OfficialItemSlot.StretchFlags.Patch3x;
        slot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        slot.HoverFramePaths = paperdollHover;
        slot.SelectedFramePaths = paperdollSel;
        slot.RefreshVisual();
        BindHoverTip(slot, () => _gridSlotTips[cellIdx]);
        slot.SlotClicked += () =>
        {
            // In server mode _currentPageItems holds only the current page, so the cell index is
            // used directly. In local mode the cell is offset into the full filtered list; for
            // example, with GRID_SLOTS 10, page 2 and cell 3, the item index is 23. Disabled items
            // and empty cells ignore clicks.
            if (_useServerPaging)
            {
                if (cellIdx >= 0 && cellIdx < _currentPageItems.Length && !_currentPageItems[cellIdx].IsDisabled)
                {
                    SelectCatalogueItem(_currentPageItems[cellIdx]);
                }

                return;
            }

            var items = FilteredItems();
            var idx = _page * GRID_SLOTS + cellIdx;
            if (idx >= 0 && idx < items.Length && !items[idx].IsDisabled)
            {
                SelectCatalogueItem(items[idx]);
            }
        };
        _gridSlots[i] = slot;
    }

    var pager = _shell.Canvas.GetNode<Control>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelPager");

    const int pagerDisplayWidth = 50;
    const int pagerButtonWidth = 58;

    _pageInput = pager.GetNode<OfficialInput>("EditPage");
    _pageInput.CustomMinimumSize = new Vector2(pagerDisplayWidth, 24);
    _pageInput.BgStretchFlag = OfficialInputBase.StretchFlags.Patch3x;
    _pageInput.FontSize = 16;
    _pageInput.ColorRgb = 0xF5EED8;
    _pageInput.HorizonCenter = true;
    _pageInput.EdgeLen = 1;
    _pageInput.EdgeColorRgb = 0x1A120B;
    // Both the initial text and the shown text start at "1", which matches the "/ 1" total set
    // below.
    _pageInput.InitialText = "1";
    _pageInput.SetText("1");
    _pageInput.Submitted += JumpToInputPage;

    _pageTotalLabel = pager.GetNode<OfficialRichText>("RichLabelTotal");
    _pageTotalLabel.CustomMinimumSize = new Vector2(pagerDisplayWidth, 24);
    _pageTotalLabel.FontSize = 16;
    _pageTotalLabel.SingleLine = true;
    _pageTotalLabel.BoundHeight = 24;
    _pageTotalLabel.VerticalBoundAlign = OfficialRichText.BoundAlign.Centered;
    _pageTotalLabel.AlignMode = OfficialRichText.RichAlign.Left;
    _pageTotalLabel.DefaultColorRgb = 0xF5EED8;
    _pageTotalLabel.EdgeLen = 0;
    _pageTotalLabel.SetContent("/ 1");

    _btnJump = pager.GetNode<OfficialButton>("ButtonJump");
    _btnJump.CustomMinimumSize = new Vector2(pagerButtonWidth, 23);
    ApplyLightButtonColors(_btnJump);
    // If the input has no single-line editor, an empty string is passed to JumpToInputPage.
    _btnJump.Activated += () => JumpToInputPage(_pageInput.SingleLineEditor?.Text ?? "");

    _btnPrev = pager.GetNode<OfficialButton>("ButtonPrev");
    _btnPrev.CustomMinimumSize = new Vector2(pagerButtonWidth, 23);
    ApplyLightButtonColors(_btnPrev);
    _btnPrev.Activated += () =>
    {
        // Prev stops at page 0. Next only increments here; in server mode _page is then replaced
        // by the PageIndex that the response carries.
        _page = Math.Max(0, _page - 1);
        RequestOrRenderCurrentPage();
    };

    _btnNext = pager.GetNode<OfficialButton>("ButtonNext");
    _btnNext.CustomMinimumSize = new Vector2(pagerButtonWidth, 23);
    ApplyLightButtonColors(_btnNext);
    _btnNext.Activated += () =>
    {
        _page += 1;
        RequestOrRenderCurrentPage();
    };

    _btnSaveScheme = _shell.Canvas.GetNode<OfficialButton>(
        "PanelLayout/PanelMain/PanelPages/FlowPage_0_0/PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelSaveActions/ButtonSaveScheme");
    OfficialSkinPresets.StylePresetButton(_btnSaveScheme, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch, false);
    _btnSaveScheme.CustomMinimumSize = OfficialSkinPresets.Vec(140, 28);
    _btnSaveScheme.CaptionText = "保存方案";
    // The save task is started and discarded, so the button handler returns at once.
    _btnSaveScheme.Activated += () => _ = SaveOutfitGuardedAsync();
}

/// <summary>
/// Binds each auxiliary page at most once. The page is marked as bound before its node is looked
/// up, so a page whose node is missing is not tried again.
/// </summary>
private void BindAuxiliaryPage(int page)
{
    if (_auxPageBound[page])
    {
        return;
    }

    _auxPageBound[page] = true;

    var flowPage = _shell.Canvas.GetNodeOrNull<Control>($"PanelLayout/PanelMain/PanelPages/FlowPage_0_{page}");
    if (flowPage == null)
    {
        return;
    }

    var paperdollFrames = new[]
    {
        "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860",
    };
    var paperdollHover = new[]
    {
        "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320",
    };
    var paperdollSel = new[]
    {
        "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432",
    };

    var gridRoot = flowPage.GetNodeOrNull<Control>(
        "PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelGrid");
    if (gridRoot != null)
    {
        // Only the ItemSlot children of the grid get the shared frame set; other children are left
        // as they are.
        foreach (var child in gridRoot.GetChildren())
        {
            if (child is ItemSlot slot)
            {
                slot.BkFramePaths = paperdollFrames;
                slot.BkStretchFlag = OfficialItemSlot.StretchFlags.Patch3x;
                slot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
                slot.HoverFramePaths = paperdollHover;
                slot.SelectedFramePaths = paperdollSel;
                slot.RefreshVisual();
            }
        }
    }

    // On page 3 the two tabs become check buttons in one group, with the dream tab selected at the
    // start. Both must exist or neither is changed.
    if (page == 3)
    {
        var tabDream = flowPage.GetNodeOrNull<OfficialButton>("PanelTabs/ButtonDream");
        var tabColor = flowPage.GetNodeOrNull<OfficialButton>("PanelTabs/ButtonColor");
        if (tabDream != null && tabColor != null)
        {
            tabDream.CheckMode = global::OfficialButtonBase.CheckModeEnum.Check;
            tabColor.CheckMode = global::OfficialButtonBase.CheckModeEnum.Check;
            tabDream.SelectionGroup = "mall_page3_tabs";
            tabColor.SelectionGroup = "mall_page3_tabs";
            tabDream.SetSelectedState(true);
        }
    }
}

/// <summary>
/// Applies the light text colours, with the same colour for hover and checked, and turns off the
/// edge. A null button is ignored.
/// </summary>
internal static void ApplyLightButtonColors(OfficialButton? btn)
{
    if (btn == null)
    {
        return;
    }

    btn.ColorRgb = 0xF5EED8;
    btn.ColorEnterRgb = 0xFFD966;
    btn.ColorCheckRgb = 0xFFD966;
    btn.ColorDisableRgb = 0x8A847C;
    btn.EdgeLen = 0;
}

/// <summary>
/// Removes the skill-skin keys and then the bubble-frame keys from the wardrobe JSON, so that only
/// outfit data is left.
/// </summary>
private static string StripNonOutfitKeys(string wardrobeJson)
{
    var stripped = OfficialSkillSkinSelection.StripFromWardrobeJson(wardrobeJson);
    return OfficialBubbleFrameSelection.StripFromWardrobeJson(stripped);
}

private void FitShopBackground()
{
    // Does nothing when the background is missing or freed, or when the panel has no area yet, for
    // example before the first layout.
    if (_shopBackground == null || !GodotObject.IsInstanceValid(_shopBackground) || Size.X <= 0f || Size.Y <= 0f)
    {
        return;
    }

    _shopBackground.Size = Size;
    _shopBackground.RefreshVisual();
}

/// <summary>
/// Changing the category always goes back to page 0 and re-syncs the checked state of every tab
/// before loading.
/// </summary>
private void SetCategory(string categoryKey)
{
    _category = categoryKey;
    _page = 0;
    foreach (var (key, tabBtn) in _categoryTabs)
    {
        tabBtn.SetSelectedState(key == _category);
    }

    RequestOrRenderCurrentPage();
}

private void RequestOrRenderCurrentPage()
{
    // While a character switch is in progress, the reload is only flagged through
    // _deferredPageReloadAfterSwitch and not issued.
    if (_isSwitchingCharacter)
    {
        _deferredPageReloadAfterSwitch = true;
        return;
    }

    // A pending target character takes priority over the loaded one; for example, with pending 7
    // and loaded 3, page 7's data is requested.
    var cid = _pendingTargetCharacterId > 0 ? _pendingTargetCharacterId : _loadedLibraryCharId;

    // Server paging needs a positive character id; otherwise the grid is rendered from local data.
    if (_useServerPaging && cid > 0)
    {
        _ = RequestServerPageAsync(cid, _category, _searchText, _page, false, null);
        return;
    }

    RenderGrid();
}

private void OnNetworkReconnectedMall()
{
    // The work is deferred to a later idle step, and it checks again that the panel still exists
    // and is visible before doing anything.
    Callable.From(() =>
    {
        if (!GodotObject.IsInstanceValid(this) || !Visible)
        {
            return;
        }

        // A reload happens only when something is missing or the last page load failed, and it
        // clears the page cache first. If there are no characters or no loaded id, the leader is
        // re-synced. Otherwise the current page is fetched again with metadata and the equipped
        // ids, bypassing the cache.
        if (_characters.Length == 0 || _loadedLibraryCharId <= 0 || _currentPageItems.Length == 0 || _lastPageLoadFailed)
        {
            GameLog.I("[OfficialMall] 断线重连完成，自动重拉霓裳宝阁分页数据");
            OfficialWardrobeLibrary.ClearPageCache();
            if (_characters.Length == 0 || _loadedLibraryCharId <= 0)
            {
                SyncLeaderCharacter(force: true);
            }
            else
            {
                _ = RequestServerPageAsync(_loadedLibraryCharId, _category, _searchText, _page, includeMeta: true,
                    equippedIds: CollectEquippedIdsFromSelection(_selection), bypassCache: true);
            }
        }
    }).CallDeferred();
}

/// <summary>
/// Only the eleven outfit slot keys listed below count. Values that are blank or "0" are skipped
/// and the others are trimmed; for example, {"head":" 42 ","pendant":"0","bubble":"9"} gives
/// ["42"].
/// </summary>
private static List<string> CollectEquippedIdsFromSelection(IReadOnlyDictionary<string, string>? sel)
{
    var list = new List<string>();
    if (sel is null)
    {
        return list;
    }

    foreach (var (key, value) in sel)
    {
        if (key is not ("suit" or "head" or "aura" or "upper" or "lower" or "mount" or "special" or "pendant" or "weapon" or "war_weapon" or "footprint"))
        {
            continue;
        }

        if (!string.IsNullOrWhiteSpace(value) && value != "0")
        {
            list.Add(value.Trim());
        }
    }

    return list;
}

/// <summary>
/// Expects a flat JSON object with string values. Any deserialization error, such as a numeric
/// value, gives an empty list instead of throwing.
/// </summary>
private static List<string> CollectEquippedIdsFromJson(string wardrobeJson)
{
    if (string.IsNullOrWhiteSpace(wardrobeJson))
    {
        return new List<string>();
    }

    try
    {
        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(wardrobeJson);
        return CollectEquippedIdsFromSelection(dict);
    }
    catch
    {
        return new List<string>();
    }
}

/// <summary>
/// Fetches one catalogue page and applies it only if it is still wanted. It returns true only when
/// the page was applied and the grid was re-rendered. isSwitchInitialLoad skips the
/// character-switch guards so that the switch itself can load its first page.
/// </summary>
private async Task<bool> RequestServerPageAsync(int characterId, string category, string search, int pageIndex, bool includeMeta,
    IReadOnlyList<string>? equippedIds, bool bypassCache = false, bool isSwitchInitialLoad = false)
{
    // ★ 页码请求时若已切换角色，旧响应直接丢弃
    if (!isSwitchInitialLoad)
    {
        if (_isSwitchingCharacter || (_pendingTargetCharacterId > 0 && characterId != _pendingTargetCharacterId))
        {
            return false;
        }
    }

    // Each call takes a new sequence number, so only the most recent call's response is applied.
    // The switch epoch is captured so that a response arriving after another character switch is
    // dropped.
    var reqSeq = ++_pageRequestSeq;
    var capturedSwitchSeq = _switchCharSeq;
    try
    {
        // A negative page index is clamped to 0, and the page size is always GRID_SLOTS.
        var page = await OfficialWardrobeLibrary.FetchPageAsync(
            characterId, category, search, null, Math.Max(0, pageIndex), GRID_SLOTS,
            equippedIds, includeMeta, bypassCache);

        // ★ 异步回来后：Godot 侧是否还活着？是不是最新请求？切换 epoch 是否仍匹配？
        if (!GodotObject.IsInstanceValid(this) || reqSeq != _pageRequestSeq || capturedSwitchSeq != _switchCharSeq)
        {
            return false;
        }

        // ★ 页码请求的额外防御
        if (!isSwitchInitialLoad)
        {
            if (_isSwitchingCharacter || (_pendingTargetCharacterId > 0 && characterId != _pendingTargetCharacterId))
            {
                return false;
            }
        }

        // A null page marks the load as failed; OnNetworkReconnectedMall checks this flag to
        // decide whether to fetch again.
        if (page is null)
        {
            _lastPageLoadFailed = true;
            return false;
        }

        _lastPageLoadFailed = false;
        _useServerPaging = true;
        // _page takes the server's PageIndex rather than the requested index. The total page count
        // is kept at 1 or more, even for an empty catalogue.
        _page = page.PageIndex;
        _serverTotalCount = page.TotalCount;
        _serverTotalPages = Math.Max(1, page.TotalPages);
        _currentPageItems = page.Items?.ToArray() ?? Array.Empty<OfficialWardrobeLibrary.Item>();
        // The paged view is built from the new page together with the previous _library.
        _library = OfficialWardrobeLibrary.CreatePagedView(page, _library);
        _loadedLibraryCharId = characterId;
        // Both the page items and the equipped items are merged, so equipped items that are not on
        // this page can still be found by id.
        MergeItemsIntoIndex(page.Items);
        MergeItemsIntoIndex(page.EquippedItems);

        // Cached icons are applied when they are available. Otherwise a background icon load
        // starts, unless icons are already marked as loaded.
        if (OfficialComponentRuntime.TryApplyCachedIcons(_library))
        {
            _iconsLoaded = true;
        }
        else if (!_iconsLoaded)
        {
            StartBackgroundIconLoad(_library);
        }

        RenderGrid();
        return true;
    }
    catch (Exception e)
    {
        // The failure flag is set only if this is still the newest request, so an old request
        // cannot mark a newer load as failed. The warning is always logged.
        if (GodotObject.IsInstanceValid(this) && reqSeq == _pageRequestSeq)
        {
            _lastPageLoadFailed = true;
        }
        GameLog.W($"[OfficialMall] RequestServerPageAsync failed cid={characterId} cat={category} page={pageIndex}: {e.Message}");
        return false;
    }
}

/// <summary>
/// If several items share an Id, the later one replaces the earlier one. Null items and items with
/// an empty Id are skipped.
/// </summary>
private void MergeItemsIntoIndex(IEnumerable<OfficialWardrobeLibrary.Item>? items)
{
    if (items == null)
    {
        return;
    }
    foreach (var it in items)
    {
        if (it != null && !string.IsNullOrEmpty(it.Id))
        {
            _itemsById[it.Id] = it;
        }
    }
}

/// <summary>
/// The "all" category excludes ids starting with "upper:" or "lower:". Every other category key
/// must equal the item's Slot exactly.
/// </summary>
private static bool MatchesCategory(OfficialWardrobeLibrary.Item item, string categoryKey) =>
    categoryKey == "all"
        ? !item.Id.StartsWith("upper:", StringComparison.Ordinal) &&
          !item.Id.StartsWith("lower:", StringComparison.Ordinal)
        : item.Slot == categoryKey;

/// <summary>
/// Each disabled item gets its own prefixed key, so it never merges with an enabled entry. Mounts
/// that share a GroupId collapse into one group; for example, two mounts with GroupId "g1" both
/// give "mount:g1". All other items group by slot and id.
/// </summary>
private static string GroupKey(OfficialWardrobeLibrary.Item item) => item.IsDisabled
    ? "disabled:" + item.Slot + "/" + item.Id
    : item.Slot == "mount" && !string.IsNullOrEmpty(item.GroupId)
        ? "mount:" + item.GroupId
        : item.Slot + "/" + item.Id;

/// <summary>
/// Bumping the version makes GetCategoryGroups drop its cache on the next call. The filtered-items
/// cache is reset here as well.
/// </summary>
private void InvalidateCatalogFilterCache()
{
    _catalogVersion++;
    _filteredCacheVersion = -1;
    _filteredCacheItems = null;
}

private OfficialWardrobeLibrary.Item[][] GetCategoryGroups(string categoryKey)
{
    // A version mismatch clears the whole per-category cache at once and records the new version.
    if (_groupedCatalogVersion != _catalogVersion)
    {
        _categoryGroupsCache.Clear();
        _groupedCatalogVersion = _catalogVersion;
    }

    if (_categoryGroupsCache.TryGetValue(categoryKey, out var cached))
    {
        return cached;
    }

    // GroupBy keeps the order in which keys first appear, so the groups follow the library's item
    // order.
    var groups = _library.Data.Items
        .Where(item => MatchesCategory(item, categoryKey))
        .GroupBy(GroupKey)
        .Select(group => group.ToArray())
        .ToArray();

    _categoryGroupsCache[categoryKey] = groups;
    return groups;
}
}
