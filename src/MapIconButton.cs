/*
 * Draws a fixed square button from three children: a nine-slice background, a hover frame that
 * starts hidden, and a centred glyph (图 for Minimap, 界 for Worldmap). The constructor sets the
 * size, and _Ready builds the children at that size. Mouse enter shows the frame, turns the glyph
 * gold and shows a tooltip if TooltipTitle is set. Mouse exit undoes each of these changes.
 */
using Godot;
using DORSAREN.UI.OfficialKit;

public partial class MapIconButton : Control
{
    public enum IconType
    {
        Minimap,
        Worldmap
    }

    /// <summary>
    /// An empty TooltipTitle turns off the tooltip on hover, and TooltipDesc is only shown together
    /// with it.
    /// </summary>
    public string TooltipTitle { get; set; } = "";
    public string TooltipDesc { get; set; } = "";

    private readonly IconType _iconType;
    private readonly int _size;
    /// <summary>
    /// These stay null until _Ready runs, so the notification handler checks each one before using
    /// it.
    /// </summary>
    private OfficialNineSlice _bg;
    private OfficialNineSlice _hoverFrame;
    private OfficialRichText _label;

    public MapIconButton(IconType type, int size)
    {
        _iconType = type;
        _size = size;
        // 固定尺寸并接收鼠标事件
        CustomMinimumSize = OfficialSkinPresets.Vec(size, size);
        Size = OfficialSkinPresets.Vec(size, size);
        // With Stop, this control receives the mouse enter and exit notifications that the hover
        // handling depends on.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Ready()
    {
        _bg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "SlotBg");
        _bg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
        _bg.StretchFlag = 3;
        _bg.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
        _bg.BlockInput = false;
        OfficialSkinPresets.ApplyBox(_bg, 0, 0, _size, _size);
        // Children are added as background, hover frame, then label, so the label draws above both
        // frames.
        AddChild(_bg);
        _bg.RefreshVisual();

        _hoverFrame = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "HoverFrame");
        _hoverFrame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b03b2edde29823e43c7acbacc31c11eb901340085f129c431cdb54c6673eaf2d.tp@官服原始_20261027_b0:0x00000594:2168");
        _hoverFrame.StretchFlag = 3;
        _hoverFrame.PatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
        _hoverFrame.BlockInput = false;
        // Stays hidden until the mouse enters, and its RefreshVisual is only called at that point.
        _hoverFrame.Visible = false;
        OfficialSkinPresets.ApplyBox(_hoverFrame, 0, 0, _size, _size);
        AddChild(_hoverFrame);

        _label = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "MapGlyph");
        _label.FontSize = 14;
        _label.SingleLine = true;
        _label.AlignMode = 1; // Center
        _label.BoundHeight = _size;
        _label.VerticalBoundAlign = 1; // Center
        _label.DefaultColorRgb = 0xF5EED8; // 常亮米白图标色
        _label.EdgeColorRgb = 0x1A120B;
        _label.EdgeLen = 1;
        _label.Interactive = false;
        OfficialSkinPresets.ApplyBox(_label, 0, 0, _size, _size);
        // _iconType is readonly, so the glyph chosen here never changes for the life of the
        // button.
        _label.SetContent(_iconType == IconType.Minimap ? "图" : "界");
        AddChild(_label);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter)
        {
            if (_hoverFrame != null)
            {
                _hoverFrame.Visible = true;
                _hoverFrame.RefreshVisual();
            }
            if (_label != null)
            {
                _label.DefaultColorRgb = 0xFFD966; // hover 点亮为亮金色
                _label.RefreshText();
            }

            if (!string.IsNullOrEmpty(TooltipTitle))
            {
                // The tooltip is placed over the button's global rectangle, _size by _size.
                TooltipManager.Instance?.Show(ItemTooltipFactory.Info(TooltipTitle, TooltipDesc, null), 
                    new Rect2(GlobalPosition, OfficialSkinPresets.Vec(_size, _size)));
            }
        }
        else if (what == NotificationMouseExit)
        {
            if (_hoverFrame != null)
            {
                _hoverFrame.Visible = false;
            }
            if (_label != null)
            {
                // Restores the resting colour set in _Ready, so a hover always returns to the
                // starting look.
                _label.DefaultColorRgb = 0xF5EED8; // 移开回归常亮色
                _label.RefreshText();
            }
            // Hidden on every exit, even if no tooltip was shown on enter.
            TooltipManager.Instance?.HideTooltip();
        }
    }
}
