/*
 * Loads the client's audio: UI sounds from precompiled FSB5 banks, one-shot skill sounds from a
 * resource pack, and WAV assets looked up by content sha. Building the bank map registers each
 * precompiled bank with OfficialAssetLibrary during static initialization, so registration is in
 * place before the class is used. Bank loading and decoding are handed to OfficialFsbBank. The WAV
 * and skill-sound results are cached in two dictionaries guarded by one lock, while reading and
 * decoding run outside that lock. ClearCache empties both dictionaries and the FSB decoded-stream
 * cache.
 */
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Lordemex.Client.Battle.Visual;

/// <summary>
/// 官服音频原始资源加载入口。
///
/// UI 音效：预编译 FSB5 bank 在首次使用时登记到 OfficialAssetLibrary，
/// 按 bank sha 解析出逻辑路径后由 OfficialAudioLoader.LoadFsbStream 解码。
/// 技能/战斗 一次性音效：ResourcePack 中的 .wav / .mp3 / .ogg，见
/// OfficialAudioLoader.TryLoadSkillSfxStream(relativeOrPackKey, out exists, out stream)。
/// </summary>
public static class OfficialAudioLoader
{
    /// <summary>
    /// A cache entry records whether the pack had the file and what it decoded to, so missing files
    /// and failed decodes are answered from the cache too.
    /// </summary>
    private readonly record struct SkillSfxEntry(bool ExistsInPack, AudioStream? Stream);

    /// <summary>
    /// Guards WavShaCache and SkillSfxCache; the lock is never held while bytes are read or
    /// decoded.
    /// </summary>
    private static readonly object AudioGate = new object();
    /// <summary>
    /// BankName →
    /// 逻辑资产路径 client/assets/官服原始/&lt;sha&gt;.fsb5。
    /// </summary>
    private static readonly Dictionary<string, string> PrecompiledBankAssetPaths
        = BuildPrecompiledBankAssetPathMap();

    /// <summary>
    /// Keys are already trimmed and lower-cased by LoadWavBySha, so the case-insensitive comparer
    /// only matters for other callers.
    /// </summary>
    private static readonly Dictionary<string, AudioStreamWav> WavShaCache
        = new Dictionary<string, AudioStreamWav>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys come from ResourcePackRegistry.KeyFromAssetPath and are compared exactly, so keys
    /// differing only in case are cached separately.
    /// </summary>
    private static readonly Dictionary<string, SkillSfxEntry> SkillSfxCache
        = new Dictionary<string, SkillSfxEntry>(System.StringComparer.Ordinal);

    /// <summary>
    /// 登记预编译 FSB5 bank：
    /// 逻辑路径 = client/assets/官服原始/&lt;sha&gt;.fsb5。
    /// </summary>
    private static Dictionary<string, string> BuildPrecompiledBankAssetPathMap()
    {
        Dictionary<string, string> map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (OfficialStaticUiAssets.PrecompiledAudioBank bank in OfficialStaticUiAssets.PrecompiledUiBanks)
        {
            // Registration happens while this field is initialized, so every precompiled bank is
            // known to OfficialAssetLibrary before any static member of this class is used.
            OfficialAssetLibrary.RegisterPrecompiled(
                bank.Sha256, bank.EntryId, "fsb5", bank.Bytes, bank.PackName);
            // A later bank with the same name, compared ignoring case, overwrites the earlier
            // path.
            map[bank.BankName] = "client/assets/官服原始/" + bank.Sha256 + ".fsb5";
        }

        return map;
    }

    public static void EnsureInitializedOnMainThread() => OfficialFsbBank.EnsureInitializedOnMainThread();

    /// <summary>
    /// Initialization always runs; a bank is loaded only when a non-blank path is given.
    /// </summary>
    public static void Prewarm(string? bankAssetPath = null)
    {
        EnsureInitializedOnMainThread();
        if (!string.IsNullOrWhiteSpace(bankAssetPath))
            OfficialFsbBank.Load(bankAssetPath);
    }

    public static AudioStreamWav? LoadFsbStream(string bankAssetPath, int sampleIndex, bool loop = false)
        => OfficialFsbBank.Load(bankAssetPath).GetStream(sampleIndex, loop);

    public static AudioStreamWav? LoadFsbStreamBySha(string bankSha256, int sampleIndex, bool loop = false)
    {
        // A blank sha or a negative sample index returns null before any path lookup.
        if (string.IsNullOrWhiteSpace(bankSha256) || sampleIndex < 0)
            return null;

        string? assetPath = ResolveBankAssetPathBySha(bankSha256);
        // If the sha resolves to no path, null is returned instead of loading a bank.
        return string.IsNullOrEmpty(assetPath) ? null : LoadFsbStream(assetPath, sampleIndex, loop);
    }

    public static AudioStreamWav DecodeFsbStreamOnce(string bankAssetPath, int sampleIndex, bool loop = false)
        => OfficialFsbBank.DecodeStreamOnce(bankAssetPath, sampleIndex, loop);

    public static AudioStreamWav? DecodeFsbStreamOnceBySha(string bankSha256, int sampleIndex, bool loop = false)
    {
        if (string.IsNullOrWhiteSpace(bankSha256) || sampleIndex < 0)
            return null;

        string? assetPath = ResolveBankAssetPathBySha(bankSha256);
        return string.IsNullOrEmpty(assetPath) ? null : OfficialFsbBank.DecodeStreamOnce(assetPath, sampleIndex, loop);
    }

    public static Task<OfficialFsbBank.DecodedPcm?> DecodeFsbPcmOnceAsync(
        string bankAssetPath,
        int sampleIndex,
        bool loop = false,
        System.Threading.CancellationToken ct = default)
        => OfficialFsbBank.DecodePcmOnceAsync(bankAssetPath, sampleIndex, loop, ct);

    public static Task<AudioStreamWav> DecodeFsbStreamOnceAsync(
        string bankAssetPath,
        int sampleIndex,
        bool loop = false,
        System.Threading.CancellationToken ct = default)
        => OfficialFsbBank.DecodeStreamOnceAsync(bankAssetPath, sampleIndex, loop, ct);

    /// <summary>
    /// 将 FSB5 bank 内容 sha 解析为资产路径：
    /// 先查预编译映射，否则由 OfficialAssetLibrary 描述该 sha。
    /// </summary>
    public static string? ResolveBankAssetPathBySha(string bankSha256)
    {
        if (string.IsNullOrWhiteSpace(bankSha256))
            return null;

        // Trimming and lower-casing make " ABC123 " and "abc123" resolve to the same entry.
        string normalized = bankSha256.Trim().ToLowerInvariant();
        if (PrecompiledBankAssetPaths.TryGetValue(normalized, out string? precompiledAssetPath))
            return precompiledAssetPath;

        // 统一管线：sha 即资产 key，走 OfficialAssetLibrary。
        return OfficialAssetLibrary.Describe(normalized).AssetPath;
    }

    /// <summary>
    /// 解析 RIFF/WAVE 字节：PCM 直接生成 AudioStreamWav；
    /// GSM 6.10（格式 49）经 ACM 解码为 16 位 PCM。其他格式返回 null。
    /// </summary>
    public static AudioStream? DecodeWavBytes(byte[] raw)
    {
        if (raw is null) return null;
        // Anything shorter than 44 bytes is rejected before the magic bytes are checked.
        if (raw.Length < 44) return null;
        if (raw[0] != (byte)'R' || raw[1] != (byte)'I' || raw[2] != (byte)'F' || raw[3] != (byte)'F') return null;
        if (raw[8] != (byte)'W' || raw[9] != (byte)'A' || raw[10] != (byte)'V' || raw[11] != (byte)'E') return null;

        // Scanning starts at 12, after "RIFF", the size field and "WAVE"; the RIFF size field is
        // ignored and the array length bounds the walk.
        long dataLength = raw.Length; long pos = 12;
        // These defaults apply when no fmt chunk is found: mono, 22050 Hz, 16-bit, format tag 1.
        ushort channels = 1; uint sampleRate = 22050; ushort bits = 16; ushort wav_type = 1; ushort samples_per_block = 0; ushort extra_size = 320;
        byte[]? dataBytes = null;
        // Each chunk has a 4-byte id and a 4-byte size; the loop stops once a full header no
        // longer fits.
        while (pos + 8 <= dataLength) {
            int cp = (int)pos; string ct = System.Text.Encoding.ASCII.GetString(raw, cp, 4); uint cs = System.BitConverter.ToUInt32(raw, cp+4); pos += 8;
            long remaining = dataLength - pos;
            // An fmt chunk under 14 bytes or longer than the bytes left rejects the whole file.
            // Bits are read only from chunks of at least 16 bytes, and extra_size only for format
            // 49 chunks of at least 20 bytes.
            if (ct == "fmt ") { if (cs < 14 || cs > remaining) return null; int f = (int)pos; wav_type = System.BitConverter.ToUInt16(raw, f); channels = System.BitConverter.ToUInt16(raw, f+2); sampleRate = System.BitConverter.ToUInt32(raw, f+4); samples_per_block = System.BitConverter.ToUInt16(raw, f+12); if (cs >= 16) bits = System.BitConverter.ToUInt16(raw, f+14); if (wav_type == 49 && cs >= 20) extra_size = System.BitConverter.ToUInt16(raw, f+18); }
            else if (ct == "data") { uint n = cs > (uint)remaining ? (uint)remaining : cs; if (n > int.MaxValue) return null; dataBytes = new byte[(int)n]; System.Buffer.BlockCopy(raw, (int)pos, dataBytes, 0, (int)n); }
            // Walking stops after an overrunning chunk; odd sizes are padded, so a 3-byte chunk
            // advances pos by 4.
            if (cs > remaining) break; pos += cs; if ((cs & 1) == 1) pos++;
        }
        // For format tag 1, 8 bits selects 8-bit samples and any other width is labelled 16-bit;
        // Stereo is set only when channels is exactly 2.
        if (dataBytes == null) return null; if (wav_type == 1) return new AudioStreamWav { Data = dataBytes, Format = bits == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits, MixRate = (int)sampleRate, Stereo = channels == 2, LoopMode = AudioStreamWav.LoopModeEnum.Disabled };
        // For GSM, a zero samples_per_block becomes 65 before decoding; a null decoder result
        // makes the whole call return null.
        if (wav_type == 49) { if (samples_per_block == 0) samples_per_block = 65; byte[]? p = WindowsAcmDecoder.DecodeGsmToPcm(dataBytes, channels, sampleRate, samples_per_block, extra_size); if (p == null) return null; return new AudioStreamWav { Data = p, Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = (int)sampleRate, Stereo = channels == 2, LoopMode = AudioStreamWav.LoopModeEnum.Disabled }; }
        // Format tags other than 1 and 49 are rejected here.
        return null;
    }
    /// <summary>
    /// 按文件头识别一次性音效格式（MP3 / OGG / WAV）并返回对应的 AudioStream。
    /// </summary>
    public static AudioStream? DecodeOneShotBytes(byte[] raw)
    {
        // Four bytes are needed for the magic checks; shorter input returns null.
        if (raw is null || raw.Length < 4)
            return null;
        byte b0 = raw[0], b1 = raw[1], b2 = raw[2], b3 = raw[3];
        // MP3: frame sync (11 bits, 0xFF 0xE?) at the start, or ID3v2 header.
        if ((b0 == 0xFF && (b1 & 0xE0) == 0xE0) || (b0 == 0x49 && b1 == 0x44 && b2 == 0x33)) // "ID3"
        {
            return new AudioStreamMP3 { Data = raw, Loop = false };
        }
        // OGG: OggS magic at start
        if (b0 == 0x4F && b1 == 0x67 && b2 == 0x67 && b3 == 0x53) // "OggS"
        {
            // LoadFromBuffer can yield null, so Loop is turned off only on a real stream.
            var ogg = AudioStreamOggVorbis.LoadFromBuffer(raw);
            if (ogg is not null)
                ogg.Loop = false;
            return ogg;
        }
        // WAV: RIFF....WAVE....
        return DecodeWavBytes(raw);
    }
    public static AudioStreamWav? LoadWavBySha(string wavSha256)
    {
        if (string.IsNullOrWhiteSpace(wavSha256))
            return null;

        string normalized = wavSha256.Trim().ToLowerInvariant();
        byte[] raw;
        AudioStreamWav wav;
        lock (AudioGate)
        {
            // The first check is a fast path; the lock is released before the slower read and
            // decode.
            if (WavShaCache.TryGetValue(normalized, out AudioStreamWav? cached))
                return cached;
        }

        try
        {
            // Any exception from describing or reading the asset turns into null, and failures are
            // not cached, so the next call tries again.
            raw = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(normalized));
        }
        catch
        {
            return null;
        }

        if (raw is null || raw.Length == 0)
            return null;

        // Both PCM and GSM decodes produce AudioStreamWav, so this fails only when decoding
        // returned null.
        if (DecodeWavBytes(raw) is not AudioStreamWav decodedWav)
            return null;
        wav = decodedWav;

        lock (AudioGate)
        {
            // Another thread may have cached the same sha while this one was decoding; the entry
            // stored first is returned, so all callers share one instance.
            if (WavShaCache.TryGetValue(normalized, out AudioStreamWav? cached))
                return cached;

            WavShaCache[normalized] = wav;
            return wav;
        }
    }

    /// <summary>
    /// 装载技能音效流：<paramref name="relativeOrPackKey"/> 为规范化后的相对路径
    /// （如 <c>63/buff_050_12.wav</c>），经 ResourcePackRegistry.KeyFromAssetPath 转为包内 key；
    /// 结果（含不存在）按 key 缓存。
    /// </summary>
    public static bool TryLoadSkillSfxStream(string relativeOrPackKey, out bool existsInPack, out AudioStream? stream)
    {
        existsInPack = false;
        stream = null;
        if (string.IsNullOrWhiteSpace(relativeOrPackKey))
            return false;
        // 技能音效资源包的 key 即规范化相对路径，扩展名已包含在 key 里。
        string key = ResourcePackRegistry.KeyFromAssetPath(relativeOrPackKey.Trim().Replace('\\', '/'));
        if (string.IsNullOrEmpty(key))
            return false;
        byte[]? raw;
        lock (AudioGate)
        {
            if (SkillSfxCache.TryGetValue(key, out SkillSfxEntry cached))
            {
                existsInPack = cached.ExistsInPack;
                stream = cached.Stream;
                // A cached hit returns true only when a stream exists; a cached miss or failed
                // decode still reports its existsInPack value.
                return stream != null;
            }
        }
        raw = ResourcePackRegistry.Get("技能音效", key);
        if (raw is null)
        {
            // Files missing from the pack are cached, so later calls skip the pack lookup until
            // ClearCache.
            lock (AudioGate) { SkillSfxCache[key] = new SkillSfxEntry(false, null); }
            return false;
        }
        existsInPack = true;
        // existsInPack stays true even when decoding fails, which lets callers tell a broken file
        // from a missing one.
        stream = DecodeOneShotBytes(raw);
        lock (AudioGate)
        {
            // The result is cached even when it is null, so a failed decode is not retried; a
            // concurrent writer for the same key is overwritten.
            SkillSfxCache[key] = new SkillSfxEntry(true, stream);
        }
        return stream != null;
    }

    /// <summary>兼容旧调用：key 为资源包内相对路径；文件存在但解码失败时返回 null。</summary>
    public static AudioStream? LoadSkillSfxStream(string key)
    {
        // Missing and undecodable files both come back as null here.
        if (!TryLoadSkillSfxStream(key, out _, out AudioStream? s))
            return null;
        return s;
    }
    public static void ClearCache()
    {
        lock (AudioGate)
        {
            WavShaCache.Clear();
            SkillSfxCache.Clear();
        }

        // Called after the local lock is released, so the two clears do not happen as one atomic
        // step.
        OfficialFsbBank.ClearDecodedStreamCacheInternal();
    }

    public static (int LoadedBanks, int WavEntries, int SkillSfxEntries) GetCacheStats()
    {
        int wavEntries;
        int skillSfxEntries;
        // Both counts are read under one lock so they describe the same moment; the bank count is
        // read separately.
        lock (AudioGate)
        {
            wavEntries = WavShaCache.Count;
            skillSfxEntries = SkillSfxCache.Count;
        }

        return (OfficialFsbBank.GetLoadedBankCountInternal(), wavEntries, skillSfxEntries);
    }
}
