/*
 * Keeps the runtime data manifest for the current session in sync with the server, and answers
 * existence, listing and read queries against an offline directory, the manifest, the verified
 * index, the per-account disk cache and the memory cache. SyncManifestAsync tries HTTP first and
 * falls back to WebSocket. It commits the result to disk under a cross-process account mutex, or
 * to memory alone, and then prunes and prewarms. Every stage re-checks that the session generation
 * is still current and that no newer sync sequence has started. Reads capture a SessionGenSnapshot
 * once and check their offline, manifest and cache sources in a fixed order under ManifestGate and
 * VerifiedIndexGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net;

public static partial class RuntimeDataStore
{
    /// <summary>
    /// Returns true only when this call's manifest was committed, or a 304 confirmed the cached
    /// one, and the session and sequence were still current at the end. In offline mode with no
    /// token it returns true even when no server could be reached. A caller may pass an earlier
    /// snapshot; that snapshot is still rejected if its generation is no longer current, unless an
    /// offline directory exists.
    /// </summary>
    public static async Task<bool> SyncManifestAsync(SessionGenSnapshot? expectedSession = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        CaptureMainThreadIfApplicable();
        // With an offline directory present, the token and generation checks below are skipped, so
        // offline play can sync without a live session.
        bool hasOffline = ResolveOfflineDirectory() != null;
        if (!hasOffline && !HasSessionToken(out _))
        {
            LogD("[RuntimeDataStore] 登录前未注入会话令牌，跳过 manifest 同步（零 HTTP/WS）");
            return false;
        }

        SessionGenSnapshot syncSnap = expectedSession ?? SessionGenGuard.Capture();
        if (!hasOffline && (!syncSnap.HasToken || !SessionGenGuard.IsCurrent(syncSnap)))
        {
            LogD("[RuntimeDataStore] 会话快照已过期，跳过 manifest 同步");
            return false;
        }
        // The scope supplies the per-session gate and a cancellation source that is cancelled when
        // the session switches or logs out.
        if (!TryGetSyncScopeForSession(syncSnap, hasOffline, out SessionSyncScope syncScope))
        {
            LogD("[RuntimeDataStore] 会话快照已过期，跳过 manifest 同步");
            return false;
        }

        CleanupLegacyRootPlaintextCache();
        long syncGen = syncSnap.Generation;
        long syncAccountId = syncSnap.AccountId;
        string syncToken = syncSnap.SessionToken ?? string.Empty;
        // Each call takes a strictly increasing sequence number, so a later sync can mark this one
        // as superseded and make it bail out at any checkpoint.
        long mySyncSeq = Interlocked.Increment(ref _manifestSyncSeqCounter);

        using CancellationTokenSource linkedScopeCts = CancellationTokenSource.CreateLinkedTokenSource(ct, syncScope.Cts.Token);
        CancellationToken syncCt = linkedScopeCts.Token;
        bool gateEntered = false;
        try
        {
            // Only one sync per session scope runs past this point. gateEntered records whether
            // the finally block must release the gate.
            await syncScope.ManifestGate.WaitAsync(syncCt).ConfigureAwait(false);
            gateEntered = true;
            // The verified index is flushed only when the outermost nested sync leaves (depth back
            // to 0), which batches its writes.
            Interlocked.Increment(ref _syncBatchDepth);
            try
            {
                syncCt.ThrowIfCancellationRequested();
                // Waiting on the gate may have taken long enough for the session or the sequence
                // to become stale, so both are checked again before any work.
                if (!hasOffline && !SessionGenGuard.IsCurrent(syncSnap))
                {
                    return false;
                }
                if (IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq))
                {
                    return false;
                }
                EnsureDiskManifestLoaded(syncSnap);
                EnsureDiskVerifiedIndexLoaded(syncSnap);
                FlushPendingManifestEnvelopeIfAny(syncSnap);

                // The hash of the manifest currently on disk is the base the publish step compares
                // against, to detect a newer manifest written by another process. On a transient
                // read failure the in-memory hash stands in, but only if it belongs to the same
                // account.
                string? syncBaseDiskManifestSha = null;
                if (syncAccountId > 0L && TryGetAccountCacheDirectory(syncSnap, out string baseAcctDir))
                {
                    DiskManifestReadStatus diskStatus = TryReadDiskManifestSnapshot(syncSnap, baseAcctDir, out _, out string diskSha);
                    if (diskStatus == DiskManifestReadStatus.Loaded)
                    {
                        syncBaseDiskManifestSha = diskSha;
                    }
                    else if (diskStatus == DiskManifestReadStatus.TransientReadFailure)
                    {
                        lock (ManifestGate)
                        {
                            syncBaseDiskManifestSha = _manifestAccountId == syncAccountId ? _manifestSha : null;
                        }
                    }
                }

                string? expectedCurrentSha = null;
                bool hasCachedManifest = false;
                int cachedManifestCount = 0;
                // A conditional request is sent only for a fully committed in-memory manifest with
                // no pending envelope or plaintext, for the same account and the same origin.
                // Otherwise expectedCurrentSha stays null and the server has to send the full
                // body.
                lock (ManifestGate)
                {
                    if (_manifestFiles != null && _manifestAccountId == syncAccountId && _pendingManifestEnvelope == null && _pendingManifestPlain == null
                        && string.Equals(_manifestOrigin ?? string.Empty, syncSnap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal))
                    {
                        hasCachedManifest = true;
                        expectedCurrentSha = _manifestSha;
                        cachedManifestCount = _manifestFiles.Count;
                    }
                }

                Dictionary<string, string>? fetched = null;
                string? fetchedSha = null;
                string? rawManifestJson = null;
                string? httpBase = syncSnap.HttpBaseUrl;
                if (!syncCt.IsCancellationRequested && !string.IsNullOrEmpty(httpBase) && !string.IsNullOrEmpty(syncToken) && IsBoundHttpOriginStillMatching(httpBase))
                {
                    try
                    {
                        var (status, shaHeader, body) = await HttpGetWithStallTimeoutAsync(
                            () => CreateManifestRequest(httpBase, syncToken, expectedCurrentSha), 2, syncCt).ConfigureAwait(false);
                        if (syncCt.IsCancellationRequested)
                        {
                            return false;
                        }
                        if (status == HttpStatusCode.Unauthorized)
                        {
                            HandleUnauthorized("manifest", syncGen, syncToken, httpBase);
                            return false;
                        }
                        // A 304 without a cached manifest skips this branch and the 2xx branch, so
                        // fetched stays null and the WebSocket fallback runs.
                        if (status == HttpStatusCode.NotModified && hasCachedManifest)
                        {
                            if (!SessionGenGuard.IsCurrent(syncSnap) || syncCt.IsCancellationRequested || IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq))
                            {
                                return false;
                            }
                            FlushPendingManifestEnvelopeIfAny(syncSnap);
                            LogD($"[RuntimeDataStore] manifest 304 命中缓存 files={cachedManifestCount}");
                            await PrewarmAsync(syncSnap, syncCt).ConfigureAwait(false);
                            return !syncCt.IsCancellationRequested && SessionGenGuard.IsCurrent(syncSnap) && !IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq);
                        }
                        // The body is accepted only if the X-Content-Sha256 header matches the
                        // SHA-256 computed over the received bytes, compared case-insensitively
                        // after trimming. A missing header or a mismatch rejects the sync
                        // outright, with no fallback.
                        if ((int)status >= 200 && (int)status < 300 && body != null)
                        {
                            string actualSha = ComputeSha256Hex(body);
                            if (string.IsNullOrWhiteSpace(shaHeader) || !string.Equals(shaHeader.Trim(), actualSha, StringComparison.OrdinalIgnoreCase))
                            {
                                LogE("[RuntimeDataStore] HTTP manifest 缺失或错配 X-Content-Sha256 摘要头，立即拒收 header=" + (shaHeader ?? "<null>") + " actual=" + actualSha);
                                return false;
                            }
                            rawManifestJson = Encoding.UTF8.GetString(body);
                            fetchedSha = actualSha;
                            fetched = ParseManifestFiles(rawManifestJson);
                        }
                    }
                    catch (RuntimePayloadTooLargeException ex)
                    {
                        LogE("[RuntimeDataStore] HTTP manifest 解压负载超限，立即中止且禁止 WS 回退: " + ex.Message);
                        return false;
                    }
                    catch (OperationCanceledException) when (syncCt.IsCancellationRequested)
                    {
                        return false;
                    }
                    catch (Exception ex)
                    {
                        LogW("[RuntimeDataStore] HTTP manifest 拉取失败，尝试 WS 回退: " + ex.Message);
                    }
                }

                if (syncCt.IsCancellationRequested)
                {
                    return false;
                }

                // The fallback runs only when HTTP produced nothing and a live WebSocket
                // connection matches this snapshot's connection generation.
                if (fetched == null && TryGetMatchingLiveWs(syncSnap, out NetworkAutoload ws))
                {
                    try
                    {
                        OfficialRuntimeDataManifestResponseDto response = await ws.SendRequestAsync<OfficialRuntimeDataManifestRequestDto, OfficialRuntimeDataManifestResponseDto>(
                            "official_runtime_data_manifest_request", new OfficialRuntimeDataManifestRequestDto(), 15000, syncCt, syncSnap.ExternalConnectionGen).ConfigureAwait(false);
                        if (!syncCt.IsCancellationRequested && response?.Files != null && SessionGenGuard.IsCurrent(syncSnap))
                        {
                            fetched = NormalizeManifestDict(response.Files);
                            // No raw JSON exists for a WebSocket reply, so the normalized map is
                            // re-serialized as {"files": ...}. The hash is taken over that
                            // serialization, so it can differ from the server's HTTP hash for the
                            // same content.
                            rawManifestJson = JsonSerializer.Serialize(new { files = fetched });
                            fetchedSha = ComputeSha256Hex(Encoding.UTF8.GetBytes(rawManifestJson));
                        }
                    }
                    catch (RuntimePayloadTooLargeException ex)
                    {
                        LogE("[RuntimeDataStore] HTTP manifest 解压负载超限，立即中止且禁止 WS 回退: " + ex.Message);
                        return false;
                    }
                    catch (OperationCanceledException) when (syncCt.IsCancellationRequested)
                    {
                        return false;
                    }
                    catch (Exception ex)
                    {
                        LogW("[RuntimeDataStore] WS manifest 回退失败: " + ex.Message);
                    }
                }

                // With nothing fetched, the existing cache is left as it is. The result is true
                // only for offline mode with no token.
                if (syncCt.IsCancellationRequested || fetched == null)
                {
                    if (!syncCt.IsCancellationRequested)
                    {
                        LogW("[RuntimeDataStore] 本次未能连接服务端同步 manifest，继续保留现有本地缓存/离线目录");
                    }
                    return hasOffline && !syncSnap.HasToken;
                }

                bool committed;
                // A disk commit needs a positive account id, raw JSON and an account cache
                // directory. Without any of these the manifest is committed to memory only.
                if (syncAccountId > 0L && !string.IsNullOrEmpty(rawManifestJson) && TryGetAccountCacheDirectory(syncSnap, out string acctDir))
                {
                    byte[] manifestPlain = Encoding.UTF8.GetBytes(rawManifestJson);
                    byte[]? manifestEnvelope = null;
                    string manifestPath = ManifestCacheFilePath(acctDir);
                    bool peerPublishedNewerManifest = false;
                    try
                    {
                        manifestEnvelope = EncryptEnvelope(syncSnap.HttpBaseUrl, syncAccountId, "_manifest.json", "", manifestPlain, out _);
                        bool manifestMoved = false;
                        // PublishManifestUnderAccountMutex runs while the cross-process account
                        // mutex is held, waiting up to 3000 for it. If the mutex is not acquired,
                        // an IOException is thrown, which the catch below turns into a memory-only
                        // commit.
                        if (!TryExecuteWithAccountCacheMutex(acctDir, 3000, () => manifestMoved = PublishManifestUnderAccountMutex(
                                syncSnap, acctDir, manifestPath, manifestEnvelope, manifestPlain, fetched, fetchedSha, syncBaseDiskManifestSha, mySyncSeq, out peerPublishedNewerManifest)))
                        {
                            throw new IOException("获取账号缓存跨进程互斥锁超时（_manifest.json）");
                        }
                        // Another process wrote a newer manifest than the base read earlier, so
                        // this sync steps aside.
                        if (peerPublishedNewerManifest)
                        {
                            return false;
                        }
                        committed = manifestMoved;
                    }
                    catch (Exception ex)
                    {
                        LogW("[RuntimeDataStore] _manifest.json 加密或原子落盘异常，降级提交内存 manifest 并挂起待续写: " + ex.Message);
                        // The envelope and the plaintext, when they exist, are handed to the
                        // memory commit so they can be written to disk later. The envelope is
                        // still null if encryption itself threw.
                        committed = SessionGenGuard.ExecuteIfCurrent(syncSnap,
                            () => CommitManifestToMemory(syncSnap, fetched, fetchedSha, mySyncSeq, manifestEnvelope, manifestPlain));
                    }
                }
                else
                {
                    committed = SessionGenGuard.ExecuteIfCurrent(syncSnap,
                        () => CommitManifestToMemory(syncSnap, fetched, fetchedSha, mySyncSeq, null, null));
                }

                if (!committed || syncCt.IsCancellationRequested || IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq))
                {
                    return false;
                }

                // Pruning of stale disk files happens only after a successful commit and only for
                // a real account. It uses the new file map to decide which cache files to drop.
                int pruned = syncAccountId > 0L ? PruneStaleCacheFiles(syncSnap, fetched) : 0;
                if (syncCt.IsCancellationRequested || !SessionGenGuard.IsCurrent(syncSnap) || IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq))
                {
                    return false;
                }

                // The hash is padded to 8 characters before cutting, so a null or short hash
                // cannot throw. A null hash logs 8 spaces.
                LogI($"[RuntimeDataStore] manifest 同步完成 account_id={syncAccountId} origin={syncSnap.HttpBaseUrl} files={fetched.Count} pruned={pruned} sha={(fetchedSha ?? "").PadRight(8).Substring(0, 8)}");
                await PrewarmAsync(syncSnap, syncCt).ConfigureAwait(false);
                return !syncCt.IsCancellationRequested && (hasOffline || SessionGenGuard.IsCurrent(syncSnap)) && !IsManifestSyncSeqSupersededLocked(syncSnap, mySyncSeq);
            }
            finally
            {
                // The index is left dirty on cancellation instead of being flushed for a session
                // that may be gone.
                if (Interlocked.Decrement(ref _syncBatchDepth) == 0 && !syncCt.IsCancellationRequested)
                {
                    FlushVerifiedIndexIfDirty(syncSnap);
                }
            }
        }
        catch (OperationCanceledException) when (syncScope.Cts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            LogD($"[RuntimeDataStore] 会话已切换/注销，立即中止旧会话 manifest 同步 account_id={syncAccountId} gen={syncGen}");
            return false;
        }
        finally
        {
            if (gateEntered)
            {
                syncScope.ManifestGate.Release();
            }
        }
    }

    /// <summary>
    /// Drops every memory cache entry whose key is missing from the manifest or whose verified hash
    /// differs from the manifest's hash, compared case-insensitively. Keys are copied first so
    /// removal during the loop is allowed. An entry that disappears between the two lookups is
    /// simply removed again.
    /// </summary>
    private static void PruneMemoryCacheAgainstManifest(Dictionary<string, string> manifest)
    {
        foreach (string key in MemoryCache.Keys.ToArray())
        {
            if (!manifest.TryGetValue(key, out string? expectedSha)
                || !MemoryCache.TryGetValue(key, out var entry)
                || !string.Equals(entry.VerifiedSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                MemoryCache.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Convenience overload that discards candidateInvalidated and keeps the verified index entry
    /// when a stale file is deleted.
    /// </summary>
    private static bool IsUnmanifestedDiskCacheFileValid(SessionGenSnapshot readSnap, string cleanRel, string diskPath)
    {
        return IsUnmanifestedDiskCacheFileValid(readSnap, cleanRel, diskPath, out _, true);
    }

    /// <summary>
    /// Returns true for disk paths that must not be deleted during validation: paths involved in a
    /// case-folding collision outside the reserved isolation directory, and legacy isolated copies
    /// of cleanRel. Only Windows and macOS are considered; elsewhere the answer is always false. A
    /// missing account directory returns true, which also blocks deletion.
    /// </summary>
    private static bool IsReadOnlyCaseCollisionOrLegacyCandidatePath(SessionGenSnapshot expectedSnap, string cleanRel, string diskPath)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return false;
        }
        if (!TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
        {
            return true;
        }
        string physicalRel = Path.GetRelativePath(acctDir, diskPath).Replace('\\', '/');
        bool isReservedIsolation = RuntimeCaseInsensitivePathResolver.IsReservedIsolationDirRelPath(physicalRel);
        string legacyRel = RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(cleanRel);
        // A legacy candidate lies outside the reserved isolation directory, is not simply a case
        // variant of cleanRel, and does match the legacy isolated path built from cleanRel.
        bool isLegacyCandidate = !isReservedIsolation
            && !string.Equals(physicalRel, cleanRel, StringComparison.OrdinalIgnoreCase)
            && string.Equals(physicalRel, legacyRel, StringComparison.OrdinalIgnoreCase);
        return (HasCaseFoldingCollisionForSession(expectedSnap, cleanRel) && !isReservedIsolation) || isLegacyCandidate;
    }

    /// <summary>
    /// Validates a disk cache file that has no manifest entry, using the verified index.
    /// candidateInvalidated reports that the candidate is gone or was deleted, so callers can clean
    /// the index.
    /// </summary>
    private static bool IsUnmanifestedDiskCacheFileValid(SessionGenSnapshot readSnap, string cleanRel, string diskPath, out bool candidateInvalidated, bool preserveVerifiedIndexOnDelete = true)
    {
        candidateInvalidated = false;
        if (readSnap.AccountId <= 0L || !SessionGenGuard.IsCurrent(readSnap))
        {
            return false;
        }
        EnsureDiskVerifiedIndexLoaded(readSnap);
        // A failed stamp read marks the candidate invalidated only if the file is confirmed
        // missing. Other failures, such as a locked file, leave the candidate unchanged.
        if (!TryCaptureFileStamp(diskPath, out long size, out long lastWriteUtcTicks))
        {
            if (RuntimeCachePathBoundaryGuard.ProbePhysicalFilePresence(diskPath) == PhysicalFilePresenceProbeResult.ConfirmedMissing)
            {
                candidateInvalidated = true;
            }
            return false;
        }
        if (!TryGetVerifiedIndexEntry(readSnap, cleanRel, out VerifiedEntry entry) || string.IsNullOrEmpty(entry.Sha256))
        {
            return false;
        }
        EnvelopeHeaderCheckResult headerCheck = CheckEnvelopeHeaderValidAndUnexpired(diskPath);
        // A transient header read failure returns false without deleting anything, so a momentary
        // I/O error cannot destroy a good file.
        if (headerCheck == EnvelopeHeaderCheckResult.TransientReadFailure)
        {
            return false;
        }
        if (headerCheck == EnvelopeHeaderCheckResult.InvalidOrExpired)
        {
            if (!IsReadOnlyCaseCollisionOrLegacyCandidatePath(readSnap, cleanRel, diskPath))
            {
                candidateInvalidated = DeleteStaleDiskFile(readSnap, cleanRel, diskPath, size, lastWriteUtcTicks, null, false, entry.Sha256, false, preserveVerifiedIndexOnDelete);
            }
            return false;
        }
        // Fast path: when size and last write time match the index entry, the file is trusted
        // without reading or hashing its content. A mismatch falls through to a full verified
        // read.
        if (entry.Size == size && entry.LastWriteUtcTicks == lastWriteUtcTicks)
        {
            return true;
        }
        return TryReadVerifiedCachedBytes(readSnap, cleanRel, diskPath, entry.Sha256, out _, true, size, lastWriteUtcTicks, preserveVerifiedIndexOnDelete, out candidateInvalidated);
    }

    /// <summary>
    /// Empty input returns the shared empty array and does not allocate.
    /// </summary>
    private static byte[] CloneBytes(byte[] bytes)
    {
        return bytes.Length != 0 ? (byte[])bytes.Clone() : Array.Empty<byte>();
    }

    /// <summary>
    /// The check order is offline directory, then manifest, then memory cache, then verified disk
    /// cache. A known manifest is authoritative: a file it lists counts as existing even if it has
    /// not been downloaded yet, and a file it does not list counts as missing.
    /// </summary>
    public static bool Exists(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath))
        {
            return false;
        }
        string cleanRel = NormalizeRelPath(relPath);
        string? offlineDir = ResolveOfflineDirectory();
        if (offlineDir != null && File.Exists(ToOsPath(offlineDir, cleanRel)))
        {
            return true;
        }
        SessionGenSnapshot snap = SessionGenGuard.Capture();
        // With neither an offline directory nor a session token there is no other source, so the
        // answer is false.
        if (offlineDir == null && !snap.HasToken)
        {
            return false;
        }
        EnsureDiskManifestLoaded(snap);
        string? expectedSha = TryGetExpectedSha(snap, cleanRel, out bool manifestKnown);
        if (manifestKnown)
        {
            return !string.IsNullOrEmpty(expectedSha);
        }
        if (TryReadFromMemoryCache(snap, cleanRel, null, out _))
        {
            return true;
        }
        if (TryGetAccountCacheDirectory(snap, out string acctDir))
        {
            EnsureDiskVerifiedIndexLoaded(snap);
            // The index version and entry are captured before probing, so the cleanup below can
            // skip removal if the index has changed in the meantime.
            CaptureVerifiedIndexObservation(snap, cleanRel, out long indexVersion, out VerifiedEntry? observedEntry);
            List<string> candidates = EnumerateAccountCacheCandidatePaths(snap, acctDir, cleanRel);
            bool anyPresent = false;
            bool anyInvalidated = false;
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }
                anyPresent = true;
                if (IsUnmanifestedDiskCacheFileValid(snap, cleanRel, candidate, out bool invalidated, true))
                {
                    return true;
                }
                if (invalidated)
                {
                    anyInvalidated = true;
                }
            }
            // The index entry is cleaned up when a candidate was invalidated, or when the index
            // had an entry but no candidate file exists at all.
            if (anyInvalidated || (!anyPresent && observedEntry != null))
            {
                TryCleanupStaleVerifiedIndexUnderMutex(snap, acctDir, cleanRel, candidates, indexVersion, observedEntry, true);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the relative paths found under relDir whose leaf name matches the glob pattern,
    /// sorted by ordinal comparison with duplicates removed. Offline files are always included. The
    /// manifest, when loaded for this generation, replaces the index, disk and memory scans.
    /// </summary>
    public static IReadOnlyList<string> ListFiles(string relDir, string pattern = "*.json", bool recursive = false)
    {
        string cleanDir = string.IsNullOrWhiteSpace(relDir) ? "" : NormalizeRelPath(relDir).TrimEnd('/');
        string prefixSlash = cleanDir.Length == 0 ? "" : cleanDir + "/";
        Regex regex = GlobToRegex(string.IsNullOrWhiteSpace(pattern) ? "*" : pattern);
        SortedSet<string> matched = new SortedSet<string>(StringComparer.Ordinal);

        // Example with prefix "cfg/" and recursive false: "cfg/a.json" leaves "a.json", which is
        // tested against the pattern. "cfg/sub/b.json" is rejected because "sub/b.json" contains a
        // slash. With recursive true only the leaf "b.json" is tested.
        bool MatchesFilter(string rel)
        {
            if (prefixSlash.Length > 0 && !rel.StartsWith(prefixSlash, StringComparison.Ordinal))
            {
                return false;
            }
            string rest = rel.Substring(prefixSlash.Length);
            if (!recursive && rest.Contains('/', StringComparison.Ordinal))
            {
                return false;
            }
            string leaf = rest.Contains('/', StringComparison.Ordinal) ? rest.Substring(rest.LastIndexOf('/') + 1) : rest;
            return regex.IsMatch(leaf);
        }

        string? offlineDir = ResolveOfflineDirectory();
        if (offlineDir != null)
        {
            string dir = string.IsNullOrEmpty(cleanDir) ? offlineDir : ToOsPath(offlineDir, cleanDir);
            if (Directory.Exists(dir))
            {
                SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Offline files are matched by the file system's own pattern matching rather than
                // by MatchesFilter. Their paths are made relative to the offline root with forward
                // slashes.
                foreach (string file in Directory.EnumerateFiles(dir, pattern, option))
                {
                    matched.Add(Path.GetRelativePath(offlineDir, file).Replace('\\', '/'));
                }
            }
        }

        SessionGenSnapshot snap = SessionGenGuard.Capture();
        EnsureDiskManifestLoaded(snap);
        IReadOnlyDictionary<string, string>? manifestFiles;
        lock (ManifestGate)
        {
            // A manifest is used only if it was loaded for this snapshot's generation. A manifest
            // from an older session is ignored.
            manifestFiles = _manifestGeneration == snap.Generation ? _manifestFiles : null;
        }

        if (manifestFiles != null)
        {
            foreach (string rel in manifestFiles.Keys)
            {
                if (MatchesFilter(rel))
                {
                    matched.Add(rel);
                }
            }
        }
        else
        {
            if (TryGetAccountCacheDirectory(snap, out string acctDir))
            {
                EnsureDiskVerifiedIndexLoaded(snap);
                List<string>? indexedRels = null;
                lock (VerifiedIndexGate)
                {
                    if (IsVerifiedIndexOwnedBy(snap) && _verifiedIndex.Count > 0)
                    {
                        indexedRels = new List<string>(_verifiedIndex.Keys);
                    }
                    else if (_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.Equals(snap))
                    {
                        Dictionary<string, VerifiedEntry>? pending = _verifiedIndexPendingUpserts;
                        if (pending != null && pending.Count > 0)
                        {
                            indexedRels = new List<string>(_verifiedIndexPendingUpserts.Keys);
                        }
                    }
                }

                if (indexedRels != null)
                {
                    foreach (string rel in indexedRels)
                    {
                        // Reserved internal paths and .tmp files are never listed, even when the
                        // index holds them.
                        if (string.IsNullOrEmpty(rel) || RuntimeCaseInsensitivePathResolver.IsReservedInternalRelPath(rel) || rel.EndsWith(".tmp", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (!MatchesFilter(rel))
                        {
                            continue;
                        }
                        CaptureVerifiedIndexObservation(snap, rel, out long indexVersion, out VerifiedEntry? observedEntry);
                        string readPath = ResolveExistingCachePathForRead(snap, acctDir, rel);
                        List<string> candidates = EnumerateAccountCacheCandidatePaths(snap, acctDir, rel);
                        // The resolved read path is probed first, then the other candidates, with
                        // duplicates removed case-insensitively so that no physical file is
                        // validated twice.
                        List<string> orderedPaths = new List<string>(candidates.Count + 1) { readPath };
                        foreach (string candidate in candidates)
                        {
                            if (!string.Equals(candidate, readPath, StringComparison.OrdinalIgnoreCase))
                            {
                                orderedPaths.Add(candidate);
                            }
                        }
                        bool found = false;
                        bool anyPresent = false;
                        bool anyInvalidated = false;
                        foreach (string path in orderedPaths)
                        {
                            if (!File.Exists(path))
                            {
                                continue;
                            }
                            anyPresent = true;
                            if (IsUnmanifestedDiskCacheFileValid(snap, rel, path, out bool invalidated, true))
                            {
                                matched.Add(rel);
                                found = true;
                                break;
                            }
                            if (invalidated)
                            {
                                anyInvalidated = true;
                            }
                        }
                        if (!found && (anyInvalidated || (!anyPresent && observedEntry != null)))
                        {
                            TryCleanupStaleVerifiedIndexUnderMutex(snap, acctDir, rel, orderedPaths, indexVersion, observedEntry, true);
                        }
                    }
                }

                string trustedAnchor = ResolveTrustedCacheAnchorDirectory();
                // The raw directory scan runs only if the chain from the trusted anchor to the
                // account directory passes the boundary check. Reparse points are skipped during
                // enumeration. This scan catches valid files the index listing did not cover.
                if (Directory.Exists(acctDir) && RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(acctDir, trustedAnchor))
                {
                    foreach (string file in RuntimeCachePathBoundaryGuard.EnumerateFilesSafelyNoReparsePoints(acctDir, trustedAnchor))
                    {
                        string rel = Path.GetRelativePath(acctDir, file).Replace('\\', '/');
                        if (RuntimeCaseInsensitivePathResolver.IsReservedInternalRelPath(rel)
                            || RuntimeCaseInsensitivePathResolver.IsIsolatedPhysicalRelPath(rel)
                            || rel.EndsWith(".tmp", StringComparison.Ordinal)
                            || matched.Contains(rel))
                        {
                            continue;
                        }
                        if (MatchesFilter(rel) && IsUnmanifestedDiskCacheFileValid(snap, rel, file))
                        {
                            matched.Add(rel);
                        }
                    }
                }
            }

            if (snap.HasToken)
            {
                // Memory-only entries are listed only while the session is current. Expired
                // entries and internal manifest, index and .tmp keys are skipped.
                SessionGenGuard.ExecuteIfCurrent(snap, () =>
                {
                    long nowTicks = DateTime.UtcNow.Ticks;
                    foreach (var pair in MemoryCache)
                    {
                        string key = pair.Key;
                        if (key.StartsWith("_manifest.", StringComparison.Ordinal)
                            || key.StartsWith("_verified_index.", StringComparison.Ordinal)
                            || key.EndsWith(".tmp", StringComparison.Ordinal)
                            || nowTicks >= pair.Value.ExpiresAtUtcTicks)
                        {
                            continue;
                        }
                        if (MatchesFilter(key))
                        {
                            matched.Add(key);
                        }
                    }
                });
            }
        }

        return matched.ToArray();
    }

    /// <summary>
    /// Same as TryReadBytes, but a miss throws FileNotFoundException carrying the relative path
    /// instead of returning null.
    /// </summary>
    public static byte[] ReadBytes(string relPath)
    {
        byte[]? bytes = TryReadBytes(relPath);
        if (bytes == null)
        {
            throw new FileNotFoundException("运行时数据文件未命中本地/内存缓存或尚未就绪: " + relPath, relPath);
        }
        return bytes;
    }

    /// <summary>
    /// The bytes are decoded as UTF-8. A miss throws through ReadBytes.
    /// </summary>
    public static string ReadText(string relPath)
    {
        return Encoding.UTF8.GetString(ReadBytes(relPath));
    }

    /// <summary>
    /// text is set to an empty string before the read, so it is never null, even when the method
    /// returns false.
    /// </summary>
    public static bool TryReadText(string relPath, out string text)
    {
        text = "";
        byte[]? bytes = TryReadBytes(relPath);
        if (bytes == null)
        {
            return false;
        }
        text = Encoding.UTF8.GetString(bytes);
        return true;
    }
}
