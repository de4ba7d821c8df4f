/*
 * Keeps two process-wide concurrent maps, one from shape id to entity view and one from model-name
 * alias to shape id, and answers portrait and avatar lookups from them. Views enter only through
 * IngestView, either from the binding model cache (BaseModelHd) on a local miss or from portrait
 * responses fetched through ModelBindingClient. TryGetShape and TryGetViewForShape check the local
 * maps first, then probe the binding cache under prefixed keys, ingesting whatever they find.
 * EnsurePortraitLoadedAsync combines these: it stops early once a hashed portrait reference is
 * known, otherwise requests portraits for every resolvable alias within a bounded wait. Load turns
 * a resulting Asset into a texture.
 */
using DORSAREN.Net;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

/// <summary>
/// 官方肖像查询。
///
/// 按 shape 取官方立绘与头像；NPC 可再加 emote（表情号）取表情立绘。
/// </summary>
public static class OfficialPortraitIndex
{
    /// <summary>
    /// AssetKey holds the reference's SHA-256 and is what Load decodes by; OriginalDefault is true
    /// when the reference format begins with "original_default:", compared ignoring case.
    /// </summary>
    public sealed record Asset(string OriginalPath, string AssetKey, bool OriginalDefault, string PaletteKey);

    /// <summary>
    /// The main shape id is always overwritten by the latest view, while the advanced shape id is
    /// pointed at the same view only if nothing is stored under it yet.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, ModelEntityViewDto> ViewsByShape = new();
    /// <summary>
    /// Ordinal map filled from the model name in each view's entity key plus its bracket-width,
    /// unprefixed and unsuffixed variants.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> ShapeByModel = new(StringComparer.Ordinal);

    internal static void Prewarm() { }

    internal static void IngestView(ModelEntityViewDto view)
    {
        // Null views and views with a non-positive shape id are dropped without touching either
        // map.
        if (view == null || view.ShapeId <= 0)
            return;

        ViewsByShape[view.ShapeId] = view;
        if (view.AdvancedShapeId is > 0)
            ViewsByShape.TryAdd(view.AdvancedShapeId.Value, view);

        // Every accepted view also registers its shape, entity token and voice shape with
        // OfficialSummonVoices.
        OfficialSummonVoices.RegisterShapeToken(view.ShapeId, view.EntityToken, view.VoiceShapeId);

        string name = ExtractModelName(view.EntityKey);
        if (!string.IsNullOrEmpty(name))
        {
            void AddAlias(string a)
            {
                if (string.IsNullOrWhiteSpace(a)) return;
                // The exact alias overwrites any earlier mapping, but the converted bracket
                // spellings are added only if absent, so an exact spelling wins over a converted
                // one.
                ShapeByModel[a] = view.ShapeId;
                // 全角/半角括号两种写法都登记，查找时可命中任一写法。
                ShapeByModel.TryAdd(BaseModelHd.ToHalfWidthParen(a), view.ShapeId);
                ShapeByModel.TryAdd(BaseModelHd.ToFullWidthParen(a), view.ShapeId);
            }
            AddAlias(name);
            // name[6..] drops the six-character "官服NPC_" prefix, so "官服NPC_X" also registers "X".
            if (name.StartsWith("官服NPC_", StringComparison.Ordinal))
                AddAlias(name[6..]);
            // name[..^3] drops the three-character "_普通" suffix, so "X_普通" also registers "X".
            if (name.EndsWith("_普通", StringComparison.Ordinal))
                AddAlias(name[..^3]);
        }
    }

    /// <summary>
    /// Resolves in three tiers: the local alias map, the binding cache's remembered shape, then a
    /// view lookup over candidate keys; a shape of zero counts as not found at each tier.
    /// </summary>
    internal static bool TryGetShape(string model, out int shape)
    {
        shape = 0;
        if (string.IsNullOrWhiteSpace(model))
            return false;

        // Lookups use the trimmed name, so surrounding spaces never create separate keys.
        string key = model.Trim();
        if (ShapeByModel.TryGetValue(key, out shape) && shape > 0)
            return true;

        // 再查绑定缓存里记下的 shape。
        if (BaseModelHd.TryGetCachedShape(key, out shape) && shape > 0)
            return true;

        // 缓存没命中，按常用别名逐个查视图，命中后写入本地缓存。
        foreach (string candidate in EnumerateCandidateLookupKeys(key))
        {
            if (BaseModelHd.TryGetView(candidate, out var view)
                && view != null && view.ShapeId > 0)
            {
                // Ingesting stores the aliases derived from the view's entity key, which can let
                // later calls for the same name stop at the first tier.
                IngestView(view);
                shape = view.ShapeId;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A positive emote is looked up by its decimal string in Emotes; if absent, the plain portrait
    /// is used, borrowing PortraitPpRef's hash as palette when the reference has no palette of its
    /// own.
    /// </summary>
    internal static Asset Portrait(int shape, int emote = 0)
    {
        if (!TryGetViewForShape(shape, out var view)) return null;
        if (emote > 0 && view.Emotes != null
            && view.Emotes.TryGetValue(emote.ToString(), out var em))
            return FromDtoRef(em);
        return FromDtoRef(view.PortraitRef, view.PortraitPpRef?.Sha256);
    }

    /// <summary>
    /// Size picks a preferred tier then falls back through the others: 1, 64, 72 prefer large; 3,
    /// 44, 48, 50, 54 prefer medium; anything else, including 0, prefers small. For example
    /// NpcAvatar's default 44 tries medium, then small, then large.
    /// </summary>
    internal static Asset Avatar(int shape, int size = 0)
    {
        if (!TryGetViewForShape(shape, out var view)) return null;
        return size switch
        {
            1 or 64 or 72 => FromDtoRef(view.AvatarLargeRef ?? view.AvatarMediumRef ?? view.AvatarSmallRef),
            3 or 44 or 48 or 50 or 54 => FromDtoRef(view.AvatarMediumRef ?? view.AvatarSmallRef ?? view.AvatarLargeRef),
            _ => FromDtoRef(view.AvatarSmallRef ?? view.AvatarMediumRef ?? view.AvatarLargeRef)
        };
    }

    /// <summary>
    /// Size 1 means large first, then medium, then small.
    /// </summary>
    internal static Asset SummonAvatar(int shape) => Avatar(shape, 1);
    internal static Asset NpcAvatar(int shape, int size = 44) => Avatar(shape, size);

    internal static Texture2D Load(Asset asset)
    {
        // A null asset or an empty asset key gives null without decoding.
        if (asset == null || string.IsNullOrEmpty(asset.AssetKey))
            return null;
        return OfficialAvatarLoader.DecodeOfficialTextureInternal(
            asset.AssetKey,
            asset.PaletteKey,
            null);
    }

    internal static Texture2D Load(OfficialAssetRefDto dto) => Load(FromDtoRef(dto));

    internal static bool TryGetView(int shape, out ModelEntityViewDto view) => TryGetViewForShape(shape, out view);

    /// <summary>
    /// Best-effort warm-up that never throws: it returns when a portrait is already known, when the
    /// binding cache supplies one, when offline, or when no candidate resolves to a token;
    /// otherwise it waits at most the clamped timeout plus up to 200 ms.
    /// </summary>
    internal static async Task EnsurePortraitLoadedAsync(string modelOrName, int timeoutMs = 450)
    {
        if (string.IsNullOrWhiteSpace(modelOrName))
            return;

        string key = modelOrName.Trim();
        // Three alias forms are tried: the raw key, the key without "_普通", and that without
        // "官服NPC_"; for example "官服NPC_X_普通" yields "官服NPC_X" and "X".
        string srModel = key.EndsWith("_普通", StringComparison.Ordinal) ? key[..^3] : key;
        string noNpcPrefixModel = srModel.StartsWith("官服NPC_", StringComparison.Ordinal) ? srModel[6..] : srModel;

        // 已有立绘：直接返回，不再等网络。
        if (HasLoadedPortrait(key) || HasLoadedPortrait(srModel) || HasLoadedPortrait(noNpcPrefixModel))
            return;

        // Candidates are de-duplicated in insertion order, so scene-scoped keys for each alias are
        // checked before the generic ones.
        var candidates = new List<string>(16);
        var candSeen = new HashSet<string>(StringComparer.Ordinal);
        void AddCandidate(string c)
        {
            if (string.IsNullOrWhiteSpace(c)) return;
            if (candSeen.Add(c)) candidates.Add(c);
        }

        // The scene id comes from the scene manager, else the client store's manifest map; when
        // both are missing or zero, scene-scoped keys are skipped.
        int sceneId = SceneManager.Instance?.CurrentSceneId ?? ClientStore.Instance?.CurrentManifestMapId ?? 0;

        foreach (string alias in new[] { key, srModel, noNpcPrefixModel })
        {
            if (sceneId > 0)
            {
                AddCandidate($"npc:scene:{sceneId}:{alias}");
                if (!alias.StartsWith("官服NPC_", StringComparison.Ordinal))
                    AddCandidate($"npc:scene:{sceneId}:官服NPC_{alias}");
            }
            AddCandidate("hero:" + alias);
            AddCandidate("npc:" + alias);
            if (!alias.StartsWith("官服NPC_", StringComparison.Ordinal))
                AddCandidate("npc:官服NPC_" + alias);
            AddCandidate("yingshentu:" + alias);
            AddCandidate("pet_codex:" + alias);
            AddCandidate(alias);
            if (!alias.StartsWith("官服NPC_", StringComparison.Ordinal))
                AddCandidate("官服NPC_" + alias);
        }

        // 先查本地绑定缓存，已有立绘就不必请求。
        foreach (string candidate in candidates)
        {
            if (BaseModelHd.TryGetView(candidate, out var candView) && candView != null)
            {
                IngestView(candView);
                if (candView.ShapeId > 0)
                {
                    // TryAdd leaves existing alias mappings untouched, so a name already bound to
                    // a shape keeps it.
                    ShapeByModel.TryAdd(key, candView.ShapeId);
                    ShapeByModel.TryAdd(srModel, candView.ShapeId);
                    ShapeByModel.TryAdd(noNpcPrefixModel, candView.ShapeId);
                }
                // Only a view with a hashed portrait reference ends the method; otherwise the loop
                // continues and may go on to the network.
                if (candView.PortraitRef != null && !string.IsNullOrEmpty(candView.PortraitRef.Sha256))
                    return;
            }
        }

        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return;

        // Each token maps to the first candidate that resolved to it, so a token shared by several
        // candidates is requested once.
        var lookupToCanonical = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string candidate in candidates)
        {
            if (!ModelBindingClient.TryResolveToken(candidate, out var token) || string.IsNullOrEmpty(token)) continue;
            lookupToCanonical.TryAdd(token, candidate);
        }
        if (lookupToCanonical.Count == 0)
            return;
        // The wait is clamped to 50–2000 ms; the default 450 passes through unchanged.
        int effTimeout = Math.Clamp(timeoutMs, 50, 2000);

        try
        {
            var tasks = new List<Task<bool>>(lookupToCanonical.Count);
            foreach (string lookupKey in lookupToCanonical.Keys)
            {
                tasks.Add(RequestPortraitWithIngestAsync(lookupKey, advanced: false, key, srModel, noNpcPrefixModel));
            }

            // Timing out does not cancel the requests; they keep running and still ingest their
            // results later.
            var completion = Task.WhenAll(tasks.ToArray());
            await Task.WhenAny(completion, Task.Delay(effTimeout));

            if (HasLoadedPortrait(key) || HasLoadedPortrait(srModel) || HasLoadedPortrait(noNpcPrefixModel))
                return;

            // As a fallback, a binding request for the "stand" part is sent for the first
            // candidate that is a valid business key, waiting at most 200 ms or the effective
            // timeout if smaller.
            string effectiveCanonical = lookupToCanonical.Values.FirstOrDefault(k => ModelBindingClient.IsValidBusinessKey(k));
            if (string.IsNullOrEmpty(effectiveCanonical))
                return;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the binding client's callback.
            var requestCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ModelBindingClient.Request(
                effectiveCanonical,
                new[] { "stand" },
                () => requestCompletion.TrySetResult(true));
            await Task.WhenAny(requestCompletion.Task, Task.Delay(Math.Min(effTimeout, 200)));

            _ = HasLoadedPortrait(key);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed so callers can await this without handling
            // errors.
            GameLog.D($"[OfficialPortraitIndex] EnsurePortraitLoadedAsync 安全放行 key={key} err={ex.Message}");
        }
    }

    /// <summary>
    /// Ingests every returned view and binds the three caller aliases to each positive shape;
    /// returns true only if some such view has a hashed portrait reference. ConfigureAwait(false)
    /// means ingestion may run off the calling thread, which the concurrent maps allow.
    /// </summary>
    private static async Task<bool> RequestPortraitWithIngestAsync(string token, bool advanced, string cleanAlias, string noSuffixAlias, string noNpcPrefixAlias)
    {
        var response = await ModelBindingClient.ResolveRuntimeVisualAsync(new ResolveRuntimeVisualRequestDto
        {
            Kind = "portrait",
            TargetId = token,
            Action = advanced ? "advanced" : null,
        }, 8000).ConfigureAwait(false);
        bool ok = false;
        if (response?.Success == true && response.Portraits != null && response.Portraits.Count > 0)
        {
            foreach (var kvPair in response.Portraits)
            {
                IngestView(kvPair.Value);
                if (kvPair.Value.ShapeId > 0)
                {
                    ShapeByModel.TryAdd(cleanAlias, kvPair.Value.ShapeId);
                    ShapeByModel.TryAdd(noSuffixAlias, kvPair.Value.ShapeId);
                    ShapeByModel.TryAdd(noNpcPrefixAlias, kvPair.Value.ShapeId);
                    if (kvPair.Value.PortraitRef != null && !string.IsNullOrEmpty(kvPair.Value.PortraitRef.Sha256))
                        ok = true;
                }
            }
        }
        return ok;
    }

    internal static void RequestPortraitForToken(string entityKeyOrToken, bool advanced = false, Action onLoaded = null)
    {
        if (!ModelBindingClient.TryResolveToken(entityKeyOrToken, out var token))
            return;

        // Fire-and-forget: the task is discarded, and onLoaded runs only after a successful,
        // non-empty response.
        _ = RequestPortraitAsync(token, advanced, onLoaded);
    }

    private static async Task RequestPortraitAsync(string token, bool advanced, Action onLoaded)
    {
        var response = await ModelBindingClient.ResolveRuntimeVisualAsync(new ResolveRuntimeVisualRequestDto
        {
            Kind = "portrait",
            TargetId = token,
            Action = advanced ? "advanced" : null
        }, 8000).ConfigureAwait(false);
        if (response?.Success == true && response.Portraits != null && response.Portraits.Count > 0)
        {
            foreach (var kv in response.Portraits)
                IngestView(kv.Value);
            if (onLoaded != null)
            {
                // While a Godot SceneTree is running, the callback is deferred to the main loop,
                // because the continuation may be on a thread-pool thread.
                if (Engine.GetMainLoop() is SceneTree)
                    Callable.From(onLoaded).CallDeferred();
                else
                    onLoaded();
            }
        }
        return;
    }


    private static Asset FromDtoRef(OfficialAssetRefDto dto, string fallbackPalette = null)
    {
        // Null or hash-less references give null; a missing pack entry key becomes an empty
        // string, and fallbackPalette applies only when the reference has no palette hash.
        if (dto == null || string.IsNullOrEmpty(dto.Sha256)) return null;
        bool defaultFormat = !string.IsNullOrEmpty(dto.Format)
                             && dto.Format.StartsWith("original_default:", StringComparison.OrdinalIgnoreCase);
        return new Asset(dto.PackEntryKey ?? string.Empty, dto.Sha256, defaultFormat, dto.PaletteSha256 ?? fallbackPalette);
    }

    /// <summary>
    /// On a local miss it probes the binding cache under pet_codex, npc, hero and actor keys in
    /// that order, using the shape number as the name; the first view found is ingested under its
    /// own ShapeId and returned.
    /// </summary>
    private static bool TryGetViewForShape(int shape, out ModelEntityViewDto view)
    {
        if (shape > 0 && ViewsByShape.TryGetValue(shape, out view))
            return true;

        // entity_key 反查不到时，直接从绑定模型缓存按 shape 查
        if (shape > 0)
        {
            foreach (string lookup in new[] { $"pet_codex:{shape}", $"npc:{shape}", $"hero:{shape}", $"actor:{shape}" })
            {
                if (BaseModelHd.TryGetView(lookup, out view) && view != null)
                {
                    IngestView(view);
                    return true;
                }
            }
        }

        view = null;
        return false;
    }

    /// <summary>
    /// Lazily yields keys in priority order: the raw name and its prefixed forms, then the name
    /// with "官服NPC_" removed or added, then forms without "_普通"; repeated keys are simply checked
    /// again.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateLookupKeys(string model)
    {
        yield return model;
        yield return "pet_codex:" + model;
        yield return "npc:" + model;
        yield return "yingshentu:" + model;
        yield return "hero:" + model;

        if (model.StartsWith("官服NPC_", StringComparison.Ordinal))
        {
            string stripped = model[6..];
            yield return stripped;
            yield return "npc:" + stripped;
            yield return "hero:" + stripped;
            yield return "yingshentu:" + stripped;
        }
        else
        {
            string withPrefix = "官服NPC_" + model;
            yield return withPrefix;
            yield return "npc:" + withPrefix;
        }

        if (model.EndsWith("_普通", StringComparison.Ordinal))
        {
            string stripped = model[..^3];
            yield return stripped;
            yield return "pet_codex:" + stripped;
            yield return "npc:" + stripped;
            yield return "hero:" + stripped;
        }
    }

    /// <summary>
    /// "hero:A" gives "A" and "npc:scene:12:B" gives "B"; a key with no colon, or whose only colon
    /// is last, is returned whole.
    /// </summary>
    private static string ExtractModelName(string entityKey)
    {
        if (string.IsNullOrWhiteSpace(entityKey))
            return null;

        // npc:scene:<场景>:<模型名> 形式，取出其后的模型名。
        if (entityKey.StartsWith("npc:scene:", StringComparison.OrdinalIgnoreCase))
        {
            int colon = entityKey.IndexOf(':', "npc:scene:".Length);
            if (colon >= 0 && colon + 1 < entityKey.Length)
                return entityKey[(colon + 1)..];
        }

        int idx = entityKey.IndexOf(':');
        return idx >= 0 && idx + 1 < entityKey.Length ? entityKey[(idx + 1)..] : entityKey;
    }

    /// <summary>
    /// Returns the lowercase hash when the trimmed text, or its file name without extension, is
    /// exactly 64 hex digits; otherwise the trimmed text unchanged.
    /// </summary>
    private static string ExtractHexSha(string keyOrPath)
    {
        string trimmed = keyOrPath.Trim();
        if (trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit))
            return trimmed.ToLowerInvariant();

        string file = Path.GetFileNameWithoutExtension(trimmed);
        return file.Length == 64 && file.All(Uri.IsHexDigit) ? file.ToLowerInvariant() : trimmed;
    }

    // 模型名能解析出 shape，且该 shape 已有立绘引用
    internal static bool HasLoadedPortrait(string key)
    {
        // Both calls can probe the binding cache and ingest views, so this check may itself fill
        // the maps.
        return TryGetShape(key, out int s) && s > 0
               && TryGetViewForShape(s, out var v) && v.PortraitRef != null
               && !string.IsNullOrEmpty(v.PortraitRef.Sha256);
    }
}
