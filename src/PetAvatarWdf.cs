/*
 * Builds pet portraits in two steps: BuildAvatar produces a square, optionally circle-cropped
 * texture, and BuildPortrait places it inside a framed control. BuildAvatar tries up to five
 * sources in turn and stops at the first that gives an image: server cosmetics, official
 * portraits, the shape index, the HD view's avatar reference, and then action frames. Every image
 * goes through CompositeImage to become a size×size RGBA texture. Results are kept in a static
 * cache keyed by model and appearance parameters, and InvalidateModels drops the entries for the
 * given models.
 */
using System.Collections.Generic;
using Godot;

/// <summary>宠物 / 召唤兽头像：官方 Wdf + reference/ui 头像外框，圆形裁切</summary>
public static class PetAvatarWdf
{
    /// <summary>带圆形裁切 + reference/ui 头像外框</summary>
    internal static Control BuildPortrait(string model, int size)
        => BuildPortrait(model, size, false, null);

    /// <summary>同上 + 外观参数（本地随机上色 / authSeed / 变色索引 / 主题 / 形象），<paramref name="advanced"/> 选高级头像</summary>
    internal static Control BuildPortrait(string model, int size, bool mutated, string? authSeed, int variantColorIndex = -1, int mengyingThemeId = 0, int childJinyiShapeId = 0, bool advanced = false)
    {
        var root = ClassicPanelTemplate.Node();
        root.CustomMinimumSize = new Vector2(size, size);
        root.MouseFilter = Control.MouseFilterEnum.Ignore;

        // ── 外框（reference/ui）──
        var frameTex = OfficialUiTextureLoader.LoadByWdfHash(HudSkinAtlas.FrameWdf(),
            909815579u, 0, 0);
        // The default inset of 2 applies only when there is no frame. With a frame, the inset
        // grows with size: size 64 gives max(3, 8) = 8, and size 16 gives max(3, 2) = 3.
        int inset = 2;
        if (frameTex != null)
        {
            var frame = ClassicPanelTemplate.TexRect();
            frame.Name = "PortraitFrame";
            frame.Texture = frameTex;
            frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            frame.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            frame.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            frame.MouseFilter = Control.MouseFilterEnum.Ignore;
            root.AddChild(frame);
            inset = Mathf.Max(3, size / 8);
        }

        // ── 圆形头像 ──
        var avatarTex = BuildAvatar(model, size, true, mutated, authSeed, variantColorIndex, mengyingThemeId, childJinyiShapeId, advanced);
        if (avatarTex != null)
        {
            var avatar = ClassicPanelTemplate.TexRect();
            avatar.Name = "AvatarImg";
            avatar.Texture = avatarTex;
            avatar.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // The positive left/top and negative right/bottom offsets shrink the full-rect avatar
            // by the inset on every side, so it sits inside the frame's border.
            avatar.OffsetLeft = inset; avatar.OffsetTop = inset;
            avatar.OffsetRight = -inset; avatar.OffsetBottom = -inset;
            avatar.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            avatar.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            avatar.MouseFilter = Control.MouseFilterEnum.Ignore;
            root.AddChild(avatar);
        }

        GameLog.D($"[PetAvatarWdf] BuildPortrait '{model}' size={size} · frame={(frameTex != null ? "有" : "无(默认皮肤)")}");
        return root;
    }

    /// <summary>不带外框的圆形头像</summary>
    internal static ImageTexture? BuildAvatar(string model, int size, bool circle = true)
        => BuildAvatar(model, size, circle, false, null);

    /// <summary>同上 + <paramref name="mutated"/>：本地随机上色；<paramref name="authSeed"/>：外观 seed</summary>
    internal static ImageTexture? BuildAvatar(string model, int size, bool circle, bool mutated, string? authSeed, int variantColorIndex = -1, int mengyingThemeId = 0, int childJinyiShapeId = 0, bool advanced = false)
    {
        // An empty model or a non-positive size returns null without logging or caching.
        if (string.IsNullOrEmpty(model) || size <= 0) return null;
        // 缓存键：模型/size/circle/外观参数；authSeed 仅在本地随机上色且无变色索引时参与。
        string memKey = $"{model}|{size}|{circle}|adv={(advanced ? 1 : 0)}|mut={(mutated ? 1 : 0)}|vc={variantColorIndex}|my={mengyingThemeId}|cj={childJinyiShapeId}|s={(mutated && variantColorIndex < 0 ? authSeed ?? "" : "")}";
        // The cache only ever holds non-null textures. A model with no avatar misses the cache and
        // runs the whole fallback chain again on every call.
        if (_texCache.TryGetValue(memKey, out var memCached)) return memCached;

        // The size-based tier is passed to sources ①, ② and ④, so different sizes can get
        // differently sized source art before compositing.
        var tier = OfficialActorPortraits.PickAvatarTierBySize(size);

        // ① 服务端外观（OfficialSummonCosmetics）
        var auth = OfficialSummonCosmetics.TryGetAvatar(model, tier, advanced, mutated, variantColorIndex, authSeed, mengyingThemeId, childJinyiShapeId);
        // Each source that succeeds stores its result under the same key and returns at once, so
        // later sources are never consulted.
        if (auth != null)
        {
            var composedAuth = CompositeImage(auth.GetImage(), size, circle);
            _texCache[memKey] = composedAuth;
            return composedAuth;
        }

        // ② 官方人物头像（模型名，其次去掉人形后缀）
        string bare = StripHumanoidSuffix(model);
        // The exact model name is tried first. The stripped name is looked up only if stripping
        // actually changed the string, which avoids a duplicate lookup.
        var official = OfficialActorPortraits.GetAvatar(model, tier, advanced)
            ?? (bare != model ? OfficialActorPortraits.GetAvatar(bare, tier, advanced) : null);
        if (official != null)
        {
            var composedOfficial = CompositeImage(official.GetImage(), size, circle);
            _texCache[memKey] = composedOfficial;
            return composedOfficial;
        }

        // ③ 显示模型的 shape → 召唤兽头像索引
        string familyModel = PetModelService.ResolveDisplayModel(bare, advanced);
        // The cached shape from BaseModelHd takes priority. The portrait index lookup fills
        // fCachedShape only when the first call returns false.
        if (BaseModelHd.TryGetCachedShape(familyModel, out int fCachedShape)
            || OfficialPortraitIndex.TryGetShape(familyModel, out fCachedShape))
        {
            var portSource = OfficialPortraitIndex.Load(OfficialPortraitIndex.SummonAvatar(fCachedShape));
            if (portSource != null)
            {
                var composedFamily = CompositeImage(portSource.GetImage(), size, circle);
                _texCache[memKey] = composedFamily;
                return composedFamily;
            }
        }

        // Only sources ④ and ⑤ share this variable; from here on, a failure leaves it null instead
        // of returning.
        ImageTexture? composed = null;
        // ④ HD 视图中的头像引用
        if (BaseModelHd.TryGetView(model, out var hdTemplate)
            || BaseModelHd.TryGetView("pet_codex:" + model, out hdTemplate))
        {
            if (hdTemplate != null)
            {
                OfficialActorPortraits.IngestView(hdTemplate);
                // Each tier prefers its own reference and then falls back to the others. For
                // example, Large tries Large, then Medium, then Small, while the default case
                // starts at Small.
                var hdRef = tier switch
                {
                    OfficialAvatarTier.Medium => hdTemplate.AvatarMediumRef ?? hdTemplate.AvatarSmallRef ?? hdTemplate.AvatarLargeRef,
                    OfficialAvatarTier.Large => hdTemplate.AvatarLargeRef ?? hdTemplate.AvatarMediumRef ?? hdTemplate.AvatarSmallRef,
                    _ => hdTemplate.AvatarSmallRef ?? hdTemplate.AvatarMediumRef ?? hdTemplate.AvatarLargeRef
                };
                var hdTexture = OfficialActorPortraits.LoadTexture(hdRef);
                if (hdTexture != null)
                {
                    try { composed = CompositeImage(hdTexture.GetImage(), size, circle); }
                    catch (System.Exception ex) { GameLog.E("[PetAvatarWdf] " + model + " ViewComposite抛: " + ex.Message); }
                }
            }
        }

        // ⑤ 按模型名尝试多种动作的首个有效帧
        if (composed == null)
        {
            // Actions are tried in this fixed order, and the loop stops at the first action whose
            // frame composites successfully.
            foreach (var act in new[] { "站立", "待机", "行走", "攻击", "施法", "挨打", "死亡", "防御" })
            {
                if (!OfficialModelLoader.TryLoadAction(new[] { familyModel, bare }, act, out var a2)
                    || a2.Body == null || !a2.Body.IsValid || a2.Body.FrameNum <= 0) continue;
                var body = a2.Body;
                Image? picked = null;
                // Direction 0 is scanned for the first frame larger than 1×1 pixels.
                for (int i = 0; i < body.FrameNum; i++)
                {
                    var f = body.GetFrame(0, i);
                    if (f?.Img != null && f.Value.Img.GetWidth() > 1 && f.Value.Img.GetHeight() > 1) { picked = f.Value.Img; break; }
                    // If no frame is larger than 1×1, the first non-null image is kept as a
                    // fallback, and the check below rejects it if its size is zero.
                    if (picked == null) picked = f?.Img;
                }
                if (picked == null || picked.GetWidth() <= 0 || picked.GetHeight() <= 0) continue;
                try { composed = CompositeImage(picked, size, circle); }
                catch (System.Exception ex) { GameLog.E($"[PetAvatarWdf] {model} {act}兜底Composite抛: {ex.Message}"); }
                if (composed != null) break;
            }
        }
        // Only a non-null result is cached, so a null return leaves the caller to draw its own
        // placeholder.
        if (composed == null)
            GameLog.D($"[PetAvatarWdf] {model} 无头像缓存 → 首字占位");
        else
            _texCache[memKey] = composed;
        return composed;
    }

    // ── 头像缓存（key=模型|尺寸|裁切|外观参数）──
    private static readonly Dictionary<string, ImageTexture> _texCache = new();

    /// <summary>热更：按 model 键逐项失效头像缓存。</summary>
    internal static void InvalidateModels(IEnumerable<string> models)
    {
        // Names are trimmed and matched case-insensitively; null, empty and whitespace entries are
        // ignored.
        if (models == null) return;
        var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var m in models)
            if (!string.IsNullOrWhiteSpace(m)) set.Add(m.Trim());
        if (set.Count == 0) return;
        List<string>? remove = null;
        // The model part of a key is the text before the first '|'. Matching keys are collected
        // first and removed afterwards, because removing from a Dictionary while enumerating its
        // keys throws.
        foreach (var k in _texCache.Keys)
        {
            int bar = k.IndexOf('|');
            string mk = bar > 0 ? k.Substring(0, bar) : k;
            if (set.Contains(mk)) (remove ??= new List<string>()).Add(k);
        }
        if (remove != null) foreach (var k in remove) _texCache.Remove(k);
    }

    // ── 辅助 ────────────────────────────────────────────────

    /// <summary>把图缩放到 size 内等比居中，合成为 size×size RGBA 头像，可选圆形裁切</summary>
    private static ImageTexture? CompositeImage(Image src, int size, bool circle)
    {
        int srcW = src.GetWidth();
        int srcH = src.GetHeight();
        if (srcW <= 0 || srcH <= 0) return null;
        // Non-RGBA8 sources are converted on a duplicate, so the caller's image keeps its original
        // format.
        if (src.GetFormat() != Image.Format.Rgba8)
        {
            src = (Image)src.Duplicate(false);
            src.Convert(Image.Format.Rgba8);
        }
        // The longer side is scaled to size. For example, a 100×50 source at size 64 gives scale
        // 0.64 and a 64×32 image, which is blitted at (0, 16).
        float scale = (float)size / Mathf.Max(srcW, srcH);
        int dstW = Mathf.Max(1, Mathf.RoundToInt(srcW * scale));
        int dstH = Mathf.Max(1, Mathf.RoundToInt(srcH * scale));
        var scaled = (Image)src.Duplicate(false);
        scaled.Resize(dstW, dstH, Image.Interpolation.Bilinear);
        var canvas = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        // Integer halving centres the scaled image; when the leftover space is odd, the extra
        // pixel goes to the right or bottom.
        canvas.BlitRect(scaled, new Rect2I(0, 0, dstW, dstH), new Vector2I((size - dstW) / 2, (size - dstH) / 2));
        if (circle)
        {
            float cx = size / 2f;
            float cy = size / 2f;
            // The radius is compared squared, which avoids a square root for each pixel.
            float r2 = size / 2f * (size / 2f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The +0.5 tests each pixel's centre, so a pixel is cleared only when its
                    // centre lies outside the inscribed circle. Cleared pixels keep their RGB
                    // values and only have alpha set to 0.
                    float dx = x - cx + 0.5f;
                    float dy = y - cy + 0.5f;
                    if (dx * dx + dy * dy > r2)
                    {
                        var px = canvas.GetPixel(x, y);
                        px.A = 0f;
                        canvas.SetPixel(x, y, px);
                    }
                }
            }
        }
        return ImageTexture.CreateFromImage(canvas);
    }

    /// <summary>去掉模型名末尾的人形后缀</summary>
    private static string StripHumanoidSuffix(string model)
    {
        if (string.IsNullOrEmpty(model)) return model;
        foreach (var suffix in new[] { "(人形)", "(人型)", "（人形）", "（人型）", "人形" })
        {
            // Suffixes are checked in array order, and the first match is removed. The length
            // check leaves a name that consists only of a suffix, such as "人形", unchanged rather
            // than stripping it to an empty string.
            if (model.EndsWith(suffix, System.StringComparison.Ordinal) && model.Length > suffix.Length)
                return model.Substring(0, model.Length - suffix.Length);
        }
        return model;
    }
}
