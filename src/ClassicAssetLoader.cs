using System.Collections.Generic;
using System.Text.Json;
using Godot;
using FileAccess = Godot.FileAccess;

/// <summary>
/// 经典UI 资产加载器 — 统一走 ResourcePackRegistry（下载 APK 包机制）。
///
/// ★ 资源链：
///   1. ResourcePackRegistry.Get("经典UI", key) 命中 → 用 APK 包原始字节
///   2. 包 miss          → FileAccess.FileExists(res://) → GodotFile 路径
///   3. 全 miss / 解码失败 → MakeFallbackAsset（16×16 magenta）+ GameLog.E
///
/// 格式支持（LoadWasUncached 内部 magic 嗅探，不读扩展名）：
///   - WAS: WasReader 解析多 direction/frame
///   - PNG: magic "\x89PNG"（Godot.Image.LoadPngFromBuffer）
///   - PNG 帧序列: JSON 描述（首字节 '{'）
///
/// 调用点：ItemIcon / AvatarView / HpBar / MpBar / GameMenu / GameDialog /
/// LeftCornerWidget 等 — ClassicAssetLoader.LoadWas(absPath) — KeyFromAssetPath
/// normalize res:// 前缀。
/// </summary>
public static class ClassicAssetLoader
{
    public const string ASSETS_ROOT = "res://client/assets/经典风格";
    public const string MANIFEST_PATH = "res://client/assets/经典风格/manifest.json";

    /// <summary>
    /// 读 manifest.json · 列出全部资源（只返回 list · 不预解码）
    /// 沿用：res://client/assets/经典风格/manifest.json
    /// </summary>
    public static List<ManifestEntry> LoadManifest()
    {
        var result = new List<ManifestEntry>();
        // A missing manifest or a failed open yields an empty list rather than an error.
        if (!FileAccess.FileExists(MANIFEST_PATH)) return result;
        using var file = FileAccess.Open(MANIFEST_PATH, FileAccess.ModeFlags.Read);
        if (file == null) return result;
        string json = file.GetAsText();
        var parsed = Json.ParseString(json);
        // Anything other than a top-level JSON array, including unparsable text, also yields an
        // empty list.
        if (parsed.VariantType != Variant.Type.Array) return result;
        var arr = parsed.AsGodotArray();
        foreach (var item in arr)
        {
            // Every key is optional: absent string fields become "" and an absent size_bytes
            // becomes 0.
            var dict = item.AsGodotDictionary();
            result.Add(new ManifestEntry
            {
                ChineseName = dict.ContainsKey("chinese_name") ? (string)dict["chinese_name"] : "",
                Category = dict.ContainsKey("category") ? (string)dict["category"] : "",
                SourceWdf = dict.ContainsKey("source_wdf") ? (string)dict["source_wdf"] : "",
                SourceHash = dict.ContainsKey("source_hash") ? (string)dict["source_hash"] : "",
                OutputPath = dict.ContainsKey("output_path") ? (string)dict["output_path"] : "",
                SizeBytes = dict.ContainsKey("size_bytes") ? (long)dict["size_bytes"] : 0,
            });
        }
        // Counts entries present in neither the pack nor on disk; entries with an empty OutputPath
        // are skipped and never counted.
        int missing = 0;
        foreach (var entry in result)
        {
            if (string.IsNullOrEmpty(entry.OutputPath)) continue;
            if (ResourcePackRegistry.Has("经典UI", ResourcePackRegistry.KeyFromAssetPath(entry.OutputPath)))
                continue;
            if (!FileAccess.FileExists(entry.OutputPath))
            {
                GameLog.E($"[ClassicAssetLoader·资源 hash 验] missing: {entry.OutputPath} (wdf={entry.SourceWdf} hash={entry.SourceHash})");
                missing++;
            }
        }
        if (missing > 0)
            GameLog.E($"[ClassicAssetLoader·资源 hash 验] 沿 manifest {result.Count} entries · 缺 {missing} 资源 · 沿 fallback magenta");
        // This summary is logged on every call, including when missing is 0.
        GameLog.D($"[ClassicAssetLoader·资源检查] manifest={result.Count} · 包+散装均缺={missing}");
        return result;
    }

    /// <summary>
    /// Plain record filled by LoadManifest; it is not used by the loading paths.
    /// </summary>
    public class ManifestEntry
    {
        public string ChineseName, Category, SourceWdf, SourceHash, OutputPath;
        public long SizeBytes;
    }

    // ==================================================================
    // WAS 二进制帧集合加载（main schema · Godot/C# 沿 WasReader.cs 沿调）
    // ==================================================================
    //
    // adapt-client main 动画消费侧状态：
    //   PNG 是 canonical 源（Aseprite 可编辑）
    //   WAS 是 legacy loader / 兼容路径（Lua 游戏逻辑消费）
    //   当前动画通道以 C#/CharacterSpriteRenderer 自消费为主（含 WasTool.LoadWasTextures 拷贝等价逻辑）
    //
    // 调用者：LeftCornerWidget(portrait) · GameMenu(button) · GameDialog(charSprite)
    public class WasAsset
    {
        /// <summary>
        /// Frames is indexed [direction, frame] and sized DirectionNum × FrameNum.
        /// </summary>
        public int DirectionNum, FrameNum;
        public int Width, Height;
        /// <summary>
        /// Anchor point: in the blit path each frame is pasted at (BaseX - frame.X, BaseY -
        /// frame.Y) on a Width×Height canvas; PNG and placeholder assets leave these at 0.
        /// </summary>
        public int BaseX, BaseY;
        /// <summary>
        /// In the non-blit WAS path a slot stays null when WasReader returns no image for it.
        /// </summary>
        public ImageTexture[,] Frames;
        /// <summary>
        /// Valid is also true for placeholders, so callers must check IsFallback to tell them
        /// apart.
        /// </summary>
        public bool Valid;
        public bool IsFallback;  // true = 16×16 magenta 占位（caller 可 silent skip 不渲染）
    }

    // 复用缓存（key=resPath）· 仅缓存“成功解码”项 · 绝不缓存回退占位
    private static readonly Dictionary<string, WasAsset> _wasCache = new();

    /// <summary>
    /// A cache hit returns the same instance to every caller. The key is the exact path string, so
    /// two spellings of one asset get separate entries.
    /// </summary>
    public static WasAsset LoadWas(string resPath)
    {
        if (_wasCache.TryGetValue(resPath, out var cached)) return cached;
        var loaded = LoadWasUncached(resPath);
        // Placeholders are never stored, so an asset that was missing is looked up again on the
        // next call.
        if (loaded.Valid && !loaded.IsFallback) _wasCache[resPath] = loaded;
        return loaded;
    }

    // 客户端动画性能关键路径 · 沿 magenta 16×16 + GameLog.E
    private static WasAsset LoadWasUncached(string resPath)
    {
        // Only the WAS branch fills this object; the PNG, sequence and fallback branches build
        // their own.
        var asset = new WasAsset();

        // 包→散装路径：registry Miss 时回落 FileAccess.FileExists(res://)（HOST 沿散装开发态使用）
        var data = ResourcePackRegistry.Get("经典UI", ResourcePackRegistry.KeyFromAssetPath(resPath));
        if (data == null)
        {
            if (!Godot.FileAccess.FileExists(resPath))
            {
                GameLog.E($"[ClassicAssetLoader] was 包+散装均缺: {resPath} · 沿 fallback magenta 16×16");
                return MakeFallbackAsset(resPath, "file missing");
            }
            using var file = Godot.FileAccess.Open(resPath, Godot.FileAccess.ModeFlags.Read);
            if (file == null)
            {
                GameLog.E($"[ClassicAssetLoader] was 打开失败: {resPath} · 沿 fallback magenta 16×16");
                return MakeFallbackAsset(resPath, $"open fail err={Godot.FileAccess.GetOpenError()}");
            }
            // Reads the whole file into memory before sniffing.
            data = file.GetBuffer((long)file.GetLength());
        }
        // ★魔法嗅探：PNG 走 Godot native decoder · JSON 走帧序列 · WAS 走 WasReader
        if (IsPng(data)) return LoadPngAsset(resPath, data);
        // A leading '{' marks a JSON descriptor; any exception while loading it becomes a
        // placeholder instead of propagating.
        if (data.Length > 0 && data[0] == (byte)'{')
        {
            try { return LoadFrameSequence(resPath, data); }
            catch (System.Exception ex)
            {
                GameLog.E($"[ClassicAssetLoader] 帧序列加载失败: {resPath} ({ex.Message}) · 沿 fallback magenta 16×16");
                return MakeFallbackAsset(resPath, "sequence fail");
            }
        }

        // All remaining data goes to WasReader, including an empty byte array.
        var reader = new WasReader(data);
        if (!reader.IsValid)
        {
            GameLog.E($"[ClassicAssetLoader] WasReader 解析失败: {resPath} · 沿 fallback magenta 16×16");
            return MakeFallbackAsset(resPath, "parse fail");
        }

        // Copies the header so the canvas size and anchor match what WasReader reports.
        asset.DirectionNum = reader.DirectionNum;
        asset.FrameNum = reader.FrameNum;
        asset.Width = reader.Width;
        asset.Height = reader.Height;
        asset.BaseX = reader.BaseX;
        asset.BaseY = reader.BaseY;

        // ★`NE_COMPOSE`：canvas ≠ visible_bounds（NE-encoded · 客户端 BlitRect 居中）
        // 沿：legacy SDL2 `rcDist = bounds; rcDist.x -= (base_x - x); y -= (base_y - y); blit`
        asset.Frames = new ImageTexture[asset.DirectionNum, asset.FrameNum];
        for (int d = 0; d < asset.DirectionNum; d++)
        {
            for (int f = 0; f < asset.FrameNum; f++)
            {
                var frame = reader.GetFrame(d, f);
                // PNG 头像 (原画 = crop bbox + non-zero offset) × TP-flag WAS (h=1 / x=0 / 多帧同 flag) 都用 BlitRect 重组
                bool needBlit =
                    reader.Flag == "TP" ||
                    resPath.StartsWith(
                        "res://client/assets/经典风格/官服新版经典/",
                        System.StringComparison.Ordinal);
                // The blit path applies to TP-flag WAS data and to every path under the listed
                // folder, whatever its flag.
                if (needBlit)
                {
                    // The canvas starts fully transparent. For example, with BaseX=40 and frame
                    // X=10 the frame lands at x=30. If the frame is missing, the blank canvas is
                    // still stored, so every slot in this path gets a texture.
                    using var canvas = Godot.Image.CreateEmpty(reader.Width, reader.Height, false, Godot.Image.Format.Rgba8);
                    if (frame.HasValue && frame.Value.Img != null)
                    {
                        canvas.BlitRect(
                            frame.Value.Img,
                            new Godot.Rect2I(0, 0, frame.Value.Width, frame.Value.Height),
                            new Godot.Vector2I(reader.BaseX - frame.Value.X, reader.BaseY - frame.Value.Y));
                    }
                    asset.Frames[d, f] = Godot.ImageTexture.CreateFromImage(canvas);
                }
                else
                {
                    // NE-flag WAS / 多方向不同 canvas · 直接 use GetFrame.Img（native canvas + frame origin）
                    if (frame.HasValue && frame.Value.Img != null)
                        asset.Frames[d, f] = Godot.ImageTexture.CreateFromImage(frame.Value.Img);
                }
            }
        }
        asset.Valid = true;
        return asset;
    }

    /// <summary>
    /// Checks only the first four signature bytes. A null or short array returns false, so
    /// LoadFrameSequence rejects such sources.
    /// </summary>
    private static bool IsPng(byte[] d)
        => d != null && d.Length >= 4 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G';

    /// <summary>
    /// Produces a single-frame asset whose canvas is the image size, with BaseX and BaseY left at
    /// 0.
    /// </summary>
    private static WasAsset LoadPngAsset(string resPath, byte[] data)
    {
        var img = new Godot.Image();
        var err = img.LoadPngFromBuffer(data);
        if (err != Godot.Error.Ok)
        {
            GameLog.E($"[ClassicAssetLoader] PNG 解码失败: {resPath} err={err} · 沿 fallback magenta 16×16");
            return MakeFallbackAsset(resPath, $"png decode fail {err}");
        }
        var asset = new WasAsset
        {
            DirectionNum = 1,
            FrameNum = 1,
            Width = img.GetWidth(),
            Height = img.GetHeight(),
            Frames = new ImageTexture[1, 1],
            Valid = true,
        };
        asset.Frames[0, 0] = Godot.ImageTexture.CreateFromImage(img);
        GameLog.D($"[ClassicAssetLoader] PNG 原图 {resPath} · {asset.Width}x{asset.Height}");
        return asset;
    }

    /// <summary>资源缺失时的 16×16 magenta 占位（文件缺失 / FileAccess / parse 失败统一出口）· 禁止交调用方 collapse</summary>
    private static WasAsset MakeFallbackAsset(string resPath, string reason)
    {
        // Marked Valid so callers can still draw it; IsFallback keeps LoadWas from caching it.
        var asset = new WasAsset();
        asset.DirectionNum = 1;
        asset.FrameNum = 1;
        asset.Width = 16;
        asset.Height = 16;
        asset.BaseX = 0;
        asset.BaseY = 0;
        asset.Valid = true;
        asset.IsFallback = true;

        var img = Godot.Image.CreateEmpty(16, 16, false, Godot.Image.Format.Rgba8);
        img.Fill(new Godot.Color(1f, 0f, 1f, 1f));

        asset.Frames = new Godot.ImageTexture[1, 1];
        asset.Frames[0, 0] = Godot.ImageTexture.CreateFromImage(img);
        return asset;
    }

    /// <summary>
    /// The descriptor must supply format, frames, width, height and base_x/base_y; each frame needs
    /// resource and sha256.
    /// </summary>
    private static WasAsset LoadFrameSequence(string resourcePath, byte[] data)
    {
        // Descriptor problems throw here, and LoadWasUncached turns them into the placeholder.
        // That covers bad JSON, missing properties, an unknown format, an empty frame list or a
        // bad source frame.
        using var document = System.Text.Json.JsonDocument.Parse(data);
        var root = document.RootElement;
        // Only the format string "png_frames_v1" is accepted.
        if (root.GetProperty("format").GetString() != "png_frames_v1")
            throw new System.InvalidOperationException("Unsupported frame sequence: " + resourcePath);
        var frames = root.GetProperty("frames");
        if (frames.GetArrayLength() == 0) throw new System.InvalidOperationException("Empty frame sequence: " + resourcePath);
        var asset = new WasAsset
        {
            DirectionNum = 1, FrameNum = frames.GetArrayLength(),
            Width = root.GetProperty("width").GetInt32(), Height = root.GetProperty("height").GetInt32(),
            BaseX = root.GetProperty("base_x").GetInt32(), BaseY = root.GetProperty("base_y").GetInt32(),
            Frames = new ImageTexture[1, frames.GetArrayLength()], Valid = true,
        };
        // index tracks the slot in Frames[0, ...], so frames keep the descriptor's array order.
        int index = 0;
        foreach (var frame in frames.EnumerateArray())
        {
            string source = frame.GetProperty("resource").GetString();
            var sourceData = ResourcePackRegistry.Get("经典UI", ResourcePackRegistry.KeyFromAssetPath(source));
            if (sourceData == null && Godot.FileAccess.FileExists(source)) sourceData = Godot.FileAccess.GetFileAsBytes(source);
            // Requiring PNG bytes means the LoadWas call below takes the PNG branch and cannot
            // recurse into another descriptor.
            if (sourceData == null || !IsPng(sourceData)) throw new System.InvalidOperationException("Packed source PNG missing: " + source);
            // The hash is lowercase hex and is compared exactly, so the descriptor's sha256 value
            // must also be lowercase.
            string actual = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sourceData)).ToLowerInvariant();
            if (actual != frame.GetProperty("sha256").GetString()) throw new System.InvalidOperationException("Source frame hash mismatch: " + source);
            // Goes through LoadWas, so a decoded source is cached and shared with any other use of
            // the same path.
            var source_ = LoadWas(source);
            // Each source must be a real single-frame image exactly the descriptor's canvas size;
            // a 64×64 descriptor rejects a 64×63 source.
            if (!source_.Valid || source_.IsFallback || source_.FrameNum != 1 || source_.Width != asset.Width || source_.Height != asset.Height)
                throw new System.InvalidOperationException("Source frame canvas mismatch: " + source);
            // Only the source's first texture is taken, so the sequence's frames are the same
            // texture objects held by the cached source assets.
            asset.Frames[0, index++] = source_.Frames[0, 0];
        }
        GameLog.I($"[ClassicAssetLoader] PNG sequence {resourcePath} frames={asset.FrameNum} canvas={asset.Width}x{asset.Height} source_bytes=verified");
        return asset;
    }
}
