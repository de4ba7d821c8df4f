/*
 * Builds a horizontal row of a right-aligned label and a ClassicTextBox showing a value. Both
 * children are created in _Ready from the exported properties, so the label text, colors, widths,
 * style and font size must be set before the node enters the tree. After that, only the value text
 * and value color can change, through Value, Text, TextColor or SetValue. Unset widths come from a
 * rough per-character estimate.
 */
using Godot;

/// <summary>
/// 「标签 + 值」chip：左侧标签 + 右侧数值框（ClassicTextBox）水平拼接。
/// </summary>
public partial class ClassicValueChip : HBoxContainer
{
    /// <summary>标签文案（左侧显示）。</summary>
    [Export] public string Label { get; set; } = "";

    /// <summary>数值文案（右侧宽框显示）。set 时同步到 ValueBox.Text。</summary>
    [Export]
    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            // _valueBox is null until _Ready, so a value set earlier is only kept in _value and
            // copied into the box when it is built.
            if (_valueBox != null) _valueBox.Text = value;
        }
    }

    /// <summary>标签文字颜色。</summary>
    [Export] public Color LabelColor { get; set; } = new("FFFFFF");

    /// <summary>数值文字颜色。</summary>
    [Export] public Color ValueColor { get; set; } = new("000000");

    /// <summary>标签框宽度（px）。-1 = 按文字测宽 + 8 兜底。</summary>
    [Export] public int LabelWidth { get; set; } = -1;

    /// <summary>数值框宽度（px）。-1 = 按文字测宽 + 12 兜底。</summary>
    [Export] public int ValueWidth { get; set; } = -1;

    /// <summary>右侧数值框的样式。</summary>
    [Export] public ClassicTextBox.TextStyle ValueStyle { get; set; } = ClassicTextBox.TextStyle.InputHStretch;

    /// <summary>文字大小（pt）。</summary>
    [Export] public int FontSize { get; set; } = 12;

    private Label _labelNode;
    public Label LabelNode => _labelNode;

    private ClassicTextBox _valueBox;
    public ClassicTextBox ValueBox => _valueBox;

    /// <summary>
    /// 设置数值文字颜色：同步到数值框，并记入 ValueColor。
    /// </summary>
    public Color TextColor
    {
        set
        {
            if (_valueBox != null) _valueBox.TextColor = value;
            // ValueColor is also updated so that a color set before _Ready is picked up when the
            // box is created.
            ValueColor = value;
        }
    }

    /// <summary>
    /// 设值（值一侧）。set 等价 <see cref="Value"/>。
    /// </summary>
    public string Text
    {
        set => Value = value;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        // 标签框
        _labelNode = new Label
        {
            Text = Label,
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // A positive LabelWidth is used as is; otherwise the estimate plus 8 is used, with a 36 px
        // floor. For example, "HP" gives 2*8+8 = 24, which is raised to 36.
        int labelW = LabelWidth > 0 ? LabelWidth : Mathf.Max(36, ComputeTextPx(Label) + 8);
        _labelNode.CustomMinimumSize = new Vector2(labelW, 24);
        _labelNode.AddThemeColorOverride("font_color", LabelColor);
        ClassicFontRegistry.ApplyFont(_labelNode, ClassicFontRegistry.普通字体);
        AddChild(_labelNode);

        // 数值框
        int valueW = ValueWidth > 0 ? ValueWidth : Mathf.Max(40, ComputeTextPx(_value) + 12);
        // valueW above follows the same rule with 12 px padding and a 40 px floor. For example,
        // "1234" gives 4*8+12 = 44.
        _valueBox = new ClassicTextBox
        {
            Style = ValueStyle,
            Text = _value,
            TextColor = ValueColor,
            FontSize = FontSize,
            Align = ClassicTextBox.TextAlign.Center,
            CustomMinimumSize = new Vector2(valueW, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,  // 数值框可拉伸吃满剩余宽度
        };
        AddChild(_valueBox);

        GameLog.D($"[ClassicValueChip·v5] _Ready · label='{Label}' value='{_value}' labelW={labelW} valueW={valueW} style={ValueStyle}");
    }

    /// <summary>粗估文本 px 宽度（非 ASCII 14px / ASCII 8px）。</summary>
    private static int ComputeTextPx(string s)
    {
        // Null or empty text measures 0, so the width falls back to the floor.
        if (string.IsNullOrEmpty(s)) return 0;
        int w = 0;
        // Counts UTF-16 chars: any char above 127, such as CJK text, adds 14 px and ASCII adds 8.
        foreach (var c in s) w += c > 127 ? 14 : 8;
        return w;
    }

    /// <summary>运行时改值，同步更新值框。color 非空时同时设置值文字颜色。</summary>
    public void SetValue(string v, Color? color = null)
    {
        _value = v;
        if (_valueBox != null)
        {
            _valueBox.Text = v;
            // The color is applied only when the box exists; before _Ready just the text is
            // stored.
            if (color.HasValue)
                _valueBox.TextColor = color.Value;
        }
    }

    private string _value = "";
}
