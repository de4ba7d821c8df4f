/*
 * Turns decoded wardrobe frames into Godot textures, keeping one texture per frame object and
 * counting how many were created and how long creation took. The same RGBA conversion also gives
 * non-transparent bounds, cropped thumbnails for mounts, auras and footprints, and the shadow
 * sprite texture. A preview thumbnail comes from a cached PNG when one exists. Otherwise a
 * background fetch decodes the PNG and passes the finished texture to a callback later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// 官服占位的同进程像素纹理联合缓存。
/// 解码结果仍属于官服目录内存缓存本身；这里只把像素帧映射到Godot纹理。
/// CPU帧缓存带磁盘配额，RGBA纹理是其派生视图，正常执行路径中不持久化。
/// ConditionalWeakTable以帧像素对象身份为键：同一名称的不同方向、旧世界或大小写变体
/// 各自绑定自己的像素，不能像普通字典那样让Equals把它们压成同一个GPU纹理。
/// </summary>
public static class OfficialComponentTextures
{
    public static long CreatedCount { get; private set; }
    public static long CreationTicks { get; private set; }
    /// <summary>
    /// Seeds a 1 by 1 image that LoadPngFromBuffer then replaces with the decoded PNG.
    /// </summary>
    private static readonly byte[] OnePixelRgba = new byte[4];
    private static readonly ConditionalWeakTable<OfficialWardrobeLibrary.Frame, ImageTexture> textures = new();
    public static ImageTexture Get(OfficialWardrobeLibrary.Frame frame)
        => textures.GetValue(frame, static value =>
        {
            // The timing covers image wrapping and texture upload for new entries only; cache hits
            // add nothing to either counter.
            long started = Stopwatch.GetTimestamp();
            using var image = Godot.Image.CreateFromData(value.Width, value.Height, false, Godot.Image.Format.Rgba8, value.Pixels);
            CreatedCount++;
            var surface = ImageTexture.CreateFromImage(image);
            CreationTicks += Stopwatch.GetTimestamp() - started;
            return surface;
        });

    /// <summary>
    /// 将已经解码出来的帧显式纳入暖缓存。
    /// 这里不触发重新读取，已有条目不会重新建立；调用方只在确有显示意图时逐动作传入，
    /// 以免所有动作一次性全部拥有Godot GPU纹理。
    /// </summary>
    public static void Keep(OfficialWardrobeLibrary.Frame frame) => Get(frame);

    public static Godot.Rect2I GetUsedBounds(OfficialWardrobeLibrary.Frame frame)
    {
        // A null or zero-sized frame gives the default empty rectangle.
        if (frame == null || frame.Width <= 0 || frame.Height <= 0) return default;
        using var image = Godot.Image.CreateFromData(frame.Width, frame.Height, false, Godot.Image.Format.Rgba8, frame.Pixels);
        return image.GetUsedRect();
    }

    /// <summary>
    /// 装饰衣橱的资产图标必须反映所选部件自带Q版官服占位的真实形态；
    /// 绝不能直接把当前武侠化结果整张缩放下去，否则“官服版”和“武侠版”会变成同一张图。
    /// 有预览PNG时使用预览图；否则对坐骑、光环和足迹从官服Q版占位中取非透明边界，
    /// 保留其真实轮廓与尺度（这是当前可作为图标的官服侧像素来源）。
    /// </summary>
    public static Godot.ImageTexture LoadItemThumbnail(OfficialWardrobeLibrary library, OfficialWardrobeLibrary.Item item,
        Action<Godot.ImageTexture> onReady = null)
    {
        if (item == null) return null;
        if (!string.IsNullOrEmpty(item.PreviewSha))
        {
            // A cached preview is decoded synchronously, and an unreadable PNG throws instead of
            // returning null.
            if (OfficialComponentRuntime.TryReadCachedPreview(item.PreviewSha, out var cached))
            {
                using var png = Godot.Image.CreateFromData(1, 1, false, Godot.Image.Format.Rgba8, OnePixelRgba);
                if (png.LoadPngFromBuffer(cached) != Godot.Error.Ok) throw new InvalidDataException("官服预览PNG无法读取：" + item.PreviewSha);
                return Godot.ImageTexture.CreateFromImage(png);
            }
            // This call is not awaited: the caller gets null now, and onReady receives the texture
            // later only if the fetch and decode succeed.
            _ = FetchPreviewThumbnailAsync(item.PreviewSha, onReady);
            return null;
        }
        // Only these three slots use frame pixels, so any other slot without a preview hash gets
        // no thumbnail.
        bool eligible = library != null && !string.IsNullOrEmpty(item.Thumbnail) && item.Slot is "mount" or "aura" or "footprint";
        if (!eligible) return null;
        var clip = library.Load(item.Thumbnail);
        if (clip?.Frames == null || clip.Frames.Length == 0) return null;
        // Only the first frame is used, cropped to its non-transparent bounds, and a fully
        // transparent frame gives null.
        var frame = clip.Frames[0];
        using var image = Godot.Image.CreateFromData(frame.Width, frame.Height, false, Godot.Image.Format.Rgba8, frame.Pixels);
        var used = image.GetUsedRect();
        if (!used.HasArea()) return null;
        using var cropped = image.GetRegion(used);
        return Godot.ImageTexture.CreateFromImage(cropped);
    }

    private static async Task FetchPreviewThumbnailAsync(string sha, Action<Godot.ImageTexture> onReady)
    {
        try
        {
            // ConfigureAwait(false) may resume away from the main thread, so texture creation and
            // the callback are deferred to the main loop whenever one exists.
            var png = await OfficialComponentRuntime.ReadPreviewAsync(sha).ConfigureAwait(false);
            var image = Godot.Image.CreateFromData(1, 1, false, Godot.Image.Format.Rgba8, OnePixelRgba);
            if (image.LoadPngFromBuffer(png) != Godot.Error.Ok)
            {
                image.Dispose();
                GameLog.W("[OfficialComponentTextures] 异步缩略图 PNG 解码失败 sha=" + sha);
                return;
            }
            // The image is disposed after the callback whether or not the callback throws, and
            // errors before that point are only logged.
            if (Godot.Engine.GetMainLoop() is not null)
                Godot.Callable.From(() => { try { onReady?.Invoke(Godot.ImageTexture.CreateFromImage(image)); } finally { image.Dispose(); } }).CallDeferred();
            else
            { try { onReady?.Invoke(Godot.ImageTexture.CreateFromImage(image)); } finally { image.Dispose(); } }
        }
        catch (Exception e) { GameLog.W($"[OfficialComponentTextures] 异步拉取缩略图失败 sha={sha} reason={e.Message}"); }
    }

    public static void ApplyShadow(Godot.Sprite2D view, WasReader.ComponentPlayback.Shadow shadow, Godot.Vector2 origin)
    {
        var scale = new Godot.Vector2(shadow.ScaleX, shadow.ScaleY);
        // With Centered off, Position marks the top-left corner of the frame: origin (100,50),
        // shadow offset (2,3), frame offset (-10,-4) and scale 0.5 give (97,51).
        view.Centered = false;
        view.Scale = scale;
        view.Texture = Get(shadow.Frame);
        view.Material = OfficialAssemblyMaterial.Premultiplied();
        // SaveChar空间的影子帧偏移需要再经viewScale转到屏幕。
        view.Position = origin + new Godot.Vector2(shadow.X, shadow.Y) + new Godot.Vector2(shadow.Frame.X, shadow.Frame.Y) * scale;
        view.Modulate = new Godot.Color(1, 1, 1, shadow.Alpha);
        // A shadow with zero alpha stays hidden even when it is flagged visible.
        view.Visible = shadow.Visible && shadow.Alpha > 0f;
    }
}
