/*
 * Dims the battle background behind a spell. The constructor adds a hidden full-size ColorRect as
 * the root's first child. Each per-frame Sample call shows it at the show frame and keeps the base
 * alpha until the fade frame. It then steps the alpha through the fade factors and hides the rect.
 * The JSON rules are read once into a static field shared by every instance.
 */
using Godot;
using System;
using System.Text.Json;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 官服战斗法术背景压暗媒体。
/// 从显示帧起以 A = 背景透明度 / alpha_divisor 压住战斗背景；
/// 效果结束后透明度依次乘以 1、0.666667、0.333333、0。
/// </summary>
public sealed class OfficialBattleBackground
{
    /// <summary>从运行时数据缓存加载的背景媒体参数，缺失时使用默认值。</summary>
    static readonly JsonElement Rules = Load();

    static JsonElement Load()
    {
        // Only a cached file with text is parsed; a missing or empty file falls through to the
        // built-in defaults.
        if (DORSAREN.Net.RuntimeDataStore.TryReadText("official_battle/background.json", out var text) && !string.IsNullOrEmpty(text))
        {
            using var doc = JsonDocument.Parse(text);
            // Clone detaches the element from the document, which the using statement disposes on
            // return.
            return doc.RootElement.Clone();
        }

        GameLog.W("[OfficialBattleBackground] background.json 尚未缓存，启用默认压暗参数");
        using var fallback = JsonDocument.Parse("{\"alpha_divisor\":256.0,\"fade_factors\":[1.0,0.6666666666666666,0.3333333333333333,0.0],\"fade_end_frame\":4}");
        return fallback.RootElement.Clone();
    }

    readonly ColorRect _overlay;
    readonly Color _color;
    readonly int? _showFrame;
    readonly int _fadeFrame;
    bool _shown;

    public bool Finished { get; private set; }

    public OfficialBattleBackground(Node2D root, Vector2 size, int magicId, Color backgroundColor, int backgroundAlpha, int? showFrame, int effectEndFrame)
    {
        _showFrame = showFrame;
        // The fade never starts before the show frame: with show 30 and effect end 20 the fade
        // frame is 30, and without a show frame it is the effect end.
        _fadeFrame = Math.Max(showFrame.GetValueOrDefault(effectEndFrame), effectEndFrame);
        // Example: alpha 128 over the default divisor 256 gives 0.5.
        _color = backgroundColor with { A = backgroundAlpha / Rules.GetProperty("alpha_divisor").GetSingle() };
        _overlay = ClassicPanelTemplate.ColorBox();
        _overlay.Name = "OfficialMagicBackground";
        _overlay.MouseFilter = Control.MouseFilterEnum.Ignore;
        _overlay.Position = Vector2.Zero;
        _overlay.Size = size;
        _overlay.Visible = false;
        root.AddChild(_overlay);
        // Index 0 draws the overlay first, beneath the root's other children.
        root.MoveChild(_overlay, 0);
        // Without a show frame the object is finished at once, so Sample returns before reading
        // the show frame's value.
        Finished = showFrame is null;
        GameLog.I($"[OfficialBackground.PREPARE] magic={magicId} color={_color} show={showFrame} fade={_fadeFrame} size={size} source=war2021_background");
    }

    public void Sample(int frame)
    {
        if (Finished || frame < _showFrame!.Value)
            return;
        if (!_shown)
        {
            _overlay.Visible = true;
            _shown = true;
            GameLog.I($"[OfficialBackground.SHOW] frame={frame} alpha={_color.A:F6}");
        }
        // With fade frame 20: frame 18 gives -2 and full alpha, frame 22 gives factor 0.333333
        // (0.5 becomes about 0.167), and frame 24 reaches the default end of 4 and hides the
        // overlay.
        var elapsed = frame - _fadeFrame;
        if (elapsed >= Rules.GetProperty("fade_end_frame").GetInt32())
        {
            _overlay.Visible = false;
            Finished = true;
            GameLog.I($"[OfficialBackground.DONE] frame={frame}");
            return;
        }
        // fade_factors needs at least fade_end_frame entries, since indexes 0 through
        // fade_end_frame minus 1 are read.
        var factor = elapsed < 0 ? 1.0f : Rules.GetProperty("fade_factors")[elapsed].GetSingle();
        var color = _color;
        color.A *= factor;
        _overlay.Color = color;
    }

    /// <summary>
    /// Hides the overlay and queues the node for freeing, so Sample should not run afterwards.
    /// </summary>
    public void Release()
    {
        _overlay.Visible = false;
        _overlay.QueueFree();
    }
}
