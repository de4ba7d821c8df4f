/*
 * Positions button captions, picks sprite-sheet frames for button states, and lays out and tracks
 * selection for button groups and item grids in Godot. The static helpers are pure arithmetic over
 * sizes, alignment flags and frame counts. The bindings keep their stored arrays from Configure,
 * so Configure must run before the node enters the tree, because _Ready and Reflow read those
 * arrays. The group binding places buttons itself unless its owner is a Container, in which case
 * the container sorts them. The grid binding hooks per-cell mouse handlers in _Ready, keeps hover
 * and selection overlays in step with per-slot flags, and unhooks them in _ExitTree.
 */
using Godot;
using System;
using System.Collections.Generic;

public static class OfficialButtonCaptionLayout
{
    public static (int X, int Y) Place((int W, int H) size, (int X, int Y, int W, int H) text,
        (int X, int Y) offset,
        int align, OfficialButtonState state, bool checkMode, bool selected, bool nineSlice) {
        // Leftover space around the caption; it is negative when the text is larger than the
        // button, which pushes the caption left or up.
        int dx = size.W - text.W, dy = size.H - text.H;
        // Bits 1, 2 and 4 mean left, center and right, tested in that order so the lowest set bit
        // wins; no bit centers. For example, W 100 and text 40 give dx 60, so align 4 yields 60
        // and align 0 yields 30.
        int ax = (align & 1) != 0 ? 0 : (align & 2) != 0 ? dx / 2 : (align & 4) != 0 ? dx : dx / 2;
        // Bits 8, 16 and 32 pick top, middle and bottom in the same way as the horizontal bits.
        int ay = (align & 8) != 0 ? 0 : (align & 16) != 0 ? dy / 2 : (align & 32) != 0 ? dy : dy / 2;
        // Shifts the caption one pixel right and down while pressed, and also for a selected
        // nine-slice check button.
        int press = state == OfficialButtonState.Pressed || (nineSlice && checkMode && selected) ? 1 : 0;
        return (text.X + offset.X + ax + press, text.Y + offset.Y + ay + press);
    }
}

public static class OfficialButtonFrames
{
    /// <summary>
    /// Returns a frame index, or null when the sheet has no frame to show. For example, selected
    /// with 8 frames and Hover gives 6, selected with 6 frames always gives 4, and unselected Hover
    /// with 2 frames falls back to 0.
    /// </summary>
    public static int? Select(int frameCount, OfficialButtonState state, bool selected) {
        if (frameCount < 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        // Rejects integers cast to the enum that match no named state.
        if (!Enum.IsDefined(typeof(OfficialButtonState), state)) throw new ArgumentOutOfRangeException(nameof(state));
        if (selected) {
            if (frameCount > 4) {
                if (frameCount < 8) return 4;
                return state switch {
                    OfficialButtonState.Hover => 6,
                    OfficialButtonState.Pressed => 5,
                    OfficialButtonState.Disabled => 7,
                    _ => 4,
                };
            }
            // Selected sheets with at most 4 frames reuse the unselected pressed and disabled
            // frames.
            if (state == OfficialButtonState.Disabled) return frameCount >= 4 ? 3 : null;
            return frameCount >= 2 ? 1 : null;
        }
        return state switch {
            OfficialButtonState.Hover => frameCount >= 3 ? 2 : frameCount >= 1 ? 0 : null,
            OfficialButtonState.Pressed => frameCount >= 2 ? 1 : null,
            OfficialButtonState.Disabled => frameCount >= 4 ? 3 : null,
            _ => frameCount >= 1 ? 0 : null,
        };
    }
}

public partial class OfficialButtonGroupBinding : Node
{
    public IReadOnlyList<Button> Buttons { get; private set; }
    public int SelectedIndex { get; private set; } = -1;
    private Control? root; private Button[] buttons;
    private Action<int>? onClick; private int gap; private int direction;

    /// <summary>
    /// Lays out at once; in manual mode the first button sets the size, so an empty array throws.
    /// </summary>
    public void Configure(Control owner, Button[] items, int spacing, int axis, Action<int> clicked) {
        root = owner; buttons = items; gap = spacing; direction = axis; onClick = clicked;
        Buttons = Array.AsReadOnly(items); Reflow();
    }

    /// <summary>
    /// Only manual layout follows the first button's Resized event, because that button's size
    /// drives every position.
    /// </summary>
    public override void _Ready() { if (root is not Container) buttons[0].Resized += Reflow; Reflow(); }

    /// <summary>
    /// Selects first and then calls back with the raw index, even when it was out of range and
    /// selection became -1.
    /// </summary>
    public void Click(int index) { SetSelected(index); onClick?.Invoke(index); }

    public void SetSelected(int? requested) {
        var selected = OfficialButtonGroupLayout.Select(buttons.Length, requested);
        // Unpresses the previous button only when the selection actually moves, so reselecting
        // leaves it pressed.
        if (SelectedIndex >= 0 && SelectedIndex != selected) buttons[SelectedIndex].ButtonPressed = false;
        SelectedIndex = selected;
        if (SelectedIndex >= 0) buttons[SelectedIndex].ButtonPressed = true;
        GameLog.D($"[OfficialGroup] selected={SelectedIndex} count={buttons.Length}");
    }

    public void SetDirection(int value) { direction = value; Reflow(); }
    /// <summary>
    /// Zero and negative gaps are ignored.
    /// </summary>
    public void SetGap(int value) { if (value <= 0) return; gap = value; Reflow(); }

    private void Reflow() {
        if (root is Container container) {
            if (container is BoxContainer box) ClassicPanelTemplate.ApplySeparation(box, gap);
            var measured = container.GetCombinedMinimumSize();
            // A flow container keeps its width and only takes the measured height, since its
            // wrapping depends on width.
            container.Size = container is HFlowContainer ? new Vector2(container.Size.X, measured.Y) : measured;
            container.QueueSort(); return;
        }
        // Every button is assumed to share the first button's size.
        var button = ((int)buttons[0].Size.X, (int)buttons[0].Size.Y);
        var size = OfficialButtonGroupLayout.Size(buttons.Length, button, gap, direction);
        // Setting the minimum size makes parent layouts reserve the group's full extent.
        root.CustomMinimumSize = new Vector2(size.Width, size.Height); root.Size = root.CustomMinimumSize;
        for (var index = 0; index < buttons.Length; index++) {
            var pos = OfficialButtonGroupLayout.Position(index, button, gap, direction);
            buttons[index].Position = new Vector2(pos.X, pos.Y);
        }
        GameLog.D($"[OfficialGroup] direction={direction} first_size={buttons[0].Size} gap={gap} size={root.Size}");
    }

    public override void _ExitTree() { if (root is not Container) buttons[0].Resized -= Reflow; }
}

public static class OfficialButtonGroupLayout
{
    /// <summary>
    /// Direction 0 is a row; any other value stacks vertically. Three 40x20 buttons with gap 5 in a
    /// row give 130x20.
    /// </summary>
    public static (int Width, int Height) Size(int count, (int W, int H) button, int gap, int direction) {
        return direction == 0
            ? (button.W * count + gap * (count - 1), button.H)
            : (button.W, button.H * count + gap * (count - 1));
    }

    public static (int X, int Y) Position(int index, (int W, int H) button, int gap, int direction) {
        // In a row, index 2 of 40-wide buttons with gap 5 sits at X 90.
        return direction == 0 ? (index * (button.W + gap), 0) : (0, index * (button.H + gap));
    }

    /// <summary>
    /// Null, negative or too-large requests become -1, meaning no selection.
    /// </summary>
    public static int Select(int count, int? requested) =>
        requested is >= 0 and var index && index < count ? index : -1;
}

public partial class OfficialItemGridBinding : Node
{
    public IReadOnlyList<Control> HitAreas { get; private set; }
    public IReadOnlyList<Control> HoverImages { get; private set; }
    public IReadOnlyList<Control> SelectedImages { get; private set; }
    public int SelectedIndex { get; private set; } = -1;
    public int HoveredIndex { get; private set; } = -1;
    private Control? root;
    private Control[] hits;
    private Control[] hover;
    private Control[] selected;
    private bool[] occupied;
    private bool[] selectable;
    /// <summary>
    /// A press is remembered per cell and button, so a click counts only when the release lands in
    /// the same cell.
    /// </summary>
    private bool[] leftDown;
    private bool[] rightDown;
    private Action<int, MouseButton>? onActivate;
    /// <summary>
    /// The handlers are stored so _ExitTree can remove exactly the delegates that were added.
    /// </summary>
    private Action[]? entered;
    private Action[] exited;
    private Control.GuiInputEventHandler[] input;

    public void Configure(Control owner, Control[] cells, Control[] hoverImages, Control[] selectedImages, Action<int, MouseButton> activated)
    {
        root = owner; hits = cells; hover = hoverImages; selected = selectedImages; onActivate = activated;
        // Slots start selectable but empty, so none can be selected until SetSlotState marks an
        // item.
        occupied = new bool[cells.Length]; selectable = new bool[cells.Length]; Array.Fill(selectable, true);
        leftDown = new bool[cells.Length]; rightDown = new bool[cells.Length];
        HitAreas = Array.AsReadOnly(hits); HoverImages = Array.AsReadOnly(hover); SelectedImages = Array.AsReadOnly(selectedImages);
    }

    public override void _Ready()
    {
        entered = new Action[hits.Length]; exited = new Action[hits.Length];
        input = new Control.GuiInputEventHandler[hits.Length];
        for (var index = 0; index < hits.Length; index++)
        {
            // The loop index is copied so each closure keeps its own cell.
            var slot = index;
            entered[index] = () => SetHover(slot);
            // Leaving a cell cancels any pending press there.
            exited[index] = () => { if (HoveredIndex == slot) SetHover(-1); leftDown[slot] = rightDown[slot] = false; };
            input[index] = e => OnCellInput(slot, e);
            hits[index].MouseEntered += entered[index];
            hits[index].MouseExited += exited[index];
            hits[index].GuiInput += input[index];
        }
        root!.VisibilityChanged += OnVisibilityChanged;
    }

    public void SetSlotState(int index, bool hasItem, bool canSelect)
    {
        occupied[index] = hasItem; selectable[index] = canSelect;
        // A selected slot that loses its item or its selectability drops the selection.
        if (SelectedIndex == index && (!hasItem || !canSelect)) SetSelected(null);
    }

    public void SetSelected(int? index)
    {
        // A slot must be in range, occupied and selectable; anything else yields -1, which hides
        // every selected overlay.
        int safe = index is >= 0 and var value && value < hits.Length && occupied[value] && selectable[value] ? value : -1;
        for (int i = 0; i < selected.Length; i++) selected[i].Visible = i == safe;
        SelectedIndex = safe;
        GameLog.I($"[OfficialItemGrid] selected={safe}");
    }

    private void SetHover(int index) { if (HoveredIndex >= 0) hover[HoveredIndex].Visible = false; HoveredIndex = index; if (index >= 0) hover[index].Visible = true; }
    /// <summary>
    /// When the grid is hidden, hover and pending presses are cleared so nothing stale shows or
    /// fires once it is visible again.
    /// </summary>
    private void OnVisibilityChanged() { if (!root!.IsVisibleInTree()) { SetHover(-1); Array.Clear(leftDown); Array.Clear(rightDown); } }

    private void OnCellInput(int index, InputEvent inputEvent)
    {
        if (inputEvent is not InputEventMouseButton mouse) return;
        // The event position is local to the cell, so the rectangle starts at zero.
        var inside = new Rect2(Vector2.Zero, hits[index].Size).HasPoint(mouse.Position);
        if (mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed) { leftDown[index] = inside; return; }
            var down = leftDown[index] && inside; leftDown[index] = false;
            // A selectable empty cell clears the selection but still reports the click.
            if (down && selectable[index]) { SetSelected(occupied[index] ? index : null); onActivate?.Invoke(index, MouseButton.Left); }
        }
        else if (mouse.ButtonIndex == MouseButton.Right)
        {
            if (mouse.Pressed) { rightDown[index] = inside; return; }
            // A right release always clears hover, whether or not it counts as a click.
            var down = rightDown[index] && inside; rightDown[index] = false; SetHover(-1);
            if (down && selectable[index]) onActivate?.Invoke(index, MouseButton.Right);
        }
    }

    public override void _ExitTree()
    {
        // A null array means _Ready never ran, so nothing was hooked.
        if (entered == null) return;
        root!.VisibilityChanged -= OnVisibilityChanged;
        for (var index = 0; index < hits.Length; index++)
        {
            hits[index].MouseEntered -= entered[index];
            hits[index].MouseExited -= exited[index];
            hits[index].GuiInput -= input[index];
        }
    }
}
