/*
 * Builds an animated backdrop from one static cover and up to four scrolling layers, each drawn as
 * two side-by-side copies of its texture. _Ready creates the nodes once, _Process advances a
 * per-layer horizontal offset every frame, and Layout places both copies from that offset; Layout
 * also reruns on resize. Slot 0 of both arrays stays unused, because layer 1 is the cover.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 登录页官服 5 层视差背景：第 1 层（标题背景）静止铺满，第 2..5 层横向循环平移，越靠前越快。
/// 各层贴图取静态 UI 清单 HUD 键 LoginBgLayer1..LoginBgLayer5；缺图的层不显示。
/// </summary>
public partial class LoginBackgroundFx : Control
{
    public const int LayerCount = 5;
    /// <summary>每层比后一层快的横向速度（像素/秒）。</summary>
    private const float SpeedStep = 6f;

    /// <summary>
    /// Indexed [layer, copy]; a null first copy marks a layer whose texture was missing, and both
    /// _Process and Layout skip it.
    /// </summary>
    private readonly TextureRect[,] _strips = new TextureRect[LayerCount, 2];
    private readonly float[] _offset = new float[LayerCount];

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Added before the strips so it is drawn beneath them.
        AddChild(BuildStaticCover());
        for (int layer = 1; layer < LayerCount; layer++)
        {
            // Array index maps to manifest number index + 1, so indices 1..4 read
            // LoginBgLayer2..LoginBgLayer5.
            var tex = LayerTexture(layer + 1);
            if (tex == null) continue;
            for (int copy = 0; copy < 2; copy++)
            {
                var strip = new TextureRect
                {
                    Name = $"Layer{layer + 1}_{copy}",
                    Texture = tex,
                    MouseFilter = MouseFilterEnum.Ignore,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                };
                AddChild(strip);
                _strips[layer, copy] = strip;
            }
        }
        Resized += Layout;
        Layout();
    }

    /// <summary>静态封面：只铺第 1 层标题背景（加载遮罩等不需要动效处用）。</summary>
    public static Control BuildStaticCover()
    {
        var cover = new TextureRect
        {
            Name = "LoginStaticCover",
            Texture = LayerTexture(1),
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
        };
        cover.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return cover;
    }

    private static Texture2D LayerTexture(int layer) =>
        OfficialStaticUiAssets.TryGetHudSha("LoginBgLayer" + layer, out var sha) ? OfficialUiTextureLoader.LoadBySha(sha) : null;

    public override void _Process(double delta)
    {
        float w = Size.X;
        if (w <= 0f) return;
        for (int layer = 1; layer < LayerCount; layer++)
        {
            if (_strips[layer, 0] == null) continue;
            // Speed is SpeedStep × layer, so index 4 moves 24 px/s; the modulo keeps the offset
            // below the width, e.g. width 1280 and offset 1275 plus 10 wraps to 5.
            _offset[layer] = (_offset[layer] + (float)delta * SpeedStep * layer) % w;
        }
        Layout();
    }

    /// <summary>每层两张首尾相接，按偏移左移并循环。</summary>
    private void Layout()
    {
        for (int layer = 1; layer < LayerCount; layer++)
        {
            for (int copy = 0; copy < 2; copy++)
            {
                var strip = _strips[layer, copy];
                if (strip == null) continue;
                strip.Size = Size;
                // Copy 0 sits at −offset and copy 1 directly after it at width − offset, so
                // together they fill the view; offset 300 on width 1280 puts them at −300 and 980.
                strip.Position = new Vector2(copy * Size.X - _offset[layer], 0f);
            }
        }
    }
}
