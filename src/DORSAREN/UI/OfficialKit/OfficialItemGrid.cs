/*
 * Builds a Godot control that lays out a grid of item slots from shape properties and a bound list
 * of item data, and relays slot interaction as signals. Shape and skin property setters, SetItems,
 * ClearItems and SetGridShape all lead into RebuildGridVisual, which grows a reusable pool of slot
 * nodes, positions and skins the first Columns×Rows of them, hides the rest and sizes the grid to
 * fit. _readyDone holds rebuilds back until _Ready has run, and _inRefresh blocks re-entry while a
 * rebuild is under way. Selection lives in SelectedIndex and is mirrored onto the slots by
 * SyncSelectionVisuals.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialItemGrid : Control
{
    private int _columns = 5;

    [Export]
    public int Columns
    {
        get => _columns;
        set
        {
            if (_columns == value) return;
            _columns = value;
            // The equality check above skips redundant work; rebuilding only after _Ready and
            // outside a running rebuild keeps scene loading from building a pool too early and
            // stops setter calls made during a rebuild from recursing.
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private int _rows = 1;

    [Export]
    public int Rows
    {
        get => _rows;
        set
        {
            if (_rows == value) return;
            _rows = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private int _cellSize = 51;

    [Export]
    public int CellSize
    {
        get => _cellSize;
        set
        {
            if (_cellSize == value) return;
            _cellSize = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private int _gap = 6;

    [Export]
    public int Gap
    {
        get => _gap;
        set
        {
            if (_gap == value) return;
            _gap = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    /// <summary>
    /// -1 disables the locked region; any value n ≥ 0 locks every index ≥ n, so 3 on a 5×1 grid
    /// locks slots 3 and 4.
    /// </summary>
    private int _lockedStartIndex = -1;

    [Export]
    public int LockedStartIndex
    {
        get => _lockedStartIndex;
        set
        {
            if (_lockedStartIndex == value) return;
            _lockedStartIndex = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    [Export]
    public bool AllowSelection
    {
        get => _allowSelection;
        set
        {
            if (_allowSelection == value) return;
            _allowSelection = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private bool _allowSelection = true;

    [Export]
    public bool ShowEmptySlots
    {
        get => _showEmptySlots;
        set
        {
            if (_showEmptySlots == value) return;
            _showEmptySlots = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private bool _showEmptySlots = true;

    [Export]
    public bool UseSkillSlotSkin
    {
        get => _useSkillSlotSkin;
        set
        {
            if (_useSkillSlotSkin == value) return;
            _useSkillSlotSkin = value;
            if (_readyDone && !_inRefresh)
                RebuildGridVisual();
        }
    }

    private bool _useSkillSlotSkin;

    [Export]
    public int SelectedIndex { get; private set; } = -1;

    /// <summary>
    /// Pool of slot nodes indexed like _items, so cell i shows item i; it only grows, and surplus
    /// cells are hidden rather than freed.
    /// </summary>
    private readonly List<GridCellEntry> _cells = new();
    private readonly List<OfficialGridItemData> _items = new();
    /// <summary>
    /// Assigned once in _Ready and given to every slot as its SlotGroup.
    /// </summary>
    private string _slotGroupId;
    private bool _readyDone;
    private bool _inRefresh;

    public IReadOnlyList<OfficialGridItemData> Items => _items;

    /// <summary>
    /// Clamped like the layout, so Columns = 0 and Rows = 3 give a capacity of 3.
    /// </summary>
    public int Capacity => Math.Max(1, Columns) * Math.Max(1, Rows);

    public override void _Ready()
    {
        // 网格不作为交互对象，由子格接收事件
        MouseFilter = MouseFilterEnum.Ignore;
        // The instance id makes the group name distinct for each grid, so slots of two grids never
        // share a group.
        _slotGroupId = $"OfficialItemGrid_{GetInstanceId()}";
        _readyDone = true;
        RebuildGridVisual();
    }

    /// <summary>运行时批量绑定数据（不清空 Columns/Rows/CellSize）。</summary>
    public void SetItems(IReadOnlyList<OfficialGridItemData> items)
    {
        // The list is copied, so later changes to the caller's list are not seen; null just
        // clears. Items past Capacity are kept but never drawn.
        _items.Clear();
        if (items != null)
        {
            for (var i = 0; i < items.Count; i++)
                _items.Add(items[i]);
        }

        // A selection inside the new capacity survives the rebind even though the data in that
        // cell may have changed.
        if (SelectedIndex >= Capacity)
            SelectedIndex = -1;

        if (_readyDone)
            RebuildGridVisual();
    }

    public void ClearItems()
    {
        _items.Clear();
        SelectedIndex = -1;
        if (_readyDone)
            RebuildGridVisual();
    }

    /// <summary>运行时单独修改网格形状（不需要重写 Items）。</summary>
    public void SetGridShape(int columns, int rows, int cellSize = 51, int gap = 6, int lockedStartIndex = -1)
    {
        // Each property setter may already rebuild on a changed value; the call below still forces
        // a rebuild when nothing changed.
        Columns = Math.Max(1, columns);
        Rows = Math.Max(1, rows);
        CellSize = Math.Max(24, cellSize);
        Gap = Math.Max(0, gap);
        LockedStartIndex = lockedStartIndex;
        if (_readyDone)
            RebuildGridVisual();
    }

    public void SelectSlot(int index, bool emitSignal = false)
    {
        // An invalid, disabled or locked index clears any previous selection instead of leaving it
        // in place.
        if (!AllowSelection || index < 0 || index >= Capacity || IsSlotLocked(index))
        {
            SelectedIndex = -1;
            SyncSelectionVisuals();
            return;
        }

        SelectedIndex = index;
        SyncSelectionVisuals();
        // The signal fires only on a successful selection and only when asked for.
        if (emitSignal)
            EmitSignal(SignalName.SlotSelected, index);
    }

    /// <summary>获取指定索引的格子节点，便于外部直接调用 ApplyItemData 等接口。</summary>
    public OfficialItemSlot GetSlot(int index)
    {
        // Bounded by the pool, not Capacity, so hidden surplus slots can be returned; before
        // _Ready the pool is empty and this returns null.
        if (index < 0 || index >= _cells.Count)
            return null;
        return _cells[index].Slot;
    }

    /// <summary>获取指定索引的数据条目。</summary>
    public OfficialGridItemData GetItemData(int index)
    {
        if (index < 0 || index >= _items.Count)
            return null;
        return _items[index];
    }

    public void RebuildGridVisual()
    {
        if (_inRefresh) return;
        _inRefresh = true;
        // finally resets _inRefresh even if a step throws, otherwise every later rebuild would
        // return at once.
        try
        {
            // Clamping here as well means raw property values such as 0 columns or a 10 px cell
            // still give at least a 1×1 grid of 24 px cells.
            var columns = Math.Max(1, Columns);
            var rows = Math.Max(1, Rows);
            var total = columns * rows;
            var cellPx = (float)Math.Max(24, CellSize);
            var gapPx = (float)Math.Max(0, Gap);

            EnsurePoolCapacity(total);

            // Frames are resolved once per rebuild and shared by all cells; UseSkillSlotSkin picks
            // between the two skin sets.
            var slotFrames = OfficialSkinPresets.Frames(UseSkillSlotSkin
                ? "res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836"
                : "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
            var bkPatch = UseSkillSlotSkin
                ? OfficialSkinPresets.SkillSlotNormalPatch
                : OfficialSkinPresets.ItemSlotNormalPatch;
            var hoverFrames = OfficialSkinPresets.Frames(UseSkillSlotSkin
                ? "res://client/assets/官服原始/0f786025b958b12198c4aabf17f68063e14db00e1fd03e9a4127c9bd44bcea94.tp@官服原始_20261027_0f:0x00000B40:2012"
                : "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            var selectedFrames = OfficialSkinPresets.Frames(UseSkillSlotSkin
                ? "res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012"
                : "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");

            // Larger cells get a wider icon inset: a 51 px cell gives a 43 px icon at offset 4, a
            // 64 px cell a 54 px icon at offset 5.
            var iconInsetOffset = cellPx >= 58f ? 5f : 4f;

            for (var i = 0; i < _cells.Count; i++)
            {
                var entry = _cells[i];
                if (i >= total)
                {
                    entry.Slot.Visible = false;
                    continue;
                }

                var col = i % columns;
                var row = i / columns;
                var data = i < _items.Count ? _items[i] : null;
                var hasIcon = data != null && data.IconFramePaths != null && data.IconFramePaths.Length > 0;
                // A cell is hidden only when ShowEmptySlots is off and no item entry exists for
                // it; an entry without an icon still shows its slot.
                var showSlot = ShowEmptySlots || hasIcon || i < _items.Count;

                entry.Slot.Visible = showSlot;
                if (!showSlot)
                    continue;

                // Each step is cell plus gap, e.g. column 2 with 51 px cells and a 6 px gap starts
                // at x = 114.
                var x = col * (cellPx + gapPx);
                var y = row * (cellPx + gapPx);

                var iconInnerSize = Math.Max(8f, cellPx - iconInsetOffset * 2f);
                OfficialSkinPresets.ApplyBox(entry.Slot, x, y, cellPx, cellPx);
                entry.Slot.SlotGroup = _slotGroupId;
                entry.Slot.BkFramePaths = slotFrames;
                entry.Slot.BkStretchFlag = 3;
                entry.Slot.BkPatchMargins = bkPatch;
                entry.Slot.BkSize = OfficialSkinPresets.Vec(cellPx, cellPx);
                entry.Slot.OverlaySize = OfficialSkinPresets.Vec(cellPx, cellPx);
                entry.Slot.HoverFramePaths = hoverFrames;
                entry.Slot.SelectedFramePaths = selectedFrames;
                entry.Slot.IconOffset = OfficialSkinPresets.Vec(iconInsetOffset, iconInsetOffset);
                entry.Slot.IconSize = OfficialSkinPresets.Vec(iconInnerSize, iconInnerSize);

                entry.Slot.IconFramePaths = hasIcon ? data.IconFramePaths : Array.Empty<string>();
                // A cell is locked by the index region or by its own item flag; either way it
                // cannot be selected and shows the mask.
                var locked = IsSlotLocked(i) || (data?.IsLocked ?? false);
                entry.Slot.AllowSelect = AllowSelection && !locked;
                entry.Slot.SetSelectedState(AllowSelection && !locked && SelectedIndex == i);
                entry.Slot.RefreshVisual();

                entry.LockMask.Visible = locked;
                entry.LockIcon.Visible = locked;
                if (locked)
                {
                    // Mask and icon are children of the slot, so coordinates are slot-local; the
                    // 14×18 icon is centred, at (18.5, 16.5) in a 51 px cell.
                    OfficialSkinPresets.ApplyBox(entry.LockMask, 0f, 0f, cellPx, cellPx);
                    entry.LockMask.RefreshVisual();
                    const float lockW = 14f;
                    const float lockH = 18f;
                    OfficialSkinPresets.ApplyBox(entry.LockIcon,
                        (cellPx - lockW) * 0.5f,
                        (cellPx - lockH) * 0.5f,
                        lockW,
                        lockH);
                    entry.LockIcon.RefreshVisual();
                }

                var badge = ResolveBadgeText(data);
                // Locked cells never show a badge, even when the item has a count.
                entry.CountText.Visible = !locked && !string.IsNullOrEmpty(badge);
                if (entry.CountText.Visible)
                {
                    const float badgeH = 16f;
                    // The badge sits 2 px in from the left and bottom edges and spans cell − 5 px,
                    // so a 51 px cell gets a box at y = 33, 46 px wide.
                    OfficialSkinPresets.ApplyBox(entry.CountText,
                        2f,
                        cellPx - badgeH - 2f,
                        cellPx - 5f,
                        badgeH);
                    entry.CountText.SetContent(badge);
                }
            }

            // Gaps appear only between cells: 5 columns of 51 px with a 6 px gap give 5·51 + 4·6 =
            // 279 px.
            var gridW = columns * cellPx + Math.Max(0, columns - 1) * gapPx;
            var gridH = rows * cellPx + Math.Max(0, rows - 1) * gapPx;
            var minSize = OfficialSkinPresets.Vec(gridW, gridH);
            // Setting both minimum size and size makes the control report and take the exact grid
            // extent.
            CustomMinimumSize = minSize;
            Size = minSize;
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>
    /// Creates cells until the pool holds targetCount; it never removes any.
    /// </summary>
    private void EnsurePoolCapacity(int targetCount)
    {
        while (_cells.Count < targetCount)
        {
            // Copying the count gives each closure below its own fixed index instead of reading
            // the later, larger count.
            var captured = _cells.Count;

            var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn",
                $"Slot_{captured}");
            // Mask, icon and count text are added after the slot's own children, so Godot draws
            // them above the slot art in that order.
            AddChild(slot, false, Node.InternalMode.Disabled);

            var lockMask = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "LockMask");
            lockMask.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
            lockMask.StretchFlag = 3;
            lockMask.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
            lockMask.Visible = false;
            slot.AddChild(lockMask, false, Node.InternalMode.Disabled);

            var lockIcon = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "LockIcon");
            lockIcon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8402c5950a04da5166e821047cea6213d16796d5ac7e71f9f629dbeef525b2c0.sp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000003:1271");
            lockIcon.StretchFlag = 0;
            lockIcon.Visible = false;
            slot.AddChild(lockIcon, false, Node.InternalMode.Disabled);

            var countText = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "CountText");
            countText.FontSize = 12;
            countText.AlignMode = 2;
            countText.SingleLine = true;
            countText.EdgeColorRgb = 0x1A120B;
            countText.EdgeLen = 1;
            countText.Visible = false;
            slot.AddChild(countText, false, Node.InternalMode.Disabled);

            // Hover is suppressed only for the locked index region; hover exit is always emitted
            // so listeners can clear hover state.
            slot.SlotClicked += () => OnChildSlotLeftClicked(captured);
            slot.SlotHovered += () =>
            {
                if (!IsSlotLocked(captured))
                    EmitSignal(SignalName.SlotHovered, captured);
            };
            slot.SlotHoverExited += () => EmitSignal(SignalName.SlotHoverExited, captured);
            slot.GuiInput += evt => OnChildSlotGuiInput(captured, slot, evt);

            _cells.Add(new GridCellEntry
            {
                Slot = slot,
                LockMask = lockMask,
                LockIcon = lockIcon,
                CountText = countText,
                Index = captured
            });
        }
    }

    private void OnChildSlotLeftClicked(int index)
    {
        // Unlike SelectSlot, a click still emits SlotSelected when AllowSelection is off; it just
        // leaves SelectedIndex unchanged.
        if (IsSlotLocked(index))
            return;
        if (AllowSelection)
        {
            SelectedIndex = index;
            SyncSelectionVisuals();
        }
        EmitSignal(SignalName.SlotSelected, index);
    }

    private void OnChildSlotGuiInput(int index, OfficialItemSlot slot, InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouseEvent)
            return;
        // Acts on the right button's release, not its press.
        if (mouseEvent.ButtonIndex != MouseButton.Right || mouseEvent.Pressed)
            return;

        var localRect = new Rect2(Vector2.Zero, slot.Size);
        // A release outside the slot's bounds is ignored, so dragging off the slot cancels the
        // right click.
        if (!localRect.HasPoint(mouseEvent.Position))
            return;

        EmitSignal(SignalName.SlotRightClicked, index);
        // Marks the event handled so it does not travel further up the GUI tree.
        slot.AcceptEvent();
    }

    private void SyncSelectionVisuals()
    {
        // Hidden slots are skipped; RebuildGridVisual sets their state when they become visible
        // again.
        for (var i = 0; i < _cells.Count; i++)
        {
            var slot = _cells[i].Slot;
            if (!slot.Visible)
                continue;
            slot.SetSelectedState(AllowSelection && i == SelectedIndex && !IsSlotLocked(i));
        }
    }

    private bool IsSlotLocked(int index)
    {
        return LockedStartIndex >= 0 && index >= LockedStartIndex;
    }

    /// <summary>
    /// Priority is explicit badge markup, then a count above 1; Count 12 becomes
    /// WrapColor(0xFFFFFF, "12", "#n") and a count of 0 or 1 shows nothing.
    /// </summary>
    private static string ResolveBadgeText(OfficialGridItemData data)
    {
        if (data == null)
            return "";
        if (!string.IsNullOrEmpty(data.CornerBadgeMarkup))
            return data.CornerBadgeMarkup;
        if (data.Count <= 1)
            return "";
        return OfficialSkinPresets.WrapColor(0xFFFFFF, data.Count.ToString(CultureInfo.InvariantCulture), "#n");
    }

    /// <summary>
    /// Emitted on a left click of an unlocked slot, or by SelectSlot when emitSignal is true.
    /// </summary>
    [Signal]
    public delegate void SlotSelectedEventHandler(int index);

    /// <summary>
    /// Emitted when the right button is released inside a slot; locked slots are not excluded.
    /// </summary>
    [Signal]
    public delegate void SlotRightClickedEventHandler(int index);

    [Signal]
    public delegate void SlotHoveredEventHandler(int index);

    [Signal]
    public delegate void SlotHoverExitedEventHandler(int index);

    /// <summary>
    /// Holds one pool cell: the slot node and the three overlay children created with it.
    /// </summary>
    private sealed class GridCellEntry
    {
        public OfficialItemSlot Slot;
        public OfficialNineSlice LockMask;
        public OfficialNineSlice LockIcon;
        public OfficialRichText CountText;
        public int Index;
    }
}
