/*
 * Maps SHA-256 content hashes of official assets to a pack name and entry id, then reads the raw
 * bytes from that pack's WDF file. A lookup first checks the Precompiled table filled by
 * RegisterPrecompiled, then binary-searches a sorted index blob that is loaded lazily, once, from
 * a runtime pack. WDF readers are opened on first use and kept in Packs. Shared state is touched
 * only under Gate, and each public lookup normalizes the hash to 64 lowercase hex characters
 * before using it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;

/// <summary>官服资源内容寻址层：本体平面版本化资产包，禁止路径推导、自动发现或任何兜底载入。</summary>
public static class OfficialAssetLibrary
{
    /// <summary>
    /// Sha256 holds the lowercase form produced by TryParseSha256; SourceStatus is "packed" for
    /// index hits and "precompiled" for registered entries.
    /// </summary>
    public sealed record Asset(string Sha256, uint EntryId, string Format, long Bytes, string SourceStatus, string PackName)
    {
        public string AssetPath => "client/assets/官服原始/" + Sha256 + "." + Format; // 产物清单投影，不参与解析
    }

    /// <summary>
    /// Order is part of the index format: each record's pack_idx byte indexes this array, and the
    /// header's pack_count must equal its length, so inserting or reordering names remaps every
    /// record.
    /// </summary>
    private static readonly string[] ShippedPackNames =
    {
        "基础HD_NPC",
        "官服地图高清图块",
        "技能图标_补充",
        "技能特效_补充",
        "技能音效_补充",
        "模型_补充内容头像",
        "模型_补充召唤兽HD",
        "模型_补充基础杂项",
        "模型_补充非召唤兽战斗_01",
        "模型_补充非召唤兽战斗_02",
        "模型_补充非召唤兽战斗_03",
        "模型_补充非召唤兽战斗_04",
        "模型_补充非召唤兽战斗_05",
        "模型_补充非召唤兽战斗_06",
        "模型_补充非召唤兽战斗_07",
        "模型_补充非召唤兽战斗_08",
        "模型_补充非召唤兽战斗_09",
        "模型_补充非召唤兽战斗_10",
        "经典UI",
        "道具图标",
        "基础HD_共用",
        "基础HD_召唤兽",
        "基础HD_角色",
        "模型_补充召唤兽合成"
    };

    // 二进制资产索引：16 字节头 | N×44 记录，按 sha256 字节序全序排列
    // 头：魔数 'MXPI'（小端读作 0x4950584D）| ver u32 | pack_count u32 | record_count u32
    // 记录：sha32(32) | pack_idx u8 | fmt_idx u8 | reserved u16 | entry_id u32 | bytes u32
    private const string RuntimeIndexPack = "模型_补充基础杂项";
    private const string AssetPackIndexEntry = "_runtime_index/asset_pack_index.bin";
    private const uint MxpiMagic = 0x4950584D;
    private const int HeaderBytes = 16;
    private const int RecordBytes = 44;

    /// <summary>
    /// Indexed by a record's fmt_idx; values past the end resolve to "unknown" rather than failing.
    /// </summary>
    private static readonly string[] FormatNames =
        { "unknown", "tcp", "was", "png", "webp", "jpg", "fsb", "fev", "ogg", "mp3", "wav", "json",
          "tga", "bin", "sp", "tp", "rp", "spr", "pal", "fsb5", "txt", "des" };

    // 工具预置映射：跳过运行时 WDF 扫描与 checksum 校验
    private static readonly Dictionary<string, Asset> Precompiled =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Open WDF readers keyed by pack name; entries are added on the first successful Read and not
    /// removed here.
    /// </summary>
    private static readonly Dictionary<string, WdfReader> Packs = new();
    private static byte[] _indexBytes = Array.Empty<byte>();
    private static int _recordCount;
    /// <summary>
    /// Set before the load is attempted, so a missing, malformed or throwing index is tried only
    /// once and later lookups rely on Precompiled alone.
    /// </summary>
    private static bool _indexLoaded;
    private static readonly object Gate = new();

    /// <summary>
    /// Callers must hold Gate, because the flag check and the field writes have no synchronization
    /// of their own.
    /// </summary>
    private static void EnsureAssetIndexLoadedLocked()
    {
        if (_indexLoaded)
        {
            return;
        }

        _indexLoaded = true;
        try
        {
            var bytes = ResourcePackRegistry.Get(RuntimeIndexPack, AssetPackIndexEntry);
            if (bytes == null || bytes.Length < HeaderBytes)
            {
                GameLog.W("[OfficialAssets.BIN] missing or truncated " + AssetPackIndexEntry);
                return;
            }

            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(0, 4));
            uint version = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
            uint packCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8, 4));
            uint recCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12, 4));
            // Only version 1 is accepted, and a pack count that differs from ShippedPackNames
            // makes pack_idx values unusable, so the whole index is rejected.
            if (magic != MxpiMagic || version != 1 || packCount != (uint)ShippedPackNames.Length)
            {
                GameLog.W($"[OfficialAssets.BIN] header mismatch magic=0x{magic:X8} ver={version} packs={packCount}");
                return;
            }

            // Computed in long because recCount comes from the file: 100,000,000 records times 44
            // is 4.4 billion, past int range. Extra trailing bytes are tolerated.
            long expected = HeaderBytes + ((long)recCount * RecordBytes);
            if (bytes.Length < expected)
            {
                GameLog.W($"[OfficialAssets.BIN] truncated payload actual={bytes.Length} expected={expected}");
                return;
            }

            _indexBytes = bytes;
            // The cast cannot overflow, since the length check above bounds recCount by the array
            // length divided by 44.
            _recordCount = (int)recCount;
            GameLog.I($"[OfficialAssets.BIN] loaded {AssetPackIndexEntry} records={_recordCount} packs={packCount}");
        }
        catch (Exception ex)
        {
            GameLog.W("[OfficialAssets.BIN] failed to load " + AssetPackIndexEntry + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in any case, writes the 32 decoded bytes into target32 and
    /// returns the lowercase form; on failure target32 may hold a partial decode and normalized is
    /// empty.
    /// </summary>
    private static bool TryParseSha256(string? sha, Span<byte> target32, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrEmpty(sha) || sha.Length != 64 || target32.Length < 32)
        {
            return false;
        }

        Span<char> lower = stackalloc char[64];
        for (int index = 0; index < 32; index++)
        {
            int high = ParseHexNibble(sha[index * 2], out char highLower);
            int low = ParseHexNibble(sha[index * 2 + 1], out char lowLower);
            if (high < 0 || low < 0)
            {
                return false;
            }

            target32[index] = (byte)((high << 4) | low);
            lower[index * 2] = highLower;
            lower[index * 2 + 1] = lowLower;
        }

        normalized = new string(lower);
        return true;
    }

    private static int ParseHexNibble(char c, out char lower)
    {
        if (c is >= '0' and <= '9')
        {
            lower = c;
            return c - '0';
        }
        if (c is >= 'a' and <= 'f')
        {
            lower = c;
            return c - 'a' + 10;
        }
        if (c is >= 'A' and <= 'F')
        {
            // ASCII upper- and lowercase letters differ by 32, so 'C' (67) becomes 'c' (99) while
            // the method returns 12.
            lower = (char)(c + 32);
            return c - 'A' + 10;
        }
        lower = '\0';
        return -1;
    }

    // 对索引字节做定长二分搜索，无 Dictionary 物化或强类型对象常驻
    private static bool TryLookupBinaryLocked(ReadOnlySpan<byte> shaRaw32, string shaLower, out Asset? asset)
    {
        asset = null;
        // Loads the index on first use, which is why this method must run inside Gate.
        EnsureAssetIndexLoadedLocked();
        if (_recordCount <= 0)
        {
            return false;
        }

        ReadOnlySpan<byte> blob = _indexBytes;
        int lo = 0;
        int hi = _recordCount - 1;
        while (lo <= hi)
        {
            int mid = lo + ((hi - lo) >> 1);
            int off = HeaderBytes + (mid * RecordBytes);
            // Compares the raw bytes as unsigned values in lexicographic order, which is the order
            // the records are sorted in.
            int cmp = blob.Slice(off, 32).SequenceCompareTo(shaRaw32);
            if (cmp < 0)
            {
                lo = mid + 1;
            }
            else if (cmp > 0)
            {
                hi = mid - 1;
            }
            else
            {
                byte packIdx = blob[off + 32];
                byte fmtIdx = blob[off + 33];
                // Offsets 34 and 35 hold the reserved u16 and are skipped; entry_id and bytes are
                // little-endian.
                uint entryId = BinaryPrimitives.ReadUInt32LittleEndian(blob.Slice(off + 36, 4));
                uint bytesLow = BinaryPrimitives.ReadUInt32LittleEndian(blob.Slice(off + 40, 4));
                string pack = packIdx < ShippedPackNames.Length ? ShippedPackNames[packIdx] : string.Empty;
                string fmt = fmtIdx < FormatNames.Length ? FormatNames[fmtIdx] : "unknown";
                // A match whose pack index is out of range counts as a miss, and the search ends
                // at that first match.
                if (string.IsNullOrEmpty(pack))
                {
                    return false;
                }
                asset = new Asset(shaLower, entryId, fmt, bytesLow, "packed", pack);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns fallbackPack when the hash does not parse or is found in neither table; a registered
    /// entry wins over the index.
    /// </summary>
    public static string ResolvePackName(string? sha, string fallbackPack)
    {
        Span<byte> shaRaw = stackalloc byte[32];
        if (!TryParseSha256(sha, shaRaw, out var shaLower))
        {
            return fallbackPack;
        }

        lock (Gate)
        {
            if (Precompiled.TryGetValue(shaLower, out var precompiled))
            {
                return precompiled.PackName;
            }
            if (TryLookupBinaryLocked(shaRaw, shaLower, out var resolved))
            {
                return resolved!.PackName;
            }
        }

        return fallbackPack;
    }

    /// <summary>
    /// Probes the disk on every call, without caching, so a pack added or removed at runtime is
    /// seen immediately.
    /// </summary>
    public static string? ResolveWdfPath(string packName)
    {
        if (string.IsNullOrEmpty(packName))
        {
            return null;
        }

        string fileName = packName + ".wdf";
        string targetPath = AssetPaths.ClientAsset("wdf/" + fileName);
        return File.Exists(targetPath) ? targetPath : null;
    }

    public static bool PackExists(string packName)
    {
        return ResolveWdfPath(packName) != null;
    }

    // 供工具预加载路由表的唯一入口，不对路径做任何规则化推导
    public static void RegisterPrecompiled(string sha, uint entryId, string format, long bytes, string packName)
    {
        if (string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(format) || string.IsNullOrEmpty(packName))
        {
            return;
        }
        Span<byte> shaRaw = stackalloc byte[32];
        if (!TryParseSha256(sha, shaRaw, out var shaLower))
        {
            return;
        }

        lock (Gate)
        {
            string resolvedPack = packName;
            uint resolvedEntry = entryId;
            if (TryLookupBinaryLocked(shaRaw, shaLower, out var indexed))
            {
                resolvedPack = indexed!.PackName;
                resolvedEntry = indexed.EntryId;
            }
            if (!Precompiled.ContainsKey(shaLower))
            {
                Precompiled[shaLower] = new Asset(shaLower, resolvedEntry, format, bytes, "precompiled", resolvedPack);
            }
        }
    }

    // 只接受已落盘的静态UI键名，禁止从任意本地路径反推出官服来源
    public static Asset Resolve(string package, string staticUiKey)
    {
        // Rejecting separators and dots keeps the argument a bare registered key, so inputs such
        // as "hud/bar" or "bar.png" throw before any lookup.
        if (string.IsNullOrWhiteSpace(staticUiKey) || staticUiKey.Contains('/') || staticUiKey.Contains('\\') || staticUiKey.Contains('.'))
        {
            throw new ArgumentException("已禁止路径推导，仅接受 OfficialStaticUiAssets 预注册静态键名：" + staticUiKey, nameof(staticUiKey));
        }
        if (!OfficialStaticUiAssets.TryGetHudSha(staticUiKey, out var sha))
        {
            throw new KeyNotFoundException("静态 UI 资源未在 OfficialStaticUiAssets 注册：" + staticUiKey);
        }
        return Describe(sha);
    }

    /// <summary>
    /// Uses the same lookup order as ResolvePackName but throws instead of falling back:
    /// ArgumentException for a malformed hash, KeyNotFoundException for an unknown one.
    /// </summary>
    public static Asset Describe(string sha)
    {
        Span<byte> shaRaw = stackalloc byte[32];
        if (!TryParseSha256(sha, shaRaw, out var normalized))
        {
            throw new ArgumentException("官服资源SHA256无效", nameof(sha));
        }

        lock (Gate)
        {
            if (Precompiled.TryGetValue(normalized, out var precompiled))
            {
                return precompiled;
            }
            if (TryLookupBinaryLocked(shaRaw, normalized, out var resolved))
            {
                return resolved!;
            }
        }

        throw new KeyNotFoundException("官服资源索引缺失：" + normalized);
    }

    public static byte[] Read(Asset asset)
    {
        // The lock also covers GetRaw, so reads from all packs are serialized.
        lock (Gate)
        {
            string packName = asset.PackName;
            if (!Packs.TryGetValue(packName, out var pack))
            {
                string? packPath = ResolveWdfPath(packName);
                if (packPath == null)
                {
                    throw new FileNotFoundException("官服原始资源分片未导入：" + packName);
                }
                pack = new WdfReader(packPath);
                // An invalid reader is not cached, so the next Read for that pack opens the file
                // again.
                if (!pack.IsValid)
                {
                    throw new FileNotFoundException("官服原始资源分片未导入：" + packName);
                }
                Packs.Add(packName, pack);
            }
            // Entries are addressed by an eight-digit uppercase hex name: EntryId 255 looks up
            // "0x000000FF".
            byte[] raw = pack.GetRaw("0x" + asset.EntryId.ToString("X8")) ?? throw new FileNotFoundException("官服原始资源条目缺失：" + asset.Sha256);
            ResourcePackRegistry.RecordBytesRead(raw.Length);
            GameLog.D($"[OfficialAssets.READ] sha={asset.Sha256} format={asset.Format} bytes={raw.Length}");
            return raw;
        }
    }

    /// <summary>Returns true when <paramref name="path"/> points at a content-addressed original, regardless of resource pack.</summary>
    public static bool IsReference(string path)
    {
        // Checks only the key prefix; unlike ContainsReference, it neither parses nor looks up the
        // hash part.
        return ResourcePackRegistry.KeyFromAssetPath(path).StartsWith("官服原始/", System.StringComparison.Ordinal);
    }

    public static bool ContainsReference(string path)
    {
        // Takes the file name without its extension as the hash, so two paths that differ only in
        // extension name the same asset.
        var key = System.IO.Path.GetFileNameWithoutExtension(ResourcePackRegistry.KeyFromAssetPath(path));
        Span<byte> shaRaw = stackalloc byte[32];
        if (!TryParseSha256(key, shaRaw, out var normalized))
        {
            return false;
        }

        lock (Gate)
        {
            if (Precompiled.ContainsKey(normalized))
            {
                return true;
            }
            return TryLookupBinaryLocked(shaRaw, normalized, out var _);
        }
    }

    /// <summary>
    /// Drops the leading prefix-length characters without checking them, so it expects a key that
    /// IsReference accepts; unknown hashes and missing packs throw from Describe and Read.
    /// </summary>
    public static byte[] ReadReference(string path)
    {
        var key = ResourcePackRegistry.KeyFromAssetPath(path);
        int start = "官服原始/".Length;
        return Read(Describe(System.IO.Path.GetFileNameWithoutExtension(key.Substring(start, key.Length - start))));
    }
}
