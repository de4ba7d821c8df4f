/*
 * Turns a model name or a numeric shape id into an official view record and loads that view's
 * avatar or portrait images as textures. Views come from BaseModelHd under prefixed keys such as
 * "pet_codex:" or "npc:". Each view found is passed to OfficialPortraitIndex and cached by shape
 * id in ViewsByShape. The getters that take a name first try candidate view keys directly. If none
 * of them gives an image, they resolve a shape id and retry through the shape path. Each size tier
 * falls back to the other sizes when its own image is missing. Decoding is done by
 * OfficialAvatarLoader from the reference's Sha256 and palette key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class OfficialActorPortraits
{
    /// <summary>
    /// AssetKey holds a Sha256 from the DTO; FromDtoRef always sets Bytes to 0.
    /// </summary>
    public sealed record AssetRef(
        string AssetKey,
        string Format,
        int Bytes,
        string PaletteKey = null)
    {
        public string LogicalPath => AssetKey;
    }

    /// <summary>
    /// Shared across threads; maps a shape id to the view most recently ingested for it.
    /// </summary>
    static readonly ConcurrentDictionary<int, ModelEntityViewDto> ViewsByShape = new();

    internal static void IngestView(ModelEntityViewDto view)
    {
        if (view == null) return;
        OfficialPortraitIndex.IngestView(view);
        // ShapeId writes replace any entry, while AdvancedShapeId only fills an empty slot. So a
        // view stored under its own id is not displaced by another view's advanced id.
        if (view.ShapeId > 0) ViewsByShape[view.ShapeId] = view;
        if (view.AdvancedShapeId is int advanced && advanced > 0) ViewsByShape.TryAdd(advanced, view);
    }

    /// <summary>
    /// Example: 40 px falls in 38–55 and gives Medium; 56 and up gives Large, below 38 gives Small.
    /// </summary>
    internal static OfficialAvatarTier PickAvatarTierBySize(int pixelSize)
        => pixelSize >= 56 ? OfficialAvatarTier.Large
           : pixelSize >= 38 ? OfficialAvatarTier.Medium
           : OfficialAvatarTier.Small;

    internal static bool TryResolveShape(string model, bool advanced, out int shape)
    {
        shape = 0;
        if (string.IsNullOrWhiteSpace(model)) return false;
        var raw = model.Trim();
        var baseName = raw;
        // Drops the three-character suffix "_普通".
        if (baseName.EndsWith("_普通", StringComparison.Ordinal))
            baseName = baseName[..^3];
        // A "进阶" prefix turns on advanced whatever the caller passed. The length test keeps the
        // remaining name from being empty.
        if (baseName.StartsWith("进阶", StringComparison.Ordinal) && baseName.Length > 2)
        {
            advanced = true;
            baseName = baseName[2..];
        }
        // The raw name is tried first and the stripped name second. Each is tried with the
        // prefixes pet_codex, hero, npc, yingshentu and then bare.
        var variantKeys = raw == baseName ? new[] { raw } : new[] { raw, baseName };
        foreach (var candidate in variantKeys)
        {
            foreach (var key in new[] { "pet_codex:" + candidate, "hero:" + candidate, "npc:" + candidate, "yingshentu:" + candidate, candidate })
            {
                if (!BaseModelHd.TryGetView(key, out var view) || view == null) continue;
                if (view.ShapeId <= 0 && (view.AdvancedShapeId is null or <= 0)) continue;
                IngestView(view);
                // The first view with any positive id ends the search. If advanced is false and
                // only AdvancedShapeId is positive, shape is ShapeId and the method returns false
                // without trying later keys.
                shape = advanced && view.AdvancedShapeId is > 0 ? view.AdvancedShapeId!.Value : view.ShapeId;
                return shape > 0;
            }
        }
        // Strips the six-character "官服NPC_" prefix: "官服NPC_万圣幽灵" becomes "万圣幽灵".
        var stem = baseName.StartsWith("官服NPC_", StringComparison.Ordinal)
            ? baseName[6..]
            : baseName;
        if (!string.Equals(stem, baseName, StringComparison.Ordinal))
        {
            foreach (var key in new[] { "pet_codex:" + stem, "hero:" + stem, "npc:" + stem, "yingshentu:" + stem, stem })
            {
                if (!BaseModelHd.TryGetView(key, out var view) || view == null) continue;
                if (view.ShapeId <= 0 && (view.AdvancedShapeId is null or <= 0)) continue;
                IngestView(view);
                shape = advanced && view.AdvancedShapeId is > 0 ? view.AdvancedShapeId!.Value : view.ShapeId;
                return shape > 0;
            }
        }
        // Last resort is the portrait index, first by the raw name, then by the stem when it
        // differs.
        return OfficialPortraitIndex.TryGetShape(raw, out shape)
               || (!string.Equals(stem, raw, StringComparison.Ordinal)
                   && OfficialPortraitIndex.TryGetShape(stem, out shape));
    }

    internal static AssetRef FromDtoRef(OfficialAssetRefDto dto, string fallbackPalette = null)
    {
        // Returns null when the Sha256 is missing. The format defaults to "sp", and the fallback
        // palette applies only when the DTO has no PaletteSha256 of its own.
        if (dto == null || string.IsNullOrEmpty(dto.Sha256)) return null;
        return new(
            AssetKey: dto.Sha256,
            Format: dto.Format ?? "sp",
            Bytes: 0,
            PaletteKey: dto.PaletteSha256 ?? fallbackPalette);
    }

    internal static AssetRef GetAvatarRef(int shape, OfficialAvatarTier tier)
    {
        if (!TryGetViewByShape(shape, out var view)) return null;
        return tier switch
        {
            OfficialAvatarTier.Large => FromDtoRef(view.AvatarLargeRef ?? view.AvatarMediumRef ?? view.AvatarSmallRef),
            OfficialAvatarTier.Medium => FromDtoRef(view.AvatarMediumRef ?? view.AvatarSmallRef ?? view.AvatarLargeRef),
            _ => FromDtoRef(view.AvatarSmallRef ?? view.AvatarMediumRef ?? view.AvatarLargeRef),
        };
    }

    internal static AssetRef GetPortraitRef(int shape, OfficialPortraitTier tier, int emote = 0)
    {
        if (!TryGetViewByShape(shape, out var view)) return null;
        // The palette of the PortraitPpRef is passed as the fallback for whichever reference is
        // chosen below.
        var pal = view.PortraitPpRef?.Sha256;
        // Emotes are keyed by the decimal string, so emote 3 looks up "3". A missing emote falls
        // through to the tier reference.
        if (emote > 0
            && view.Emotes is not null
            && view.Emotes.TryGetValue(emote.ToString(), out var emoteRef))
            return FromDtoRef(emoteRef, pal);
        // The Avatar tier prefers AvatarLargeRef and uses PortraitRef only when that is missing.
        return FromDtoRef(tier == OfficialPortraitTier.Avatar
            ? (view.AvatarLargeRef ?? view.PortraitRef)
            : view.PortraitRef, pal);
    }

    internal static ImageTexture GetAvatar(
        int shape,
        OfficialAvatarTier tier,
        float[] dyeBands = null)
        => LoadTexture(GetAvatarRef(shape, tier), dyeBands);

    internal static ImageTexture GetAvatar(
        string model,
        OfficialAvatarTier tier,
        bool advanced = false,
        float[] dyeBands = null)
    {
        if (!string.IsNullOrWhiteSpace(model))
        {
            foreach (var key in CandidateViewKeys(model))
            {
                if (!BaseModelHd.TryGetView(key, out var view) || view == null) continue;
                IngestView(view);
                var dtoRef = tier switch
                {
                    OfficialAvatarTier.Large => FromDtoRef(view.AvatarLargeRef ?? view.AvatarMediumRef ?? view.AvatarSmallRef),
                    OfficialAvatarTier.Medium => FromDtoRef(view.AvatarMediumRef ?? view.AvatarSmallRef ?? view.AvatarLargeRef),
                    _ => FromDtoRef(view.AvatarSmallRef ?? view.AvatarMediumRef ?? view.AvatarLargeRef),
                };
                // The first view with a usable reference settles the result; its LoadTexture
                // result is returned even when null, without trying later keys.
                if (dtoRef != null)
                    return LoadTexture(dtoRef, dyeBands);
            }
        }
        // Reached only when no candidate key gave a reference; a blank model fails inside
        // TryResolveShape.
        if (!TryResolveShape(model, advanced, out var shape)) return null;
        return GetAvatar(shape, tier, dyeBands);
    }

    internal static ImageTexture GetPortrait(
        int shape,
        OfficialPortraitTier tier,
        int emote = 0,
        float[] dyeBands = null)
        => LoadTexture(GetPortraitRef(shape, tier, emote), dyeBands);

    internal static ImageTexture GetPortrait(
        string model,
        OfficialPortraitTier tier,
        bool advanced = false,
        int emote = 0,
        float[] dyeBands = null)
    {
        if (!string.IsNullOrWhiteSpace(model))
        {
            foreach (var key in CandidateViewKeys(model))
            {
                if (!BaseModelHd.TryGetView(key, out var view) || view == null) continue;
                IngestView(view);
                var pal = view.PortraitPpRef?.Sha256;
                // Same choice as GetPortraitRef, made here for a view that was found by name.
                var dtoRef = emote > 0
                    && view.Emotes is not null
                    && view.Emotes.TryGetValue(emote.ToString(), out var emoteRef)
                    ? emoteRef
                    : (tier == OfficialPortraitTier.Avatar
                        ? (view.AvatarLargeRef ?? view.PortraitRef)
                        : view.PortraitRef);
                if (dtoRef == null)
                    continue;
                // Unlike GetAvatar, a failed decode moves on to the next candidate key.
                if (LoadTexture(FromDtoRef(dtoRef, pal), dyeBands) is { } portrait)
                    return portrait;
            }
        }
        if (!TryResolveShape(model, advanced, out var shape)) return null;
        return GetPortrait(shape, tier, emote, dyeBands);
    }

    /// <summary>
    /// This overload passes no fallback palette, so only the DTO's own PaletteSha256 is used.
    /// </summary>
    internal static ImageTexture LoadTexture(
        OfficialAssetRefDto dto,
        float[] dyeBands = null)
        => LoadTexture(FromDtoRef(dto), dyeBands);

    internal static ImageTexture LoadTexture(
        AssetRef asset,
        float[] dyeBands = null)
    {
        // Null is returned before any decoding when there is no asset key.
        if (asset == null || string.IsNullOrEmpty(asset.AssetKey)) return null;
        return OfficialAvatarLoader.DecodeOfficialTextureInternal(
            asset.AssetKey, asset.PaletteKey, dyeBands);
    }

    static bool TryGetViewByShape(int shape, out ModelEntityViewDto view)
    {
        if (shape > 0 && ViewsByShape.TryGetValue(shape, out view)) return true;
        if (shape > 0)
        {
            // 图鉴/星愿铸造 ShapeId 常走 pet_codex:{id}（与 LoadTexture 形状键不同）。
            foreach (var key in new[]
            {
                $"pet_codex:{shape}",
                $"npc:{shape}",
                $"hero:{shape}",
                $"actor:{shape}",
            })
            {
                if (!BaseModelHd.TryGetView(key, out view) || view == null) continue;
                IngestView(view);
                return true;
            }
            // An index hit is cached under the requested shape, but only when that slot is empty.
            if (OfficialPortraitIndex.TryGetView(shape, out view))
            {
                ViewsByShape.TryAdd(shape, view);
                return true;
            }
        }
        view = null;
        return false;
    }
    
    /// <summary>
    /// 统一解析「任意模型写法」→ 须先于 <see cref="AssetKeyResolver.KeyOfYingshen"/> 使用。
    /// 官服 yingshentu 表为裸 key 原样编码（如 `天山打穴`、`PeterR3`、`朱雀符印`）；
    /// 本地 RoleShapes 侧可带 `_普通` / `NPC_`（如 `NPC_万圣幽灵_灵魂卫士_普通`）。
    /// 别名：`官服NPC_万圣幽灵_灵魂卫士_普通` → 裸键 `万圣幽灵_灵魂卫士`。
    /// </summary>
    static IEnumerable<string> CandidateViewKeys(string raw)
    {
        var trimmed = raw.Trim();
        // A name that is empty after trimming yields no keys.
        if (trimmed.Length == 0) yield break;

        // Drops repeated keys across the four name forms and their five aliases each, so each key
        // is tried at most once.
        var yielded = new HashSet<string>(StringComparer.Ordinal);
        
        var baseName = trimmed;
        if (baseName.EndsWith("_普通", StringComparison.Ordinal))
            baseName = baseName[..^3];

        var stem = baseName.StartsWith("官服NPC_", StringComparison.Ordinal)
            ? baseName[6..]
            : baseName;
        var officialPrefixed = baseName.StartsWith("官服NPC_", StringComparison.Ordinal)
            ? baseName
            : "官服NPC_" + baseName;

        // Example: "官服NPC_万圣幽灵_灵魂卫士_普通" gives itself, "官服NPC_万圣幽灵_灵魂卫士", and "万圣幽灵_灵魂卫士"; the
        // prefixed form equals the second and is dropped. "天山打穴" gives itself and "官服NPC_天山打穴", so
        // ten distinct keys.
        foreach (var key in new[] { trimmed, baseName, stem, officialPrefixed })
        {
            foreach (var alias in ViewKeyAliases(key))
                if (yielded.Add(alias)) yield return alias;
        }
    }

    static string ExtractHexSha(string keyOrPath)
    {
        var key = keyOrPath.Trim();
        // 优先识别 64-hex，避免 Path.GetFileNameWithoutExtension 把末尾 `a.png` 当成「扩展名」砍断。
        if (key.Length == 64 && key.All(Uri.IsHexDigit))
            return key.ToLowerInvariant();
        // Otherwise accepts a path whose file-name stem is 64 hex digits and lowercases it; any
        // other input comes back trimmed and unchanged.
        var tail = Path.GetFileNameWithoutExtension(key);
        if (tail.Length != 64 || !tail.All(Uri.IsHexDigit))
            return key;
        return tail.ToLowerInvariant();
    }

    internal static IEnumerable<string> ViewKeyAliases(string stem)
    {
        // Alias order is bare, pet_codex, npc, yingshentu, hero, which differs from the prefix
        // order used in TryResolveShape.
        yield return stem;
        yield return "pet_codex:" + stem;
        yield return "npc:" + stem;
        yield return "yingshentu:" + stem;
        yield return "hero:" + stem;
    }
}
