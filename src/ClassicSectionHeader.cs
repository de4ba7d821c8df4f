/*
 * Centered section-title label whose margins and height come from the "section_title" style entry.
 * A color set before _Ready is only stored and _Ready applies it; later changes through the setter
 * apply at once.
 */
using Godot;

public partial class ClassicSectionHeader : Label
{
    private Color _color = ClassicColorRules.TITLE;

    [Export] public Color TitleColor
    {
        get => _color;
        set { _color = value; if (_ready) AddThemeColorOverride("font_color", value); }
    }

    private bool _ready;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        HorizontalAlignment = HorizontalAlignment.Center;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        AddThemeFontSizeOverride("font_size", 16);
        AddThemeColorOverride("font_color", _color);

        var sb = ClassicPanelTemplate.NativeClassicStyle("section_title");
        var m = ClassicPanelTemplate.NativeClassicMargins("section_title");
        sb.ContentMarginLeft = m.X;
        sb.ContentMarginRight = m.Z;
        AddThemeStyleboxOverride("normal", sb);
        var asset = ClassicPanelTemplate.NativeClassicAsset("section_title");
        // The minimum height comes from the asset's "height" entry, and the existing minimum width
        // is kept.
        var h = asset.GetProperty("height").GetInt32();
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, h);
        VerticalAlignment = VerticalAlignment.Center;
        _ready = true;
    }

    public static ClassicSectionHeader Make(string text, Color? color = null)
        => new() { Text = text, _color = color ?? ClassicColorRules.TITLE };
}
