/*
 * Shows a background texture as the bottom child and layers clickable TextureButton hotspots above
 * it at pixel positions. SetBackground creates the background node once, reuses it afterwards, and
 * sizes the control's minimum size to the texture. ClearHotspots tells hotspots apart from the
 * background only by node type.
 */
using System;
using Godot;

/// <summary>
/// 经典背景图 + 透明热点按钮（accuItemClick + coordButtonTo）。
/// 在 [size] 内铺 _bg TextureRect；size 取图尺寸。
/// </summary>
public partial class ClassicImageCanvas : Control
{
    TextureRect _bg;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    public void SetBackground(Texture2D tex)
    {
        if (_bg == null)
        {
            _bg = new TextureRect
            {
                MouseFilter = MouseFilterEnum.Ignore,
                StretchMode = TextureRect.StretchModeEnum.Keep,
                Position = Vector2.Zero,
            };
            AddChild(_bg);
            // Index 0 keeps the background behind any hotspots added earlier, since Godot draws
            // later children on top.
            MoveChild(_bg, 0);
        }
        _bg.Texture = tex;
        // A null texture collapses the minimum size to zero.
        CustomMinimumSize = tex != null ? tex.GetSize() : Vector2.Zero;
    }

    public void ClearHotspots()
    {
        // QueueFree defers deletion, so removed buttons stay children until the end of the frame.
        foreach (var child in GetChildren())
            if (child is TextureButton)
                child.QueueFree();
    }

    /// <param name="centered">true=图中心对齐 pos（覆盖按钮作图标）；false=pos 为左上角（无图标按钮）</param>
    public TextureButton AddHotspot(Texture2D icon, Vector2 pos, Action onClick, bool centered = true)
    {
        // For example, a 32x24 icon centered at (100,50) gets its top-left corner at (84,38).
        Vector2 half = centered && icon != null ? icon.GetSize() / 2f : Vector2.Zero;
        Vector2 basePos = pos - half;
        var btn = new TextureButton
        {
            TextureNormal = icon,
            Position = basePos,
            MouseFilter = MouseFilterEnum.Stop,
        };
        if (onClick != null)
            btn.Pressed += () => onClick();
        // Pressing shifts the button 1px to look pushed in, and ButtonUp restores the captured
        // basePos.
        btn.ButtonDown += () => btn.Position = basePos + new Vector2(1, 1);
        btn.ButtonUp += () => btn.Position = basePos;
        AddChild(btn);
        return btn;
    }
}
