/*
 * Integer up/down stepper built in code: a minus button, a dimmed value box with a centred label
 * and a plus button placed left to right across the control's width. Both buttons route through
 * SetValue, which clamps to Min/Max, updates the label and raises OnValueChanged only when the
 * value actually changes. Child positions are computed once in _Ready from the size at that
 * moment.
 */
using Godot;
using System;

/// <summary>
/// 古典风上下调节控件（数值增减：属性点分配等场景）。
/// 按钮：[−] [   value   ] [+]
/// 符合 guidelines.md A1 + component-library.md §5.1。
/// </summary>
public partial class ClassicSpinner : Control
{
    [Export] public int Value { get; set; } = 0;
    [Export] public int Min { get; set; } = 0;
    [Export] public int Max { get; set; } = 999;
    [Export] public int Step { get; set; } = 1;

    public event Action<int> OnValueChanged;

    private Button _minusBtn;
    private Button _plusBtn;
    private Label _valueLabel;
    private Panel _bg;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        // A zero minimum size falls back to 80×24, and a zero size then takes that minimum, so the
        // layout math below has a usable width.
        if (CustomMinimumSize == Vector2.Zero)
            CustomMinimumSize = new Vector2(80, 24);
        if (Size == Vector2.Zero) Size = CustomMinimumSize;

        // 减号
        _minusBtn = ClassicPanelTemplate.MakeSmallBtn("−");
        _minusBtn.CustomMinimumSize = new Vector2(20, 24);
        // Going below Min is clamped by SetValue; with Value 0 and Min 0, pressing minus gives -1,
        // clamps to 0 and returns without an event.
        _minusBtn.Pressed += () => SetValue(Value - Step);
        _minusBtn.Position = Vector2.Zero;
        _minusBtn.AddThemeColorOverride("font_color", ClassicColorRules.ACCENT_BD);
        AddChild(_minusBtn);

        // 中央值框（拉伸填充）
        _bg = new Panel
        {
            MouseFilter = MouseFilterEnum.Ignore // 让点击穿透到按钮
        };
        _bg.Position = new Vector2(22, 0);
        // The box leaves 22 px on each side for the 20 px buttons plus a 2 px gap; at width 80 it
        // is 36 px wide.
        _bg.Size = new Vector2(Size.X - 44, 24);
        var bgSb = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.4f) };
        _bg.AddThemeStyleboxOverride("panel", bgSb);
        AddChild(_bg);

        _valueLabel = new Label
        {
            Text = Value.ToString(),
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _valueLabel.Position = _bg.Position;
        _valueLabel.Size = _bg.Size;
        _valueLabel.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        AddChild(_valueLabel);

        // 加号
        _plusBtn = ClassicPanelTemplate.MakeSmallBtn("+");
        _plusBtn.CustomMinimumSize = new Vector2(20, 24);
        _plusBtn.Pressed += () => SetValue(Value + Step);
        // Right-aligned from the width read in _Ready; at width 80 it sits at x = 60.
        _plusBtn.Position = new Vector2(Size.X - 20, 0);
        _plusBtn.AddThemeColorOverride("font_color", ClassicColorRules.ACCENT_BD);
        AddChild(_plusBtn);
        GameLog.D($"[ClassicSpinner] _Ready · [{Min},{Max}] step={Step} val={Value}");
    }

    public void SetValue(int v)
    {
        // Step size is not enforced here; any integer is accepted once clamped into [Min, Max].
        v = Mathf.Clamp(v, Min, Max);
        if (v == Value) return;
        Value = v;
        // The null check lets SetValue run before _Ready has created the label; only the stored
        // value changes then.
        if (_valueLabel != null)
            _valueLabel.Text = v.ToString();
        OnValueChanged?.Invoke(v);
        GameLog.D($"[ClassicSpinner] SetValue · {v}");
    }
}
