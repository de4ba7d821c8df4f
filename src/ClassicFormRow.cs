/*
 * Builds a horizontal row with a right-aligned label and a value shown either as a plain Label or
 * as a ClassicTextBox, chosen by PlainValue when _Ready runs. Properties set before _Ready are
 * read once to build the children, and afterwards only Value keeps updating the shown text. Kv
 * makes a plain-text key/value row with preset colours.
 */
using Godot;

/// <summary>
/// <ClassicFormRow/> —— 标签 + 右值框（两段式行）。
/// 标签区固定宽；右值用 ClassicTextBox，或 PlainValue 时用纯文本 Label。
/// </summary>
[GlobalClass]
public partial class ClassicFormRow : HBoxContainer
{
    [Export] public string Label { get; set; } = "";
    [Export] public Color LabelColor { get; set; } = new("FFFFFF");
    [Export] public Color ValueColor { get; set; } = new("000000");
    /// <summary>
    /// Setting Value before _Ready only stores it, and _Ready then uses the stored text. Only one
    /// of the two value nodes is ever created, so both are null-checked.
    /// </summary>
    [Export] public string Value
    {
        get => _value;
        set
        {
            _value = value;
            if (_valueBox != null) _valueBox.Text = value;
            if (_valuePlain != null) _valuePlain.Text = value;
        }
    }

    [Export] public bool PlainValue { get; set; } = false;
    /// <summary>
    /// ValueStyle, ValueAlign, ValueMinW and FontSize are only used when PlainValue is false.
    /// </summary>
    [Export] public ClassicTextBox.TextStyle ValueStyle { get; set; } = ClassicTextBox.TextStyle.InputHStretch;
    [Export] public ClassicTextBox.TextAlign ValueAlign { get; set; } = ClassicTextBox.TextAlign.Center;
    [Export] public int LabelMinW { get; set; } = 0;  // 0=按标签长度自动，至少 36
    [Export] public int ValueMinW { get; set; } = 80;
    [Export] public int FontSize { get; set; } = 14;

    private string _value = "";
    private Label _labelNode;
    private ClassicTextBox _valueBox;
    private Label _valuePlain;

    /// <summary>
    /// Sets PlainValue, so the value is drawn as a Label, and valueColor falls back to white.
    /// </summary>
    public static ClassicFormRow Kv(string label, string value, Color? valueColor = null) => new()
    {
        Label = label, Value = value, PlainValue = true,
        LabelColor = ClassicColorRules.LABEL,
        ValueColor = valueColor ?? ClassicColorRules.WHITE
    };

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        _labelNode = new Label
        {
            Text = Label, MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        // Auto width is 16 per character plus 8, with a floor of 36: a two-character label gets
        // 40, and a one-character label gets 36 rather than 24.
        int fw = LabelMinW > 0 ? LabelMinW : Mathf.Max(36, Label.Length * 16 + 8);
        _labelNode.CustomMinimumSize = new Vector2(fw, 0);
        _labelNode.AddThemeColorOverride("font_color", LabelColor);
        ClassicFontRegistry.ApplyFont(_labelNode,
            ClassicFontRegistry.普通字体);
        AddChild(_labelNode);

        // This choice is made once, so changing PlainValue later does not rebuild the row.
        if (PlainValue)
        {
            _valuePlain = new Label
            {
                Text = _value, MouseFilter = MouseFilterEnum.Ignore,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            };
            _valuePlain.AddThemeColorOverride("font_color", ValueColor);
            ClassicFontRegistry.ApplyFont(_valuePlain,
                ClassicFontRegistry.普通字体);
            AddChild(_valuePlain);
        }
        else
        {
            _valueBox = new ClassicTextBox
            {
                Style = ValueStyle, Text = _value,
                TextColor = ValueColor, FontSize = FontSize,
                Align = ValueAlign,
                CustomMinimumSize = new Vector2(ValueMinW, 24),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            };
            AddChild(_valueBox);
        }

        GameLog.D($"[ClassicFormRow] _Ready · label='{Label}' value='{_value}' plain={PlainValue} labelW={fw}");
    }
}
