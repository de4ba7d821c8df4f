/*
 * A fixed 22-pixel-high value box: a nine-slice "value" background fills the control, and a
 * padded, outlined label sits on top. Text and colour set before _Ready are kept in pending fields
 * and applied when _Ready builds the children; after that, the setters write straight to the
 * label. In normal mode the box widens to fit the text plus horizontal padding, but never below
 * the constructor width. In ellipsis mode the width stays fixed, the label trims with an ellipsis,
 * and the full text goes to the tooltip.
 */
using Godot;

/// <summary>标准框数值 token（金钱、精力、后续属性值）：9-slice value.was 背景 + 可选纯文本。</summary>
public partial class ValueChip : Control
{
    private const int CHIP_H = 22, FONT_BODY = 16, PAD_H = 8, PAD_V = 2;

    private static readonly Color DEFAULT_COLOR = ClassicColorRules.BLACK;

    /// <summary>文本变化写回 _label（_Ready 之后）。</summary>
    public string Text
    {
        // Returns the pending text until _Ready has created the label.
        get => _label?.Text ?? _pendingText;
        set
        {
            _pendingText = value;
            // The tooltip tracks the text only in ellipsis mode, so the trimmed value can still be
            // read in full.
            if (_ellipsis) TooltipText = value;
            if (_label != null)
            {
                _label.Text = value;
                FitWidth();
            }
        }
    }

    public Color TextColor
    {
        get => _pendingColor;
        set
        {
            _pendingColor = value;
            _label?.AddThemeColorOverride("font_color", value);
        }
    }

    private string _pendingText;
    private Color _pendingColor;
    private Label _label;
    private float _minWidth;
    private bool _ellipsis;

    /// <summary>
    /// width is the minimum width; textColor defaults to black.
    /// </summary>
    public ValueChip(string text, float width, Color? textColor = null, bool ellipsis = false)
    {
        _pendingText = text;
        _pendingColor = textColor ?? DEFAULT_COLOR;
        _minWidth = width;
        _ellipsis = ellipsis;
        // Pass is used only in ellipsis mode, so the tooltip can appear; otherwise Ignore lets
        // clicks reach controls underneath.
        MouseFilter = ellipsis ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
        if (ellipsis) TooltipText = text;
        CustomMinimumSize = new Vector2(width, CHIP_H);
    }

    private void FitWidth()
    {
        if (_label == null) return;
        if (_ellipsis)
        {
            CustomMinimumSize = new Vector2(_minWidth, CHIP_H);
            return;
        }
        float textW = _label.GetMinimumSize().X;
        // Example: minimum 60 with text 70 wide gives 70 + 16 = 86; text 30 wide gives 60. Height
        // is always CHIP_H.
        CustomMinimumSize = new Vector2(Mathf.Max(_minWidth, textW + PAD_H * 2), CHIP_H);
    }

    public override void _Ready()
    {
        var bg = new ClassicNineSlice
        {
            WasPath = ClassicPanelTemplate.NativeClassicPath("value"),
            Mode = ClassicNineSlice.TileMode.NineSlice,
            PatchMargins = ClassicPanelTemplate.NativeClassicMargins("value"),
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The background is added before the margin container, so it draws behind the label.
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        var margin = new MarginContainer();
        margin.MouseFilter = MouseFilterEnum.Ignore;
        margin.SetAnchorsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", PAD_H);
        margin.AddThemeConstantOverride("margin_right", PAD_H);
        margin.AddThemeConstantOverride("margin_top", PAD_V);
        margin.AddThemeConstantOverride("margin_bottom", PAD_V);
        AddChild(margin);

        _label = new Label();
        _label.MouseFilter = MouseFilterEnum.Ignore;
        _label.HorizontalAlignment = HorizontalAlignment.Left;
        _label.VerticalAlignment = VerticalAlignment.Center;
        if (_ellipsis)
        {
            // Trimming needs autowrap off and clipping on, so long text ends in an ellipsis
            // instead of wrapping or overflowing.
            _label.AutowrapMode = TextServer.AutowrapMode.Off;
            _label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _label.ClipText = true;
        }
        if (FontRegistry.CustomFont != null)
            _label.AddThemeFontOverride("font", FontRegistry.CustomFont);
        _label.AddThemeFontSizeOverride("font_size", FONT_BODY);
        _label.AddThemeConstantOverride("outline_size", 1);
        _label.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        // Applies text and colour that were set before the label existed.
        _label.Text = _pendingText;
        _label.AddThemeColorOverride("font_color", _pendingColor);
        margin.AddChild(_label);

        SetMeta("native_classic_role", "value");
        // Fitting the width only works once the label exists; calls made before _Ready return
        // early.
        FitWidth();
    }
}
