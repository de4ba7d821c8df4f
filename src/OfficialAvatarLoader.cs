/*
 * Loads character, summon, NPC and pet avatars and portraits for the UI, and answers lookups about
 * them. Most shape-based loads first ask OfficialActorPortraits for a texture from ingested model
 * views, then fall back to OfficialPortraitIndex and turn its result into an ImageTexture.
 * Name-based and pet requests go to AvatarWdf, PetAvatarWdf, NpcPortraitLoader or
 * BattleAvatarLoader. A separate internal path decodes an official image asset by sha, with an
 * optional palette and dye bands. It keeps successful decodes in a concurrent cache keyed by
 * asset, palette and dye.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.Client.Battle.UI;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class OfficialAvatarLoader
{
    /// <summary>
    /// Holds only successful decodes. The key joins asset key, palette key and dye bands with '|',
    /// so each palette and dye combination gets its own texture.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageTexture> OfficialDecodedCache = new ConcurrentDictionary<string, ImageTexture>(System.StringComparer.Ordinal);

    public static ImageTexture? LoadCharacterAvatar(string modelOrShape, int size = 44)
    {
        if (string.IsNullOrWhiteSpace(modelOrShape))
            return null;

        // A positive number such as "1203" is treated as a shape id; "0", "-5" or a model name
        // such as "abc" go to the circular name-based builder instead.
        if (int.TryParse(modelOrShape.Trim(), out int shape) && shape > 0)
            return LoadCharacterAvatar(shape, size);

        return AvatarWdf.BuildCircleAvatar(modelOrShape, size);
    }

    public static ImageTexture? LoadCharacterAvatar(int shape, int size = 44)
    {
        if (shape <= 0)
            return null;

        // The tier is chosen from the requested pixel size; the index fallback below receives the
        // raw size instead of the tier.
        OfficialAvatarTier tier = OfficialActorPortraits.PickAvatarTierBySize(size);
        ImageTexture? texture = OfficialActorPortraits.GetAvatar(shape, tier);
        if (texture is not null)
            return texture;

        Texture2D? indexed = OfficialPortraitIndex.Load(OfficialPortraitIndex.Avatar(shape, size));
        // An index result that is already an ImageTexture is returned as is; another Texture2D has
        // its image copied into a new ImageTexture; null stays null.
        return indexed as ImageTexture ?? (indexed is null ? null : ImageTexture.CreateFromImage(indexed.GetImage()));
    }

    /// <summary>
    /// 根据 unit 或 model 名经 BattleAvatarLoader 加载头像。
    /// </summary>
    public static ImageTexture? LoadUnitAvatar(string unitOrModel)
    {
        if (string.IsNullOrWhiteSpace(unitOrModel))
            return null;

        return BattleAvatarLoader.LoadAvatar(unitOrModel);
    }

    /// <summary>按像素尺寸选择头像档位。</summary>
    public static OfficialAvatarTier PickAvatarTierBySize(int pixelSize) => OfficialActorPortraits.PickAvatarTierBySize(pixelSize);

    /// <summary>原始资源注入版：按 shape + 档位取人物头像。</summary>
    public static ImageTexture? LoadOfficialAvatar(int shape, OfficialAvatarTier tier, float[]? dyeBands = null) => OfficialActorPortraits.GetAvatar(shape, tier, dyeBands);

    /// <summary>原始资源注入版：按 model 名解析 shape 后取头像（tier 选）。</summary>
    public static ImageTexture? LoadOfficialAvatar(string model, OfficialAvatarTier tier, bool advanced = false, float[]? dyeBands = null)
        => string.IsNullOrWhiteSpace(model) ? null : OfficialActorPortraits.GetAvatar(model, tier, advanced, dyeBands);

    /// <summary>原始资源注入版：按像素尺寸自动选档并取头像。</summary>
    public static ImageTexture? LoadOfficialAvatar(string model, int pixelSize, bool advanced = false, float[]? dyeBands = null)
        => LoadOfficialAvatar(model, PickAvatarTierBySize(pixelSize), advanced, dyeBands);

    /// <summary>按 shape 取召唤灵头像，取不到时退回头像索引。</summary>
    public static ImageTexture? LoadSummonAvatarByShape(int shape, int pixelSize = 64)
    {
        if (shape <= 0)
            return null;

        // The index fallback below takes only the shape, so pixelSize affects only the
        // OfficialActorPortraits lookup.
        ImageTexture? assetTexture = OfficialActorPortraits.GetAvatar(shape, PickAvatarTierBySize(pixelSize));
        if (assetTexture is not null)
            return assetTexture;

        Texture2D? indexed = OfficialPortraitIndex.Load(OfficialPortraitIndex.SummonAvatar(shape));
        return indexed as ImageTexture ?? (indexed is null ? null : ImageTexture.CreateFromImage(indexed.GetImage()));
    }

    /// <summary>按 shape 从头像索引取 NPC 头像。</summary>
    public static ImageTexture? LoadNpcAvatarByShape(int shape, int size = 44)
    {
        if (shape <= 0)
            return null;

        // NPC avatars skip OfficialActorPortraits and come only from the portrait index.
        Texture2D? indexed = OfficialPortraitIndex.Load(OfficialPortraitIndex.NpcAvatar(shape, size));
        return indexed as ImageTexture ?? (indexed is null ? null : ImageTexture.CreateFromImage(indexed.GetImage()));
    }

    /// <summary>AssetRef 通用加载（头像/立绘）；返回 ImageTexture。</summary>
    public static Godot.ImageTexture? LoadAssetRefTexture(OfficialAssetRefDto? dto, float[]? dyeBands = null)
        => OfficialActorPortraits.LoadTexture(dto, dyeBands);

    /// <summary>宠物头像：可选圆形遮罩。</summary>
    public static Godot.ImageTexture? LoadPetAvatar(string model, int size = 44, bool circle = true, bool mutated = false, string? authSeed = null, int variantColorIndex = -1, int mengyingThemeId = 0, int childJinyiShapeId = 0, bool advanced = false)
        => string.IsNullOrWhiteSpace(model) ? null : PetAvatarWdf.BuildAvatar(model, size, circle, mutated, authSeed, variantColorIndex, mengyingThemeId, childJinyiShapeId, advanced);

    /// <summary>构建宠物立绘控件。</summary>
    public static Godot.Control? BuildPetPortraitControl(string model, int size, bool mutated = false, string? authSeed = null, int variantColorIndex = -1, int mengyingThemeId = 0, int childJinyiShapeId = 0, bool advanced = false)
        => PetAvatarWdf.BuildPortrait(model ?? string.Empty, size, mutated, authSeed, variantColorIndex, mengyingThemeId, childJinyiShapeId, advanced);
    /// <summary>失效指定宠物模型的头像缓存。</summary>
    public static void InvalidatePetModels(IEnumerable<string> models)
        => PetAvatarWdf.InvalidateModels(models);

    /// <summary>按模型名取全身立绘；有表情或染色时先尝试官方立绘。</summary>
    public static Texture2D? LoadPortrait(string modelKey, int emote = 0, float[]? dyeBands = null)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
            return null;
        // Only a positive emote or a dye array uses the official portrait. Without them, or when
        // it yields nothing, NpcPortraitLoader loads by name, and that fallback applies neither
        // emote nor dye.
        return (emote > 0 || dyeBands != null)
            && OfficialActorPortraits.GetPortrait(modelKey, OfficialPortraitTier.Large, emote:emote, dyeBands:dyeBands) is { } dyed
                ? dyed
                : NpcPortraitLoader.LoadPortrait(modelKey);
    }

    /// <summary>原始资源注入版：按 shape 直取立绘（含染色与表情）。</summary>
    public static ImageTexture? LoadPortrait(int shape, int emote = 0, float[]? dyeBands = null)
    {
        if (shape <= 0)
            return null;
        // Always asks for the large tier; the index fallback keeps the emote but has no dye
        // support.
        ImageTexture? assetTexture = OfficialActorPortraits.GetPortrait(shape, OfficialPortraitTier.Large, emote, dyeBands);
        if (assetTexture is not null)
            return assetTexture;

        Texture2D? indexed = OfficialPortraitIndex.Load(OfficialPortraitIndex.Portrait(shape, emote));
        return indexed as ImageTexture ?? (indexed is null ? null : ImageTexture.CreateFromImage(indexed.GetImage()));
    }

    /// <summary>原始资源注入版：按 shape + 档位取立绘；只有大立绘会退回立绘索引。</summary>
    public static ImageTexture? LoadPortrait(int shape, OfficialPortraitTier tier, int emote = 0, float[]? dyeBands = null)
    {
        if (shape <= 0)
            return null;
        ImageTexture? assetTexture = OfficialActorPortraits.GetPortrait(shape, tier, emote, dyeBands);
        if (assetTexture is not null)
            return assetTexture;

        // Smaller tiers have no index fallback, so a miss for them returns null.
        if (tier == OfficialPortraitTier.Large)
        {
            Texture2D? indexed = OfficialPortraitIndex.Load(OfficialPortraitIndex.Portrait(shape, emote));
            return indexed as ImageTexture ?? (indexed is null ? null : ImageTexture.CreateFromImage(indexed.GetImage()));
        }

        return null;
    }

    /// <summary>原始资源注入版：按 model 名取立绘（按 advanced 选取法 + tier）。</summary>
    public static ImageTexture? LoadPortrait(string model, OfficialPortraitTier tier, bool advanced = false, int emote = 0, float[]? dyeBands = null)
        => string.IsNullOrWhiteSpace(model) ? null : OfficialActorPortraits.GetPortrait(model, tier, advanced, emote: emote, dyeBands: dyeBands);

    /// <summary>内容展示窗专用立绘。</summary>
    public static Texture2D? LoadContentPortrait(string model, string variant, int index, int hue)
        => NpcPortraitLoader.LoadContentPortrait(model, variant, index, hue);

    // ===== 原始几何资源注入入口 =====

    /// <summary>
    /// 收 ModelEntityViewDto 并交给 OfficialActorPortraits 登记。
    /// </summary>
    public static void IngestModelView(ModelEntityViewDto? view)
    {
        // A null view is ignored, so callers can pass unchecked results.
        if (view is null)
            return;

        OfficialActorPortraits.IngestView(view);
    }

    /// <summary>
    /// 按 model 名解析 shape：先查已登记的视图；
    /// 非 advanced 时再退回立绘索引。
    /// </summary>
    public static bool TryResolveShape(string? model, bool advanced, out int shape)
    {
        shape = 0;
        if (string.IsNullOrWhiteSpace(model))
            return false;

        // A lookup counts as found only with a positive shape. When both steps fail, the out value
        // may still hold what a failed lookup wrote, so callers should rely on the return value.
        if (OfficialActorPortraits.TryResolveShape(model, advanced, out shape) && shape > 0)
            return true;

        // Advanced models are resolved only from ingested views; the portrait index is consulted
        // only for the non-advanced case.
        if (!advanced && OfficialPortraitIndex.TryGetShape(model, out shape) && shape > 0)
            return true;

        return false;
    }

    /// <summary>
    /// Same as the two-argument form with advanced set to false.
    /// </summary>
    public static bool TryResolveShape(string? model, out int shape) => TryResolveShape(model, advanced: false, out shape);

    /// <summary>指定 shape / 档位是否有头像资源引用。</summary>
    public static bool HasAvatarResource(int shape, OfficialAvatarTier tier = OfficialAvatarTier.Small)
        => shape > 0 && OfficialActorPortraits.GetAvatarRef(shape, tier) is not null;

    /// <summary>取得指定形象/档位对应的逻辑 key。</summary>
    public static bool TryGetAvatarAssetKey(int shape, OfficialAvatarTier tier, out string logicalPath)
    {
        OfficialActorPortraits.AssetRef? reference = OfficialActorPortraits.GetAvatarRef(shape, tier);
        // logicalPath is always assigned; it is empty when there is no reference or the reference
        // has no path.
        logicalPath = reference?.LogicalPath ?? string.Empty;
        return reference is not null && !string.IsNullOrEmpty(logicalPath);
    }

    public static bool TryGetPortraitAssetKey(int shape, OfficialPortraitTier tier, out string logicalPath)
    {
        // Always looks up the emote-0 portrait, so keys for emote variants are not reachable here.
        OfficialActorPortraits.AssetRef? reference = OfficialActorPortraits.GetPortraitRef(shape, tier, emote: 0);
        logicalPath = reference?.LogicalPath ?? string.Empty;
        return reference is not null && !string.IsNullOrEmpty(logicalPath);
    }

    /// <summary>取得立绘索引信息：资产 key 与原始路径。</summary>
    public static bool TryGetPortraitIndexInfo(int shape, out string assetKey, out string originalPath, out bool originalDefault)
    {
        // On a miss every out value is reset to empty or false, so callers never see stale data.
        OfficialPortraitIndex.Asset? asset = OfficialPortraitIndex.Portrait(shape, emote: 0);
        if (asset is null)
        {
            assetKey = string.Empty;
            originalPath = string.Empty;
            originalDefault = false;
            return false;
        }
        assetKey = asset.AssetKey;
        originalPath = asset.OriginalPath;
        originalDefault = asset.OriginalDefault;
        return true;
    }

    /// <summary>取得头像索引信息。</summary>
    public static bool TryGetAvatarIndexInfo(int shape, int size, out string assetKey, out bool originalDefault)
    {
        // The size is passed to the index as is; the index decides which entry a size selects.
        OfficialPortraitIndex.Asset? asset = OfficialPortraitIndex.Avatar(shape, size);
        if (asset is null)
        {
            assetKey = string.Empty;
            originalDefault = false;
            return false;
        }
        assetKey = asset.AssetKey;
        originalDefault = asset.OriginalDefault;
        return true;
    }

    /// <summary>取得 NPC 头像索引信息。</summary>
    public static bool TryGetNpcAvatarIndexInfo(int shape, int size, out string assetKey, out bool originalDefault)
    {
        // Same contract as TryGetAvatarIndexInfo, but against the NPC avatar entries.
        OfficialPortraitIndex.Asset? asset = OfficialPortraitIndex.NpcAvatar(shape, size);
        if (asset is null)
        {
            assetKey = string.Empty;
            originalDefault = false;
            return false;
        }
        assetKey = asset.AssetKey;
        originalDefault = asset.OriginalDefault;
        return true;
    }

    // ===== 兼容：保留当前客户端的调用面 =====

    public static Task EnsurePortraitLoadedAsync(string modelOrName, int timeoutMs = 450)
        => OfficialPortraitIndex.EnsurePortraitLoadedAsync(modelOrName, timeoutMs);

    /// <summary>
    /// onLoaded is handed straight to the portrait index.
    /// </summary>
    public static void RequestPortraitForToken(string entityKeyOrToken, bool advanced = false, System.Action? onLoaded = null)
        => OfficialPortraitIndex.RequestPortraitForToken(entityKeyOrToken, advanced, onLoaded);

    /// <summary>
    /// 预热入口：将一批角色/单位名交给 BattleAvatarLoader 预先加载头像。
    /// </summary>
    public static int PreheatAvatars(System.Collections.Generic.IEnumerable<string>? names)
        => names is null ? 0 : BattleAvatarLoader.PreheatMany(names);

    /// <summary>头像缓存统计: CharSize/CharAngry/UnitSize/UnitAngry。</summary>
    public static (int CharSize, int CharAngry, int UnitSize, int UnitAngry) GetAvatarCacheStats()
        => BattleAvatarLoader.GetCacheStats();

    /// <summary>打印头像缓存统计，可指定触发器名称便于区分场景。</summary>
    public static void PrintAvatarCacheStats(string trigger = "")
        => BattleAvatarLoader.PrintCacheStats(trigger);

    /// <summary>清除 BattleAvatarLoader 的头像缓存。</summary>
    public static void ClearAvatarCache() => BattleAvatarLoader.ClearCache();

    internal static Godot.ImageTexture? DecodeOfficialTextureInternal(string assetKey, string? paletteKey, float[]? dyeBands)
    {
        // An empty asset key returns null and is not cached.
        if (string.IsNullOrEmpty(assetKey))
            return null;

        // Dye values are joined with commas, so bands 1 and 2 give the key "asset|pal|1,2", and a
        // null palette gives "asset||1,2".
        string dyeKey = dyeBands == null ? string.Empty : string.Join(",", dyeBands);
        string cacheKey = assetKey + "|" + (paletteKey ?? string.Empty) + "|" + dyeKey;
        if (OfficialDecodedCache.TryGetValue(cacheKey, out ImageTexture? cached))
            return cached;

        ImageTexture? result = null;
        try
        {
            // The asset key may be a bare sha or a path named after one; any exception in reading
            // or decoding is swallowed by the empty catch and leaves result null.
            byte[] raw = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(ExtractHexSha(assetKey)));
            uint[]? palette = null;
            // If the palette lookup fails or yields an empty array, the reader below falls back to
            // the colours stored in the asset bytes.
            if (!string.IsNullOrEmpty(paletteKey))
                OfficialModelAssembly.TryGetPalette(paletteKey, out palette);

            WasReader reader = palette is { Length: > 0 }
                ? WasReader.WithOfficialPalette(raw, palette, dyeBands)
                : WasReader.FromBytes(raw, dyeBands);

            // Only the first frame of the first direction becomes the texture; a reader that is
            // invalid or has no frames leaves result null.
            if (reader.IsValid && reader.FrameNum > 0)
            {
                WasReader.FrameData? frame = reader.GetFrame(0, 0);
                if (frame is not null && frame.Value.Img is not null)
                    result = ImageTexture.CreateFromImage(frame.Value.Img);
            }
        }
        catch
        {
        }

        // Failures are not cached, so they are retried on every call. Concurrent callers can both
        // decode the same key, and the last write wins.
        if (result is not null)
            OfficialDecodedCache[cacheKey] = result;

        return result;
    }

    /// <summary>从立绘资源包读取 .was 字节。</summary>
    internal static byte[]? ReadPortraitPackBytes(string key)
        => string.IsNullOrEmpty(key) ? null : ResourcePackRegistry.Get("对话立绘", key);

    /// <summary>将 64 位 hex sha 或以其为文件名的路径解析为小写 sha；否则原样返回去空白后的 key。</summary>
    private static string ExtractHexSha(string keyOrPath)
    {
        // A bare 64-character hex string is accepted directly and lower-cased.
        string trimmed = keyOrPath.Trim();
        if (trimmed.Length == 64 && trimmed.All(System.Uri.IsHexDigit))
            return trimmed.ToLowerInvariant();
        // For "dir/ABCD…(64 hex).was" the file name without extension is the sha and is
        // lower-cased; anything else, such as "foo.png", is returned trimmed but otherwise
        // unchanged.
        string name = System.IO.Path.GetFileNameWithoutExtension(trimmed);
        return name.Length == 64 && name.All(System.Uri.IsHexDigit) ? name.ToLowerInvariant() : trimmed;
    }
}
