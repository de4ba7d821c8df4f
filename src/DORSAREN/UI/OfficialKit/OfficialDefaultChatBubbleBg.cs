using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Full-screen chat bubble background: a flat <c>0x80000000</c> box placed via <see cref="SetBubbleRect"/>.
/// </summary>
[GlobalClass]
public partial class OfficialDefaultChatBubbleBg : Control
{
    /// <summary>Bubble background colour — <c>0x80000000</c> (black, alpha 128/255).</summary>
    public static readonly Color OfficialChatNormalColor = ClassicColorRules.With(ClassicColorRules.BLACK, 0.5019608f);

    private ColorRect? _bgRect;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureBgRect();
    }

    /// <summary>
    /// Apply rect <paramref name="x"/>, <paramref name="y"/>, width <paramref name="w"/> height <paramref name="h"/>,
    /// rounded to whole pixels with a minimum size of 1.
    /// </summary>
    public void SetBubbleRect(float x, float y, float w, float h)
    {
        // Set again here as well as in _Ready, so the box ignores the mouse even when this is
        // called before the node enters the tree.
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureBgRect();
        var px = Mathf.Round(x);
        var py = Mathf.Round(y);
        // Rounding alone can reach zero (w = 0.4 gives 0), so the floor of 1 keeps the box
        // visible; w = 2.5 rounds to 2 under banker's rounding.
        var pw = Mathf.Max(1f, Mathf.Round(w));
        var ph = Mathf.Max(1f, Mathf.Round(h));
        Position = new Vector2(px, py);
        Size = new Vector2(pw, ph);
        // Matches the minimum size to the rounded size so a parent container cannot shrink the box
        // below it.
        CustomMinimumSize = new Vector2(pw, ph);
        if (_bgRect != null)
        {
            _bgRect.Position = Vector2.Zero;
            _bgRect.Size = new Vector2(pw, ph);
            _bgRect.Color = OfficialChatNormalColor;
        }
    }

    private void EnsureBgRect()
    {
        // A reference that is not null can still point to a freed node, so validity is checked
        // before reuse.
        if (_bgRect != null && GodotObject.IsInstanceValid(_bgRect))
        {
            return;
        }

        _bgRect = GetNodeOrNull<ColorRect>("BgRect");
        if (_bgRect == null)
        {
            _bgRect = new ColorRect
            {
                Name = "BgRect",
                Color = OfficialChatNormalColor,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(_bgRect);
            return;
        }

        // An existing BgRect child is reused but given the bubble colour and mouse filter,
        // whatever it held before.
        _bgRect.Color = OfficialChatNormalColor;
        _bgRect.MouseFilter = MouseFilterEnum.Ignore;
    }
}
