/*
 * Builds and runs a modal window in which the player gives bag items and silver to an NPC or pet
 * in the current scene. The left side paints one page of twenty bag slots from the client store's
 * inventory. The right side holds a target dropdown, a quantity stepper, a queue of pending items,
 * the wallet balance and a silver input. A caller can preselect a target and pass completion or
 * close callbacks through OpenForTarget, and Refresh repaints the grid and labels whenever the
 * page, selection, target or store data change. TryGetSlotGiveBlockReason checks each item both
 * when it is painted and before sending, and the give button posts one GiveItemRequestDto through
 * GiveNetClient, then clears state and runs callbacks on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

public partial class GivePanel : DataBoundPanel
{
    /// <summary>
    /// Window id passed to UIManager.CloseWindow whenever this panel closes itself, from the
    /// chrome's close button or after a successful give.
    /// </summary>
    public const int WINDOW_ID = 71;

    /// <summary>
    /// Panel size in pixels; BuildUi builds the window chrome at this size and places the footer
    /// row from PANEL_H.
    /// </summary>
    public static readonly float PANEL_W = 548f;
    public static readonly float PANEL_H = 426f;

    /// <summary>
    /// Grid shape per bag page: 5 × 4 = 20 slots, so the SlotIndex values compared against grid
    /// cells run 0..19 within each page.
    /// </summary>
    private const int BAG_COLS = 5;
    private const int BAG_ROWS = 4;
    private const int BAG_SLOTS_PER_PAGE = BAG_COLS * BAG_ROWS;
    /// <summary>
    /// Number of page tabs; the tab captions run 1..10 while _currentBagPage stays zero-based.
    /// </summary>
    private const int BAG_PAGE_COUNT = 10;

    /// <summary>
    /// Frame resource shared by the silver input background and the dropdown header.
    /// </summary>
    private const string DarkInputBgFrames =
        "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332";

    /// <summary>
    /// RefreshTargets rebuilds this list from scratch, and the dropdown's options follow it index
    /// for index, which GetCurrentTarget relies on.
    /// </summary>
    private readonly List<GiveTargetEntry> _targets = new();
    /// <summary>
    /// Keyed by page and slot, so queuing the same slot again replaces its entry instead of adding
    /// a second one.
    /// </summary>
    private readonly List<QueuedGiveItem> _queuedItems = new();

    private int _currentBagPage;
    /// <summary>
    /// -1 means nothing is selected; any other value is a slot index on _currentBagPage. It is
    /// reset on page change, on clear and after a successful give.
    /// </summary>
    private int _selectedSlotIndex = -1;
    /// <summary>
    /// Stops OnConfirmGiveClicked from sending a second request while one is still in flight; a
    /// finally block clears it.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// Set only after a successful give, so OnClosed knows not to fire the closed-without-give
    /// callback.
    /// </summary>
    private bool _completedInSession;
    /// <summary>
    /// Preselected target from OpenForTarget. OnClosed does not clear these, so later target
    /// refreshes keep preferring them until the next OpenForTarget call.
    /// </summary>
    private string _pendingTargetType = string.Empty;
    private string _pendingTargetId = string.Empty;
    private string _pendingTargetName = string.Empty;
    /// <summary>
    /// One-shot callbacks from OpenForTarget; both are dropped on close and on success, so each
    /// fires at most once per open.
    /// </summary>
    private Action<GiveItemResponseDto>? _onCompleted;
    private Action? _onClosedWithoutGive;

    private OfficialDropdown? _targetDropdown;
    private OfficialTabGroup? _bagTabs;
    private OfficialItemGrid? _bagGrid;
    private OfficialRichText? _selectedItemLabel;
    private OfficialNumberStepper? _qtyStepper;
    private OfficialRichText? _queuedSummaryLabel;
    private OfficialRichText? _walletSilverLabel;
    private OfficialInput? _silverInput;
    private OfficialRichText? _reactionLabel;
    private OfficialButton? _addQueueBtn;
    private OfficialButton? _clearBtn;
    private OfficialButton? _giveBtn;

    /// <summary>
    /// Raised on every successful give, before the per-open callback.
    /// </summary>
    public event Action<GiveItemResponseDto>? GiveCompleted;

    /// <summary>
    /// Inventory and wallet are the two store fields Refresh reads: bag slots for the grid and
    /// labels, and silver for the balance label.
    /// </summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Inventory,
        StoreField.Wallet,
    };

    /// <summary>
    /// One dropdown option. TargetType is "npc" or "cutepet" as set in RefreshTargets, or the
    /// caller's type for a pending target. Label is the prefixed text shown in the list.
    /// </summary>
    private sealed record GiveTargetEntry(
        string TargetType,
        string TargetId,
        string DisplayName,
        string Label);

    /// <summary>
    /// Snapshot of a slot taken when it is queued; Uid and Count are sent as stored, while the
    /// block check is run again against live inventory at submit time.
    /// </summary>
    private sealed record QueuedGiveItem(
        int PageIndex,
        int SlotIndex,
        long Uid,
        string Name,
        int Count);

    public override void _Ready()
    {
        base._Ready();
        // BuildUi must run first so the dropdown exists when RefreshTargets fills it;
        // RefreshTargets only updates the dropdown when it is non-null.
        BuildUi();
        RefreshTargets();
        Refresh();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Each open starts a fresh session, and the targets are rebuilt because the scene or the
        // visible NPCs may differ from the last open.
        _completedInSession = false;
        RefreshTargets();
        Refresh();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // The callback is read before the fields are cleared and invoked last, so any code it runs
        // sees a reset panel and a second close cannot fire it again.
        var onClosedWithoutGive = _completedInSession ? null : _onClosedWithoutGive;
        _onCompleted = null;
        _onClosedWithoutGive = null;
        _completedInSession = false;
        onClosedWithoutGive?.Invoke();
    }

    public void OpenForTarget(
        string targetType,
        string targetId,
        string targetName,
        Action<GiveItemResponseDto>? onCompleted = null,
        Action? onClosedWithoutGive = null)
    {
        // Null arguments become empty strings, so the IsNullOrWhiteSpace checks in RefreshTargets
        // treat them as absent.
        _pendingTargetType = targetType ?? string.Empty;
        _pendingTargetId = targetId ?? string.Empty;
        _pendingTargetName = targetName ?? string.Empty;
        _onCompleted = onCompleted;
        _onClosedWithoutGive = onClosedWithoutGive;
        _completedInSession = false;
        // Rebuilding the targets here puts the pending target into the dropdown and selects it,
        // even when the window is already open.
        RefreshTargets();
        Refresh();
    }

    protected override void Refresh()
    {
        // The target list is not rebuilt here, only in _Ready, OnOpened and OpenForTarget; these
        // three steps repaint from the current page and selection.
        PaintBagGrid();
        RefreshWalletSilver();
        RefreshSelectionLabels();
    }

    private void BuildUi()
    {
        const float pad = 16f;
        const float topY = 36f;
        const float bagW = 5 * 50 + 4; // 2 + 250 + 2 = 254
        const float gap = 12f;
        // rightX = 16 + 254 + 12 = 282 and rightW = 548 − 282 − 16 = 250; every right-column
        // control is placed from these two values.
        var rightX = pad + bagW + gap;
        var rightW = PANEL_W - rightX - pad;

        // The close button asks UIManager to close WINDOW_ID rather than hiding the node directly.
        OfficialModalHelper.BuildWindowChrome(
            this,
            PANEL_W,
            PANEL_H,
            "给  予",
            () => UIManager.Instance?.CloseWindow(WINDOW_ID),
            out _,
            192f);

        OfficialModalHelper.CreateRichLabel(this, "BagTitle",
            pad, topY, bagW, 26,
            ClassicColorRules.Rich(ClassicColorRules.TITLE_GOLD, "背 包 道 具（点选待赠物品）"),
            fontSize: 14, alignMode: 0);

        // The grid starts below the 26-pixel title and a 4-pixel gap, at 36 + 26 + 4 = 66, and its
        // inset is one pixel larger on each side to frame it.
        var bagY = topY + 26 + 4;
        const float bagH = 209f;
        OfficialModalHelper.CreateDarkInset(this, "BagInset", pad - 1, bagY - 1, bagW + 2, bagH + 2);
        _bagGrid = OfficialSkinPresets.InstantiateKit<OfficialItemGrid>(
            "res://client/scripts/ui/official_kit/OfficialItemGrid.tscn", "BagGrid");
        OfficialSkinPresets.ApplyBox(_bagGrid, pad, bagY, bagW, bagH);
        // Sets 5 columns by 4 rows of 50-pixel cells, matching bagW and the 20 cells PaintBagGrid
        // walks.
        _bagGrid.SetGridShape(BAG_COLS, BAG_ROWS, 50, 1, -1);
        _bagGrid.ShowEmptySlots = true;
        _bagGrid.AllowSelection = true;
        _bagGrid.SlotSelected += OnBagSlotSelected;
        AddChild(_bagGrid);

        var tabY = bagY + bagH + 8;
        _bagTabs = OfficialSkinPresets.InstantiateKit<OfficialTabGroup>(
            "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn", "BagPageTabs");
        _bagTabs.Captions = Enumerable.Range(1, BAG_PAGE_COUNT).Select(i => i.ToString()).ToArray();
        _bagTabs.SelectedIndex = _currentBagPage;
        OfficialSkinPresets.ApplyBox(_bagTabs, pad, tabY, bagW, 24);
        OfficialSkinPresets.StyleBagPageTabGroup(_bagTabs, bagW, 2, 22f);
        // Switching page drops the selection because _selectedSlotIndex is page-relative; queued
        // items keep their own page index and stay queued.
        _bagTabs.TabSelected += idx =>
        {
            // Keeps the page within 0..9, one index per tab.
            _currentBagPage = Math.Clamp(idx, 0, 9);
            _selectedSlotIndex = -1;
            Refresh();
        };
        AddChild(_bagTabs);

        var y = topY;
        OfficialModalHelper.CreateRichLabel(this, "TargetTitle",
            rightX, y, rightW, 26,
            ClassicColorRules.Rich(ClassicColorRules.TITLE_GOLD, "给予目标（NPC / 萌宠）"),
            fontSize: 14, alignMode: 0);
        y += 28;

        _targetDropdown = CreateTargetDropdown(this, "TargetDropdown", rightX, y, rightW, 28f);
        // A new target can change which slots are blocked (for example, quest items become blocked
        // for a pet), so the grid and labels are repainted.
        _targetDropdown.OptionSelected += (_, _) => OnTargetSelectionChanged();
        y += 36;

        const float selBarH = 26f;
        OfficialModalHelper.CreateLightSlotBar(this, "SelectedItemBar", rightX, y, rightW, selBarH);
        _selectedItemLabel = OfficialModalHelper.CreateRichLabel(
            this, "SelectedItemLabel",
            rightX + 6, y + 2, rightW - 10, selBarH - 2,
            "未选中背包物品",
            fontSize: 14, alignMode: 0);
        y += selBarH + 8;

        OfficialModalHelper.CreateRichLabel(this, "QtyLabel",
            rightX, y, 36, 26, "数量",
            fontSize: 14, alignMode: 0);

        const float addBtnW = 80f;
        const float qtyGap = 4f;
        // With rightW at 250 this gives max(120, 250 − 36 − 80 − 8) = 126, and the input inside it
        // max(44, 126 − 60) = 66.
        var qtyStepperW = Math.Max(120f, rightW - 36f - addBtnW - 8f);
        _qtyStepper = OfficialSkinPresets.InstantiateKit<OfficialNumberStepper>(
            "res://client/scripts/ui/official_kit/OfficialNumberStepper.tscn", "QtyStepper");
        _qtyStepper.ComponentHeight = 26f;
        _qtyStepper.InputWidth = Math.Max(44f, qtyStepperW - 60f);
        _qtyStepper.ShowMaxButton = false;
        // Starts with a range of 1..1; RefreshSelectionLabels widens the maximum to the selected
        // slot's count.
        _qtyStepper.MinValue = 1;
        _qtyStepper.MaxValue = 1;
        _qtyStepper.Step = 1;
        OfficialSkinPresets.ApplyBox(_qtyStepper, rightX + 36 + qtyGap, y, qtyStepperW, 26);
        AddChild(_qtyStepper);
        _qtyStepper.ApplySkinAndLayout();
        _qtyStepper.SetRange(1, 1, initialValue: 1);

        _addQueueBtn = OfficialModalHelper.CreatePresetButton(
            this, "BtnAddQueue", "加入待赠",
            rightX + rightW - addBtnW, y, addBtnW, 24, OnAddQueuedItemClicked, primaryRed: false);
        y += 34;

        const float summaryH = 60f;
        OfficialModalHelper.CreateDarkInset(this, "QueueInset", rightX, y, rightW, summaryH);
        _queuedSummaryLabel = OfficialModalHelper.CreateRichLabel(
            this, "QueueSummary",
            rightX + 6, y + 4, rightW - 10, summaryH - 8,
            "待赠清单：可直接点「给予」送出当前选中物品",
            fontSize: 14, alignMode: 0, singleLine: false);
        y += summaryH + 8;

        const float walletLabelW = 60f;
        OfficialModalHelper.CreateRichLabel(this, "CurSilverTitle",
            rightX, y, walletLabelW, 26, "持有钱庄",
            fontSize: 14, alignMode: 0);
        var cSilverX = rightX + walletLabelW + 4;
        var cSilverW = rightW - walletLabelW - 4;
        OfficialModalHelper.CreateLightSlotBar(this, "CurSilverBg", cSilverX, y, cSilverW, 26f);
        _walletSilverLabel = OfficialModalHelper.CreateRichLabel(
            this, "CurSilverLabel",
            cSilverX + 6, y + 2, cSilverW - 10, 24,
            ClassicColorRules.MoneyRich(0),
            fontSize: 14, alignMode: 0);
        y += 30;

        OfficialModalHelper.CreateRichLabel(this, "GiveSilverTitle",
            rightX, y, 60, 26, "给予银两",
            fontSize: 14, alignMode: 0);
        _silverInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "SilverInput");
        _silverInput.BgFramePaths = OfficialSkinPresets.Frames(DarkInputBgFrames);
        _silverInput.BgStretchFlag = 3;
        _silverInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _silverInput.PlaceholderText = "输入数额(可为0)";
        // Twelve characters bound the text that OnConfirmGiveClicked later parses as a long.
        _silverInput.MaxLength = 12;
        _silverInput.FontSize = 14;
        _silverInput.ColorRgb = 16777215;
        OfficialSkinPresets.ApplyBox(_silverInput, rightX + walletLabelW + 4, y, rightW - walletLabelW - 4, 26);
        AddChild(_silverInput);
        _silverInput.RefreshVisual();
        y += 34;

        const float resultH = 60f;
        OfficialModalHelper.CreateDarkInset(this, "ReactionInset", rightX, y, rightW, resultH);
        _reactionLabel = OfficialModalHelper.CreateRichLabel(
            this, "ReactionLabel",
            rightX + 6, y + 4, rightW - 10, resultH - 8,
            "选择背包物品或输入银两后，点击「给予」即可送达。",
            fontSize: 14, alignMode: 0, singleLine: false);

        const float btnW = 90f;
        const float btnH = 28f;
        // The footer row sits 10 pixels above the bottom edge, 426 − 28 − 10 = 388; clear is
        // left-aligned and give right-aligned within the right column.
        var footY = PANEL_H - btnH - 10;
        _clearBtn = OfficialModalHelper.CreatePresetButton(
            this, "BtnClearGive", "清  空",
            rightX, footY, btnW, btnH, OnClearClicked, primaryRed: false);
        _giveBtn = OfficialModalHelper.CreatePresetButton(
            this, "BtnConfirmGive", "给  予",
            rightX + rightW - btnW, footY, btnW, btnH, OnConfirmGiveClicked, primaryRed: true);
    }

    private void RefreshTargets()
    {
        // Targets come from four sources in this order: visible spawn entities of the active
        // scene, visible NPC entities, fixed fallback entries, and finally the pending target,
        // which is inserted at the front when nothing matched it.
        _targets.Clear();

        // Becomes 0 when there is no NpcManager, and the NPC loop below then skips its scene
        // filter.
        var currentSceneId = NpcManager.Instance?.ActiveSceneId ?? 0;
        var spawnMarkers = ContentSpawnManager.Instance?.GetVisibleSceneEntities(currentSceneId);
        if (spawnMarkers != null)
        {
            foreach (var sp in spawnMarkers)
            {
                // A blank name falls back to the spawn id, which is also used as the TargetId.
                var name = string.IsNullOrWhiteSpace(sp.Name) ? sp.SpawnId : sp.Name;
                // A spawn marker counts as a pet purely by substrings in its display name; every
                // other marker becomes an npc.
                var isPet = name.Contains("猫") || name.Contains("狐") || name.Contains("团子") || name.Contains("宠");
                var type = isPet ? "cutepet" : "npc";
                var label = isPet ? "[萌宠] " + name : "[场景] " + name;
                // Ids are compared case-insensitively, so a repeated spawn id keeps only its first
                // entry.
                if (_targets.All(t => !string.Equals(t.TargetId, sp.SpawnId, StringComparison.OrdinalIgnoreCase)))
                {
                    _targets.Add(new GiveTargetEntry(type, sp.SpawnId, name, label));
                }
            }
        }

        var entities = NpcManager.Instance?.Entities;
        if (entities != null)
        {
            foreach (var e in entities)
            {
                // Hidden nodes and entries without data are not offered.
                if (e?.Data == null || !e.Node.Visible) continue;
                // The scene filter applies only when a scene is known, meaning its id is above 0.
                if (currentSceneId > 0 && e.Data.SceneId != currentSceneId) continue;

                var npcId = e.Data.Id.ToString();
                var name = string.IsNullOrWhiteSpace(e.Data.Name) ? $"NPC#{npcId}" : e.Data.Name;
                // An NPC whose numeric id already appeared as a spawn id is not added a second
                // time.
                if (_targets.All(t => !string.Equals(t.TargetId, npcId, StringComparison.OrdinalIgnoreCase)))
                {
                    _targets.Add(new GiveTargetEntry("npc", npcId, name, "[NPC] " + name));
                }
            }
        }

        // Each fallback entry is added only when no existing entry has the same id or display
        // name, so scene data takes precedence over these.
        AddFallbackTarget("cutepet", "576", "萌猫乐乐", "[萌宠] 萌猫乐乐");
        AddFallbackTarget("cutepet", "570", "仙山灵猫", "[萌宠] 仙山灵猫");
        AddFallbackTarget("cutepet", "958", "吾皇猫", "[萌宠] 吾皇猫");
        AddFallbackTarget("npc", "1198_01", "清档司·孙书办", "[NPC] 清档司·孙书办");

        // A pending target matches by id or by display name, and each check is used only when that
        // value is non-blank.
        if (!string.IsNullOrWhiteSpace(_pendingTargetId) ||
            !string.IsNullOrWhiteSpace(_pendingTargetName))
        {
            var idx = _targets.FindIndex(t =>
                (!string.IsNullOrWhiteSpace(_pendingTargetId) &&
                 string.Equals(t.TargetId, _pendingTargetId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(_pendingTargetName) &&
                 string.Equals(t.DisplayName, _pendingTargetName, StringComparison.OrdinalIgnoreCase)));
            if (idx < 0)
            {
                // typeAfterPending takes the pending id, or the name when the id is blank, and
                // becomes the TargetId. The display name falls back to that same value, and the
                // type defaults to npc.
                var typeAfterPending = string.IsNullOrWhiteSpace(_pendingTargetId) ? _pendingTargetName : _pendingTargetId;
                var nameAfterPending = string.IsNullOrWhiteSpace(_pendingTargetName) ? typeAfterPending : _pendingTargetName;
                var type = string.IsNullOrWhiteSpace(_pendingTargetType) ? "npc" : _pendingTargetType;
                // Inserting at index 0 keeps a target that is not found in the scene selectable
                // and makes it the default selection.
                _targets.Insert(0, new GiveTargetEntry(type, typeAfterPending, nameAfterPending,
                    type == "cutepet" ? "[萌宠] " + nameAfterPending : "[目标] " + nameAfterPending));
            }
        }

        if (_targetDropdown != null)
        {
            // The match is repeated because the list may have shifted after the insert; when
            // nothing is pending, the first entry is selected.
            var selectedIdx = 0;
            if (!string.IsNullOrWhiteSpace(_pendingTargetId) ||
                !string.IsNullOrWhiteSpace(_pendingTargetName))
            {
                var i = _targets.FindIndex(t =>
                    (!string.IsNullOrWhiteSpace(_pendingTargetId) &&
                     string.Equals(t.TargetId, _pendingTargetId, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(_pendingTargetName) &&
                     string.Equals(t.DisplayName, _pendingTargetName, StringComparison.OrdinalIgnoreCase)));
                if (i >= 0) selectedIdx = i;
            }

            _targetDropdown.OptionLabels = _targets.Select(t => t.Label).ToArray();
            _targetDropdown.SelectedIndex = selectedIdx;
            _targetDropdown.RefreshVisual();
        }

        // Runs last so the hint names the target that is now selected in the dropdown.
        UpdateTargetReactionHint();
    }

    private void AddFallbackTarget(string targetType, string targetId, string name, string label)
    {
        // Skips on a matching id or a matching display name, both compared case-insensitively; the
        // loops above dedupe by id only.
        if (_targets.Any(t =>
                string.Equals(t.TargetId, targetId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _targets.Add(new GiveTargetEntry(targetType, targetId, name, label));
    }

    private void PaintBagGrid()
    {
        // When the store is missing, every cell is painted as empty.
        if (_bagGrid == null) return;
        var slots = ClientStore.Instance?.Inventory ?? new List<InventorySlotDto>();
        // All 20 cells are painted on every call, filled or not, so cells left over from a
        // previous page are overwritten.
        for (var i = 0; i < BAG_SLOTS_PER_PAGE; i++)
        {
            var item = _bagGrid.GetSlot(i);
            if (item == null) continue;
            // Slots whose item id or count is not positive count as empty.
            var slot = slots.FirstOrDefault(s =>
                s.PageIndex == _currentBagPage && s.SlotIndex == i && s.ItemId > 0 && s.ItemCount > 0);
            if (slot == null)
            {
                // Empty cells get a blank info record and no tooltip.
                ItemCellRenderer.PaintOfficialSlot(item, new ItemCellInfo(
                        false, string.Empty, string.Empty, string.Empty,
                        string.Empty, string.Empty, string.Empty,
                        _currentBagPage, i, false, 0, false, ItemInstanceTooltip.Source.Bag),
                    attachTooltip: false);
                continue;
            }

            var name = ResolveItemName(slot);
            // A cell is highlighted when it is the current selection or is already queued on this
            // page.
            var selected = _selectedSlotIndex == i ||
                           _queuedItems.Any(q => q.PageIndex == _currentBagPage && q.SlotIndex == i);
            // The blocked state depends on the selected target, so painting has to follow any
            // target change.
            var blocked = TryGetSlotGiveBlockReason(slot, GetCurrentTarget(), out _, out _);
            var isQuest = IsSlotQuestItem(slot);
            var iData = slot.InstanceData;
            // The count text appears only for stacks above 1. The badges come from InstanceData,
            // while the blocked, selection, lock, uid and quest flags come from the slot and the
            // checks above.
            var info = new ItemCellInfo(
                true,
                name,
                string.Empty,
                slot.ItemCount > 1 ? slot.ItemCount.ToString() : string.Empty,
                ItemBadgeKit.ResolveType(iData),
                ItemBadgeKit.ResolveLevel(iData),
                ItemBadgeKit.ResolveQuality(iData),
                _currentBagPage,
                i,
                blocked,
                selected ? 1 : 0,
                false,
                ItemInstanceTooltip.Source.Bag,
                "",
                null,
                null,
                0,
                default,
                null,
                slot.Locked,
                null,
                0,
                false,
                null,
                0,
                slot.Uid,
                null,
                null,
                isQuest);
            ItemCellRenderer.PaintOfficialSlot(item, info);
        }
    }

    private void RefreshWalletSilver()
    {
        // Shows 0 when the store or the wallet is missing.
        var silver = ClientStore.Instance?.Wallet?.Silver ?? 0;
        _walletSilverLabel?.SetContent(ClassicColorRules.MoneyRich(silver));
    }

    private void RefreshSelectionLabels()
    {
        // GetSelectedSlotDto reads live inventory, so a selected slot that has emptied since it
        // was selected reads as no selection.
        var slot = GetSelectedSlotDto();
        if (slot == null)
        {
            _selectedItemLabel?.SetContent("未选中背包物品");
            _qtyStepper?.SetRange(1, 1, initialValue: 1);
        }
        else
        {
            var name = ResolveItemName(slot);
            // The tag appears when the slot is blocked, and also when it is allowed but tagged; a
            // quest item offered to an NPC, for example, shows its quest tag without being
            // blocked.
            var blocked = TryGetSlotGiveBlockReason(slot, GetCurrentTarget(), out var shortTag, out _);
            var tagPart = blocked || !string.IsNullOrEmpty(shortTag) ? $" [{shortTag}]" : string.Empty;
            _selectedItemLabel?.SetContent($"已选：{name} ×{slot.ItemCount}{tagPart}");
            // The stepper maximum is the stack count with a floor of 1, and the value goes back to
            // 1 on every refresh.
            _qtyStepper?.SetRange(1, Math.Max(1, slot.ItemCount), initialValue: 1);
        }

        if (_queuedItems.Count == 0)
        {
            _queuedSummaryLabel?.SetContent("待赠清单：空（点「加入待赠」可一次赠多件，或直接点「给予」）");
            return;
        }

        // The summary lists name×count for each queued slot, joined with an ideographic comma.
        var names = string.Join("、", _queuedItems.Select(q => $"{q.Name}×{q.Count}"));
        _queuedSummaryLabel?.SetContent($"待赠清单（{_queuedItems.Count} 格）：{names}");
    }

    private void OnTargetSelectionChanged()
    {
        UpdateTargetReactionHint();
        PaintBagGrid();
        RefreshSelectionLabels();
    }

    private void UpdateTargetReactionHint()
    {
        var target = GetCurrentTarget();
        // Without a target, or before the label exists, the previous hint text is left unchanged.
        if (target == null || _reactionLabel == null) return;

        // Pets get the feeding hint, and every other type gets the NPC hint.
        var hint = target.TargetType == "cutepet"
            ? $"目标【{target.DisplayName}】：喂食烹饪佳肴或心意小礼可迅速提升萌宠好感并触发欢喜绕走领路。"
            : $"目标【{target.DisplayName}】：可交予任务信物或寻常物品/盘缠（带宝石、特技特效或已锁定装备已置灰防误吞）。";

        _reactionLabel.SetContent(hint);
    }

    private void OnBagSlotSelected(int slotIdx)
    {
        // The index comes from the grid and is taken as relative to the current page.
        _selectedSlotIndex = slotIdx;
        RefreshSelectionLabels();
        PaintBagGrid();
    }

    private void OnAddQueuedItemClicked()
    {
        var slot = GetSelectedSlotDto();
        if (slot == null)
        {
            ToastManager.Instance?.ShowToast("给予提示", "请先点击左侧背包格子选择物品", 
                duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
            return;
        }

        // A blocked slot is never queued, and the toast shows the reason from the block check.
        if (TryGetSlotGiveBlockReason(slot, GetCurrentTarget(), out _, out var reason))
        {
            ToastManager.Instance?.ShowToast("给予提示", reason,
                duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
            return;
        }

        // The quantity is clamped to 1..stack count; for example, a stepper at 7 on a stack of 5
        // queues 5.
        var count = Math.Clamp((int)(_qtyStepper?.Value ?? 1), 1, slot.ItemCount);
        var name = ResolveItemName(slot);
        // One entry per page and slot: queuing a slot again replaces its count and name instead of
        // adding a second line.
        var existed = _queuedItems.FindIndex(q =>
            q.PageIndex == _currentBagPage && q.SlotIndex == slot.SlotIndex);
        if (existed >= 0)
        {
            _queuedItems[existed] = new QueuedGiveItem(_currentBagPage, slot.SlotIndex, slot.Uid, name, count);
        }
        else
        {
            _queuedItems.Add(new QueuedGiveItem(_currentBagPage, slot.SlotIndex, slot.Uid, name, count));
        }

        RefreshSelectionLabels();
        PaintBagGrid();
    }

    private void OnClearClicked()
    {
        // Resets the queue, the selection and the silver text, but keeps the chosen target and the
        // current page.
        _queuedItems.Clear();
        _selectedSlotIndex = -1;
        _silverInput?.SetValue(string.Empty);
        _silverInput?.RefreshVisual();
        RefreshSelectionLabels();
        PaintBagGrid();
        // The reaction label may still show the last give's bubble text, and this restores the
        // target hint.
        UpdateTargetReactionHint();
    }

    private async void OnConfirmGiveClicked()
    {
        // This is an async void handler, and _submitting is the only thing that prevents
        // overlapping requests.
        if (_submitting) return;

        var target = GetCurrentTarget();
        if (target == null)
        {
            ToastManager.Instance?.ShowToast("给予提示", "请选择要给予的目标对象", 
                duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
            return;
        }

        // Empty silver text means 0; any text that is not a non-negative long, such as -5 or 1.5,
        // stops the submission with a toast.
        var silverAmount = 0L;
        var silverText = (_silverInput?.GetValue() ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(silverText))
        {
            if (!long.TryParse(silverText, out silverAmount) || silverAmount < 0)
            {
                ToastManager.Instance?.ShowToast("给予提示", "请输入有效的非负银两整数",
                    duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
                return;
            }
        }

        // Collects the slot selections sent to the server; it may stay empty when only silver is
        // given.
        List<GiveItemSlotSelectionDto> selectedItems = new();
        // A non-empty queue takes priority, and the current unqueued selection is ignored. Queued
        // items are checked again against the current target, which may have changed since they were queued.
        if (_queuedItems.Count > 0)
        {
            var invSlots = ClientStore.Instance?.Inventory;
            foreach (var q in _queuedItems)
            {
                // Looks up the live slot at the queued page and position, while the queued Uid and
                // Count are sent either way.
                var qSlot = invSlots?.FirstOrDefault(s =>
                    s.PageIndex == q.PageIndex && s.SlotIndex == q.SlotIndex && s.ItemId > 0 && s.ItemCount > 0);
                // The first blocked entry aborts the whole submission, and nothing is sent.
                if (qSlot != null && TryGetSlotGiveBlockReason(qSlot, target, out _, out var qReason))
                {
                    ToastManager.Instance?.ShowToast("给予提示", qReason,
                        duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
                    return;
                }

                selectedItems.Add(new GiveItemSlotSelectionDto
                {
                    PageIndex = q.PageIndex,
                    SlotIndex = q.SlotIndex,
                    Uid = q.Uid,
                    Count = q.Count,
                });
            }
        }
        else
        {
            // With an empty queue, the current selection, if there is one, is sent with the
            // stepper's clamped count.
            var slot = GetSelectedSlotDto();
            if (slot != null)
            {
                if (TryGetSlotGiveBlockReason(slot, target, out _, out var reason))
                {
                    ToastManager.Instance?.ShowToast("给予提示", reason,
                        duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
                    return;
                }

                var count = Math.Clamp((int)(_qtyStepper?.Value ?? 1), 1, slot.ItemCount);
                selectedItems.Add(new GiveItemSlotSelectionDto
                {
                    PageIndex = slot.PageIndex,
                    SlotIndex = slot.SlotIndex,
                    Uid = slot.Uid,
                    Count = count,
                });
            }
        }

        // At least one item or a positive silver amount is required; items given together with 0
        // silver are accepted.
        if (selectedItems.Count == 0 && silverAmount <= 0)
        {
            ToastManager.Instance?.ShowToast("给予提示", "请先选择物品或输入要给予的银两数额",
                duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
            return;
        }

        // Set before the await and reset in finally, so a failed or throwing request still allows
        // the next click.
        _submitting = true;
        try
        {
            var req = new GiveItemRequestDto
            {
                TargetType = target.TargetType,
                TargetId = target.TargetId,
                TargetName = target.DisplayName,
                Items = selectedItems,
                SilverAmount = silverAmount,
            };

            var resp = await GiveNetClient.GiveAsync(req);
            if (resp.Success)
            {
                // On success the queue, the selection and the silver input are reset, and the
                // panel repaints from the store.
                _queuedItems.Clear();
                _selectedSlotIndex = -1;
                _silverInput?.SetValue(string.Empty);
                _silverInput?.RefreshVisual();
                Refresh();

                // BubbleText is preferred, and Message is shown when the bubble text is blank.
                var bubble = string.IsNullOrWhiteSpace(resp.BubbleText) ? resp.Message : resp.BubbleText;
                _reactionLabel?.SetContent(bubble);

                ToastManager.Instance?.ShowToast("给予成功", bubble,
                    duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
                // The give is marked completed and the callbacks are cleared before anything is
                // invoked, so if a callback or the close below leads to OnClosed, the
                // closed-without-give callback cannot fire.
                _completedInSession = true;
                var callback = _onCompleted;
                _onCompleted = null;
                _onClosedWithoutGive = null;
                // The event fires first, then the per-open callback.
                GiveCompleted?.Invoke(resp);
                callback?.Invoke(resp);
                // With a per-open callback the window closes itself. Otherwise a quest_submit
                // route with a follow-up key closes the window and opens dialogue with that NPC.
                if (callback != null && Visible)
                {
                    UIManager.Instance?.CloseWindow(WINDOW_ID);
                }
                else if (string.Equals(resp.MatchedRoute, "quest_submit", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(resp.FollowupNpcKey))
                {
                    if (Visible)
                    {
                        UIManager.Instance?.CloseWindow(WINDOW_ID);
                    }

                    // A key such as 12_34 opens dialogue for scene 12 and NPC 34; a key that does
                    // not parse simply skips the dialogue.
                    if (TryParseNpcKey(resp.FollowupNpcKey, out var sceneId, out var npcId))
                    {
                        DialogueClient.Instance?.RequestDialogue(sceneId, npcId);
                    }
                }
            }
            else
            {
                // On failure all state is kept, so the player can adjust the choice and retry.
                ToastManager.Instance?.ShowToast("给予失败", 
                    string.IsNullOrWhiteSpace(resp.Message) ? "未能完成给予" : resp.Message,
                    duration: 2.0f, fadeSeconds: 0.4f, playSfx: true);
            }
        }
        finally
        {
            _submitting = false;
        }
    }

    private static bool IsSlotQuestItem(InventorySlotDto slot)
    {
        // A slot with no item id, or no loaded game data, is treated as not a quest item.
        if (slot.ItemId <= 0 || GameData.Instance == null) return false;
        if (GameData.Instance.TryGetItemById(slot.ItemId, out var itemData))
        {
            return itemData.IsQuestItem;
        }
        // Falls back to a lookup by the resolved name when the id is unknown.
        var name = ResolveItemName(slot);
        if (!string.IsNullOrEmpty(name) && GameData.Instance.TryGetItem(name, out var itemByName))
        {
            return itemByName.IsQuestItem;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the slot must not be given to the target, with a short tag for the grid
    /// and labels and a longer reason for toasts. A false result may still carry a tag. The checks
    /// run in a fixed order, and the first hit wins.
    /// </summary>
    private static bool TryGetSlotGiveBlockReason(InventorySlotDto slot, GiveTargetEntry? target, out string shortTag, out string reason)
    {
        // 任何任务物品规则：
        // - 可以交给 NPC 完成任务。
        // - 禁止卸下或交给萌宠。
        if (IsSlotQuestItem(slot))
        {
            // Quest items are decided here alone: they are blocked only for pets and otherwise
            // tagged but allowed, and the lock, gem and effect checks below are never reached for
            // them.
            if (string.Equals(target?.TargetType, "cutepet", StringComparison.OrdinalIgnoreCase))
            {
                shortTag = "仅限任务NPC";
                reason = "任务关键信物，不可交予萌宠。";
                return true;
            }
            shortTag = "任务信物";
            reason = string.Empty;
            return false;
        }

        // 从已绑定属性表（如 Locked）过滤
        if (slot.Locked)
        {
            shortTag = "已锁定";
            reason = "该物品已锁定，不可给予，请先在背包解锁。";
            return true;
        }

        // InstanceData is inspected only when it is a JSON object; any other kind goes straight to
        // allowed.
        if (slot.InstanceData is { } iData && iData.ValueKind == JsonValueKind.Object)
        {
            // A lock flag counts only when its JSON value is literally true; a string "true" or
            // the number 1 does not.
            if (HasBoolTrue(iData, "Locked") || HasBoolTrue(iData, "IsLocked") || HasBoolTrue(iData, "上锁"))
            {
                shortTag = "已锁定";
                reason = "该物品已锁定，不可给予，请先在背包解锁。";
                return true;
            }

            // Gem lists block only when they are arrays with at least one element.
            if (HasNonEmptyArray(iData, "镶嵌宝石") ||
                HasNonEmptyArray(iData, "InlaidGems") ||
                HasNonEmptyArray(iData, "宝石"))
            {
                shortTag = "已镶嵌宝石";
                reason = "该装备已镶嵌宝石，禁止直接给予防误吞，请先卸除宝石。";
                return true;
            }

            // These keys use the looser HasNonEmptyValue test, so a non-empty string, a non-empty
            // array, a non-zero number or true all block.
            if (HasNonEmptyValue(iData, "特技") ||
                HasNonEmptyValue(iData, "特效") ||
                HasNonEmptyValue(iData, "SpecialSkill") ||
                HasNonEmptyValue(iData, "SpecialSkills") ||
                HasNonEmptyValue(iData, "SpecialEffect") ||
                HasNonEmptyValue(iData, "SpecialEffects") ||
                HasNonEmptyValue(iData, "Effects"))
            {
                shortTag = "特技/特效";
                reason = "带有特技或特效的装备禁止直接给予防误吞。";
                return true;
            }

            if (HasBoolTrue(iData, "IsTreasure") || HasBoolTrue(iData, "珍品"))
            {
                shortTag = "珍品";
                reason = "珍品道具禁止直接给予防误吞。";
                return true;
            }
        }

        // Nothing matched, so the slot is allowed with no tag.
        shortTag = string.Empty;
        reason = string.Empty;
        return false;
    }

    private static bool TryParseNpcKey(string npcKey, out int sceneId, out int npcId)
    {
        sceneId = 0;
        npcId = 0;
        if (string.IsNullOrWhiteSpace(npcKey)) return false;
        // Splits at the first underscore only: "12_34" gives 12 and 34, while "1_2_3" leaves
        // "2_3", which fails to parse. Both ids must be positive, so "0_5" returns false.
        var parts = npcKey.Split('_', 2, StringSplitOptions.None);
        return parts.Length == 2 &&
               int.TryParse(parts[0], out sceneId) &&
               int.TryParse(parts[1], out npcId) &&
               sceneId > 0 &&
               npcId > 0;
    }

    private static bool HasNonEmptyValue(JsonElement root, string propName)
    {
        // A missing property counts as empty.
        if (!root.TryGetProperty(propName, out var elem)) return false;
        // A string counts only when it is not blank and not equal to 无. Arrays need at least one
        // element and numbers must be non-zero, while false, null and objects count as empty.
        return elem.ValueKind switch
        {
            JsonValueKind.String => !string.IsNullOrWhiteSpace(elem.GetString()) &&
                                    !string.Equals(elem.GetString(), "无", StringComparison.Ordinal),
            JsonValueKind.Array => elem.GetArrayLength() > 0,
            JsonValueKind.Number => elem.GetInt64() != 0,
            JsonValueKind.True => true,
            _ => false,
        };
    }

    private static bool HasBoolTrue(JsonElement root, string propName)
    {
        return root.TryGetProperty(propName, out var elem) && elem.ValueKind == JsonValueKind.True;
    }

    private static bool HasNonEmptyArray(JsonElement root, string propName)
    {
        return root.TryGetProperty(propName, out var elem) &&
               elem.ValueKind == JsonValueKind.Array &&
               elem.GetArrayLength() > 0;
    }

    private GiveTargetEntry? GetCurrentTarget()
    {
        // Returns null only when the list is empty.
        if (_targets.Count == 0) return null;

        var idx = _targetDropdown?.SelectedIndex ?? 0;
        // An out-of-range dropdown index, such as -1, falls back to the first target.
        if (idx < 0 || idx >= _targets.Count) idx = 0;
        return _targets[idx];
    }

    private InventorySlotDto? GetSelectedSlotDto()
    {
        if (_selectedSlotIndex < 0) return null;
        var slots = ClientStore.Instance?.Inventory;
        if (slots == null) return null;
        // Uses the same emptiness rule as the grid, so a slot emptied after selection returns
        // null.
        return slots.FirstOrDefault(s =>
            s.PageIndex == _currentBagPage &&
            s.SlotIndex == _selectedSlotIndex &&
            s.ItemId > 0 && s.ItemCount > 0);
    }

    private static string ResolveItemName(InventorySlotDto slot)
    {
        // The instance data's own Name wins when it is a non-empty string. Otherwise the game data
        // name by id is used, and finally "#" plus the id, for example "#1234".
        if (slot.InstanceData is { } iData &&
            iData.ValueKind == JsonValueKind.Object &&
            iData.TryGetProperty("Name", out var nameElem) &&
            nameElem.ValueKind == JsonValueKind.String)
        {
            var name = nameElem.GetString();
            if (!string.IsNullOrEmpty(name)) return name;
        }

        return GameData.Instance?.GetItemNameById(slot.ItemId) ?? $"#{slot.ItemId}";
    }

    private static OfficialDropdown CreateTargetDropdown(Node parent, string name, float x, float y, float w, float h)
    {
        var dd = OfficialSkinPresets.InstantiateKit<OfficialDropdown>(
            "res://client/scripts/ui/official_kit/OfficialDropdown.tscn", name);
        const float arrowW = 28f, chevW = 10f, chevH = 6f;
        // Height of the opened list popup; the list and the scroll bar inside it are 10 pixels
        // shorter.
        var popupW = 182f;
        dd.HeaderFrames = OfficialSkinPresets.Frames(DarkInputBgFrames);
        dd.HeaderStretchFlag = 3;
        dd.HeaderPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        // The header background is inset 1 pixel from the top and is at least 24 pixels tall.
        dd.HeaderBgRect = new Rect2(OfficialSkinPresets.Vec(0, 1), OfficialSkinPresets.Vec(w, Math.Max(24f, h - 2f)));
        dd.ArrowButtonFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916");
        dd.ArrowButtonStretchFlag = 3;
        dd.ArrowButtonPatchMargins = OfficialSkinPresets.BlueSquareButtonPatch;
        // The arrow button takes the rightmost 28 pixels at full height; with w at 250 it starts
        // at x 222.
        dd.ArrowButtonRect = new Rect2(OfficialSkinPresets.Vec(w - arrowW, 0), OfficialSkinPresets.Vec(arrowW, h));
        dd.ArrowUpFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        // The chevron sits 6 pixels into the arrow button and is centred vertically, at (28 − 6) /
        // 2 = 11 for h of 28; the up and down chevrons share one rect.
        dd.ArrowUpRect = new Rect2(OfficialSkinPresets.Vec(w - arrowW + 6, (h - chevH) * 0.5f), OfficialSkinPresets.Vec(chevW, chevH));
        dd.ArrowDownFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        dd.ArrowDownRect = dd.ArrowUpRect;
        dd.SelectedLabelRect = new Rect2(OfficialSkinPresets.Vec(6, 4), OfficialSkinPresets.Vec(Math.Max(120f, w - arrowW - 10f), Math.Max(24f, h - 6f)));
        dd.FontSize = 14;
        dd.TextColorRgb = 16117464;
        dd.PopupTextColorRgb = 16117464;
        dd.PopupFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        dd.PopupStretchFlag = 3;
        dd.PopupPatchMargins = OfficialSkinPresets.TooltipCardPatch;
        // The popup opens 2 pixels below the header. The list leaves 22 pixels free on the right,
        // where the 10-pixel scroll bar sits at w − 16.
        dd.PopupRect = new Rect2(OfficialSkinPresets.Vec(0, h + 2), OfficialSkinPresets.Vec(w, popupW));
        dd.ListRect = new Rect2(OfficialSkinPresets.Vec(4, h + 6), OfficialSkinPresets.Vec(w - 16 - 6, popupW - 10));
        dd.ScrollBarRect = new Rect2(OfficialSkinPresets.Vec(w - 16, h + 6), OfficialSkinPresets.Vec(10, popupW - 10));
        dd.OptionRowHeight = 24f;
        dd.OptionRowFrames = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384");
        OfficialSkinPresets.ApplyBox(dd, x, y, w, h);
        // The dropdown is attached to the parent here, so callers receive a control that is
        // already in the tree.
        parent.AddChild(dd);
        return dd;
    }
}
