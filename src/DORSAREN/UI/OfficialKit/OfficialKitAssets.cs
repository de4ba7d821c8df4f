/*
 * Loads, caches and profiles the textures and fonts of the official UI kit, and holds a few
 * nine-patch helpers for them. GetTexture and GetFrames parse each spec with UnpackSpec, which may
 * register a packed entry with OfficialAssetLibrary. They then read TextureCache or fall through
 * to GetBank, which checks existence, decodes with ClassicAssetLoader and fills both the bank and
 * the per-frame caches. Every failed path goes into MissingSet and is logged once, so later
 * requests for it return empty without retrying. Fonts follow the same cache-then-miss pattern,
 * and the Profile counters add up timings until ResetProfile.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>官方 npc_ui 资源加载层。路径见 <see cref="OfficialKitCatalog"/>。</summary>
public static class OfficialKitAssets
{
    /// <summary>
    /// These counters add up across calls until ResetProfile; only ProfileSubpageInstMs has a
    /// public setter, so outside code writes it directly.
    /// </summary>
    public static double ProfileAssetLookupMs { get; private set; }
    public static double ProfileTextureDecodeMs { get; private set; }
    public static double ProfileSubpageInstMs { get; set; }
    public static int ProfileTextureDecodeCount { get; private set; }
    public static int ProfileTextureCacheHits { get; private set; }
    public static double ProfileFontLoadMs { get; private set; }

    /// <summary>
    /// Zeroes the counters only; every cache and MissingSet keep their contents.
    /// </summary>
    public static void ResetProfile()
    {
        ProfileAssetLookupMs = 0;
        ProfileTextureDecodeMs = 0;
        ProfileSubpageInstMs = 0;
        ProfileTextureDecodeCount = 0;
        ProfileTextureCacheHits = 0;
        ProfileFontLoadMs = 0;
    }

    /// <summary>
    /// Keys are either a bare path, which maps to frame 0, or "path#i" for a specific frame.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> TextureCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture[]> BankCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by Godot instance id, so one texture object is scanned at most once; nothing here
    /// removes entries.
    /// </summary>
    private static readonly Dictionary<ulong, bool> ScanlineTextureCache = new();
    private static readonly Dictionary<string, FontFile> FontCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<(string Font, int Spacing), Font> SpacedFontCache = new();
    /// <summary>
    /// Shared by textures and fonts and never emptied here, so a path that fails once stays missing
    /// for the rest of the run.
    /// </summary>
    private static readonly HashSet<string> MissingSet = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> PreboundPackByPath = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, bool> PackExistsCache = new(StringComparer.Ordinal);

    public static IReadOnlyCollection<string> MissingAssets => MissingSet;

    public const string DefaultHdFontPath =
        "res://client/assets/fonts/official_client0_hkyt_w5.ttf";

    private static CanvasItemMaterial? _additiveMaterial;

    /// <summary>
    /// Unpacks 0xRRGGBB, e.g. 0x336699 gives bytes 0x33, 0x66, 0x99; alpha is clamped, so 300
    /// becomes 255.
    /// </summary>
    public static Color Rgb(int rgb, int alpha = 255) =>
        Color.Color8(
            (byte)((rgb >> 16) & 0xFF),
            (byte)((rgb >> 8) & 0xFF),
            (byte)(rgb & 0xFF),
            (byte)Math.Clamp(alpha, 0, 255));

    /// <summary>
    /// 九宫边距不能大于当前节点 size。按比例收缩。
    /// </summary>
    public static Vector4I ClampPatchMargins(Vector4I margins, Vector2 size)
    {
        // Negative margins are treated as zero before any scaling.
        int ml = Math.Max(0, margins.X);
        int mt = Math.Max(0, margins.Y);
        int mr = Math.Max(0, margins.Z);
        int mb = Math.Max(0, margins.W);
        // A zero or negative size leaves that axis unclamped.
        if (size.X > 0f)
        {
            int maxW = (int)MathF.Floor(size.X);
            int lr = ml + mr;
            if (lr > maxW)
            {
                // maxW is 0 when the size is between 0 and 1, so both margins collapse.
                if (maxW <= 0) { ml = 0; mr = 0; }
                else
                {
                    // Scales the left margin and gives the right the remainder, so the sum equals
                    // maxW exactly. Example: ml 30, mr 10, width 20.9 gives maxW 20, ml = 30*20/40
                    // = 15, mr = 5. The long cast keeps the product from overflowing.
                    ml = (int)((long)ml * maxW / lr);
                    mr = maxW - ml;
                }
            }
        }
        if (size.Y > 0f)
        {
            int maxH = (int)MathF.Floor(size.Y);
            int tb = mt + mb;
            if (tb > maxH)
            {
                if (maxH <= 0) { mt = 0; mb = 0; }
                else
                {
                    // Same proportional split as the horizontal case, with the bottom margin
                    // taking the remainder.
                    mt = (int)((long)mt * maxH / tb);
                    mb = maxH - mt;
                }
            }
        }
        return new Vector4I(ml, mt, mr, mb);
    }

    /// <summary>逐行亮度交替的扫描线条纹纹理，九宫竖直中段须 tile 采样。</summary>
    public static bool IsHorizontalScanlineTexture(ImageTexture? tex)
    {
        if (tex is null) return false;
        ulong id = tex.GetInstanceId();
        // The result is cached even when false, so a texture whose pixels change later keeps its
        // first answer.
        if (ScanlineTextureCache.TryGetValue(id, out var cached)) return cached;
        bool result = DetectHorizontalScanline(tex);
        ScanlineTextureCache[id] = result;
        return result;
    }

    private static bool DetectHorizontalScanline(ImageTexture tex)
    {
        Image? img = tex.GetImage();
        if (img is null || img.IsEmpty()) return false;
        int w = img.GetWidth();
        int h = img.GetHeight();
        // Images smaller than 24 pixels on either side are never treated as striped.
        if (w < 24 || h < 24) return false;
        if (img.IsCompressed())
        {
            // Decompresses a duplicate so the texture's own image is left untouched.
            if (img.Duplicate(false) is not Image copy) return false;
            if (copy.Decompress() != Error.Ok) return false;
            img = copy;
        }

        // Scans the middle half of the rows, keeping at least 18 rows from each edge. Example: h
        // 64 gives rows 18..46, i.e. 28 deltas. h 40 gives 18..22, only 5 rows, so it returns
        // false.
        int y0 = Math.Max(h / 4, 18);
        int y1 = Math.Min((3 * h) / 4, h - 18);
        if (y1 - y0 + 1 < 16) return false;

        // Three sample columns at a quarter, half and three quarters of the width.
        int[] xs =
        {
            Math.Clamp(w / 4, 0, w - 1),
            Math.Clamp(w / 2, 0, w - 1),
            Math.Clamp((3 * w) / 4, 0, w - 1),
        };
        int deltaCount = y1 - y0;
        var lumaDelta = new float[deltaCount];
        var deltaOpaque = new bool[deltaCount];
        int confirmed = 0;
        foreach (int x in xs)
        {
            Color prev = img.GetPixel(x, y0);
            // Luma uses the Rec. 601 weights on Godot's 0..1 channels.
            float prevL = 0.299f * prev.R + 0.587f * prev.G + 0.114f * prev.B;
            for (int i = 0; i < deltaCount; i++)
            {
                Color cur = img.GetPixel(x, y0 + 1 + i);
                float curL = 0.299f * cur.R + 0.587f * cur.G + 0.114f * cur.B;
                // A delta counts only when both pixels have alpha of at least 0.1.
                deltaOpaque[i] = prev.A >= 0.1f && cur.A >= 0.1f;
                lumaDelta[i] = curL - prevL;
                prev = cur;
                prevL = curL;
            }

            int opaquePairs = 0;
            int alternating = 0;
            int run = 0;
            int bestAlt = 0;
            // Looks at neighbouring deltas. A pair where both are under 4/255 is ignored. Any
            // other pair counts as opaque. It also counts as alternating when both deltas pass the
            // threshold with opposite signs, and the run then tracks the longest unbroken
            // alternating streak.
            for (int i = 0; i < deltaCount - 1; i++)
            {
                if (!deltaOpaque[i] || !deltaOpaque[i + 1])
                {
                    run = 0;
                    continue;
                }
                float d1 = lumaDelta[i];
                float d2 = lumaDelta[i + 1];
                if (MathF.Abs(d1) < 4f / 255f && MathF.Abs(d2) < 4f / 255f)
                {
                    run = 0;
                    continue;
                }
                opaquePairs++;
                if (MathF.Abs(d1) >= 4f / 255f && MathF.Abs(d2) >= 4f / 255f && d1 * d2 < 0f)
                {
                    alternating++;
                    run++;
                    if (run > bestAlt) bestAlt = run;
                }
                else
                {
                    run = 0;
                }
            }
            // A column confirms when it has at least 10 counted pairs, at least 75% of them
            // alternating, and a streak of at least 8. Two of the three columns must confirm.
            if (opaquePairs >= 10 && (float)alternating / opaquePairs >= 0.75f && bestAlt >= 8)
                confirmed++;
        }

        return confirmed >= 2;
    }

    /// <summary>条纹纹理：patch 中段高度对齐为偶数。</summary>
    public static Vector4I AlignScanlinePatchMargins(Vector4I clamped, Vector2I texSize)
    {
        // Horizontal margins only lose negatives; all changes are vertical.
        if (texSize.Y < 2) return clamped;
        int ml = Math.Max(0, clamped.X);
        int mt = Math.Max(0, clamped.Y);
        int mr = Math.Max(0, clamped.Z);
        int mb = Math.Max(0, clamped.W);

        // Keeps at least 2 middle rows, cutting the bottom margin first. Example: height 20, mt
        // 10, mb 9 gives over 1, so mb becomes 8 and the middle is 2.
        if (mt + mb > texSize.Y - 2)
        {
            int over = mt + mb - (texSize.Y - 2);
            int cut = Math.Min(mb, over);
            mb -= cut;
            over -= cut;
            if (over > 0)
                mt = Math.Max(0, mt - over);
        }

        // An odd middle is evened out so tiled light and dark rows stay paired. Example: height
        // 21, mt 5, mb 5 gives middle 11, so mb becomes 6 and the middle becomes 10.
        int middleH = texSize.Y - mt - mb;
        if ((middleH & 1) != 0)
        {
            if (middleH - 1 >= 2) mb++;
            else if (mb > 0) mb--;
            else if (mt > 0) mt--;
        }

        return new Vector4I(ml, mt, mr, mb);
    }

    public static CanvasItemMaterial GetAdditiveMaterial()
    {
        // Created lazily once; every caller shares this one instance, so changing it affects all
        // of them.
        _additiveMaterial ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        return _additiveMaterial;
    }

    /// <summary>
    /// 从资源包加载官方纹理，空图或解码失败返回 null 由调用方显式 fallback。
    /// 路径格式：res://... 或 res://...@pkg:hash:size。支持 path#frameIndex。
    /// </summary>
    public static ImageTexture? GetTexture(string spec)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        UnpackSpec(spec, out var path, out var frameIdx, out var hasFrame);
        // The frame is part of the key only when the "#" suffix parsed as an integer; a
        // non-numeric suffix falls back to the bare path and frame 0.
        var cacheKey = hasFrame ? $"{path}#{frameIdx}" : path;
        if (TextureCache.TryGetValue(cacheKey, out var cached))
        {
            ProfileTextureCacheHits++;
            return cached;
        }
        // MissingSet is checked by clean path, so every frame spec of a failed bank returns null
        // at once.
        if (MissingSet.Contains(path)) return null;
        var frames = GetBank(path);
        if (frames.Length == 0) { MissingSet.Add(path); return null; }
        // Out-of-range indices are clamped. Example: "#9" on a 4-frame bank returns frame 3 and
        // caches it under "path#9".
        var tex = frames[Math.Clamp(frameIdx, 0, frames.Length - 1)];
        TextureCache[cacheKey] = tex;
        return tex;
    }

    public static ImageTexture[] GetFrames(string[] frameSpecs)
    {
        if (frameSpecs is null || frameSpecs.Length == 0) return Array.Empty<ImageTexture>();
        if (frameSpecs.Length == 1)
        {
            UnpackSpec(frameSpecs[0], out var path, out var hintFrame, out var hasSuffixFrame);
            // A single spec with no frame suffix and no .png extension returns the whole bank.
            // Otherwise there is one texture per spec, and an entry is null wherever GetTexture
            // failed.
            if (!hasSuffixFrame && !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                return GetBank(path);
        }
        var list = new ImageTexture[frameSpecs.Length];
        for (int i = 0; i < frameSpecs.Length; i++)
            list[i] = GetTexture(frameSpecs[i])!;
        return list;
    }

    /// <summary>源内字号字体（固定像素预设）。<paramref name="fontPath"/> 为空时用默认 HD 保底。启用自定义字体时强制使用 <see cref="FontRegistry.CustomFont"/>。</summary>
    public static FontFile? GetFont(string fontPath = DefaultHdFontPath)
    {
        // 自定义字体最高优先级：用户上传且启用时强制应用于 UI 字体请求。
        if (FontRegistry.IsCustomUserFontActive && FontRegistry.CustomFont is not null)
        {
            // The custom font bypasses FontCache and MissingSet entirely.
            return FontRegistry.CustomFont;
        }

        var path = string.IsNullOrEmpty(fontPath) ? DefaultHdFontPath : fontPath;
        if (FontCache.TryGetValue(path, out var cached)) return cached;
        if (MissingSet.Contains(path)) return null;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var ff = new FontFile();
        var err = ff.LoadDynamicFont(AssetPaths.FromRes(path));
        if (err != Error.Ok)
        {
            // A failure is recorded as missing, so later calls return null without retrying; load
            // time is added only on success.
            RecordMissing(path, $"LoadDynamicFont failed: {err}");
            return null;
        }
        // 关闭动态字体 hinting。
        ff.Hinting = TextServer.Hinting.None;
        FontCache[path] = ff;
        ProfileFontLoadMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        return ff;
    }

    /// <summary>字体间距预设缓存清空。</summary>
    public static void ClearSpacedFontCache()
    {
        // GetSpacedFont keys by path and spacing only. A variation built while the custom font was
        // active keeps wrapping it until this clears the cache.
        SpacedFontCache.Clear();
    }

    public static Font? GetSpacedFont(string? fontPath, int spacing)
    {
        var baseFont = GetFont(fontPath!);
        // Spacing 0 returns the base FontFile itself rather than a variation; a null or empty path
        // resolves to the default through GetFont.
        if (baseFont is null || spacing == 0) return baseFont;
        var key = (string.IsNullOrEmpty(fontPath) ? DefaultHdFontPath : fontPath, spacing);
        if (SpacedFontCache.TryGetValue(key, out var cached)) return cached;
        var variation = new FontVariation { BaseFont = baseFont };
        variation.SetSpacing(TextServer.SpacingType.Glyph, spacing);
        SpacedFontCache[key] = variation;
        return variation;
    }

    // ── 内部 ──
    private static ImageTexture[] GetBank(string path)
    {
        if (string.IsNullOrEmpty(path)) return Array.Empty<ImageTexture>();
        if (BankCache.TryGetValue(path, out var cached))
        {
            ProfileTextureCacheHits++;
            return cached;
        }
        if (MissingSet.Contains(path)) return Array.Empty<ImageTexture>();

        long assetLookupT0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Existence is checked before decoding so an absent asset skips the decoder; each failure
        // branch returns before the decode time is added.
        bool exists = AssetExists(path);
        ProfileAssetLookupMs += (System.Diagnostics.Stopwatch.GetTimestamp() - assetLookupT0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        if (!exists)
        {
            RecordMissing(path, "not found in ClassicUI pack, OfficialAssetLibrary, or FileAccess");
            return Array.Empty<ImageTexture>();
        }

        long textureDecodeT0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var was = ClassicAssetLoader.LoadWas(path);
        if (!was.Valid || was.IsFallback || was.Frames is null)
        {
            RecordMissing(path, "ClassicAssetLoader invalid/fallback");
            return Array.Empty<ImageTexture>();
        }
        // Flattens frames direction by direction. Example: DirectionNum 2 and FrameNum 3 put frame
        // (1,0) at index 3. Null frames are skipped, so later indices shift down.
        var frames = new List<ImageTexture>(was.DirectionNum * was.FrameNum);
        for (int d = 0; d < was.DirectionNum; d++)
            for (int f = 0; f < was.FrameNum; f++)
                if (was.Frames[d, f] is { } tex) frames.Add(tex);
        var bank = frames.ToArray();
        // An empty bank is cached here but not marked missing; GetTexture adds it to MissingSet
        // when it sees zero frames.
        BankCache[path] = bank;
        for (int i = 0; i < bank.Length; i++)
            TextureCache[$"{path}#{i}"] = bank[i];
        if (bank.Length > 0) TextureCache[path] = bank[0];
        ProfileTextureDecodeMs += (System.Diagnostics.Stopwatch.GetTimestamp() - textureDecodeT0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        ProfileTextureDecodeCount++;
        return bank;
    }

    private static void UnpackSpec(string rawSpec, out string cleanPath, out int frameIndex, out bool hasFrame)
    {
        frameIndex = 0;
        hasFrame = false;
        string noFrame = rawSpec;
        int hash = rawSpec.IndexOf('#');
        // A "#" at position 0 is not treated as a frame suffix. A failed parse leaves hasFrame
        // false and frameIndex 0.
        if (hash > 0)
        {
            noFrame = rawSpec[..hash];
            hasFrame = int.TryParse(rawSpec[(hash + 1)..], out frameIndex);
        }
        int at = noFrame.IndexOf('@');
        cleanPath = at > 0 ? noFrame[..at] : noFrame;
        // Without a "@" after position 0, or when the path is already bound, only the stripped
        // path is returned.
        if (at <= 0 || PreboundPackByPath.ContainsKey(cleanPath)) return;

        ReadOnlySpan<char> pkg = noFrame.AsSpan(at + 1);
        int firstColon = pkg.IndexOf(':');
        // secondColon is measured from just after the first colon, so the hash span starts at
        // firstColon + 1.
        int secondColon = firstColon > 0 ? pkg[(firstColon + 1)..].IndexOf(':') : -1;
        if (firstColon <= 0 || secondColon < 0) return;

        string packName = pkg[..firstColon].ToString();
        ReadOnlySpan<char> hashSpan = pkg[(firstColon + 1)..(firstColon + 1 + secondColon)];
        if (hashSpan.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hashSpan = hashSpan[2..];
        ReadOnlySpan<char> sizeSpan = pkg[(firstColon + secondColon + 2)..];
        int slash = cleanPath.LastIndexOf('/');
        int dot = cleanPath.LastIndexOf('.');
        // The file name must have at least one character between the last slash and the last dot.
        if (slash < 0 || dot <= slash + 1) return;
        if (!uint.TryParse(hashSpan, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var hash32) ||
            !long.TryParse(sizeSpan, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var size64))
            return;
        string relative = cleanPath[(slash + 1)..dot];
        string ext = cleanPath[(dot + 1)..];
        OfficialAssetLibrary.RegisterPrecompiled(relative, hash32, ext, size64, packName);
        PreboundPackByPath[cleanPath] = OfficialAssetLibrary.ResolvePackName(relative, packName);
    }

    private static bool AssetExists(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Prebound paths are judged only by whether their pack exists, cached per pack name.
        if (PreboundPackByPath.TryGetValue(path, out var preboundPack))
        {
            if (!PackExistsCache.TryGetValue(preboundPack, out var packExists))
            {
                packExists = OfficialAssetLibrary.PackExists(preboundPack);
                PackExistsCache[preboundPack] = packExists;
            }
            return packExists;
        }
        var key = ResourcePackRegistry.KeyFromAssetPath(path);
        // Unbound paths check the registry of the named pack first and then the file system.
        if (ResourcePackRegistry.Has("经典UI", key)) return true;
        // 兼容旧路径/旧资源布局下包内存在但未出现在注册表的情况。
        return Godot.FileAccess.FileExists(path);
    }

    private static void RecordMissing(string path, string reason)
    {
        // Logs only the first time a path is recorded.
        if (MissingSet.Add(path))
            GameLog.W($"[OfficialKitAssets.MISSING] path={path} reason={reason}");
    }
}
