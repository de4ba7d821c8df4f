using Godot;
using DORSAREN.UI.OfficialKit;

public partial class IconButton : Control
{
    [Signal]
    public delegate void ButtonClickedEventHandler(string buttonName);

    private readonly OfficialNineSlice _fallbackBg;
    private readonly OfficialNineSlice _fallbackHover;
    private readonly OfficialRichText  _fallbackText;
    private readonly OfficialItemSlot  _spriteSlot;

    private OfficialBadge _badge;

    private bool _disabled;
    private bool _hovering;
    private bool _pressing;
    private bool _flashing;
    private Tween _flashTween;

    // 皮肤贴图模式(SetRuntimeTexture 运行时喂图)
    private bool _useSprite;
    private Texture2D[] _spriteFrames;   // [0]正常 [1]按下 [2]悬停 [3]禁用

    private static float DefaultBtnSize => 40f;

    public string ButtonText { get; private set; }

    /// <summary>hover 提示文案覆盖(不覆盖时用 ButtonText);设置在 _Ready 之前也安全,hover 时读。</summary>
    public string TooltipOverride { get; set; }

    /// <summary>
    /// Builds all four child visuals up front at a 40 by 40 size, with the sprite slot hidden.
    /// ApplyState at the end then shows the fallback slot and letter, because _useSprite is still
    /// false. For example, text "Bag" shows "B", and null or empty text shows "?".
    /// </summary>
    public IconButton(string text)
    {
        ButtonText = text;
        float w = DefaultBtnSize;
        CustomMinimumSize = OfficialSkinPresets.Vec(w, w);
        Size = OfficialSkinPresets.Vec(w, w);
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;

        _fallbackBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FallbackSlotBg");
        _fallbackBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
        _fallbackBg.StretchFlag = 3;
        _fallbackBg.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        _fallbackBg.BlockInput = false;
        OfficialSkinPresets.ApplyBox(_fallbackBg, 0, 0, w, w);
        AddChild(_fallbackBg);

        _fallbackHover = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "FallbackSlotHover");
        _fallbackHover.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
        _fallbackHover.StretchFlag = 3;
        _fallbackHover.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        _fallbackHover.BlockInput = false;
        _fallbackHover.Visible = false;
        OfficialSkinPresets.ApplyBox(_fallbackHover, 0, 0, w, w);
        AddChild(_fallbackHover);

        _fallbackText = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "FallbackLabel");
        _fallbackText.FontSize = 16;
        _fallbackText.SingleLine = true;
        _fallbackText.AlignMode = 1;
        _fallbackText.BoundHeight = w;          // bound = w(Size 居中)
        _fallbackText.VerticalBoundAlign = 1;
        _fallbackText.DefaultColorRgb = 0xF5EED8;
        _fallbackText.EdgeColorRgb = 0x1A120B;
        _fallbackText.EdgeLen = 1;
        _fallbackText.Interactive = false;
        OfficialSkinPresets.ApplyBox(_fallbackText, 0, 0, w, w);
        // Substring(0, 1) takes the first UTF-16 char, so one Chinese label character displays
        // whole.
        _fallbackText.SetContent(string.IsNullOrEmpty(text) ? "?" : text.Substring(0, 1));
        AddChild(_fallbackText);

        _spriteSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "SkinSpriteSlot");
        _spriteSlot.AllowSelect = false;
        _spriteSlot.BkFramePaths = new string[0];
        _spriteSlot.HoverFramePaths = new string[0];
        _spriteSlot.SelectedFramePaths = new string[0];
        _spriteSlot.Visible = false;
        OfficialSkinPresets.ApplyBox(_spriteSlot, 0, 0, w, w);
        AddChild(_spriteSlot);
        _spriteSlot.MouseFilter = MouseFilterEnum.Ignore;   // 设在 AddChild 之后

        ApplyState();
    }

    public override void _Ready()
    {
        // Re-applies Ignore so the sprite slot never absorbs the mouse events that _GuiInput and
        // the hover notifications depend on.
        if (_spriteSlot != null) _spriteSlot.MouseFilter = MouseFilterEnum.Ignore;
        // Skin lookup runs here and can be called again later to re-resolve the look from
        // ButtonText.
        RefreshSkin();

        // 角标: 右上
        _badge = OfficialSkinPresets.InstantiateKit<OfficialBadge>("res://client/scripts/ui/official_kit/OfficialBadge.tscn", "Badge");
        // The badge is keyed by ButtonText. It is seeded with the current count before
        // subscribing, so it is correct even before any Changed event fires.
        _badge.AttachToTopRight(this, OfficialSkinPresets.Vec(3, -3));
        _badge.SetCount(BadgeManager.Get(ButtonText));
        BadgeManager.Changed += OnBadgeChanged;
    }

    public override void _ExitTree()
    {
        // Removes the handler added in _Ready so badge changes no longer reach a button that has
        // left the tree.
        BadgeManager.Changed -= OnBadgeChanged;
        base._ExitTree();
    }

    private void OnBadgeChanged(string key, int count)
    {
        // Only events whose key equals this ButtonText update the badge, and a freed badge is
        // skipped.
        if (key == ButtonText && GodotObject.IsInstanceValid(_badge)) _badge.SetCount(count);
    }

    public void RefreshSkin()
    {
        // 经典皮肤优先:按 ButtonText(=菜单 label,如 "召唤")查 WDF+Hash
        if (HudSkinAtlas.TryGet(ButtonText, out var ic))
        {
            // Everything hinges on the normal-state frame. If it fails to load, the whole skin is
            // abandoned for the fallback below.
            var tex0 = OfficialUiTextureLoader.LoadByWdfHash(ic.Wdf, ic.Hash, 0, 0);   // 正常态
            if (tex0 != null)
            {
                // [0]正常 [1]按下 [2]悬停(第2帧) [3]禁用
                _spriteFrames = new[]
                {
                    tex0,
                    OfficialUiTextureLoader.LoadByWdfHash(ic.Wdf, ic.Hash, 2, 0) ?? tex0,
                    OfficialUiTextureLoader.LoadByWdfHash(ic.Wdf, ic.Hash, 1, 0) ?? tex0,
                    OfficialUiTextureLoader.LoadByWdfHash(ic.Wdf, ic.Hash, 3, 0) ?? tex0,
                };
                _useSprite = true;
                // The button adopts the texture's pixel size instead of the default 40. For
                // example, a 48 by 48 texture makes both the button and the slot box 48 by 48.
                var size = tex0.GetSize();
                CustomMinimumSize = size;
                Size = size;
                if (_spriteSlot != null)
                {
                    _spriteSlot.Visible = true;
                    OfficialSkinPresets.ApplyBox(_spriteSlot, 0, 0, size.X, size.Y);
                    _spriteSlot.MouseFilter = MouseFilterEnum.Ignore;
                }
                GameLog.D($"[IconButton] RefreshSkin · {ButtonText} · 经典 · {ic.Wdf}#0x{ic.Hash:X8} · {_spriteFrames.Length}帧 size={size}");
                ApplyState();
                return;
            }
            GameLog.E($"[IconButton] RefreshSkin · {ButtonText} · 经典 · {ic.Wdf}#0x{ic.Hash:X8} 解码失败 → 官服槽位兜底");
        }

        // 兜底:官服槽位 9-slice(BELRAVEL-OFFICIAL-UI-WF-FORENSICS.md #1.5)+ 首字小字
        _useSprite = false;
        // Clearing the frames and the slot texture guarantees ApplyState takes the fallback branch
        // even if a skin was loaded earlier.
        _spriteFrames = null;
        float w = DefaultBtnSize;
        CustomMinimumSize = OfficialSkinPresets.Vec(w, w);
        Size = OfficialSkinPresets.Vec(w, w);
        if (_spriteSlot != null)
        {
            _spriteSlot.Visible = false;
            _spriteSlot.SetRuntimeTexture(null, 4f);
        }
        GameLog.D($"[IconButton] RefreshSkin · {ButtonText} · 经典未命中/解码失败 · 官服槽位兜底");
        ApplyState();
    }

    /// <summary>
    /// The disabled state is applied immediately, but _pressing and _hovering are left as they are.
    /// </summary>
    public void SetDisabled(bool val) { _disabled = val; ApplyState(); }

    public void SetFlashing(bool val)
    {
        // This guard prevents a second looping tween from stacking on the first when
        // SetFlashing(true) repeats.
        if (_flashing == val) return;
        _flashing = val;
        if (_flashing)
        {
            _flashTween = CreateTween();
            // SetLoops with no count repeats forever. Each cycle fades alpha to 0.3 and back to
            // 1.0 over 0.2 seconds.
            _flashTween.SetLoops();
            _flashTween.TweenProperty(this, "modulate:a", 0.3f, 0.10f);
            _flashTween.TweenProperty(this, "modulate:a", 1.0f, 0.10f);
        }
        else
        {
            _flashTween?.Kill();
            _flashTween = null;
            // Full opacity is restored explicitly because Kill can stop the tween mid-fade,
            // leaving alpha anywhere down to 0.3.
            Modulate = OfficialKitAssets.Rgb(0xFFFFFF);
        }
    }

    /// <summary>
    /// Every state change funnels through here, and the visuals are recomputed from _disabled,
    /// _pressing and _hovering on each call.
    /// </summary>
    private void ApplyState()
    {
        if (_useSprite)
        {
            // 皮肤贴图态:按状态换帧;底图/悬停框/文字隐藏
            if (_fallbackBg != null) _fallbackBg.Visible = false;
            if (_fallbackHover != null) _fallbackHover.Visible = false;
            if (_fallbackText != null) _fallbackText.Visible = false;
            // Priority is disabled, then pressed, then hovered, then normal. For example, hovering
            // while pressing gives 1, and disabled while hovering gives 3.
            int idx = _disabled ? 3 : (_pressing ? 1 : (_hovering ? 2 : 0));  // 悬停=第2帧(规格)
            if (_spriteSlot != null && _spriteFrames != null)
            {
                _spriteSlot.Visible = true;
                // A null entry would fall back to the normal frame, although RefreshSkin already
                // substitutes tex0 for any missing frame.
                _spriteSlot.SetRuntimeTexture(_spriteFrames[idx] ?? _spriteFrames[0], 0f);
                float pd = _pressing ? 1f : 0f;
                // The sprite shifts 1 pixel right and down while pressed as press feedback, then
                // returns to 0,0.
                _spriteSlot.Position = OfficialSkinPresets.Vec(pd, pd);
            }
            SelfModulate = OfficialKitAssets.Rgb(0xFFFFFF);
            return;
        }
        if (_fallbackBg != null)
        {
            _fallbackBg.Visible = true;
            // When disabled, the slot background drops to alpha 110 of 255.
            _fallbackBg.AlphaByte = _disabled ? 110 : 255;
            _fallbackBg.RefreshVisual();
        }
        if (_fallbackHover != null)
        {
            // The hover frame shows for both hover and press, but never while disabled.
            _fallbackHover.Visible = !_disabled && (_hovering || _pressing);
            if (_fallbackHover.Visible) _fallbackHover.RefreshVisual();
        }
        if (_fallbackText != null)
        {
            _fallbackText.Visible = true;
            // Text colour is grey when disabled, gold on hover and cream otherwise. Pressing alone
            // does not change it.
            _fallbackText.DefaultColorRgb = _disabled ? 0x8A847C : (_hovering ? 0xFFD966 : 0xF5EED8);
            _fallbackText.RefreshText();
        }
        // When disabled, self-modulate alpha is 77, about 30 percent.
        SelfModulate = OfficialKitAssets.Rgb(0xFFFFFF, _disabled ? (byte)77 : (byte)255);
    }

    public override void _GuiInput(InputEvent e)
    {
        // A disabled button ignores every input, so no press can start or finish.
        if (_disabled) return;
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                _pressing = true;
                ApplyState();
                AcceptEvent();
            }
            else if (_pressing)
            {
                _pressing = false;
                ApplyState();
                EmitSignal(SignalName.ButtonClicked, ButtonText);
                AcceptEvent();
            }
        }
    }

    public override void _Notification(int what)
    {
        // _hovering is recorded even while disabled, so the correct state shows once the button is
        // enabled again. The tooltip is shown in both cases.
        if (what == Control.NotificationMouseEnter)
        {
            _hovering = true;
            if (!_disabled)
            {
                ApplyState();
                // hover 音效
                BattleSoundManager.Instance?.PlayPath(HudSkinAtlas.GetHoverSfx(ButtonText), 0f);
            }
            // hover → 提示文案(TooltipOverride 优先,否则 ButtonText)
            var rect = new Rect2(GlobalPosition, Size.X > 0f ? Size : CustomMinimumSize);
            var tipKey = string.IsNullOrEmpty(TooltipOverride) ? ButtonText : TooltipOverride;
            TooltipManager.Instance?.Show(
                ItemTooltipFactory.Stats(
                    new[] { tipKey },
                    new[] { OfficialKitAssets.Rgb(0xFFD966) }),
                rect);
        }
        else if (what == Control.NotificationMouseExit)
        {
            // Leaving the button also cancels any press in progress, and the tooltip is hidden
            // even when the button is disabled.
            _hovering = false;
            _pressing = false;
            if (!_disabled) ApplyState();
            TooltipManager.Instance?.HideTooltip();
        }
    }
}
