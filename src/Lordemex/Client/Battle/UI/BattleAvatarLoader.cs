/*
 * Resolves a unit name to an avatar texture by trying, in order, an encoded pet avatar, the
 * official portrait shape index, summon appearances, the avatar pack, and the 头像.was files under
 * two model directories. Results from the official-portrait and .was paths are cut to a circle by
 * ApplyCircleMask. Each resolved result is stored in a shared static cache keyed by the full unit
 * name, and the final fallback's result is stored even when it is null, so later calls for that
 * name return at once and count as hits. PreheatMany fills the cache before battle,
 * PrintCacheStats reports the hit rate, and ClearCache resets the cache and all counters.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Lordemex.Client.Battle.UI;

/// <summary>
/// 战斗 HUD 头像加载器。
/// 按单位名依次尝试宠物圆头像、官方头像索引、召唤兽外观、头像包与模型目录下的 头像.was,
/// 结果切成圆形并缓存(含未找到的 null 结果)。
/// </summary>
public static class BattleAvatarLoader
{
    private const int AVATAR_SIZE = 64; // PanelC icon 64px

    /// <summary>
    /// Keys are the full unit name including any "·" suffix, so "上符·红龙·1" and "上符·红龙·2" get
    /// separate entries even though both resolve the model "上符". A null value records a name for
    /// which the generic chain found nothing.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture?> _cache = new();
    private static int _hitCount = 0;
    private static int _missCount = 0;
    /// <summary>
    /// Counts only null results stored by the final fallback in LoadAvatar, not lookups that hit a
    /// cached null.
    /// </summary>
    private static int _nullCachedCount = 0;

    private static string PathRoleBuild => AssetPaths.ClientAsset("模型/角色-建模");
    private static string PathPetNpc => AssetPaths.ClientAsset("模型/宝宝和NPC模型");

    /// <summary>头像缓存统计(命中/未命中/缓存大小/null 缓存数)。</summary>
    internal static (int hits, int misses, int cacheSize, int nullCached) GetCacheStats()
        => (_hitCount, _missCount, _cache.Count, _nullCachedCount);

    /// <summary>打印缓存统计。</summary>
    internal static void PrintCacheStats(string trigger = "")
    {
        int tot = _hitCount + _missCount;
        // Example: 3 hits and 1 miss give 75.0; with no lookups yet the rate reports 0.0 instead
        // of dividing by zero.
        double rate = tot > 0 ? 100.0 * _hitCount / tot : 0.0;
        GameLog.D($"[BattleAvatarLoader·STATS{(string.IsNullOrEmpty(trigger)?"":"·"+trigger)}] hit={_hitCount} miss={_missCount} hitRate={rate:F1}% cacheSize={_cache.Count}(其中 null tex={_nullCachedCount})");
    }

    /// <summary>战斗启动前预热单位头像,使战斗内 LoadAvatar 直接命中缓存。</summary>
    internal static int PreheatMany(IEnumerable<string>? unitNames)
    {
        if (unitNames == null) return 0;
        int n = 0;
        foreach (var u in unitNames)
        {
            if (string.IsNullOrEmpty(u)) continue;
            // n counts names processed without an exception, including ones whose result is null;
            // a duplicate name is counted again but is served from the cache.
            try { LoadAvatar(u); n++; }
            catch (Exception ex) { GameLog.W($"[BattleAvatarLoader·PREHEAT] 跳过 unit={u}: {ex.Message}"); }
        }
        GameLog.D($"[BattleAvatarLoader·PREHEAT] 预热 {n} 单位头像 · cacheSize={_cache.Count} · 战斗启动 cache hit 命中");
        return n;
    }

    /// <summary>加载单位头像(宠物圆头像 / 官方头像 / 召唤兽 / 模型目录)。</summary>
    internal static ImageTexture? LoadAvatar(string unitName)
    {
        if (string.IsNullOrEmpty(unitName)) return null;
        // A cached null also returns here, so a name that failed once is not retried until
        // ClearCache.
        if (_cache.TryGetValue(unitName, out var cached))
        {
            _hitCount++;
            return cached;
        }

        _missCount++;
        // 宠物圆头像 — "@pet:模型|形态|幼年|种族|名|等级|灵性" 编码
        if (unitName.StartsWith("@pet:", StringComparison.Ordinal))
        {
            // Drops the five-character "@pet:" prefix; fewer than seven "|" fields skip the pet
            // build entirely.
            var pp = unitName.Substring(5).Split('|');
            if (pp.Length >= 7)
            {
                bool pIron = pp[1] == "1";
                bool pYouth = pp[2] == "1";
                int.TryParse(pp[3], out var pRace);
                int.TryParse(pp[5], out var pDng);
                int.TryParse(pp[6], out var pWis);
                // A null result is not cached here; the whole name, prefix included, then goes
                // through the generic chain below.
                var petTex = PetAvatarWdf.BuildAvatar(pp[0], AVATAR_SIZE, true, pIron, null);
                if (petTex != null)
                {
                    _cache[unitName] = petTex;
                    return petTex;
                }
            }
            // 编码不完整或构建失败 → 走下方通用链
        }

        // 名后缀剥离 "上符·红龙·1"→"上符"
        int dotIdx = unitName.IndexOf('·');
        // dotIdx > 0 keeps a name that starts with "·" whole.
        string actualModel = dotIdx > 0 ? unitName.Substring(0, dotIdx) : unitName;

        // ① 官方头像索引命中 → 直载官方头像并切圆
        if (BaseModelHd.TryGetCachedShape(actualModel, out int shape) ||
            OfficialPortraitIndex.TryGetShape(actualModel, out shape))
        {
            // If a shape was found but this load fails, the else-if summon branch is skipped and
            // control falls straight to step ②.
            var tex = OfficialPortraitIndex.Load(OfficialPortraitIndex.SummonAvatar(shape));
            if (tex != null)
            {
                var masked = ApplyCircleMask(tex.GetImage());
                var t = ImageTexture.CreateFromImage(masked);
                _cache[unitName] = t;
                return t;
            }
        }
        else if (OfficialSummonCosmetics.IsChild(actualModel) ||
                 OfficialSummonAppearances.TryGet(actualModel, out _))
        {
            // Reached only when neither the base-model cache nor the portrait index gave a shape.
            var petTex = PetAvatarWdf.BuildAvatar(actualModel, AVATAR_SIZE);
            if (petTex != null)
            {
                _cache[unitName] = petTex;
                return petTex;
            }
        }

        // ② 头像包 → 角色建模 / 宝宝和NPC模型 目录下的 头像.was
        var tex2 = AvatarWdf.BuildCircleAvatar(unitName, AVATAR_SIZE);
        // The avatar pack is queried with the full unit name, while both directory fallbacks use
        // the stripped model name.
        if (tex2 == null)
            tex2 = TryLoadCircleMasked(PathRoleBuild + "/" + actualModel + "/头像/头像.was");
        if (tex2 == null)
            tex2 = TryLoadCircleMasked(PathPetNpc + "/" + actualModel + "/头像/头像.was");

        // Stored even when null, which is what lets the cache short-circuit repeated failures.
        _cache[unitName] = tex2;
        if (tex2 == null) _nullCachedCount++;
        return tex2;
    }

    /// <summary>读取 .was 第 0 帧 → 圆形遮罩 → ImageTexture。</summary>
    private static ImageTexture? TryLoadCircleMasked(string wasPath)
    {
        // Each failed step returns null rather than throwing, so LoadAvatar can fall through to
        // its next source.
        if (!ModelFS.Exists(wasPath)) return null;
        var bytes = ModelFS.ReadBytes(wasPath);
        if (bytes == null) return null;
        var reader = new WasReader(bytes);
        if (!reader.IsValid || reader.FrameNum == 0) return null;
        // Only this first frame is used for the avatar.
        var frame = reader.GetFrame(0, 0);
        if (frame == null || frame.Value.Img == null) return null;
        var masked = ApplyCircleMask(frame.Value.Img);
        return ImageTexture.CreateFromImage(masked);
    }

    /// <summary>应用圆形 alpha 遮罩（圆外 pixel α=0）。
    /// 先中心裁剪为 min(w,h) 的正方形，再切圆 mask。</summary>
    private static Image ApplyCircleMask(Image src)
    {
        int w = src.GetWidth(), h = src.GetHeight();
        int side = Mathf.Min(w, h);
        // Step 1: 中心裁剪 square
        var squared = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
        // Example: an 80×64 image gives side 64, sx 8 and sy 0, cutting 8 columns from each side;
        // an odd difference floors, so 81×64 leaves 8 on the left and 9 on the right.
        int sx = (w - side) / 2, sy = (h - side) / 2;
        squared.BlitRect(src, new Rect2I(sx, sy, side, side), Vector2I.Zero);

        // Step 2: 切圆 mask（中心 (side/2, side/2) 半径 side/2）
        float cx = side / 2f, cy = side / 2f, rSq = (side / 2f) * (side / 2f);
        for (int y = 0; y < side; y++)
        {
            for (int x = 0; x < side; x++)
            {
                // The +0.5 measures from the pixel centre. For side 64 (centre 32, rSq 1024),
                // pixel (0,0) gives 31.5²+31.5² = 1984.5 and is cleared, while (32,0) gives
                // 0.25+992.25 = 992.5 and is kept.
                float dx = x - cx + 0.5f, dy = y - cy + 0.5f;
                if (dx * dx + dy * dy > rSq)
                {
                    // Only alpha is zeroed; the colour channels stay as copied.
                    var pixel = squared.GetPixel(x, y);
                    pixel.A = 0f;
                    squared.SetPixel(x, y, pixel);
                }
            }
        }
        return squared;
    }

    /// <summary>清空头像缓存与统计。</summary>
    internal static void ClearCache() { _cache.Clear(); _hitCount = 0; _missCount = 0; _nullCachedCount = 0; }
}
