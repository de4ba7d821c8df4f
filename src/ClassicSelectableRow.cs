/*
 * Implements one clickable row of a classic-style list in Godot. It shows text or a custom
 * control, and it draws one of four panel styles: disabled, selected, hovered or empty.
 * Left-button presses select the row and raise OnSelected, and a scene-tree timer raises
 * OnLongPress if the button is still held. A disabled row ignores input and, on hover, asks
 * TooltipManager to show its stored reasons. All visual changes go through ApplyVisual, which does
 * nothing until _Ready has loaded the styles.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// 可选列表行（经典 UI：选中 / 悬停 / 置灰三种样式）。
/// </summary>
public partial class ClassicSelectableRow : Panel
{
    /// <summary>
    /// Raised on every left press of an enabled row after Selected is set true; the row never
    /// deselects itself, so keeping one selection across rows is up to subscribers.
    /// </summary>
    public event Action OnSelected;      // 单击选择
    public event Action OnLongPress;     // 长按打开操作菜单（长按 0.35s）
    [Export] public int RowHeight { get; set; } = 26;
    [Export] public int PadLeft { get; set; } = 6;

    private Label _label;
    private bool _selected;
    private bool _hovered;
    [Export] public float LongPressSec = 0.35f;

    private readonly StyleBoxEmpty _styleNone = new StyleBoxEmpty();
    private StyleBox _styleSel, _styleHover;
    private bool _disabled;
    private StyleBox _styleDisabled;
    private string _disabledTitle = "无法选择";
    /// <summary>
    /// The caller's list reference is kept as is, so later edits to it appear in the next tooltip.
    /// </summary>
    private List<string> _disabledReasons;
    /// <summary>设置置灰原因（tooltip 内容），可选覆盖标题。</summary>
    public void SetDisabledReasons(List<string> reasons, string title = null)
    {
        _disabledReasons = reasons;
        // A null or empty title keeps the previous title rather than restoring the default.
        if (!string.IsNullOrEmpty(title)) _disabledTitle = title;
    }

    public bool Selected
    {
        get => _selected;
        // Before _Ready this only stores the flag; _Ready's own ApplyVisual call then applies it.
        set { _selected = value; ApplyVisual(); }
    }

    /// <summary>暗色置灰 + 禁用交互(无法选择此行)。</summary>
    public bool Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            // _selected is left unchanged, but the disabled style still wins in ApplyVisual.
            ApplyVisual();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;            // 行可点击
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Keeps any width already set and forces only the minimum height.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, RowHeight);
        _styleSel = ClassicPanelTemplate.NativeClassicStyle("row_selected");
        _styleHover = ClassicPanelTemplate.NativeClassicStyle("row_hover");
        _styleDisabled = ClassicPanelTemplate.NativeClassicStyle("panel");
        ApplyVisual();
        GuiInput += OnGuiInput;
        // 置灰物品 hover 弹说明 tooltip
        MouseEntered += () => { _hovered = true; ApplyVisual(); ShowDisabledTooltip(); };
        MouseExited += () => { _hovered = false; ApplyVisual(); HideDisabledTooltip(); };
    }

    private void ApplyVisual()
    {
        // The styles are assigned in _Ready, so a null style means the row is not ready yet.
        if (_styleSel == null) return;   // 注意：未 _Ready 时设 Selected 不报错
        // Priority is disabled, then selected, then hovered; for example, a row that is both
        // disabled and selected gets _styleDisabled.
        StyleBox sb = _disabled ? _styleDisabled
                   : _selected ? _styleSel
                   : (_hovered ? _styleHover : _styleNone);
        AddThemeStyleboxOverride("panel", sb);
        _label?.AddThemeColorOverride("font_color", _disabled ? ClassicColorRules.LABEL_DIM : ClassicColorRules.WHITE);
    }

    /// <summary>弹置灰原因 tooltip —— 整行作为触发区</summary>
    private void ShowDisabledTooltip()
    {
        // A tooltip appears only for a disabled row with at least one reason.
        if (!_disabled || _disabledReasons == null || _disabledReasons.Count == 0) return;
        var lines = new string[_disabledReasons.Count];
        var colors = new Godot.Color[_disabledReasons.Count];
        for (int i = 0; i < _disabledReasons.Count; i++)
            lines[i] = _disabledReasons[i];
        // 统一颜色（ClassicColorRules.INFO）
        for (int i = 0; i < colors.Length; i++) colors[i] = ClassicColorRules.INFO;
        var content = ItemTooltipFactory.Stats(lines, colors);
        content.Title = _disabledTitle;
        TooltipManager.Instance?.Show(content, new Rect2(GlobalPosition, Size));
    }
    private void HideDisabledTooltip()
    {
        // Uses the same test as the show path, so rows without reasons never hide another row's
        // tooltip.
        if (_disabled && _disabledReasons != null && _disabledReasons.Count > 0)
            TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>展示文本</summary>
    public void SetText(string text)
    {
        // The label is built once; later calls only replace its text.
        if (_label == null)
        {
            _label = new Label {
                MouseFilter = MouseFilterEnum.Ignore,   // 让点击穿透到行本身
                VerticalAlignment = VerticalAlignment.Center,
                ClipText = true,
            };
            _label.SetAnchorsPreset(LayoutPreset.FullRect);
            // PadLeft is read only when the label is created.
            _label.OffsetLeft = PadLeft;
            _label.AddThemeFontSizeOverride("font_size", 16);
            _label.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
            AddChild(_label);
        }
        _label.Text = text;
    }

    /// <summary>以自定义控件作为行内容（点击穿透到行本身）。</summary>
    public void SetContent(Control content)
    {
        // Each call adds another child; ignoring the mouse lets clicks reach OnGuiInput.
        content.MouseFilter = MouseFilterEnum.Ignore;
        content.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(content);
    }

    private void OnGuiInput(InputEvent ev)
    {
        // Disabled rows drop release events as well as presses.
        if (_disabled) return;                       // 置灰项禁用交互
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                Selected = true;
                OnSelected?.Invoke();
                AcceptEvent();
                // A long press is armed only if a handler is subscribed when the button is
                // pressed.
                if (OnLongPress != null) ArmLongPress();
            }
            else _pressing = false;
        }
    }

    /// <summary>
    /// Shared by the release branch and the timer callback; a release clears it to cancel the long
    /// press.
    /// </summary>
    private bool _pressing;
    private void ArmLongPress()
    {
        _pressing = true;
        GetTree().CreateTimer(LongPressSec).Timeout += () =>
        {
            // With 0.35 s, releasing at 0.2 s clears _pressing, so the callback returns without
            // firing.
            if (!_pressing) return;
            _pressing = false;
            OnLongPress?.Invoke();
        };
    }
}
