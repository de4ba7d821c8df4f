/*
 * Draws a horizontal fill bar: a translucent bordered background covering the whole control, a
 * fill panel sized by Value/MaxValue, and a centred, outlined label showing "value/max". _Ready
 * builds the three children once and then calls Refresh. After that, only SetValue and resize
 * notifications call Refresh to recompute the fill width, colour and text. Assigning the exported
 * properties directly changes nothing on screen until one of those paths runs.
 */
using Godot;

/// <summary>素材是 F5 探针: 1x12 像素块 — HP/MP 拉伸矩形</summary>
public partial class ClassicProgressBar : Control
{
    [Export] public BarStyle Style { get; set; } = BarStyle.HP;
    [Export] public double Value { get; set; } = 50;
    [Export] public double MaxValue { get; set; } = 100;
    [Export] public bool ShowText { get; set; } = true;
    [Export] public Color CustomFillColor { get; set; } = Colors.White;

    public enum BarStyle { HP, MP, EXP, Rage, Custom }

    private Panel _bg;
    private Panel _fill;
    private Label _label;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;

        // 兜底大小（壳层可能忘记给 minimum_size）
        if (CustomMinimumSize == Vector2.Zero)
        {
            // Fallback of 200x16 when the host left the minimum size unset, so the bar never lays
            // out at zero size.
            CustomMinimumSize = new Vector2(200, 16);
        }
        if (Size == Vector2.Zero)
        {
            Size = CustomMinimumSize;
        }

        // 背景磅/纯 MD1 风格：深灰 + 1px 边框
        _bg = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _bg.SetAnchorsPreset(LayoutPreset.FullRect);
        var styleBg = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0.70f),
            BorderColor = new Color(0.3f, 0.25f, 0.15f, 1f),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
        };
        _bg.AddThemeStyleboxOverride("panel", styleBg);
        AddChild(_bg);

        // The fill gets no anchors; Refresh places and sizes it by hand inside the 1px border.
        _fill = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_fill);

        _label = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _label.SetAnchorsPreset(LayoutPreset.FullRect);
        _label.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        _label.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        _label.AddThemeConstantOverride("outline_size", 2);
        _label.AddThemeFontSizeOverride("font_size", 12);
        AddChild(_label);

        Refresh();
        GameLog.D($"[ClassicProgressBar] _Ready · style={Style} · {Value}/{MaxValue}");
    }

    public void SetValue(double v, double max = -1)
    {
        Value = v;
        // A max of zero or less, including the default -1, keeps the current MaxValue, so callers
        // can update only the value.
        if (max > 0) MaxValue = max;
        Refresh();
    }

    private Color FillColor => Style switch
    {
        BarStyle.HP    => new Color("E04040"),
        BarStyle.MP    => new Color("4080E0"),
        BarStyle.EXP   => ClassicColorRules.SUCCESS,
        BarStyle.Rage  => new Color("FF9932"),
        BarStyle.Custom => CustomFillColor,
        _              => ClassicColorRules.ACCENT_BD,
    };

    private void Refresh()
    {
        // Refresh can run before _Ready, for example from a resize notification; until the
        // children exist it does nothing.
        if (_fill == null) return;
        // Example: Value 30 and MaxValue 120 give 0.25, so a 202px-wide bar gets a 50px fill. A
        // MaxValue of zero or less gives an empty bar instead of a division by zero.
        var pct = MaxValue > 0 ? Mathf.Clamp(Value / MaxValue, 0, 1) : 0;
        _fill.Position = new Vector2(1, 1);
        _fill.Size = new Vector2((float)((Size.X - 2) * pct), Size.Y - 2);
        var s = new StyleBoxFlat { BgColor = FillColor };
        _fill.AddThemeStyleboxOverride("panel", s);
        // The text truncates both numbers to int, so 49.9/100 shows as 49/100.
        if (_label != null)
            _label.Text = ShowText ? $"{(int)Value}/{(int)MaxValue}" : "";
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Keeps the fill width in step with the control's width whenever it is resized.
        if (what == NotificationResized) Refresh();
    }
}
