/*
 * Fetches runtime data files over HTTP and keeps them in an in-memory cache, a disk cache and a
 * verified index, all tied to one session snapshot (token, account id, HTTP origin and generation)
 * held by SessionGenGuard. SetSessionToken, TryRebindSessionTokenIfCurrent,
 * TryClearSessionIfCurrent and HandleUnauthorized all change the session through that guard and
 * pass callbacks that run inside its lock. When the session changes, the callbacks move unflushed
 * verified-index changes into a detached queue and wipe every active cache. When the same account
 * and origin are rebound, they carry the caches over to the new snapshot instead. Manifest state
 * sits under ManifestGate and verified-index state under VerifiedIndexGate, and work that must not
 * hold the guard (retry timers, background manifest writes) is started only after the guard call
 * returns.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Network;
using HttpClient = System.Net.Http.HttpClient;

namespace DORSAREN.Net
{
    /// <summary>
    /// lordemex_auth 的 /runtime/data_file/{path} 拉取。
    /// 账号强绑定缓存隔离：内存缓存与磁盘缓存按 account_id 隔离，切换账号后不会命中其他账号的数据。
    /// 运行形态保护：
    ///   - 401 将原子清空会话令牌、内存缓存与在途拉取状态
    /// </summary>
    public static partial class RuntimeDataStore
    {
        public const string OfflineEnvVar = "MXY_RUNTIME_DATA_OFFLINE_DIR";

        /// <summary>响应头超时（秒）。</summary>
        private const int HttpHeaderTimeoutSec = 20;
        /// <summary>响应体停滞超时（秒）。</summary>
        private const int HttpReadStallTimeoutSec = 30;
        /// <summary>最多尝试次数。</summary>
        private const int HttpMaxAttempts = 2;
        private const int MaxDecompressedPayloadBytes = 67108864; // 64 MiB

        private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);
        private static readonly byte[] EnvelopeMagic = System.Text.Encoding.ASCII.GetBytes("MXRD");
        private const byte EnvelopeVersion = 0x01;
        private const int EnvelopeHeaderSize = 49;
        /// <summary>解密前硬上限，避免磁盘上无界文件内容进入 GCM 解密阶段。</summary>
        private const int MaxEnvelopeFileBytes = 67113009;

        // ---- 磁盘密钥库 ----
        private static readonly byte[] KeystoreMagic = System.Text.Encoding.ASCII.GetBytes("MXK1");
        /// <summary>
        /// Flag byte stored after the keystore magic; the two values separate a raw master key from
        /// one wrapped by DPAPI.
        /// </summary>
        private const byte KeystoreFlagRaw  = 0x00;
        private const byte KeystoreFlagDpapi = 0x01;
        private const int MasterKeyBytes = 32;
        /// <summary>
        /// Keystore files above 64 KiB (65,536 bytes) are outside the accepted size.
        /// </summary>
        private const int MaxKeystoreFileBytes = 64 * 1024;
        /// <summary>HKDF 域隔离常量。</summary>
        private static readonly byte[] HkdfInfo = System.Text.Encoding.ASCII.GetBytes("MXY-RDS-V1");

        /// <summary>
        /// Windows DPAPI encrypt entry point. SetLastError lets Marshal.GetLastWin32Error report
        /// the failure cause, and pDataOut is a system-allocated buffer that must be released with
        /// LocalFree.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            string? szDataDescr,
            nint pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        /// <summary>
        /// DPAPI decrypt counterpart. ppszDataDescr is an nint so zero can be passed when the
        /// stored description is not wanted; the output blob again belongs to the caller and is
        /// freed with LocalFree.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            nint ppszDataDescr,
            nint pOptionalEntropy,
            nint pvReserved,
            nint pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        /// <summary>
        /// Releases the buffers DPAPI returns in DataBlob; without it each protect or unprotect
        /// call leaks native memory.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint LocalFree(nint hMem);

        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN: DPAPI fails instead of showing a prompt, which matters for a
        /// call made from background threads.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        /// <summary>
        /// Single shared client for the whole process, built once in the static constructor.
        /// </summary>
        private static readonly HttpClient Http;

        /// <summary>
        /// Verified-index JSON is read with case-insensitive property names, so "Sha" and "sha"
        /// bind to the same member.
        /// </summary>
        private static readonly JsonSerializerOptions VerifiedIndexJsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Guards every _manifest* and _pendingManifest* field; they are read and written only as a
        /// group inside this lock.
        /// </summary>
        private static readonly object ManifestGate = new object();
        private static readonly SessionSyncScopeController SyncScopeController = new SessionSyncScopeController();
        private static readonly object CacheDirGate = new object();
        /// <summary>
        /// Guards every _verifiedIndex* field, including the pending and dirty delta sets.
        /// </summary>
        private static readonly object VerifiedIndexGate = new object();
        private static readonly object VerifiedIndexFlushGate = new object();
        private static readonly object KeystoreGate = new object();
        /// <summary>
        /// Grows only through Interlocked.Increment, so every MemoryCacheEntry gets a distinct
        /// sequence number even when entries are created concurrently.
        /// </summary>
        private static long _memoryCacheSeqCounter;
        /// <summary>
        /// Keys compare ordinally, so paths differing only in case are separate entries. Cleared on
        /// every session reset and pruned against each committed manifest.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MemoryCacheEntry> MemoryCache =
            new ConcurrentDictionary<string, MemoryCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Cleared together with MemoryCache on every session reset, so lookups made after a switch
        /// cannot join a download started under the previous token.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> InFlightFetches =
            new ConcurrentDictionary<string, Lazy<Task<byte[]>>>(StringComparer.Ordinal);
        private static string? _cacheDirectory;
        /// <summary>
        /// File map, its hash, and the account, origin and generation it belongs to;
        /// CommitManifestMemoryLocked sets these together and ResetActiveSessionCachesLocked clears
        /// them together.
        /// </summary>
        private static IReadOnlyDictionary<string, string>? _manifestFiles;
        private static string? _manifestSha;
        private static long _manifestAccountId;
        private static string? _manifestOrigin;
        private static long _manifestGeneration;
        private static long _manifestSyncSeqCounter;
        /// <summary>
        /// Highest sync sequence committed so far. A sync with a lower number for the same account
        /// and origin counts as superseded.
        /// </summary>
        private static long _lastCommittedManifestSyncSeq;
        /// <summary>
        /// Filled when a manifest is committed to memory with an envelope or plaintext that still
        /// has to reach disk. It follows the session to a new snapshot only for the same account
        /// and origin, and is then written by FlushPendingManifestEnvelopeIfAny in the background.
        /// </summary>
        private static byte[]? _pendingManifestEnvelope;
        private static byte[]? _pendingManifestPlain;
        private static SessionGenSnapshot _pendingManifestSnap;
        private static long _pendingManifestSyncSeq;
        private static string? _pendingManifestBaseDiskSha;
        private static string? _pendingManifestNewSha;
        /// <summary>
        /// Index entries keyed by path, plus the snapshot they belong to. Version counts changes
        /// and flushed version marks the last one persisted; the two differ while changes are
        /// unwritten.
        /// </summary>
        private static Dictionary<string, VerifiedEntry>? _verifiedIndex;
        private static SessionGenSnapshot _verifiedIndexSnap;
        private static bool _verifiedIndexDirty;
        private static long _verifiedIndexVersion;
        private static long _verifiedIndexFlushedVersion;
        /// <summary>
        /// Set while the on-disk index could not be loaded. Upserts and removals made meanwhile are
        /// buffered in the two pending sets and tied to _verifiedIndexPendingRetrySnap.
        /// </summary>
        private static bool _verifiedIndexDiskLoadPendingRetry;
        private static SessionGenSnapshot _verifiedIndexPendingRetrySnap;
        private static Dictionary<string, VerifiedEntry>? _verifiedIndexPendingUpserts;
        private static HashSet<string>? _verifiedIndexPendingRemovals;
        /// <summary>
        /// Changes not yet written to disk. A removal keeps a stamp and a version so
        /// RemovalStampAndVersionMatch can tell whether it was altered after a snapshot was taken.
        /// </summary>
        private static Dictionary<string, VerifiedEntry>? _verifiedIndexDirtyUpserts;
        private static HashSet<string>? _verifiedIndexDirtyRemovals;
        private static Dictionary<string, (long, long)>? _verifiedIndexDirtyRemovalStamps;
        private static Dictionary<string, long>? _verifiedIndexDirtyRemovalVersions;
        private static long _verifiedIndexRemovalSeq;
        private static int _verifiedIndexFlushFailureCount;
        /// <summary>
        /// Guards DetachedPendingIndexFlushes, which holds index changes of sessions that ended
        /// before their flush succeeded, keyed by string and retried on _detachedIndexRetryTimer.
        /// </summary>
        private static readonly object DetachedIndexGate = new object();
        private static readonly Dictionary<string, DetachedPendingIndexDelta> DetachedPendingIndexFlushes =
            new Dictionary<string, DetachedPendingIndexDelta>(StringComparer.Ordinal);
        private static System.Threading.Timer? _detachedIndexRetryTimer;
        private static int _syncBatchDepth;
        /// <summary>
        /// Used as an Interlocked flag; a session reset puts it back to 0 so disk-index warm-up can
        /// run again for the next session.
        /// </summary>
        private static int _warmDiskIndexStarted;
        private static int _mainManagedThreadId;
        private static System.Threading.Timer? _verifiedIndexDebounceTimer;
        private static string? _lastLoggedHttpSource;
        /// <summary>
        /// Holds the bound token, account id, HTTP origin and generation. Every session check and
        /// switch in this class goes through it.
        /// </summary>
        private static readonly ClientConnectionGenGuard SessionGenGuard = new ClientConnectionGenGuard();
        private static string? _cachedKeystoreRoot;
        private static byte[]? _cachedMasterKey;
        private static readonly string[] PrewarmPaths =
        {
            "official_layer_collision.json",
            "official_battle/actor_rules.json",
            "official_battle/background.json",
            "official_battle/evade.json",
            "official_battle/field.json",
        };
        private static readonly object DeferredIndexCleanupGate = new object();
        private static readonly Dictionary<string, DeferredStaleIndexCleanupItem> DeferredStaleIndexCleanups =
            new Dictionary<string, DeferredStaleIndexCleanupItem>(StringComparer.Ordinal);
        private static int _deferredStaleIndexCleanupScheduled;
        private static int _keystoreWarmupScheduled;
        private static bool _godotNativeReady;
        private static FieldInfo? _godotInitializedField;
        private static bool _godotInitializedFieldResolved;

        static RuntimeDataStore()
        {
            // 绝对 Timeout 设 InfiniteTimeSpan。
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false,
            };
            // With an infinite Timeout the client never cancels a request on its own because time
            // has passed, so any deadline has to be applied per request.
            Http = new HttpClient(handler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };

            CaptureMainThreadIfApplicable();
            // Last chance to persist verified-index changes. Exceptions are swallowed so a failed
            // flush cannot disturb process shutdown.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    FlushVerifiedIndexIfDirty(null);
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Size of a raw keystore file: 4 magic bytes + 1 flag byte + 32 key bytes = 37.
        /// </summary>
        private static int ExpectedUnixRawKeystoreBytes => KeystoreMagic.Length + 1 + MasterKeyBytes;

        private static MemoryCacheEntry CreateMemoryCacheEntry(byte[] bytes, string verifiedSha, long expiresAtUtcTicks)
        {
            // The first entry gets sequence 1, so 0 never identifies a real entry.
            return new MemoryCacheEntry(bytes, verifiedSha, expiresAtUtcTicks, Interlocked.Increment(ref _memoryCacheSeqCounter));
        }

        private static long NextVerifiedIndexRemovalSeq()
        {
            // Starts at 1 for the first removal, so 0 never identifies a real removal.
            return Interlocked.Increment(ref _verifiedIndexRemovalSeq);
        }

        /// <summary>
        /// True only when, for this key, both the version maps and both the stamp maps agree on
        /// whether an entry exists and, if it does, on its value. A null map counts as "absent".
        /// Example: versions 5 and 5 but stamps (3,7) and (3,8) gives false; a key absent from all
        /// four maps gives true.
        /// </summary>
        private static bool RemovalStampAndVersionMatch(
            Dictionary<string, (long, long)>? currentStamps,
            Dictionary<string, long>? currentVersions,
            Dictionary<string, (long, long)>? snapshotStamps,
            Dictionary<string, long>? snapshotVersions,
            string key)
        {
            long currentVersion = 0L;
            long snapshotVersion = 0L;
            bool hasCurrentVersion = currentVersions != null && currentVersions.TryGetValue(key, out currentVersion);
            bool hasSnapshotVersion = snapshotVersions != null && snapshotVersions.TryGetValue(key, out snapshotVersion);
            // The zero defaults are never compared on their own: values are checked only when both
            // sides have the key.
            if (hasCurrentVersion != hasSnapshotVersion || (hasCurrentVersion && currentVersion != snapshotVersion))
            {
                return false;
            }

            (long, long) currentStamp = default;
            (long, long) snapshotStamp = default;
            bool hasCurrentStamp = currentStamps != null && currentStamps.TryGetValue(key, out currentStamp);
            bool hasSnapshotStamp = snapshotStamps != null && snapshotStamps.TryGetValue(key, out snapshotStamp);
            // Presence must match before values are compared; a removal stamped on one side only
            // means the removal changed.
            if (hasCurrentStamp != hasSnapshotStamp)
            {
                return false;
            }
            if (hasCurrentStamp &&
                (currentStamp.Item1 != snapshotStamp.Item1 || currentStamp.Item2 != snapshotStamp.Item2))
            {
                return false;
            }
            return true;
        }

        public static string? OverrideOfflineDirectory { get; set; }

        public static string? OverrideCacheRootDirectory { get; set; }

        public static long CurrentConnectionGen => SessionGenGuard.CurrentGeneration;

        /// <summary>
        /// The snapshot carries the token, account id, HTTP origin and generation that later checks
        /// compare against.
        /// </summary>
        public static SessionGenSnapshot CaptureSessionSnapshot() => SessionGenGuard.Capture();

        /// <summary>
        /// The answer can already be stale when it returns; ExecuteIfCurrentSession keeps the check
        /// and the action together in one guard call.
        /// </summary>
        public static bool IsCurrentSession(SessionGenSnapshot expected) => SessionGenGuard.IsCurrent(expected);

        public static bool ExecuteIfCurrentSession(SessionGenSnapshot expected, Action action) =>
            SessionGenGuard.ExecuteIfCurrent(expected, action);

        public static bool TryExecuteIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Func<bool> tryAcceptLocked,
            bool consume = true)
        {
            return SessionGenGuard.TryExecuteIfUnauthorizedStillActive(clearedSnapshot, tryAcceptLocked, consume);
        }

        public static bool PeekIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Action onStillActiveLocked)
        {
            return SessionGenGuard.PeekAndExecuteIfUnauthorizedStillActive(clearedSnapshot, onStillActiveLocked);
        }

        public static bool ExecuteIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Action action) =>
            SessionGenGuard.ExecuteIfUnauthorizedStillActive(clearedSnapshot, action);

        public static bool TryClearSessionIfCurrent(SessionGenSnapshot expected)
        {
            // 清空会话 token / 内存缓存与捕获在同一锁内发生。
            bool publishedDetached = false;
            // Inside the guard's clear step, unflushed index changes of the expected session are
            // pulled out and queued as detached, then every active cache is wiped. Doing this in
            // the same step means no fetch can use the old token while caches are half-cleared.
            bool cleared = SessionGenGuard.TryClearIfCurrent(expected, () =>
            {
                var deltas = ExtractActiveUnflushedDeltasInsideLock(expected);
                publishedDetached = PublishCapturedDeltasToDetachedQueueInsideLock(deltas);
                ResetActiveSessionCachesLocked();
            });
            // The retry timer is armed only after the guard call has returned, and only when
            // something was actually queued.
            if (cleared && publishedDetached)
            {
                ScheduleDetachedIndexRetryAfterPublish();
            }
            return cleared;
        }

        /// <summary>
        /// 设置 session_token 并将其绑定到 account_id。
        /// </summary>
        public static SessionGenSnapshot SetSessionToken(
            string? token,
            long accountId = 0L,
            long? connectionGen = null,
            string? httpBaseUrl = null)
        {
            // Whitespace-only or null means "no token", for example "  " becomes null and " abc "
            // becomes "abc". A base URL is resolved only when there is a token, falling back to
            // TryGetHttpBaseUrl.
            string? normalizedToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            string? normalizedHttpBaseUrl = normalizedToken == null
                ? null
                : (!string.IsNullOrWhiteSpace(httpBaseUrl) ? httpBaseUrl : TryGetHttpBaseUrl());
            SessionGenSnapshot prevSnap = SessionGenGuard.Capture();

            // Only a previous session with a positive account id can change identity. Then a
            // cleared token, a different positive account, a different origin or different token
            // text each count. Example: previous account 7 with token "a", new call with account
            // 0, token "a" and the same origin is not a change.
            bool identityChanging = prevSnap.AccountId > 0
                && (normalizedToken == null
                    || (accountId > 0 && accountId != prevSnap.AccountId)
                    || !ServerOriginNormalizer.AreSameOrigin(prevSnap.HttpBaseUrl, normalizedHttpBaseUrl)
                    || !string.Equals(prevSnap.SessionToken ?? string.Empty, normalizedToken, StringComparison.Ordinal));

            if (identityChanging)
            {
                bool flushOk = false;
                try
                {
                    // Flushes with prevSnap before binding, while the old credentials are still
                    // the current ones. A thrown exception counts the same as a failed flush.
                    flushOk = FlushVerifiedIndexIfDirtyCore(prevSnap, false);
                }
                catch
                {
                    flushOk = false;
                }
                // If the old session's changes could not be written, they are kept in the detached
                // queue under prevSnap instead of being lost in the cache reset below.
                if (!flushOk)
                {
                    // 未落盘变更封存到 detached 队列，后续用 prevSnap 重试。
                    StashUnflushedDeltasForDetachedSession(prevSnap);
                }
            }

            // Set only by the handover callback, and only when a pending manifest was carried to
            // the new snapshot.
            System.Nullable<SessionGenSnapshot> pendingManifestFlushSnap = null;
            bool publishedDetachedOnSwitch = false;
            // BindSession gets two callbacks. The first moves prevSnap's remaining deltas to the
            // detached queue and wipes the active caches; the second hands the caches over to the
            // new snapshot. Both run inside the guard, so no slow work is done in them.
            SessionGenSnapshot bindSnap = SessionGenGuard.BindSession(
                normalizedToken,
                accountId,
                connectionGen,
                normalizedHttpBaseUrl,
                out bool sameSession,
                out long id,
                () =>
                {
                    var deltas = ExtractActiveUnflushedDeltasInsideLock(prevSnap);
                    publishedDetachedOnSwitch = PublishCapturedDeltasToDetachedQueueInsideLock(deltas);
                    ResetActiveSessionCachesLocked();
                },
                (SessionGenSnapshot newSnap) =>
                {
                    // 同代绑定：保留缓存，只换成新的会话快照。
                    if (HandoverSameSessionCachesLocked(newSnap))
                    {
                        pendingManifestFlushSnap = newSnap;
                    }
                });

            // Scheduled outside the guard, like every other detached retry.
            if (publishedDetachedOnSwitch)
            {
                ScheduleDetachedIndexRetryAfterPublish();
            }

            // 在 BindSession 锁外后台回填 pending manifest 信封。
            if (pendingManifestFlushSnap.HasValue)
            {
                SessionGenSnapshot flushSnap = pendingManifestFlushSnap.Value;
                // The task is discarded, so exceptions thrown by the background manifest write are
                // not observed here.
                _ = Task.Run(() => FlushPendingManifestEnvelopeIfAny(flushSnap));
            }

            // Old plaintext cache files are removed only once a session with a token is bound.
            if (bindSnap.HasToken)
            {
                CleanupLegacyRootPlaintextCache();
            }
            return bindSnap;
        }

        /// <summary>
        /// 在锁内完成「校验当前绑定并绑定新会话」，防止 TOCTOU（check-then-act）竞态。
        /// </summary>
        public static bool TryRebindSessionTokenIfCurrent(
            SessionGenSnapshot expectedCurrentSnap,
            string? token,
            long accountId,
            long? connectionGen,
            string? httpBaseUrl,
            out SessionGenSnapshot reboundSnap)
            => TryRebindSessionTokenIfCurrent(expectedCurrentSnap, token, accountId, connectionGen, httpBaseUrl, out reboundSnap, out _);

        public static bool TryRebindSessionTokenIfCurrent(
            SessionGenSnapshot expectedCurrentSnap,
            string? token,
            long accountId,
            long? connectionGen,
            string? httpBaseUrl,
            out SessionGenSnapshot reboundSnap,
            out SessionRebindFailureReason failureReason)
        {
            // Same normalization as SetSessionToken, so both paths bind identical token and origin
            // values for the same input.
            string? normalizedToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            string? normalizedHttpBaseUrl = normalizedToken == null
                ? null
                : (!string.IsNullOrWhiteSpace(httpBaseUrl) ? httpBaseUrl : TryGetHttpBaseUrl());

            System.Nullable<SessionGenSnapshot> pendingManifestFlushSnap = null;
            // The guard binds only if expectedCurrentSnap is still current. On a session change
            // this path passes ResetActiveSessionCachesLocked directly, so no deltas are pulled
            // into the detached queue and no flush is tried first, unlike SetSessionToken.
            if (!SessionGenGuard.TryRebindSessionIfCurrent(
                    expectedCurrentSnap,
                    normalizedToken,
                    accountId,
                    connectionGen,
                    normalizedHttpBaseUrl,
                    out reboundSnap,
                    out _,
                    out _,
                    out failureReason,
                    ResetActiveSessionCachesLocked,
                    (newSnap) =>
                    {
                        if (HandoverSameSessionCachesLocked(newSnap))
                        {
                            pendingManifestFlushSnap = newSnap;
                        }
                    }))
            {
                // On refusal nothing else is done: no manifest flush and no legacy cleanup.
                // reboundSnap and failureReason are whatever the guard reported.
                return false;
            }

            if (pendingManifestFlushSnap.HasValue)
            {
                var flushSnap = pendingManifestFlushSnap.Value;
                _ = Task.Run(() => FlushPendingManifestEnvelopeIfAny(flushSnap));
            }

            if (reboundSnap.HasToken)
            {
                CleanupLegacyRootPlaintextCache();
            }
            return true;
        }

        /// <summary>
        /// 同账号同 origin 的会话切换：将 verified index / manifest 迁移到新会话快照。
        /// 返回是否保留了待回填的 manifest。
        /// </summary>
        private static bool HandoverSameSessionCachesLocked(SessionGenSnapshot newSnap)
        {
            // Replaces the current sync scope, so a scope captured earlier through
            // TryGetSyncScopeForSession is no longer SyncScopeController.Current.
            RotateSyncScopeLocked();
            bool retainedPendingManifest = false;

            lock (VerifiedIndexGate)
            {
                // The index moves to the new snapshot only for the same account and the same
                // normalized origin; a null origin from the normalizer compares as an empty
                // string. Otherwise the index is left as it is.
                if (_verifiedIndex != null && _verifiedIndexSnap.AccountId == newSnap.AccountId &&
                    string.Equals(
                        ServerOriginNormalizer.FromHttpUrl(_verifiedIndexSnap.HttpBaseUrl) ?? string.Empty,
                        ServerOriginNormalizer.FromHttpUrl(newSnap.HttpBaseUrl) ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    _verifiedIndexSnap = newSnap;
                    // Unwritten changes are marked dirty again and a flush is scheduled, so they
                    // are written under the new snapshot rather than the one just replaced.
                    if (_verifiedIndexDirty || _verifiedIndexVersion != _verifiedIndexFlushedVersion)
                    {
                        _verifiedIndexDirty = true;
                        ScheduleVerifiedIndexFlushLocked();
                    }
                }

                // A failed disk load that is waiting for a retry follows the session under the
                // same account and origin rule. A flush is scheduled only if changes are buffered
                // for it.
                if (_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.AccountId == newSnap.AccountId &&
                    string.Equals(
                        ServerOriginNormalizer.FromHttpUrl(_verifiedIndexPendingRetrySnap.HttpBaseUrl) ?? string.Empty,
                        ServerOriginNormalizer.FromHttpUrl(newSnap.HttpBaseUrl) ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    _verifiedIndexPendingRetrySnap = newSnap;
                    if ((_verifiedIndexPendingUpserts?.Count ?? 0) > 0 ||
                        (_verifiedIndexPendingRemovals?.Count ?? 0) > 0)
                    {
                        ScheduleVerifiedIndexFlushLocked();
                    }
                }
            }

            lock (ManifestGate)
            {
                if (_manifestFiles != null && _manifestAccountId == newSnap.AccountId &&
                    string.Equals(
                        ServerOriginNormalizer.FromHttpUrl(_manifestOrigin) ?? string.Empty,
                        ServerOriginNormalizer.FromHttpUrl(newSnap.HttpBaseUrl) ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    // Only the generation moves forward; the file map and hash stay valid because
                    // account and origin are unchanged.
                    _manifestGeneration = newSnap.Generation;
                }

                // pending 的 manifest 只在同账号 / 同 origin 时带到新会话下回填。
                if (_pendingManifestEnvelope != null || _pendingManifestPlain != null)
                {
                    if (_pendingManifestSnap.AccountId == newSnap.AccountId &&
                        string.Equals(
                            ServerOriginNormalizer.FromHttpUrl(_pendingManifestSnap.HttpBaseUrl) ?? string.Empty,
                            ServerOriginNormalizer.FromHttpUrl(newSnap.HttpBaseUrl) ?? string.Empty,
                            StringComparison.Ordinal))
                    {
                        _pendingManifestSnap = newSnap;
                        retainedPendingManifest = true;
                    }
                }
            }

            return retainedPendingManifest;
        }

        private static void RotateSyncScopeLocked()
        {
            SyncScopeController.RotateScope();
        }

        private static bool TryGetSyncScopeForSession(
            SessionGenSnapshot expectedSnap,
            bool allowWithoutSession,
            out SessionSyncScope? syncScope)
        {
            SessionSyncScope? captured = null;
            if (!allowWithoutSession)
            {
                // The scope is read inside ExecuteIfCurrent, so a scope from a newer session is
                // never handed to work started for an older snapshot. A null Current also counts
                // as failure.
                if (!SessionGenGuard.ExecuteIfCurrent(expectedSnap, () => { captured = SyncScopeController.Current; })
                    || captured == null)
                {
                    syncScope = null;
                    return false;
                }
                syncScope = captured;
                return true;
            }
            // With allowWithoutSession the scope is read without any session check and can be null
            // even though true is returned.
            syncScope = SyncScopeController.Current;
            return true;
        }

        /// <summary>
        /// Order: rotate the scope, drop in-flight fetches before the memory cache, re-allow
        /// warm-up, then clear manifest state and index state under their own locks.
        /// </summary>
        private static void ResetActiveSessionCachesLocked()
        {
            RotateSyncScopeLocked();
            InFlightFetches.Clear();
            MemoryCache.Clear();
            Interlocked.Exchange(ref _warmDiskIndexStarted, 0);

            lock (ManifestGate)
            {
                _manifestFiles = null;
                _manifestSha = null;
                _manifestAccountId = 0L;
                _manifestOrigin = null;
                _manifestGeneration = 0L;
                _lastCommittedManifestSyncSeq = 0L;
                _pendingManifestEnvelope = null;
                _pendingManifestPlain = null;
                _pendingManifestSnap = default;
                _pendingManifestSyncSeq = 0L;
                _pendingManifestBaseDiskSha = null;
                _pendingManifestNewSha = null;
            }

            lock (VerifiedIndexGate)
            {
                _verifiedIndex = null;
                _verifiedIndexSnap = default;
                _verifiedIndexDirty = false;
                // Bumping the version and setting the flushed version equal to it leaves nothing
                // looking unwritten. Example: version 12 with flushed 10 becomes 13 and 13, so the
                // version check in HandoverSameSessionCachesLocked finds no pending work.
                _verifiedIndexVersion++;
                _verifiedIndexFlushedVersion = _verifiedIndexVersion;
                _verifiedIndexDiskLoadPendingRetry = false;
                _verifiedIndexPendingRetrySnap = default;
                _verifiedIndexPendingUpserts = null;
                _verifiedIndexPendingRemovals = null;
                _verifiedIndexDirtyUpserts = null;
                _verifiedIndexDirtyRemovals = null;
                _verifiedIndexDirtyRemovalStamps = null;
                _verifiedIndexDirtyRemovalVersions = null;
                _verifiedIndexFlushFailureCount = 0;
            }
        }

        /// <summary>
        /// Here origin and _manifestOrigin are compared as raw strings, not through
        /// ServerOriginNormalizer. Example: last committed 5 gives true for syncSeq 4 and false for
        /// 5; a different account always gives false.
        /// </summary>
        private static bool IsManifestSyncSeqSupersededLocked(SessionGenSnapshot snap, long syncSeq)
        {
            lock (ManifestGate)
            {
                if (_manifestAccountId == snap.AccountId &&
                    string.Equals(_manifestOrigin ?? string.Empty, snap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal))
                {
                    return syncSeq < _lastCommittedManifestSyncSeq;
                }
                return false;
            }
        }

        private static void CommitManifestMemoryLocked(
            SessionGenSnapshot syncSnap,
            Dictionary<string, string> fetched,
            string fetchedSha,
            long syncSeq,
            byte[]? pendingEnvelopeOnDiskFailure,
            byte[]? pendingPlainOnDiskFailure = null,
            string? pendingBaseDiskSha = null)
        {
            lock (ManifestGate)
            {
                _manifestFiles = fetched;
                _manifestSha = fetchedSha;
                _manifestAccountId = syncSnap.AccountId;
                _manifestOrigin = syncSnap.HttpBaseUrl;
                _manifestGeneration = syncSnap.Generation;
                // Math.Max keeps the mark from moving backwards. Example: with 9 already
                // committed, a commit with sequence 7 leaves it at 9.
                _lastCommittedManifestSyncSeq = Math.Max(_lastCommittedManifestSyncSeq, syncSeq);
                // A commit with nothing pending clears any earlier pending manifest, because the
                // new in-memory manifest replaces it.
                if (pendingEnvelopeOnDiskFailure != null || pendingPlainOnDiskFailure != null)
                {
                    _pendingManifestEnvelope = pendingEnvelopeOnDiskFailure;
                    _pendingManifestPlain = pendingPlainOnDiskFailure;
                    _pendingManifestSnap = syncSnap;
                    _pendingManifestSyncSeq = syncSeq;
                    _pendingManifestBaseDiskSha = pendingBaseDiskSha;
                    _pendingManifestNewSha = fetchedSha;
                }
                else
                {
                    _pendingManifestEnvelope = null;
                    _pendingManifestPlain = null;
                    _pendingManifestSnap = default;
                    _pendingManifestSyncSeq = 0L;
                    _pendingManifestBaseDiskSha = null;
                    _pendingManifestNewSha = null;
                }
            }
            // Pruning runs after ManifestGate is released and uses the fetched map directly.
            PruneMemoryCacheAgainstManifest(fetched);
        }

        private static bool HasSessionToken(out string token)
        {
            SessionGenSnapshot snap = SessionGenGuard.Capture();
            // With no session the token comes back as an empty string, never null.
            token = snap.SessionToken ?? string.Empty;
            return snap.HasToken;
        }

        private static bool IsBoundHttpOriginStillMatching(string? boundOrigin)
        {
            // An empty bound origin always counts as a mismatch, so no bearer token is sent.
            if (string.IsNullOrEmpty(boundOrigin))
            {
                return false;
            }
            string? liveOrigin = ClientConnectionGenGuard.NormalizeHttpBaseUrl(NetworkAutoload.Instance?.ServerHttpBaseUrl);
            // If the live origin is unknown (no NetworkAutoload instance or no URL), the bound
            // origin is accepted; only a known, different origin blocks the request.
            if (!string.IsNullOrEmpty(liveOrigin) && !string.Equals(liveOrigin, boundOrigin, StringComparison.Ordinal))
            {
                LogW($"[RuntimeDataStore] HTTP 源站漂移（bound={boundOrigin}, live={liveOrigin}），拒绝携带旧服 Bearer 令牌发往新服");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called from inside the guard's accept step for a 401, before OnSessionUnauthorized
        /// fires; its exceptions are logged and do not stop the clear.
        /// </summary>
        public static Action<SessionGenSnapshot>? OnSessionUnauthorizedInsideLock { get; set; }

        public static event Action<SessionGenSnapshot>? OnSessionUnauthorized;

        private static void HandleUnauthorized(string source, long requestGen, string? requestToken, string? requestHttpBaseUrl)
        {
            bool publishedDetachedOnUnauthorized = false;
            // The guard accepts the 401 only if the request's generation, token and origin still
            // describe the current session. Otherwise the response belongs to an older or
            // different session and everything is kept.
            if (!SessionGenGuard.TryAcceptUnauthorized(
                    requestGen,
                    requestToken,
                    requestHttpBaseUrl,
                    out SessionGenSnapshot clearedSnap,
                    () =>
                    {
                        // On acceptance, unflushed index changes go to the detached queue and all
                        // active caches are wiped inside the same guard step that drops the token.
                        var deltas = ExtractActiveUnflushedDeltasInsideLock(default(SessionGenSnapshot));
                        publishedDetachedOnUnauthorized = PublishCapturedDeltasToDetachedQueueInsideLock(deltas);
                        ResetActiveSessionCachesLocked();
                    },
                    (SessionGenSnapshot snap) =>
                    {
                        try
                        {
                            OnSessionUnauthorizedInsideLock?.Invoke(snap);
                        }
                        catch (Exception ex)
                        {
                            LogW("[RuntimeDataStore] OnSessionUnauthorizedInsideLock 回调异常: " + ex.Message);
                        }
                    }))
            {
                LogW($"[RuntimeDataStore] 忽略过期代次/异源 401（source={source}, reqGen={requestGen}, curGen={SessionGenGuard.CurrentGeneration}），保留当前有效会话令牌与缓存");
                return;
            }

            // Retry scheduling and the public event both happen after the guard call has returned.
            if (publishedDetachedOnUnauthorized)
            {
                ScheduleDetachedIndexRetryAfterPublish();
            }

            LogW($"[RuntimeDataStore] 服务端返回 401 未授权（source={source}, gen={clearedSnap.Generation}, account_id={clearedSnap.AccountId}, origin={clearedSnap.HttpBaseUrl}），已原子清空会话令牌、内存缓存与在途拉取状态");
            try
            {
                // Subscribers receive the snapshot that was cleared, not the now-empty current
                // session; their exceptions are logged only.
                OnSessionUnauthorized?.Invoke(clearedSnap);
            }
            catch (Exception ex)
            {
                LogW("[RuntimeDataStore] OnSessionUnauthorized 回调异常: " + ex.Message);
            }
        }
    }
}
