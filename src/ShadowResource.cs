// ShadowResource — S-1：经典 GOU→WIX/WAS 投影。
//
// 原 pipeline-old/gou_to_wix.py 测试后已删除；阴影为稳定逆向资产，直接固化为
// client/模型/阴影/阴影.was，运行时以 GDScript 风格静态工具加载，不产生专用节点。

using Godot;

// v0.18.5 砍 DravaNex 命名空间规范(与 Lua 源文件夹结构无关), 同步 SceneManager 跨 namespace 消费。

public static class ShadowResource
{
    private static Image _shadowImage;
    private static ImageTexture _shadowTexture;
    private static int _shadowOffsetX;
    private static int _shadowOffsetY;
    /// <summary>
    /// Set before the first load attempt, so a missing or bad file is logged once and never
    /// retried, and IsLoaded stays false.
    /// </summary>
    private static bool _attempted;
    private static string ShadowWasPath =>
        AssetPaths.ClientAsset(@"模型/阴影/阴影.was");

    public static ImageTexture GetTexture()
    {
        EnsureLoaded();
        return _shadowTexture;
    }

    public static Image GetImage()
    {
        EnsureLoaded();
        return _shadowImage;
    }

    /// <summary>
    /// Offsets come from the frame's X and Y and are (0, 0) if loading failed.
    /// </summary>
    public static (int offsetX, int offsetY) GetOffset()
    {
        EnsureLoaded();
        return (_shadowOffsetX, _shadowOffsetY);
    }

    public static bool IsLoaded => _shadowTexture != null;

    /// <summary>
    /// Returns null when the shadow failed to load. The sprite is centred on the foot anchor with
    /// nearest filtering, and the frame offsets are not applied here.
    /// </summary>
    public static Sprite2D MakeShadowSprite(Vector2 footAnchor)
    {
        var tex = GetTexture();
        if (tex == null) return null;
        return new Sprite2D
        {
            Texture = tex,
            Centered = true,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            Position = footAnchor
        };
    }

    private static void EnsureLoaded()
    {
        if (_attempted) return;
        _attempted = true;

        // IC-ASSETS-DECOUPLE: 模型包(a700)内 → 磁盘 fallback；消灭原 DirAccess 绝对路径死读 bug
        var wasBytes = ModelFS.ReadBytes(ShadowWasPath);
        if (wasBytes == null)
        {
            GameLog.E("[ShadowResource] 阴影.was 缺(模型包+磁盘均无): " + ShadowWasPath);
            return;
        }

        var wasReader = new WasReader(wasBytes);
        if (!wasReader.IsValid)
        {
            GameLog.E("[ShadowResource] WAS 解析失败: " + ShadowWasPath);
            return;
        }

        // Only frame 0/0 of the WAS data is used; a missing frame or image aborts loading and
        // leaves every field unset.
        var frame = wasReader.GetFrame(0, 0);
        if (!frame.HasValue || frame.Value.Img == null)
        {
            GameLog.E("[ShadowResource] WAS 帧 0/0 提取失败: " + ShadowWasPath);
            return;
        }

        // Image, offsets and texture are assigned together only after every check passes, so a
        // failed load leaves both images null and the offsets at zero.
        _shadowImage = frame.Value.Img;
        _shadowOffsetX = frame.Value.X;
        _shadowOffsetY = frame.Value.Y;
        _shadowTexture = ImageTexture.CreateFromImage(_shadowImage);
        GameLog.D($"[ShadowResource] IC-ASSETS-DECOUPLE v0.1 · 散装 WAS 加载成功 · {ShadowWasPath} · " +
                  $"size={_shadowImage.GetWidth()}x{_shadowImage.GetHeight()} · offset=({_shadowOffsetX},{_shadowOffsetY})");
    }
}
