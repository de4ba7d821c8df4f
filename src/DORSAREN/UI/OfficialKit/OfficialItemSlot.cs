/*
 * Draws an item cell from child nodes found by name (Backdrop, Icon, HoverMark, SelectedMark) and
 * handles its hover, click and selection. Exported setters store a value and, once the node is
 * ready, call RefreshVisual. RefreshVisual lays out the backdrop, picks an icon from frame paths
 * or else a runtime texture, and positions both overlay marks. It then reapplies the disabled tint
 * and mark visibility. The _inRefresh flag is shared state that stops setters and the resize
 * notification from re-entering a refresh already running. Selecting a slot deselects sibling
 * slots under the same parent with the same SlotGroup, and disabling a slot clears its selection
 * and hides both marks.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>物品格子（官服 .bytes 底图 + 悬停/选中标记，无图标时用运行时贴图）。</summary>
[GlobalClass]
public partial class OfficialItemSlot : Control, IOfficialInteractiveControl
{
    /// <summary>BkStretchFlag 取值：0 整图，3 按 BkPatchMargins 九宫格。</summary>
    public static class StretchFlags { public const int Patch3x = 3; }

    /// <summary>
    /// Frame paths for the backdrop; an empty array hides the Backdrop node in RefreshVisual.
    /// </summary>
    private string[] _bkFramePaths = Array.Empty<string>();
    private int _bkStretchFlag;
    /// <summary>
    /// Passed unchanged to the backdrop's PatchMargins together with BkStretchFlag.
    /// </summary>
    private Vector4I _bkPatchMargins = Vector4I.Zero;
    private Vector2 _bkOffset = Vector2.Zero;
    /// <summary>
    /// Zero means the backdrop takes the slot's own Size.
    /// </summary>
    private Vector2 _bkSize = Vector2.Zero;
    private string[] _iconFramePaths = Array.Empty<string>();
    private Vector2 _iconOffset = Vector2.Zero;
    /// <summary>
    /// Zero keeps the icon texture's own size with StretchMode Keep; any other value scales the
    /// icon to exactly this size.
    /// </summary>
    private Vector2 _iconSize = Vector2.Zero;
    private string[] _hoverFramePaths = Array.Empty<string>();
    private string[] _selectedFramePaths = Array.Empty<string>();
    /// <summary>
    /// SelOffset and OverlaySize place both the hover and the selected mark; leaving them at zero
    /// lets a matching preset path use the box from OfficialSkinPresets.
    /// </summary>
    private Vector2 _selOffset = Vector2.Zero;
    private Vector2 _overlaySize = Vector2.Zero;

    /// <summary>
    /// Part of IOfficialInteractiveControl; this slot always reports true.
    /// </summary>
    public bool BlocksRightClickClose => true;

    [Export]
    public string[] BkFramePaths
    {
        get => _bkFramePaths;
        set
        {
            // Null becomes an empty array so later Length checks never see null. Array setters
            // have no equality check, so assigning even the same array refreshes again.
            _bkFramePaths = value ?? Array.Empty<string>();
            // Before the node is ready the value is only stored, because _Ready calls
            // RefreshVisual itself; skipping during a refresh avoids recursion.
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public int BkStretchFlag
    {
        get => _bkStretchFlag;
        set
        {
            // An unchanged value returns early, so no redundant refresh runs.
            if (_bkStretchFlag == value)
                return;
            _bkStretchFlag = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector4I BkPatchMargins
    {
        get => _bkPatchMargins;
        set
        {
            if (_bkPatchMargins == value)
                return;
            _bkPatchMargins = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 BkOffset
    {
        get => _bkOffset;
        set
        {
            if (_bkOffset == value)
                return;
            _bkOffset = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 BkSize
    {
        get => _bkSize;
        set
        {
            if (_bkSize == value)
                return;
            _bkSize = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public string[] IconFramePaths
    {
        get => _iconFramePaths;
        set
        {
            _iconFramePaths = value ?? Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 IconOffset
    {
        get => _iconOffset;
        set
        {
            if (_iconOffset == value)
                return;
            _iconOffset = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 IconSize
    {
        get => _iconSize;
        set
        {
            if (_iconSize == value)
                return;
            _iconSize = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public string[] HoverFramePaths
    {
        get => _hoverFramePaths;
        set
        {
            _hoverFramePaths = value ?? Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public string[] SelectedFramePaths
    {
        get => _selectedFramePaths;
        set
        {
            _selectedFramePaths = value ?? Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 SelOffset
    {
        get => _selOffset;
        set
        {
            if (_selOffset == value)
                return;
            _selOffset = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public Vector2 OverlaySize
    {
        get => _overlaySize;
        set
        {
            if (_overlaySize == value)
                return;
            _overlaySize = value;
            if (IsNodeReady() && !_inRefresh)
                RefreshVisual();
        }
    }

    [Export]
    public string SlotGroup { get; set; } = "default_slot";

    [Export]
    public bool AllowSelect { get; set; } = true;

    private bool _isSelected;

    [Export]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // This setter only updates mark visibility; it neither deselects siblings nor emits
            // SlotSelectedChanged, which SetSelectedState does.
            if (_isSelected == value)
                return;
            _isSelected = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateOverlayState();
        }
    }

    /// <summary>
    /// Changed only through SetDisabledState.
    /// </summary>
    public bool IsDisabled { get; private set; }

    private OfficialNineSlice? _backdrop;
    private TextureRect? _icon;
    private Texture2D? _runtimeTexture;
    /// <summary>
    /// Inset in pixels on each side for a runtime texture, kept so later refreshes reuse the pad
    /// given to SetRuntimeTexture.
    /// </summary>
    private float _runtimePad = 4f;
    private TextureRect? _hoverMark;
    private TextureRect? _selectedMark;
    private bool _hovered;
    /// <summary>
    /// True while RefreshVisual runs; setters and the resize notification check it.
    /// </summary>
    private bool _inRefresh;

    [Signal]
    public delegate void SlotClickedEventHandler();

    [Signal]
    public delegate void SlotSelectedChangedEventHandler(bool selected);

    [Signal]
    public delegate void SlotHoveredEventHandler();

    [Signal]
    public delegate void SlotHoverExitedEventHandler();

    public override void _Ready()
    {
        // Each child is optional and every later use checks for null, so a slot missing a child
        // skips that part.
        _backdrop = GetNodeOrNull<OfficialNineSlice>("Backdrop");
        _icon = GetNodeOrNull<TextureRect>("Icon");
        _hoverMark = GetNodeOrNull<TextureRect>("HoverMark");
        _selectedMark = GetNodeOrNull<TextureRect>("SelectedMark");

        // Stop makes the slot receive mouse events so _GuiInput and the hover handlers fire.
        MouseFilter = MouseFilterEnum.Stop;
        MouseEntered += () =>
        {
            _hovered = true;
            UpdateOverlayState();
            EmitSignal(SignalName.SlotHovered);
        };
        MouseExited += () =>
        {
            _hovered = false;
            UpdateOverlayState();
            EmitSignal(SignalName.SlotHoverExited);
        };
        RefreshVisual();
    }

    public void SetDisabledState(bool disabled)
    {
        // Returns early when nothing changes, so tint and overlays are not reapplied.
        if (IsDisabled == disabled)
            return;
        IsDisabled = disabled;
        // The field is cleared directly, so neither the IsSelected setter nor SlotSelectedChanged
        // runs; the following UpdateOverlayState hides the selected mark.
        if (disabled && _isSelected)
            _isSelected = false;
        ApplyDisabledTint();
        UpdateOverlayState();
    }

    public void SetSelectedState(bool selected)
    {
        // A disabled slot refuses to become selected but can still be deselected.
        if (IsDisabled && selected)
            return;
        // Only siblings under the same parent are considered, and only when SlotGroup is
        // non-empty. The recursive call passes false, so it skips this loop and does not recurse
        // further.
        if (selected && !string.IsNullOrEmpty(SlotGroup) && GetParent() != null)
            foreach (Node sibling in GetParent().GetChildren())
                if (sibling is OfficialItemSlot other && other != this && other.SlotGroup == SlotGroup)
                    other.SetSelectedState(false);

        // Sibling clearing happens before this check, so selecting an already selected slot still
        // deselects others in its group.
        if (IsSelected == selected)
            return;
        // Visibility is updated explicitly as well, since the setter skips it before the node is
        // ready or during a refresh.
        IsSelected = selected;
        UpdateOverlayState();
        EmitSignal(SignalName.SlotSelectedChanged, IsSelected);
    }

    /// <summary>
    /// Gives a mark the first frame of its paths, then places it; officialItemPreset is compared
    /// with paths[0] and slotBaseSize is the size used for the preset box.
    /// </summary>
    private void ApplyOverlayMark(TextureRect? mark, string[] paths, string officialItemPreset, Vector2 slotBaseSize)
    {
        if (mark == null)
            return;
        ImageTexture[] frames = OfficialKitAssets.GetFrames(paths);
        // With no frames the mark has no texture, and UpdateOverlayState then keeps it hidden.
        mark.Texture = frames.Length > 0 ? frames[0] : null;
        if (mark.Texture == null)
            return;

        // The preset box is used only when the first path equals the preset exactly, SelOffset is
        // zero and OverlaySize is zero or matches the slot size; any custom offset or size falls
        // through to manual placement.
        if (SelOffset == Vector2.Zero
            && (OverlaySize == Vector2.Zero || OverlaySize == Size || OverlaySize == slotBaseSize)
            && paths is { Length: > 0 } && string.Equals(paths[0], officialItemPreset, StringComparison.Ordinal))
        {
            (Vector2 mp, Vector2 ms) = OfficialSkinPresets.ResolveItemOverlayBox(slotBaseSize);
            mark.Position = mp;
            mark.Size = ms;
            return;
        }

        // Manual placement: SelOffset (2,2), OverlaySize zero and Size 48x48 put the mark at (2,2)
        // sized 48x48; with Size still zero it takes the texture's own size.
        mark.Position = SelOffset;
        mark.Size = OverlaySize != Vector2.Zero
            ? OverlaySize
            : Size.X > 0 && Size.Y > 0
                ? Size
                : mark.Texture.GetSize();
    }

    public void RefreshVisual()
    {
        // Re-entry guard: setters fired during the refresh return here, and finally resets the
        // flag even if a step throws.
        if (_inRefresh)
            return;
        _inRefresh = true;
        try
        {
            if (_backdrop != null)
            {
                bool showBk = BkFramePaths != null && BkFramePaths.Length > 0;
                _backdrop.Visible = showBk;
                if (showBk)
                {
                    _backdrop.Position = BkOffset;
                    _backdrop.Size = BkSize != Vector2.Zero ? BkSize : Size;
                    _backdrop.StretchFlag = BkStretchFlag;
                    _backdrop.PatchMargins = BkPatchMargins;
                    _backdrop.SetFrames(BkFramePaths);
                }
            }

            if (_icon != null)
            {
                ImageTexture[] icUnfold = OfficialKitAssets.GetFrames(IconFramePaths);
                // Frames from IconFramePaths take precedence; the runtime texture is used only
                // when these yield no first frame.
                if (icUnfold.Length > 0 && icUnfold[0] != null)
                {
                    _icon.Visible = true;
                    _icon.Texture = icUnfold[0];
                    _icon.Position = IconOffset;
                    if (IconSize != Vector2.Zero)
                    {
                        _icon.StretchMode = TextureRect.StretchModeEnum.Scale;
                        _icon.Size = IconSize;
                    }
                    else
                    {
                        _icon.StretchMode = TextureRect.StretchModeEnum.Keep;
                        _icon.Size = icUnfold[0].GetSize();
                    }
                }
                else if (_runtimeTexture != null)
                {
                    ApplyRuntimeTextureLayout();
                }
                else
                {
                    _icon.Visible = false;
                    _icon.Texture = null;
                }
            }

            // Base size falls back from Size to BkSize to CustomMinimumSize, the first two needing
            // both sides positive; Size 0x0 with BkSize 52x52 gives 52x52.
            Vector2 slotLike = Size.X > 0 && Size.Y > 0 ? Size : (BkSize.X > 0 && BkSize.Y > 0 ? BkSize : CustomMinimumSize);
            // 装备格（bytes）用 HoverFramePaths / SelectedFramePaths；物品格用 tp Res
            ApplyOverlayMark(_hoverMark, HoverFramePaths, "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320", slotLike);
            ApplyOverlayMark(_selectedMark, SelectedFramePaths, "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432", slotLike);

            // Tint and visibility come last because mark visibility depends on whether a texture
            // was just found.
            ApplyDisabledTint();
            UpdateOverlayState();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    public void SetRuntimeTexture(Texture2D? texture, float pad = 4f)
    {
        _runtimeTexture = texture;
        _runtimePad = pad;
        // The icon is looked up here too, so a texture set before _Ready still reaches the node.
        _icon ??= GetNodeOrNull<TextureRect>("Icon");
        if (_icon == null)
            return;
        // A null texture clears the icon now; a later refresh may still show frames from
        // IconFramePaths.
        if (texture == null)
        {
            _icon.Visible = false;
            _icon.Texture = null;
            ApplyDisabledTint();
            return;
        }

        ApplyRuntimeTextureLayout();
        ApplyDisabledTint();
    }

    private void ApplyRuntimeTextureLayout()
    {
        if (_icon == null || _runtimeTexture == null)
            return;
        // Width and height fall back separately. Size 0 with BkSize 40x40 and pad 4 gives a 32x32
        // inner box at (4,4); a 10-pixel side with pad 4 gives 2, raised to the 8 minimum.
        float w = Size.X > 0 ? Size.X : (BkSize.X > 0 ? BkSize.X : CustomMinimumSize.X);
        float h = Size.Y > 0 ? Size.Y : (BkSize.Y > 0 ? BkSize.Y : CustomMinimumSize.Y);
        float innerW = Math.Max(8f, w - _runtimePad * 2f);
        float innerH = Math.Max(8f, h - _runtimePad * 2f);
        _icon.Visible = true;
        _icon.Texture = _runtimeTexture;
        // KeepAspectCentered fits the texture inside the inner box without distorting it.
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        OfficialSkinPresets.ApplyBox(_icon, _runtimePad, _runtimePad, innerW, innerH);
    }

    private void ApplyDisabledTint()
    {
        // Only backdrop and icon are tinted; the marks are not, since they are hidden while
        // disabled.
        Color tint = IsDisabled
            ? OfficialKitAssets.Rgb(0x8A847C)
            : OfficialKitAssets.Rgb(0xFFFFFF);
        if (_backdrop != null)
            _backdrop.Modulate = tint;
        if (_icon != null)
            _icon.Modulate = tint;
    }

    private void UpdateOverlayState()
    {
        // Each mark shows only when the slot is enabled, in the matching state, and the mark holds
        // a texture.
        if (_hoverMark != null)
            _hoverMark.Visible = !IsDisabled && _hovered && _hoverMark.Texture != null;
        if (_selectedMark != null)
            _selectedMark.Visible = !IsDisabled && IsSelected && _selectedMark.Texture != null;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only left-button events are handled; other input passes on.
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            if (IsDisabled)
            {
                // While disabled, left clicks are consumed so they do not reach controls behind
                // the slot, and no signals fire.
                AcceptEvent();
                return;
            }
            // Acting on release and only inside the slot's local rectangle means dragging off the
            // slot before releasing cancels the click.
            if (!button.Pressed)
            {
                Rect2 rect = new Rect2(Vector2.Zero, Size);
                if (rect.HasPoint(button.Position))
                {
                    // Selection needs AllowSelect and at least one selected-frame path;
                    // SlotClicked is emitted either way.
                    if (AllowSelect && SelectedFramePaths != null && SelectedFramePaths.Length > 0)
                        SetSelectedState(true);
                    EmitSignal(SignalName.SlotClicked);
                    AcceptEvent();
                }
            }
        }
    }

    public override void _Notification(int what)
    {
        // Layout depends on Size, so a resize after the node is ready triggers a full refresh
        // unless one is already running.
        if (what == NotificationResized && IsNodeReady() && !_inRefresh)
        {
            // An optional CellExtras child is stretched to the new size when both sides are
            // positive.
            Control? extras = GetNodeOrNull<Control>("CellExtras");
            if (extras != null && Size.X > 0 && Size.Y > 0)
                extras.Size = Size;
            RefreshVisual();
        }
    }
}
