/*
 * Draws a separator image centered across the control. HPattern and Line use the "divider" asset;
 * the other styles use "divider_dark". Refresh shows the asset's first frame at its native
 * thickness, centered on one axis and stretched along the other. It also raises the control's
 * minimum size on the thin axis so the strip is not clipped. Bind records the style and refreshes
 * at once only if _Ready has already created the image.
 */
using Godot;

/// <summary>
/// 原版技能/物品/任务页面分隔条。横向样式用 divider 素材，纵向样式用 divider_dark 素材。
/// 用法：
///   var d = new ClassicDivider();
///   d.Bind(ClassicDivider.DividerStyle.Line);
/// </summary>
public partial class ClassicDivider : Control
{
    [Export] public DividerStyle Style { get; set; } = DividerStyle.Line;

    public enum DividerStyle
    {
        VPattern,
        VPatternAlt,
        HPattern,
        VWidePattern,
        Line,
    }

    private TextureRect _img;

    /// <summary>
    /// _img must exist before Refresh. Calling Bind before _Ready only records the style, which
    /// _Ready then applies.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = Control.MouseFilterEnum.Ignore;
        _img = new TextureRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        _img.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_img);
        Refresh();

        GameLog.D($"[ClassicDivider] _Ready · style={Style}");
    }

    public void Bind(DividerStyle style)
    {
        Style = style;
        if (_img != null)
            Refresh();
    }

    private void Refresh()
    {
        bool horizontal = Style == DividerStyle.HPattern || Style == DividerStyle.Line;
        ClassicAssetLoader.WasAsset wa = ClassicAssetLoader.LoadWas(ClassicPanelTemplate.NativeClassicPath(horizontal ? "divider" : "divider_dark"));
        // Only frame [0, 0] of the loaded asset is shown.
        _img.Texture = wa.Frames[0, 0];

        _img.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        if (horizontal)
        {
            // Both anchors sit at the middle, and the offsets of ±half height give a strip exactly
            // as tall as the asset. For example, height 6 gives offsets -3 and 3.
            _img.AnchorTop = _img.AnchorBottom = 0.5f;
            _img.OffsetTop = -wa.Height * 0.5f;
            _img.OffsetBottom = wa.Height * 0.5f;
            // Max keeps any larger minimum already set, so the minimum only grows and switching
            // styles never shrinks it.
            CustomMinimumSize = new Vector2(CustomMinimumSize.X,
                Mathf.Max(CustomMinimumSize.Y, wa.Height));
        }
        else
        {
            // This is the vertical mirror: a centered column as wide as the asset, stretched top
            // to bottom.
            _img.AnchorLeft = _img.AnchorRight = 0.5f;
            _img.OffsetLeft = -wa.Width * 0.5f;
            _img.OffsetRight = wa.Width * 0.5f;
            CustomMinimumSize = new Vector2(Mathf.Max(CustomMinimumSize.X, wa.Width),
                CustomMinimumSize.Y);
        }
    }
}
