/*
 * Holds the live battle state that UI widgets read, and builds the battle-screen textures they
 * draw. PublishBattleState stores a snapshot of the round, the units and the per-unit action
 * counts, then raises BattleStateChanged so subscribers re-read the static properties. The
 * portrait loaders turn a model key or unit name into a face id. They expand the text into
 * lookup-name variants and try several shape lookups, then fall back through avatar tiers and a
 * name-based loader. The remaining builders copy a loaded image, transform it (rotate, flip,
 * circle-mask, three-slice stretch, fade, or crop and mask the sweep), and memoize the result in
 * one of the static dictionaries. All of those dictionaries are guarded by CacheLock, which is
 * held only for lookups and stores, not while building.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using Godot;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;

namespace Lordemex.Client.Battle.UI;

/// <summary>
/// Everything here is static and process-wide, so every caller in the client shares the same
/// snapshot and the same caches.
/// </summary>
public static class OfficialBattleAssetResolver
{
    private static readonly string[] DefaultClients = { "main", "client0", "client1" };
    /// <summary>
    /// One lock covers every cache dictionary below. Each method takes it only around TryGetValue
    /// and the final store, so two callers missing the same key at once can each build a texture,
    /// and the later store replaces the earlier one.
    /// </summary>
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, string> PkgSpecCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Portraits of both sizes share this dictionary; the "f32|" and "f44|" key prefixes keep their
    /// entries apart.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> TextureCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> Rotated90CwCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> Rotated90CcwCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> FlippedHorizontalCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by trimmed spec, rotation sign and target size, so each orientation and size is stored
    /// separately.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> FocusGlowCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the source texture's instance id plus the output width and cap width.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> ThreeSliceCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> HorizontalFadeRunwayCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> VerticalThreeSliceCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture> VerticalFadeRunwayCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the source texture's RID and both sizes.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> CircularCache = new(StringComparer.Ordinal);
    /// <summary>
    /// One array of 36x36 frames per normalized spec; HorizontalTurnSweepCache holds rotated copies
    /// of these frames under the same spec.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture[]> FittedTurnSweepCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ImageTexture[]> HorizontalTurnSweepCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared empty map used whenever no counts are published, so CurrentUnitActionCounts is never
    /// null.
    /// </summary>
    private static readonly Dictionary<int, int> EmptyUnitActionCounts = new();
    /// <summary>
    /// Model names that ResolveUnitModelCategoryTag treats as player characters. Every lookup-name
    /// variant is checked against this set, so decorated model keys still match.
    /// </summary>
    private static readonly HashSet<string> ProtagonistModelNames = new(StringComparer.Ordinal)
    {
        "飞燕女", "英女侠", "巫蛮儿", "逍遥生", "剑侠客",
        "狐美人", "骨精灵", "杀破狼", "巨魔王", "虎头怪",
        "舞天姬", "玄彩娥", "羽灵神", "神天兵", "龙太子",
        "桃夭夭", "偃无师", "鬼潇潇", "影精灵", "孙小圣"
    };
    /// <summary>
    /// Maps a full school name to its display abbreviation; names not listed here fall back to the
    /// first-two-character rule in ResolveSchoolShortName.
    /// </summary>
    private static readonly Dictionary<string, string> SchoolShortMap = new(StringComparer.Ordinal)
    {
        ["大唐官府"] = "大唐",
        ["方寸山"] = "方寸",
        ["化生寺"] = "化生",
        ["女儿村"] = "女儿",
        ["天机城"] = "天机",
        ["神木林"] = "神木",
        ["阴曹地府"] = "地府",
        ["魔王寨"] = "魔王",
        ["狮驼岭"] = "狮驼",
        ["盘丝洞"] = "盘丝",
        ["无底洞"] = "无底",
        ["女魃墓"] = "女魃",
        ["普陀山"] = "普陀",
        ["龙宫"] = "龙宫",
        ["五庄观"] = "五庄",
        ["天宫"] = "天宫",
        ["凌波城"] = "凌波",
        ["花果山"] = "花果",
        ["东海渊"] = "东海",
        ["九黎城"] = "九黎",
        ["弥勒山"] = "弥勒"
    };
    /// <summary>
    /// Read on each access rather than stored, so the default sweep spec follows whatever
    /// OfficialStaticUiAssets returns at call time.
    /// </summary>
    private static string ShaTurnSweep => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleTurnSweep);

    /// <summary>
    /// At least 1 while in battle, and reset to 1 when a publish reports that the battle is over.
    /// </summary>
    public static int CurrentRound { get; private set; } = 1;
    public static bool InBattle { get; private set; }
    /// <summary>
    /// Read-only snapshot with null entries removed; empty outside battle.
    /// </summary>
    public static IReadOnlyList<BattleUnitEntity> CurrentUnits { get; private set; } = Array.Empty<BattleUnitEntity>();
    public static IReadOnlyDictionary<int, int> CurrentUnitActionCounts { get; private set; } = EmptyUnitActionCounts;

    public static event Action BattleStateChanged;

    /// <summary>Publish live battle state for UI widgets (round banner, portrait bars, ...).</summary>
    public static void PublishBattleState(
        int round,
        bool inBattle,
        IReadOnlyList<BattleUnitEntity> units,
        IReadOnlyDictionary<int, int> unitActionCounts = null)
    {
        // Example: round 0 or -3 published in battle is stored as 1; any round published with
        // inBattle false is stored as 1.
        CurrentRound = inBattle ? Math.Max(1, round) : 1;
        InBattle = inBattle;
        // Leaving battle or passing no units clears both snapshots, discarding any action counts
        // that were passed alongside.
        if (!inBattle || units == null || units.Count == 0)
        {
            CurrentUnits = Array.Empty<BattleUnitEntity>();
            CurrentUnitActionCounts = EmptyUnitActionCounts;
        }
        else
        {
            // Copies into a new list, so later changes to the caller's list do not alter what
            // widgets read.
            var copy = new List<BattleUnitEntity>(units.Count);
            for (int i = 0; i < units.Count; i++)
                if (units[i] != null) copy.Add(units[i]);
            CurrentUnits = copy.AsReadOnly();
            // The counts are copied as well; a null or empty map is replaced by the shared empty
            // instance.
            CurrentUnitActionCounts = unitActionCounts != null && unitActionCounts.Count > 0
                ? new Dictionary<int, int>(unitActionCounts)
                : EmptyUnitActionCounts;
        }
        // Subscriber exceptions are caught and logged so the publish itself completes. A throwing
        // handler still ends the multicast invocation, so handlers after it in the list are not
        // called for this publish.
        try
        {
            BattleStateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            GameLog.E("[OfficialBattleAssetResolver] BattleStateChanged subscriber error: " + ex.Message);
        }
    }

    /// <summary>
    /// Pass-throughs to OfficialUiTextureLoader so sha- and spec-based loading used here goes
    /// through one place.
    /// </summary>
    internal static string TryBuildSpecFromSha(string sha256)
    {
        return OfficialUiTextureLoader.TryBuildSpecFromSha(sha256);
    }

    internal static ImageTexture LoadTextureFromSha(string sha256)
    {
        return OfficialUiTextureLoader.LoadBySha(sha256);
    }

    private static ImageTexture GetTextureBySpec(string spec)
    {
        return OfficialUiTextureLoader.LoadBySpec(spec);
    }

    public static int ResolveOfficialFaceId(string modelKey, string unitName)
    {
        ParseModelCandidate(modelKey, out string rawModel, out bool isAdvanced);

        foreach (string candidate in EnumerateLookupNames(rawModel))
        {
            if (TryResolveShapeByName(candidate, isAdvanced, out int shapeId))
                return shapeId;
        }

        if (!string.IsNullOrWhiteSpace(unitName))
        {
            foreach (string candidate in EnumerateLookupNames(unitName))
            {
                if (TryResolveShapeByName(candidate, isAdvanced, out int shapeId))
                    return shapeId;
            }
        }

        return 0;
    }

    /// <summary>
    /// A name that parses as a positive integer is taken as the id directly, e.g. "1234" returns
    /// 1234 with no lookup; "0" or negative numbers go on to the loaders. Each loader is tried in
    /// turn with its exceptions swallowed, and a result counts only if it is positive.
    /// </summary>
    private static bool TryResolveShapeByName(string name, bool isAdvanced, out int shapeId)
    {
        shapeId = 0;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        if (int.TryParse(name, out int numeric) && numeric > 0)
        {
            shapeId = numeric;
            return true;
        }

        try
        {
            if (OfficialAvatarLoader.TryResolveShape(name, isAdvanced, out shapeId) && shapeId > 0)
                return true;
        }
        catch { }

        try
        {
            if (OfficialSummonVoices.TryResolveShape(name, isAdvanced, out shapeId) && shapeId > 0)
                return true;
        }
        catch { }

        try
        {
            if (BaseModelHd.TryGetCachedShape(name, out shapeId) && shapeId > 0)
                return true;
        }
        catch { }

        return false;
    }

    private static void ParseModelCandidate(string modelKey, out string rawModel, out bool isAdvanced)
    {
        rawModel = string.Empty;
        isAdvanced = false;
        if (string.IsNullOrWhiteSpace(modelKey))
            return;

        string trimmed = modelKey.Trim();
        if (trimmed.StartsWith("@pet:", StringComparison.Ordinal))
        {
            string[] parts = trimmed.Substring(5).Split('|');
            rawModel = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            isAdvanced = parts.Length > 2 && parts[2] == "1";
            return;
        }

        rawModel = trimmed;
    }

    /// <summary>
    /// Yields the trimmed input first, then looser variants in a fixed order, so callers try exact
    /// matches before stripped ones; variants may repeat. Example: "进阶Wolf12" yields "进阶Wolf12",
    /// then "进阶Wolf" with the trailing digits removed, then "Wolf12" from the prefix pass, which
    /// works on the form that still has its digits.
    /// </summary>
    private static IEnumerable<string> EnumerateLookupNames(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            yield break;

        string raw = input.Trim();
        yield return raw;

        // A hyphen at index 0 is ignored; otherwise the text before the first hyphen becomes a
        // variant.
        int cut = raw.IndexOf('-');
        if (cut > 0)
        {
            string beforeCut = raw.Substring(0, cut).Trim();
            if (!string.IsNullOrEmpty(beforeCut))
                yield return beforeCut;
        }

        string clean = raw;
        // The suffix is three characters long, hence the Length - 3 cut. The digit and prefix
        // steps below work on this shortened form.
        if (clean.EndsWith("_普通", StringComparison.Ordinal))
        {
            clean = clean.Substring(0, clean.Length - 3);
            yield return clean;
        }

        // Yielded only when digits were actually removed and text remains; an all-digit name such
        // as "123" yields nothing here.
        string noTrailingDigits = clean.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        if (!string.IsNullOrEmpty(noTrailingDigits) && noTrailingDigits != clean)
            yield return noTrailingDigits;

        // Accepts both the ASCII and the full-width opening bracket; a bracket at index 0 yields
        // nothing.
        int bracket = noTrailingDigits.IndexOfAny(new[] { '(', '（' });
        if (bracket > 0)
            yield return noTrailingDigits.Substring(0, bracket).Trim();

        // Longer prefixes are listed first. A key carrying the longest prefix also matches the
        // shorter one it begins with, yielding both stripped forms. A prefix must be followed by
        // at least one character to count.
        string[] prefixes = { "官服NPC_造型_", "官服NPC_", "NPC_", "变异", "进阶", "超级" };
        foreach (string prefix in prefixes)
        {
            if (clean.StartsWith(prefix, StringComparison.Ordinal) && clean.Length > prefix.Length)
                yield return clean.Substring(prefix.Length).Trim();
        }
    }

    /// <summary>
    /// The cache key includes the photo preference, so the two tiers are stored apart. Only
    /// non-null results are cached, so misses are retried on every call. With a face id, the
    /// preferred tier is tried and then the small tier. When no id resolves or both tiers are null,
    /// the name-based loader gets the model key, or the unit name if the key is empty.
    /// </summary>
    public static ImageTexture LoadUnitFace32(string modelKey, string unitName, bool preferNewPhoto = true)
    {
        string cacheKey = $"f32|{modelKey ?? ""}|{unitName ?? ""}|{(preferNewPhoto ? 1 : 0)}";
        lock (CacheLock)
            if (TextureCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        ImageTexture texture = null;
        int faceId = ResolveOfficialFaceId(modelKey, unitName);
        if (faceId > 0)
        {
            try
            {
                texture = OfficialAvatarLoader.LoadOfficialAvatar(
                    faceId, preferNewPhoto ? OfficialAvatarTier.New : OfficialAvatarTier.Small)
                    ?? OfficialAvatarLoader.LoadOfficialAvatar(faceId, OfficialAvatarTier.Small);
            }
            catch { }
        }

        if (texture == null)
        {
            string legacyKey = !string.IsNullOrEmpty(modelKey) ? modelKey : (unitName ?? string.Empty);
            if (!string.IsNullOrEmpty(legacyKey))
            {
                try { texture = OfficialAvatarLoader.LoadUnitAvatar(legacyKey); }
                catch { texture = null; }
            }
        }

        if (texture != null)
            lock (CacheLock)
                TextureCache[cacheKey] = texture;

        return texture;
    }

    public static ImageTexture LoadUnitFace44(string modelKey, string unitName)
    {
        // Null parts concatenate as empty text, matching how the f32 key treats nulls.
        string cacheKey = "f44|" + modelKey + "|" + unitName;
        lock (CacheLock)
            if (TextureCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        ImageTexture texture = null;
        int faceId = ResolveOfficialFaceId(modelKey, unitName);
        if (faceId > 0)
        {
            try
            {
                // Medium tier first, then large.
                texture = OfficialAvatarLoader.LoadOfficialAvatar(faceId, OfficialAvatarTier.Medium)
                    ?? OfficialAvatarLoader.LoadOfficialAvatar(faceId, OfficialAvatarTier.Large);
            }
            catch { }
        }

        // Falls back to the 32-pixel portrait with the new-photo preference, which also fills its
        // f32 entry; the result is then cached under the f44 key too.
        texture ??= LoadUnitFace32(modelKey, unitName, preferNewPhoto: true);

        if (texture != null)
            lock (CacheLock)
                TextureCache[cacheKey] = texture;

        return texture;
    }

    /// <summary>
    /// Replicates FairyGUI clipCircle for a square icon: render the icon into a
    /// larger square, then keep only the inscribed circle.
    /// </summary>
    public static ImageTexture MakeCircularMaskTexture(ImageTexture src, int diameter = 17, int cropFromSize = 28)
    {
        // A null source or non-positive diameter returns null without touching the cache.
        if (src == null || diameter <= 0)
            return null;

        // Keyed by the source texture's RID, so repeated calls with the same texture and sizes
        // reuse one mask.
        ulong srcRid = src.GetRid().Id;
        string key = $"circ|{srcRid}|{diameter}|{cropFromSize}";
        lock (CacheLock)
            if (CircularCache.TryGetValue(key, out ImageTexture cached)) return cached;

        Image source = src.GetImage();
        if (source == null || source.IsEmpty()) return null;

        // Works on an RGBA8 copy; the byte offsets below assume 4 bytes per pixel.
        Image img = (Image)source.Duplicate(false);
        if (img.GetFormat() != Image.Format.Rgba8)
            img.Convert(Image.Format.Rgba8);

        int sourceCanvasSize = Math.Max(diameter, cropFromSize);
        int originalWidth = img.GetWidth();
        int originalHeight = img.GetHeight();
        // Only images more than 8 pixels larger than the canvas are shrunk to it; smaller ones are
        // sampled in place and centred. Example with the defaults 17 and 28: a 64x64 icon becomes
        // 28x28, so srcOffset is 0 and cropOffset is (28 - 17) / 2 = 5, taking source pixels
        // 5..21. A 32x32 icon is kept, srcOffset is (32 - 28) / 2 = 2, and pixels 7..23 are taken.
        if (originalWidth > sourceCanvasSize + 8 || originalHeight > sourceCanvasSize + 8)
        {
            img.Resize(sourceCanvasSize, sourceCanvasSize, Image.Interpolation.Bilinear);
            originalWidth = sourceCanvasSize;
            originalHeight = sourceCanvasSize;
        }
        byte[] srcData = img.GetData();
        byte[] result = new byte[diameter * diameter * 4];

        // These offsets go negative when the image is smaller than the canvas; the bounds checks
        // below then leave those output pixels transparent.
        int srcOffsetX = (originalWidth - sourceCanvasSize) / 2;
        int srcOffsetY = (originalHeight - sourceCanvasSize) / 2;
        int cropOffset = (sourceCanvasSize - diameter) / 2;
        // Radius is measured between pixel centres, e.g. 8 for a diameter of 17.
        float radiusX = (diameter - 1) * 0.5f;
        float radiusY = (diameter - 1) * 0.5f;
        for (int py = 0; py < diameter; py++)
        {
            float distY = py - radiusX;
            int srcY = srcOffsetY + cropOffset + py;
            if (srcY < 0 || srcY >= originalHeight) continue;

            for (int px = 0; px < diameter; px++)
            {
                float distX = px - radiusY;
                float distFromCenter = Mathf.Sqrt(distX * distX + distY * distY);
                // Pixels farther than radius + 0.5 from the centre stay transparent.
                if (distFromCenter > radiusY + 0.5f) continue;

                int srcX = srcOffsetX + cropOffset + px;
                if (srcX < 0 || srcX >= originalWidth) continue;

                int sIdx = (srcY * originalWidth + srcX) * 4;
                byte sourceAlpha = srcData[sIdx + 3];
                if (sourceAlpha == 0) continue;

                // Inside radius - 0.35 the source alpha is kept. Beyond that it falls linearly to
                // 0 at radius + 0.5, so with radius 8 a pixel at distance 8 keeps half its alpha.
                float edgeAlpha = distFromCenter <= radiusY - 0.35f
                    ? 1f
                    : Mathf.Clamp(radiusY + 0.5f - distFromCenter, 0f, 1f);
                byte alpha = (byte)Mathf.Clamp(Mathf.RoundToInt(sourceAlpha * edgeAlpha), 0, 255);
                if (alpha == 0) continue;

                int dIdx = (py * diameter + px) * 4;
                result[dIdx]     = srcData[sIdx];
                result[dIdx + 1] = srcData[sIdx + 1];
                result[dIdx + 2] = srcData[sIdx + 2];
                result[dIdx + 3] = alpha;
            }
        }

        Image dst = Image.CreateFromData(diameter, diameter, false, Image.Format.Rgba8, result);
        ImageTexture texture = ImageTexture.CreateFromImage(dst);
        lock (CacheLock)
            CircularCache[key] = texture;

        return texture;
    }

    /// <summary>
    /// Cached by trimmed spec. A spec that fails to load returns null and is not cached, so it is
    /// retried on the next call.
    /// </summary>
    public static ImageTexture LoadRotated90CwTexture(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        string normalizedSpec = spec.Trim();
        lock (CacheLock)
        {
            if (Rotated90CwCache.TryGetValue(normalizedSpec, out ImageTexture cached))
                return cached;
        }

        Image img = GetTextureBySpec(normalizedSpec)?.GetImage();
        if (img == null || img.IsEmpty()) return null;

        // Rotates a duplicate, leaving the image obtained from the loader unchanged.
        Image rotated = img.Duplicate(false) as Image;
        if (rotated == null || rotated.IsEmpty()) return null;
        rotated.Rotate90(ClockDirection.Clockwise);

        ImageTexture tex = ImageTexture.CreateFromImage(rotated);
        lock (CacheLock) Rotated90CwCache[normalizedSpec] = tex;
        return tex;
    }

    /// <summary>
    /// Same flow as the clockwise version, with a separate cache so the two directions never
    /// collide.
    /// </summary>
    public static ImageTexture LoadRotated90CcwTexture(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        string normalizedSpec = spec.Trim();
        lock (CacheLock)
        {
            if (Rotated90CcwCache.TryGetValue(normalizedSpec, out ImageTexture cached))
                return cached;
        }

        Image img = GetTextureBySpec(normalizedSpec)?.GetImage();
        if (img == null || img.IsEmpty()) return null;

        Image rotated = img.Duplicate(false) as Image;
        if (rotated == null || rotated.IsEmpty()) return null;
        rotated.Rotate90(ClockDirection.Counterclockwise);

        ImageTexture tex = ImageTexture.CreateFromImage(rotated);
        lock (CacheLock) Rotated90CcwCache[normalizedSpec] = tex;
        return tex;
    }

    /// <summary>
    /// Same flow again, mirroring left to right into its own cache.
    /// </summary>
    public static ImageTexture LoadFlippedHorizontalTexture(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        string normalizedSpec = spec.Trim();
        lock (CacheLock)
        {
            if (FlippedHorizontalCache.TryGetValue(normalizedSpec, out ImageTexture cached))
                return cached;
        }

        Image img = GetTextureBySpec(normalizedSpec)?.GetImage();
        if (img == null || img.IsEmpty()) return null;

        Image flipped = img.Duplicate(false) as Image;
        if (flipped == null || flipped.IsEmpty()) return null;
        flipped.FlipX();

        ImageTexture tex = ImageTexture.CreateFromImage(flipped);
        lock (CacheLock) FlippedHorizontalCache[normalizedSpec] = tex;
        return tex;
    }

    /// <summary>
    /// Build a focus glow from a source texture, with optional 90-degree rotation and a
    /// final bilinear resize to the target size.
    /// </summary>
    public static ImageTexture BuildFocusGlowTexture(string spec, int rotateDir, int targetWidth, int targetHeight)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;

        // Sizes below 1 are raised to 1, and any positive or negative rotateDir collapses to 1 or
        // -1. For example, rotateDir 3 and rotateDir 1 share one cache entry.
        int width = Math.Max(1, targetWidth);
        int height = Math.Max(1, targetHeight);
        int normalizedRotateDir = rotateDir > 0 ? 1 : (rotateDir < 0 ? -1 : 0);
        string key = $"{spec.Trim()}|{normalizedRotateDir}|{width}x{height}";
        lock (CacheLock)
        {
            if (FocusGlowCache.TryGetValue(key, out ImageTexture cached))
                return cached;
        }

        Image img = GetTextureBySpec(spec.Trim())?.GetImage();
        if (img == null || img.IsEmpty()) return null;

        Image glow = img.Duplicate(false) as Image;
        if (glow == null || glow.IsEmpty()) return null;
        if (normalizedRotateDir > 0)
            glow.Rotate90(ClockDirection.Clockwise);
        else if (normalizedRotateDir < 0)
            glow.Rotate90(ClockDirection.Counterclockwise);
        // The resize runs after rotation, so the target size is given in the rotated orientation.
        if (glow.GetWidth() != width || glow.GetHeight() != height)
            glow.Resize(width, height, Image.Interpolation.Bilinear);

        ImageTexture tex = ImageTexture.CreateFromImage(glow);
        lock (CacheLock) FocusGlowCache[key] = tex;
        return tex;
    }

    public static ImageTexture[] GetAvatarFittedTurnSweepFrames(string spec = null)
    {
        // With no spec, the turn-sweep asset's spec is used; if none can be built, an empty array
        // is returned and nothing is cached. Every frame is later cropped with one shared
        // rectangle derived from all frames, then scaled to 36x36 and edge-masked.
        string normalizedSpec = string.IsNullOrWhiteSpace(spec)
            ? TryBuildSpecFromSha(ShaTurnSweep) ?? string.Empty
            : spec.Trim();
        if (string.IsNullOrEmpty(normalizedSpec))
            return Array.Empty<ImageTexture>();

        lock (CacheLock)
        {
            if (FittedTurnSweepCache.TryGetValue(normalizedSpec, out ImageTexture[] cached))
                return cached;
        }

        ImageTexture[] frames = OfficialKitAssets.GetFrames(OfficialSkinPresets.Frames(normalizedSpec));
        if (frames == null || frames.Length == 0)
            return Array.Empty<ImageTexture>();

        var opaqueImages = new List<Image>(frames.Length);
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = -1;
        int maxY = -1;
        int denseMinY = int.MaxValue;
        int denseMaxY = -1;
        // Pixels with alpha 8 or less are ignored for both the bounds and the scores.
        const int alphaThreshold = 8;
        // A pixel counts toward the dense row range only when its RGB sum times alpha exceeds this
        // value; at alpha 255 that needs an RGB sum above 40.
        const int rawAlphaScore = 10200;
        // Summed over every frame, so the column trim reflects the whole animation; the array
        // grows to the widest frame seen.
        long[] columnScores = null;
        for (int i = 0; i < frames.Length; i++)
        {
            Image img = frames[i]?.GetImage();
            if (img == null || img.IsEmpty())
                continue;

            Image cropped = img.Duplicate(false) as Image;
            if (cropped == null || cropped.IsEmpty())
                continue;
            if (cropped.GetFormat() != Image.Format.Rgba8)
                cropped.Convert(Image.Format.Rgba8);
            opaqueImages.Add(cropped);

            int width = cropped.GetWidth();
            int height = cropped.GetHeight();
            if (columnScores == null || columnScores.Length < width)
                Array.Resize(ref columnScores, width);

            byte[] data = cropped.GetData();
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int idx = rowStart + x * 4;
                    byte alpha = data[idx + 3];
                    if (alpha <= alphaThreshold)
                        continue;

                    // Loose bounding box of every visible pixel across all frames; the trims below
                    // may replace both ranges.
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;

                    int rgb = data[idx] + data[idx + 1] + data[idx + 2];
                    int score = rgb * alpha;
                    columnScores[x] += score;
                    // The output sweep also has faint one-pixel-tall edge glow.
                    // Do not treat that long glow as the melee row range.
                    if (score > rawAlphaScore)
                    {
                        if (y < denseMinY) denseMinY = y;
                        if (y > denseMaxY) denseMaxY = y;
                    }
                }
            }
        }

        // Trim source-package borders: keep only the columns whose summed
        // weight reaches a quarter of the strongest column.
        if (columnScores != null && columnScores.Length > 0)
        {
            long peakColumnScore = 0;
            for (int x = 0; x < columnScores.Length; x++)
                if (columnScores[x] > peakColumnScore) peakColumnScore = columnScores[x];
            if (peakColumnScore > 0)
            {
                // Example: a peak column score of 4000 gives a threshold of 1000. Columns under
                // 1000 are dropped from each edge, and the X range is replaced only if at least
                // one column remains.
                long threshold = peakColumnScore / 4;
                int left = 0;
                while (left < columnScores.Length && columnScores[left] < threshold) left++;
                int right = columnScores.Length - 1;
                while (right >= left && columnScores[right] < threshold) right--;
                if (right >= left)
                {
                    minX = left;
                    maxX = right;
                }
            }
        }

        // When any dense pixel was found, the dense rows replace the loose row range; otherwise
        // the loose bounds stay.
        if (denseMaxY >= denseMinY)
        {
            minY = denseMinY;
            maxY = denseMaxY;
        }

        // This also covers the case where every frame was skipped or fully transparent.
        if (opaqueImages.Count == 0 || maxX < minX || maxY < minY)
            return Array.Empty<ImageTexture>();

        int verticalExtent = maxY - minY + 1;
        // Tall ranges lose their top row; for example, rows 10..30 (extent 21) are cropped from
        // row 11.
        if (verticalExtent > 16)
            minY += 1;

        int cropX = Math.Max(0, minX);
        int cropY = Math.Max(0, minY);
        int cropWidth = Math.Max(1, maxX - cropX + 1);
        int cropHeight = Math.Max(1, maxY - cropY + 1);

        const int outputSize = 36;
        var frameTextures = new ImageTexture[opaqueImages.Count];
        for (int i = 0; i < opaqueImages.Count; i++)
        {
            Image source = opaqueImages[i];
            int frameWidth = source.GetWidth();
            int frameHeight = source.GetHeight();
            // The shared rectangle is clamped to each frame, so a smaller frame still yields a
            // valid region of at least 1x1.
            int cx = Math.Clamp(cropX, 0, Math.Max(0, frameWidth - 1));
            int cy = Math.Clamp(cropY, 0, Math.Max(0, frameHeight - 1));
            int cw = Math.Clamp(cropWidth, 1, Math.Max(1, frameWidth - cx));
            int ch = Math.Clamp(cropHeight, 1, Math.Max(1, frameHeight - cy));
            Image frame = source.GetRegion(new Rect2I(cx, cy, cw, ch));
            if (frame.GetFormat() != Image.Format.Rgba8)
                frame.Convert(Image.Format.Rgba8);
            // Every frame is stretched to 36x36 whatever the crop's aspect ratio.
            frame.Resize(outputSize, outputSize, Image.Interpolation.Bilinear);

            byte[] data = frame.GetData();
            byte[] masked = new byte[outputSize * outputSize * 4];
            // Centre 18 and inner half-extent 14 define an inner square spanning 4..32, where only
            // the edge fades apply. Outside it, the distance to that square shapes corners rounded
            // with radius 4.
            float center = 18.0f;
            float innerHalfExtent = center - 4.0f;

            for (int y = 0; y < outputSize; y++)
            {
                // The top fades over 7 rows and the bottom over 4; the left and right columns
                // below fade over 5 each, all with smoothstep.
                float topFade = SmoothStep(0f, 7f, y + 0.5f);
                float bottomFade = SmoothStep(0f, 4f, outputSize - (y + 0.5f));
                float rowFade = topFade * bottomFade;
                if (rowFade <= 0f) continue;

                float dy = Math.Max(Math.Abs((y + 0.5f) - center) - innerHalfExtent, 0f);
                for (int x = 0; x < outputSize; x++)
                {
                    int idx = (y * outputSize + x) * 4;
                    byte sourceAlpha = data[idx + 3];
                    if (sourceAlpha == 0) continue;

                    float leftFade = SmoothStep(0f, 5f, x + 0.5f);
                    float rightFade = SmoothStep(0f, 5f, outputSize - (x + 0.5f));
                    float colFade = leftFade * rightFade;

                    float dx = Math.Max(Math.Abs((x + 0.5f) - center) - innerHalfExtent, 0f);
                    // signed is 4 minus the distance beyond the inner square. Example: the first
                    // column of a middle row has dx = |0.5 - 18| - 14 = 3.5, so signed is 0.5 and
                    // the clip factor is about 0.16. Its left fade is about 0.03, leaving almost
                    // no alpha.
                    float signed = 4.0f - MathF.Sqrt(dx * dx + dy * dy);
                    float clipFade = SmoothStep(0f, 2f, signed) * rowFade * colFade;
                    byte alpha = (byte)Math.Clamp(
                        (int)MathF.Round(sourceAlpha * clipFade),
                        0,
                        255);
                    if (alpha == 0) continue;

                    // Colour is copied only where some alpha survives; all other output bytes stay
                    // zero.
                    masked[idx] = data[idx];
                    masked[idx + 1] = data[idx + 1];
                    masked[idx + 2] = data[idx + 2];
                    masked[idx + 3] = alpha;
                }
            }

            Image output = Image.CreateFromData(outputSize, outputSize, false, Image.Format.Rgba8, masked);
            frameTextures[i] = ImageTexture.CreateFromImage(output);
        }

        // Reached only with at least one frame, so an empty result is never stored here.
        lock (CacheLock)
            FittedTurnSweepCache[normalizedSpec] = frameTextures;
        return frameTextures;
    }

    public static ImageTexture[] GetHorizontalTurnSweepFrames(string spec = null)
    {
        // Builds on the fitted frames for the same spec, so a call here also fills that cache.
        // Frames that fail to read are skipped, and an empty result is returned but not cached.
        string normalizedSpec = string.IsNullOrWhiteSpace(spec)
            ? TryBuildSpecFromSha(ShaTurnSweep) ?? string.Empty
            : spec.Trim();
        if (string.IsNullOrEmpty(normalizedSpec))
            return Array.Empty<ImageTexture>();

        lock (CacheLock)
        {
            if (HorizontalTurnSweepCache.TryGetValue(normalizedSpec, out ImageTexture[] cached))
                return cached;
        }

        ImageTexture[] sourceFrames = GetAvatarFittedTurnSweepFrames(normalizedSpec);
        if (sourceFrames == null || sourceFrames.Length == 0)
            return Array.Empty<ImageTexture>();

        var horizontalFrames = new List<ImageTexture>(sourceFrames.Length);
        for (int i = 0; i < sourceFrames.Length; i++)
        {
            Image img = sourceFrames[i]?.GetImage();
            if (img == null || img.IsEmpty())
                continue;

            Image rotated = img.Duplicate(false) as Image;
            if (rotated == null || rotated.IsEmpty())
                continue;

            // 这张官方战意图是竖排半环，横向战场使用时把 36×36 切片统一顺时针转 90°。
            rotated.Rotate90(ClockDirection.Clockwise);
            horizontalFrames.Add(ImageTexture.CreateFromImage(rotated));
        }

        ImageTexture[] result = horizontalFrames.ToArray();
        if (result.Length > 0)
        {
            lock (CacheLock)
                HorizontalTurnSweepCache[normalizedSpec] = result;
        }
        return result;
    }

    /// <summary>
    /// Cubic smoothstep clamped to [0, 1]; when edge1 is not above edge0 it becomes a hard step at
    /// edge1.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float x)
    {
        if (edge1 <= edge0)
            return x >= edge1 ? 1f : 0f;
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Keeps the left and right capW columns unscaled and stretches only the middle to reach the
    /// width.
    /// </summary>
    public static ImageTexture BuildHorizontalThreeSliceTexture(ImageTexture srcTex, int targetWidth, int endCapPx = 6)
    {
        if (srcTex == null) return null;
        Image srcImg = srcTex.GetImage();
        if (srcImg == null || srcImg.IsEmpty()) return null;

        int origW = srcImg.GetWidth();
        int origH = srcImg.GetHeight();
        // Caps are limited so at least one middle column can exist: origW 10 with endCap 6 gives
        // capW 4, and origW 20 gives 6. The output is at least 2 * capW + 1 wide, so a target of 5
        // with capW 6 becomes 13.
        int capW = Math.Clamp(endCapPx, 1, Math.Max(1, (origW - 1) / 2));
        int desiredW = Math.Max(capW * 2 + 1, targetWidth);

        string cacheKey = $"{srcTex.GetInstanceId()}|{desiredW}|{capW}";
        lock (CacheLock)
            if (ThreeSliceCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        Image img = srcImg.Duplicate(false) as Image;
        if (img == null || img.IsEmpty()) return null;
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);

        Image stretched;
        // An image too narrow for two caps plus a middle is stretched whole; for example, origW 2
        // gives capW 1 and takes this path.
        if (origW <= capW * 2)
        {
            img.Resize(desiredW, origH, Image.Interpolation.Bilinear);
            stretched = img;
        }
        else
        {
            // Starts from a transparent canvas, with the right cap placed flush against the far
            // edge. Example: origW 20, capW 6 and target 50 give 6-pixel caps and an 8-pixel
            // middle stretched to 38.
            stretched = Image.CreateFromData(desiredW, origH, false, Image.Format.Rgba8,
                new byte[desiredW * origH * 4]);
            stretched.BlitRect(img, new Rect2I(0, 0, capW, origH), Vector2I.Zero);
            stretched.BlitRect(img, new Rect2I(origW - capW, 0, capW, origH), new Vector2I(desiredW - capW, 0));

            int srcMiddle = origW - capW * 2;
            int dstMiddle = desiredW - capW * 2;
            if (srcMiddle > 0 && dstMiddle > 0)
            {
                Image middle = img.GetRegion(new Rect2I(capW, 0, srcMiddle, origH));
                middle.Resize(dstMiddle, origH, Image.Interpolation.Bilinear);
                stretched.BlitRect(middle, new Rect2I(0, 0, dstMiddle, origH), new Vector2I(capW, 0));
            }
        }

        ImageTexture tex = ImageTexture.CreateFromImage(stretched);

        lock (CacheLock)
            ThreeSliceCache[cacheKey] = tex;

        return tex;
    }

    /// <summary>Build vertical 3-slice texture with top and bottom end caps. Returns a texture of targetHeight.</summary>
    public static ImageTexture BuildVerticalThreeSliceTexture(ImageTexture srcTex, int targetHeight, int endCapPx = 6)
    {
        // Vertical mirror of the horizontal builder: the top and bottom capH rows stay unscaled
        // and only the middle rows are stretched.
        if (srcTex == null) return null;
        Image srcImg = srcTex.GetImage();
        if (srcImg == null || srcImg.IsEmpty()) return null;

        int origW = srcImg.GetWidth();
        int origH = srcImg.GetHeight();
        // Example: origH 9 with endCap 6 gives capH 4 and a minimum height of 9; a target of 30
        // stretches the 1-pixel middle to 22 rows.
        int capH = Math.Clamp(endCapPx, 1, Math.Max(1, (origH - 1) / 2));
        int desiredH = Math.Max(capH * 2 + 1, targetHeight);

        string cacheKey = $"{srcTex.GetInstanceId()}|{desiredH}|{capH}";
        lock (CacheLock)
            if (VerticalThreeSliceCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        Image img = srcImg.Duplicate(false) as Image;
        if (img == null || img.IsEmpty()) return null;
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);

        Image stretched;
        if (origH <= capH * 2)
        {
            img.Resize(origW, desiredH, Image.Interpolation.Bilinear);
            stretched = img;
        }
        else
        {
            stretched = Image.CreateFromData(origW, desiredH, false, Image.Format.Rgba8,
                new byte[origW * desiredH * 4]);
            stretched.BlitRect(img, new Rect2I(0, 0, origW, capH), Vector2I.Zero);
            stretched.BlitRect(img, new Rect2I(0, origH - capH, origW, capH), new Vector2I(0, desiredH - capH));

            int srcMiddle = origH - capH * 2;
            int dstMiddle = desiredH - capH * 2;
            if (srcMiddle > 0 && dstMiddle > 0)
            {
                Image middle = img.GetRegion(new Rect2I(0, capH, origW, srcMiddle));
                middle.Resize(origW, dstMiddle, Image.Interpolation.Bilinear);
                stretched.BlitRect(middle, new Rect2I(0, 0, origW, dstMiddle), new Vector2I(0, capH));
            }
        }

        ImageTexture tex = ImageTexture.CreateFromImage(stretched);
        lock (CacheLock)
            VerticalThreeSliceCache[cacheKey] = tex;
        return tex;
    }

    public static ImageTexture BuildVerticalFadeThreeSliceTexture(ImageTexture srcTex, int targetHeight, int endCapPx = 6)
    {
        if (srcTex == null) return null;
        // The key uses the raw endCapPx while the inner call clamps it, so different cap arguments
        // can share one underlying slice but keep separate faded entries.
        int desiredH = Math.Max(1, targetHeight);
        string cacheKey = $"{srcTex.GetInstanceId()}|{desiredH}|{endCapPx}";
        lock (CacheLock)
            if (VerticalFadeRunwayCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        Image source = BuildVerticalThreeSliceTexture(srcTex, desiredH, endCapPx)?.GetImage();
        if (source == null || source.IsEmpty()) return null;
        // The alpha edit works on a duplicate of the slice image.
        Image img = source.Duplicate(false) as Image;
        if (img == null || img.IsEmpty()) return null;
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);

        int width = img.GetWidth();
        int height = img.GetHeight();
        byte[] data = img.GetData();
        // Math.Max keeps a one-row image from dividing by zero; that single row keeps full alpha.
        int last = Math.Max(1, height - 1);
        for (int y = 0; y < height; y++)
        {
            // 按行线性渐隐：顶端保持原图，末端完全透明。
            float alphaScale = Math.Clamp(1f - (float)y / last, 0f, 1f);
            int rowStart = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int alphaOffset = rowStart + x * 4 + 3;
                data[alphaOffset] = (byte)Math.Clamp((int)MathF.Round(data[alphaOffset] * alphaScale), 0, 255);
            }
        }
        ImageTexture tex = ImageTexture.CreateFromImage(
            Image.CreateFromData(width, height, false, Image.Format.Rgba8, data));
        lock (CacheLock)
            VerticalFadeRunwayCache[cacheKey] = tex;
        return tex;
    }

    public static ImageTexture BuildHorizontalFadeThreeSliceTexture(ImageTexture srcTex, int targetWidth, int endCapPx = 6)
    {
        if (srcTex == null) return null;
        int desiredW = Math.Max(1, targetWidth);
        string cacheKey = $"{srcTex.GetInstanceId()}|{desiredW}|{endCapPx}";
        lock (CacheLock)
            if (HorizontalFadeRunwayCache.TryGetValue(cacheKey, out ImageTexture cached)) return cached;

        // Same pattern as the vertical fade but along X and in the opposite sense, running from
        // transparent at the left to original alpha at the right.
        Image source = BuildHorizontalThreeSliceTexture(srcTex, desiredW, endCapPx)?.GetImage();
        if (source == null || source.IsEmpty()) return null;
        Image img = source.Duplicate(false) as Image;
        if (img == null || img.IsEmpty()) return null;
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);

        int width = img.GetWidth();
        int height = img.GetHeight();
        byte[] data = img.GetData();
        int last = Math.Max(1, width - 1);
        for (int x = 0; x < width; x++)
        {
            // Example: width 5 scales the columns by 0, 0.25, 0.5, 0.75 and 1.
            float alphaScale = Math.Clamp((float)x / last, 0f, 1f);
            for (int y = 0; y < height; y++)
            {
                int alphaOffset = (y * width + x) * 4 + 3;
                data[alphaOffset] = (byte)Math.Clamp((int)MathF.Round(data[alphaOffset] * alphaScale), 0, 255);
            }
        }
        ImageTexture tex = ImageTexture.CreateFromImage(
            Image.CreateFromData(width, height, false, Image.Format.Rgba8, data));
        lock (CacheLock)
            HorizontalFadeRunwayCache[cacheKey] = tex;
        return tex;
    }

    public static string ResolveUnitModelCategoryTag(
        bool isPet,
        long characterId,
        long petId,
        string modelKey,
        string school)
    {
        string modelRaw = (modelKey ?? string.Empty).Trim();
        // Any pet signal wins: the flag, a positive pet id or a "@pet:" key.
        if (isPet || petId > 0 || modelRaw.StartsWith("@pet:", StringComparison.Ordinal))
            return "[召唤兽]";

        // A positive character id is next. After that, the model key's lookup-name variants are
        // matched against the protagonist set, and anything unmatched gets the monster tag.
        if (characterId > 0)
            return "[角色]";

        ParseModelCandidate(modelRaw, out string rawModel, out _);
        foreach (string candidate in EnumerateLookupNames(rawModel))
        {
            if (ProtagonistModelNames.Contains(candidate))
                return "[角色]";
        }

        return "[怪物]";
    }

    public static ImageTexture ToImageTexture(Texture2D tex)
    {
        if (tex == null)
            return null;
        // An existing ImageTexture is returned as the same instance. Other textures are rebuilt
        // from their image, giving null when that image is empty.
        if (tex is ImageTexture itex)
            return itex;
        Image img = tex.GetImage();
        if (img == null || img.IsEmpty())
            return null;
        return ImageTexture.CreateFromImage(img);
    }

    public static string ResolveSchoolShortName(string school)
    {
        if (string.IsNullOrWhiteSpace(school))
            return string.Empty;

        string trimmed = school.Trim();
        // These "no school" values give empty text. Known schools map through SchoolShortMap,
        // names of two characters or fewer pass through, and longer ones are cut to their first
        // two.
        if (trimmed == "无门派" || trimmed == "无" || trimmed == "未知")
            return string.Empty;

        if (SchoolShortMap.TryGetValue(trimmed, out string mapped))
            return mapped;

        if (trimmed.Length <= 2)
            return trimmed;

        return trimmed.Substring(0, 2);
    }

    public static ImageTexture LoadActionCommandIcon(string actionKind, string skillOrItemId, string actionName)
    {
        // A branch is chosen when the lowercased kind, the id or the name matches a command. Each
        // branch tries its icons in order and the first non-null wins; if all miss, null is
        // returned after conversion.
        string kind = (actionKind ?? string.Empty).Trim().ToLowerInvariant();
        string id = (skillOrItemId ?? string.Empty).Trim();
        string name = (actionName ?? string.Empty).Trim();

        Texture2D tex = null;
        if (kind == "attack" || id == "普攻" || name == "普攻")
        {
            tex = SafeSkillIcon("普攻")
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdAttack1))
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdAttack2));
        }
        else if (kind == "defend" || id == "防御" || name == "防御")
        {
            tex = SafeSkillIcon("防御")
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdDefend1))
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdDefend2));
        }
        else if (kind == "protect" || id == "保护" || name == "保护")
        {
            tex = LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdProtect))
                  ?? SafeSkillIcon("保护")
                  ?? SafeSkillIcon("协同")
                  ?? SafeSkillIcon("盾气");
        }
        else if (kind == "summon" || id == "召唤" || name == "召唤")
        {
            tex = SafeSkillIcon("召唤")
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdSummon1))
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdSummon2));
        }
        else if (kind == "recall" || id == "召还" || name == "召还")
        {
            // Recall reuses the summon command asset first, then the summon skill icon.
            tex = LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdSummon1))
                  ?? SafeSkillIcon("召唤");
        }
        else if (kind == "capture" || id == "捕捉" || name == "捕捉")
        {
            tex = SafeSkillIcon("捕捉")
                  ?? LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdCaptureFallback))
                  ?? SafeSkillIcon("协同");
        }
        else if (kind == "escape" || kind == "flee" || id == "逃跑" || name == "逃跑")
        {
            tex = SafeSkillIcon("逃跑") ?? SafeSkillIcon("遁地术");
        }
        else if (kind == "item" || id.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(name))
            {
                try { tex = ItemIconLoader.LoadItemIcon(name); } catch { }
            }
            if (tex == null && int.TryParse(id, out int itemId) && itemId > 0)
            {
                try { tex = ItemIconLoader.LoadItemIconById(itemId); } catch { }
            }
            if (tex == null)
            {
                tex = LoadTextureFromSha(OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleCmdItemFallback))
                      ?? SafeSkillIcon("法术");
            }
        }
        else
        {
            // Spells and other skills: resolve the icon key from the skill table,
            // then fall back to the action name and id.
            string iconKey = string.Empty;
            // The skill table receives the name, or the id when the name is empty. A throw there
            // leaves the key empty, which SafeSkillIcon treats as a miss.
            try { iconKey = SkillEncyclopediaSource.IconKeyForId(id, string.IsNullOrEmpty(name) ? id : name); } catch { }
            tex = SafeSkillIcon(iconKey) ?? SafeSkillIcon(name) ?? SafeSkillIcon(id);
            if (tex == null)
                tex = SafeSkillIcon("法术") ?? SafeSkillIcon("普攻");
        }

        return ToImageTexture(tex);
    }

    /// <summary>Skill icon retriever that swallows the loader's exceptions on missing pack keys.
    /// Callers fall back through aliases.</summary>
    private static Texture2D SafeSkillIcon(string key)
    {
        // Blank keys return null without calling the loader, so fallback chains can pass empty
        // names freely.
        if (string.IsNullOrWhiteSpace(key)) return null;
        try { return OfficialSkillIconLoader.Load(key); }
        catch { return null; }
    }
}
