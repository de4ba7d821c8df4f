/*
 * Draws a nine-slice background behind a single Label inside a MarginContainer. Style, Align,
 * TextColor, FontSize, FontSpec and the padding values are read only once in _Ready, when both
 * children are created, so they must be set before the node enters the tree; later changes do not
 * reach the children. Text is the exception, because its setter also updates the label once it
 * exists. ResolveWasPath maps Style to a background file, and InputHStretch also switches the
 * slice mode and patch margins.
 */
using Godot;

/// <summary>
/// 经典主贴片 TextBox —— C# 实现（父 MarginContainer）。
/// 背景为九宫格 .was，由 Style 决定：默认普通文字栏背景，另有亮底 / 白边 / 输入框横拉条底。
/// 用法：代码里 var box = new ClassicTextBox(); box.Style = ...; box.Text = "福";
/// </summary>
public partial class ClassicTextBox : MarginContainer
{
    public enum TextStyle
    {
        Default,        // 普通文字栏背景
        Bright,         // 亮底
        WhiteEdgeBlack, // 近白可视白边 + 黑文字
        WhiteEdgeBak,   // 旧备底
        InputHStretch,  // 输入框横拉条底（value.was + NativeClassicMargins("value")）
    }

    public enum TextAlign { Left, Center, Right }

    [Export] public TextStyle Style { get; set; } = TextStyle.Default;
    /// <summary>
    /// Before _Ready runs, the value is only kept in _text, and it is copied into the label when
    /// the label is created.
    /// </summary>
    [Export] public string Text { get => _text; set { _text = value; if (_label != null) _label.Text = value; } }
    [Export] public TextAlign Align { get; set; } = TextAlign.Center;
    [Export] public Color TextColor { get; set; } = new Color("#000000"); // 默认黑
    [Export] public int FontSize { get; set; } = 14;
    /// <summary>
    /// Not exported, unlike the properties around it, so it can only be set from code.
    /// </summary>
    public ClassicFontRegistry.FontSpec FontSpec { get; set; } = ClassicFontRegistry.描边字体_;
    [Export] public int PaddingH { get; set; } = 8;
    [Export] public int PaddingV { get; set; } = 4;

    private string _text = "";
    private ClassicNineSlice _bg;
    private Label _label;

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks pass through the box to whatever lies beneath it.
        MouseFilter = Control.MouseFilterEnum.Ignore;

        // Padding insets only the label (via its content margins); container margins are zero so
        // the background fills the full rect.
        AddThemeConstantOverride("margin_left", 0);
        AddThemeConstantOverride("margin_right", 0);
        AddThemeConstantOverride("margin_top", 0);
        AddThemeConstantOverride("margin_bottom", 0);

        // 背景（九宫格，按 Style 选图）
        _bg = new ClassicNineSlice
        {
            WasPath = ResolveWasPath(Style),
            Mode = Style == TextStyle.InputHStretch ? ClassicNineSlice.TileMode.Stretch : ClassicNineSlice.TileMode.Tile,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Only InputHStretch gets patch margins from NativeClassicMargins("value"), which pairs
        // with the NativeClassicPath("value") image chosen in ResolveWasPath; other styles leave
        // PatchMargins as they are.
        if (Style == TextStyle.InputHStretch)
            _bg.PatchMargins = ClassicPanelTemplate.NativeClassicMargins("value");
        _bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_bg);
        // Moving the background to index 0 keeps it first in draw order, beneath the label and
        // beneath any children added before _Ready.
        MoveChild(_bg, 0);

        // 文字
        _label = new Label
        {
            Text = _text,
            HorizontalAlignment = Align == TextAlign.Left ? HorizontalAlignment.Left
                : Align == TextAlign.Right ? HorizontalAlignment.Right
                : HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            // 文字框垂直 fill（规矩31）
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _label.AddThemeColorOverride("font_color", TextColor);
        // The empty stylebox's content margins are what apply the padding: with the defaults of 8
        // and 4, the text is inset 8 pixels left and right and 4 pixels top and bottom, while the
        // background still spans the full rect.
        _label.AddThemeStyleboxOverride("normal", new StyleBoxEmpty
        {
            ContentMarginLeft = PaddingH,
            ContentMarginRight = PaddingH,
            ContentMarginTop = PaddingV,
            ContentMarginBottom = PaddingV,
        });
        ClassicFontRegistry.ApplyFont(_label, FontSpec);
        // A size override is added only when FontSize differs from the spec's own size, so any
        // size applied along with the spec in ApplyFont stands when the two values match.
        if (FontSize != FontSpec.Size)
            _label.AddThemeFontSizeOverride("font_size", FontSize);
        AddChild(_label);
    }

    /// <summary>样式背景设计图（文字栏背景_亮 / 白边内黑 / 白边备 / 输入框横拉条）。
    /// Default → 普通文字栏背景。</summary>
    private static string ResolveWasPath(TextStyle s) => s switch
    {
        TextStyle.Bright => "res://client/assets/经典风格/9宫格背景/文字栏背景_亮.was",
        TextStyle.WhiteEdgeBlack => "res://client/assets/经典风格/9宫格背景/文字栏_白边内黑.was",
        TextStyle.WhiteEdgeBak => "res://client/assets/经典风格/9宫格背景/文字栏_白边备.was",
        TextStyle.InputHStretch => ClassicPanelTemplate.NativeClassicPath("value"),
        _ => "res://client/assets/经典风格/9宫格背景/文字栏背景.was",
    };
}
