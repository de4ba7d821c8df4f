/*
 * Loads a model's display layers as WasReader objects and decodes 16-bit grayscale depth PNGs. The
 * body layer comes from BaseModelHd.TryLoadByModelKey, and the primary and secondary weapon layers
 * come from BaseModelHd.TryLoadEntityAction. All of them are packed into a LoadedModelAction,
 * which orders them for compositing. The TryLoadAction, TryLoadOverworld and TryLoadWeaponOnly
 * overloads walk candidate keys and action aliases in order and stop at the first success. The
 * battle variants fall back to BaseModelHd's placeholder path. OfficialPngDepth parses PNG chunks,
 * inflates the IDAT data, reverses the row filters and returns the samples with each two-byte pair
 * swapped.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One loaded action. Body is the required layer, while the loaders below pass null for a weapon
/// layer that did not load. ResolvedKey is the key that produced the result.
/// </summary>
public sealed record LoadedModelAction(
    WasReader Body,
    WasReader Weapon,
    WasReader SecondaryWeapon,
    string ResolvedKey)
{
    /// <summary>
    /// 复合渲染层顺序：身体 → 主武器 → 副武器（只加入有效图层）。
    /// </summary>
    public List<WasReader> ToCompositeLayers()
    {
        // The capacity of 3 matches the most layers this record can hold. Null or invalid readers
        // are skipped, so the list can be shorter than three or empty.
        var layers = new List<WasReader>(3);
        if (Body is { IsValid: true })
            layers.Add(Body);
        if (Weapon is { IsValid: true })
            layers.Add(Weapon);
        if (SecondaryWeapon is { IsValid: true })
            layers.Add(SecondaryWeapon);
        return layers;
    }

    public List<WasReader> ToBodyLayers()
    {
        // Returns an empty list, not null, when the body is missing or invalid, so callers can
        // always iterate the result.
        if (Body is not { IsValid: true })
            return [];
        return [Body];
    }

    public List<WasReader> ToWeaponLayers()
    {
        // Holds weapons only, primary before secondary, and is empty when neither is present.
        var layers = new List<WasReader>(2);
        if (Weapon is { IsValid: true })
            layers.Add(Weapon);
        if (SecondaryWeapon is { IsValid: true })
            layers.Add(SecondaryWeapon);
        return layers;
    }
}

/// <summary>
/// Walk is null when the model has no walk action. ResolvedKey repeats the idle action's key.
/// </summary>
public sealed record LoadedOverworldModel(LoadedModelAction Idle, LoadedModelAction? Walk, string ResolvedKey);

/// <summary>
/// 官方模型 WAS 加载器：按模型键加载身体与武器图层，只使用官方 Lordemex WAS，不从包体制作替代图。
/// </summary>
public static class OfficialModelLoader
{
    /// <summary>
    /// Tried in this order through the alias overload, so 站立 wins over 待机 when both exist.
    /// </summary>
    private static readonly string[] DefaultOverworldIdleSlots = ["站立", "待机"];

    /// <summary>
    /// 加载指定动作或装备部位。成功返回 true，失败返回 false。
    /// 内部走 <see cref="BaseModelHd.TryLoadByModelKey"/>。
    /// </summary>
    public static bool TryLoadAction(string modelKey, string actionOrSlot, out LoadedModelAction? loaded, float[]? dyeBands = null)
    {
        // Cleared first so that every false return leaves the out value null.
        loaded = null;
        if (string.IsNullOrWhiteSpace(modelKey) || string.IsNullOrWhiteSpace(actionOrSlot))
            return false;

        // The trimmed key is used both for loading and as ResolvedKey, so "  abc " is stored as
        // "abc".
        var key = modelKey.Trim();
        // The body is mandatory: without a valid body the call fails even if weapon layers exist.
        if (!BaseModelHd.TryLoadByModelKey(key, actionOrSlot, dyeBands, out var body) || body == null || !body.IsValid)
            return false;

        WasReader? weapon = null;
        WasReader? secondaryWeapon = null;
        // 句柄自带合成层，不再单独加载武器图层。
        if (!key.StartsWith("handle:", StringComparison.Ordinal))
        {
            // Weapon layers are optional. A failed or invalid load leaves the slot null and does
            // not fail the call.
            if (BaseModelHd.TryLoadEntityAction(key, actionOrSlot, dyeBands, out var primary, weaponLayer: true, secondaryWeapon: false)
                && primary != null && primary.IsValid)
            {
                weapon = primary;
            }

            if (BaseModelHd.TryLoadEntityAction(key, actionOrSlot, dyeBands, out var secondary, weaponLayer: false, secondaryWeapon: true)
                && secondary != null && secondary.IsValid)
            {
                secondaryWeapon = secondary;
            }
        }

        loaded = new LoadedModelAction(body, weapon, secondaryWeapon, key);
        return true;
    }

    /// <summary>
    /// 按动作别名回退（例如 行走↔移动）。
    /// </summary>
    public static bool TryLoadAction(string modelKey, IEnumerable<string> actionOrSlots, out LoadedModelAction? loaded, float[]? dyeBands = null)
    {
        loaded = null;
        if (string.IsNullOrWhiteSpace(modelKey) || actionOrSlots == null)
            return false;

        // Aliases are tried in enumeration order and the first success wins. Each failed attempt
        // resets loaded to null, so a false result still leaves it null.
        foreach (var slot in actionOrSlots)
        {
            if (string.IsNullOrWhiteSpace(slot))
                continue;
            if (TryLoadAction(modelKey, slot, out loaded, dyeBands))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 多候选 modelKey 回退：依次尝试每个模型键，首个成功即返回。
    /// </summary>
    public static bool TryLoadAction(IEnumerable<string> candidateKeys, string actionOrSlot, out LoadedModelAction? loaded, float[]? dyeBands = null)
    {
        loaded = null;
        if (candidateKeys == null || string.IsNullOrWhiteSpace(actionOrSlot))
            return false;
        // Candidate keys are tried in order. Blank keys are skipped instead of ending the search.
        foreach (var k in candidateKeys)
        {
            if (string.IsNullOrWhiteSpace(k))
                continue;
            if (TryLoadAction(k, actionOrSlot, out loaded, dyeBands))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 多候选键 × 多动作别名的乘积回退。
    /// </summary>
    public static bool TryLoadAction(IEnumerable<string> candidateKeys, IEnumerable<string> actionOrSlots, out LoadedModelAction? loaded, float[]? dyeBands = null)
    {
        loaded = null;
        if (candidateKeys == null || actionOrSlots == null)
            return false;
        // The order is key first, then alias: keys [A,B] with aliases [x,y] try A/x, A/y, B/x,
        // B/y.
        foreach (var k in candidateKeys)
        {
            if (string.IsNullOrWhiteSpace(k))
                continue;
            if (TryLoadAction(k, actionOrSlots, out loaded, dyeBands))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 加载大地图默认动作：优先站立/待机，同时尝试获取行走。
    /// </summary>
    public static bool TryLoadOverworld(string modelKey, out LoadedOverworldModel? overworld, float[]? dyeBands = null)
    {
        overworld = null;
        // The idle action decides success. Without it nothing is returned, even if a walk action
        // exists.
        if (!TryLoadAction(modelKey, DefaultOverworldIdleSlots, out var idle, dyeBands) || idle == null)
            return false;

        // Walk is looked up with the idle action's trimmed key. A missing walk yields null rather
        // than failing.
        var walk = TryLoadAction(idle.ResolvedKey, "行走", out var w, dyeBands) ? w : null;
        overworld = new LoadedOverworldModel(idle, walk, idle.ResolvedKey);
        return true;
    }

    /// <summary>
    /// 多候选键回退；优先站立/待机动作。
    /// </summary>
    public static bool TryLoadOverworld(IEnumerable<string> candidateKeys, out LoadedOverworldModel? overworld, float[]? dyeBands = null)
    {
        overworld = null;
        if (candidateKeys == null)
            return false;
        foreach (var k in candidateKeys)
        {
            if (string.IsNullOrWhiteSpace(k))
                continue;
            // The first key whose idle action loads wins, even if that key has no walk action.
            if (TryLoadOverworld(k, out overworld, dyeBands))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 战斗 UI 专用：先试完整 entityKey；
    /// 失败则本地占位，完成后回调 <paramref name="onReady" />（由调用方决定 CallDeferred + RefreshExternalModel）。
    /// </summary>
    public static bool TryLoadOrPlaceholder(
        string? entityKey,
        string? fallbackQueryKey,
        string actionOrSlot,
        float[]? dyeBands,
        out LoadedModelAction? loaded,
        out bool isPlaceholder,
        Action? onReady = null)
    {
        loaded = null;
        // The body and isPlaceholder come from BaseModelHd's placeholder-capable loader. A missing
        // or invalid body returns false, with isPlaceholder already set by that call.
        if (!BaseModelHd.TryLoadOrPlaceholder(entityKey, fallbackQueryKey, actionOrSlot, dyeBands, out var body,
                out isPlaceholder, onReady)
            || body == null || !body.IsValid)
            return false;

        WasReader? weapon = null;
        WasReader? secondaryWeapon = null;
        // Blank keys become null, so resolvedKey prefers the trimmed entity key and otherwise uses
        // the fallback key.
        var modelKey = !string.IsNullOrWhiteSpace(entityKey) ? entityKey.Trim() : null;
        var fallbackKey = !string.IsNullOrWhiteSpace(fallbackQueryKey) ? fallbackQueryKey.Trim() : null;
        var resolvedKey = modelKey ?? fallbackKey;
        // Placeholders get no weapon layers. Only a real body is paired with weapons.
        if (!isPlaceholder)
        {
            var loadedAny = false;
            if (!string.IsNullOrEmpty(modelKey))
                TryLoadWeaponsForKey(modelKey, actionOrSlot, dyeBands, ref weapon, ref secondaryWeapon, ref loadedAny);

            // The fallback key only counts when it differs ordinally from the entity key, which
            // avoids loading the same key twice.
            var hasFallback = !string.IsNullOrEmpty(fallbackKey)
                              && !string.Equals(fallbackKey, modelKey, StringComparison.Ordinal);
            // The fallback fills only the slots still null, because TryLoadWeaponsForKey skips
            // slots that are already set.
            if (hasFallback && (weapon == null || secondaryWeapon == null))
            {
                var fallbackLoadedAny = false;
                TryLoadWeaponsForKey(fallbackKey!, actionOrSlot, dyeBands, ref weapon, ref secondaryWeapon, ref fallbackLoadedAny);
                // The key switches to the fallback only when the entity key yielded no weapon
                // layer and the fallback yielded at least one.
                if (fallbackLoadedAny && !loadedAny)
                    resolvedKey = fallbackKey;
            }

            // The key also switches when BaseModelHd has no view for the entity key but has one
            // for the fallback, even if the weapon layers came from the entity key.
            if (hasFallback && !string.IsNullOrEmpty(modelKey)
                            && !BaseModelHd.TryGetView(modelKey, out _)
                            && BaseModelHd.TryGetView(fallbackKey!, out _))
                resolvedKey = fallbackKey;
        }

        // ResolvedKey becomes an empty string when both keys are blank.
        loaded = new LoadedModelAction(body, weapon, secondaryWeapon, resolvedKey ?? string.Empty);
        return true;
    }

    /// <summary>
    /// 战斗 UI：完整 entityKey 优先。
    /// 若 <paramref name="entityKey" /> 非空且能解析出真实模型则直接使用；
    /// 否则用 <paramref name="fallbackQueryKey" /> 本地/占位。
    /// </summary>
    public static bool TryLoadActionForBattle(
        string modelKey,
        string actionOrSlot,
        float[]? dyeBands,
        out LoadedModelAction? loaded)
        => TryLoadAction(modelKey, actionOrSlot, out loaded, dyeBands);

    /// <summary>
    /// The entity key gets a full TryLoadAction attempt first, which trims it and adds weapons.
    /// Success is never a placeholder. Otherwise the call drops to TryLoadOrPlaceholder.
    /// </summary>
    public static bool TryLoadActionForBattle(
        string? entityKey,
        string? fallbackQueryKey,
        string actionOrSlot,
        float[]? dyeBands,
        out LoadedModelAction? loaded,
        out bool isPlaceholder,
        Action? onReady = null)
    {
        if (!string.IsNullOrWhiteSpace(entityKey)
            && TryLoadAction(entityKey!, actionOrSlot, out loaded, dyeBands))
        {
            isPlaceholder = false;
            return true;
        }

        return TryLoadOrPlaceholder(
            entityKey,
            fallbackQueryKey,
            actionOrSlot,
            dyeBands,
            out loaded,
            out isPlaceholder,
            onReady);
    }

    /// <summary>
    /// 仅加载武器图层（主武器与副武器）。
    /// </summary>
    public static bool TryLoadWeaponOnly(string modelKey, string actionOrSlot, out WasReader? weapon, out WasReader? secondaryWeapon, float[]? dyeBands = null)
    {
        weapon = null;
        secondaryWeapon = null;
        // Uses the same key trimming and handle rule as TryLoadAction but skips the body. A handle
        // key returns false because it carries its own composite layers.
        if (string.IsNullOrWhiteSpace(modelKey) || string.IsNullOrWhiteSpace(actionOrSlot))
            return false;
        var key = modelKey.Trim();
        // 句柄自带合成层。
        if (key.StartsWith("handle:", StringComparison.Ordinal))
            return false;

        if (BaseModelHd.TryLoadEntityAction(key, actionOrSlot, dyeBands, out var primary, weaponLayer: true, secondaryWeapon: false)
            && primary != null && primary.IsValid)
        {
            weapon = primary;
        }

        if (BaseModelHd.TryLoadEntityAction(key, actionOrSlot, dyeBands, out var secondary, weaponLayer: false, secondaryWeapon: true)
            && secondary != null && secondary.IsValid)
        {
            secondaryWeapon = secondary;
        }

        // Succeeds when at least one of the two weapon layers is valid. The other slot may still
        // be null.
        return weapon != null || secondaryWeapon != null;
    }

    /// <summary>
    /// 按动作别名回退武器图层。
    /// </summary>
    public static bool TryLoadWeaponOnly(string modelKey, IEnumerable<string> actionOrSlots, out WasReader? weapon, out WasReader? secondaryWeapon, float[]? dyeBands = null)
    {
        weapon = null;
        secondaryWeapon = null;
        if (string.IsNullOrWhiteSpace(modelKey) || actionOrSlots == null)
            return false;
        foreach (var slot in actionOrSlots)
        {
            if (string.IsNullOrWhiteSpace(slot))
                continue;
            // A failed alias leaves both out values null, so the outputs always come from a single
            // alias.
            if (TryLoadWeaponOnly(modelKey, slot, out weapon, out secondaryWeapon, dyeBands))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 战斗子弹图层。优先使用发射对象自己的「子弹」，其次武器键，最后才用候选键兜底。
    /// </summary>
    public static bool TryLoadProjectile(string? entityKey, string? weaponKey, IEnumerable<string>? fallbackModelKeys, out WasReader? projectile)
    {
        // The lookup order is the entity's own 子弹 weapon layer, then its non-weapon, non-secondary
        // 子弹 layer, then the weapon key's model, then each fallback key. Dye bands are never
        // applied.
        projectile = null;
        if (!string.IsNullOrWhiteSpace(entityKey)
            && BaseModelHd.TryLoadEntityAction(entityKey!, "子弹", null, out var own, weaponLayer: true, secondaryWeapon: false)
            && own != null && own.IsValid)
        {
            projectile = own;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(entityKey)
            && BaseModelHd.TryLoadEntityAction(entityKey!, "子弹", null, out var sideEffect, weaponLayer: false, secondaryWeapon: false)
            && sideEffect != null && sideEffect.IsValid)
        {
            projectile = sideEffect;
            return true;
        }

        // The weapon key goes through the body loader, so the projectile is that model's main 子弹
        // image.
        if (!string.IsNullOrWhiteSpace(weaponKey)
            && BaseModelHd.TryLoadByModelKey(weaponKey!, "子弹", null, out var weapon)
            && weapon != null && weapon.IsValid)
        {
            projectile = weapon;
            return true;
        }

        if (fallbackModelKeys != null)
        {
            foreach (var key in fallbackModelKeys)
            {
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                // The first valid fallback wins. Later keys are not tried.
                if (BaseModelHd.TryLoadByModelKey(key, "子弹", null, out var fallback) && fallback != null && fallback.IsValid)
                {
                    projectile = fallback;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fills only slots that are still null and sets loadedAny when it fills either one. It never
    /// resets loadedAny to false, so the caller must initialise it. Empty keys and handle keys are
    /// ignored.
    /// </summary>
    internal static void TryLoadWeaponsForKey(string key, string? slot, float[]? bands,
        ref WasReader? wpn, ref WasReader? wpn2, ref bool loadedAny)
    {
        if (string.IsNullOrEmpty(key) || key.StartsWith("handle:", StringComparison.Ordinal))
            return;

        if (wpn == null && BaseModelHd.TryLoadEntityAction(key, slot, bands, out var primary, weaponLayer: true, secondaryWeapon: false)
            && primary != null && primary.IsValid)
        {
            wpn = primary;
            loadedAny = true;
        }

        if (wpn2 == null && BaseModelHd.TryLoadEntityAction(key, slot, bands, out var secondary, weaponLayer: false, secondaryWeapon: true)
            && secondary != null && secondary.IsValid)
        {
            wpn2 = secondary;
            loadedAny = true;
        }
    }
}

/// <summary>
/// 官方16位灰度深度PNG解码。只接受非隔行16位灰度图。
/// </summary>
public static class OfficialPngDepth
{
    /// <summary>
    /// Pixels holds width*2 bytes per row, two bytes per sample, with the low byte first after the
    /// swap in Decode.
    /// </summary>
    public sealed record Plane(int Width, int Height, byte[] Pixels);

    public static Plane Decode(byte[] png)
    {
        // 33 bytes covers the 8-byte signature plus a full IHDR chunk (4 length, 4 type, 13 data,
        // 4 CRC). Bytes 24 to 28 are the bit depth, the colour type (0 means grayscale), and the
        // compression, filter and interlace methods.
        if (png.Length < 33
            || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || png[24] != 16 || png[25] != 0 || png[26] != 0 || png[27] != 0 || png[28] != 0)
            throw new InvalidDataException("深度PNG必须是非隔行16位灰度原件");

        // Width and height are read big-endian from the IHDR data at offsets 16 and 20. This
        // relies on IHDR being the first chunk, as the PNG standard requires.
        var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("深度PNG尺寸无效");
        using var compressed = new MemoryStream();
        var offset = 8;
        // Each chunk takes length+12 bytes (length, type, data, CRC). CRCs are not checked. All
        // IDAT data is joined into one zlib stream, and the walk stops at IEND or at the end of
        // the buffer.
        while (offset < png.Length)
        {
            if (png.Length - offset < 12)
                throw new InvalidDataException("深度PNG数据块不完整");
            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset, 4));
            // The declared length must fit in the bytes left after the 12-byte frame, and the walk
            // throws instead of reading past the array.
            if (length < 0 || length > png.Length - offset - 12)
                throw new InvalidDataException("深度PNG数据块不完整");
            var chunkType = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            if (chunkType == "IDAT")
                compressed.Write(png, offset + 8, length);
            offset = checked(offset + length + 12);
            if (chunkType == "IEND")
                break;
        }
        compressed.Position = 0;
        using var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionMode.Decompress);

        // Each row carries one extra filter byte. For example, width 3 and height 2 give stride 6,
        // outputSize 12 and expected 14.
        var stride = checked(width * 2);
        var outputSize = checked(stride * height);
        var expected = (long)outputSize + height;
        using var raw = new MemoryStream();
        var buffer = new byte[81920];
        // Reads are capped at the remaining count, so exactly expected bytes are inflated. A
        // stream that ends early throws EndOfStreamException.
        while (raw.Length < expected)
        {
            var read = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - raw.Length));
            if (read == 0)
                throw new EndOfStreamException();
            raw.Write(buffer, 0, read);
        }
        raw.Position = 0;

        var output = new byte[outputSize];
        for (var y = 0; y < height; y++)
        {
            // Each row's filter byte is read first. The row's bytes are then copied straight into
            // output and unfiltered in place.
            var filter = raw.ReadByte();
            var row = output.AsSpan(y * stride, stride);
            raw.ReadExactly(row);
            for (var x = 0; x < stride; x++)
            {
                // With two bytes per pixel, the left neighbour is two bytes back. The rows above
                // are already reconstructed because rows are processed top to bottom. Missing
                // neighbours count as 0.
                var left = x >= 2 ? row[x - 2] : 0;
                var above = y > 0 ? output[(y - 1) * stride + x] : 0;
                var upperLeft = y > 0 && x >= 2 ? output[(y - 1) * stride + x - 2] : 0;
                // Filter 3 averages with a floor, so left 200 and above 101 give 150.
                var addend = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => above,
                    3 => (left + above) / 2,
                    4 => Paeth(left, above, upperLeft),
                    _ => throw new InvalidDataException($"未知PNG过滤类型：{filter}")
                };
                // The addition wraps modulo 256, so 250 + 10 stores 4.
                row[x] = unchecked((byte)(row[x] + addend));
            }
        }
        // Converts each big-endian sample to little-endian: a sample 0x1234 stored as 12 34
        // becomes 34 12.
        for (var i = 0; i < output.Length; i += 2)
            (output[i + 1], output[i]) = (output[i], output[i + 1]);
        return new Plane(width, height, output);
    }

    /// <summary>
    /// The Paeth predictor picks the neighbour closest to left+above-upperLeft, with ties going to
    /// left, then above. For example, left 10, above 20 and upperLeft 15 give 15 with distances 5,
    /// 5 and 0, so upperLeft (15) is chosen.
    /// </summary>
    private static int Paeth(int left, int above, int upperLeft)
    {
        var value = left + above - upperLeft;
        var leftDistance = Math.Abs(value - left);
        var aboveDistance = Math.Abs(value - above);
        var upperLeftDistance = Math.Abs(value - upperLeft);
        return leftDistance <= aboveDistance && leftDistance <= upperLeftDistance
            ? left
            : aboveDistance <= upperLeftDistance ? above : upperLeft;
    }
}
