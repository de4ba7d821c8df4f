/*
 * Decodes single samples from FSB sound banks into Godot AudioStreamWav objects through a native
 * FMOD library loaded at runtime. Bank bytes come from the resource pack registry, are written to
 * a cache directory under a content-hash file name, and that file is opened by the native decoder.
 * Banks opened through Load stay in a static table keyed by path, and each one keeps its decoded
 * streams keyed by sample index and loop flag. The one-shot decode paths reuse a loaded bank when
 * there is one; otherwise they open a temporary handle and release it afterwards. Every native
 * call and every access to the shared tables happens under one lock.
 */
using System.Runtime.InteropServices;
using Godot;
namespace Lordemex.Client.Battle.Visual;

/// <summary>官方 FSB4 声音包只读桥接；只解码已定义样本，不替换或重排原始包。</summary>
public sealed class OfficialFsbBank
{
    /// <summary>
    /// One lock serializes all native decoder calls, the Banks table and every bank's _decoded
    /// cache.
    /// </summary>
    private static readonly object FmodGate = new();
    /// <summary>
    /// Load is the only method that adds entries. ClearDecodedStreamCacheInternal empties their
    /// stream caches but keeps the banks and their open handles.
    /// </summary>
    private static readonly Dictionary<string, OfficialFsbBank> Banks = new();
    private static string _audioBankCacheDirectory;
    private static string _prewarmedDllPath;
    /// <summary>
    /// Native sound handle returned by CreateSound. Handles held in Banks stay open; handles of
    /// one-shot instances are released in DecodePcmOnceCore.
    /// </summary>
    private readonly IntPtr _bank;
    private readonly string _path;
    /// <summary>
    /// The loop flag is part of the key because it changes LoopMode and LoopEnd in the built
    /// stream, so one sample can be cached twice.
    /// </summary>
    private readonly Dictionary<(int, bool), AudioStreamWav> _decoded = new();

    /// <summary>
    /// The static constructor runs on first access to any member. If it throws, later accesses
    /// raise TypeInitializationException for the rest of the process.
    /// </summary>
    private static class FsbDecoder
    {
        private static readonly IntPtr Library;
        internal static readonly IntPtr System;
        internal static readonly CreateSoundDelegate CreateSound;
        internal static readonly SubSoundDelegate GetSubSound;
        internal static readonly FormatDelegate GetFormat;
        internal static readonly LengthDelegate GetLength;
        internal static readonly DefaultsDelegate GetDefaults;
        internal static readonly LockDelegate Lock;
        internal static readonly UnlockDelegate Unlock;
        internal static readonly ReleaseDelegate Release;

        static FsbDecoder()
        {
            // If no DLL candidate exists, PrewarmDllPath still returns the project path, so this
            // load throws and names that path.
            Library = NativeLibrary.Load(PrewarmDllPath());
            Check(Function<CreateDelegate>("FMOD_System_Create")(out System), "初始化FSB解码器");
            Check(Function<VersionDelegate>("FMOD_System_GetVersion")(System, out var version), "读取解码器版本");
            // Any decoder that reports a different version is rejected before the output mode is
            // set.
            if (version != 0x00044464) throw new NotSupportedException("FSB解码库版本不匹配");
            Check(Function<OutputDelegate>("FMOD_System_SetOutput")(System, 2), "设置解码模式");
            Check(Function<InitDelegate>("FMOD_System_Init")(System, 1, 0, IntPtr.Zero), "初始化解码模式");
            CreateSound = Function<CreateSoundDelegate>("FMOD_System_CreateSound");
            GetSubSound = Function<SubSoundDelegate>("FMOD_Sound_GetSubSound");
            GetFormat = Function<FormatDelegate>("FMOD_Sound_GetFormat");
            GetLength = Function<LengthDelegate>("FMOD_Sound_GetLength");
            GetDefaults = Function<DefaultsDelegate>("FMOD_Sound_GetDefaults");
            Lock = Function<LockDelegate>("FMOD_Sound_Lock");
            Unlock = Function<UnlockDelegate>("FMOD_Sound_Unlock");
            Release = Function<ReleaseDelegate>("FMOD_Sound_Release");
        }
        /// <summary>
        /// NativeLibrary.GetExport throws when the symbol is absent, so a missing export fails the
        /// whole static initialization.
        /// </summary>
        private static T Function<T>(string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library, name));
        /// <summary>
        /// Any nonzero result counts as a failure. The exception names the operation and carries
        /// the raw code.
        /// </summary>
        internal static void Check(int result, string operation)
        {
            if (result != 0) throw new InvalidDataException($"{operation}失败：FMOD_RESULT={result}");
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateDelegate(out IntPtr system);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int CreateSoundDelegate(IntPtr system, [MarshalAs(UnmanagedType.LPStr)] string path, uint mode, IntPtr info, out IntPtr sound);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int DefaultsDelegate(IntPtr sound, out float frequency, out float volume, out float pan, out int priority);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FormatDelegate(IntPtr sound, out int type, out int format, out int channels, out int bits);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitDelegate(IntPtr system, int channels, uint flags, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int LengthDelegate(IntPtr sound, out uint length, uint unit);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int LockDelegate(IntPtr sound, uint offset, uint length, out IntPtr first, out IntPtr second, out uint firstSize, out uint secondSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OutputDelegate(IntPtr system, int output);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int ReleaseDelegate(IntPtr sound);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int SubSoundDelegate(IntPtr bank, int index, out IntPtr sound);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int UnlockDelegate(IntPtr sound, IntPtr first, IntPtr second, uint firstSize, uint secondSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VersionDelegate(IntPtr system, out uint version);
    }

    /// <summary>
    /// Resolves the cache directory and the DLL path, which call Godot APIs, ahead of time. Work
    /// started later through Task.Run then only reads the cached strings.
    /// </summary>
    internal static void EnsureInitializedOnMainThread()
    {
        GetOrInitCacheDirectory();
        PrewarmDllPath();
    }

    internal static string PrewarmDllPath()
    {
        // Lock-free on purpose: racing callers may each resolve the path, and the last
        // Volatile.Write wins.
        var cached = System.Threading.Volatile.Read(ref _prewarmedDllPath);
        if (!string.IsNullOrEmpty(cached)) return cached;
        var resolved = ResolveFmodDllPath();
        System.Threading.Volatile.Write(ref _prewarmedDllPath, resolved);
        return resolved;
    }

    /// <summary>
    /// Candidates are tried in order: project native/audio folder, project root, executable folder,
    /// AppContext base folder. The first existing file wins.
    /// </summary>
    private static string ResolveFmodDllPath()
    {
        string exeDir = null;
        // Any failure of the Godot executable path query falls back to AppContext.BaseDirectory.
        try { exeDir = System.IO.Path.GetDirectoryName(Godot.OS.GetExecutablePath()); } catch { }
        if (exeDir is null) exeDir = System.AppContext.BaseDirectory;

        var projectPath = System.IO.Path.Combine(AssetPaths.Root, "client/native/audio/fmodex64.dll");
        var legacyProjectPath = System.IO.Path.Combine(AssetPaths.Root, "fmodex64.dll");
        var exePath = System.IO.Path.Combine(exeDir, "fmodex64.dll");
        var baseDirPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "fmodex64.dll");
        foreach (var candidate in new[] { projectPath, legacyProjectPath, exePath, baseDirPath })
            if (System.IO.File.Exists(candidate)) return candidate;
        return projectPath;
    }

    /// <summary>
    /// Uses double-checked initialization: a volatile fast path, then a recheck under FmodGate, so
    /// the directory is chosen and created once.
    /// </summary>
    private static string GetOrInitCacheDirectory()
    {
        var cached = System.Threading.Volatile.Read(ref _audioBankCacheDirectory);
        if (!string.IsNullOrEmpty(cached)) return cached;

        lock (FmodGate)
        {
            if (!string.IsNullOrEmpty(_audioBankCacheDirectory)) return _audioBankCacheDirectory;
            string dir;
            try { dir = ProjectSettings.GlobalizePath("user://official_audio_banks"); }
            catch { dir = System.IO.Path.Combine(AssetPaths.Root, "client/cache/official_audio_banks"); }
            // A blank globalized path gets the same project-relative fallback as an exception.
            if (string.IsNullOrWhiteSpace(dir))
                dir = System.IO.Path.Combine(AssetPaths.Root, "client/cache/official_audio_banks");
            System.IO.Directory.CreateDirectory(dir);
            System.Threading.Volatile.Write(ref _audioBankCacheDirectory, dir);
            return dir;
        }
    }

    /// <summary>
    /// Returns one shared instance per exact path string. Reading and opening happen inside the
    /// lock, so a concurrent caller for the same path waits rather than opening a second handle.
    /// </summary>
    internal static OfficialFsbBank Load(string path)
    {
        EnsureInitializedOnMainThread();
        lock (FmodGate)
        {
            if (Banks.TryGetValue(path, out var bank)) return bank;
            bank = new OfficialFsbBank(path, ReadBankBytes(path));
            Banks.Add(path, bank);
            return bank;
        }
    }

    /// <summary>
    /// Writes the bytes to their hash-named cache file first, then opens that file through the
    /// string constructor.
    /// </summary>
    private OfficialFsbBank(string path, byte[] bytes) : this(path, EnsureCachedBankFile(GetOrInitCacheDirectory(), bytes)) { }
    private OfficialFsbBank(string path, string cachedBank)
    {
        _path = path;
        // If CreateSound fails, Check throws, the constructor aborts, and Load never adds the
        // bank.
        FsbDecoder.Check(FsbDecoder.CreateSound(FsbDecoder.System, cachedBank, 0, IntPtr.Zero, out _bank), "读取原始FSB");
        GameLog.I($"[OfficialFSB.LOAD] path={path} decoder=FMOD-4.44.64 raw_bank_cache={cachedBank}");
    }
    /// <summary>
    /// Every caller gets the same cached AudioStreamWav for a given (index, loop).
    /// </summary>
    internal AudioStreamWav GetStream(int index, bool loop = false)
    {
        lock (FmodGate)
        {
            var key = (index, loop);
            if (_decoded.TryGetValue(key, out var cached))
                return cached;

            // DecodeSamplePcmLocked returns null only on cancellation, which
            // CancellationToken.None never signals.
            var decoded = DecodeSamplePcmLocked(index, loop, System.Threading.CancellationToken.None)
                ?? throw new OperationCanceledException("FSB 解码已取消");
            var result = decoded.ToAudioStream();
            _decoded.Add(key, result);
            return result;
        }
    }

    /// <summary>
    /// Only the decoded streams are dropped; the next GetStream decodes again from the still-open
    /// bank handle.
    /// </summary>
    internal static void ClearDecodedStreamCacheInternal()
    {
        lock (FmodGate)
            foreach (var bank in Banks.Values)
                bank._decoded.Clear();
    }

    internal static int GetLoadedBankCountInternal()
    {
        lock (FmodGate)
            return Banks.Count;
    }

    /// <summary>
    /// Pcm holds interleaved 16-bit samples, and Frames counts sample frames. For example, Loop
    /// with Frames 44100 gives LoopEnd 44100, while a non-looping sample gives 0.
    /// </summary>
    public readonly record struct DecodedPcm(byte[] Pcm, int MixRate, bool Stereo, uint Frames, bool Loop)
    {
        public AudioStreamWav ToAudioStream() => new()
        {
            Data = Pcm, Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = MixRate,
            Stereo = Stereo, LoopMode = Loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
            LoopBegin = 0, LoopEnd = Loop ? (int)Frames : 0,
        };
    }

    /// <summary>
    /// Arguments are checked on the calling thread, so bad input throws synchronously rather than
    /// faulting the task. An already-canceled token yields a completed task holding null.
    /// </summary>
    internal static Task<DecodedPcm?> DecodePcmOnceAsync(string path, int index, bool loop = false, System.Threading.CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("官服声音路径不能为空", nameof(path));
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), "样本索引不能为负");
        if (ct.IsCancellationRequested) return Task.FromResult<DecodedPcm?>(null);
        EnsureInitializedOnMainThread();
        return Task.Run(() => DecodePcmOnceCore(path, index, loop, ct));
    }

    /// <summary>
    /// A null result, which comes only from cancellation, is turned into
    /// OperationCanceledException.
    /// </summary>
    internal static async Task<AudioStreamWav> DecodeStreamOnceAsync(string path, int index, bool loop = false, System.Threading.CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var decoded = await DecodePcmOnceAsync(path, index, loop, ct);
        ct.ThrowIfCancellationRequested();
        if (decoded is null) throw new OperationCanceledException(ct);
        return decoded.Value.ToAudioStream();
    }

    /// <summary>
    /// Runs the one-shot decode synchronously on the calling thread.
    /// </summary>
    internal static AudioStreamWav DecodeStreamOnce(string path, int index, bool loop = false)
    {
        var decoded = DecodePcmOnceCore(path, index, loop, System.Threading.CancellationToken.None)
            ?? throw new OperationCanceledException("FSB 解码已取消");
        return decoded.ToAudioStream();
    }

    /// <summary>
    /// The lock is taken twice so that reading the bank and writing the cache file happen without
    /// holding FmodGate. The second check catches a bank that Load registered in the meantime.
    /// Cancellation between steps returns null and never throws.
    /// </summary>
    private static DecodedPcm? DecodePcmOnceCore(string path, int index, bool loop, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("官服声音路径不能为空", nameof(path));
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), "样本索引不能为负");
        if (ct.IsCancellationRequested) return null;
        var cacheDir = GetOrInitCacheDirectory();
        PrewarmDllPath();
        lock (FmodGate)
        {
            if (ct.IsCancellationRequested) return null;
            if (Banks.TryGetValue(path, out var loaded)) return loaded.DecodeSamplePcmLocked(index, loop, ct);
        }
        if (ct.IsCancellationRequested) return null;
        var bytes = ReadBankBytes(path);
        if (ct.IsCancellationRequested) return null;
        var cachedBank = EnsureCachedBankFile(cacheDir, bytes);
        if (ct.IsCancellationRequested) return null;
        lock (FmodGate)
        {
            if (ct.IsCancellationRequested) return null;
            if (Banks.TryGetValue(path, out var loaded)) return loaded.DecodeSamplePcmLocked(index, loop, ct);
            // This instance is never added to Banks. Its handle is released in the finally block,
            // so one-shot decodes do not grow the table.
            var fresh = new OfficialFsbBank(path, cachedBank);
            try
            {
                if (ct.IsCancellationRequested) return null;
                return fresh.DecodeSamplePcmLocked(index, loop, ct);
            }
            finally { FsbDecoder.Check(FsbDecoder.Release(fresh._bank), "释放FSB句柄"); }
        }
    }

    /// <summary>
    /// The caller must hold FmodGate. Every step after GetSubSound uses the sub-sound handle of the
    /// requested index.
    /// </summary>
    private DecodedPcm? DecodeSamplePcmLocked(int index, bool loop, System.Threading.CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return null;
        FsbDecoder.Check(FsbDecoder.GetSubSound(_bank, index, out var sound), "读取样本索引");
        if (ct.IsCancellationRequested) return null;
        // By position, the local named type receives the delegate's format output and the local
        // named format receives its bits output. Only 16-bit data in that one format with one or
        // two channels passes, which matches Format16Bits in ToAudioStream.
        FsbDecoder.Check(FsbDecoder.GetFormat(sound, out _, out var type, out var channels, out var format), "读取解码格式");
        if (type != 2 || format != 16 || channels is < 1 or > 2)
            throw new NotSupportedException($"官服声音输出格式未接入：{type}/{format}/{channels}");
        FsbDecoder.Check(FsbDecoder.GetLength(sound, out var frames, 2), "读取PCM帧数");
        FsbDecoder.Check(FsbDecoder.GetDefaults(sound, out var rate, out _, out _, out _), "读取采样率");
        if (ct.IsCancellationRequested) return null;
        // Two bytes per 16-bit sample, for example 22050 stereo frames × 2 × 2 = 88200 bytes.
        // checked throws OverflowException if the uint product wraps.
        var totalBytes = checked(frames * (uint)channels * 2);
        // The locked region may come back in two parts, so the second part is copied directly
        // after the first.
        FsbDecoder.Check(FsbDecoder.Lock(sound, 0, totalBytes, out var first, out var second, out var firstSize, out var secondSize), "读取解码PCM");
        byte[] pcm;
        try
        {
            if (ct.IsCancellationRequested) return null;
            // If firstSize plus secondSize is less than totalBytes, the remaining bytes stay zero.
            pcm = new byte[(int)totalBytes];
            Marshal.Copy(first, pcm, 0, (int)firstSize);
            if (secondSize > 0) Marshal.Copy(second, pcm, (int)firstSize, (int)secondSize);
        }
        finally { FsbDecoder.Check(FsbDecoder.Unlock(sound, first, second, firstSize, secondSize), "释放PCM读取区域"); }
        GameLog.I($"[OfficialFSB.DECODE] bank={_path} sample={index} frames={frames} channels={channels} rate={rate} loop={loop}");
        // The float default frequency is truncated to int, for example 44100.0 becomes 44100.
        return new DecodedPcm(pcm, (int)rate, channels == 2, frames, loop);
    }

    /// <summary>
    /// Looks the bank up in the named resource pack by a key derived from the asset path. A null
    /// result becomes FileNotFoundException.
    /// </summary>
    private static byte[] ReadBankBytes(string path)
        => ResourcePackRegistry.Get("技能音效", ResourcePackRegistry.KeyFromAssetPath(path))
            ?? throw new System.IO.FileNotFoundException("官服原始声音包缺失：" + path);

    /// <summary>
    /// The file is named by the SHA-256 of its contents, so identical banks share one file. Writing
    /// to a unique temp file and then moving it means a partial file never appears under the final
    /// name. An IOException is ignored when another writer already created the target, and the temp
    /// file is deleted afterwards.
    /// </summary>
    private static string EnsureCachedBankFile(string cacheDirectory, byte[] bytes)
    {
        System.IO.Directory.CreateDirectory(cacheDirectory);
        var path = System.IO.Path.Combine(cacheDirectory, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) + ".fsb");
        if (!System.IO.File.Exists(path))
        {
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { System.IO.File.WriteAllBytes(temporaryPath, bytes); System.IO.File.Move(temporaryPath, path); }
            catch (System.IO.IOException) when (System.IO.File.Exists(path)) { }
            finally { try { if (System.IO.File.Exists(temporaryPath)) System.IO.File.Delete(temporaryPath); } catch { } }
        }
        return path;
    }
}
