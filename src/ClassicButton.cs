/*
 * Draws a pixel-art button whose background is one frame of a multi-frame sprite asset, stretched
 * through a nine-patch, with an optional centred text label on top. _Ready creates the nine-patch
 * and label children and then calls Load. Load maps the path either to a native role (from a fixed
 * table or a settings lookup) or to a plain asset, then sizes the control and sets the patch
 * margins. Mouse input and enter/exit notifications set the pressed and hover flags, and every
 * change ends in ApplyState, which picks the frame to show. Load writes to _patch, so it only
 * works once _Ready has run.
 */
using Godot;
using DORSAREN.Client;

/// <summary>
/// 经典按钮（was 精灵）—— 对齐 xyq-pixso「副按钮_小_4帧 / 方块小按钮」
/// 用法：
///   var btn = new ClassicButton { WasPath = "res://client/assets/经典风格/按钮/副按钮_小_4帧.was",
///                                 Label = "出售",
///                                 CustomMinimumSize = new Vector2(74, 28) };
///   parent.AddChild(btn);
/// 4 态：Idle/Down/Hover/Disabled；Selected 是额外的"持续高亮"（如清除按钮 yes/no、Pin 弹窗 noborder）
/// </summary>
public partial class ClassicButton : Control
{
    [Export] public string WasPath { get; set; } = "";
    private string _text = "";
    /// <summary>
    /// The setter only updates an existing label node. That node is created in _Ready only when
    /// Label is already non-empty, so giving text to a button that started without a label shows
    /// nothing.
    /// </summary>
    [Export] public string Label
    {
        get => _text;
        set
        {
            _text = value;
            if (_labelNode != null) _labelNode.Text = value;
        }
    }
    /// <summary>
    /// A value of -1 lets Load compute the margins itself. A value of 0 or more puts that same
    /// margin on all four sides. Native roles ignore it.
    /// </summary>
    [Export] public int BgPatchMargin { get; set; } = -1;
    [Export]
    public bool Disabled
    {
        get => _disabled;
        set { _disabled = value; ApplyState(); }
    }
    [Export] public bool Toggleable { get; set; }
    [Export]
    public bool Selected
    {
        get => _selected;
        set { _selected = value; ApplyState(); }
    }
    /// <summary>
    /// For non-native assets, this frame index replaces the default Selected frame 4 when it is 0
    /// or more.
    /// </summary>
    [Export] public int SelectedFrameOverride { get; set; } = -1;

    public event System.Action OnClick;
    public event System.Action<bool> OnToggle;

    private bool _disabled;
    private string _nativeRole;
    private bool _selected;
    private const int PAD_H = 8;
    private const int PAD_V = 4;

    /// <summary>
    /// In the non-native path these values are also the frame indices, so a 4-frame asset has no
    /// Selected frame of its own.
    /// </summary>
    public enum ButtonState { Idle = 0, Down = 1, Hover = 2, Disabled = 3, Selected = 4 }

    private ClassicAssetLoader.WasAsset _asset;
    private ButtonState _state = ButtonState.Idle;
    private NinePatchRect _patch;
    private Label _labelNode;
    private bool _hover;
    private bool _pressed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        TextureFilter = CanvasItem.TextureFilterEnum.Nearest;

        _patch = new NinePatchRect { MouseFilter = MouseFilterEnum.Ignore };
        _patch.SetAnchorsPreset(LayoutPreset.FullRect);
        _patch.AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch;
        _patch.AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch;
        AddChild(_patch);

        if (!string.IsNullOrEmpty(Label))
        {
            _labelNode = new Label
            {
                Text = Label,
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _labelNode.SetAnchorsPreset(LayoutPreset.FullRect);
            _labelNode.AddThemeColorOverride("font_color", ClassicColorRules.BTN_TEXT);
            ClassicFontRegistry.ApplyFont(_labelNode, ClassicFontRegistry.下拉字体);
            // When no custom font is registered, the font override just applied is removed again,
            // so the label falls back to the theme font.
            if (FontRegistry.CustomFont == null)
                _labelNode.RemoveThemeFontOverride("font");
            AddChild(_labelNode);
        }

        // Load runs after the label exists, because it measures the label's minimum size to size
        // the button.
        Load(WasPath);
    }

    public void Load(string wasPath)
    {
        if (string.IsNullOrEmpty(wasPath)) return;
        _nativeRole = ResolveNativeRole(wasPath);
        // A native role swaps the given path for the template's own path for that role.
        WasPath = _nativeRole == null ? wasPath : ClassicPanelTemplate.NativeClassicPath(_nativeRole);
        _asset = ClassicAssetLoader.LoadWas(WasPath);
        // An invalid asset returns early, leaving no texture and CustomMinimumSize unchanged.
        if (!_asset.Valid) return;

        // Example: a label measuring 28x14 on a 28-pixel-high asset gives a width of max(28+16,
        // 30) = 44 and a height of max(14+8, 28) = 28.
        if (CustomMinimumSize == Vector2.Zero)
        {
            if (_labelNode != null && !string.IsNullOrEmpty(Label))
            {
                var lblSize = _labelNode.GetMinimumSize();
                CustomMinimumSize = new Vector2(Mathf.Max(lblSize.X + PAD_H * 2, 30),
                                                Mathf.Max(lblSize.Y + PAD_V * 2, _asset.Height));
            }
            else
            {
                CustomMinimumSize = new Vector2(_asset.Width, _asset.Height);
            }
        }
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        int patchH, patchV;
        if (_nativeRole != null)
        {
            var margins = ClassicPanelTemplate.NativeClassicMargins(_nativeRole);
            _patch.PatchMarginLeft = margins.X;
            _patch.PatchMarginTop = margins.Y;
            _patch.PatchMarginRight = margins.Z;
            _patch.PatchMarginBottom = margins.W;
            patchH = margins.X;
            patchV = margins.Y;
            SetMeta("native_classic_role", _nativeRole);
            SetMeta("official_asset_id", ClassicPanelTemplate.NativeClassicAsset(_nativeRole).GetProperty("id").GetString());
        }
        else
        {
            if (BgPatchMargin >= 0)
            {
                patchH = BgPatchMargin;
                patchV = BgPatchMargin;
            }
            else
            {
                // Example: a 120x20 asset gives patchH = min(50, 30) = 30 and patchV = min(4, 5) =
                // 4, which drops to 2 because the height is under 30. For a 44x20 button, patchH
                // is clamped to min(30, max(2, 20)) = 20 and patchV stays 2. This keeps the
                // opposite margins from exceeding the button size.
                patchH = Mathf.Min(50, _asset.Width / 4);
                patchV = Mathf.Min(4, _asset.Height / 4);
                if (_asset.Height < 30) patchV = 2;
                int minBtnW = (int)CustomMinimumSize.X;
                int minBtnH = (int)CustomMinimumSize.Y;
                patchH = Mathf.Min(patchH, Mathf.Max(2, (minBtnW - 4) / 2));
                patchV = Mathf.Min(patchV, Mathf.Max(1, (minBtnH - 2) / 2));
            }
            _patch.PatchMarginLeft = patchH;
            _patch.PatchMarginRight = patchH;
            _patch.PatchMarginTop = patchV;
            _patch.PatchMarginBottom = patchV;
        }

        // Frame 0 is set as a starting texture before ApplyState chooses the frame for the current
        // state.
        _patch.Texture = _asset.Frames[0, 0];
        GameLog.D($"[ClassicButton] {wasPath} · was={_asset.Width}x{_asset.Height} frame={_asset.FrameNum} · sized={CustomMinimumSize} · patchMargin={patchH}(H)/{patchV}(V){(BgPatchMargin >= 0 ? " (explicit)" : " (auto)")}");
        ApplyState();
    }

    /// <summary>
    /// The fixed table is checked first. Otherwise the settings assets are scanned for one whose
    /// resource equals the path and whose family is "vbutton", and that asset's key is returned. A
    /// null result means the button uses the plain, non-native path.
    /// </summary>
    private static string ResolveNativeRole(string path)
    {
        string role = path switch
        {
            "res://client/assets/经典风格/按钮/主按钮_长_4帧.was" => "primary",
            "res://client/assets/经典风格/按钮/副按钮_小_4帧.was" => "tab",
            "res://client/assets/经典风格/按钮/方块小按钮.was" => "square",
            "res://client/assets/经典风格/按钮/关闭X_4帧.was" => "close",
            _ => null,
        };
        if (role != null) return role;
        foreach (var item in ClassicPanelTemplate.NativeClassicSettings.GetProperty("assets").EnumerateObject())
        {
            if (item.Value.GetProperty("resource").GetString() == path
                && item.Value.GetProperty("family").GetString() == "vbutton")
                return item.Name;
        }
        return null;
    }

    /// <summary>
    /// The priority is Disabled, then Selected (only if Toggleable), then pressed, then hover, then
    /// Idle, so a disabled button never shows hover or press.
    /// </summary>
    private void ComputeState()
    {
        if (Disabled) { _state = ButtonState.Disabled; return; }
        if (Selected && Toggleable) { _state = ButtonState.Selected; return; }
        if (_pressed) { _state = ButtonState.Down; return; }
        if (_hover) { _state = ButtonState.Hover; return; }
        _state = ButtonState.Idle;
    }

    private void ApplyState()
    {
        ComputeState();
        if (_labelNode != null)
        {
            // The label shifts one pixel right and down while pressed, or while a native toggle is
            // selected. Setting all four offsets moves the full-rect label without resizing it.
            int labelOffset = _state == ButtonState.Down || (_nativeRole != null && Selected && Toggleable) ? 1 : 0;
            _labelNode.OffsetLeft = labelOffset;
            _labelNode.OffsetTop = labelOffset;
            _labelNode.OffsetRight = labelOffset;
            _labelNode.OffsetBottom = labelOffset;
        }
        if (_asset == null || !_asset.Valid || _patch == null) return;
        if (_nativeRole != null)
        {
            // For native roles, the pressed look requires the pointer to also be hovering.
            OfficialButtonState nativeState = Disabled ? OfficialButtonState.Disabled
                : _pressed && _hover ? OfficialButtonState.Pressed
                : _hover ? OfficialButtonState.Hover
                : OfficialButtonState.Normal;
            // If Select returns no index, the previous texture stays in place.
            int? frameIndex = OfficialButtonFrames.Select(_asset.FrameNum, nativeState, Selected && Toggleable);
            if (frameIndex.HasValue) _patch.Texture = _asset.Frames[0, frameIndex.Value];
            _patch.Modulate = Colors.White;
            return;
        }
        int frame = (int)_state;
        if (_state == ButtonState.Selected && SelectedFrameOverride >= 0)
            frame = SelectedFrameOverride;
        // When the asset has no frame for the state, frame 0 is tinted instead. For example, a
        // one-frame asset in Hover draws frame 0 at 1.15 brightness.
        if (frame >= _asset.FrameNum)
        {
            _patch.Texture = _asset.Frames[0, 0];
            _patch.Modulate = StateToModulate(_state);
        }
        else
        {
            _patch.Texture = _asset.Frames[0, frame];
            _patch.Modulate = Colors.White;
        }
    }

    /// <summary>
    /// Channel values above 1 brighten the texture, and values below 1 darken it.
    /// </summary>
    private static Color StateToModulate(ButtonState s) => s switch
    {
        ButtonState.Idle     => Colors.White,
        ButtonState.Hover    => new Color(1.15f, 1.15f, 1.15f, 1.0f),
        ButtonState.Down     => new Color(0.7f, 0.7f, 0.7f, 1.0f),
        ButtonState.Disabled => new Color(0.5f, 0.5f, 0.5f, 1.0f),
        ButtonState.Selected => new Color(1.3f, 1.2f, 1.0f, 1.0f),
        _ => Colors.White,
    };

    public override void _GuiInput(InputEvent @event)
    {
        if (Disabled) return;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                _pressed = true;
                ApplyState();
            }
            else
            {
                _pressed = false;
                // The toggle flips before OnClick fires, so OnToggle handlers see the new Selected
                // value first.
                if (Toggleable)
                {
                    Selected = !Selected;
                    OnToggle?.Invoke(Selected);
                }
                OnClick?.Invoke();
                ApplyState();
                // Only the release is accepted as handled. The press event is not marked as
                // handled.
                AcceptEvent();
            }
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseEnter)
        {
            _hover = true;
            ApplyState();
        }
        else if (what == NotificationMouseExit)
        {
            _hover = false;
            // Leaving the control also clears the pressed flag, so the Down look does not persist
            // outside the button.
            _pressed = false;
            ApplyState();
        }
    }
}
