/*
 * Shows a money amount as one row: an optional icon label, a name label, an expanding spacer and a
 * right-aligned value box, all built in _Ready from the exported settings. The text colour of the
 * value comes from ClassicColorRules.MoneyColor applied to the amount. Setting Amount before
 * _Ready only stores it, and _Ready then renders it; setting it afterwards updates the box's text
 * and colour at once.
 */
using Godot;

/// <summary>背包金钱区与商店金钱行的共用显示控件。字体色由金额决定。</summary>
public partial class ClassicMoneyDisplay : HBoxContainer
{
    [Export] public string Icon { get; set; } = "";
    [Export] public string Name { get; set; } = "";

    private long _amount;
    [Export] public long Amount
    {
        get => _amount;
        set
        {
            _amount = value;
            // The box is null until _Ready runs, so an early set only stores the value.
            if (_valueBox != null)
            {
                // "N0" gives whole numbers with group separators in the current culture, e.g.
                // 1234567 becomes "1,234,567" under a comma-grouping culture.
                _valueBox.Text = value.ToString("N0");
                _valueBox.TextColor = ResolveColor();
            }
        }
    }

    [Export] public ClassicMoneyType Type { get; set; }
    [Export] public int ValueMinW { get; set; } = 100;
    [Export] public int FontSize { get; set; } = 14;

    private Label _iconNode, _nameNode;
    private ClassicTextBox _valueBox;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        // With an empty Icon no icon label is added, so the row starts with the name label.
        if (!string.IsNullOrEmpty(Icon))
        {
            _iconNode = new Label
            {
                Text = Icon,
                MouseFilter = MouseFilterEnum.Ignore,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            _iconNode.AddThemeFontSizeOverride("font_size", FontSize);
            AddChild(_iconNode);
        }

        _nameNode = new Label
        {
            Text = Name,
            MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        ClassicFontRegistry.ApplyFont(_nameNode, ClassicFontRegistry.普通字体);
        _nameNode.AddThemeColorOverride("font_color", ClassicColorRules.WHITE);
        AddChild(_nameNode);

        // The ExpandFill spacer takes all spare width, pushing the value box to the row's right
        // edge.
        var spacer = new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddChild(spacer);

        _valueBox = new ClassicTextBox
        {
            Style = ClassicTextBox.TextStyle.InputHStretch,
            Text = _amount.ToString("N0"),
            TextColor = ResolveColor(),
            FontSize = FontSize,
            Align = ClassicTextBox.TextAlign.Right,
            CustomMinimumSize = new Vector2(ValueMinW, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        AddChild(_valueBox);

        GameLog.D($"[ClassicMoneyDisplay·v2] _Ready · name='{Name}' amount={_amount} type={Type} color={ResolveColor()}");
    }

    Color ResolveColor() => ClassicColorRules.MoneyColor(_amount);
}
