/*
 * Resolves summon appearances from model entity views and loads their animation readers. A name is
 * normalized, then looked up in a seeded cache or through BaseModelHd. The resulting view becomes
 * an Entry with an initial and an advanced BodyChoice, taken from the base view or from the
 * options for one star level. Load prefers readers that RequestVariantAsync stored, falls back to
 * OfficialModelLoader, and both caches are concurrent because that request resumes off the calling
 * thread.
 */
using System.Collections.Concurrent;
using Godot;
using Godot.Collections;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;

public static class OfficialSummonAppearances
{
    public static void Prewarm()
    {
    }

    /// <summary>以已解析的 ModelEntityView 预喂缓存。</summary>
    public static void SeedFromView(string name, ModelEntityViewDto? view)
    {
        // Blank names and null views are ignored, and a later seed for the same normalized name
        // replaces the earlier view.
        if (string.IsNullOrWhiteSpace(name) || view == null) return;
        CachedViews[NormalizeName(name)] = view;
    }

    /// <summary>
    /// Lookup order is the seeded cache, then BaseModelHd with the "pet_codex:" prefix, then the
    /// bare normalized name; views found through BaseModelHd are not added to the cache.
    /// </summary>
    private static bool TryResolveView(string name, out ModelEntityViewDto? view)
    {
        view = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        var k = NormalizeName(name);
        if (CachedViews.TryGetValue(k, out var cached))
        {
            view = cached;
            return true;
        }
        if (BaseModelHd.TryGetView("pet_codex:" + k, out view) && view != null) return true;
        if (BaseModelHd.TryGetView(k, out view) && view != null) return true;
        return false;
    }

    public static bool TryGet(string name, out Entry? entry)
    {
        entry = null;
        if (!TryResolveView(name, out var view)) return false;
        var cosmetic = view.CosmeticSummary;
        // A view qualifies with a positive shape or any star option, so Initial.Shape can still be
        // zero or negative here.
        if (view.ShapeId <= 0 && (cosmetic?.StarOptions == null || cosmetic.StarOptions.Count == 0)) return false;
        var initialShape = view.ShapeId;
        var actions = view.AvailableActions is { Length: > 0 } ? view.AvailableActions : [];
        var initial = new BodyChoice(initialShape, actions, []);
        // With no advanced shape the advanced body reuses the base shape; colour lists stay empty
        // and the star level is 0.
        var advanced = new BodyChoice(view.AdvancedShapeId ?? view.ShapeId, actions, []);
        entry = new Entry(initialShape, 0, initial, advanced);
        return true;
    }

    /// <summary>该底模是否为「五星阶段型」（携带多形象标记，如 名字_普通 / 变异龙 / 进阶龙 / 变异幽灵战船_1|2|3…）。</summary>
    public static bool HasStarStages(string baseName)
    {
        if (TryResolveView(baseName, out var v)) return v.CosmeticSummary?.HasStarStages == true;
        return false;
    }

    /// <summary>按「底模 + 星级」解析形象：同星级选项中非进阶者为初始形象、进阶者为进阶形象；
    /// 无该星级选项时仅 0 星回退到底模 Entry。</summary>
    public static bool TryGetStar(string baseName, int starLevel, out Entry? entry)
    {
        entry = null;
        if (!TryResolveView(baseName, out var v)) return false;
        var starOptions = v.CosmeticSummary?.StarOptions;
        // Without star options, only star 0 or below falls back to the plain entry.
        if (starOptions == null || starOptions.Count == 0) return starLevel <= 0 && TryGet(baseName, out entry);

        var options = starOptions.Where(s => s.StarLevel == starLevel).ToList();
        if (options.Count == 0) return starLevel <= 0 && TryGet(baseName, out entry);

        // Example: star-2 options [jinjie A, normal B] give initial B and advanced A; only [jinjie
        // A] gives A for both.
        SummonStarStageOptionDto? summonOption = options.FirstOrDefault(s => !string.Equals(s.BodyKind, "jinjie", StringComparison.OrdinalIgnoreCase))
                                                 ?? options[0];
        SummonStarStageOptionDto? adv = options.FirstOrDefault(s => string.Equals(s.BodyKind, "jinjie", StringComparison.OrdinalIgnoreCase))
                                        ?? summonOption;
        BodyChoice ToBody(SummonStarStageOptionDto opt)
        {
            // Each colour recipe becomes a ColorChoice whose Descriptor is its list position, so
            // [r0, r1] map to descriptors 0 and 1.
            var colors = (opt.ColorRecipes ?? []).Select((c, idx) => new ColorChoice(c, idx)).ToArray();
            return new BodyChoice(opt.Shape, opt.Actions ?? [], colors);
        }
        entry = new Entry(v.ShapeId, starLevel, ToBody(summonOption!), ToBody(adv!));
        return true;
    }

    /// <summary>entry 是否可实体化（有形态 ID + 有动作）。</summary>
    public static bool CanRender(Entry entry) => entry != null && entry.Initial.Shape > 0 && entry.Initial.Actions.Length > 0;

    public static List<WasReader> Load(BodyChoice body, int colorIndex, string action) => Load(body, colorIndex, action, out _);

    public static List<WasReader> Load(BodyChoice? body, int colorIndex, string action, out int frameCount)
    {
        frameCount = 0;
        if (body == null || body.Shape <= 0) return [];

        var color = Math.Max(0, colorIndex);
        // The key uses the raw action text, not the mapped slot, so callers must pass the same
        // action given to RequestVariantAsync.
        if (VariantReaders.TryGetValue((body.Shape, color, action), out var variantReader) &&
            variantReader.IsValid)
        {
            frameCount = variantReader.FrameNum;
            return [variantReader];
        }

        // On a miss the action is mapped to a slot and the shape's "pet_codex:" key is loaded;
        // frameCount comes from the body layer.
        var slot = MapCnActionToSlot(action);
        foreach (var key in new[] { $"pet_codex:{body.Shape}" })
        {
            if (!OfficialModelLoader.TryLoadAction(key, slot, out var loaded)) continue;
            frameCount = loaded.Body.FrameNum;
            return loaded.ToCompositeLayers();
        }

        return [];
    }

    /// <summary>异步解取形象(网络+解包可能耗时数百 ms)；写入缓存后通过主线程回调让调用方重渲本体。</summary>
    public static async System.Threading.Tasks.Task<bool> RequestVariantAsync(string entityKeyOrToken, string modelName, int? starLevel, string? bodyKind, int? shapeOverride, int? colorScheme, bool isAdvanced, bool isMutated, string action, Action? onReady = null)
    {
        // The given key or token is tried first; the normalized "pet_codex:" model key is tried
        // only if that fails and a model name exists.
        if (!ModelBindingClient.TryResolveToken(entityKeyOrToken, out var token) &&
            !string.IsNullOrWhiteSpace(modelName))
            ModelBindingClient.TryResolveToken("pet_codex:" + NormalizeName(modelName), out token);
        if (string.IsNullOrEmpty(token)) return false;
        var slot = MapCnActionToSlot(action);
        var vr = await ModelBindingClient.ResolveVariantAsync(
            new ModelVariantRequestDto
            {
                EntityToken = token,
                StarLevel = starLevel,
                BodyKind = bodyKind,
                ShapeOverride = shapeOverride,
                ColorScheme = colorScheme,
                IsAdvanced = isAdvanced,
                IsMutated = isMutated
            },
            [slot, "stand"],
            null,
            8000
        ).ConfigureAwait(false);
        if (vr == null) return false;
        var completed = OfficialModelLoader.TryLoadAction(vr.EntityKey, [slot, "stand"], out var looped);
        // Readers are cached only on success with a positive shape override, keyed by that shape,
        // the colour scheme clamped to 0 and the raw action, the same key Load checks.
        if (completed && shapeOverride.HasValue && shapeOverride.Value > 0)
        {
            var descriptor = Math.Max(0, colorScheme ?? 0);
            VariantReaders[(shapeOverride.Value, descriptor, action)] = looped.Body;
        }

        // The callback runs even when loading failed, but not when no token resolves or the
        // request returns null; it is deferred onto the main loop when that loop is a SceneTree.
        if (onReady != null)
        {
            if (Engine.GetMainLoop() is SceneTree)
                Callable.From(onReady).CallDeferred();
            else
                onReady();
        }

        return completed;
    }

    /// <summary>
    /// Trims, drops a trailing "_普通", then a leading "进阶", then a leading "变异": "进阶变异X_普通" becomes
    /// "X", but "变异进阶X" becomes "进阶X". A bare two-character prefix is kept.
    /// </summary>
    private static string NormalizeName(string raw)
    {
        var s = raw.Trim();
        if (s.EndsWith("_普通", StringComparison.Ordinal)) s = s[..^3];
        if (s.StartsWith("进阶", StringComparison.Ordinal) && s.Length > 2) s = s[2..];
        if (s.StartsWith("变异", StringComparison.Ordinal) && s.Length > 2) s = s[2..];
        return s;
    }

    /// <summary>
    /// Unknown names pass through unchanged, so slot names such as "walk" work directly.
    /// </summary>
    private static string MapCnActionToSlot(string cn) => cn switch
    {
        "站立" => "stand",
        "行走" => "walk",
        "待机" => "idle",
        "攻击" => "attack",
        "攻击二" => "attack2",
        "施法" => "magic",
        "施法二" => "magic2",
        "防御" => "defend",
        "挨打" => "hit",
        "死亡" => "die",
        _ => cn
    };
    private static readonly ConcurrentDictionary<string, ModelEntityViewDto> CachedViews =
        new(StringComparer.Ordinal);

    // 解析时把 (形态覆盖 shape, 配色方案, 动作) → 实际用的那只 reader 塞进缓存，供 Load 取用。
    private static readonly ConcurrentDictionary<(int Shape, int Color, string Action), WasReader> VariantReaders =
        new();

    public sealed record ColorChoice(int? Id, int Descriptor);

    public sealed record BodyChoice(int Shape, string[] Actions, ColorChoice[] Colors);

    public sealed record Entry(int SummonId, int StarLevel, BodyChoice Initial, BodyChoice Advanced)
    {
        public BodyChoice Body(bool advanced) => advanced ? Advanced : Initial;
    }
}
