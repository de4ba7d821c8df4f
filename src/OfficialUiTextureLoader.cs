/*
 * Loads UI textures from several sources and keeps them in process-wide dictionaries. One source
 * is single frames or frame lists decoded by hash from WDF archives. Another is textures reached
 * through a SHA256 → spec string → kit loader chain. The third is whole images or frame clips from
 * the classic resource pack. WDF loads share one WdfReader per resolved file, pull one raw record,
 * decode it with WasReader and wrap the frames as ImageTexture, and they remember failed keys so
 * the same record is not decoded again. Classic lookups try the kit loader, then a WAS load, then
 * the raw pack bytes; every dictionary shares one lock and ClearCache empties them all together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Godot;

/// <summary>
/// Every cache below is read and written only under CacheLock, but decoding runs outside the lock,
/// so two threads can decode the same key; each insert re-checks the dictionary and keeps the value
/// stored first.
/// </summary>
public static class OfficialUiTextureLoader
{
    // ------------------------------------------------------------
    // 缓存
    // ------------------------------------------------------------
    private static readonly object CacheLock = new object();

    /// <summary>
    /// Resource pack id passed to every ResourcePackRegistry and LayeredWasStack call in this
    /// class.
    /// </summary>
    private const string ClassicUiPackId = "经典UI";
    private const string ClassicKitPath = "res://client/assets/";

    // WDF 路径 → WdfReader（共享句柄）
    private static readonly Dictionary<string, WdfReader> WdfCache =
        new Dictionary<string, WdfReader>(StringComparer.Ordinal);

    // 逻辑键 → 已解码纹理（键空间: "<abs_path>#0x<hash_hex>@<dir>.<frame>"）
    private static readonly Dictionary<string, Texture2D> WdfTexCache =
        new Dictionary<string, Texture2D>(StringComparer.Ordinal);

    // 失败记忆（避免反复解码烂 hash）
    private static readonly HashSet<string> WdfFailed =
        new HashSet<string>(StringComparer.Ordinal);

    // 逻辑键 → 当前 WDF 中全部帧纹理（按方向）
    private static readonly Dictionary<string, Texture2D[]> WdfFramesCache =
        new Dictionary<string, Texture2D[]>(StringComparer.Ordinal);

    /// <summary>
    /// Remembers requested direction keys (no frame suffix) whose frame list failed or came out
    /// empty; cleared only by ClearCache.
    /// </summary>
    private static readonly HashSet<string> WdfFramesFailed =
        new HashSet<string>(StringComparer.Ordinal);

    // SHA256 → 规格串
    private static readonly Dictionary<string, string> ShaSpecCache =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // 规格串 → 纹理
    private static readonly Dictionary<string, ImageTexture> SpecTextureCache =
        new Dictionary<string, ImageTexture>(StringComparer.Ordinal);

    // 经典包键 → 整图纹理
    private static readonly Dictionary<string, ImageTexture> ClassicTextureCache =
        new Dictionary<string, ImageTexture>(StringComparer.Ordinal);

    // 经典包键 → 帧序列
    private static readonly Dictionary<string, ClassicClipSequence> ClassicClipCache =
        new Dictionary<string, ClassicClipSequence>(StringComparer.Ordinal);

    /// <summary>
    /// Pairs frame textures with per-frame display offsets; both arrays are built together and have
    /// the same length.
    /// </summary>
    private readonly record struct ClassicClipSequence(ImageTexture[] Frames, Vector2[] Offsets);

    // ------------------------------------------------------------
    // 官方 WDF（任意扩展名）按 hash 加载单帧
    // wdfFile: 仅文件名，如 "1default.WD5" / "ui_makabi.BD"
    // hash: 如 0xC49ED732
    // 第一次仍要解压这一条记录；同一帧后续为字典命中。
    // ------------------------------------------------------------
    public static Godot.Texture2D LoadByWdfHash(
        string wdfFile,
        uint hash,
        int frame = 0,
        int dir = 0)
    {
        // A zero hash is treated as no asset.
        if (string.IsNullOrEmpty(wdfFile) || hash == 0u) return null;

        string abs = AssetPaths.Wdf(wdfFile);
        if (string.IsNullOrEmpty(abs)) return null;

        // Built from the requested dir and frame before clamping, so a repeat call with the same
        // out-of-range values hits the cache directly.
        string cacheKey = $"{abs}#0x{hash:X8}@{dir}.{frame}";

        lock (CacheLock)
        {
            if (WdfTexCache.TryGetValue(cacheKey, out var hit)) return hit;
            // A key that failed once keeps returning null until ClearCache, even if the archive on
            // disk changes.
            if (WdfFailed.Contains(cacheKey)) return null;
        }

        // 获取/打开 WdfReader
        var reader = GetOrLoadWdfByResolvedPath(abs, wdfFile);
        // Readers are cached even when invalid, so a missing archive fails here for each new key
        // without reopening the file.
        if (reader == null || !reader.IsValid)
        {
            lock (CacheLock) WdfFailed.Add(cacheKey);
            return null;
        }

        // Records are looked up by the hash formatted as eight uppercase hex digits, e.g.
        // 0xC49ED732.
        byte[] raw = reader.GetRaw($"0x{hash:X8}");
        if (raw == null)
        {
            lock (CacheLock) WdfFailed.Add(cacheKey);
            return null;
        }

        var anim = WasReader.FromBytes(raw);
        if (!anim.IsValid || anim.FrameNum <= 0 || anim.DirectionNum <= 0)
        {
            lock (CacheLock) WdfFailed.Add(cacheKey);
            return null;
        }
        // Out-of-range values fall back to 0: asking for dir 6 of a 4-direction animation yields
        // direction 0.
        int d = dir >= 0 && dir < anim.DirectionNum ? dir : 0;
        int f = frame >= 0 && frame < anim.FrameNum ? frame : 0;

        // 归一化后的帧键（越界方向/帧回落到 0）
        string texKey = $"{abs}#0x{hash:X8}@{d}.{f}";

        // Different requested values can normalize to the same frame; reuse that texture and alias
        // the requested key to it.
        lock (CacheLock)
        {
            if (WdfTexCache.TryGetValue(texKey, out var known))
            {
                WdfTexCache[cacheKey] = known;
                return known;
            }
        }

        var fd = anim.GetFrame(d, f);
        if (fd == null || fd.Value.Img == null)
        {
            lock (CacheLock) WdfFailed.Add(cacheKey);
            return null;
        }

        var tex = Godot.ImageTexture.CreateFromImage(fd.Value.Img);
        // Another thread may have stored this frame while decoding ran unlocked; keep its texture
        // so every caller shares one instance.
        lock (CacheLock)
        {
            if (WdfTexCache.TryGetValue(texKey, out var race))
            {
                WdfTexCache[cacheKey] = race;
                return race;
            }
            // Stored under both keys so normalized and as-requested lookups both hit.
            WdfTexCache[texKey] = tex;
            WdfTexCache[cacheKey] = tex;
        }

        return tex;
    }

    /// <summary>
    /// 取出当前 WDF hash 在某方向下的全部帧纹理（共享缓存引用，不要修改数组）。
    /// </summary>
    public static Texture2D[] LoadFramesByWdfHash(
        string wdfFile,
        uint hash,
        int dir = 0)
    {
        // Every failure path returns an empty array rather than null, so callers can iterate
        // without checking.
        if (string.IsNullOrEmpty(wdfFile) || hash == 0u) return Array.Empty<Texture2D>();


        string abs = AssetPaths.Wdf(wdfFile);
        if (string.IsNullOrEmpty(abs)) return Array.Empty<Texture2D>();

        // Key for the requested direction with no frame suffix; failures are recorded under this
        // key only.
        string innerDirKey = $"{abs}#0x{hash:X8}@{dir}";
        lock (CacheLock)
        {
            // The returned array is the cached instance itself, so changing it would change every
            // later result for this key.
            if (WdfFramesCache.TryGetValue(innerDirKey, out var cached)) return cached;
            if (WdfFramesFailed.Contains(innerDirKey)) return Array.Empty<Texture2D>();
        }

        var reader = GetOrLoadWdfByResolvedPath(abs, wdfFile);
        if (reader == null || !reader.IsValid)
        {
            lock (CacheLock) WdfFramesFailed.Add(innerDirKey);
            return Array.Empty<Texture2D>();
        }

        byte[] raw = reader.GetRaw($"0x{hash:X8}");
        if (raw == null)
        {
            lock (CacheLock) WdfFramesFailed.Add(innerDirKey);
            return Array.Empty<Texture2D>();
        }

        var anim = WasReader.FromBytes(raw);
        if (!anim.IsValid || anim.FrameNum <= 0 || anim.DirectionNum <= 0)
        {
            lock (CacheLock) WdfFramesFailed.Add(innerDirKey);
            return Array.Empty<Texture2D>();
        }

        int d = dir >= 0 && dir < anim.DirectionNum ? dir : 0;
        // Direction key after clamping, shared by all requests that normalize to the same
        // direction.
        string framesKeyW = $"{abs}#0x{hash:X8}@{d}";

        lock (CacheLock)
        {
            if (WdfFramesCache.TryGetValue(framesKeyW, out var df))
            {
                WdfFramesCache[innerDirKey] = df;
                return df;
            }
        }

        var list = new List<Texture2D>(anim.FrameNum);
        // Each frame reuses a texture from WdfTexCache when present and stores new ones there, so
        // this method and LoadByWdfHash hand out the same texture objects.
        for (int f = 0; f < anim.FrameNum; f++)
        {
            string texKey = $"{abs}#0x{hash:X8}@{d}.{f}";
            Texture2D tex;
            lock (CacheLock) WdfTexCache.TryGetValue(texKey, out tex);
            if (tex == null)
            {
                var fd = anim.GetFrame(d, f);
                // Frames that fail to decode are skipped, so the array can be shorter than
                // FrameNum and index i need not be frame i.
                if (fd == null || fd.Value.Img == null) continue;
                tex = Godot.ImageTexture.CreateFromImage(fd.Value.Img);
                lock (CacheLock)
                {
                    if (WdfTexCache.TryGetValue(texKey, out var dupB)) tex = dupB;
                    else WdfTexCache[texKey] = tex;
                }
            }
            list.Add(tex);
        }

        // An empty result counts as failure and is remembered.
        if (list.Count == 0)
        {
            lock (CacheLock) WdfFramesFailed.Add(innerDirKey);
            return Array.Empty<Texture2D>();
        }

        var arr = list.ToArray();
        lock (CacheLock)
        {
            // Same first-writer-wins check as in single-frame loading.
            if (WdfFramesCache.TryGetValue(framesKeyW, out var race))
            {
                WdfFramesCache[innerDirKey] = race;
                return race;
            }

            WdfFramesCache[framesKeyW] = arr;
            WdfFramesCache[innerDirKey] = arr;
        }

        return arr;
    }

    /// <summary>
    /// Returns the shared reader for a resolved path and opens each file once; the cache owns the
    /// reader and disposes it only in ClearCache.
    /// </summary>
    private static WdfReader GetOrLoadWdfByResolvedPath(string resolvedPath, string displayName)
    {
        lock (CacheLock)
        {
            if (WdfCache.TryGetValue(resolvedPath, out var cached)) return cached;
        }

        // Opened outside the lock; if another thread stored a reader in the meantime, this one is
        // disposed and the stored one is returned.
        var reader = new WdfReader(resolvedPath);
        lock (CacheLock)
        {
            if (WdfCache.TryGetValue(resolvedPath, out var dup))
            {
                reader.Dispose();
                return dup;
            }
            WdfCache[resolvedPath] = reader;
        }

        // Logged once per opened file, because later calls return from the cache above.
        if (reader.IsValid)
            GameLog.D($"[OfficialUiTextureLoader] WDF 加载: {displayName} ({resolvedPath})");
        else
            GameLog.E("[OfficialUiTextureLoader] WDF 加载失败: " + resolvedPath);
        return reader;
    }

    // ------------------------------------------------------------
    // 按 SHA256 返回 WDF 规格串
    // 形如 "res://xxx.WD@pack:0xHEX:len"；未知资源返回 null
    // ------------------------------------------------------------
    public static string TryBuildSpecFromSha(string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return null;
        // Trimmed and lowercased; the cache also compares case-insensitively.
        string sha = sha256.Trim().ToLowerInvariant();

        lock (CacheLock)
        {
            if (ShaSpecCache.TryGetValue(sha, out var cached)) return cached;
        }

        string spec = null;
        try
        {
            // Any exception from the library lookup yields null, and nulls are not cached, so an
            // unknown SHA is looked up again on every call.
            var asset = OfficialAssetLibrary.Describe(sha);
            spec = $"res://{asset.AssetPath}@{asset.PackName}:0x{asset.EntryId:X8}:{asset.Bytes}";
        }
        catch { spec = null; }

        if (!string.IsNullOrEmpty(spec))
        {
            lock (CacheLock) ShaSpecCache[sha] = spec;
        }
        return spec;
    }

    /// <summary>
    /// Returns only the spec string; no texture is loaded.
    /// </summary>
    public static string GetSpecByUiTex(OfficialStaticUiAssets.UiTex tex)
    {
        return TryBuildSpecFromSha(OfficialStaticUiAssets.GetSha(tex));
    }

    // ------------------------------------------------------------
    // 规格串直接加载
    // ------------------------------------------------------------
    public static ImageTexture LoadBySpec(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        // The trimmed spec is the cache key, so specs that differ only in surrounding whitespace
        // share an entry.
        string key = spec.Trim();

        lock (CacheLock)
        {
            if (SpecTextureCache.TryGetValue(key, out var cached)) return cached;
        }

        Texture2D tex = null;
        try
        {
            // Exceptions from the kit loader count as a miss.
            tex = DORSAREN.UI.OfficialKit.OfficialKitAssets.GetTexture(key);
        }
        catch { tex = null; }

        var ret = ToImageTexture(tex);
        // Misses are not cached, so a failing spec is retried on each call.
        if (ret != null)
        {
            lock (CacheLock) SpecTextureCache[key] = ret;
        }
        return ret;
    }

    // ------------------------------------------------------------
    // SHA 直接加载纹理
    // ------------------------------------------------------------
    public static ImageTexture LoadBySha(string sha256)
    {
        // Chains SHA → spec → texture, and each step has its own cache.
        string spec = TryBuildSpecFromSha(sha256);
        if (!string.IsNullOrEmpty(spec)) return LoadBySpec(spec);
        return null;
    }

    // ------------------------------------------------------------
    // UiTex 枚举 → 纹理（经 SHA 加载）
    // ------------------------------------------------------------
    public static ImageTexture LoadByUiTex(OfficialStaticUiAssets.UiTex tex)
    {
        return LoadBySha(OfficialStaticUiAssets.GetSha(tex));
    }

    /// <summary>
    /// Returns the same instance when it is already an ImageTexture; otherwise copies its image
    /// into a new ImageTexture, or returns null for a null or empty image.
    /// </summary>
    internal static ImageTexture ToImageTexture(Texture2D tex)
    {
        if (tex == null) return null;
        if (tex is ImageTexture direct) return direct;

        var img = tex.GetImage();
        if (img == null || img.IsEmpty()) return null;
        return ImageTexture.CreateFromImage(img);
    }

    // =================================================================
    // 经典 WAS 整图（ResourcePack：经典UI 包）
    // =================================================================

    /// <summary>与 ResourcePackRegistry.KeyFromAssetPath 一致：basename，如 sunlogo.was / ui/x.wdf → x.wdf</summary>
    private static string NormalizeClassicPackKey(string keyOrPath)
    {
        // Blank input yields an empty key, which every caller below treats as absent.
        if (string.IsNullOrWhiteSpace(keyOrPath)) return string.Empty;
        return ResourcePackRegistry.KeyFromAssetPath(keyOrPath.Trim());
    }

    public static bool HasClassicPackAsset(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        return !string.IsNullOrEmpty(k) && ResourcePackRegistry.Has(ClassicUiPackId, k);
    }

    public static byte[] ReadClassicPackBytes(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        return string.IsNullOrEmpty(k) ? null : ResourcePackRegistry.Get(ClassicUiPackId, k);
    }

    public static WasReader LoadClassicPackReader(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        return string.IsNullOrEmpty(k) ? null : LayeredWasStack.LoadPackReader(ClassicUiPackId, k);
    }

    public static ClassicAssetLoader.WasAsset LoadClassicWas(string resPath)
    {
        if (string.IsNullOrWhiteSpace(resPath)) return new ClassicAssetLoader.WasAsset();
        return ClassicAssetLoader.LoadWas(resPath.Trim());
    }

    public static (ImageTexture tex, int w, int h) LoadClassicPackFrame0(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        // A blank key returns (null, 0, 0) without touching the pack.
        return string.IsNullOrEmpty(k) ? (null, 0, 0) : LayeredWasStack.LoadPackFrame0(ClassicUiPackId, k);
    }

    /// <summary>整图加载：GetTexture 优先，再 WAS；最后解码包内原始 WAS。</summary>
    public static ImageTexture LoadClassicTexture(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        if (string.IsNullOrEmpty(k)) return null;

        lock (CacheLock)
        {
            if (ClassicTextureCache.TryGetValue(k, out var hit)) return hit;
        }

        // OfficialKitAssets 用的是 res:// 路径（可能是 .WDF）；ResourcePack 只用 KeyFromAssetPath（basename）
        string clientRel = keyOrPath.Trim().StartsWith("res://", StringComparison.OrdinalIgnoreCase)
            ? keyOrPath.Trim()
            : ClassicKitPath + k;
        bool inPack = ResourcePackRegistry.Has(ClassicUiPackId, k);
        // Returns null without trying any loader when the asset is neither in the pack nor on
        // disk.
        if (!inPack && !Godot.FileAccess.FileExists(clientRel)) return null;

        ImageTexture ret = null;
        try { ret = DORSAREN.UI.OfficialKit.OfficialKitAssets.GetTexture(clientRel); }
        catch { ret = null; }

        if (ret == null)
        {
            // The WAS fallback accepts only a real decoded asset; fallback placeholders and empty
            // animations are rejected.
            var asset = ClassicAssetLoader.LoadWas(clientRel);
            if (asset != null && asset.Valid && !asset.IsFallback && asset.DirectionNum > 0 && asset.FrameNum > 0)
                ret = asset.Frames[0, 0];
        }

        // The last resort decodes raw pack bytes and runs only when the key is in the pack.
        if (ret == null && inPack)
        {
            byte[] raw = ResourcePackRegistry.Get(ClassicUiPackId, k);
            if (raw != null && raw.Length > 0) ret = DecodeFirstWasFrame(raw);
        }

        // Only successful loads are cached; null results are retried on the next call.
        if (ret != null)
            lock (CacheLock) ClassicTextureCache[k] = ret;
        return ret;
    }

    /// <summary>
    /// Drops the offsets; the frames come from the same cached sequence.
    /// </summary>
    public static ImageTexture[] LoadClassicClipFrames(string key) => LoadClassicClipFramesWithOffsets(key).frames;

    /// <summary>经典包 WAS：方向0 各帧纹理 + 显示偏移（-帧锚点）。无法逐帧解码时退为单帧整图。</summary>
    internal static (ImageTexture[] frames, Vector2[] offsets) LoadClassicClipFramesWithOffsets(string keyOrPath)
    {
        string k = NormalizeClassicPackKey(keyOrPath);
        if (string.IsNullOrEmpty(k)) return (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());

        lock (CacheLock)
        {
            if (ClassicClipCache.TryGetValue(k, out var c)) return (c.Frames, c.Offsets);
        }

        // Only pack bytes are decoded frame by frame; assets outside the pack go straight to the
        // single-image fallback.
        byte[] raw = ResourcePackRegistry.Get(ClassicUiPackId, k);
        if (raw != null && raw.Length > 0)
        {
            try
            {
                var r = WasReader.FromBytes(raw);
                if (r.IsValid && r.DirectionNum > 0 && r.FrameNum > 0)
                {
                    var texList = new System.Collections.Generic.List<ImageTexture>(r.FrameNum);
                    var offList = new System.Collections.Generic.List<Vector2>(r.FrameNum);
                    // Only direction 0 is read, and a frame that fails is skipped in both lists,
                    // so textures and offsets stay aligned.
                    for (int fi = 0; fi < r.FrameNum; fi++)
                    {
                        var fd = r.GetFrame(0, fi);
                        if (fd == null || fd.Value.Img == null) continue;
                        var t = ImageTexture.CreateFromImage(fd.Value.Img);
                        if (t == null) continue;
                        texList.Add(t);
                        // The offset is the negated frame anchor: anchor (10, 20) gives (-10,
                        // -20).
                        offList.Add(new Vector2(-fd.Value.X, -fd.Value.Y));
                    }

                    if (texList.Count > 0)
                    {
                        var pair = (texList.ToArray(), offList.ToArray());
                        lock (CacheLock)
                            ClassicClipCache[k] = new ClassicClipSequence(pair.Item1, pair.Item2);
                        return pair;
                    }
                }
            }
            catch { }
        }

        var single = LoadClassicTexture(k);
        if (single != null)
        {
            var pair = (new[] { single }, new[] { Vector2.Zero });
            lock (CacheLock)
                ClassicClipCache[k] = new ClassicClipSequence(pair.Item1, pair.Item2);
            return pair;
        }
        // Nothing is cached when every route fails.
        return (Array.Empty<ImageTexture>(), Array.Empty<Vector2>());
    }

    /// <summary>
    /// Returns the first direction-0 frame that decodes, which is not necessarily frame 0; returns
    /// null on invalid data or exceptions.
    /// </summary>
    private static ImageTexture DecodeFirstWasFrame(byte[] raw)
    {
        try
        {
            var r = WasReader.FromBytes(raw);
            if (r.IsValid && r.DirectionNum > 0 && r.FrameNum > 0)
            {
                for (int fi = 0; fi < r.FrameNum; fi++)
                {
                    var fd = r.GetFrame(0, fi);
                    if (fd != null && fd.Value.Img != null)
                        return ImageTexture.CreateFromImage(fd.Value.Img);
                }
            }
        }
        catch { }
        return null;
    }

    // ------------------------------------------------------------
    // 缓存清理（登出/切换时清缓存）
    // ------------------------------------------------------------
    public static void ClearCache()
    {
        lock (CacheLock)
        {
            // Readers are disposed before their entries are dropped; textures already handed out
            // stay with their callers, but later loads create new ones.
            foreach (var kv in WdfCache) kv.Value.Dispose();
            WdfCache.Clear();
            WdfTexCache.Clear();
            WdfFailed.Clear();
            WdfFramesCache.Clear();
            WdfFramesFailed.Clear();
            ShaSpecCache.Clear();
            SpecTextureCache.Clear();
            ClassicTextureCache.Clear();
            ClassicClipCache.Clear();
        }
        GameLog.D("[OfficialUiTextureLoader] ClearCache · 通用 UI 纹理/图集缓存已清");
    }

    /// <summary>
    /// Counts include alias keys, so one texture can be counted under several entries.
    /// </summary>
    internal static (int texEntries, int failedEntries, int wdfReaders) GetWdfStats()
    {
        lock (CacheLock)
        {
            return (WdfTexCache.Count, WdfFailed.Count, WdfCache.Count);
        }
    }

    public static (int wdfTex, int wdfFrames, int wdfFailed, int wdfReaders, int shaSpec,
        int rawSpec, int classic, int classicClip) GetCacheStats()
    {
        lock (CacheLock)
        {
            // The failed count adds both failure sets, and the frame-cache count also includes
            // alias keys.
            return (WdfTexCache.Count, WdfFramesCache.Count, WdfFailed.Count + WdfFramesFailed.Count,
                WdfCache.Count, ShaSpecCache.Count, SpecTextureCache.Count,
                ClassicTextureCache.Count, ClassicClipCache.Count);
        }
    }
}
