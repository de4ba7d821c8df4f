/*
 * Builds composite sprite readers for models described by a recipe: a main body image plus
 * optional layered parts, each with palettes, depth, blend mode and scale. Recipes come from JSON
 * rows through Parse or from a server model binding. Load resolves a palette for each layer and
 * loads each source through a cached reader. Then, for every direction and frame, it sorts the
 * layers by depth, crops a canvas to their union and blends them into one frame. Palette tables
 * and both reader caches are static and shared, so registration, lookup and assembly all take the
 * same lock. The older key-based loaders warn once and report not found, and the wardrobe methods
 * hand off to other components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Godot;

/// <summary>官方外显模型：assets.json recipes 自动装配。</summary>
public static class OfficialModelAssembly
{
    /// <summary>
    /// One layer of a recipe: Sha names the source asset, Role selects the depth-swap rules in
    /// Load, Z orders it against the main body, and Palettes maps descriptors to palette names.
    /// When DyeWithBody is false, Load resolves its palette with descriptor 0 and gives it no dye
    /// bands.
    /// </summary>
    public sealed record Part(
        string Sha,
        string Role,
        int Z,
        Dictionary<int, string> Palettes,
        bool DyeWithBody,
        string Blend = "normal",
        float Scale = 1f);

    /// <summary>
    /// A whole model: the main asset with its palettes and depth MainZ, plus its parts.
    /// SwapFrontBack and SpecialFbDirs choose the directions where front/back and dual-weapon
    /// depths flip. NativeSameFrame forces eight directions, with native direction and frame lookup
    /// for each layer.
    /// </summary>
    public sealed record Recipe(
        string MainSha,
        Dictionary<int, string> MainPalettes,
        Part[] Parts,
        bool SwapFrontBack,
        bool NativeSameFrame = false,
        int MainZ = 7,
        int[] SpecialFbDirs = null,
        // 最大帧数上限（0 = 主体原帧数）。
        int MaxFrames = 0);

    /// <summary>
    /// Role tests compare exactly and case-sensitively; each addon side accepts a short and a long
    /// spelling, and any other role gets no pair swap.
    /// </summary>
    private static bool IsFront(string role) => role is "addon_f" or "addon_front";
    private static bool IsBack(string role) => role is "addon_b" or "addon_back";
    private static bool IsLeft(string role) => role is "addon_l" or "addon_left";
    private static bool IsRight(string role) => role is "addon_r" or "addon_right";
    private static bool IsWeaponMain(string role) => role == "weapon";
    private static bool IsWeaponSub(string role) => role == "weapon2";
    /// <summary>
    /// Set to 1 by the first legacy call, so the deprecation warning is pushed once per process.
    /// </summary>
    private static int _legacyRecipeWarned;

    /// <summary>
    /// Maps a palette name to its colour table, matching names while ignoring case; shared by every
    /// reader built here.
    /// </summary>
    private static readonly Dictionary<string, uint[]> Palettes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache of single-asset readers, keyed by asset sha and a string made of the palette name plus
    /// the dye bands.
    /// </summary>
    private static readonly Dictionary<(string, string), WasReader> OriginalReaders = new();
    /// <summary>
    /// Cache of finished readers, keyed by recipe, descriptor and dye-band string.
    /// </summary>
    private static readonly Dictionary<(Recipe, int, string), WasReader> Assembled = new();
    private static readonly object Gate = new();

    /// <summary>调色板是全局状态，注册/读帧/装配时整体持 Gate。</summary>
    public static void Register(JsonElement colors)
    {
        // TryAdd keeps the first table registered under a name, unlike RegisterInlinePalettes,
        // which overwrites; each colour must be a JSON number that fits a uint or GetUInt32
        // throws.
        lock (Gate)
            foreach (JsonProperty color in colors.EnumerateObject())
                Palettes.TryAdd(color.Name, color.Value.EnumerateArray().Select(c => c.GetUInt32()).ToArray());
    }

    /// <summary>把服务端自描述绑定里的行内调色板注册进 Gate；同键覆盖已有调色板。</summary>
    public static void RegisterInlinePalettes(IReadOnlyDictionary<string, uint[]> colors)
    {
        if (colors == null || colors.Count == 0)
            return;
        lock (Gate)
            foreach (KeyValuePair<string, uint[]> kv in colors)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                    Palettes[kv.Key] = kv.Value;
    }

    /// <summary>按键查已注册调色板；未注册返回 false。</summary>
    public static bool TryGetPalette(string sha, out uint[] palette)
    {
        // An empty key is rejected before the lock is taken.
        if (string.IsNullOrEmpty(sha))
        {
            palette = null;
            return false;
        }
        lock (Gate)
            return Palettes.TryGetValue(sha, out palette);
    }

    /// 按 descriptor 取调色板名；未命中时以 descriptor 0 兜底，都没有则返回空串（不调色）。
    private static string ResolvePalette(Dictionary<int, string> palettes, int descriptor)
    {
        // Example: with {0:"a", 2:"b"}, descriptor 2 gives "b" and descriptor 5 falls back to "a";
        // with no entry 0 the result is empty, and Original then loads the asset without a
        // palette.
        if (palettes == null)
            return "";
        if (palettes.TryGetValue(descriptor, out string palette) && !string.IsNullOrEmpty(palette))
            return palette;
        return descriptor != 0 && palettes.TryGetValue(0, out string fallback) && !string.IsNullOrEmpty(fallback)
            ? fallback
            : "";
    }

    private static Dictionary<int, string> ReadPalettes(JsonElement row)
    {
        // A missing palettes member yields null, which ResolvePalette treats as no palette; keys
        // must be decimal integers or int.Parse throws.
        if (!row.TryGetProperty("palettes", out JsonElement member))
            return null;
        return member.EnumerateObject()
            .ToDictionary(outer => int.Parse(outer.Name), outer => outer.Value.GetString());
    }

    public static Recipe Parse(JsonElement row)
    {
        // sha256, role and z are required on each layer and throw KeyNotFoundException when
        // absent; dye_with_body defaults to true, blend to normal and scale to 1, and a scale that
        // is not a float also becomes 1.
        Part[] parts = row.TryGetProperty("layers", out JsonElement layers)
            ? layers.EnumerateArray().Select(part =>
            {
                string sha = part.GetProperty("sha256").GetString();
                string role = part.GetProperty("role").GetString();
                int z = part.GetProperty("z").GetInt32();
                Dictionary<int, string> palettes = ReadPalettes(part);
                bool dyeWithBody = !part.TryGetProperty("dye_with_body", out JsonElement dye) || dye.GetBoolean();
                string blend = part.TryGetProperty("blend", out JsonElement bl) ? bl.GetString() ?? "normal" : "normal";
                float scale = part.TryGetProperty("scale", out JsonElement sc) && sc.TryGetSingle(out float scv)
                    ? scv
                    : 1f;
                return new Part(sha, role, z, palettes, dyeWithBody, blend, scale);
            }).ToArray()
            : Array.Empty<Part>();
        // special_fb_dirs is kept only when it is an array, and max_frames only when it is a
        // number; otherwise they become null and 0, which Load reads as the default direction rule
        // and the full frame count.
        int[] specialFbDirs = row.TryGetProperty("special_fb_dirs", out JsonElement sfd) && sfd.ValueKind == JsonValueKind.Array
            ? sfd.EnumerateArray().Select(d => d.GetInt32()).ToArray()
            : null;
        int maxFrames = row.TryGetProperty("max_frames", out JsonElement mf) && mf.ValueKind == JsonValueKind.Number
            ? mf.GetInt32()
            : 0;
        // The row's own sha256 is required; both swap flags default to false and z defaults to 7.
        return new Recipe(
            row.GetProperty("sha256").GetString(),
            ReadPalettes(row),
            parts,
            row.TryGetProperty("swap_front_back", out JsonElement swap) && swap.GetBoolean(),
            row.TryGetProperty("native_same_frame", out JsonElement swap2) && swap2.GetBoolean(),
            row.TryGetProperty("z", out JsonElement mz) ? mz.GetInt32() : 7,
            specialFbDirs,
            maxFrames);
    }

    private static void WarnLegacyRecipe(string api)
    {
        // Exchange returns the old value, so only the caller that flips it from 0 logs, even under
        // concurrent calls.
        if (Interlocked.Exchange(ref _legacyRecipeWarned, 1) == 0)
            GD.PushWarning($"[OfficialModelAssembly] 调用了已废弃的本地配方接口 {api}（Q5#5 已改为服务端下发句柄），返回未找到");
    }

    public static bool HasRecipe(string key)
    {
        // Answers for the old local-recipe lookup: logs the one-time warning and always reports no
        // recipe.
        WarnLegacyRecipe(nameof(HasRecipe));
        return false;
    }

    public static bool TryLoad(string key, out WasReader reader, float[] dyeBands = null)
    {
        // Always fails with a null reader; dyeBands is ignored.
        WarnLegacyRecipe(nameof(TryLoad));
        reader = null;
        return false;
    }

    public static bool TryLoadAsset(string path, out WasReader reader, float[] dyeBands = null)
    {
        WarnLegacyRecipe(nameof(TryLoadAsset));
        reader = null;
        return false;
    }

    /// <summary>权威路径：服务端下发的显示句柄（sha + palettes + palette_ref + layers）直接喂 Load 拼层。</summary>
    public static WasReader LoadFromModelBinding(Lordemex.SharedLogic.Network.Dto.Game.ModelBindingDto dto, float[] dyeBands = null)
    {
        // 自描述行内调色板先落 Gate 再解析句柄。
        RegisterInlinePalettes(dto.PaletteColors);
        // Copied into a fresh dictionary because a default entry at 0 may be added below, which
        // leaves the DTO untouched; a null map becomes empty.
        Dictionary<int, string> rowPalettes = dto.Palettes != null ? new Dictionary<int, string>(dto.Palettes) : new();
        // palette_ref 命中行 palettes 的某个值时用其 descriptor；否则在无 0 位时把它登记为默认色位 0。
        int descriptor = 0;
        // Example: with {3:"X"}, a ref of "x" matches case-insensitively and picks descriptor 3; a
        // ref "Y" matches nothing, so it is stored at 0 and the descriptor stays 0; if 0 already
        // exists, an unmatched ref is dropped.
        if (!string.IsNullOrEmpty(dto.PaletteRef))
        {
            bool mapped = false;
            foreach (KeyValuePair<int, string> kv in rowPalettes)
                if (string.Equals(kv.Value, dto.PaletteRef, StringComparison.OrdinalIgnoreCase))
                {
                    descriptor = kv.Key;
                    mapped = true;
                    break;
                }
            if (!mapped && !rowPalettes.ContainsKey(0))
                rowPalettes[0] = dto.PaletteRef;
        }

        // Layer fields are normalised like Parse defaults: a null role becomes empty, an empty
        // blend becomes normal, and a scale of zero or less becomes 1.
        Part[] parts = dto.Layers == null || dto.Layers.Length == 0
            ? Array.Empty<Part>()
            : dto.Layers.Select(l => new Part(
                    l.Sha256,
                    l.Role ?? string.Empty,
                    l.Z,
                    l.Palettes != null ? new Dictionary<int, string>(l.Palettes) : null,
                    l.DyeWithBody,
                    string.IsNullOrEmpty(l.Blend) ? "normal" : l.Blend,
                    l.Scale <= 0f ? 1f : l.Scale))
                .ToArray();
        return Load(
            new Recipe(
                dto.Sha256, rowPalettes, parts, dto.SwapFrontBack, dto.NativeSameFrame,
                dto.MainZ, dto.SpecialFbDirs, dto.MaxFrames),
            descriptor, dyeBands);
    }

    /// <summary>
    /// Reads Palettes and OriginalReaders without locking, so it must run while Load holds Gate.
    /// Dye bands are joined with round-trip invariant formatting, so bands {0.5, 1} give palette +
    /// "/0.5,1" in any culture. A reader that fails validation or has no frames throws instead of
    /// being cached.
    /// </summary>
    private static WasReader Original(string sha, string palette, float[] dyeBands)
    {
        string bandsKey = dyeBands == null ? "" : string.Join(",", dyeBands.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        (string, string) palKey = (sha, palette + "/" + bandsKey);
        if (OriginalReaders.TryGetValue(palKey, out WasReader cached))
            return cached;
        byte[] bytes = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(sha));
        // A palette name that is not registered falls back silently to the asset's own colours.
        WasReader reader = !string.IsNullOrEmpty(palette) && Palettes.TryGetValue(palette, out uint[] p)
            ? WasReader.WithOfficialPalette(bytes, p, dyeBands, null)
            : WasReader.FromBytes(bytes, dyeBands);
        if (!reader.IsValid || reader.FrameNum == 0)
            throw new InvalidDataException($"Official model part failed: {sha}");
        OriginalReaders.Add(palKey, reader);
        return reader;
    }

    public static WasReader Load(Recipe recipe, int descriptor, float[] dyeBands = null)
    {
        // The whole assembly runs under Gate, so a second caller waiting for the same key finds
        // the reader already cached when it gets the lock.
        lock (Gate)
        {
        string bandsKey = dyeBands == null ? "" : string.Join(",", dyeBands.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        (Recipe, int, string) key = (recipe, descriptor, bandsKey);
        if (Assembled.TryGetValue(key, out WasReader cached))
            return cached;
        WasReader main = Original(recipe.MainSha, ResolvePalette(recipe.MainPalettes, descriptor), dyeBands);

        // If WithFrameCap hands back main itself, nothing is stored in Assembled; the next call
        // reaches the same reader through the Original cache.
        if (recipe.Parts.Length == 0)
        {
            // 单件：仅按帧上限截取。
            WasReader capped = WasReader.WithFrameCap(main, recipe.MaxFrames);
            if (!ReferenceEquals(capped, main))
                Assembled.Add(key, capped);
            return capped;
        }

        // Parts that do not dye with the body use descriptor 0 and no dye bands, so they keep one
        // look whatever the body colour.
        var loaded = recipe.Parts.Select((part, idx) => (Part: part, Index: idx, Reader: Original(part.Sha, ResolvePalette(part.Palettes, part.DyeWithBody ? descriptor : 0), part.DyeWithBody ? dyeBands : null))).ToArray();
        // NativeSameFrame always builds eight directions and lets each layer map them onto its own
        // direction count; otherwise the main body's count is used and layers wrap by modulo.
        int dirNum = recipe.NativeSameFrame ? 8 : main.DirectionNum;
        // Example: on an 8-frame body, MaxFrames 0 keeps all 8 frames, 4 keeps 4, and 12 still
        // gives 8.
        int aoFrames = recipe.MaxFrames > 0 && recipe.MaxFrames < main.FrameNum ? recipe.MaxFrames : main.FrameNum;
        OfficialWardrobeLibrary.Frame[][] directions = new OfficialWardrobeLibrary.Frame[dirNum][];
        for (int direction = 0; direction < dirNum; direction++)
        {
            // These presence flags do not depend on the direction, so they are the same on every
            // pass.
            bool hasLeft = loaded.Any(p => IsLeft(p.Part.Role));
            bool hasRight = loaded.Any(p => IsRight(p.Part.Role));
            bool hasBack = loaded.Any(p => IsBack(p.Part.Role));
            bool hasFront = loaded.Any(p => IsFront(p.Part.Role));
            bool hasDualWeapon = loaded.Any(p => IsWeaponMain(p.Part.Role)) && loaded.Any(p => IsWeaponSub(p.Part.Role));
            // Without SpecialFbDirs, bit 1 of the direction decides, so directions 2, 3, 6 and 7
            // swap front and back; swapLeft below is true for directions 1, 2, 5 and 6.
            bool swapFront = recipe.SwapFrontBack && (recipe.SpecialFbDirs != null
                ? Array.IndexOf(recipe.SpecialFbDirs, direction) >= 0
                : (direction >> 1 & 1) != 0);
            bool swapLeft = (direction + 3 >> 1 & 1) == 0;
            (int Z, int Tie, WasReader Reader, string Blend, float Scale)[] layers = loaded
                .Select(p =>
                {
                    // Each flip maps Z to a constant minus Z, so the two members of a pair trade
                    // places: with 46, Z 20 becomes 26 and Z 26 becomes 20. A flip needs both
                    // members of its pair present, while the tail rule simply sets MainZ - 1.
                    int z = p.Part.Z;
                    // 前/后配件同时存在时，在交换向上翻转两者的 Z。
                    if (swapFront && hasBack && hasFront && (IsBack(p.Part.Role) || IsFront(p.Part.Role)))
                        z = 46 - z;
                    // 双武器同理。
                    if (swapFront && hasDualWeapon && (IsWeaponMain(p.Part.Role) || IsWeaponSub(p.Part.Role)))
                        z = 55 - z;
                    // 左/右配件同时存在时，在左右交换向上翻转两者的 Z。
                    if (hasLeft && hasRight && swapLeft && (IsLeft(p.Part.Role) || IsRight(p.Part.Role)))
                        z = 47 - z;
                    // 尾巴在向 0/1/4 上压到主体之下一层。
                    if (p.Part.Role is "tail" && direction is 0 or 1 or 4)
                        z = recipe.MainZ - 1;
                    // Tie is 0 for the main body and index + 1 for parts, so at equal Z the body
                    // draws first, under its parts, and the parts keep recipe order.
                    return (Z: z, Tie: p.Index + 1, Reader: p.Reader, Blend: p.Part.Blend, Scale: p.Part.Scale);
                })
                .Append((Z: recipe.MainZ, Tie: 0, Reader: main, Blend: "normal", Scale: 1f))
                .OrderBy(p => p.Z)
                .ThenBy(p => p.Tie)
                .ToArray();
            directions[direction] = new OfficialWardrobeLibrary.Frame[aoFrames];
            for (int frame = 0; frame < aoFrames; frame++)
            {
                // Scaled copies made for this frame, freed in finally even if blending throws,
                // after their pixels have been copied into the canvas.
                var toDispose = new List<Godot.Image>();
                try
                {
                    var images = layers
                        .Select(p =>
                        {
                            // NativeSameFrame wraps the frame index for each layer; otherwise
                            // MapFrame fits the main body's frame count onto the layer's.
                            var f = p.Reader.GetFrame(recipe.NativeSameFrame ? BaseModelHd.NativeDirection(direction, p.Reader.DirectionNum) : direction % p.Reader.DirectionNum, recipe.NativeSameFrame ? frame % p.Reader.FrameNum : OfficialWardrobeComposer.MapFrame(main.FrameNum, p.Reader.FrameNum, frame)).Value;
                            if (f.Img == null)
                                return (X: 0, Y: 0, W: 0, H: 0, Img: (Godot.Image)null, p.Blend);
                            // Scaling applies only when the scale is positive and differs from 1
                            // by more than 0.001. Example: scale 0.5 on an 80x60 frame with X 40
                            // gives a 40x30 image with X 20, and a size never drops below 1.
                            // Resize works in place, so it runs on a Duplicate.
                            if (System.MathF.Abs(p.Scale - 1f) > 0.001f && p.Scale > 0f)
                            {
                                // 层缩放：同一个 scale 作用于图像尺寸与偏移。
                                var si = (Godot.Image)f.Img.Duplicate();
                                int nw = System.Math.Max(1, Mathf.RoundToInt(f.Width * p.Scale));
                                int nh = System.Math.Max(1, Mathf.RoundToInt(f.Height * p.Scale));
                                si.Resize(nw, nh, Godot.Image.Interpolation.Cubic);
                                toDispose.Add(si);
                                return (X: Mathf.RoundToInt(f.X * p.Scale), Y: Mathf.RoundToInt(f.Y * p.Scale), W: nw, H: nh, Img: si, p.Blend);
                            }
                            return (X: f.X, Y: f.Y, W: f.Width, H: f.Height, f.Img, p.Blend);
                        })
                        .Where(f => f.Img != null)
                        .ToArray();
                    // When no layer has an image for this frame, an empty zero-size frame still
                    // fills the index slot.
                    if (images.Length == 0)
                    {
                        directions[direction][frame] = new OfficialWardrobeLibrary.Frame(0, 0, 0, 0, Array.Empty<byte>(), Array.Empty<byte>());
                        continue;
                    }
                    // 画布 = 本帧全部层的最小包围盒。
                    int left = images.Min(f => -f.X);
                    int top = images.Min(f => -f.Y);
                    int right = images.Max(f => f.W - f.X);
                    int bottom = images.Max(f => f.H - f.Y);
                    using var pad = Godot.Image.CreateEmpty(right - left, bottom - top, false, Godot.Image.Format.Rgba8);
                    int padW = right - left;
                    int padH = bottom - top;
                    // With no additive layer, every layer goes through Image.BlendRect and the
                    // canvas bytes are read once.
                    bool anyAdd = images.Any(f => f.Blend == "add");
                    if (!anyAdd)
                    {
                        foreach (var f in images)
                            pad.BlendRect(f.Img, new Godot.Rect2I(0, 0, f.W, f.H), new Godot.Vector2I(-f.X - left, -f.Y - top));
                        directions[direction][frame] = new OfficialWardrobeLibrary.Frame(left, top, padW, padH, pad.GetData(), Array.Empty<byte>());
                        continue;
                    }
                    // 出现第一个 add 层后改在字节缓冲上逐层叠合。
                    byte[] px = null;
                    foreach (var f in images)
                    {
                        int ox = -f.X - left, oy = -f.Y - top;
                        if (f.Blend == "add")
                        {
                            px ??= pad.GetData();
                            BlendAdditiveRgba8(px, padW, padH, f.Img, ox, oy);
                        }
                        else if (px != null)
                        {
                            BlendNormalRgba8(px, padW, padH, f.Img, ox, oy);
                        }
                        else
                        {
                            pad.BlendRect(f.Img, new Godot.Rect2I(0, 0, f.W, f.H), new Godot.Vector2I(ox, oy));
                        }
                    }
                    // An add layer exists on this path, so px is set by now and holds the finished
                    // canvas.
                    directions[direction][frame] = new OfficialWardrobeLibrary.Frame(left, top, padW, padH, px ?? pad.GetData(), Array.Empty<byte>());
                }
                finally
                {
                    foreach (var d in toDispose)
                        d.Dispose();
                }
            }
        }
        var composite = WasReader.FromComposedDirections(directions);
        Assembled.Add(key, composite);
        GameLog.I($"[OfficialModelAssembly] main={recipe.MainSha} layers={recipe.Parts.Length + 1} directions={main.DirectionNum} frames={aoFrames} desc={descriptor}");
        return composite;
        } // lock (Gate)
    }

    // 加色叠合：dst += src·(src.alpha/255)，上限 255；alpha 取两者较大值。
    // 非 Rgba8 的源先复制并转换为 Rgba8。
    private static void BlendAdditiveRgba8(byte[] dst, int dstW, int dstH, Godot.Image srcImg, int ox, int oy)
    {
        // A non-Rgba8 source is converted on a Duplicate, so the caller's image keeps its format;
        // the loops assume 4 bytes per pixel.
        if (srcImg.GetFormat() != Godot.Image.Format.Rgba8)
        {
            srcImg = (Godot.Image)srcImg.Duplicate();
            srcImg.Convert(Godot.Image.Format.Rgba8);
        }
        int sw = srcImg.GetWidth(), sh = srcImg.GetHeight();
        byte[] src = srcImg.GetData();
        // Unsigned casts reject negative and too-large coordinates in one compare, clipping the
        // layer to the canvas. Example: dst 200 plus src 100 at alpha 128 adds 100·128/255 = 50,
        // giving 250; adding another 50 would cap at 255.
        for (int sy = 0; sy < sh; sy++)
        {
            int dy = oy + sy;
            if ((uint)dy >= (uint)dstH)
                continue;
            int srcRow = sy * sw * 4;
            int dstRow = dy * dstW * 4;
            for (int sx = 0; sx < sw; sx++)
            {
                int dx = ox + sx;
                if ((uint)dx >= (uint)dstW)
                    continue;
                int si = srcRow + sx * 4;
                int srcA = src[si + 3];
                if (srcA == 0)
                    continue;
                int di = dstRow + dx * 4;
                dst[di]     = (byte)System.Math.Min(255, dst[di]     + src[si]     * srcA / 255);
                dst[di + 1] = (byte)System.Math.Min(255, dst[di + 1] + src[si + 1] * srcA / 255);
                dst[di + 2] = (byte)System.Math.Min(255, dst[di + 2] + src[si + 2] * srcA / 255);
                if (srcA > dst[di + 3])
                    dst[di + 3] = (byte)srcA;
            }
        }
    }

    // 普通 source-over 叠合（Rgba8 字节缓冲）。
    private static void BlendNormalRgba8(byte[] dst, int dstW, int dstH, Godot.Image srcImg, int ox, int oy)
    {
        // Converted on a Duplicate for the same reason as in the additive blend.
        if (srcImg.GetFormat() != Godot.Image.Format.Rgba8)
        {
            srcImg = (Godot.Image)srcImg.Duplicate();
            srcImg.Convert(Godot.Image.Format.Rgba8);
        }
        int sw = srcImg.GetWidth(), sh = srcImg.GetHeight();
        byte[] src = srcImg.GetData();
        for (int sy = 0; sy < sh; sy++)
        {
            int dy = oy + sy;
            if ((uint)dy >= (uint)dstH)
                continue;
            int srcRow = sy * sw * 4;
            int dstRow = dy * dstW * 4;
            for (int sx = 0; sx < sw; sx++)
            {
                int dx = ox + sx;
                if ((uint)dx >= (uint)dstW)
                    continue;
                int si = srcRow + sx * 4;
                int srcA = src[si + 3];
                if (srcA == 0)
                    continue;
                int di = dstRow + dx * 4;
                int dstA = dst[di + 3];
                // Example: src alpha 128 over dst alpha 255 gives outA = 128 + 255·127/255 = 255,
                // and a channel with src 200 over dst 100 becomes (25600 + 12700)/255 = 150.
                // Pixels with zero source alpha or zero outA are skipped, so nothing is divided by
                // zero.
                int outA = srcA + dstA * (255 - srcA) / 255;
                if (outA == 0)
                    continue;
                dst[di]     = (byte)((src[si]     * srcA + dst[di]     * dstA * (255 - srcA) / 255) / outA);
                dst[di + 1] = (byte)((src[si + 1] * srcA + dst[di + 1] * dstA * (255 - srcA) / 255) / outA);
                dst[di + 2] = (byte)((src[si + 2] * srcA + dst[di + 2] * dstA * (255 - srcA) / 255) / outA);
                dst[di + 3] = (byte)outA;
            }
        }
    }

    public static async System.Threading.Tasks.Task<OfficialWardrobeComposer.RenderedClip> RenderWardrobeLayersAsync(
        string model,
        IReadOnlyDictionary<string, string> selection,
        string context,
        string action,
        int direction,
        bool loop = true)
    {
        // Passes straight through to OfficialComponentRuntime, with no lock or cache on this side.
        return await OfficialComponentRuntime.RenderLegacyClipAsync(
            model, selection, context, action, direction, loop);
    }

    public static OfficialWardrobeComposer.RenderedClip RenderWardrobeLayers(
        OfficialWardrobeComposer composer,
        IReadOnlyDictionary<string, string> selection,
        string action,
        int direction)
    {
        // The synchronous form for a composer the caller already holds.
        return composer.RenderClip(selection, action, direction);
    }

    public static OfficialWardrobeLibrary.Frame[] RenderWardrobe(
        OfficialWardrobeComposer composer,
        IReadOnlyDictionary<string, string> selection,
        string action,
        int direction)
    {
        // Merge flattens the layered clip into a single frame array.
        return RenderWardrobeLayers(composer, selection, action, direction).Merge();
    }

    public static WasReader ComposeIndexed(
        OfficialWardrobeLibrary.Part[] parts,
        OfficialWardrobeLibrary.Clip[] clips)
    {
        // Builds a new reader from the composed frames without touching the recipe caches.
        return WasReader.FromComposedFrames(OfficialWardrobeComposer.ComposeIndexedParts(parts, clips));
    }
}
