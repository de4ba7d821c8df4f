/*
 * Keeps downloadable catalog data (a hash plus named text blobs per key) on disk as one
 * authenticated, AES-GCM-encrypted MXRD envelope per key, and treats any unreadable, expired or
 * tampered file as a cache miss by deleting it. Load and Save first run the legacy-file cleanup
 * once per process, then resolve the cache directory and derive a per-key AES key. That key comes
 * from a random 32-byte master key kept in a keystore file beside the cache files, wrapped with
 * DPAPI on Windows when possible. The cache directory, master key and Godot readiness are kept in
 * static fields, so the first resolution decides where later calls read and write. Logging is
 * skipped until Godot's native layer reports it is initialized.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Godot;
using Environment = System.Environment;
using FileAccess = System.IO.FileAccess;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;

namespace DORSAREN.Net;

/// <summary>
/// <para><b>静态目录可信域(catalog trust domain)</b> · 效果特效目录 / 关卡音效目录 · 掉线恢复</para>
/// <para>【安全边界】仅用于<b>可重新下载的目录数据</b>。禁止缓存战斗真相、余额、师门、流水、令牌等任何“可执行或可变”数据.</para>
/// <para>【威胁模型】用户态“逗你玩”可改 user:// 下任意文件 · 设备伪装 · 重烧 catalog manifest hash。
/// 本层目标：① 防止改一个字符串就串改装目录(改发 MXRD 信封加密 + GCM 鉴权失败丢弃)
/// ② 强制每次查询 S 侧 manifest hash 与本地 hash 一致(catalog_version_router)
/// ③ MXRD 明文头最小化暴露(仅魔数/版本/两条时间戳, 实际数据在密文里)。本地明文 SHA256/火种不随文件落盘。
/// 真正防篡改源头仍是 <c>StaticCatalogClient</c> 的发货公钥验签 + <c>catalog_version_router</c> S 侧真值。
/// 任意单文件: 32B 主钥经 user://cache/.catalog_keystore (Windows 上优先 DPAPI 当前用户范围包裹)
/// 派生·HKDF(info="MXY-SBC-V1") → 每次写随机 12B nonce 的 AES-256-GCM; GCM 密文+16B 鉴权标签。
/// 信封: MAGIC(4 "MXRD") · VER(1 0x01) · CachedTicks(8 int64LE) · ExpiresTicks(8 int64LE)
///       · NONCE(12) · TAG(16 GCM tag) · BODY(N)。AAD = "static_catalog|key|cachedTicks|expiresTicks"
/// (绑定 key + 时间戳, 防同 key 内跨条目重放, 防 .mxrd 换名串用)
/// <para>磁盘路径: user://cache/catalog_&lt;key&gt;.mxrd · 目录对玩家普通 Godot 工具不可读(仍为开放文件系统边界)</para>
/// </summary>
public static class StaticBlobCache
{
    /// <summary>老缓存一律视为 miss 并清理: 禁止同一份片段既可从 JSON 读, 又可从 MXRD 读(防串改长存)。</summary>
    private const byte EnvelopeVersion = 1;
    /// <summary>
    /// Each Save stamps expiry as save time plus this span; an entry saved at tick T is rejected by
    /// TryDecryptEnvelope from tick T + 7 days onward.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);
    private static readonly byte[] EnvelopeMagic = "MXRD"u8.ToArray();
    private static readonly byte[] KeystoreMagic = "MXK1"u8.ToArray();
    private static readonly byte[] HkdfInfo = "MXY-SBC-V1"u8.ToArray();
    /// <summary>
    /// 49 bytes in total, at these offsets: magic 0..4, version 4, cached ticks 5..13, expiry ticks
    /// 13..21, nonce 21..33, tag 33..49; the ciphertext starts at 49.
    /// </summary>
    private const int EnvelopeHeaderSize = 4 + 1 + 8 + 8 + 12 + 16;
    /// <summary>
    /// The keystore file is magic (4) + one flag byte + payload; with this flag the payload must be
    /// exactly the 32 raw key bytes.
    /// </summary>
    private const byte KeystoreFlagRaw = 0;
    /// <summary>
    /// With this flag the payload is a DPAPI blob, which only unwraps on Windows.
    /// </summary>
    private const byte KeystoreFlagDpapi = 1;
    private const int MasterKeyBytes = 32;

    /// <summary>
    /// The cached master key is valid only for the directory it was loaded from; a different
    /// resolved directory forces a fresh keystore read or creation there. Both fields are only
    /// touched under KeyGate.
    /// </summary>
    private static string? _cachedKeystoreDir;
    private static byte[]? _cachedMasterKey;
    private static readonly object KeyGate = new();
    /// <summary>缓存根目录·懒解析·解析后常驻(添加期热路径零文件 IO·铸模核心)。热路径不得改 <see cref="OverrideCacheDirectory"/> 再依赖 Resolve(须先设置)。</summary>
    private static string? _cacheDirectory;
    /// <summary>
    /// Guards first-time resolution of _cacheDirectory; the override path never takes it.
    /// </summary>
    private static readonly object CacheDirGate = new();
    /// <summary>
    /// 0 until the first Load or Save claims the cleanup through Interlocked.Exchange; it is never
    /// reset.
    /// </summary>
    private static int _legacyCleaned;
    /// <summary>GodotSharp 原生 API 不可跨线程调用 · 后台写盘线程须走纯 .NET 回退路径避免 "not initialized" 断线。
    /// <para>【性能】<see cref="Godot.OS.GetUserDataDir"/> 每次经 P/Invoke 原生调用·此处改读 runtimeinit 的 <c>initialized</c> 字段(纯 .NET 缓存)·结果再缓存常量。</para></summary>
    private static bool _godotNativeReady;
    /// <summary>
    /// Set after the first reflection lookup even when the field is not found, so a missing field
    /// makes readiness permanently false without retrying the lookup.
    /// </summary>
    private static bool _godotInitializedFieldResolved;
    private static System.Reflection.FieldInfo? _godotInitializedField;
    /// <summary>
    /// 显式指定缓存根目录(非空时优先于 user://cache·每次解析都会重新创建该目录)。
    /// </summary>
    public static string? OverrideCacheDirectory { get; set; }

    /// <summary>
    /// The JSON shape inside the envelope: {"hash": ..., "blobs": {name: text}}. Load only returns
    /// entries with a non-empty hash and at least one blob.
    /// </summary>
    public sealed class Entry
    {
        [JsonPropertyName("hash")]
        public string? Hash { get; set; }

        [JsonPropertyName("blobs")]
        public Dictionary<string, string> Blobs { get; set; } = new();

        /// <summary>
        /// A missing name yields null, and Load treats null and empty text the same way.
        /// </summary>
        public string? Blob(string name) => Blobs.TryGetValue(name, out string? v) ? v : null;
    }

    /// <summary>
    /// An override skips caching entirely, so its full path is computed and the directory is
    /// created on every call. Otherwise the first resolved directory is stored and reused for the
    /// process lifetime, through a double-checked lock.
    /// </summary>
    private static string ResolveCacheDirectory()
    {
        if (!string.IsNullOrWhiteSpace(OverrideCacheDirectory))
        {
            string dir = Path.GetFullPath(OverrideCacheDirectory.Trim());
            Directory.CreateDirectory(dir);
            return dir;
        }

        string? cached = Volatile.Read(ref _cacheDirectory);
        if (!string.IsNullOrEmpty(cached)) { return cached; }

        lock (CacheDirGate)
        {
            cached = _cacheDirectory;
            if (!string.IsNullOrEmpty(cached)) { return cached; }
            string dir;
            if (IsGodotNativeReady())
            {
                try { dir = ProjectSettings.GlobalizePath("user://cache"); }
                catch { dir = FallbackLocalCacheDir(); }
            }
            else
            {
                // Used when Godot's native layer is not yet initialized, for example on a
                // background thread during startup.
                dir = FallbackLocalCacheDir();
            }

            Directory.CreateDirectory(dir);
            // The directory is created before it is published, so readers of the fast path never
            // see a path that does not exist yet.
            Volatile.Write(ref _cacheDirectory, dir);
            return dir;
        }
    }

    private static string FallbackLocalCacheDir()
    {
        // For example <LocalApplicationData>/DORSAREN/cache.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORSAREN", "cache");
    }

    /// <summary>仅 catalog_*.mxrd(effect_visual/mapsound 旧名已由 <see cref="CleanupLegacyPlaintextFiles"/> 清走·绝不再构造 TryDelete 去查一遍)。</summary>
    private static string EncryptedDiskPath(string key)
    {
        // The file name uses the sanitized key, but the AAD uses the raw key. So two keys that
        // sanitize alike, such as "a.b" and "a_b", share one file, and a read under the other key
        // fails GCM and deletes it.
        return Path.Combine(ResolveCacheDirectory(), $"catalog_{SanitizeKey(key)}.mxrd");
    }

    /// <summary>遗留明文缓存路径 catalog_*.json(仅用于清理)。</summary>
    private static string LegacyPlaintextPath(string key)
    {
        return Path.Combine(ResolveCacheDirectory(), $"catalog_{SanitizeKey(key)}.json");
    }

    /// <summary>
    /// Keeps Unicode letters, digits, '-' and '_', and replaces everything else with '_', one char
    /// for one char: "map/sound.v2" becomes "map_sound_v2".
    /// </summary>
    private static string SanitizeKey(string key)
    {
        StringBuilder sb = new(key.Length);
        foreach (char c in key)
        {
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Runs three passes and returns how many files were actually deleted; an exception stops the
    /// remaining passes, is logged, and the count reached so far is returned.
    /// </summary>
    public static int CleanupLegacyPlaintextFiles()
    {
        int n = 0;
        try
        {
            // 本目录名规矩仅 user://cache/catalog_*.json|.mxrd·先删全部遗留 .json 明文。
            string dir = ResolveCacheDirectory();
            if (!Directory.Exists(dir)) { return 0; }

            foreach (string f in Directory.EnumerateFiles(dir, "catalog_*.json", SearchOption.TopDirectoryOnly))
            {
                if (TryDeleteFileQuietly(f)) { n++; }
            }

            // Deletes catalog_effect_visual.mxrd and catalog_mapsound.mxrd if present; a missing
            // file counts as nothing deleted.
            foreach (string legacy in new[] { "effect_visual", "mapsound" })
            {
                // 旧目录名的 .mxrd 缓存一律删除(缓存 miss 也幂等)
                if (TryDeleteFileQuietly(EncryptedDiskPath(legacy)))
                {
                    n++;
                }
            }

            // *.mxrd 逐个读 5 字节头·魔数或版本不符的删除。
            foreach (string f in Directory.EnumerateFiles(dir, "catalog_*.mxrd", SearchOption.TopDirectoryOnly))
            {
                // Only magic and version are checked here; expiry and authentication are left to
                // TryDecryptEnvelope on Load.
                if (!HasValidMxrdMagic(f))
                {
                    if (TryDeleteFileQuietly(f)) { n++; }
                }
            }

            if (n > 0)
            {
                LogI($"[StaticBlobCache] 已清理遗留明文或无效静态目录缓存 {n} 个");
            }
        }
        catch (Exception ex)
        {
            LogE("[StaticBlobCache] 清理旧缓存异常: " + ex.Message);
        }

        return n;
    }

    private static void EnsureLegacyCleanedOnce()
    {
        // Only the first caller runs the cleanup; concurrent callers return at once, possibly
        // before that cleanup has finished.
        if (Interlocked.Exchange(ref _legacyCleaned, 1) != 0) { return; }
        CleanupLegacyPlaintextFiles();
    }

    /// <summary>
    /// Steps run in this order: one-time cleanup, removal of this key's JSON file, existence check,
    /// decrypt, deserialize, required-blob check. Each failure deletes the .mxrd file and returns
    /// null, so a bad file is never read twice.
    /// </summary>
    public static Entry? Load(string key, params string[] requiredBlobs)
    {
        if (string.IsNullOrWhiteSpace(key)) { return null; }

        EnsureLegacyCleanedOnce();
        // 无论磁盘是否存在, 只要逻辑名是老路子就清掉(管理员已知 JSON 型缓存 = 拉新一次而已)
        TryDeleteFileQuietly(LegacyPlaintextPath(key));

        string path = EncryptedDiskPath(key);
        try
        {
            if (!File.Exists(path))
            {
                LogD($"[StaticBlobCache:{key}] 无本地 MXRD 缓存 · 将全量拉取");
                return null;
            }

            byte[] env = File.ReadAllBytes(path);
            if (!TryDecryptEnvelope(key, env, out byte[] plain, out string? failReason))
            {
                TryDeleteFileQuietly(path);
                LogW($"[StaticBlobCache:{key}] 本地 MXRD 缓存无效({failReason}) · 已删除并将重拉");
                return null;
            }

            Entry? entry = JsonSerializer.Deserialize<Entry>(plain);
            // A decrypted entry with no hash or no blobs is treated the same as a missing file.
            if (entry is null || string.IsNullOrEmpty(entry.Hash) || entry.Blobs.Count == 0)
            {
                TryDeleteFileQuietly(path);
                LogD($"[StaticBlobCache:{key}] 解密后缓存不完整 · 已清理并当无缓存");
                return null;
            }

            // With no requiredBlobs nothing is checked here; a required name mapped to an empty
            // string counts as missing.
            foreach (string name in requiredBlobs)
            {
                if (string.IsNullOrEmpty(entry.Blob(name)))
                {
                    TryDeleteFileQuietly(path);
                    LogE($"[StaticBlobCache:{key}] 必需片段为空 {name} · 已删除并请求全量");
                    return null;
                }
            }

            LogD($"[StaticBlobCache:{key}] MXRD 命中 · hash={Short(entry.Hash)} · blobs={entry.Blobs.Count}");
            return entry;
        }
        catch (Exception ex)
        {
            TryDeleteFileQuietly(path);
            LogE($"[StaticBlobCache:{key}] 读 MXRD 缓存异常 · {ex.GetType().Name}: {ex.Message} · 已删除并当无缓存");
            return null;
        }
    }

    /// <summary>
    /// Invalid arguments return silently without touching disk. Every successful Save replaces the
    /// whole file and restarts the 7-day expiry, and any failure (including keystore creation) is
    /// logged rather than thrown.
    /// </summary>
    public static void Save(string key, string hash, Dictionary<string, string> blobs)
    {
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrEmpty(hash) || blobs is null || blobs.Count == 0) { return; }

        EnsureLegacyCleanedOnce();
        TryDeleteFileQuietly(LegacyPlaintextPath(key));

        try
        {
            string path = EncryptedDiskPath(key);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Entry { Hash = hash, Blobs = blobs });
            byte[] envelope = EncryptEnvelope(key, plain);
            // Write-then-rename means a concurrent Load sees either the old envelope or the new
            // one.
            AtomicWriteBytes(path, envelope);
            LogD($"[StaticBlobCache:{key}] MXRD 写盘 · hash={Short(hash)} · blobs={blobs.Count} · bytes={envelope.Length}");
        }
        catch (Exception ex)
        {
            LogE($"[StaticBlobCache:{key}] 写 MXRD 缓存异常 · {ex.GetType().Name}: {ex.Message}(不致命 · 下次重拉)");
        }
    }

    /// <summary>
    /// Unlike Load and Save, this does not trigger the one-time legacy cleanup.
    /// </summary>
    public static void Delete(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) { return; }

        TryDeleteFileQuietly(LegacyPlaintextPath(key));
        TryDeleteFileQuietly(EncryptedDiskPath(key));
    }

    private static byte[] EncryptEnvelope(string keyName, byte[] plaintext)
    {
        long cachedTicks = DateTime.UtcNow.Ticks;
        long expireTicks = cachedTicks + CacheTtl.Ticks;
        // Header plus ciphertext of the same length as the plaintext: 1000 plaintext bytes give a
        // 1049-byte envelope.
        byte[] envelope = new byte[EnvelopeHeaderSize + plaintext.Length];
        Span<byte> hdr = envelope;
        EnvelopeMagic.CopyTo(hdr[..4]);
        hdr[4] = EnvelopeVersion;
        BinaryPrimitives.WriteInt64LittleEndian(hdr[5..13], cachedTicks);
        BinaryPrimitives.WriteInt64LittleEndian(hdr[13..21], expireTicks);
        // nonce, tag and body are slices of the envelope itself, so Encrypt writes the tag and
        // ciphertext straight into the output buffer.
        Span<byte> nonce = hdr[21..33];
        // A fresh random nonce per write keeps repeated saves under the same derived key from
        // reusing a nonce.
        RandomNumberGenerator.Fill(nonce);
        Span<byte> tag = hdr[33..49];
        Span<byte> body = hdr[49..(49 + plaintext.Length)];

        // The timestamps go into the AAD, so editing either header timestamp makes decryption fail
        // authentication.
        byte[] aad = BuildEnvelopeAad(keyName, cachedTicks, expireTicks);
        byte[] aesKey = DeriveCatalogAesKey(keyName);
        try
        {
            using AesGcm gcm = new(aesKey, tag.Length);
            gcm.Encrypt(nonce, plaintext, body, tag, aad);
        }
        finally
        {
            // Only the derived per-key AES key is wiped; the master key stays cached in
            // _cachedMasterKey.
            CryptographicOperations.ZeroMemory(aesKey);
        }

        return envelope;
    }

    /// <summary>
    /// Checks run cheapest first: length, magic, version, expiry, then GCM. failureReason is a
    /// short code for the log. An envelope of exactly 49 bytes has an empty ciphertext and passes
    /// only if the tag matches an empty plaintext.
    /// </summary>
    private static bool TryDecryptEnvelope(string keyName, byte[] envelope, out byte[] plaintext, out string? failureReason)
    {
        plaintext = Array.Empty<byte>();
        if (envelope.Length < EnvelopeHeaderSize)
        {
            failureReason = "header_too_short";
            return false;
        }

        ReadOnlySpan<byte> hdr = envelope;
        if (!hdr[..4].SequenceEqual(EnvelopeMagic)) { failureReason = "bad_magic"; return false; }
        if (hdr[4] != EnvelopeVersion) { failureReason = $"unsupported_version_{hdr[4]}"; return false; }

        long cachedTicks = BinaryPrimitives.ReadInt64LittleEndian(hdr[5..13]);
        long expireTicks = BinaryPrimitives.ReadInt64LittleEndian(hdr[13..21]);
        // Uses the header timestamps before authentication, but since they are bound into the AAD,
        // a forged expiry still fails at Decrypt.
        if (expireTicks <= cachedTicks || DateTime.UtcNow.Ticks >= expireTicks)
        {
            failureReason = "expired";
            return false;
        }

        ReadOnlySpan<byte> nonce = hdr[21..33];
        ReadOnlySpan<byte> tag = hdr[33..49];
        ReadOnlySpan<byte> cipher = hdr[49..];
        byte[] aad = BuildEnvelopeAad(keyName, cachedTicks, expireTicks);
        byte[] plainOut = new byte[cipher.Length];
        byte[] aesKey = DeriveCatalogAesKey(keyName);
        try
        {
            using AesGcm gcm = new(aesKey, tag.Length);
            // Throws CryptographicException on a wrong tag, key, AAD or nonce; the catch below
            // maps all of them to gcm_auth_failed.
            gcm.Decrypt(nonce, cipher, tag, plainOut, aad);
            plaintext = plainOut;
            failureReason = string.Empty;
            return true;
        }
        catch (CryptographicException)
        {
            failureReason = "gcm_auth_failed";
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    private static byte[] BuildEnvelopeAad(string keyName, long cachedTicks, long expiresTicks)
    {
        // Produces "static_catalog|<raw key>|<cached ticks>|<expiry ticks>" as UTF-8, so an
        // envelope only decrypts under the same key name and header timestamps it was written
        // with.
        return Encoding.UTF8.GetBytes($"static_catalog|{keyName}|{cachedTicks}|{expiresTicks}");
    }

    /// <summary>
    /// HKDF-SHA256 派生 AES-256 子密钥。IKM = 随机 32B 主钥; salt = SHA256("catalog:" + key); info = MXY-SBC-V1·
    /// key 与 HKDF-salt 用确定性输入· 但主钥随机· 跨机 .mxrd 不可互认。
    /// </summary>
    private static byte[] DeriveCatalogAesKey(string keyName)
    {
        byte[] master = GetOrCreateMasterKey();
        byte[] outKey = new byte[MasterKeyBytes];
        // The salt depends on the key name, so each catalog key gets a different 32-byte AES key
        // from the same master key.
        byte[] salt = SHA256.HashData(Encoding.UTF8.GetBytes("catalog:" + keyName));
        HKDF.DeriveKey(HashAlgorithmName.SHA256, master, outKey, salt, HkdfInfo);
        return outKey;
    }

    /// <summary>
    /// Returns the cached key on a hit; otherwise it reads the keystore in the current cache
    /// directory or creates one. Creating a new master key leaves every existing .mxrd
    /// undecryptable, and each one is deleted on its next Load.
    /// </summary>
    private static byte[] GetOrCreateMasterKey()
    {
        // Resolved outside KeyGate so that directory resolution never holds this lock.
        string dir = ResolveCacheDirectory();
        lock (KeyGate)
        {
            // The case-insensitive comparison treats paths differing only in letter case as the
            // same directory.
            if (_cachedMasterKey is not null && string.Equals(_cachedKeystoreDir, dir, StringComparison.OrdinalIgnoreCase))
            {
                return _cachedMasterKey;
            }

            string keystorePath = Path.Combine(dir, ".catalog_keystore");
            if (File.Exists(keystorePath))
            {
                try
                {
                    byte[] curMk;
                    if (TryReadMasterKeyFile(File.ReadAllBytes(keystorePath), out curMk))
                    {
                        _cachedKeystoreDir = dir;
                        _cachedMasterKey = curMk;
                        return curMk;
                    }
                }
                catch
                {
                    // keystore 读失败则重建(catalog 包重拉,不解密进程不崩)
                }
            }

            // Reached when the keystore is missing, unreadable or has an unrecognised layout.
            byte[] newMk = RandomNumberGenerator.GetBytes(MasterKeyBytes);
            byte[] file;
            // If DPAPI wrapping fails on Windows, the key is stored raw, as on other systems.
            if (OperatingSystem.IsWindows() && TryDpapiProtect(newMk, out byte[] prot))
            {
                file = new byte[KeystoreMagic.Length + 1 + prot.Length];
                KeystoreMagic.CopyTo(file, 0);
                file[KeystoreMagic.Length] = KeystoreFlagDpapi;
                Buffer.BlockCopy(prot, 0, file, KeystoreMagic.Length + 1, prot.Length);
            }
            else
            {
                file = new byte[KeystoreMagic.Length + 1 + newMk.Length];
                KeystoreMagic.CopyTo(file, 0);
                file[KeystoreMagic.Length] = KeystoreFlagRaw;
                Buffer.BlockCopy(newMk, 0, file, KeystoreMagic.Length + 1, newMk.Length);
            }

            // An exception here propagates through DeriveCatalogAesKey into the try blocks of Load
            // or Save.
            AtomicWriteBytes(keystorePath, file);
            _cachedKeystoreDir = dir;
            _cachedMasterKey = newMk;
            return newMk;
        }
    }

    private static bool TryReadMasterKeyFile(byte[] raw, out byte[] masterKey)
    {
        masterKey = Array.Empty<byte>();
        // 4 + 1 + 32 = 37 bytes minimum; a DPAPI payload is normally longer than 32 bytes, which
        // this check allows.
        if (raw.Length < KeystoreMagic.Length + 1 + MasterKeyBytes)
        {
            return false;
        }

        if (!raw.AsSpan(0, KeystoreMagic.Length).SequenceEqual(KeystoreMagic))
        {
            return false;
        }

        byte flag = raw[KeystoreMagic.Length];
        ReadOnlySpan<byte> rest = raw.AsSpan(KeystoreMagic.Length + 1);
        if (flag == KeystoreFlagDpapi)
        {
            // A DPAPI keystore copied to a non-Windows machine is rejected, which leads to a new
            // master key.
            if (!OperatingSystem.IsWindows()) { return false; }
            // Also requires the unwrapped key to be exactly 32 bytes.
            return TryDpapiUnprotect(rest.ToArray(), out masterKey) && masterKey.Length == MasterKeyBytes;
        }

        // A raw payload of any other length, or any unknown flag byte, is rejected.
        if (flag == KeystoreFlagRaw && rest.Length == MasterKeyBytes)
        {
            masterKey = rest.ToArray();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout: a 32-bit byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN: the call fails instead of showing any prompt.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;

    /// <summary>
    /// DPAPI 包裹主钥(不传 <c>CRYPTPROTECT_LOCAL_MACHINE</c>·即当前 Windows 用户范围)。
    /// 威胁边界仍是单机:同一 OS 中版本/特效目录 blob 不可拷到其他机器使用(胁迫止损 · 非银行密钥)。
    /// </summary>
    private static bool TryDpapiProtect(byte[] plain, out byte[] protectedBytes)
    {
        protectedBytes = Array.Empty<byte>();
        IntPtr mem = IntPtr.Zero;
        DataBlob outBlob = default;
        try
        {
            // The managed bytes are copied to unmanaged memory because DATA_BLOB needs a pointer
            // that stays fixed for the call.
            mem = Marshal.AllocHGlobal(plain.Length);
            Marshal.Copy(plain, 0, mem, plain.Length);
            DataBlob inBlob = new() { cbData = plain.Length, pbData = mem };
            // The description string is stored inside the protected blob; no extra entropy is
            // passed.
            if (!CryptProtectData(ref inBlob, "MXY-SBC-MasterKey", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out outBlob) || outBlob.cbData <= 0 || outBlob.pbData == IntPtr.Zero)
            {
                return false;
            }

            protectedBytes = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, protectedBytes, 0, outBlob.cbData);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (mem != IntPtr.Zero) { Marshal.FreeHGlobal(mem); }
            // DPAPI allocates the output buffer itself, so it is released with LocalFree and not
            // with FreeHGlobal.
            if (outBlob.pbData != IntPtr.Zero) { _ = LocalFree(outBlob.pbData); }
        }
    }

    /// <summary>与 <see cref="TryDpapiProtect"/> 对应 · 解密失败 → 被当成新 keystore · 旧 .mxrd 全废。</summary>
    private static bool TryDpapiUnprotect(byte[] protectedBytes, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        IntPtr mem = IntPtr.Zero;
        DataBlob outBlob = default;
        try
        {
            mem = Marshal.AllocHGlobal(protectedBytes.Length);
            Marshal.Copy(protectedBytes, 0, mem, protectedBytes.Length);
            DataBlob inBlob = new() { cbData = protectedBytes.Length, pbData = mem };
            // Unwrapping only succeeds for the same Windows user account that wrapped the key.
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out outBlob) || outBlob.cbData <= 0 || outBlob.pbData == IntPtr.Zero)
            {
                return false;
            }

            plain = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, plain, 0, outBlob.cbData);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (mem != IntPtr.Zero) { Marshal.FreeHGlobal(mem); }
            if (outBlob.pbData != IntPtr.Zero) { _ = LocalFree(outBlob.pbData); }
        }
    }

    /// <summary>仅验证已知魔数("MXRD"+VER)·不做完整头读取·头读取本身依 <c>FileStream.Read(Span)</c> 1 次系统调用·无多余 catch。</summary>
    private static bool HasValidMxrdMagic(string path)
    {
        try
        {
            Span<byte> hdr = stackalloc byte[5];
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Fewer than 5 readable bytes, a wrong magic or a wrong version all count as invalid,
            // and so does an open failure through the catch, so the caller tries to delete such
            // files.
            return fs.Read(hdr) == 5 && hdr[..4].SequenceEqual(EnvelopeMagic) && hdr[4] == EnvelopeVersion;
        }
        catch
        {
            return false;
        }
    }

    /// <summary><b>原子落盘</b> · 先写临时文件 <c>file.tmp.{pid}.{tid}</c>(进程·线程唯一)·再用 <c>File.Move(overwrite:true)</c> 覆盖旧名·写到一半掉电或拔电源 → 不会见到部分文件。</summary>
    private static void AtomicWriteBytes(string destPath, byte[] data)
    {
        string? dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }

        // The process id and thread id in the name keep two writers from sharing one temp file,
        // for example "catalog_x.mxrd.tmp.1234.7".
        string tmp = destPath + ".tmp." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId;
        try
        {
            File.WriteAllBytes(tmp, data);
            // Replaces the destination in one step, so readers never see a half-written file.
            File.Move(tmp, destPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone and this does nothing; after a failure
            // it removes the leftover, while the exception still reaches the caller.
            TryDeleteFileQuietly(tmp);
        }
    }

    /// <summary>
    /// Returns true only when a file existed and was deleted; a missing file or any IO error
    /// returns false and never throws.
    /// </summary>
    private static bool TryDeleteFileQuietly(string path)
    {
        try
        {
            if (!File.Exists(path)) { return false; }
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 只读检测 Godot 静态构造是否已在主线程完成。<b>热路径</b>须免每次原生 <c>GetUserDataDir()</c> P/Invoke:
    /// 读 <c>Godot.NativeInterop.NativeFuncs.initialized</c>(runtimeinit 在 Godot 原生/Mono 层初始化成功后置 true)·
    /// 纯 .NET 反射 · 一次解析后缓存。
    /// </summary>
    private static bool IsGodotNativeReady()
    {
        if (Volatile.Read(ref _godotNativeReady)) { return true; }

        // 关键:计算 ready 后**只缓存 true·绝不缓存 false**。原因:原生初始化在 [BootStrap] /init_singletons 主线程路径上 ·
        // 实测可以晚于首次静态类构造(第三方站题交卷服务.BootSync 时 MXY 类初始化时 NativeFuncs.initialized=false),
        // 若把 false 粘死则会出现「真已初始化·GD.Print/ProjectSettings 静默永久丢失(FallbackLocalCacheDir)」。
        bool ready = false;
        try
        {
            // Resolution runs at most once; a field that is absent from the assembly stays null,
            // and this method then always returns false.
            if (!_godotInitializedFieldResolved)
            {
                _godotInitializedField = typeof(Godot.OS).Assembly
                    .GetType("Godot.NativeInterop.NativeFuncs")?.GetField("initialized",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                _godotInitializedFieldResolved = true;
            }

            // Only a boxed true counts; a null field, a non-bool value or false all leave ready
            // false, so the next call checks again.
            if (_godotInitializedField != null && _godotInitializedField.GetValue(null) is bool b && b)
            {
                ready = true;
                Volatile.Write(ref _godotNativeReady, true);
            }
        }
        catch { }

        return ready;
    }

    /// <summary>先判 <see cref="IsGodotNativeReady"/> 再调 GameLog(内部封 GD.Print)避免首次静态构造即崩 Godot 断线。</summary>
    private static void LogD(string msg) { if (IsGodotNativeReady()) { GameLog.D(msg); } }

    /// <summary>
    /// Like LogD, messages written before Godot is ready are dropped, not queued.
    /// </summary>
    private static void LogI(string msg) { if (IsGodotNativeReady()) { GameLog.I(msg); } }

    private static void LogW(string msg) { if (IsGodotNativeReady()) { GameLog.W(msg); } }

    private static void LogE(string msg) { if (IsGodotNativeReady()) { GameLog.E(msg); } }

    /// <summary>
    /// Log-friendly prefix: "abcdef0123456789" gives "abcdef01", "abc" stays "abc", and null or
    /// empty gives "?".
    /// </summary>
    private static string Short(string h) => string.IsNullOrEmpty(h) ? "?" : h[..Math.Min(8, h.Length)];
}
