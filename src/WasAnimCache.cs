/*
 * Caches decoded WAS animations per direction in one dictionary guarded by a lock. Its string keys
 * keep plain, dyed, premultiplied, skill-effect and TPG-composite entries apart. Each GetOrDecode*
 * entry point checks the cache under the lock, decodes outside it, then checks again before
 * storing, so for one key concurrent callers end up sharing the first stored Entry. Hit, miss and
 * decode-time counters are updated in those paths; GetStats and PrintStats report them, and Clear
 * resets them. Failed decodes are stored as invalid entries, so a missing asset is not decoded
 * again until Clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Godot;

/// <summary>
/// was 动画解码缓存：同一 was 文件 + 同方向反复解码会拖慢，这里按 path#direction 缓存：
///   - 命中：直接返回共享 ImageTexture / Frame 元数据；
///   - miss：第一次解码返回，把 (解码后纹理 + 解码后帧元数据) 存 Dictionary；
///   - 统计：累计解码耗时 + 命中/miss + cache size，PrintStats 输出。
/// </summary>
public static class WasAnimCache
{
    /// <summary>
    /// These counters and the dictionary are only read or written under _lock. The premultiplied
    /// path does not update the counters itself.
    /// </summary>
    private static long _hit;
    private static long _miss;
    private static long _decodeMsTotal;
    private static readonly Dictionary<string, Entry> _cache = new();
    private static readonly object _lock = new();
    /// <summary>
    /// A shared invalid entry with empty arrays, returned for empty inputs without being cached, so
    /// callers reading Frames or Textures see length zero.
    /// </summary>
    private static readonly Entry Invalid = new() { IsValid = false };
    /// <summary>
    /// Frames and Textures are parallel arrays indexed by frame number. A slot holds a default
    /// FrameData when GetFrame gave null, and a null texture when the frame had no image.
    /// BaseDescription is filled only by DecodeNoCache.
    /// </summary>
    public sealed class Entry
    {
        public bool IsValid;
        public WasReader.FrameData[] Frames = Array.Empty<WasReader.FrameData>();
        public ImageTexture?[] Textures = Array.Empty<ImageTexture?>();
        public WasReader.AnimationDescription? BaseDescription;
    }

    /// <summary>按 (wasPath, dir) 取已解码 Frames + Textures；首次走磁盘解码自动缓存。</summary>
    public static Entry GetOrDecode(string wasPath, int dir = 0)
        => GetOrDecode(wasPath, dir, null);

    /// <summary>地址句柄解码入口：以 "handle:" 前缀走句柄加载。</summary>
    public static Entry GetOrDecodeHandle(string? handle, int dir, float[]? dyeBands = null) =>
        string.IsNullOrEmpty(handle) ? Invalid : GetOrDecode("handle:" + handle, dir, dyeBands);

    /// <summary>缓存共享原始资源，返回 Godot 需要的预乘副本。</summary>
    public static Entry GetOrDecodePremultiplied(string wasPath, int dir)
    {
        // The "#premultiplied" suffix keeps this entry apart from the straight-alpha one for the
        // same path and direction, which GetOrDecode still returns unchanged.
        string key = wasPath + "#" + dir + "#premultiplied";
        lock (_lock) if (_cache.TryGetValue(key, out var existing)) return existing;
        // Going through GetOrDecode shares and counts the straight-alpha decode. An invalid result
        // is handed back without storing a premultiplied entry.
        var raw = GetOrDecode(wasPath, dir);
        if (!raw.IsValid) return raw;
        var frames = new WasReader.FrameData[raw.Frames.Length];
        var textures = new ImageTexture?[frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            // FrameData is a struct, so fd is a copy. Giving it a new Img leaves the raw cached
            // frame's image untouched.
            var fd = raw.Frames[i];
            if (fd.Img is not null)
            {
                byte[] pixels = OfficialWardrobeComposer.PremultiplyPixels(fd.Img.GetData());
                fd.Img = Image.CreateFromData(fd.Width, fd.Height, false, Image.Format.Rgba8, pixels);
                textures[i] = ImageTexture.CreateFromImage(fd.Img);
            }
            frames[i] = fd;
        }
        var entry = new Entry { IsValid = true, Frames = frames, Textures = textures };
        lock (_lock) _cache[key] = entry;
        GameLog.I($"[WasAnimCache.Premultiplied] file={Path.GetFileName(wasPath)} direction={dir} frames={frames.Length} shared_straight_unchanged=true");
        return entry;
    }

    /// <summary>带染色带的解码入口。
    /// dyeBands 为空时等价 <see cref="GetOrDecode(string,int)"/>（缓存共享干净副本）；
    /// 非空时按染色签名独立缓存——同材质不同染色各一份。</summary>
    public static Entry GetOrDecode(string wasPath, int dir, float[]? dyeBands)
    {
        if (string.IsNullOrEmpty(wasPath)) return Invalid;
        // For path "a.was", dir 2 and bands {0.5, 1}, the key is "a.was#2#dye0.5,1,". Null bands
        // give "a.was#2", the same key Warm and Contains build. An empty array gives
        // "a.was#2#dye", which is a separate key from null.
        string key = wasPath + "#" + dir + DyeKey(dyeBands);
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var cached)) { _hit++; return cached; }
        }
        // Decoding happens outside the lock, so other lookups are not held up while a slow file is
        // decoded.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var entry = DecodeNoCache(wasPath, dir, dyeBands);
        sw.Stop();
        lock (_lock)
        {
            // If another thread stored this key during the decode, its entry is returned, this
            // decode is discarded and the call counts as a hit.
            if (_cache.TryGetValue(key, out var raced)) { _hit++; return raced; }
            _cache[key] = entry;
            _miss++;
            _decodeMsTotal += sw.ElapsedMilliseconds;
            ClientDiag.V($"[WasAnimCache·MISS·解码] file={System.IO.Path.GetFileName(wasPath)} dir={dir} 帧数={entry.Textures.Length} valid={entry.IsValid} 耗时={sw.ElapsedMilliseconds}ms · cacheSize={_cache.Count} 累计解码={_decodeMsTotal}ms");
        }
        return entry;
    }

    /// <summary>预热：miss 才解码；命中跳过。返 true 表示产生了解码。</summary>
    public static bool Warm(string wasPath, int dir)
    {
        if (string.IsNullOrEmpty(wasPath)) return false;
        // Warm builds only the undyed key, so dyed, premultiplied and skill-effect entries do not
        // count. It returns true even when the decode fails or another thread fills the key first.
        string key = wasPath + "#" + dir;
        lock (_lock) { if (_cache.ContainsKey(key)) return false; }
        GetOrDecode(wasPath, dir);
        return true;
    }

    public static bool Contains(string wasPath, int dir)
    {
        if (string.IsNullOrEmpty(wasPath)) return false;
        string key = wasPath + "#" + dir;
        lock (_lock) return _cache.ContainsKey(key);
    }

    /// <summary>技能特效帧缓存：官方 wdf「技能特效」WAS。
    /// 键带 "#fx" 与普通缓存隔离；取请求方向（越界退回方向 0），
    /// 解码后缓存；失败返回 IsValid=false。</summary>
    public static Entry GetOrDecodeSkillFx(string assetPath, int dir = 0, bool pairedSpRows = false)
    {
        if (string.IsNullOrEmpty(assetPath)) return Invalid;
        // For "x.was", dir 3 and paired rows, the key is "x.was#fx#3#sp2". The "#fx#" marker keeps
        // it apart from GetOrDecode's "x.was#3". pairedSpRows is passed to WasReader and changes
        // the decode, so it is part of the key.
        string key = assetPath + "#fx#" + dir + (pairedSpRows ? "#sp2" : "");
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var cached)) { _hit++; return cached; }
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var entry = DecodeSkillFxNoCache(assetPath, dir, pairedSpRows);
        sw.Stop();
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var raced)) { _hit++; return raced; }
            _cache[key] = entry;
            _miss++;
            _decodeMsTotal += sw.ElapsedMilliseconds;
            ClientDiag.V($"[WasAnimCache·MISS·SkillFx解码] file={System.IO.Path.GetFileName(assetPath)} dir={dir} 帧数={entry.Textures.Length} valid={entry.IsValid} 耗时={sw.ElapsedMilliseconds}ms · cacheSize={_cache.Count}");
        }
        return entry;
    }

    private static Entry DecodeSkillFxNoCache(string assetPath, int dirRequested, bool pairedSpRows)
    {
        // 优先从 ResourcePackRegistry 读；退回 AssetPaths.Root 相对路径。
        // "wdfuid:" 前缀格式：wdfuid:{packTag}:{md5}
        byte[]? data = null;
        if (!string.IsNullOrEmpty(assetPath) && assetPath.StartsWith("wdfuid:", StringComparison.Ordinal))
        {
            // Split with a count of 3 keeps any further ':' inside the third part. An empty pack
            // tag leaves data null, which yields an invalid entry.
            var parts = assetPath.Split(':', 3); // ["wdfuid", packTag, md5]
            if (parts.Length == 3 && !string.IsNullOrEmpty(parts[1]))
                data = ResourcePackRegistry.Get(parts[1], parts[2]);
        }
        else
        {
            // 相对路径按「技能特效」包查，未收录退回磁盘。
            data = ResourcePackRegistry.Get("技能特效", ResourcePackRegistry.KeyFromAssetPath(assetPath));
            if (data is null)
            {
                // Root and assetPath are joined by plain concatenation, with no separator inserted
                // between them.
                string full = AssetPaths.Root + assetPath;
                if (File.Exists(full)) data = File.ReadAllBytes(full);
            }
        }
        var was = data is null ? null : new WasReader(data, pairedSpRows);
        if (was is null || !was.IsValid || was.FrameNum == 0)
        {
            return new Entry { IsValid = false };
        }
        // A requested direction the file does not have falls back to direction 0.
        int dir = dirRequested < was.DirectionNum ? dirRequested : 0;
        var frames = new WasReader.FrameData[was.FrameNum];
        var textures = new ImageTexture?[was.FrameNum];
        for (int f = 0; f < was.FrameNum; f++)
        {
            var fd = was.GetFrame(dir, f);
            // A null frame leaves a default FrameData and a null texture in its slot, and the
            // entry still counts as valid.
            if (fd is not null)
            {
                frames[f] = fd.Value;
                if (fd.Value.Img is not null)
                    textures[f] = ImageTexture.CreateFromImage(fd.Value.Img);
            }
        }
        return new Entry { IsValid = true, Frames = frames, Textures = textures };
    }

    /// <summary>客户端本地 TPG 拼合特效缓存，键为 "tpg:" + cacheKey。</summary>
    public static Entry GetOrDecodeTpgComposite(string cacheKey,
        IReadOnlyList<(string assetPath, int gridx)> slices,
        int width, int height, int gridXCount, int frameCount,
        int[] frameWidths, int[] frameHeights, int[] frameKx, int[] frameKy)
    {
        // An empty key or no slices returns the shared Invalid, which is not cached.
        if (string.IsNullOrEmpty(cacheKey) || slices is null || slices.Count == 0) return Invalid;
        string key = "tpg:" + cacheKey;
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var cached)) { _hit++; return cached; }
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var entry = DecodeTpgCompositeNoCache(slices, width, height, gridXCount, frameCount, frameWidths, frameHeights, frameKx, frameKy);
        sw.Stop();
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var raced)) { _hit++; return raced; }
            _cache[key] = entry;
            _miss++;
            _decodeMsTotal += sw.ElapsedMilliseconds;
            ClientDiag.V($"[WasAnimCache·MISS·TPG拼合] key={cacheKey} slices={slices.Count} 帧数={entry.Textures.Length} valid={entry.IsValid} 耗时={sw.ElapsedMilliseconds}ms · cacheSize={_cache.Count}");
        }
        return entry;
    }

    private static Entry DecodeTpgCompositeNoCache(IReadOnlyList<(string assetPath, int gridx)> slices,
        int width, int height, int gridXCount, int frameCount,
        int[] frameWidths, int[] frameHeights, int[] frameKx, int[] frameKy)
    {
        // Each slice is decoded as its own skill effect in direction 0. Every output frame i then
        // stacks frame i of each slice onto one canvas.
        var layers = new (Entry entry, int gridx)[slices.Count];
        int maxN = 0;
        for (int s = 0; s < slices.Count; s++)
        {
            string raw = slices[s].assetPath ?? "";
            // The 7-character "sha256:" prefix is stripped. The hash is resolved through
            // OfficialAssetLibrary and decoded through the skill-effect cache. An exception is
            // logged and leaves that layer invalid, so it adds nothing to any frame.
            string sha = raw.StartsWith("sha256:", StringComparison.Ordinal) ? raw[7..] : raw;
            Entry child = Invalid;
            if (!string.IsNullOrEmpty(sha))
            {
                try { child = GetOrDecodeSkillFx(OfficialAssetLibrary.Describe(sha).AssetPath, 0); }
                catch (Exception ex) { GameLog.W($"[WasAnimCache.TPG] 读取切片失败 sha={sha}: {ex.Message}"); }
            }
            layers[s] = (child, slices[s].gridx);
            if (child.IsValid && child.Frames.Length > maxN) maxN = child.Frames.Length;
        }

        // A positive frameCount sets the output length. Frames past every layer's length are
        // skipped by the continue below and keep a null texture. If no layer is valid, the entry
        // is invalid even when frameCount is positive.
        int f = frameCount > 0 ? frameCount : maxN;
        if (f <= 0 || maxN <= 0) return new Entry { IsValid = false };
        var frames = new WasReader.FrameData[f];
        var textures = new ImageTexture?[f];
        var present = new WasReader.FrameData[slices.Count];
        var hasFrame = new bool[slices.Count];
        var renderX = new int[slices.Count];
        var renderY = new int[slices.Count];
        // With width 300 and gridXCount 3 the pitch is 100, so a layer with gridx 2 lands at x
        // 200. A pitch of 0 falls back to the first present layer's width.
        int gridPitch = gridXCount > 0 && width > 0 ? width / gridXCount : 0;
        for (int i = 0; i < f; i++)
        {
            int present_count = 0;
            bool hadOffset = false;
            int childUnitWidth = 0;
            for (int s = 0; s < layers.Length; s++)
            {
                var (child, _) = layers[s];
                if (child.IsValid && i < child.Frames.Length
                    && child.Frames[i].Img is not null
                    && child.Frames[i].Width > 0 && child.Frames[i].Height > 0)
                {
                    var fd = child.Frames[i];
                    present[s] = fd; hasFrame[s] = true; present_count++;
                    if (childUnitWidth == 0) childUnitWidth = fd.Width;
                    if (fd.X != 0 || fd.Y != 0) hadOffset = true;
                }
                else hasFrame[s] = false;
            }
            if (present_count == 0) continue;
            // Side-by-side layout is used only when no present frame has an X/Y offset, there is
            // more than one grid column and at least two layers are present. Otherwise each layer
            // is placed at -(X,Y), so all anchor points meet at the origin.
            bool horizontalUnits = !hadOffset && gridXCount > 1 && present_count > 1;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            for (int s = 0; s < layers.Length; s++)
            {
                if (!hasFrame[s]) continue;
                var fd = present[s];
                int ox = horizontalUnits ? layers[s].gridx * (gridPitch > 0 ? gridPitch : childUnitWidth) : -fd.X;
                int oy = horizontalUnits ? 0 : -fd.Y;
                renderX[s] = ox; renderY[s] = oy;
                if (ox < minX) minX = ox;
                if (oy < minY) minY = oy;
                if (ox + fd.Width > maxX) maxX = ox + fd.Width;
                if (oy + fd.Height > maxY) maxY = oy + fd.Height;
            }
            // The canvas is the bounding box of the placed layers, at least 1 pixel on each side.
            // Layers at (-40,-60) sized 80x100 and at (-10,-20) sized 50x30 give min (-40,-60),
            // max (40,40) and a canvas of 80x100.
            int cw = Math.Max(1, maxX - minX), ch = Math.Max(1, maxY - minY);
            if (horizontalUnits)
            {
                // 各格以 gridx 横摆时，用逐帧容器宽高取 max 做画布。
                if (frameWidths is not null && i < frameWidths.Length && frameWidths[i] > cw) cw = frameWidths[i];
                if (frameHeights is not null && i < frameHeights.Length && frameHeights[i] > ch) ch = frameHeights[i];
            }
            var canvas = Image.CreateEmpty(cw, ch, false, Image.Format.Rgba8);
            for (int s = 0; s < layers.Length; s++)
            {
                if (!hasFrame[s]) continue;
                var fd = present[s];
                var srcImg = fd.Img!;
                // A non-RGBA8 source is converted on a duplicate, so the cached child image keeps
                // its own format.
                if (srcImg.GetFormat() != Image.Format.Rgba8)
                {
                    srcImg = (Image)srcImg.Duplicate(false);
                    srcImg.Convert(Image.Format.Rgba8);
                }
                // Shifting by -minX and -minY puts the top-left-most layer at 0,0. Later slices
                // blend over earlier ones.
                canvas.BlendRect(srcImg, new Rect2I(0, 0, fd.Width, fd.Height), new Vector2I(renderX[s] - minX, renderY[s] - minY));
            }
            int kx = frameKx != null && i < frameKx.Length ? frameKx[i] : 0;
            int ky = frameKy != null && i < frameKy.Length ? frameKy[i] : 0;
            // With kx 0 and minX -40, X is 40. This puts the anchor back where the offset layout
            // put the shared origin, in the same -(X,Y) convention LevelUpFxNode uses.
            frames[i] = new WasReader.FrameData { X = kx - minX, Y = ky - minY, Width = cw, Height = ch, Img = canvas };
            textures[i] = ImageTexture.CreateFromImage(canvas);
        }
        return new Entry { IsValid = true, Frames = frames, Textures = textures };
    }

    private static string DyeKey(float[]? d)
    {
        // Null adds nothing, so undyed requests share the plain key.
        if (d is null) return "";
        var sb = new StringBuilder("#dye");
        // Values are written in invariant culture with at most one decimal, so 1 becomes "1" and
        // 0.46 becomes "0.5". Bands that round to the same text share one cache entry.
        foreach (float v in d) sb.Append(v.ToString("0.#", CultureInfo.InvariantCulture)).Append(',');
        return sb.ToString();
    }

    private static Entry DecodeNoCache(string wasPath, int dirRequested, float[]? dyeBands)
    {
        // "handle:" 前缀 → 句柄入口；官服引用 → OfficialAssetLibrary；允许的非 HD 键 → ModelFS；其余按装配键解析句柄。
        WasReader? was = null;
        // Paths prefixed "handle:" come from GetOrDecodeHandle. The rest of the string is loaded
        // as a handle with the dye bands.
        if (wasPath.StartsWith("handle:", StringComparison.Ordinal))
        {
            string handle = wasPath["handle:".Length..];
            BaseModelHd.TryLoadHandle(handle, dyeBands, out was);
        }
        else
        {
            string key = ResourcePackRegistry.KeyFromAssetPath(wasPath);
            // Branch order decides the source: official references first, then allowed non-HD keys
            // read through ModelFS, then assembly keys resolved to a handle. A path that matches
            // none of them leaves was null.
            if (OfficialAssetLibrary.IsReference(wasPath))
            {
                try
                {
                    var official = OfficialAssetLibrary.ReadReference(wasPath);
                    // Null dyeBands selects the plain WasReader constructor.
                    was = official is null ? null : dyeBands is null ? new WasReader(official) : new WasReader(official, dyeBands);
                }
                catch (Exception ex) { GameLog.W($"[WasAnimCache] 官服原始资源读取失败 key={key}: {ex.Message}"); }
            }
            else if (ModelFS.IsAllowedNonHdModelKey(key))
            {
                var bytes = ModelFS.ReadBytes(wasPath);
                was = bytes is null ? null : dyeBands is null ? new WasReader(bytes) : new WasReader(bytes, dyeBands);
            }
            else if (BaseModelHd.TryResolveAssemblyKey(key, out var handle))
                BaseModelHd.TryLoadHandle(handle, dyeBands, out was);
        }
        if (was is null || !was.IsValid || was.FrameNum == 0)
        {
            // Only paths that are neither handles nor official references log this warning.
            if (!wasPath.StartsWith("handle:", StringComparison.Ordinal) && !OfficialAssetLibrary.IsReference(wasPath))
                GameLog.W($"[WasAnimCache] 缺少已下发句柄或非 HD 授权资源: {ResourcePackRegistry.KeyFromAssetPath(wasPath)}");
            return new Entry { IsValid = false };
        }
        // Base-HD readers map the requested direction through BaseDirection. Other readers fall
        // back to 0 when the direction is out of range.
        int dir = was.UsesBaseHd ? was.BaseDirection(dirRequested) : (dirRequested < was.DirectionNum ? dirRequested : 0);
        var frames = new WasReader.FrameData[was.FrameNum];
        var textures = new ImageTexture?[was.FrameNum];
        for (int f = 0; f < was.FrameNum; f++)
        {
            var fd = was.GetFrame(dir, f);
            if (fd is not null)
            {
                frames[f] = fd.Value;
                if (fd.Value.Img is not null)
                    textures[f] = ImageTexture.CreateFromImage(fd.Value.Img);
            }
        }
        return new Entry { IsValid = true, Frames = frames, Textures = textures, BaseDescription = was.BaseDescription };
    }

    // ===== 统计 =====
    public static (int cacheSize, long hit, long miss, long decodeMs) GetStats()
    {
        // All four values are read under one lock, so they form a consistent snapshot.
        lock (_lock) return (_cache.Count, _hit, _miss, _decodeMsTotal);
    }
    public static void PrintStats(string trigger = "")
    {
        lock (_lock)
        {
            long total = _hit + _miss;
            // With 30 hits and 10 misses the rate is 75.0%. With no lookups it is 0.
            double hitRate = total > 0 ? (_hit * 100.0 / total) : 0;
            ClientDiag.V($"[WasAnimCache·STATS{(string.IsNullOrEmpty(trigger) ? "" : "·" + trigger)}] cacheSize={_cache.Count} hit={_hit} miss={_miss} 命中率={hitRate:F1}% 累计解码={_decodeMsTotal}ms");
        }
    }
    public static void Clear()
    {
        lock (_lock)
        {
            int size = _cache.Count;
            // Only the dictionary's references are dropped. Entries already handed out stay usable
            // by whoever holds them, and the counters restart from zero.
            _cache.Clear();
            _hit = 0; _miss = 0; _decodeMsTotal = 0;
            ClientDiag.V($"[WasAnimCache·CLEAR] 清 {size} 条缓存");
        }
    }
}
