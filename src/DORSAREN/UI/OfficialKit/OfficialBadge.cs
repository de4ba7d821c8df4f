/*
 * Shows a small red badge sized from its text that can pin itself to another control's top-right
 * corner. SetCount and SetDot only store state and call RefreshBadge, which does nothing until the
 * node is ready; _Ready calls it again so earlier calls take effect. RefreshBadge sets visibility,
 * text and size, then repositions with the new width, while AttachToTopRight subscribes to the
 * target's Resized signal and _ExitTree unsubscribes.
 */
using System;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服角标：红点或红底数字（超过 MaxDisplayCount 显示 "N+"）；计数 ≤ 0 时隐藏。
/// AttachToTopRight 把角标挂到目标右上角并随目标尺寸变化重新定位。
/// </summary>
[GlobalClass]
public partial class OfficialBadge : Control
{
    private const float DotSize = 16f;
    private const float DigitPad = 4f;

    [Export] public BadgeMode Mode { get; set; } = BadgeMode.Count;
    [Export] public int MaxDisplayCount { get; set; } = 99;

    private int _count;
    private bool _dot;
    private NinePatchRect _bg;
    private Label _digits;
    private Control _anchor;
    private Vector2 _anchorOffset;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshBadge();
    }

    private void EnsureChildren()
    {
        if (_bg != null) return;
        _bg = new NinePatchRect
        {
            Name = "BadgeBg",
            Texture = OfficialKitAssets.GetTexture(OfficialSkinPresets.RedDotBadge),
            PatchMarginLeft = 7, PatchMarginRight = 7,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_bg);
        _digits = new Label
        {
            Name = "BadgeDigits",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _digits.AddThemeFontSizeOverride("font_size", 12);
        _digits.AddThemeColorOverride("font_color", OfficialKitAssets.Rgb(0xFFFFFF));
        _digits.AddThemeColorOverride("font_outline_color", OfficialKitAssets.Rgb(0x1A120B));
        _digits.AddThemeConstantOverride("outline_size", 1);
        AddChild(_digits);
    }

    /// <summary>显示计数；Mode 为 Dot 时正数只显示红点。</summary>
    public void SetCount(int count)
    {
        _count = Math.Max(0, count);
        // A count call always drops an earlier SetDot flag, so digits return unless Mode is Dot.
        _dot = false;
        RefreshBadge();
    }

    /// <summary>只显示（或隐藏）红点。</summary>
    public void SetDot(bool on)
    {
        _dot = on;
        // Turning the dot on lifts a zero count to 1 so the badge shows; turning it off zeroes the
        // count, hiding the badge even if a count was set.
        _count = on ? Math.Max(_count, 1) : 0;
        RefreshBadge();
    }

    public void RefreshBadge()
    {
        if (!IsNodeReady()) return;
        EnsureChildren();
        bool show = _count > 0;
        Visible = show;
        if (!show) return;
        bool dotOnly = _dot || Mode == BadgeMode.Dot;
        // For example count 150 with MaxDisplayCount 99 gives "99+"; in dot mode the empty text
        // leaves only the background.
        string text = dotOnly ? "" : _count > MaxDisplayCount
            ? MaxDisplayCount.ToString(CultureInfo.InvariantCulture) + "+"
            : _count.ToString(CultureInfo.InvariantCulture);
        _digits.Text = text;
        // Width is the label's minimum width plus 4 px on each side, never below 16, so the height
        // is always 16 and short text stays 16 wide.
        float w = dotOnly ? DotSize : Mathf.Max(DotSize, _digits.GetMinimumSize().X + DigitPad * 2f);
        var size = OfficialSkinPresets.Vec(w, DotSize);
        CustomMinimumSize = size;
        Size = size;
        _bg.Size = size;
        _digits.Size = size;
        PlaceOnAnchor();
    }

    /// <summary>挂到 target 右上角，offset 为相对右上角的偏移。</summary>
    public void AttachToTopRight(Control target, Vector2 offset)
    {
        if (target == null) return;
        // Removes the handler from the previous anchor so its resizes no longer move the badge.
        if (_anchor != null && GodotObject.IsInstanceValid(_anchor)) _anchor.Resized -= PlaceOnAnchor;
        _anchor = target;
        _anchorOffset = offset;
        if (GetParent() != target)
        {
            // A Godot node has only one parent, so the badge is detached before being added to
            // target.
            GetParent()?.RemoveChild(this);
            target.AddChild(this);
        }
        target.Resized += PlaceOnAnchor;
        PlaceOnAnchor();
    }

    private void PlaceOnAnchor()
    {
        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor)) return;
        // Falls back to DotSize before the badge is sized. Example: anchor width 200, badge width
        // 24, offset (−2, −6) gives position (174, −6).
        float w = Size.X > 0 ? Size.X : DotSize;
        Position = OfficialSkinPresets.Vec(_anchor.Size.X - w + _anchorOffset.X, _anchorOffset.Y);
    }

    public override void _ExitTree()
    {
        if (_anchor != null && GodotObject.IsInstanceValid(_anchor)) _anchor.Resized -= PlaceOnAnchor;
        _anchor = null;
    }
}
