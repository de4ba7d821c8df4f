/*
 * Draws a clickable Godot button from a list of frame textures, shown either as a plain sprite or
 * as a nine-patch, with an optional centred icon and a styled caption label. Exported setters
 * store the new value, mark the textures stale where relevant, and then, once the node is ready
 * and no refresh is running, call one of three methods: RefreshAll reloads textures,
 * UpdateStateVisual picks a frame and tint, and UpdateCaptionVisual lays out the label. _GuiInput
 * tracks press and hover, and a left-button release inside the bounds runs TriggerClick.
 * TriggerClick updates selection according to CheckMode, applies the toggle targets and emits the
 * signals. The NinePatch, Sprite, Icon and Caption children are looked up by name in _Ready, and
 * each may be missing.
 */
using Godot;
using System;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialButton : Control, IOfficialInteractiveControl
{
    /// <summary>StretchFlag 取值：0 整图，非 0 九宫格。</summary>
    public static class StretchMode { public const int NoStretch = 0; }
    public static class Stretch { public const int NineSlice = 3; }
    public static class StretchFlagEnum { public const int NoBorder = 0; public const int AcrossQuad = 3; }

    /// <summary>CheckMode 取值：0 普通按钮，1 点击切换选中，2 点击只选中（同 SelectionGroup 互斥）。</summary>
    public static class OfficialCheckMode { public const int CheckButton = 1; public const int RadioButton = 2; }
    public static class CheckModeEnum { public const int DockButton = 2; }
    public static class ToggleMode { public const int ButtonPressed = 2; }
    public static class CheckStateEnum { public const int None = 0; }

    public bool BlocksRightClickClose => true;

    [Export]
    public string[] FramePaths
    {
        get => _framePaths;
        // There is no equality check, so assigning even the same array forces a full texture
        // reload; a null value becomes an empty array. While hidden, only _visualLoaded is
        // cleared, and the reload happens when the visibility notification fires.
        set
        {
            _framePaths = value ?? Array.Empty<string>();
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                RefreshAll();
        }
    }

    private string[] _framePaths = Array.Empty<string>();

    [Export]
    public int StretchFlag
    {
        get => _stretchFlag;
        set
        {
            // Only UpdateStateVisual runs here, using the frames already loaded; clearing
            // _visualLoaded still makes the next show do a full reload.
            if (_stretchFlag == value)
                return;
            _stretchFlag = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                UpdateStateVisual();
        }
    }
    private int _stretchFlag;

    [Export]
    public Vector4I PatchMargins
    {
        get => _patchMargins;
        set
        {
            if (_patchMargins == value)
                return;
            _patchMargins = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                UpdateStateVisual();
        }
    }

    private Vector4I _patchMargins = Vector4I.Zero;
    /// <summary>
    /// TileCenter and SourceOffset are plain auto-properties, so a runtime change shows only on the
    /// next state or full refresh.
    /// </summary>
    [Export] public bool TileCenter { get; set; }
    [Export] public Vector2 SourceOffset { get; set; } = Vector2.Zero;
    private string[] _iconFramePaths = Array.Empty<string>();

    [Export]
    public string[] IconFramePaths
    {
        get => _iconFramePaths;
        set
        {
            _iconFramePaths = value ?? Array.Empty<string>();
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                RefreshAll();
        }
    }
    [Export] public int CheckMode { get; set; }
    /// <summary>
    /// Exclusion is by exact string match among direct siblings under the same parent; an empty
    /// group deselects nobody.
    /// </summary>
    [Export] public string SelectionGroup { get; set; } = "";
    /// <summary>
    /// Pipe-separated node paths relative to the parent, where a leading '!' inverts the target.
    /// For example, "PanelA|!PanelB" shows PanelA and hides PanelB while selected.
    /// </summary>
    [Export] public string ToggleTargets { get; set; } = "";

    [Export]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;
            _isSelected = value;
            // This refreshes even while hidden, unlike the frame setters. It neither emits
            // ToggledState nor applies toggle targets; only TriggerClick does.
            if (IsNodeReady() && !_inRefresh)
                UpdateStateVisual();
        }
    }
    private bool _isSelected;

    [Export]
    public bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            if (_isDisabled == value)
                return;
            _isDisabled = value;
            // Clearing _pressed means a press held while the button becomes disabled cannot
            // complete a click.
            if (_isDisabled)
                _pressed = false;
            if (IsNodeReady() && !_inRefresh)
                UpdateStateVisual();
        }
    }
    private bool _isDisabled;

    [Export]
    public int AlphaByte
    {
        get => _alphaByte;
        set
        {
            if (_alphaByte == value)
                return;
            // RefreshAll clamps the value to 0..255 and applies it to the whole control's
            // Modulate, so 128 gives an alpha of about 0.502.
            _alphaByte = value;
            _visualLoaded = false;
            if (IsNodeReady() && !_inRefresh && Visible)
                RefreshAll();
        }
    }
    private int _alphaByte = 255;

    [Export]
    public string CaptionText
    {
        get => _captionText;
        set
        {
            // Null is normalised to "" before the ordinal comparison, so switching between null
            // and "" causes no relayout.
            var next = value ?? "";
            if (string.Equals(_captionText, next, StringComparison.Ordinal))
                return;
            _captionText = next;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private string _captionText = "";

    /// <summary>
    /// Read on each caption update; call RefreshFont after changing it or FontSpace, since neither
    /// setter triggers a relayout.
    /// </summary>
    [Export] public string FontPath { get; set; } = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";

    [Export]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            if (_fontSize == value)
                return;
            _fontSize = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private int _fontSize = 16;
    [Export] public int FontSpace { get; set; }
    [Export] public Vector2 CaptionOffset { get; set; } = Vector2.Zero;
    [Export] public int CaptionAlign { get; set; }

    [Export]
    public int ColorRgb
    {
        get => _colorRgb;
        set
        {
            if (_colorRgb == value)
                return;
            _colorRgb = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private int _colorRgb = 0xffffff;
    /// <summary>
    /// For ColorEnterRgb, ColorCheckRgb and ColorDisableRgb, 0 means unset and UpdateCaptionVisual
    /// falls back to ColorRgb; a value of 0 therefore never acts as an override.
    /// </summary>
    [Export] public int ColorEnterRgb { get; set; }
    [Export] public int ColorCheckRgb { get; set; }
    [Export] public int ColorDisableRgb { get; set; }

    [Export]
    public int EdgeColorRgb
    {
        get => _edgeColorRgb;
        set
        {
            if (_edgeColorRgb == value)
                return;
            _edgeColorRgb = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private int _edgeColorRgb = 0xffffff;
    [Export] public int EdgeColorEnterRgb { get; set; }
    [Export] public int EdgeColorCheckRgb { get; set; } = 0xffffff;

    [Export]
    public int EdgeLen
    {
        get => _edgeLen;
        set
        {
            if (_edgeLen == value)
                return;
            _edgeLen = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private int _edgeLen;

    [Export]
    public int EdgeLenCheck
    {
        get => _edgeLenCheck;
        set
        {
            if (_edgeLenCheck == value)
                return;
            _edgeLenCheck = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    /// <summary>
    /// -1 means unset; selected buttons then use EdgeLen for the outline.
    /// </summary>
    private int _edgeLenCheck = -1;

    [Export]
    public bool ClipCaption
    {
        get => _clipCaption;
        set
        {
            if (_clipCaption == value)
                return;
            _clipCaption = value;
            if (IsNodeReady() && !_inRefresh)
                UpdateCaptionVisual();
        }
    }
    private bool _clipCaption;

    [Export]
    public string ClickSfxEvent { get; set; } = "ui/ui/ui_button_click";

    /// <summary>
    /// When set, an unselected hovered button shows frame 0 with a 1.45 brightening, bypassing
    /// OfficialButtonFrames.Select.
    /// </summary>
    [Export] public bool DistinctHoverWhenUnselected { get; set; }

    private NinePatchRect? _ninePatch;
    private TextureRect? _sprite;
    private TextureRect? _icon;
    private Label? _caption;
    private LabelSettings? _labelSettings;
    /// <summary>
    /// These are the textures loaded from FramePaths. _currentFrame keeps the last index used,
    /// which is reused when Select returns null.
    /// </summary>
    private ImageTexture[] _frames = Array.Empty<ImageTexture>();
    private int _currentFrame;
    private bool _hovered;
    private bool _pressed;
    /// <summary>
    /// _visualLoaded false means the textures must be reloaded when the button is next shown.
    /// _inRefresh blocks setters and nested calls from re-entering RefreshAll while it runs.
    /// </summary>
    private bool _visualLoaded;
    private bool _inRefresh;

    /// <summary>
    /// Activated fires on every enabled click, even on an already selected radio-mode button.
    /// ToggledState fires only when a click changes the selection.
    /// </summary>
    [Signal] public delegate void ActivatedEventHandler();
    [Signal] public delegate void ToggledStateEventHandler(bool selected);

    public override void _Ready()
    {
        _ninePatch = GetNodeOrNull<NinePatchRect>("NinePatch");
        _sprite = GetNodeOrNull<TextureRect>("Sprite");
        _icon = GetNodeOrNull<TextureRect>("Icon");
        _caption = GetNodeOrNull<Label>("Caption");
        // Stop keeps clicks from reaching controls underneath, while scroll-wheel events still
        // pass through to ancestors.
        MouseFilter = MouseFilterEnum.Stop;
        MouseForcePassScrollEvents = true;
        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
        // Hidden buttons skip loading here; _Notification loads them when they become visible.
        if (Visible)
            RefreshAll();
    }

    public void SetFrames(string[] framePaths)
    {
        // Unlike the FramePaths setter, this empties _frames at once. Any state update before the
        // next RefreshAll therefore finds no frame and hides both the sprite and the nine-patch.
        _framePaths = framePaths ?? Array.Empty<string>();
        _frames = Array.Empty<ImageTexture>();
        _visualLoaded = false;
        if (Visible && IsNodeReady())
            RefreshAll();
    }

    /// <summary>
    /// There is no equality or readiness check; before _Ready the Caption reference is null, so
    /// nothing is drawn until a later update.
    /// </summary>
    public void SetCaption(string caption)
    {
        _captionText = caption ?? "";
        UpdateCaptionVisual();
    }

    /// <summary>
    /// Unlike the property setters, these call UpdateStateVisual without checking readiness or
    /// _inRefresh; UpdateStateVisual tolerates missing children.
    /// </summary>
    public void SetDisabledState(bool disabled)
    {
        if (_isDisabled == disabled)
            return;
        _isDisabled = disabled;
        if (disabled)
            _pressed = false;
        UpdateStateVisual();
    }

    public void SetSelectedState(bool selected)
    {
        if (_isSelected == selected)
            return;
        _isSelected = selected;
        UpdateStateVisual();
    }

    /// <summary>
    /// Callable from code as well as from _GuiInput, but only the _GuiInput path plays the click
    /// sound. Mode 1 flips the selection, and mode 2 selects once and clears peers.
    /// </summary>
    public void TriggerClick()
    {
        if (IsDisabled)
            return;
        if (CheckMode == 1)
        {
            _isSelected = !_isSelected;
            ApplyToggleTargets();
            EmitSignal(SignalName.ToggledState, _isSelected);
        }
        else if (CheckMode == 2 && !_isSelected)
        {
            _isSelected = true;
            if (!string.IsNullOrEmpty(SelectionGroup) && GetParent() != null)
            {
                foreach (var child in GetParent().GetChildren())
                {
                    // Peers are cleared through SetSelectedState, so they emit no ToggledState and
                    // their own toggle targets are not updated.
                    if (child is OfficialButton peer && peer != this && peer.SelectionGroup == SelectionGroup)
                        peer.SetSelectedState(false);
                }
            }

            ApplyToggleTargets();
            EmitSignal(SignalName.ToggledState, true);
        }
        UpdateStateVisual();
        EmitSignal(SignalName.Activated);
    }

    private void ApplyToggleTargets()
    {
        if (string.IsNullOrEmpty(ToggleTargets) || GetParent() == null)
            return;
        var parent = GetParent();
        // For example, "A||!B" yields two entries, "A" and "!B", because empty entries are
        // dropped.
        foreach (var raw in ToggleTargets.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var invert = raw.StartsWith('!');
            var path = invert ? raw[1..] : raw;
            // Each path is resolved relative to the parent; missing nodes and nodes that are not a
            // CanvasItem are skipped.
            if (parent.GetNodeOrNull(path) is CanvasItem target)
                target.Visible = invert ? !_isSelected : _isSelected;
        }
    }

    public void RefreshVisual() => RefreshAll();

    public void RefreshAll()
    {
        if (_inRefresh)
            return;
        // The finally block resets the guard even if loading throws, so later refreshes are not
        // blocked for good.
        _inRefresh = true;
        try
        {
            var modulate = Colors.White;
            modulate.A = Math.Clamp(AlphaByte, 0, 255) / 255f;
            Modulate = modulate;
            _frames = OfficialKitAssets.GetFrames(FramePaths);
            _visualLoaded = true;

            if (_icon is not null)
            {
                var icon = OfficialKitAssets.GetFrames(IconFramePaths);
                // The icon is hidden when IconFramePaths yields no texture. Otherwise it takes the
                // texture's size and is centred on the current Size; for example, a 20x20 icon on
                // a 64x32 button sits at (22,6). Resize notifications do not move it.
                _icon.Visible = icon.Length > 0 && icon[0] is not null;
                if (_icon.Visible)
                {
                    _icon.Texture = icon[0];
                    var iconSize = icon[0].GetSize();
                    _icon.Size = iconSize;
                    _icon.Position = new Vector2((Size.X - iconSize.X) * 0.5f, (Size.Y - iconSize.Y) * 0.5f);
                }
            }

            UpdateStateVisual();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private void OnMouseEntered() { _hovered = true; UpdateStateVisual(); }
    /// <summary>
    /// Leaving clears _pressed, so a release outside the button finds no press and does not click.
    /// </summary>
    private void OnMouseExited() { _hovered = false; _pressed = false; UpdateStateVisual(); }

    public override void _GuiInput(InputEvent @event)
    {
        if (IsDisabled) return;
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse)
        {
            if (mouse.Pressed)
            {
                _pressed = true;
                UpdateStateVisual();
                AcceptEvent();
            }
            else if (_pressed)
            {
                _pressed = false;
                // The hit rectangle is shifted by SourceOffset. With an offset of (4,0) and a size
                // of 100x40, releases at x from 4 to 104 count.
                var inside = new Rect2(SourceOffset, Size).HasPoint(mouse.Position);
                UpdateStateVisual();
                if (inside)
                {
                    // No sound plays for an already selected radio-mode button, though
                    // TriggerClick still runs and emits Activated.
                    if (!string.IsNullOrEmpty(ClickSfxEvent)
                        && !(CheckMode == 2 && IsSelected))
                    {
                        SfxManager.Instance?.PlayOfficialEvent(ClickSfxEvent);
                    }
                    TriggerClick();
                }
                AcceptEvent();
            }
        }
    }

    private OfficialButtonState CurrentButtonState()
    {
        // Disabled takes priority over everything else, and Pressed needs hover as well.
        if (IsDisabled) return OfficialButtonState.Disabled;
        if (_pressed && _hovered) return OfficialButtonState.Pressed;
        if (_hovered) return OfficialButtonState.Hover;
        return OfficialButtonState.Normal;
    }

    private int ResolveFrameIndex()
    {
        // With no frames the method returns 0; the caller guards n > 0 before indexing.
        int n = _frames.Length;
        if (n <= 0) return 0;
        bool sel = IsSelected;
        if (DistinctHoverWhenUnselected && !sel
            && CurrentButtonState() == OfficialButtonState.Hover)
        {
            _currentFrame = 0;
            return 0;
        }
        // The Select result is clamped to a valid index, so 5 with four frames becomes 3.
        var selected = OfficialButtonFrames.Select(n, CurrentButtonState(), sel);
        if (selected is not null)
            _currentFrame = Math.Clamp(selected.Value, 0, n - 1);
        else
            _currentFrame = Math.Clamp(_currentFrame, 0, n - 1);
        return _currentFrame;
    }

    private void UpdateStateVisual()
    {
        var state = CurrentButtonState();
        bool sel = IsSelected;
        int n = _frames.Length;
        var frame = n > 0 ? _frames[ResolveFrameIndex()] : null;
        // Each tint flag applies only for certain frame counts. Unselected buttons are tinted as
        // disabled below 4 frames, as pressed below 2 and as hover below 3. Selected buttons are
        // tinted as disabled below 4 frames when n≤4 and below 8 otherwise, as pressed below 2 or
        // 6 on the same split, and as hover whenever n<7. So a disabled unselected 3-frame button
        // is tinted, while a 4-frame one is not.
        bool patch = StretchFlag != 0 && frame is not null;
        bool disabled = state == OfficialButtonState.Disabled
            && (sel ? (n <= 4 ? n < 4 : n < 8) : n < 4);
        bool pressed = state == OfficialButtonState.Pressed
            && (sel ? (n <= 4 ? n < 2 : n < 6) : n < 2);
        bool hover = state == OfficialButtonState.Hover
            && (sel ? (n <= 4 || n < 7) : n < 3);

        var modulate = Colors.White;
        if (disabled)
            modulate = OfficialKitAssets.Rgb(0x76767a);
        else if (pressed)
            modulate = OfficialKitAssets.Rgb(0xdcdce6);
        else if (DistinctHoverWhenUnselected && !sel && state == OfficialButtonState.Hover)
            modulate = Colors.White * 1.45f;
        else if (hover)
            modulate = Colors.White * 1.24f;
        // Multiplying White by 1.24 or 1.45 also scales alpha, so alpha is reset here; overall
        // transparency comes from AlphaByte through Modulate.
        modulate.A = 1f;

        // The offset follows the pressed tint flag, not the raw state, so buttons whose frame
        // count disables that tint do not shift.
        var pressOffset = pressed ? OfficialSkinPresets.Vec(1f, 1f) : Vector2.Zero;

        if (_ninePatch is not null)
        {
            _ninePatch.Visible = patch;
            if (patch)
            {
                _ninePatch.Texture = frame;
                _ninePatch.SelfModulate = modulate;
                var axis = TileCenter ? NinePatchRect.AxisStretchMode.Tile : NinePatchRect.AxisStretchMode.Stretch;
                _ninePatch.AxisStretchHorizontal = axis;
                _ninePatch.AxisStretchVertical = axis;
                _ninePatch.Position = pressOffset;
                ApplyNinePatchGeometry();
            }
        }

        if (_sprite is not null)
        {
            _sprite.Visible = !patch && frame is not null;
            if (_sprite.Visible)
            {
                _sprite.Texture = frame;
                _sprite.SelfModulate = modulate;
                _sprite.Position = SourceOffset + pressOffset;
                // The sprite fills the control when it has a size and no SourceOffset; otherwise
                // it uses the texture's own size. frame is non-null here because Visible requires
                // it.
                _sprite.Size = Size.X > 0f && Size.Y > 0f && SourceOffset == Vector2.Zero
                    ? Size
                    : frame!.GetSize();
            }
        }

        UpdateCaptionVisual();
    }

    public void RefreshFont()
    {
        if (IsNodeReady())
            UpdateCaptionVisual();
    }

    private void UpdateCaptionVisual()
    {
        if (_caption is null)
            return;
        // An empty caption hides the label and skips all styling.
        bool has = !string.IsNullOrEmpty(CaptionText);
        _caption.Visible = has;
        if (!has)
            return;

        _labelSettings ??= new LabelSettings();
        _labelSettings.Font = OfficialKitAssets.GetSpacedFont(FontPath, FontSpace);
        // The font size is raised to at least 8.
        _labelSettings.FontSize = Math.Max(8, FontSize);
        int rgb = ColorRgb;
        // Text colour priority runs disabled, then selected, then hover or pressed, then ColorRgb.
        // The edge colour has no disabled variant.
        if (IsDisabled && ColorDisableRgb != 0)
            rgb = ColorDisableRgb;
        else if (IsSelected && ColorCheckRgb != 0)
            rgb = ColorCheckRgb;
        else if ((_hovered || _pressed) && ColorEnterRgb != 0)
            rgb = ColorEnterRgb;
        int edgeRgb = EdgeColorRgb;
        if (IsSelected && EdgeColorCheckRgb != 0)
            edgeRgb = EdgeColorCheckRgb;
        else if ((_hovered || _pressed) && EdgeColorEnterRgb != 0)
            edgeRgb = EdgeColorEnterRgb;
        int outline = IsSelected && EdgeLenCheck >= 0 ? EdgeLenCheck : EdgeLen;
        _labelSettings.FontColor = OfficialKitAssets.Rgb(rgb);
        _labelSettings.OutlineSize = Math.Max(0, outline);
        _labelSettings.OutlineColor = OfficialKitAssets.Rgb(edgeRgb);
        _caption.LabelSettings = _labelSettings;
        _caption.Text = CaptionText;
        _caption.HorizontalAlignment = HorizontalAlignment.Left;
        _caption.VerticalAlignment = VerticalAlignment.Top;
        _caption.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;

        var textSize = _caption.GetMinimumSize();
        // If the label reports a zero size, the text is measured directly with the font at the
        // same size.
        if (textSize.X <= 0f || textSize.Y <= 0f)
        {
            var fontForSize = _labelSettings.Font;
            if (fontForSize is not null)
            {
                textSize = fontForSize.GetStringSize(
                    CaptionText,
                    HorizontalAlignment.Left,
                    -1f,
                    _labelSettings.FontSize);
            }
        }
        // With a width of at least 36 and no horizontal CaptionOffset, the width is fitted to
        // Size.X minus twice the margin, where the margin is 3 below 56 wide and 8 above. For
        // example, 95-wide text on a 100-wide button is cut to 84 with an ellipsis. With
        // ClipCaption and an offset of 10, the reserve is 16 instead.
        float captionMargin = Size.X < 56f ? 3f : 8f;
        bool horizontalFit = Size.X >= 36f && CaptionOffset.X == 0f;
        float captionWidth = textSize.X;
        if ((ClipCaption || horizontalFit) && Size.X > 16f)
        {
            float reserve = horizontalFit ? captionMargin * 2f : Math.Abs(CaptionOffset.X) + 6f;
            float maxWidth = Math.Max(8f, Size.X - reserve);
            if (captionWidth > maxWidth)
            {
                captionWidth = maxWidth;
                _caption.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            }
        }
        _caption.Size = OfficialSkinPresets.Vec(captionWidth, textSize.Y);
        // All sizes and offsets are truncated to int before placement.
        var captionPos = OfficialButtonCaptionLayout.Place(
            ((int)Size.X, (int)Size.Y),
            (0, 0, (int)captionWidth, (int)textSize.Y),
            ((int)CaptionOffset.X, (int)CaptionOffset.Y),
            CaptionAlign,
            CurrentButtonState(),
            CheckMode != 0,
            IsSelected,
            StretchFlag != 0);
        float drawX = captionPos.X;
        if (horizontalFit)
        {
            // The x position is clamped into [margin, width - caption - margin]. On a 100-wide
            // button with an 84-wide caption and a margin of 8, maxX is 8, so drawX is 8.
            float maxX = Math.Max(captionMargin, Size.X - captionWidth - captionMargin);
            drawX = Mathf.Clamp(drawX, captionMargin, maxX);
        }
        _caption.Position = OfficialSkinPresets.Vec(drawX, captionPos.Y);
    }

    private void ApplyNinePatchGeometry()
    {
        // Margins are clamped against the current Size, and the rect is resized to match; resize
        // notifications call this again.
        var margins = OfficialKitAssets.ClampPatchMargins(PatchMargins, Size);
        _ninePatch!.PatchMarginLeft = margins.X;
        _ninePatch.PatchMarginTop = margins.Y;
        _ninePatch.PatchMarginRight = margins.Z;
        _ninePatch.PatchMarginBottom = margins.W;
        _ninePatch.Size = Size;
    }

    public override void _Notification(int what)
    {
        // The visibility branch reloads only when textures are stale. The resize branch refits the
        // nine-patch and the caption but leaves the sprite and the icon alone.
        if (what == NotificationVisibilityChanged && Visible && !_visualLoaded && IsNodeReady())
            RefreshAll();
        else if (what == NotificationResized)
        {
            if (_ninePatch is not null && _ninePatch.Visible)
                ApplyNinePatchGeometry();
            UpdateCaptionVisual();
        }
    }
}
