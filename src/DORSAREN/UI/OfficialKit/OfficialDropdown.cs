/*
 * Implements a dropdown: a header that shows the current choice and has an arrow button, plus a
 * popup made of an underlay, a background, a virtual scroll list and an optional scroll bar,
 * opened with the left mouse button. RefreshVisual lays out every child from the exported
 * properties. It reruns when OptionLabels, SelectedIndex or IsDisabled change after the node is
 * ready, and _inRefresh blocks reentry. SetExpanded switches the popup parts on and off and uses
 * the static ActivePopups set so that opening one dropdown closes the others. While open, _Process
 * keeps the overlay pinned to the header and _Input closes the popup on a left press outside it.
 * Choosing a row stores the index, closes the popup and emits OptionSelected.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Bridge;

namespace DORSAREN.UI.OfficialKit;

/// <summary>按钮 + 覆盖层浮起列表 + 滚动条。左键展开。</summary>
[GlobalClass]
public partial class OfficialDropdown : Control, IOfficialInteractiveControl
{
    public bool BlocksRightClickClose => true;

    /// <summary>
    /// When this is empty, RefreshVisual hides the header background.
    /// </summary>
    [Export] public string[] HeaderFrames { get; set; } = System.Array.Empty<string>();

    /// <summary>
    /// A zero size makes the header fill the whole control. A width above 1 also sets the right
    /// edge that the popup must reach.
    /// </summary>
    [Export] public Rect2 HeaderBgRect { get; set; }

    [Export] public int HeaderStretchFlag { get; set; } = 3;

    [Export] public Vector4I HeaderPatchMargins { get; set; } = new Vector4I(0, 0, 0, 0);

    [Export] public string[] ArrowButtonFrames { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// Its width shrinks the default label width, and its right edge can widen the popup.
    /// </summary>
    [Export] public Rect2 ArrowButtonRect { get; set; } = new Rect2(0, 0, 20, 20);

    [Export] public int ArrowButtonStretchFlag { get; set; }

    [Export] public Vector4I ArrowButtonPatchMargins { get; set; } = new Vector4I(0, 0, 0, 0);

    /// <summary>
    /// Applied only when ArrowButtonStretchFlag is nonzero; otherwise tiling is forced off.
    /// </summary>
    [Export] public bool ArrowButtonTileCenter { get; set; } = true;

    /// <summary>
    /// ArrowUp shows while collapsed and ArrowDown while expanded, each only if its frame list is
    /// non-empty.
    /// </summary>
    [Export] public string[] ArrowUpFrames { get; set; } = System.Array.Empty<string>();
    [Export] public Rect2 ArrowUpRect { get; set; }

    [Export] public string[] ArrowDownFrames { get; set; } = System.Array.Empty<string>();
    [Export] public Rect2 ArrowDownRect { get; set; }

    /// <summary>
    /// A zero size falls back to (6, 2, max(16, width − arrow width − 8), max(16, height − 4)). For
    /// a 120×24 control with a 20-wide arrow, that gives (6, 2, 92, 20).
    /// </summary>
    [Export] public Rect2 SelectedLabelRect { get; set; }

    /// <summary>
    /// Shown whenever SelectedIndex is outside the bounds of OptionLabels.
    /// </summary>
    [Export] public string InitialSelectedText { get; set; } = "";

    [Export] public int FontSize { get; set; } = 16;
    [Export] public int TextColorRgb { get; set; } = 16777215;

    [Export] public int PopupTextColorRgb { get; set; } = 16117464;

    [Export] public string[] PopupFrames { get; set; } = System.Array.Empty<string>();
    [Export] public int PopupStretchFlag { get; set; } = 3;

    [Export] public Vector4I PopupPatchMargins { get; set; } = new Vector4I(0, 0, 0, 0);

    /// <summary>
    /// A Y of 1 or less becomes max(24, Size.Y + 2). The width is raised to reach the header's
    /// right edge, and the height is at least 36.
    /// </summary>
    [Export] public Rect2 PopupRect { get; set; } = new Rect2(0, 28, 120, 140);

    /// <summary>
    /// Only its offset from the popup (giving the top padding and side inset) and its height are
    /// used. A height of 8 or less lets the list fill the popup.
    /// </summary>
    [Export] public Rect2 ListRect { get; set; } = new Rect2(2, 32, 100, 132);

    /// <summary>
    /// Only the width is read. A width of 2 or less falls back to 12.
    /// </summary>
    [Export] public Rect2 ScrollBarRect { get; set; } = new Rect2(0, 0, 0, 0);

    private string[] _optionLabels = System.Array.Empty<string>();

    [Export]
    public string[] OptionLabels
    {
        get => _optionLabels;
        // Null is stored as an empty array. Refresh is skipped before the node is ready, because
        // _Ready refreshes itself, and also while a refresh is running.
        set
        {
            _optionLabels = value ?? System.Array.Empty<string>();
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshVisual();
            }
        }
    }

    [Export] public string[] OptionRowFrames { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// RefreshVisual raises this to at least 18.
    /// </summary>
    [Export] public float OptionRowHeight { get; set; } = 26f;

    /// <summary>
    /// -1 means nothing is selected. The setter does not check bounds; an out-of-range index shows
    /// InitialSelectedText.
    /// </summary>
    private int _selectedIndex = -1;

    [Export]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // An unchanged value returns early so no refresh runs.
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshVisual();
            }
        }
    }

    private bool _isDisabled;

    [Export]
    public bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            if (_isDisabled == value) return;
            _isDisabled = value;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshVisual();
            }
        }
    }

    /// <summary>
    /// Emitted by OnOptionClicked after the popup has closed.
    /// </summary>
    [Signal]
    public delegate void OptionSelectedEventHandler(int index, string label);

    /// <summary>
    /// Shared by every instance. It holds the dropdowns that are currently open, so SetExpanded can
    /// close the others.
    /// </summary>
    private static readonly HashSet<OfficialDropdown> ActivePopups = new();

    private OfficialNineSlice? _headerBg;
    private OfficialRichText? _selectedLabel;
    private OfficialNineSlice? _arrowUp;
    private OfficialNineSlice? _arrowDown;
    private OfficialButton? _arrowBtn;
    private Control? _popupOverlay;
    private OfficialNineSlice? _popupUnderlay;
    private OfficialNineSlice? _popupBg;
    private OfficialScrollList? _popupList;
    private OfficialScrollBar? _popupBar;
    private bool _expanded;
    /// <summary>
    /// Computed by RefreshVisual and reused by SetExpanded to decide whether the bar is shown.
    /// </summary>
    private bool _needScrollBar;
    private bool _inRefresh;

    public bool IsExpanded => _expanded;

    public OfficialScrollBar? PopupScrollBar => _popupBar;

    public override void _Ready()
    {
        // Every child is optional and looked up by a fixed name. Each step below skips a missing
        // child.
        _headerBg = GetNodeOrNull<OfficialNineSlice>("HeaderBg");
        _selectedLabel = GetNodeOrNull<OfficialRichText>("SelectedLabel");
        _arrowUp = GetNodeOrNull<OfficialNineSlice>("ArrowUp");
        _arrowDown = GetNodeOrNull<OfficialNineSlice>("ArrowDown");
        _arrowBtn = GetNodeOrNull<OfficialButton>("ArrowButton");
        _popupOverlay = GetNodeOrNull<Control>("PopupOverlay");
        _popupUnderlay = GetNodeOrNull<OfficialNineSlice>("PopupOverlay/PopupUnderlay");
        // The popup background, list and bar may sit either under PopupOverlay or directly under
        // this control.
        _popupBg = GetNodeOrNull<OfficialNineSlice>("PopupOverlay/PopupBg")
                   ?? GetNodeOrNull<OfficialNineSlice>("PopupBg");
        _popupList = GetNodeOrNull<OfficialScrollList>("PopupOverlay/PopupList")
                     ?? GetNodeOrNull<OfficialScrollList>("PopupList");
        _popupBar = GetNodeOrNull<OfficialScrollBar>("PopupOverlay/PopupBar")
                    ?? GetNodeOrNull<OfficialScrollBar>("PopupBar");

        // Stops mouse events here so header clicks reach _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;

        if (_arrowBtn != null)
        {
            _arrowBtn.Activated += () => SetExpanded(!_expanded);
        }

        if (_popupList != null)
        {
            _popupList.RowActivated += OnOptionClicked;
        }

        // Refresh runs first so _needScrollBar is set before SetExpanded(false) hides the popup
        // and turns processing off.
        RefreshVisual();
        SetExpanded(false);
    }

    public override void _Process(double delta)
    {
        // Processing is only enabled while expanded, through SetProcess in SetExpanded.
        if (!_expanded) return;
        if (!IsVisibleInTree())
        {
            // If the control is hidden while open, the popup is closed so it is not left floating.
            SetExpanded(false);
            return;
        }

        SyncPopupOverlayTransform();
    }

    public override void _ExitTree()
    {
        // Removing the node from the static set stops a node that has left the tree from being
        // closed or kept by other instances.
        ActivePopups.Remove(this);
    }

    public void RefreshVisual()
    {
        // A reentrant call returns at once. The flag is cleared in finally so an exception cannot
        // leave refreshing locked.
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            var hasHeader = HeaderFrames != null && HeaderFrames.Length > 0;
            if (_headerBg != null)
            {
                _headerBg.Visible = hasHeader;
                if (hasHeader)
                {
                    var hr = HeaderBgRect.Size != Vector2.Zero ? HeaderBgRect : new Rect2(Vector2.Zero, Size);
                    _headerBg.Position = hr.Position;
                    _headerBg.Size = hr.Size;
                    _headerBg.StretchFlag = HeaderStretchFlag;
                    _headerBg.PatchMargins = HeaderPatchMargins;
                    _headerBg.SetFrames(HeaderFrames);
                }
            }

            if (_selectedLabel != null)
            {
                var lr = SelectedLabelRect.Size != Vector2.Zero
                    ? SelectedLabelRect
                    : new Rect2(6, 2, Math.Max(16, Size.X - ArrowButtonRect.Size.X - 8), Math.Max(16, Size.Y - 4));
                _selectedLabel.Position = lr.Position;
                _selectedLabel.Size = lr.Size;
                _selectedLabel.Interactive = false;
                _selectedLabel.FontSize = FontSize;
                _selectedLabel.DefaultColorRgb = TextColorRgb;
                var text = InitialSelectedText;
                if (SelectedIndex >= 0 && OptionLabels != null && SelectedIndex < OptionLabels.Length)
                {
                    text = OptionLabels[SelectedIndex];
                }

                _selectedLabel.SetContent(text);
            }

            if (_arrowUp != null)
            {
                _arrowUp.Position = ArrowUpRect.Position;
                _arrowUp.Size = ArrowUpRect.Size;
                _arrowUp.StretchFlag = 0;
                _arrowUp.SetFrames(ArrowUpFrames);
            }

            if (_arrowDown != null)
            {
                _arrowDown.Position = ArrowDownRect.Position;
                _arrowDown.Size = ArrowDownRect.Size;
                _arrowDown.StretchFlag = 0;
                _arrowDown.SetFrames(ArrowDownFrames);
            }

            if (_arrowBtn != null)
            {
                _arrowBtn.Position = ArrowButtonRect.Position;
                _arrowBtn.Size = ArrowButtonRect.Size;
                _arrowBtn.StretchFlag = ArrowButtonStretchFlag;
                _arrowBtn.PatchMargins = ArrowButtonPatchMargins;
                _arrowBtn.TileCenter = ArrowButtonStretchFlag != 0
                                       && ArrowButtonTileCenter;
                _arrowBtn.IsDisabled = IsDisabled;
                _arrowBtn.SetFrames(ArrowButtonFrames);
            }

            // This is the right edge the popup must cover. With HeaderBgRect empty, Size.X of 120
            // and the arrow at (100, 0, 20, 20), it is 120. The default PopupRect then gives
            // popupW = max(120, max(48, 120 − 0)) = 120.
            var totalRight = HeaderBgRect.Size.X > 1
                ? Math.Max(HeaderBgRect.End.X, ArrowButtonRect.End.X)
                : Math.Max(Size.X, ArrowButtonRect.End.X);
            var popupX = PopupRect.Position.X;
            var popupY = PopupRect.Position.Y > 1 ? PopupRect.Position.Y : Math.Max(24, Size.Y + 2);
            var popupW = Math.Max(PopupRect.Size.X, Math.Max(48f, totalRight - popupX));
            var popupH = Math.Max(36f, PopupRect.Size.Y);
            var optionRowH = Math.Max(18, OptionRowHeight);
            // With the defaults, contentPad = max(3, 32 − 28) = 4, and sideInset = clamp(2 − 0, 3,
            // 8) = 3.
            var contentPad = Math.Max(3f, ListRect.Position.Y - popupY);
            var sideInset = Math.Clamp(ListRect.Position.X - popupX, 3, 8);
            // With the defaults, listH = min(132, 140 − 4 − 3) = 132.
            var listH = ListRect.Size.Y > 8
                ? Math.Min(ListRect.Size.Y, popupH - contentPad - 3)
                : Math.Max(20, popupH - contentPad * 2);
            // With 26-pixel rows and listH 132, five options (130) fit without a bar. Six options
            // (156 > 133) need one.
            _needScrollBar = (OptionLabels?.Length ?? 0) * optionRowH > listH + 1;

            // The underlay always uses a fixed preset skin, whatever the exported popup frames
            // are. BlockInput stops clicks from passing through the popup.
            if (_popupUnderlay != null)
            {
                _popupUnderlay.Position = OfficialSkinPresets.Vec(popupX, popupY);
                _popupUnderlay.Size = OfficialSkinPresets.Vec(popupW, popupH);
                _popupUnderlay.StretchFlag = 3;
                _popupUnderlay.PatchMargins = OfficialSkinPresets.TooltipCardPatch;
                _popupUnderlay.TileCenter = false;
                _popupUnderlay.BlockInput = true;
                _popupUnderlay.AlphaByte = 255;
                _popupUnderlay.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408"));
            }

            if (_popupBg != null)
            {
                _popupBg.Position = OfficialSkinPresets.Vec(popupX, popupY);
                _popupBg.Size = OfficialSkinPresets.Vec(popupW, popupH);
                _popupBg.StretchFlag = PopupStretchFlag;
                _popupBg.PatchMargins = PopupPatchMargins;
                _popupBg.TileCenter = false;
                _popupBg.BlockInput = true;
                _popupBg.AlphaByte = 255;
                _popupBg.SetFrames(PopupFrames);
            }

            // The bar is right-aligned 4 pixels inside the popup. With the defaults, barX = 0 +
            // 120 − 12 − 4 = 104 and barY = 28 + 4 = 32.
            var barW = ScrollBarRect.Size.X > 2 ? ScrollBarRect.Size.X : 12f;
            var barX = popupX + popupW - barW - 4;
            var barY = popupY + contentPad;
            var barH = listH;

            if (_popupBar != null)
            {
                // Fills in only the skin parts the bar lacks, then places it.
                EnsureDefaultPopupScrollBarSkin(_popupBar);
                _popupBar.Position = OfficialSkinPresets.Vec(barX, barY);
                _popupBar.Size = OfficialSkinPresets.Vec(barW, barH);
                _popupBar.Visible = _expanded && _needScrollBar;
                _popupBar.RefreshVisual();
            }

            if (_popupList != null)
            {
                var listX = popupX + sideInset;
                var listY = popupY + contentPad;
                // The list narrows to end 3 pixels left of the bar. With the defaults this is 104
                // − 3 − 3 = 98, or 120 − 6 = 114 without a bar.
                var contentW = _needScrollBar
                    ? Math.Max(24, barX - listX - 3)
                    : Math.Max(24, popupW - sideInset * 2);

                _popupList.Position = OfficialSkinPresets.Vec(listX, listY);
                _popupList.Size = OfficialSkinPresets.Vec(contentW, listH);
                _popupList.CellSize = OfficialSkinPresets.Vec(contentW, optionRowH);
                _popupList.ScrollStep = optionRowH;
                _popupList.RowFontSize = FontSize;
                _popupList.RowColorRgb = PopupTextColorRgb;
                // Binding null detaches the bar when all rows fit.
                _popupList.BindScrollBar(_needScrollBar ? _popupBar : null);
                _popupList.SetVirtualOptions(OptionLabels, OptionRowFrames, SelectedIndex);
            }

            SyncPopupOverlayTransform();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    public void SetExpanded(bool expanded)
    {
        // A disabled dropdown can only collapse.
        if (IsDisabled)
        {
            expanded = false;
        }

        if (expanded)
        {
            // Iterates over a copy, because SetExpanded(false) on another dropdown removes it from
            // the set during the loop.
            foreach (var other in new List<OfficialDropdown>(ActivePopups))
            {
                // Skips entries whose Godot object has already been freed.
                if (other != this && GodotObject.IsInstanceValid(other))
                {
                    other.SetExpanded(false);
                }
            }

            ActivePopups.Add(this);
        }
        else
        {
            ActivePopups.Remove(this);
        }

        _expanded = expanded;
        // Processing, and with it overlay syncing and the hidden check, runs only while expanded.
        SetProcess(expanded);
        ZIndex = 0;

        var hasUp = ArrowUpFrames != null && ArrowUpFrames.Length > 0;
        var hasDown = ArrowDownFrames != null && ArrowDownFrames.Length > 0;
        if (_arrowUp != null)
        {
            _arrowUp.Visible = hasUp && !expanded;
        }

        if (_arrowDown != null)
        {
            _arrowDown.Visible = hasDown && expanded;
        }

        if (_popupOverlay != null)
        {
            _popupOverlay.Visible = expanded;
            if (expanded)
            {
                SyncPopupOverlayTransform();
            }
        }

        if (_popupUnderlay != null)
        {
            _popupUnderlay.Visible = expanded;
        }

        if (_popupBg != null)
        {
            // The background shows only if PopupFrames has entries, so the underlay alone can form
            // the popup.
            _popupBg.Visible = expanded && PopupFrames != null && PopupFrames.Length > 0;
        }

        if (_popupList != null)
        {
            _popupList.Visible = expanded;
        }

        if (_popupBar != null)
        {
            // Relies on _needScrollBar from the last RefreshVisual.
            _popupBar.Visible = expanded && _needScrollBar;
        }
    }

    /// <summary>
    /// RefreshVisual computes the popup offsets in this control's local space. Matching the
    /// overlay's global position to the header keeps those offsets aligned even though the
    /// overlay's parent transform is not used.
    /// </summary>
    private void SyncPopupOverlayTransform()
    {
        if (_popupOverlay != null)
        {
            _popupOverlay.GlobalPosition = GlobalPosition;
        }
    }

    /// <summary>
    /// Each of the track, up, down and thumb parts is filled from presets only when its frame list
    /// is null or empty. Frames that are already set are kept.
    /// </summary>
    private static void EnsureDefaultPopupScrollBarSkin(OfficialScrollBar? bar)
    {
        if (bar == null)
        {
            return;
        }

        if (bar.TrackFramePaths == null || bar.TrackFramePaths.Length == 0)
        {
            bar.TrackFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
            bar.TrackStretchFlag = 3;
            bar.TrackPatchMargins = OfficialSkinPresets.ScrollTrackVerticalPatch;
        }

        if (bar.UpButtonFrames == null || bar.UpButtonFrames.Length == 0)
        {
            bar.UpButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
            bar.UpButtonSize = OfficialSkinPresets.Vec(10f, 8f);
        }

        if (bar.DownButtonFrames == null || bar.DownButtonFrames.Length == 0)
        {
            bar.DownButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
            bar.DownButtonSize = OfficialSkinPresets.Vec(10f, 8f);
        }

        if (bar.ThumbButtonFrames == null || bar.ThumbButtonFrames.Length == 0)
        {
            bar.ThumbButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
            bar.ThumbStretchFlag = 3;
            bar.ThumbPatchMargins = OfficialSkinPresets.ScrollThumbVerticalPatch;
        }
    }

    private void OnOptionClicked(int index)
    {
        // Out-of-range indices from the list are ignored.
        if (OptionLabels == null || index < 0 || index >= OptionLabels.Length)
        {
            return;
        }

        // The selection is stored and the label updated before the popup closes and the signal
        // fires. Handlers therefore see the new index and a collapsed dropdown.
        SelectedIndex = index;
        var label = OptionLabels[index];
        _selectedLabel?.SetContent(label);
        SetExpanded(false);
        EmitSignal(SignalName.OptionSelected, index, label);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // While disabled, header clicks do nothing.
        if (IsDisabled) return;

        // The toggle happens on the left-button release and is tested in local coordinates against
        // the control's own rectangle.
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
        {
            var rect = new Rect2(Vector2.Zero, Size);
            if (rect.HasPoint(mb.Position))
            {
                SetExpanded(!_expanded);
                // Accepting the event stops the click from reaching controls behind the header.
                AcceptEvent();
            }
        }
    }

    public override void _Input(InputEvent @event)
    {
        // _Input sees every event, not only events over this control, so it can detect clicks
        // outside. It does nothing while closed or hidden.
        if (!_expanded || !IsVisibleInTree()) return;

        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            var p = mb.GlobalPosition;
            var inHeader = GetGlobalRect().HasPoint(p);
            var inUnderlay = _popupUnderlay != null && _popupUnderlay.Visible && _popupUnderlay.GetGlobalRect().HasPoint(p);
            var inBg = _popupBg != null && _popupBg.Visible && _popupBg.GetGlobalRect().HasPoint(p);
            var inList = _popupList != null && _popupList.Visible && _popupList.GetGlobalRect().HasPoint(p);
            var inBar = _popupBar != null && _popupBar.Visible && _popupBar.GetGlobalRect().HasPoint(p);
            // A press on the header is left alone here, so the release in _GuiInput toggles the
            // popup. Closing it here too would make that release reopen it.
            if (!inHeader && !inUnderlay && !inBg && !inList && !inBar)
            {
                SetExpanded(false);
            }
        }
    }
}
