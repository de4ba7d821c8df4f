/*
 * Plays a one-shot marker animation at a clicked world position. `Spawn` obtains a shared
 * `WasReader` that is loaded at most once from a wdf archive, then adds a new node under the game
 * root's YSortLayer. Each node advances one frame every 0.07 s in `_Process` and frees itself
 * after the last frame. Every instance reads the same static reader and frame textures.
 */
using Godot;
using System.IO;

/// <summary>
/// 点击移动的光圈特效.
/// Plays the marker animation once at the clicked position inside YSortLayer,
/// then frees itself.
/// </summary>
public partial class ClickMoveEffect : Node2D
{
    private const string WasKey = "0x0D98AC0A";
    private const float AnimInterval = 0.07f;

    // Static: cached across spawns so we don't reload the wdf every click
    private static WasReader _cachedWas;
    /// <summary>
    /// This flag is set before any checks in `LoadWas`, so a failed load is never retried. Only a
    /// fully valid reader fills the cache.
    /// </summary>
    private static bool _loadTried;

    private Sprite2D _sprite;
    private int _frame;
    private float _timer;
    private int _frameNum;

    private static readonly string _wdfPath = AssetPaths.ClientAsset("wdf/登陆资源.wdf");

    /// <summary>Spawn a click-move effect at the given world position.</summary>
    public static void Spawn(Vector2 worldPos)
    {
        var was = LoadWas();
        // No node is created when the reader is unavailable.
        if (was == null) return;

        var gameRoot = SceneManager.GetGameRoot();
        var parent = gameRoot?.GetNodeOrNull<Node2D>("YSortLayer");
        if (parent == null)
        {
            GameLog.D("[ClickMoveEffect] YSortLayer 缺失 · 跳过光圈");
            return;
        }
        var fx = new ClickMoveEffect
        {
            Position = worldPos,
            Name = "ClickMoveFx"
        };
        parent.AddChild(fx);
    }

    private static WasReader LoadWas()
    {
        if (_cachedWas != null) return _cachedWas;
        if (_loadTried) return null;
        _loadTried = true;

        var wdfPath = _wdfPath;
        if (!File.Exists(wdfPath)) { GameLog.D($"[ClickMoveEffect] wdf 不存在: {wdfPath}"); return null; }

        var wdf = new WdfReader(wdfPath);
        if (!wdf.IsValid) { GameLog.D("[ClickMoveEffect] WdfReader 无效"); return null; }
        if (!wdf.GetEntryInfo(WasKey, out long offset, out long size))
        {
            GameLog.D($"[ClickMoveEffect] wdf 无条目 {WasKey}");
            return null;
        }

        // The reader is opened on the same archive path, limited to the entry's offset and size.
        var was = new WasReader(wdfPath, offset, size);
        if (!was.IsValid) { GameLog.D("[ClickMoveEffect] WasReader 无效"); return null; }
        _cachedWas = was;
        return _cachedWas;
    }

    public override void _Ready()
    {
        _sprite = new Sprite2D
        {
            Centered = false,
        };
        AddChild(_sprite);
        // The frame count is read once here and stays 0 when no reader is cached.
        _frameNum = _cachedWas?.FrameNum ?? 0;
        ShowFrame(0);
    }

    public override void _Process(double delta)
    {
        // With no frames, the node frees itself on its first process tick.
        if (_cachedWas == null || _frameNum <= 0) { QueueFree(); return; }
        _timer += (float)delta;
        if (_timer < AnimInterval) return;
        // Subtracting the interval instead of resetting keeps the leftover time: a delta of 0.1
        // leaves 0.03. Only one frame advances per tick, though.
        _timer -= AnimInterval;
        _frame++;
        // With 5 frames, frames 0 to 4 are shown and the node frees when `_frame` reaches 5, about
        // 0.35 s after spawning.
        if (_frame >= _frameNum)
        {
            QueueFree();
            return;
        }
        ShowFrame(_frame);
    }

    private void ShowFrame(int frame)
    {
        if (_sprite == null || _cachedWas == null || _frameNum <= 0) return;
        var (tex, offsetX, offsetY) = LayeredWasStack.GetCachedFrameTextureWithOffset(_cachedWas, 0, frame % _frameNum);
        if (tex == null) return;
        _sprite.Texture = tex;
        // Because `Centered` is false, negating the offset places the frame's (offsetX, offsetY)
        // pixel exactly at the node's position.
        _sprite.Offset = new Vector2(-offsetX, -offsetY);
    }
}
