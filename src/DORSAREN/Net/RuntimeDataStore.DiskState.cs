/*
 * Moves runtime data between the HTTP server, an encrypted per-account disk cache and in-process
 * memory. Most methods take a SessionGenSnapshot and commit through
 * SessionGenGuard.ExecuteIfCurrent or WriteFileAtomicIfSessionCurrent, so work that outlives a
 * logout or account switch is dropped. Disk changes run under TryExecuteWithAccountCacheMutex,
 * with a timeout of 0 on the main thread and 3000 elsewhere. I/O, access, keystore and crypto
 * failures fall back to memory-only commits, or leave the manifest pending for
 * FlushPendingManifestEnvelopeIfAny. Verified-index flushes are scheduled only while
 * _syncBatchDepth is zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;

namespace DORSAREN.Net;

// Outer methods of the closure classes in RuntimeDataStore.DiskStateClosures (persist, disk loads, read, prune)
// and the manifest publish and HTTP helpers SyncManifestAsync and the fetch paths call.
public static partial class RuntimeDataStore
{
    /// <summary>
    /// State for one PersistVerified call, shared with the PersistDiskWrite and MemoryOnlyCommit
    /// closures so they all see the same values.
    /// </summary>
    private sealed class PersistContext
    {
        public SessionGenSnapshot expectedSnap;
        public string acctDir;
        public string cleanRel;
        /// <summary>
        /// The hash trimmed and lower-cased; the form passed to encryption and to the manifest
        /// check.
        /// </summary>
        public string normSha;
        public long accountId;
        public byte[] cachedBytes;
        /// <summary>
        /// Expiry in UTC ticks: reported by EncryptEnvelope on the disk path, otherwise now plus
        /// CacheTtl.
        /// </summary>
        public long actualExpTicks;
        /// <summary>
        /// Read after the write to decide whether to schedule an index flush.
        /// </summary>
        public bool scheduleDebounce;
        public Func<bool> stillListedCheck;

        /// <summary>The atomic move goes ahead only while the manifest still lists this hash.</summary>
        internal bool IsStillListedInManifest() => MatchesCurrentManifestLocked(expectedSnap, cleanRel, normSha);
    }

    private sealed partial class PersistDiskWrite
    {
        public PersistContext ctx;
        public Action commitMemoryOnlyAction;
        /// <summary>
        /// The value PersistVerified returns on the disk path; the fallback overwrites it.
        /// </summary>
        public bool committed;
        public byte[] envelope;
    }

    /// <summary>
    /// Encrypts verified bytes into the account cache and publishes them to memory and the
    /// verified index. Without an account directory, or when the disk write cannot run, only this
    /// process's memory cache is filled. Returns whether the bytes were committed anywhere.
    /// </summary>
    private static bool PersistVerified(SessionGenSnapshot expectedSnap, string cleanRel, byte[] bytes, string actualSha)
    {
        // Null bytes, a blank hash or a superseded session commit nothing.
        if (bytes == null || string.IsNullOrWhiteSpace(actualSha) || !SessionGenGuard.IsCurrent(expectedSnap))
            return false;
        var ctx = new PersistContext
        {
            expectedSnap = expectedSnap,
            cleanRel = cleanRel,
            normSha = actualSha.Trim().ToLowerInvariant(),
            accountId = expectedSnap.AccountId,
            cachedBytes = CloneBytes(bytes),
        };
        // Without a positive account id or a cache directory, the bytes live only in this
        // process's memory and expire CacheTtl from now.
        if (ctx.accountId <= 0 || !TryGetAccountCacheDirectory(expectedSnap, out ctx.acctDir))
        {
            ctx.actualExpTicks = DateTime.UtcNow.Ticks + CacheTtl.Ticks;
            return CommitPersistToMemoryOnly(ctx);
        }

        EnsureDiskVerifiedIndexLoaded(expectedSnap);
        var persist = new PersistDiskWrite { ctx = ctx };
        try
        {
            // Encryption takes origin, account, path and hash along with the bytes, and reports
            // the expiry it sealed.
            persist.envelope = EncryptEnvelope(expectedSnap.HttpBaseUrl, ctx.accountId, cleanRel, ctx.normSha, bytes, out ctx.actualExpTicks);
            // A mutex timeout is turned into an IOException so it joins the same memory-only
            // fallback.
            if (!TryExecuteWithAccountCacheMutex(ctx.acctDir, IsRunningOnMainThread() ? 0 : 3000, persist.WriteUnderAccountMutex))
                throw new IOException("获取账号缓存跨进程互斥锁超时 rel=" + cleanRel);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or KeystoreUnavailableException or CryptographicException)
        {
            // Only I/O, access, keystore and crypto errors fall back; other exceptions propagate
            // to the caller.
            LogW($"[RuntimeDataStore] PersistVerified 落盘失败，降级仅提交本进程内存缓存 rel={cleanRel}: {ex.Message}");
            // If encryption threw, actualExpTicks may still be zero, so a fresh CacheTtl expiry is
            // used.
            if (ctx.actualExpTicks <= 0)
                ctx.actualExpTicks = DateTime.UtcNow.Ticks + CacheTtl.Ticks;
            persist.committed = CommitPersistToMemoryOnly(ctx);
        }

        // Inside a sync batch no flush is scheduled here.
        if (ctx.scheduleDebounce && Volatile.Read(ref _syncBatchDepth) == 0)
            ScheduleVerifiedIndexFlush();
        return persist.committed;
    }

    private static bool CommitPersistToMemoryOnly(PersistContext ctx)
    {
        var mem = new MemoryOnlyCommit { ctx = ctx };
        SessionGenGuard.ExecuteIfCurrent(ctx.expectedSnap, mem.Commit);
        // The result is read from mem after ExecuteIfCurrent has either run Commit or skipped it.
        return mem.memCommitted;
    }

    /// <summary>
    /// Attaches the account's _verified_index.json as this session's index unless it already owns
    /// one. A transient read marks the load for retry; a corrupt file starts an empty dirty index.
    /// </summary>
    private static void EnsureDiskVerifiedIndexLoaded(SessionGenSnapshot expectedSnap)
    {
        if (expectedSnap.AccountId <= 0)
            return;
        // Ownership is checked under VerifiedIndexGate, but the file is read outside it; attaching
        // happens later under the session guard.
        lock (VerifiedIndexGate)
        {
            if (IsVerifiedIndexOwnedBy(expectedSnap))
                return;
        }
        if (!TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
            return;

        var st = new VerifiedIndexLoad { expectedSnap = expectedSnap, path = VerifiedIndexFilePath(acctDir) };
        // The stamp is taken before the read and kept on st for AttachLoadedIndex.
        st.hasFileStamp = TryCaptureFileStamp(st.path, out st.fileLength, out st.fileLastWriteUtcTicks);
        DiskIndexMergeReadResult result = TryReadDiskVerifiedIndexForMerge(expectedSnap, st.path, out Dictionary<string, VerifiedEntry> disk);
        // A transient read attaches nothing; MarkRetryIfNotOwned runs only while the session is
        // current.
        if (result == DiskIndexMergeReadResult.TransientFailure)
        {
            SessionGenGuard.ExecuteIfCurrent(expectedSnap, st.MarkRetryIfNotOwned);
            return;
        }
        st.corruptFile = result == DiskIndexMergeReadResult.Corrupt;
        // Any result other than Loaded, a missing file included, gives an empty ordinal-keyed
        // index; only Corrupt sets corruptFile.
        st.loaded = result == DiskIndexMergeReadResult.Loaded
            ? new Dictionary<string, VerifiedEntry>(disk, StringComparer.Ordinal)
            : new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
        SessionGenGuard.ExecuteIfCurrent(expectedSnap, st.AttachLoadedIndex);
    }

    /// <summary>
    /// Loads the account's encrypted _manifest.json into memory when no manifest of this session is
    /// held. A missing or unreadable file leaves memory as it is.
    /// </summary>
    private static void EnsureDiskManifestLoaded(SessionGenSnapshot expectedSnap)
    {
        if (expectedSnap.AccountId <= 0)
            return;
        lock (ManifestGate)
        {
            // The load is skipped only when the held manifest matches account, generation and
            // origin, with a null origin counting as empty.
            if (_manifestFiles != null && _manifestAccountId == expectedSnap.AccountId && _manifestGeneration == expectedSnap.Generation
                && string.Equals(_manifestOrigin ?? string.Empty, expectedSnap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal))
                return;
        }
        if (!TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
            return;

        var st = new ManifestLoad { expectedSnap = expectedSnap, path = ManifestCacheFilePath(acctDir) };
        st.hasFileStamp = TryCaptureFileStamp(st.path, out st.fileLength, out st.fileLastWriteUtcTicks);
        DiskManifestReadStatus status = TryReadDiskManifestSnapshot(expectedSnap, acctDir, out Dictionary<string, string>? disk, out string rawSha);
        if (status == DiskManifestReadStatus.Loaded && disk != null)
        {
            st.parsed = disk;
            st.sha = rawSha;
        }
        else if (status == DiskManifestReadStatus.Corrupt)
        {
            st.corrupt = true;
        }
        else
        {
            // Any other status, such as a missing or transiently unreadable file, returns here
            // without changing memory; a corrupt file still goes through ApplyLoadedManifest,
            // flagged.
            return;
        }
        SessionGenGuard.ExecuteIfCurrent(expectedSnap, st.ApplyLoadedManifest);
    }

    /// <summary>
    /// Reads one cached envelope, decrypts it under the expected hash and publishes it to memory
    /// (and the index when it needed verifying). candidateInvalidated reports a stale or corrupt
    /// file, which the caller may clean up.
    /// </summary>
    private static bool TryReadVerifiedCachedBytes(SessionGenSnapshot expectedSnap, string cleanRel, string cachePath, string expectedSha, out byte[] bytes,
        bool isUnmanifestedFallback, long? expectedInitialSize, long? expectedInitialTicks, bool preserveVerifiedIndexOnDelete, out bool candidateInvalidated)
    {
        // Outputs are set first, so every false return yields an empty array.
        bytes = Array.Empty<byte>();
        candidateInvalidated = false;
        if (string.IsNullOrWhiteSpace(expectedSha) || !TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
            return false;

        var st = new CachedRead
        {
            cleanRel = cleanRel,
            expectedSnap = expectedSnap,
            cachePath = cachePath,
            fromUnmanifestedIndex = isUnmanifestedFallback,
            normSha = expectedSha.Trim().ToLowerInvariant(),
        };
        st.check = CheckDiskFileAgainstIndex(expectedSnap, cleanRel, cachePath, st.normSha, out st.diskSize, out st.diskTicks,
            isUnmanifestedFallback, expectedInitialSize, expectedInitialTicks, preserveVerifiedIndexOnDelete);
        // A stale hit reports invalidation but deletes nothing here.
        if (st.check == DiskIndexCheck.HitStale)
        {
            candidateInvalidated = true;
            return false;
        }
        // Any other check result fails without marking the candidate invalid.
        if (st.check != DiskIndexCheck.HitValid && st.check != DiskIndexCheck.NeedVerify)
            return false;

        // The bytes must come from the same file the check saw; another stamp means it was replaced.
        if (!RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(acctDir, cachePath, ResolveTrustedCacheAnchorDirectory(), MaxEnvelopeFileBytes,
                out byte[] envelope, out _, out long readSize, out long readTicks)
            || readSize != st.diskSize || readTicks != st.diskTicks)
            return false;

        // Decryption is keyed by origin, account, path and hash, and the plaintext's SHA-256 must
        // equal the expected hash in any letter case.
        if (!TryDecryptEnvelope(expectedSnap.HttpBaseUrl, expectedSnap.AccountId, cleanRel, st.normSha, envelope, out st.plaintext, out st.expiresAtTicks, out string reason)
            || !string.Equals(ComputeSha256Hex(st.plaintext), st.normSha, StringComparison.OrdinalIgnoreCase))
        {
            LogW($"[RuntimeDataStore] 磁盘缓存解密或校验失败，按陈旧文件处理 rel={cleanRel} reason={reason}");
            candidateInvalidated = true;
            // The delete is given the size and timestamp that the index check saw.
            DeleteStaleDiskFile(expectedSnap, cleanRel, cachePath, st.diskSize, st.diskTicks, st.normSha, false,
                isUnmanifestedFallback ? st.normSha : null, false, preserveVerifiedIndexOnDelete);
            return false;
        }

        SessionGenGuard.ExecuteIfCurrent(expectedSnap, st.AcceptRead);
        // A dirty index left by AcceptRead is flushed only outside a sync batch.
        if (st.dirty && Volatile.Read(ref _syncBatchDepth) == 0)
            ScheduleVerifiedIndexFlush();
        if (!st.accepted)
            return false;
        // resolvedBytes, when AcceptRead set it, is used in place of the decrypted plaintext.
        bytes = CloneBytes(st.resolvedBytes ?? st.plaintext);
        return true;
    }

    /// <summary>
    /// Deletes account cache files no longer referenced by the new manifest, and legacy isolated
    /// copies whose migrated copy verifies; then trims the verified index. Temp files of
    /// concurrent writers are left alone. Returns the number of files deleted.
    /// </summary>
    private static int PruneStaleCacheFiles(SessionGenSnapshot expectedSnap, Dictionary<string, string> manifest)
    {
        if (manifest == null || !TryGetAccountCacheDirectory(expectedSnap, out string acctDir) || !Directory.Exists(acctDir))
            return 0;
        var ctx = new PruneContext { expectedSnap = expectedSnap, acctDir = acctDir, trustedAnchor = ResolveTrustedCacheAnchorDirectory(), manifest = manifest };
        // Nothing is pruned unless the directory chain from the trusted anchor passes this check.
        if (!RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(acctDir, ctx.trustedAnchor))
            return 0;

        // Maps each isolated physical path on disk to its manifest key.
        var isoMap = RuntimeCaseInsensitivePathResolver.BuildIsolatedPhysicalToLogicalMap(manifest);
        // Manifest keys found on disk, directly or through an isolated copy;
        // PruneVerifiedIndexKeys receives this set.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int lockTimeout = IsRunningOnMainThread() ? 0 : 3000;
        int pruned = 0;
        IEnumerable<string> files;
        try
        {
            // The listing is materialised before any deletion starts, and reparse points are
            // skipped so links are not followed.
            files = Directory.EnumerateFiles(acctDir, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogW("[RuntimeDataStore] 枚举账号缓存目录失败，跳过本轮清理: " + ex.Message);
            return 0;
        }

        foreach (string full in files)
        {
            // Stops as soon as the session changes; files already deleted stay counted.
            if (!SessionGenGuard.IsCurrent(expectedSnap))
                break;
            // Separators are normalised before the manifest lookup, e.g. sub\a.bin becomes
            // sub/a.bin.
            string rel = Path.GetRelativePath(acctDir, full).Replace('\\', '/');
            // The manifest file, the index file and .tmp files are never candidates.
            if (string.Equals(rel, "_manifest.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(rel, "_verified_index.json", StringComparison.OrdinalIgnoreCase)
                || rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                continue;
            if (manifest.ContainsKey(rel))
            {
                seen.Add(rel);
                continue;
            }
            // A file that vanished or cannot be stamped is skipped.
            if (!TryCaptureFileStamp(full, out long preLen, out long preTicks))
                continue;
            var n = new PruneFile
            {
                full = full,
                preLen = preLen,
                preTicks = preTicks,
                rel = rel,
                isReservedIsoDir = RuntimeCaseInsensitivePathResolver.IsReservedIsolationDirRelPath(rel),
                ctx = ctx,
            };
            // An isolated copy marks its logical key as seen. It is deleted only when it sits at
            // the legacy isolated path and the migrated copy exists, and then only by
            // DeleteLegacyIfMigrated under the account mutex.
            if (isoMap.TryGetValue(rel, out string logical))
            {
                seen.Add(logical);
                string migratedIsoPath = ToOsPath(acctDir, RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(logical));
                if (string.Equals(rel, RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(logical), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(migratedIsoPath))
                {
                    var migrate = new LegacyCopyDelete { matchedKey = logical, migratedIsoPath = migratedIsoPath, file = n };
                    if (TryExecuteWithAccountCacheMutex(acctDir, lockTimeout, migrate.DeleteLegacyIfMigrated) && migrate.legacyMigratedDeleted)
                        pruned++;
                }
                continue;
            }
            // Everything else is an orphan candidate; CheckReferencesAndDelete decides under the
            // mutex, and only isoDeleted counts.
            var orphan = new OrphanDelete { file = n };
            if (TryExecuteWithAccountCacheMutex(acctDir, lockTimeout, orphan.CheckReferencesAndDelete) && orphan.isoDeleted)
                pruned++;
        }

        // Runs even when the loop stopped early on a session change.
        PruneVerifiedIndexKeys(expectedSnap, acctDir, seen, manifest);
        return pruned;
    }

    /// <summary>Writes a manifest left pending by an earlier failed disk write, if it belongs to this session.</summary>
    private static void FlushPendingManifestEnvelopeIfAny(SessionGenSnapshot expectedSnap)
    {
        byte[]? env;
        byte[]? plain;
        SessionGenSnapshot pendingSnap;
        long pendingSeq;
        string? baseDiskSha;
        string? newSha;
        // Pending state is copied under ManifestGate and used outside it.
        lock (ManifestGate)
        {
            env = _pendingManifestEnvelope;
            plain = _pendingManifestPlain;
            pendingSnap = _pendingManifestSnap;
            pendingSeq = _pendingManifestSyncSeq;
            baseDiskSha = _pendingManifestBaseDiskSha;
            newSha = _pendingManifestNewSha;
        }
        // Ends here when nothing is pending, when the pending manifest belongs to another
        // snapshot, when the session is stale, or when there is no cache directory.
        if ((env == null && plain == null) || !pendingSnap.Equals(expectedSnap) || !SessionGenGuard.IsCurrent(expectedSnap)
            || !TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
            return;
        try
        {
            // A pending plaintext without envelope means encryption itself failed last time.
            byte[] envelope = env ?? EncryptEnvelope(expectedSnap.HttpBaseUrl, expectedSnap.AccountId, "_manifest.json", "", plain!, out _);
            string manifestPath = ManifestCacheFilePath(acctDir);
            // On a mutex timeout the pending state is kept for the next call.
            if (!TryExecuteWithAccountCacheMutex(acctDir, IsRunningOnMainThread() ? 0 : 3000,
                    () => ResumePendingManifestWrite(expectedSnap, acctDir, manifestPath, baseDiskSha, newSha, pendingSeq, envelope)))
                LogD("[RuntimeDataStore] 续写挂起 _manifest.json 获取账号互斥锁超时，保留挂起待下次续写");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or KeystoreUnavailableException or CryptographicException)
        {
            // Only I/O, access, keystore and crypto failures are caught here, leaving the pending
            // manifest in place; other exceptions propagate.
            LogW("[RuntimeDataStore] 续写挂起 _manifest.json 失败，保留挂起待下次续写: " + ex.Message);
        }
    }

    /// <summary>
    /// Commits a fetched manifest to memory unless a newer sync already committed. With an
    /// envelope or plaintext, the manifest is kept pending for a later disk write, based on the
    /// manifest this process last held for the account.
    /// </summary>
    private static void CommitManifestToMemory(SessionGenSnapshot syncSnap, Dictionary<string, string> fetched, string fetchedSha, long syncSeq,
        byte[]? pendingEnvelope, byte[]? pendingPlain)
    {
        // A commit from an older sync sequence is discarded.
        if (IsManifestSyncSeqSupersededLocked(syncSnap, syncSeq))
            return;
        string? baseDiskSha = null;
        if (pendingEnvelope != null || pendingPlain != null)
        {
            lock (ManifestGate)
            {
                // The base is the manifest hash this process holds for the account, or null when
                // it holds another account's manifest.
                baseDiskSha = _manifestAccountId == syncSnap.AccountId ? _manifestSha : null;
            }
        }
        CommitManifestMemoryLocked(syncSnap, fetched, fetchedSha, syncSeq, pendingEnvelope, pendingPlain, baseDiskSha);
    }

    /// <summary>
    /// Runs under the account mutex: refuses to overwrite a manifest a peer process published
    /// after this sync's base, otherwise writes the envelope atomically and commits memory inside
    /// the same session lock. A transient read of an existing file throws, so the caller keeps the
    /// manifest pending.
    /// </summary>
    private static bool PublishManifestUnderAccountMutex(SessionGenSnapshot syncSnap, string acctDir, string manifestPath, byte[] envelope, byte[] plain,
        Dictionary<string, string> fetched, string fetchedSha, string? syncBaseDiskManifestSha, long syncSeq, out bool peerPublishedNewerManifest)
    {
        peerPublishedNewerManifest = false;
        DiskManifestReadStatus status = TryReadDiskManifestSnapshot(syncSnap, acctDir, out _, out string liveSha);
        // If the file exists but reads transiently, the throw keeps the caller's pending copy; a
        // transient result with no file falls through to the write.
        if (status == DiskManifestReadStatus.TransientReadFailure && File.Exists(manifestPath))
            throw new IOException("共享盘 _manifest.json 暂态不可读，暂不覆盖: " + manifestPath);
        if (status == DiskManifestReadStatus.Loaded && !string.IsNullOrEmpty(liveSha))
        {
            // Disk already holds the fetched manifest, so nothing is written and only memory is
            // committed.
            if (string.Equals(liveSha, fetchedSha, StringComparison.OrdinalIgnoreCase))
                return SessionGenGuard.ExecuteIfCurrent(syncSnap, () => CommitManifestToMemory(syncSnap, fetched, fetchedSha, syncSeq, null, null));
            // Any other live hash must equal the sync's base. With no base the comparison is
            // against empty, so any loaded live manifest counts as a peer's; e.g. base null with a
            // live hash present sets peerPublishedNewerManifest.
            if (!string.Equals(liveSha, syncBaseDiskManifestSha ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                LogW("[RuntimeDataStore] 同行进程已发布更新 _manifest.json，放弃本次覆盖 base=" + (syncBaseDiskManifestSha ?? "<none>") + " live=" + liveSha);
                peerPublishedNewerManifest = true;
                return false;
            }
        }
        // The last delegate reports whether this sync is still the newest when the write
        // completes.
        return WriteFileAtomicIfSessionCurrent(syncSnap, manifestPath, envelope,
            () => CommitManifestToMemory(syncSnap, fetched, fetchedSha, syncSeq, null, null),
            () => !IsManifestSyncSeqSupersededLocked(syncSnap, syncSeq));
    }

    private static HttpRequestMessage CreateManifestRequest(string httpBase, string token, string? knownSha)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, httpBase + "/runtime-data/manifest");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A known hash is sent as a quoted, trimmed, lower-case ETag, e.g. " AB12 " becomes "ab12"
        // in quotes. A 304 reply then comes back from HttpGetWithStallTimeoutAsync with a null
        // body, since 304 is not a success code.
        if (!string.IsNullOrWhiteSpace(knownSha))
            request.Headers.TryAddWithoutValidation("If-None-Match", "\"" + knownSha.Trim().ToLowerInvariant() + "\"");
        return request;
    }

    /// <summary>
    /// GET with a header timeout and a body stall timeout. Timeouts, network errors and 5xx are
    /// retried up to maxAttempts (at most HttpMaxAttempts); a body over the decompressed limit
    /// throws RuntimePayloadTooLargeException. Non-success codes return with a null body.
    /// </summary>
    private static async Task<(HttpStatusCode status, string? shaHeader, byte[]? body)> HttpGetWithStallTimeoutAsync(
        Func<HttpRequestMessage> createRequest, int maxAttempts, CancellationToken ct)
    {
        // maxAttempts is clamped to the range 1 to HttpMaxAttempts, e.g. 0 becomes 1.
        int attempts = Math.Clamp(maxAttempts, 1, HttpMaxAttempts);
        for (int attempt = 1; ; attempt++)
        {
            // Caller cancellation is checked before each attempt.
            ct.ThrowIfCancellationRequested();
            try
            {
                using HttpRequestMessage request = createRequest();
                using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The header timeout covers only SendAsync; the body has its own stall timer.
                headerCts.CancelAfter(TimeSpan.FromSeconds(HttpHeaderTimeoutSec));
                using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false);
                string? sha = response.Headers.TryGetValues("X-Content-Sha256", out var values) ? values.FirstOrDefault() : null;
                // A 5xx is retried while attempts remain; on the last attempt it falls through to
                // the non-success return.
                if ((int)response.StatusCode >= 500 && attempt < attempts)
                    continue;
                if (!response.IsSuccessStatusCode)
                    return (response.StatusCode, sha, null);
                // A declared length over the limit fails before any body is read; payload-size
                // exceptions are not caught, so they are never retried.
                if (response.Content.Headers.ContentLength > MaxDecompressedPayloadBytes)
                    throw new RuntimePayloadTooLargeException(MaxDecompressedPayloadBytes, $"HTTP 响应体声明长度超过上限 {MaxDecompressedPayloadBytes} 字节");

                await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var body = new MemoryStream();
                using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var buffer = new byte[81920];
                while (true)
                {
                    // Resetting the timer before each read makes it measure a stall between
                    // chunks, not total download time, so a slow but steady body never trips it.
                    stallCts.CancelAfter(TimeSpan.FromSeconds(HttpReadStallTimeoutSec));
                    int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), stallCts.Token).ConfigureAwait(false);
                    if (read <= 0)
                        break;
                    // Checked before writing, so the buffer never grows past the limit.
                    if (body.Length + read > MaxDecompressedPayloadBytes)
                        throw new RuntimePayloadTooLargeException(MaxDecompressedPayloadBytes, $"HTTP 响应体超过上限 {MaxDecompressedPayloadBytes} 字节");
                    body.Write(buffer, 0, read);
                }
                return (response.StatusCode, sha, body.ToArray());
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller did not request means a header or stall timeout: it is
                // retried, and on the last attempt becomes a TimeoutException. Network errors
                // retry only while attempts remain; the filter lets the last one propagate.
                if (attempt >= attempts)
                    throw new TimeoutException($"HTTP 请求响应头或响应体停滞超时（attempts={attempts}）");
            }
            catch (HttpRequestException) when (attempt < attempts)
            {
            }
        }
    }
}
