/*
 * Draws a small text chip whose fill, border and text color all come from one color. Before _Ready
 * there is no label and the style box is not yet attached, so the setters and Set only store
 * values or update the style box, and _Ready builds the label from them. The factory methods only
 * preset fields, so nothing is styled until the badge enters the scene tree.
 */
using Godot;

/// <summary>
/// Small kicker / status chip — restrained, with optional status color.
/// </summary>
public partial class ClassicBadge : PanelContainer
{
    private readonly StyleBoxFlat _style = new StyleBoxFlat();
    private Label _label;
    private Color _color = ClassicColorRules.TEXT_PRIMARY;
    private string _text = "";

    [Export]
    public string Text
    {
        get => _text;
        // Before _Ready the label is null, so the text is only stored here and copied into the
        // label when _Ready creates it.
        set { _text = value; if (_label != null) _label.Text = value; }
    }

    [Export]
    public Color BadgeColor
    {
        get => _color;
        set { _color = value; Apply(); }
    }

    public override void _Ready()
    {
        // Ignore lets mouse events pass through to the controls underneath.
        MouseFilter = Control.MouseFilterEnum.Ignore;
        _style.SetBorderWidthAll(1);
        _style.SetCornerRadiusAll(3);
        _style.ContentMarginLeft = _style.ContentMarginRight = 8;
        _style.ContentMarginTop = _style.ContentMarginBottom = 2;
        AddThemeStyleboxOverride("panel", _style);

        _label = new Label { Text = _text, MouseFilter = Control.MouseFilterEnum.Ignore };
        _label.AddThemeFontSizeOverride("font_size", 16);
        AddChild(_label);
        // Applies any color that was set before the label existed.
        Apply();
    }

    private void Apply()
    {
        _style.BgColor = ClassicColorRules.With(_color, 0.16f);
        _style.BorderColor = ClassicColorRules.With(_color, 0.5f);
        // The null check lets Apply run from the BadgeColor setter before _Ready has created the
        // label.
        _label?.AddThemeColorOverride("font_color", _color);
    }

    public void Set(string text, Color color)
    {
        _color = color; _text = text;
        if (_label != null) _label.Text = text;
        Apply();
    }

    public static ClassicBadge Make(string text, Color color) =>
        new ClassicBadge { _text = text, _color = color };

    public static ClassicBadge Success(string text) => Make(text, ClassicColorRules.SUCCESS);
    public static ClassicBadge Warning(string text) => Make(text, ClassicColorRules.WARNING);
    public static ClassicBadge Danger(string text) => Make(text, ClassicColorRules.DANGER);
    public static ClassicBadge Info(string text) => Make(text, ClassicColorRules.INFO);
    public static ClassicBadge Gold(string text) => Make(text, ClassicColorRules.ACCENT_BD);
}
