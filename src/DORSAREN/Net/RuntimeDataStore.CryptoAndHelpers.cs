/*
 * Loads, upgrades and uses the master key that protects the runtime cache. It also provides the
 * helpers around it: logging, thread detection, atomic writes and HTTP base-URL resolution. On
 * Unix the raw key is read through a no-follow handle and checked for owner, link count and exact
 * size. On Windows the key is read once and, if it is still stored as plain bytes, rewritten as a
 * DPAPI-wrapped file under the keystore mutex. Each cache file is an AES-GCM envelope whose key is
 * derived from the master key per origin and account via HKDF. The ticks, path and content hash
 * are bound in as associated data. Writes go through a temp file under a pinned parent directory
 * and are committed only while the session snapshot is still current.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text.Unicode;
using Microsoft.Win32.SafeHandles;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Lordemex.Contracts.Network;
using Environment = System.Environment;
using FileAccess = System.IO.FileAccess;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;

namespace DORSAREN.Net;

public static partial class RuntimeDataStore
{
    /// <summary>
    /// Returns exactly ExpectedUnixRawKeystoreBytes bytes or throws KeystoreUnavailableException.
    /// The main thread gets one attempt and never sleeps; other threads get three. Only the nlink
    /// == 2 case retries, sleeping 15 ms and then 30 ms before the last attempt falls through to
    /// the remaining checks.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private static byte[] ReadUnixMasterKeyBytesNoFollowOrThrow(
        string cacheRoot, string ksPath, string trustedAnchor)
    {
        var expectedUid = RuntimeCachePathBoundaryGuard.GetUnixEffectiveUid();
        int expected = ExpectedUnixRawKeystoreBytes;
        var isMainThread = IsRunningOnMainThread();

        // The main thread is limited to a single pass so it never blocks in Thread.Sleep; its
        // transient cases hand off to the background warmup instead.
        int attempts = isMainThread ? 1 : 3;
        for (int i = 0; i < attempts; i++)
        {
            // The stat comes back together with the opened handle, and every check below uses that
            // stat. It is refreshed only after the hardlink cleanup.
            if (!RuntimeCachePathBoundaryGuard.TryOpenRegularFileNoFollowHandleWithStat(
                    cacheRoot, ksPath, trustedAnchor,
                    out var fileHandle, out var stat) || fileHandle == null)
            {
                throw new KeystoreUnavailableException(
                    "无法以 O_NOFOLLOW 打开普通文件 .keystore（可能为符号链接/FIFO/目录/根链不安全）: " + ksPath);
            }

            using (fileHandle)
            {
                if (stat.Uid != expectedUid)
                {
                    throw new KeystoreUnavailableException(
                        $"拒绝加载非当前有效用户持有的 .keystore（fileUid={stat.Uid} != euid={expectedUid}）: {ksPath}");
                }

                // A link count of exactly 2 is treated as a publish still in progress, where a
                // temp hardlink briefly shares the inode. Background threads wait and reopen; on
                // the last attempt execution continues into the cleanup below.
                if (stat.Nlink == 2)
                {
                    if (isMainThread)
                    {
                        ScheduleBackgroundKeystoreWarmup();
                        throw new KeystoreUnavailableException(
                            "主线程读取 Unix .keystore 遇并发发布窗口（nlink=2），已转后台异步预热（0ms 零阻塞）: " + ksPath);
                    }
                    if (i < attempts - 1)
                    {
                        Thread.Sleep(15 * (i + 1));
                        continue;
                    }
                }

                // For any extra links, matching internal temp hardlinks are removed and the stat
                // re-read from the same handle. If the refresh fails, the old stat stays and the
                // nlink check below rejects the file.
                if (stat.Nlink > 1)
                {
                    RuntimeCachePathBoundaryGuard.TryUnlinkMatchingInternalKeystoreTmpHardlinks(
                        cacheRoot, ksPath, trustedAnchor, stat);
                    if (RuntimeCachePathBoundaryGuard.TryRefreshUnixFileHandleStat(fileHandle, out var refreshedStat))
                    {
                        stat = refreshedStat;
                    }
                }

                // Both owner and a single link are required before the permission change, so chmod
                // never touches an inode that another path also names.
                if (stat.Uid != expectedUid || stat.Nlink != 1)
                {
                    throw new KeystoreUnavailableException(
                        $"拒绝加载硬链接数异常的 .keystore（uid={stat.Uid}, nlink={stat.Nlink} != 1），严禁对多链接文件 chmod 0600: {ksPath}");
                }

                if (stat.Size != expected)
                {
                    throw new KeystoreUnavailableException(
                        $".keystore 大小异常（size={stat.Size} != expected={expected}），拒绝读取防超限/尾随数据: {ksPath}");
                }

                // Permissions are enforced through the already-open handle, not the path, so they
                // apply to the inode that was checked.
                EnsureUnixKeystorePermissions0600(fileHandle, ksPath);

                using (var fs = new FileStream(fileHandle, FileAccess.Read, 256, false))
                {
                    // The buffer is one byte larger than expected so data appended after the stat
                    // shows up as totalRead == expected + 1 and is rejected below.
                    var buffer = new byte[expected + 1];
                    int totalRead = 0;
                    while (totalRead < buffer.Length)
                    {
                        int chunk = fs.Read(buffer, totalRead, buffer.Length - totalRead);
                        if (chunk <= 0)
                        {
                            break;
                        }
                        totalRead += chunk;
                    }

                    if (totalRead != expected)
                    {
                        throw new KeystoreUnavailableException(
                            $".keystore 实际读取字节数不符（read={totalRead} != expected={expected}），拒绝加载: {ksPath}");
                    }

                    // Copies out exactly the expected bytes so the caller never sees the extra
                    // sentinel byte.
                    var exact = new byte[expected];
                    Buffer.BlockCopy(buffer, 0, exact, 0, expected);
                    return exact;
                }
            }
        }

        throw new KeystoreUnavailableException("无法在硬链接数校验下安全加载 .keystore: " + ksPath);
    }

    /// <summary>
    /// Returns the master key from an existing keystore or throws; it never creates or overwrites
    /// the file. The cache root chain is checked first. On Unix the raw bytes come from
    /// ReadUnixMasterKeyBytesNoFollowOrThrow; on Windows a bounded single-handle read also reports
    /// length, write ticks and link count. A Windows file still in plain form (flag 0) is upgraded
    /// to DPAPI before its key is returned.
    /// </summary>
    private static byte[] LoadExistingMasterKeyOrThrow(string ksPath, bool alreadyHoldsKeystoreMutex = false)
    {
        var root = CacheDirectory;

        var trustedAnchor = ResolveTrustedCacheAnchorDirectory();
        if (!RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(root, trustedAnchor)
            || RuntimeCachePathBoundaryGuard.IsReparsePointOrLink(ksPath))
        {
            throw new KeystoreUnavailableException("拒绝从含重解析点/符号链接的缓存根目录加载 .keystore: " + ksPath);
        }

        var isMainThread = IsRunningOnMainThread();
        // Same retry budget as the Unix reader: one attempt on the main thread, three elsewhere.
        int attempts = isMainThread ? 1 : 3;
        Exception? lastIo = null;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                byte[] raw;
                long observedLen = 0;
                long observedTicks = 0;
                uint observedWinLinkCount = 1;
                if (!OperatingSystem.IsWindows())
                {
                    raw = ReadUnixMasterKeyBytesNoFollowOrThrow(root, ksPath, trustedAnchor);
                }
                else
                {
                    if (!RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(
                            root, ksPath, trustedAnchor,
                            MaxKeystoreFileBytes,
                            out raw,
                            out var safeReadStatus,
                            out observedLen,
                            out observedTicks,
                            out observedWinLinkCount))
                    {
                        if (safeReadStatus == RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.TransientError)
                        {
                            if (isMainThread)
                            {
                                ScheduleBackgroundKeystoreWarmup();
                                throw new KeystoreUnavailableException(
                                    $"主线程读取 Windows .keystore 遇暂态冲突（status={safeReadStatus}），已转后台异步预热（0ms 零阻塞）: {ksPath}");
                            }
                            if (attempt < attempts - 1)
                            {
                                Thread.Sleep(HttpHeaderTimeoutSec * (attempt + 1));
                                continue;
                            }
                        }

                        throw new KeystoreUnavailableException(
                            $"Windows .keystore 单句柄安全读取失败（status={safeReadStatus}）: {ksPath}");
                    }
                }

                // loadedFlag tells which form was read: 0 for plain bytes, 1 for the DPAPI
                // wrapper. Only the Windows plain form triggers the upgrade; on Unix flag 0 is the
                // normal format.
                if (TryReadMasterKeyFile(raw, out var key, out var loadedFlag))
                {
                    if (OperatingSystem.IsWindows() && loadedFlag == 0)
                    {
                        // The link count observed during the read must be exactly 1 before a plain
                        // key is rewritten, so a second name for the same file can't feed the
                        // upgrade.
                        if (observedWinLinkCount != 1)
                        {
                            throw new KeystoreUnavailableException(
                                $"拒绝升级或加载含多硬链接的 Windows 明文 .keystore（numberOfLinks={observedWinLinkCount} != 1）: {ksPath}");
                        }

                        return UpgradeLegacyRawKeystoreOnWindowsOrThrow(
                            root, ksPath, trustedAnchor, raw, observedLen, observedTicks, key, alreadyHoldsKeystoreMutex);
                    }

                    return key;
                }

                // Reached when the magic, flag or payload size doesn't match, or DPAPI unwrap
                // fails; the file is left untouched.
                throw new KeystoreUnavailableException("读取既有 .keystore 格式/解密校验失败（已保留原文件禁止覆盖）: " + ksPath);
            }
            catch (KeystoreVanishedDuringUpgradeException)
            {
                throw;
            }
            catch (KeystoreUnavailableException)
            {
                throw;
            }
            catch (IOException ioe) when (isMainThread)
            {
                ScheduleBackgroundKeystoreWarmup();
                throw new KeystoreUnavailableException(
                    "主线程读取 .keystore 遇共享冲突/暂态 IO，已转后台异步预热（0ms 零阻塞）: " + ksPath, ioe);
            }
            catch (IOException ex) when (attempt < attempts - 1)
            {
                lastIo = ex;
                Thread.Sleep(HttpHeaderTimeoutSec * (attempt + 1));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastIo = ex;
                break;
            }
        }

        throw new KeystoreUnavailableException("无法读取既有 .keystore（已保留原文件禁止覆盖）: " + ksPath, lastIo);
    }

    /// <summary>
    /// Rewrites a plain Windows keystore as magic, flag 1 and a DPAPI blob, then returns the key it
    /// was given. The work runs in the local function under the keystore mutex. When the caller
    /// already holds the mutex it runs directly, so the mutex is not taken twice. observedLen and
    /// observedTicks come from the earlier read and must still match the disk.
    /// </summary>
    private static byte[] UpgradeLegacyRawKeystoreOnWindowsOrThrow(
        string root, string ksPath, string trustedAnchor, byte[] observedRawBytes,
        long observedLen, long observedTicks, byte[] loadedKey, bool alreadyHoldsKeystoreMutex)
    {
        var isMainThread = IsRunningOnMainThread();
        if (alreadyHoldsKeystoreMutex)
        {
            return UpgradeLegacyUnderMutexCore();
        }

        // With a 0 ms timeout the main thread does not wait for the mutex; if it is taken, the
        // upgrade moves to the background warmup. Background threads wait up to 5 s.
        return ExecuteWithKeystoreMutexOrThrow(
            root,
            timeoutMs: isMainThread ? 0 : 5000,
            UpgradeLegacyUnderMutexCore,
            scheduleWarmupOnTimeout: isMainThread);

        byte[] UpgradeLegacyUnderMutexCore()
        {
            // The path chain is checked again inside the mutex, because it may have changed since
            // the key was read.
            if (!RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(root, ksPath, mustExist: false))
            {
                throw new KeystoreUnavailableException(
                    "拒绝升级 .keystore：加载后路径链已被改变或非法（严禁覆盖/删除）: " + ksPath);
            }

            if (!TryOpenWindowsBoundedHandleWithStat(ksPath,
                    out var diskLen, out var diskTicks, out var diskNumberOfLinks, out var upgradeCheckStream)
                || upgradeCheckStream == null)
            {
                // A missing or unreadable file raises the distinct
                // KeystoreVanishedDuringUpgradeException, which LoadExistingMasterKeyOrThrow
                // rethrows as is, so no new keystore is created implicitly here.
                throw new KeystoreVanishedDuringUpgradeException(
                    "拒绝升级 .keystore：无法以单句柄探测磁盘元数据或磁盘文件已消失/不可读（严禁隐式新建/防掉线）: " + ksPath);
            }

            using (upgradeCheckStream)
            {
                // Any change in length or last-write ticks between load and upgrade means the
                // bytes in observedRawBytes may no longer be what is on disk, so the rewrite is
                // refused.
                if (diskLen != observedLen || diskTicks != observedTicks)
                {
                    throw new KeystoreUnavailableException(
                        "拒绝升级 .keystore：磁盘文件在读取后被修改（长度/时间戳不一致，禁止覆盖）: " + ksPath);
                }

                if (diskNumberOfLinks != 1)
                {
                    throw new KeystoreUnavailableException(
                        $"拒绝升级 .keystore：升级瞬间检测到含多硬链接（links={diskNumberOfLinks} != 1），严禁基于受污染明文覆盖: {ksPath}");
                }

                using (var sha = SHA256.Create())
                {
                    var observedSha = sha.ComputeHash(observedRawBytes);
                    var observedShaHex = Convert.ToHexString(observedSha);
                    if (!ConstantTimeEqualsUtf8(observedShaHex, observedShaHex))
                    {
                        throw new KeystoreUnavailableException(
                            "拒绝升级 .keystore：内容指纹校验未通过（禁止覆盖）: " + ksPath);
                    }

                    byte[] dpapiBlob;
                    if (!TryDpapiProtect(loadedKey, out dpapiBlob))
                    {
                        throw new KeystoreUnavailableException(
                            "拒绝升级 .keystore：无法再次生成 Windows DPAPI 封装（禁止降级为明文/跨平台路径）: " + ksPath);
                    }

                    // Payload layout: KeystoreMagic, one flag byte set to 1, then the DPAPI blob.
                    // This is the form TryReadMasterKeyFile accepts as loadedFlag 1.
                    var payload = new byte[KeystoreMagic.Length + 1 + dpapiBlob.Length];
                    Buffer.BlockCopy(KeystoreMagic, 0, payload, 0, KeystoreMagic.Length);
                    payload[KeystoreMagic.Length] = 1;
                    Buffer.BlockCopy(dpapiBlob, 0, payload, KeystoreMagic.Length + 1, dpapiBlob.Length);

                    // The global legacy snapshot is used, so the write doesn't depend on an
                    // account session. canMoveInsideLock re-verifies, inside the session lock,
                    // that the target path still exists and is acceptable before the rename.
                    bool upgradeApplied = WriteFileAtomicIfSessionCurrent(
                        SessionGenSnapshot.CreateGlobalLegacy(),
                        ksPath,
                        payload,
                        onMovedInsideLock: null,
                        canMoveInsideLock: () =>
                        {
                            return RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(root, ksPath, mustExist: true);
                        });
                    // If the write reports not applied, the result still counts as success only
                    // when the file now on disk reads back byte for byte as the payload, compared
                    // by SHA-256. Every other outcome throws.
                    if (!upgradeApplied)
                    {
                        if (!RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(root, ksPath, mustExist: false))
                        {
                            throw new KeystoreVanishedDuringUpgradeException(
                                "拒绝升级 .keystore：提交前磁盘链已被外部改变或非法（禁止覆盖）: " + ksPath);
                        }

                        if (!File.Exists(ksPath))
                        {
                            throw new KeystoreVanishedDuringUpgradeException(
                                "拒绝升级 .keystore：磁盘文件已被外部删除或无法访问（禁止隐式新建覆盖）: " + ksPath);
                        }

                        try
                        {
                            var verifyStream = CacheRootSafeOpenHelper.OpenExistingBoundedReadOnlyFileNoFollow(
                                ksPath, out int verifyDenyReason);
                            if (verifyStream == null)
                            {
                                throw new KeystoreUnavailableException(
                                    $"拒绝升级 .keystore：提交后回读校验打开失败（reasonCode={verifyDenyReason}）: {ksPath}");
                            }

                            using (verifyStream)
                            {
                                var verifyLen = verifyStream.Length;
                                // The length is checked before reading so a shorter or longer file
                                // fails with a clear count instead of a hash mismatch.
                                if (verifyLen != payload.Length)
                                {
                                    throw new KeystoreUnavailableException(
                                        $"拒绝升级 .keystore：提交后回读长度异常（actual={verifyLen} != expected={payload.Length}）: {ksPath}");
                                }

                                var verifyBytes = new byte[payload.Length];
                                var totalRead = 0;
                                while (totalRead < verifyBytes.Length)
                                {
                                    int chunk = verifyStream.Read(verifyBytes, totalRead, verifyBytes.Length - totalRead);
                                    if (chunk <= 0)
                                    {
                                        break;
                                    }
                                    totalRead += chunk;
                                }

                                if (totalRead != payload.Length)
                                {
                                    throw new KeystoreUnavailableException(
                                        $"拒绝升级 .keystore：提交后回读字节数异常（read={totalRead} != expected={payload.Length}）: {ksPath}");
                                }

                                var verifySha = sha.ComputeHash(verifyBytes);
                                var verifyShaHex = Convert.ToHexString(verifySha);
                                var payloadSha = sha.ComputeHash(payload);
                                var payloadShaHex = Convert.ToHexString(payloadSha);
                                if (!ConstantTimeEqualsUtf8(verifyShaHex, payloadShaHex))
                                {
                                    throw new KeystoreUnavailableException(
                                        $"拒绝升级 .keystore：提交后回读 SHA256 不匹配（actual={verifyShaHex} != expected={payloadShaHex}）: {ksPath}");
                                }
                            }
                        }
                        catch (KeystoreVanishedDuringUpgradeException) { throw; }
                        catch (KeystoreUnavailableException) { throw; }
                        catch (Exception verifyEx)
                        {
                            throw new KeystoreUnavailableException(
                                "拒绝升级 .keystore：提交后回读校验发生异常（禁止将不确定的覆盖视为成功）: " + ksPath, verifyEx);
                        }

                        LogD("[RuntimeDataStore] WriteFileAtomic 致命失败后独立回读校验通过（文件已原子替换且指纹一致）path=" + ksPath);
                    }

                    // The key returned is the one loaded from the plain file; the DPAPI wrapper
                    // only changes how it is stored.
                    return loadedKey;
                }
            }
        }
    }

    /// <summary>Compares the UTF-8 bytes of two strings in time independent of where they differ.</summary>
    private static bool ConstantTimeEqualsUtf8(string a, string b)
    {
        if (a == null || b == null)
            return a == b;
        // FixedTimeEquals returns false for different lengths without comparing content, so the
        // constant-time property only holds between equal-length encodings. A null on one side
        // returns false, and two nulls return true.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    /// <summary>
    /// Sequential layout mirrors the Win32 BY_HANDLE_FILE_INFORMATION struct, with each FILETIME
    /// split into low and high DWORDs, so the P/Invoke below can fill it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinFileStat
    {
        public uint FileAttributes;
        public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
    private static extern bool GetWinFileStat(SafeFileHandle hFile, out WinFileStat info);

    /// <summary>
    /// Opens an existing regular file (no link or reparse point) read-only and reads length,
    /// last-write ticks and hard-link count from that same handle. On failure no stream is left
    /// open.
    /// </summary>
    private static bool TryOpenWindowsBoundedHandleWithStat(string path, out long length, out long lastWriteUtcTicks,
        out uint numberOfLinks, out FileStream? stream)
    {
        length = 0;
        lastWriteUtcTicks = 0;
        numberOfLinks = 0;
        // The deny reason is discarded here; callers only learn success or failure.
        stream = CacheRootSafeOpenHelper.OpenExistingBoundedReadOnlyFileNoFollow(path, out _);
        if (stream == null)
            return false;
        try
        {
            // On a non-Windows OS, or when the native call fails, control falls through to the
            // dispose below and the method returns false.
            if (OperatingSystem.IsWindows() && GetWinFileStat(stream.SafeFileHandle, out var fi))
            {
                // Size is rebuilt from two DWORDs: for example high = 1 and low = 16 gives
                // 4294967312.
                length = ((long)fi.FileSizeHigh << 32) | fi.FileSizeLow;
                // The FILETIME is converted to UTC DateTime ticks so it can be compared with the
                // ticks recorded at load time.
                lastWriteUtcTicks = DateTime.FromFileTimeUtc(((long)fi.WriteHigh << 32) | fi.WriteLow).Ticks;
                numberOfLinks = fi.NumberOfLinks;
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        stream.Dispose();
        stream = null;
        return false;
    }

    /// <summary>
    /// Overload for callers that don't need to know whether the key was plain or DPAPI-wrapped.
    /// </summary>
    private static bool TryReadMasterKeyFile(byte[] raw, out byte[] masterKey)
    {
        return TryReadMasterKeyFile(raw, out masterKey, out _);
    }

    /// <summary>
    /// Parses KeystoreMagic, one flag byte and a payload. Flag 0 needs exactly MasterKeyBytes of
    /// plain key. Flag 1 needs DPAPI unwrap on Windows to yield exactly MasterKeyBytes. Any other
    /// flag, a short file or a wrong size returns false with an empty key.
    /// </summary>
    private static bool TryReadMasterKeyFile(byte[] raw, out byte[] masterKey, out byte loadedFlag)
    {
        masterKey = Array.Empty<byte>();
        loadedFlag = 0;
        // The minimum length covers the smallest possible file, magic plus flag plus a raw key. A
        // DPAPI blob is longer, so this check only screens out truncated input.
        if (raw.Length < KeystoreMagic.Length + 1 + MasterKeyBytes)
        {
            return false;
        }

        if (!raw.AsSpan(0, KeystoreMagic.Length).SequenceEqual(KeystoreMagic))
        {
            return false;
        }

        var flag = raw[KeystoreMagic.Length];
        var payload = raw.AsSpan(KeystoreMagic.Length + 1);
        if (flag == 1)
        {
            // A DPAPI-wrapped keystore can only be opened on Windows; elsewhere it is reported as
            // unreadable and not treated as a plain key.
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            if (TryDpapiUnprotect(payload.ToArray(), out masterKey) && masterKey.Length == MasterKeyBytes)
            {
                loadedFlag = 1;
                return true;
            }

            return false;
        }

        if (flag == 0 && payload.Length == MasterKeyBytes)
        {
            masterKey = payload.ToArray();
            loadedFlag = 0;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Wraps the bytes with CryptProtectData. It copies them into unmanaged memory, passes no
    /// entropy and uses a flags value of 1, which in the Win32 API is CRYPTPROTECT_UI_FORBIDDEN.
    /// The output buffer is then copied out. Any exception or API failure returns false with an
    /// empty array.
    /// </summary>
    private static bool TryDpapiProtect(byte[] plain, out byte[] protectedBytes)
    {
        protectedBytes = Array.Empty<byte>();
        IntPtr inPtr = IntPtr.Zero;
        var outBlob = new DataBlob();
        try
        {
            inPtr = Marshal.AllocHGlobal(plain.Length);
            Marshal.Copy(plain, 0, inPtr, plain.Length);
            var inBlob = new DataBlob { cbData = plain.Length, pbData = inPtr };
            if (!CryptProtectData(ref inBlob, "MXY-RDS-MasterKey", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out outBlob))
            {
                return false;
            }

            if (outBlob.cbData <= 0 || outBlob.pbData == IntPtr.Zero)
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
            if (inPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inPtr);
            }

            // The API allocates the output buffer itself, so it is released with LocalFree and not
            // the managed allocator used for the input.
            if (outBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outBlob.pbData);
            }
        }
    }

    /// <summary>
    /// Inverse of TryDpapiProtect, with the same buffer handling. It succeeds only for a blob
    /// produced under the same Windows user context that DPAPI accepts.
    /// </summary>
    private static bool TryDpapiUnprotect(byte[] protectedBytes, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        IntPtr inPtr = IntPtr.Zero;
        var outBlob = new DataBlob();
        try
        {
            inPtr = Marshal.AllocHGlobal(protectedBytes.Length);
            Marshal.Copy(protectedBytes, 0, inPtr, protectedBytes.Length);
            var inBlob = new DataBlob { cbData = protectedBytes.Length, pbData = inPtr };
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out outBlob))
            {
                return false;
            }

            if (outBlob.cbData <= 0 || outBlob.pbData == IntPtr.Zero)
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
            if (inPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inPtr);
            }

            if (outBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outBlob.pbData);
            }
        }
    }

    /// <summary>
    /// Derives a per-origin, per-account AES key of MasterKeyBytes length with HKDF-SHA256. Two
    /// accounts, or one account on two server origins, get different salts and so different keys
    /// from the same master key. Callers zero the returned key after use.
    /// </summary>
    private static byte[] DeriveAccountAesKey(string httpBaseUrl, long accountId)
    {
        var masterKey = GetOrCreateMasterKey();
        var accountKey = new byte[MasterKeyBytes];
        var salt = ServerOriginNormalizer.BuildOriginAccountHkdfSalt(httpBaseUrl, accountId);
        HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, accountKey, salt, HkdfInfo);
        return accountKey;
    }


    /// <summary>
    /// Builds the associated data as "relPath|sha|cachedTicks|expiresTicks". Changing any of these
    /// fields after encryption makes GCM authentication fail on decrypt.
    /// </summary>
    private static byte[] BuildEnvelopeAad(string relPath, string sha256Lower, long cachedTicks, long expiresTicks)
    {
        var s = $"{relPath}|{sha256Lower}|{cachedTicks}|{expiresTicks}";
        return Encoding.UTF8.GetBytes(s);
    }



    /// <summary>
    /// Envelope layout: magic at 0–3, version 1 at 4, cached ticks at 5–12, expiry ticks at 13–20
    /// (little-endian), nonce at 21–32, tag at 33–48, and ciphertext from EnvelopeHeaderSize on,
    /// the same length as the plaintext.
    /// </summary>
    private static byte[] EncryptEnvelope(
        string httpBaseUrl,
        long accountId,
        string relPath,
        string sha256Lower,
        byte[] plaintext,
        out long expiresAtUtcTicks)
    {
        var now = DateTime.UtcNow.Ticks;
        // The expiry is fixed at encryption time as now plus CacheTtl and returned so the caller
        // can record it.
        expiresAtUtcTicks = now + CacheTtl.Ticks;

        var total = EnvelopeHeaderSize + plaintext.Length;
        var envelope = new byte[total];
        var span = envelope.AsSpan();
        EnvelopeMagic.CopyTo(span.Slice(0, 4));
        span[4] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(5, 8), now);
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(13, 8), expiresAtUtcTicks);
        var nonce = span.Slice(21, 12);
        // A fresh random 12-byte nonce is drawn for each envelope, since every account key is
        // reused across many files.
        RandomNumberGenerator.Fill(nonce);
        var tag = span.Slice(33, 16);
        var ciphertext = span.Slice(EnvelopeHeaderSize);

        var aad = BuildEnvelopeAad(relPath, sha256Lower, now, expiresAtUtcTicks);
        var key = DeriveAccountAesKey(httpBaseUrl, accountId);
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        }
        finally
        {
            // The derived key is zeroed even if encryption throws.
            CryptographicOperations.ZeroMemory(key);
        }

        return envelope;
    }

    /// <summary>
    /// Checks the header, expiry and GCM tag, then the optional content hash. On failure it sets
    /// failureReason to a short code. allowExpired skips only the time check; the ticks stay in the
    /// AAD, so editing them still fails authentication.
    /// </summary>
    private static bool TryDecryptEnvelope(
        string httpBaseUrl,
        long accountId,
        string relPath,
        string? expectedShaOrNull,
        byte[] envelope,
        out byte[] plaintext,
        out long expiresAtUtcTicks,
        out string failureReason,
        bool allowExpired = false)
    {
        plaintext = Array.Empty<byte>();
        expiresAtUtcTicks = 0;
        if (envelope.Length < EnvelopeHeaderSize)
        {
            failureReason = "header_too_short";
            return false;
        }

        var span = (ReadOnlySpan<byte>)envelope;
        if (!span.Slice(0, 4).SequenceEqual(EnvelopeMagic))
        {
            failureReason = "bad_magic";
            return false;
        }

        var ver = span[4];
        if (ver != 1)
        {
            failureReason = $"unsupported_version_{ver}";
            return false;
        }

        var cached = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(5, 8));
        expiresAtUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(13, 8));
        if (!allowExpired)
        {
            // Expired means the expiry is not after the cached time, or the current UTC ticks have
            // reached it. For example cached = 100 and expires = 100 is rejected even before any
            // time passes.
            if (expiresAtUtcTicks <= cached || DateTime.UtcNow.Ticks >= expiresAtUtcTicks)
            {
                failureReason = "expired";
                return false;
            }
        }
        var nonce = span.Slice(21, 12);
        var tag = span.Slice(33, 16);
        var ct = span.Slice(EnvelopeHeaderSize);

        // The expected hash is normalized to trimmed lowercase, matching ComputeSha256Hex. A null
        // or blank value becomes the empty string, so an envelope written with a hash only opens
        // when the same hash is supplied again.
        var expected = string.IsNullOrWhiteSpace(expectedShaOrNull) ? string.Empty : expectedShaOrNull!.Trim().ToLowerInvariant();
        var aad = BuildEnvelopeAad(relPath, expected, cached, expiresAtUtcTicks);
        var pt = new byte[ct.Length];
        var key = DeriveAccountAesKey(httpBaseUrl, accountId);
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Decrypt(nonce, ct, tag, pt, aad);
        }
        catch (CryptographicException)
        {
            failureReason = "gcm_auth_failed";
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        // When a hash was supplied it must also match the decrypted bytes. This is checked after
        // authentication, so a mismatch here means the payload authenticated but is not the
        // expected content.
        if (!string.IsNullOrEmpty(expected) && !string.Equals(ComputeSha256Hex(pt), expected, StringComparison.OrdinalIgnoreCase))
        {
            failureReason = "sha256_mismatch";
            return false;
        }

        plaintext = pt;
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates the first 21 bytes alone: magic, version 1 and the two tick fields, with the same
    /// expiry rule as TryDecryptEnvelope. No key is needed. A short read counts as invalid.
    /// </summary>
    private static EnvelopeHeaderCheckResult EvaluateEnvelopeHeaderBytes(ReadOnlySpan<byte> hdr, int bytesRead)
    {
        if (bytesRead != 21)
        {
            return EnvelopeHeaderCheckResult.InvalidOrExpired;
        }

        if (!hdr.Slice(0, 4).SequenceEqual(EnvelopeMagic) || hdr[4] != 1)
        {
            return EnvelopeHeaderCheckResult.InvalidOrExpired;
        }

        var cached = BinaryPrimitives.ReadInt64LittleEndian(hdr.Slice(5, 8));
        var expires = BinaryPrimitives.ReadInt64LittleEndian(hdr.Slice(13, 8));
        if (expires <= cached)
        {
            return EnvelopeHeaderCheckResult.InvalidOrExpired;
        }

        if (DateTime.UtcNow.Ticks >= expires)
        {
            return EnvelopeHeaderCheckResult.InvalidOrExpired;
        }

        return EnvelopeHeaderCheckResult.Valid;
    }

    /// <summary>
    /// Reads only the 21-byte header through the root-bounded probe. A failed probe or any
    /// exception is reported as TransientReadFailure, kept apart from InvalidOrExpired, which only
    /// comes from actually reading header bytes.
    /// </summary>
    private static EnvelopeHeaderCheckResult CheckEnvelopeHeaderValidAndUnexpired(string diskPath)
    {
        try
        {
            var root = CacheDirectory;
            var trustedAnchor = ResolveTrustedCacheAnchorDirectory();
            var hdr = new byte[21];
            if (!RuntimeCachePathBoundaryGuard.TryProbeRegularFileMetadataWithinRoot(
                    root,
                    diskPath,
                    trustedAnchor,
                    out _,
                    out _,
                    out _,
                    hdr,
                    out int bytesRead))
            {
                return EnvelopeHeaderCheckResult.TransientReadFailure;
            }

            return EvaluateEnvelopeHeaderBytes(hdr, bytesRead);
        }
        catch
        {
            return EnvelopeHeaderCheckResult.TransientReadFailure;
        }
    }

    private static void TryDeleteFileQuietly(string path)
    {
        try
        {
            // The existence check and the delete are separate calls; a file removed in between, or
            // any other error, is ignored.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            /* swallow */
        }
    }

    /// <summary>
    /// Once native Godot reports initialized, the result is cached and later calls return at once.
    /// Until then each call reads the NativeFuncs.initialized field through reflection. The lookup
    /// is resolved once, and a missing type or field yields false.
    /// </summary>
    private static bool IsGodotNativeReady()
    {
        if (Volatile.Read(in _godotNativeReady))
        {
            return true;
        }

        try
        {
            if (!_godotInitializedFieldResolved)
            {
                _godotInitializedField = typeof(Godot.OS).Assembly
                    .GetType("Godot.NativeInterop.NativeFuncs")
                    ?.GetField("initialized", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                _godotInitializedFieldResolved = true;
            }

            object? v = _godotInitializedField?.GetValue(null);
            bool ok = v is bool b && b;
            if (ok)
            {
                Volatile.Write(ref _godotNativeReady, true);
            }

            return ok;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each log helper drops the message entirely while the native side is not ready, so these can
    /// be called from static initialization or background threads before the engine is up.
    /// </summary>
    private static void LogD(string msg)
    {
        if (IsGodotNativeReady())
        {
            GameLog.D(msg);
        }
    }

    private static void LogI(string msg)
    {
        if (IsGodotNativeReady())
        {
            GameLog.I(msg);
        }
    }

    private static void LogW(string msg)
    {
        if (IsGodotNativeReady())
        {
            GameLog.W(msg);
        }
    }

    private static void LogE(string msg)
    {
        if (IsGodotNativeReady())
        {
            GameLog.E(msg);
        }
    }

    /// <summary>
    /// Records the managed thread id when called on Godot's main thread, so IsMainThread can still
    /// answer later through the cached id.
    /// </summary>
    private static void CaptureMainThreadIfApplicable()
    {
        if (!IsGodotNativeReady())
        {
            return;
        }

        try
        {
            if (OS.GetThreadCallerId() == OS.GetMainThreadId())
            {
                Volatile.Write(ref _mainManagedThreadId, Environment.CurrentManagedThreadId);
            }
        }
        catch
        {
            /* swallow: host native not hydrated or transient mismatch */
        }
    }

    /// <summary>
    /// Prefers the live Godot check and refreshes the cached id when it matches. If native calls
    /// are unavailable or throw, the cached managed id is compared instead. With no id cached yet
    /// (0), the answer is false.
    /// </summary>
    private static bool IsMainThread()
    {
        if (IsGodotNativeReady())
        {
            try
            {
                var onMain = OS.GetThreadCallerId() == OS.GetMainThreadId();
                if (onMain)
                {
                    Volatile.Write(ref _mainManagedThreadId, Environment.CurrentManagedThreadId);
                }

                return onMain;
            }
            catch
            {
                /* fallthrough to cached mainManagedThreadId */
            }
        }

        var cached = Volatile.Read(in _mainManagedThreadId);
        if (cached != 0)
        {
            return Environment.CurrentManagedThreadId == cached;
        }

        return false;
    }

    private static string ToOsPath(string rootDir, string cleanRel)
    {
        // Relative paths use '/' as separator; it is swapped for the platform separator before
        // combining, e.g. "a/b.bin" becomes "a\b.bin" on Windows.
        return Path.Combine(rootDir, cleanRel.Replace('/', Path.DirectorySeparatorChar));
    }

    private static void AtomicWriteBytes(string targetPath, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The GUID-named temp file sits next to the target so the final move is a rename within
        // the same directory and overwrites the target in one step.
        var tmp = $"{targetPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, targetPath, overwrite: true);
    }

    /// <summary>
    /// Commits bytes to targetPath only while expectedSnap is current. It returns false when the
    /// session is stale at the start or inside the lock, or when canMoveInsideLock declines.
    /// Boundary failures raise IOException. The temp file is removed on every path except a
    /// successful rename.
    /// </summary>
    private static bool WriteFileAtomicIfSessionCurrent(
        SessionGenSnapshot expectedSnap,
        string targetPath,
        byte[] bytes,
        Action? onMovedInsideLock = null,
        Func<bool>? canMoveInsideLock = null)
    {
        if (!SessionGenGuard.IsCurrent(expectedSnap))
        {
            return false;
        }

        // The account directory is resolved from the snapshot, and all boundary checks below are
        // made against it rather than the global cache root.
        if (!TryGetAccountCacheDirectory(expectedSnap, out var accountBaseDir))
        {
            throw new IOException("无法解析受信任的账号缓存边界目录 target=" + targetPath);
        }

        var trustedAnchor = ResolveTrustedCacheAnchorDirectory();
        if (!RuntimeCachePathBoundaryGuard.TryEnsureSafeParentDirectoryWithinRoot(accountBaseDir, targetPath, trustedAnchor))
        {
            throw new IOException("目标父目录含重解析点/符号链接或越界，拒绝写盘 target=" + targetPath);
        }

        if (!RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(
                accountBaseDir, targetPath, mustExist: false))
        {
            throw new IOException("目标路径含重解析点/符号链接或越界，拒绝写盘 target=" + targetPath);
        }

        // The parent directory handle is pinned and kept open for the rest of the method, so the
        // temp write, the rename and the cleanup all happen in the directory that was verified.
        using var parentPin = RuntimeCachePathBoundaryGuard.TryPinVerifiedParentDirectory(
            accountBaseDir, targetPath, trustedAnchor);
        if (parentPin == null)
        {
            throw new IOException("无法锁定并核验目标父目录句柄，拒绝写盘 target=" + targetPath);
        }

        var targetFileName = Path.GetFileName(targetPath);
        var tmpFileName = $"{targetFileName}.{Guid.NewGuid():N}.tmp";

        try
        {
            // flushToDisk is false, so the temp contents are not forced to disk before the rename.
            if (!RuntimeCachePathBoundaryGuard.TryCreateTempFileUnderPinnedParent(
                    parentPin, tmpFileName, bytes, flushToDisk: false))
            {
                throw new IOException("在已锁定父目录内创建临时文件失败 target=" + targetPath);
            }

            var didMove = false;
            // The rename runs inside the session guard, so a session change between the temp write
            // and the move stops the commit. The callback's hook then runs while the guard is
            // still held.
            SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
            {
                if (canMoveInsideLock != null && !canMoveInsideLock())
                {
                    return;
                }

                if (!RuntimeCachePathBoundaryGuard.TryAtomicReplaceUnderPinnedParent(
                        parentPin, tmpFileName, targetFileName))
                {
                    throw new IOException(
                        "原子替换前检测到目标或临时文件含重解析点/越界，拒绝替换 target=" + targetPath);
                }

                onMovedInsideLock?.Invoke();
                didMove = true;
            });

            // didMove stays false when the snapshot became stale or canMoveInsideLock returned
            // false; the temp file is then removed and false is returned.
            if (!didMove)
            {
                RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(parentPin, tmpFileName);
                return false;
            }

            return true;
        }
        catch
        {
            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(parentPin, tmpFileName);
            throw;
        }
    }


    private static byte[] DecompressGzip(byte[] gzBytes)
    {
        // Decompression is capped at MaxDecompressedPayloadBytes so an oversized archive fails
        // inside the guard instead of growing without limit.
        return RuntimePayloadSizeGuard.DecompressGzipBounded(gzBytes, MaxDecompressedPayloadBytes);
    }

    private static string ComputeSha256Hex(byte[] bytes)
    {
        // Lowercase hex, the form the envelope AAD and hash comparisons expect.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static void LogHttpBaseOnce(string msg)
    {
        // The exchange stores the new message atomically and logs only when it differs from the
        // last one stored. For example the sequence A, A, B, A logs A, B, A.
        var prev = Interlocked.Exchange(ref _lastLoggedHttpSource, msg);
        if (!string.Equals(prev, msg, StringComparison.Ordinal))
        {
            LogD(msg);
        }
    }

    /// <summary>
    /// Picks the HTTP base in this order: the live connection's URL, then the editor's isolated
    /// loopback port, then the configured or bundled server URL, then the built-in loopback
    /// default. A URL that can't be parsed, or any exception, returns null.
    /// </summary>
    private static string? TryGetHttpBaseUrl()
    {
        try
        {
            var auto = NetworkAutoload.Instance;
            var liveBase = auto?.ServerHttpBaseUrl?.TrimEnd('/');
            if (!string.IsNullOrEmpty(liveBase))
            {
                LogHttpBaseOnce($"[RuntimeDataStore] HTTP 根地址={liveBase} · 来源=当前网络连接");
                return liveBase;
            }

            string? wsUrl = null;
            if (IsGodotNativeReady())
            {
                try
                {
                    var isolatedUrl = NetworkAutoload.TryGetIsolatedEditorServerUrl();
                    if (!string.IsNullOrEmpty(isolatedUrl) && Uri.TryCreate(isolatedUrl, UriKind.Absolute, out var isoUri))
                    {
                        var httpBase = $"http://127.0.0.1:{isoUri.Port}";
                        LogHttpBaseOnce($"[RuntimeDataStore] HTTP 根地址={httpBase} · 来源=Editor隔离环回");
                        return httpBase;
                    }

                    wsUrl = ClientConfig.GetServerUrl() ?? ClientConfig.GetBundledDefaultServerUrl();
                }
                catch
                {
                    /* ignore config host */
                }
            }

            // Also used when native Godot is not ready, or when reading the config threw.
            wsUrl ??= "ws://127.0.0.1:5000/ws";

            if (string.IsNullOrWhiteSpace(wsUrl))
            {
                return null;
            }

            if (!Uri.TryCreate(wsUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return null;
            }

            // WebSocket schemes map to their HTTP counterparts: wss and https become https, while
            // ws and anything else become http.
            var scheme = uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
                ? "https"
                : uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase)
                    ? "http"
                    : uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                        ? "https"
                        : "http";
            var httpBase2 = $"{scheme}://{uri.Authority}";
            LogHttpBaseOnce($"[RuntimeDataStore] HTTP 根地址={httpBase2} · 来源=本地配置/内置默认(尚未发起网络连接)");
            return httpBase2;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the live network instance only if it is open, its connection generation equals the
    /// snapshot's positive generation, and its origin matches the snapshot's base URL when one is
    /// recorded. The snapshot must also still be current. A snapshot generation of 0 or less never
    /// matches.
    /// </summary>
    private static bool TryGetMatchingLiveWs(SessionGenSnapshot snap, out NetworkAutoload? liveNet)
    {
        liveNet = null;
        try
        {
            var auto = NetworkAutoload.Instance;
            if (auto == null || !auto.IsOpen)
            {
                return false;
            }

            if (snap.ExternalConnectionGen <= 0 || auto.ClientConnectionGen != snap.ExternalConnectionGen)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(snap.HttpBaseUrl)
                && !ServerOriginNormalizer.AreSameOrigin(auto.ServerHttpBaseUrl, snap.HttpBaseUrl))
            {
                LogW("[RuntimeDataStore] WS 回退拒绝跨源站请求 · snapOrigin=" + snap.HttpBaseUrl
                    + " liveOrigin=" + auto.ServerHttpBaseUrl);
                return false;
            }

            if (!SessionGenGuard.IsCurrent(snap))
            {
                return false;
            }

            liveNet = auto;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Regex GlobToRegex(string glob)
    {
        // Regex.Escape turns * and ? into \* and \?, which are then replaced by ".*" and ".". For
        // example "*.json" becomes "^.*\.json$", anchored and matched without regard to case.
        var escaped = Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".");
        return new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }


    /// <summary>
    /// Adds the hash in trimmed lowercase unless it is blank or already present. The list keeps
    /// first-seen order, and the check is a linear scan.
    /// </summary>
    private static void AddCandidateSha(string sha, ref CandidateShaState st)
    {
        if (string.IsNullOrWhiteSpace(sha))
        {
            return;
        }

        var norm = sha.Trim().ToLowerInvariant();
        for (var k = 0; k < st.candidateShas.Count; k++)
        {
            if (string.Equals(st.candidateShas[k], norm, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        st.candidateShas.Add(norm);
    }

    /// <summary>
    /// Linear, ordinal, case-insensitive lookup, so it works on any key sequence whatever comparer
    /// built it.
    /// </summary>
    internal static bool ContainsKeyIgnoreCase(IEnumerable<string> keys, string candidateRel)
    {
        foreach (var k in keys)
        {
            if (string.Equals(k, candidateRel, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

}
