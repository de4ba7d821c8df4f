/*
 * Draws an experience bar: a background texture stretched across the control, then a fill texture
 * whose width follows the current/maximum ratio, with a centered outlined label showing both
 * numbers. _Ready loads the first frame of each WAS file and builds the label; a texture that
 * fails to load leaves its layer undrawn. SetValue stores the numbers and requests a redraw, which
 * _Draw then paints.
 */
using System;
using Godot;

/// <summary>
/// 召唤兽经验条 — 173x12 填充 on 177x16 底（召唤兽/经验条_填充 / _底），叠加数值文字。
/// </summary>
public partial class PetExpBar : Control
{
    private const string BG_PATH = "res://client/assets/经典风格/召唤兽/经验条_底.was";
    private const string FILL_PATH = "res://client/assets/经典风格/召唤兽/经验条_填充.was";
    private const int BG_W = 177, BG_H = 16;
    private const int FILL_W = 173, FILL_H = 12;
    private const int FILL_OFF = 2;

    private Texture2D _bg, _fill;
    private int _cur;
    private int _max = 1;
    private Label _label;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(BG_W, BG_H);

        var bgWas = ClassicAssetLoader.LoadWas(BG_PATH);
        var fillWas = ClassicAssetLoader.LoadWas(FILL_PATH);
        if (bgWas.Valid && bgWas.FrameNum > 0)
            _bg = bgWas.Frames[0, 0];
        if (fillWas.Valid && fillWas.FrameNum > 0)
            _fill = fillWas.Frames[0, 0];

        _label = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _label.SetAnchorsPreset(LayoutPreset.FullRect);
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.AddThemeFontSizeOverride("font_size", BG_H);
        _label.AddThemeColorOverride("font_color", ClassicColorRules.TEXT_PRIMARY);
        _label.AddThemeConstantOverride("outline_size", 2);
        _label.AddThemeColorOverride("font_outline_color", ClassicColorRules.BLACK);
        if (FontRegistry.CustomFont != null)
            _label.AddThemeFontOverride("font", FontRegistry.CustomFont);
        AddChild(_label);

        QueueRedraw();
    }

    public void SetValue(int cur, int max)
    {
        _cur = Math.Max(0, cur);
        // Keeps the divisor in _Draw at least 1. The label shows the raw max floored at 0, so max
        // 0 reads "0 / 0" with an empty bar.
        _max = Math.Max(1, max);
        if (_label != null)
            _label.Text = $"{_cur:N0} / {Math.Max(0, max):N0}";
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The bar is never drawn narrower than 177 px, and a non-positive height falls back to 16.
        float w = Mathf.Max(Size.X, BG_W);
        float h = Size.Y > 0 ? Size.Y : BG_H;

        if (_bg != null)
            DrawTextureRect(_bg, new Rect2(0, 0, w, h), false);

        if (_fill != null)
        {
            float innerW = w - FILL_OFF * 2;
            // At w = 177 the inner width is 173, so cur 50 of max 200 fills 0.25 * 173 = 43.25 px.
            // A cur above max is clamped to the full width.
            float filled = Mathf.Clamp((float)_cur / _max * innerW, 0, innerW);
            if (filled > 0)
                DrawTextureRect(_fill, new Rect2(FILL_OFF, FILL_OFF, filled, FILL_H), false);
        }
    }
}
