/*
 * Works out where runtime data is cached on disk and which physical file backs a given relative
 * path. The cache root comes from an override, the Godot user directory, or local application
 * data, and each account gets its own subdirectory named from the server origin and account id. On
 * Windows and macOS, a relative path can map to a new isolated path, a legacy isolated path or the
 * canonical path. The manifest and verified index, each read under its own gate, decide which of
 * these apply. When every candidate is missing or corrupt, the stale verified-index entry is
 * removed under an account mutex, or queued for a background retry worker if the mutex can't be
 * taken.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Lordemex.Contracts;
using DORSAREN.Network;
using Environment = System.Environment;

namespace DORSAREN.Net;

public static partial class RuntimeDataStore
{
    /// <summary>
    /// A non-blank override wins on every read and is never stored. Otherwise the root is resolved
    /// once and then reused.
    /// </summary>
    public static string CacheDirectory
    {
        get
        {
            string ovr = OverrideCacheRootDirectory;
            if (!string.IsNullOrWhiteSpace(ovr))
            {
                return Path.GetFullPath(ovr.Trim());
            }
            // This lock-free read is the fast path. The lock below re-checks the field so that
            // only one thread resolves and publishes the value.
            string cached = Volatile.Read(ref _cacheDirectory);
            if (!string.IsNullOrEmpty(cached))
            {
                return cached;
            }
            lock (CacheDirGate)
            {
                cached = _cacheDirectory;
                if (!string.IsNullOrEmpty(cached))
                {
                    return cached;
                }
                string resolved;
                // The Godot path is used only when the native side is ready. Any exception from
                // GlobalizePath falls back to the same local-application-data path as the
                // non-Godot branch, so resolving the root does not fail because of Godot.
                if (IsGodotNativeReady())
                {
                    try
                    {
                        resolved = ProjectSettings.GlobalizePath("user://cache/runtime_data");
                    }
                    catch
                    {
                        resolved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORSAREN", "cache", "runtime_data");
                    }
                }
                else
                {
                    resolved = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DORSAREN",
                        "cache",
                        "runtime_data");
                }

                // Once published, this value is returned for the life of the process, so Godot
                // becoming ready later does not move the cache root.
                Volatile.Write(ref _cacheDirectory, resolved);
                return resolved;
            }
        }
    }

    /// <summary>
    /// The getter is touched on the calling thread so the root is resolved there before the
    /// background task uses it. The CompareExchange lets only the first call start the task, and
    /// later calls return at once.
    /// </summary>
    public static void WarmDiskIndexInBackground()
    {
        CaptureMainThreadIfApplicable();
        _ = CacheDirectory;
        if (Interlocked.CompareExchange(ref _warmDiskIndexStarted, 1, 0) != 0)
        {
            return;
        }

        // The snapshot is taken before Task.Run, so the loads target the session that was current
        // at call time. They are skipped if the account id is not positive or the session has
        // changed by the time the task runs.
        var warmSnap = SessionGenGuard.Capture();
        Task.Run(() =>
        {
            try
            {
                CleanupLegacyRootPlaintextCache();
                if (warmSnap.AccountId > 0 && SessionGenGuard.IsCurrent(warmSnap))
                {
                    EnsureDiskManifestLoaded(warmSnap);
                    EnsureDiskVerifiedIndexLoaded(warmSnap);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged with their message and are not rethrown from the
                // background task.
                LogW($"[RuntimeDataStore] 后台预热磁盘索引异常: {e.Message}");
            }
        });
    }

    /// <summary>
    /// Loading the manifest for the current session comes first. The result is true only when a
    /// non-null, non-empty file table exists afterwards.
    /// </summary>
    public static bool HasManifest
    {
        get
        {
            EnsureDiskManifestLoaded(SessionGenGuard.Capture());
            lock (ManifestGate)
            {
                return _manifestFiles != null && _manifestFiles.Count > 0;
            }
        }
    }

    /// <summary>
    /// The override is used when non-blank, otherwise the environment variable. Null is returned
    /// when the value is blank or names a directory that does not exist.
    /// </summary>
    private static string ResolveOfflineDirectory()
    {
        string raw = !string.IsNullOrWhiteSpace(OverrideOfflineDirectory)
            ? OverrideOfflineDirectory
            : Environment.GetEnvironmentVariable(OfflineEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string dir = raw.Trim();
        if (!Directory.Exists(dir))
        {
            return null;
        }

        return Path.GetFullPath(dir);
    }

    /// <summary>
    /// A non-positive account id gives false with an empty path. Otherwise the per-account folder
    /// name is appended to the cache root, and this method does not check whether that folder
    /// exists.
    /// </summary>
    private static bool TryGetAccountCacheDirectory(string httpBaseUrl, long accountId, out string acctDir)
    {
        if (accountId <= 0)
        {
            acctDir = "";
            return false;
        }

        acctDir = Path.Combine(CacheDirectory, ServerOriginNormalizer.BuildOriginAccountDirName(httpBaseUrl, accountId));
        return true;
    }

    private static bool TryGetAccountCacheDirectory(SessionGenSnapshot snap, out string acctDir)
    {
        return TryGetAccountCacheDirectory(snap.HttpBaseUrl, snap.AccountId, out acctDir);
    }

    /// <summary>
    /// The snapshot is returned alongside the path so the caller can later check that the same
    /// session is still current.
    /// </summary>
    private static bool TryGetCurrentAccountCacheDirectory(out SessionGenSnapshot snap, out string acctDir)
    {
        snap = SessionGenGuard.Capture();
        return TryGetAccountCacheDirectory(snap, out acctDir);
    }

    /// <summary>
    /// When the cache root is overridden, no anchor is returned, so the root-chain check in the
    /// legacy cleanup has nothing trusted to stop at.
    /// </summary>
    private static string ResolveTrustedCacheAnchorDirectory()
    {
        if (!string.IsNullOrWhiteSpace(OverrideCacheRootDirectory))
        {
            return null;
        }

        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localApp))
        {
            return localApp;
        }

        return null;
    }


    /// <summary>
    /// Only Windows and macOS are treated as case-insensitive; other systems never report a
    /// collision. The manifest counts only when it belongs to the same account and origin (compared
    /// ordinally, with null treated as empty). After that the owned verified index is checked, and
    /// then pending upserts held for a disk-load retry of this exact snapshot.
    /// </summary>
    private static bool HasCaseFoldingCollisionForSession(SessionGenSnapshot snap, string cleanRel)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return false;
        }

        lock (ManifestGate)
        {
            if (_manifestFiles != null
                && _manifestAccountId == snap.AccountId
                && string.Equals(_manifestOrigin ?? string.Empty, snap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal)
                && RuntimeCaseInsensitivePathResolver.HasCaseFoldingCollision(cleanRel, _manifestFiles.Keys, null))
            {
                return true;
            }
        }

        lock (VerifiedIndexGate)
        {
            if (IsVerifiedIndexOwnedBy(snap)
                && RuntimeCaseInsensitivePathResolver.HasCaseFoldingCollision(cleanRel, null, _verifiedIndex.Keys))
            {
                return true;
            }
            if (_verifiedIndexDiskLoadPendingRetry
                && _verifiedIndexPendingRetrySnap.Equals(snap)
                && _verifiedIndexPendingUpserts != null
                && RuntimeCaseInsensitivePathResolver.HasCaseFoldingCollision(cleanRel, null, _verifiedIndexPendingUpserts.Keys))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A colliding path is stored under the isolated relative path, so two keys that differ only by
    /// case do not share one file.
    /// </summary>
    private static string ResolvePrimaryCachePath(SessionGenSnapshot snap, string acctDir, string cleanRel)
    {
        if (HasCaseFoldingCollisionForSession(snap, cleanRel))
        {
            return ToOsPath(acctDir, RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(cleanRel));
        }

        return ToOsPath(acctDir, cleanRel);
    }

    /// <summary>
    /// This goes through read resolution, so the path may point to an existing legacy or canonical
    /// file rather than the primary write path.
    /// </summary>
    private static bool TryGetAccountCachePath(SessionGenSnapshot snap, string cleanRel, out string cachePath)
    {
        if (!TryGetAccountCacheDirectory(snap, out string acctDir))
        {
            cachePath = "";
            return false;
        }

        cachePath = ResolveExistingCachePathForRead(snap, acctDir, cleanRel);
        return true;
    }

    /// <summary>
    /// This reports true when some other key (ordinally different from cleanRel) matches
    /// candidateRel under the platform comparison. For example, on Windows a manifest key "x/y"
    /// claims the candidate "x/Y" for any cleanRel other than "x/y". The manifest is consulted only
    /// when its generation matches the snapshot.
    /// </summary>
    private static bool IsRelPathClaimedByAnotherSessionKey(SessionGenSnapshot snap, string cleanRel, string candidateRel)
    {
        if (string.IsNullOrEmpty(candidateRel))
        {
            return false;
        }

        StringComparison candidateComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        lock (ManifestGate)
        {
            if (_manifestGeneration == snap.Generation && _manifestFiles != null && _manifestFiles.Count > 0)
            {
                foreach (string key in _manifestFiles.Keys)
                {
                    if (!string.Equals(key, cleanRel, StringComparison.Ordinal)
                        && string.Equals(key, candidateRel, candidateComparison))
                    {
                        return true;
                    }
                }
            }
        }

        lock (VerifiedIndexGate)
        {
            if (IsVerifiedIndexOwnedBy(snap) && _verifiedIndex != null && _verifiedIndex.Count > 0)
            {
                foreach (string key in _verifiedIndex.Keys)
                {
                    if (!string.Equals(key, cleanRel, StringComparison.Ordinal)
                        && string.Equals(key, candidateRel, candidateComparison))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Outside Windows and macOS the canonical path is returned without probing the disk. Otherwise
    /// existing files are preferred in this order: new isolated, then legacy isolated (only if no
    /// other key claims it), then canonical. The collision flag matters only when none of these
    /// exist, in which case a colliding path falls back to the new isolated path and any other path
    /// falls back to the canonical one.
    /// </summary>
    private static string ResolveExistingCachePathForRead(SessionGenSnapshot snap, string acctDir, string cleanRel)
    {
        string canonicalPath = ToOsPath(acctDir, cleanRel);
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            return canonicalPath;
        }

        string newIsolatedPath = ToOsPath(acctDir, RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(cleanRel));
        string legacyIsolatedRel = RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(cleanRel);
        bool legacyIsolatedRelClaimed = IsRelPathClaimedByAnotherSessionKey(snap, cleanRel, legacyIsolatedRel);
        string legacyIsolatedPath = ToOsPath(acctDir, legacyIsolatedRel);
        bool hasCanonicalCollision = HasCaseFoldingCollisionForSession(snap, cleanRel);

        if (hasCanonicalCollision)
        {
            if (File.Exists(newIsolatedPath))
                return newIsolatedPath;
            if (!legacyIsolatedRelClaimed && File.Exists(legacyIsolatedPath))
                return legacyIsolatedPath;
            if (File.Exists(canonicalPath))
                return canonicalPath;
            return newIsolatedPath;
        }

        if (File.Exists(newIsolatedPath))
            return newIsolatedPath;
        if (!legacyIsolatedRelClaimed && File.Exists(legacyIsolatedPath))
            return legacyIsolatedPath;
        if (File.Exists(canonicalPath))
            return canonicalPath;
        return canonicalPath;
    }

    /// <summary>
    /// Candidates come in the same preference order as the read path. They are de-duplicated
    /// case-insensitively, so Windows and macOS yield one to three paths and other systems yield
    /// just the canonical path. A legacy path claimed by another key is left out.
    /// </summary>
    private static List<string> EnumerateAccountCacheCandidatePaths(SessionGenSnapshot snap, string acctDir, string cleanRel)
    {
        string canonicalPath = ToOsPath(acctDir, cleanRel);
        var result = new List<string>(3);
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            string newIsolatedPath = ToOsPath(acctDir, RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(cleanRel));
            string legacyIsolatedRel = RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(cleanRel);
            string legacyIsolatedPath = ToOsPath(acctDir, legacyIsolatedRel);
            result.Add(newIsolatedPath);
            if (!string.Equals(legacyIsolatedPath, newIsolatedPath, StringComparison.OrdinalIgnoreCase)
                && !IsRelPathClaimedByAnotherSessionKey(snap, cleanRel, legacyIsolatedRel))
            {
                result.Add(legacyIsolatedPath);
            }
            if (!string.Equals(canonicalPath, newIsolatedPath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(canonicalPath, legacyIsolatedPath, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(canonicalPath);
            }
            return result;
        }

        result.Add(canonicalPath);
        return result;
    }

    /// <summary>
    /// This returns false when the account is invalid, the session is stale, the index is not owned
    /// by this snapshot, or the entry is gone. If a version was observed (zero or more) and the
    /// index version has not moved, the entry is taken as unchanged without comparing fields.
    /// Otherwise size, last-write ticks and the SHA-256 (compared case-insensitively) must all
    /// match, and a null observed entry never matches.
    /// </summary>
    private static bool IsVerifiedIndexObservationStillUnchanged(
        SessionGenSnapshot expectedSnap,
        string cleanRel,
        long observedVersion,
        VerifiedEntry observedEntry)
    {
        if (expectedSnap.AccountId <= 0 || !SessionGenGuard.IsCurrent(expectedSnap))
        {
            return false;
        }

        lock (VerifiedIndexGate)
        {
            if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndex == null)
            {
                return false;
            }

            if (!_verifiedIndex.TryGetValue(cleanRel, out VerifiedEntry currentEntry) || currentEntry == null)
            {
                return false;
            }

            if (observedVersion >= 0 && _verifiedIndexVersion == observedVersion)
            {
                return true;
            }

            return observedEntry != null
                   && currentEntry.Size == observedEntry.Size
                   && currentEntry.LastWriteUtcTicks == observedEntry.LastWriteUtcTicks
                   && string.Equals(currentEntry.Sha256, observedEntry.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Items are keyed by generation plus path, so a repeat request for the same path in the same
    /// generation replaces the earlier observation. Once 2048 distinct keys are queued, new keys
    /// are dropped, but existing keys are still updated.
    /// </summary>
    private static void ScheduleDeferredStaleIndexCleanup(
        SessionGenSnapshot expectedSnap,
        string acctDir,
        string cleanRel,
        long observedIndexVersion,
        VerifiedEntry observedIndexEntry)
    {
        if (expectedSnap.AccountId <= 0
            || string.IsNullOrEmpty(acctDir)
            || string.IsNullOrEmpty(cleanRel))
        {
            return;
        }

        string key = $"{expectedSnap.Generation}:{cleanRel}";
        lock (DeferredIndexCleanupGate)
        {
            if (DeferredStaleIndexCleanups.Count >= 2048 && !DeferredStaleIndexCleanups.ContainsKey(key))
            {
                return;
            }
            DeferredStaleIndexCleanups[key] = new DeferredStaleIndexCleanupItem(
                expectedSnap,
                acctDir,
                cleanRel,
                observedIndexVersion,
                observedIndexEntry,
                0);
        }
        StartDeferredStaleIndexCleanupWorker(50);
    }

    /// <summary>
    /// The flag allows at most one worker; a call while one is scheduled returns immediately. If
    /// the worker throws, the flag is cleared under the queue gate so the count read with it is
    /// consistent, and a new worker starts after 500 ms if items remain.
    /// </summary>
    private static void StartDeferredStaleIndexCleanupWorker(int initialDelayMs)
    {
        if (Interlocked.CompareExchange(ref _deferredStaleIndexCleanupScheduled, 1, 0) != 0)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await RunDeferredStaleIndexCleanupAsync(initialDelayMs).ConfigureAwait(false);
            }
            catch
            {
                bool more;
                lock (DeferredIndexCleanupGate)
                {
                    Volatile.Write(ref _deferredStaleIndexCleanupScheduled, 0);
                    more = DeferredStaleIndexCleanups.Count > 0;
                }
                if (more)
                {
                    StartDeferredStaleIndexCleanupWorker(500);
                }
            }
        });
    }

    /// <summary>
    /// A probe result other than ConfirmedMissing counts as present, so an uncertain probe blocks
    /// removal. The extra candidates, such as files seen earlier in the read path, are probed
    /// before the enumerated ones.
    /// </summary>
    private static bool AreAllPhysicalCandidatesConfirmedMissing(
        SessionGenSnapshot expectedSnap,
        string acctDir,
        string cleanRel,
        IReadOnlyList<string> extraCandidates = null)
    {
        if (extraCandidates != null)
        {
            for (int i = 0; i < extraCandidates.Count; i++)
            {
                if (RuntimeCachePathBoundaryGuard.ProbePhysicalFilePresence(extraCandidates[i]) != PhysicalFilePresenceProbeResult.ConfirmedMissing)
                {
                    return false;
                }
            }
        }

        var candidates = EnumerateAccountCacheCandidatePaths(expectedSnap, acctDir, cleanRel);
        if (candidates.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < candidates.Count; i++)
        {
            if (RuntimeCachePathBoundaryGuard.ProbePhysicalFilePresence(candidates[i]) != PhysicalFilePresenceProbeResult.ConfirmedMissing)
            {
                return false;
            }
        }
        return true;
    }

    private static StaleIndexCleanupOutcome TryCleanupStaleVerifiedIndexUnderMutex(
        SessionGenSnapshot expectedSnap,
        string acctDir,
        string cleanRel,
        IReadOnlyList<string> existingCandidates,
        long observedIndexVersion,
        VerifiedEntry observedIndexEntry,
        bool allowDeferredSchedule = true)
    {
        bool removed = false;
        // A main-thread caller gets a zero timeout so it never waits on the mutex, while other
        // threads wait up to 3000 ms.
        int timeoutMs = IsRunningOnMainThread() ? 0 : 3000;
        if (!TryExecuteWithAccountCacheMutex(acctDir, timeoutMs, () =>
        {
            if (!SessionGenGuard.IsCurrent(expectedSnap))
            {
                return;
            }
            if (!AreAllPhysicalCandidatesConfirmedMissing(expectedSnap, acctDir, cleanRel, existingCandidates))
            {
                return;
            }

            // Removal also requires the session to still be current and the index entry to be
            // unchanged since the observation, so a concurrent rewrite of the entry is not undone.
            SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
            {
                removed = TryRemoveVerifiedIndexIfUnchangedLocked(expectedSnap, cleanRel, observedIndexVersion, observedIndexEntry);
            });
        }))
        {
            // If the mutex was not acquired, the cleanup is queued for the background worker
            // unless the caller disallows that.
            if (allowDeferredSchedule)
            {
                ScheduleDeferredStaleIndexCleanup(expectedSnap, acctDir, cleanRel, observedIndexVersion, observedIndexEntry);
            }
            return StaleIndexCleanupOutcome.MutexContentionTimedOut;
        }

        // A flush is scheduled only when something was removed and no sync batch is open (depth
        // zero).
        if (removed && Volatile.Read(ref _syncBatchDepth) == 0)
        {
            ScheduleVerifiedIndexFlush();
        }
        return StaleIndexCleanupOutcome.CompletedOrSkipped;
    }

    /// <summary>
    /// bytes starts as an empty array. The index observation is captured before any probing so a
    /// later removal can tell whether the index changed in between.
    /// </summary>
    private static bool TryReadVerifiedCachedBytesFromCandidates(
        SessionGenSnapshot expectedSnap,
        string cleanRel,
        string expectedSha,
        out byte[] bytes,
        bool isUnmanifestedFallback = false)
    {
        bytes = [];
        if (!TryGetAccountCacheDirectory(expectedSnap, out string acctDir))
        {
            return false;
        }

        CaptureVerifiedIndexObservation(expectedSnap, cleanRel, out long observedIndexVersion, out VerifiedEntry observedIndexEntry);

        var candidates = EnumerateAccountCacheCandidatePaths(expectedSnap, acctDir, cleanRel);
        var existingCandidates = new List<string>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            if (File.Exists(candidates[i]))
            {
                existingCandidates.Add(candidates[i]);
            }
        }

        // No candidate file exists, but the index still has an entry for the path, so that entry
        // is stale and is cleaned up.
        if (existingCandidates.Count == 0)
        {
            if (observedIndexEntry != null)
            {
                TryCleanupStaleVerifiedIndexUnderMutex(
                    expectedSnap,
                    acctDir,
                    cleanRel,
                    null,
                    observedIndexVersion,
                    observedIndexEntry);
            }
            return false;
        }

        bool anyCorrupt = false;
        // Existing candidates are tried in preference order, and the first verified read wins.
        for (int i = 0; i < existingCandidates.Count; i++)
        {
            string diskPath = existingCandidates[i];
            bool corrupt;
            if (TryReadVerifiedCachedBytes(
                    expectedSnap,
                    cleanRel,
                    diskPath,
                    expectedSha,
                    out bytes,
                    isUnmanifestedFallback,
                    null,
                    null,
                    true,
                    out corrupt))
            {
                return true;
            }
            if (corrupt)
            {
                anyCorrupt = true;
            }
        }

        // When some candidate was reported corrupt, cleanup runs with those paths as extra
        // candidates. The index entry is therefore removed only if those files are also confirmed
        // gone by the time the mutex is held.
        if (anyCorrupt)
        {
            TryCleanupStaleVerifiedIndexUnderMutex(
                expectedSnap,
                acctDir,
                cleanRel,
                existingCandidates,
                observedIndexVersion,
                observedIndexEntry);
        }

        return false;
    }

    private static bool IsValidAccountDirName(string name)
    {
        return ServerOriginNormalizer.IsValidOriginAccountDirName(name);
    }

    /// <summary>
    /// Root-level entries are deleted except .keystore, .keystore.*.tmp files, names starting with
    /// the .mxy_stg_ prefix, and directories whose names are valid account directory names. Nothing
    /// is deleted if the root or its ancestor chain fails the guard. Exceptions are logged and
    /// never reach the caller.
    /// </summary>
    public static void CleanupLegacyRootPlaintextCache()
    {
        try
        {
            string root = CacheDirectory;
            if (!Directory.Exists(root))
            {
                return;
            }

            string trustedAnchorDir = ResolveTrustedCacheAnchorDirectory();
            if (!RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(root, trustedAnchorDir))
            {
                LogW($"[RuntimeDataStore] CleanupLegacyRootPlaintextCache 检测到根目录或祖先链含重解析点/软链，已跳过旧缓存清理 root={root}");
                return;
            }
            if (!RuntimeCachePathBoundaryGuard.VerifyDirectoryHandleWithinRoot(root, root))
            {
                LogW($"[RuntimeDataStore] CleanupLegacyRootPlaintextCache 检测到根目录或祖先链含重解析点/软链，已跳过旧缓存清理 root={root}");
                return;
            }

            int deleted = 0;
            foreach (string entry in Directory.EnumerateFileSystemEntries(root))
            {
                string name = Path.GetFileName(entry);
                if (string.Equals(name, ".keystore", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (name.StartsWith(".keystore.", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (name.StartsWith(".mxy_stg_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Links, reparse points and entries resolving outside the root are skipped one by
                // one rather than aborting the whole pass.
                if (RuntimeCachePathBoundaryGuard.IsReparsePointOrLink(entry))
                {
                    LogW($"[RuntimeDataStore] CleanupLegacyRootPlaintextCache 跳过重解析点或越界项 entry={entry}");
                    continue;
                }
                if (!RuntimeCachePathBoundaryGuard.IsSafePathStrictlyWithinRoot(root, entry))
                {
                    LogW($"[RuntimeDataStore] CleanupLegacyRootPlaintextCache 跳过重解析点或越界项 entry={entry}");
                    continue;
                }

                if (Directory.Exists(entry))
                {
                    if (IsValidAccountDirName(name))
                    {
                        continue;
                    }
                    if (RuntimeCachePathBoundaryGuard.TryDeleteDirectorySafelyNoReparsePoints(root, entry))
                    {
                        deleted++;
                    }
                    continue;
                }

                if (RuntimeCachePathBoundaryGuard.TryDeleteFileSafelyWithinRoot(root, entry, null))
                {
                    deleted++;
                }
            }

            if (deleted > 0)
            {
                LogI($"[RuntimeDataStore] 已清理旧根目录明文缓存残留项 count={deleted}");
            }
        }
        catch (Exception e)
        {
            LogW($"[RuntimeDataStore] 清理旧根目录明文缓存失败: {e.Message}");
        }
    }

    /// <summary>
    /// Example: " \Data\\maps//a.json " is trimmed, has its backslashes turned into slashes
    /// ("/Data//maps//a.json"), loses its leading slash, and collapses to "Data/maps/a.json".
    /// </summary>
    public static string NormalizeRelPath(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath))
        {
            throw new ArgumentException("运行时数据相对路径不能为空", nameof(relPath));
        }

        string normalized = relPath.Trim().Replace('\\', '/').TrimStart('/');
        // The replace is repeated because one pass over "a///b" leaves "a//b"; the loop stops once
        // no "//" remains.
        for (; normalized.Contains("//", StringComparison.Ordinal); normalized = normalized.Replace("//", "/", StringComparison.Ordinal))
        {
        }
        // Input that normalizes to nothing (for example "///") is rejected, as are rooted paths,
        // anything containing a colon (such as a drive-qualified path) and embedded NUL
        // characters.
        if (normalized.Length == 0
            || Path.IsPathRooted(normalized)
            || normalized.IndexOf(':') >= 0
            || normalized.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("非法的运行时数据相对路径: " + relPath, nameof(relPath));
        }

        string[] parts = normalized.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            throw new ArgumentException("非法的运行时数据相对路径: " + relPath, nameof(relPath));
        }

        // Only whole "." or ".." segments are rejected, so a segment such as "..a" passes.
        foreach (string part in parts)
        {
            if (part == "." || part == "..")
            {
                throw new ArgumentException("运行时数据相对路径禁止穿越: " + relPath, nameof(relPath));
            }
        }

        if (RuntimeCaseInsensitivePathResolver.IsReservedInternalRelPath(normalized))
        {
            throw new ArgumentException("运行时数据相对路径禁止使用保留元数据文件名或内部隔离目录: " + relPath, nameof(relPath));
        }

        // The returned path keeps the input's case and has forward slashes only, with no leading
        // slash and no doubled slashes.
        return normalized;
    }
}
