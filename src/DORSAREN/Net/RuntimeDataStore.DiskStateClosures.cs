/*
 * Persists, reads, prunes and reloads an account's verified cache files using small state classes
 * that carry context into callbacks run under session and lock checks.
 * PersistDiskWrite.WriteUnderAccountMutex picks a target path and compares the disk manifest and
 * disk verified index with the hash being saved. It then writes the envelope atomically, with
 * PersistPublishState publishing to MemoryCache and the index, or falls back to a memory-only
 * commit. CachedRead promotes a verified disk read into MemoryCache, and OrphanDelete and
 * LegacyCopyDelete delete prune candidates only after repeated stamp and reference checks.
 * VerifiedIndexLoad and ManifestLoad install freshly loaded data into shared static state under
 * VerifiedIndexGate and ManifestGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DORSAREN.Network;
using Lordemex.Contracts.Network;

namespace DORSAREN.Net;

public static partial class RuntimeDataStore
{
    private sealed partial class PersistDiskWrite
    {
        /// <summary>
        /// Sets committed from either the atomic disk write or a memory-only fallback. It degrades
        /// to memory-only whenever the shared disk state disagrees with ctx.normSha or cannot be
        /// read reliably.
        /// </summary>
        internal void WriteUnderAccountMutex()
        {
            // publishState carries the final cachePath into the publish callback. Isolation below
            // may replace that path, so the callback must read it from here rather than capture
            // the first value.
            PersistPublishState publishState = new PersistPublishState();
            publishState.owner = this;
            publishState.cachePath = ResolvePrimaryCachePath(ctx.expectedSnap, ctx.acctDir, ctx.cleanRel);
            DiskManifestReadStatus diskManifestReadStatus = TryReadDiskManifestSnapshot(ctx.expectedSnap, ctx.acctDir, out var diskSnapshot, out var _);
            string diskManifestSha = null;
            // diskManifestSha stays null unless the disk manifest loaded and holds a non-blank
            // hash for cleanRel. When set, it is trimmed and lower-cased, so " ABC " becomes
            // "abc".
            if (diskManifestReadStatus == DiskManifestReadStatus.Loaded && diskSnapshot != null && diskSnapshot.TryGetValue(ctx.cleanRel, out var manifestSha) && !string.IsNullOrWhiteSpace(manifestSha))
            {
                diskManifestSha = manifestSha.Trim().ToLowerInvariant();
            }
            string filePath = VerifiedIndexFilePath(ctx.acctDir);
            DiskIndexMergeReadResult diskIndexMergeReadResult = DiskIndexMergeReadResult.NotFound;
            Dictionary<string, VerifiedEntry> diskIndex = null;
            // On Windows and macOS the index is always read, because it is needed for case-folding
            // collision checks. On other systems it is read only when the disk manifest did not
            // load, so with a loaded manifest diskIndex stays null and the result stays NotFound.
            bool caseInsensitiveFs = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
            if (diskManifestReadStatus != DiskManifestReadStatus.Loaded || caseInsensitiveFs)
            {
                diskIndexMergeReadResult = TryReadDiskVerifiedIndexForMerge(ctx.expectedSnap, filePath, out diskIndex);
            }
            // Isolation is considered only on case-insensitive file systems. It is skipped when
            // the target already lies in the reserved isolation directory; the relative path is
            // normalised to '/' separators before that test.
            if (caseInsensitiveFs && !RuntimeCaseInsensitivePathResolver.IsReservedIsolationDirRelPath(Path.GetRelativePath(ctx.acctDir, publishState.cachePath).Replace('\\', '/')))
            {
                // && binds tighter than ||. Isolation is needed when cleanRel case-folds onto
                // another key in either the loaded manifest or the loaded index.
                bool isolate = diskManifestReadStatus == DiskManifestReadStatus.Loaded && diskSnapshot != null && RuntimeCaseInsensitivePathResolver.HasCaseFoldingCollision(ctx.cleanRel, diskSnapshot.Keys, null) || diskIndexMergeReadResult == DiskIndexMergeReadResult.Loaded && diskIndex != null && RuntimeCaseInsensitivePathResolver.HasCaseFoldingCollision(ctx.cleanRel, null, diskIndex.Keys);
                if (!isolate && File.Exists(publishState.cachePath))
                {
                    // A file already at the path counts as this entry's file when the index
                    // entry's size and last-write ticks equal the file's current stamp.
                    bool existingValid = diskIndexMergeReadResult == DiskIndexMergeReadResult.Loaded && diskIndex != null && diskIndex.TryGetValue(ctx.cleanRel, out var indexEntry) && TryCaptureFileStamp(publishState.cachePath, out var length, out var lastWriteUtcTicks) && length == indexEntry.Size && lastWriteUtcTicks == indexEntry.LastWriteUtcTicks;
                    if (!existingValid)
                    {
                        string trustedAnchor = ResolveTrustedCacheAnchorDirectory();
                        // If the stamp does not match, the existing file is read, bounded by
                        // MaxEnvelopeFileBytes and confined to acctDir under the trusted anchor,
                        // so its contents can be checked.
                        if (RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(ctx.acctDir, publishState.cachePath, trustedAnchor, MaxEnvelopeFileBytes, out byte[] bytes, out RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus _, out var expiresAtUtcTicks, out var _))
                        {
                            CandidateShaState candidates;
                            candidates.candidateShas = new List<string>(4);
                            // Candidate hashes are tried in this order: the hash being persisted,
                            // the disk manifest hash, the disk index hash, then the in-memory
                            // index hash. Null or blank entries are skipped by AddCandidateSha.
                            AddCandidateSha(ctx.normSha, ref candidates);
                            AddCandidateSha(diskManifestSha, ref candidates);
                            if (diskIndexMergeReadResult == DiskIndexMergeReadResult.Loaded && diskIndex != null && diskIndex.TryGetValue(ctx.cleanRel, out var mergedEntry))
                            {
                                AddCandidateSha(mergedEntry.Sha256, ref candidates);
                            }
                            if (TryGetVerifiedIndexEntry(ctx.expectedSnap, ctx.cleanRel, out var memoryEntry))
                            {
                                AddCandidateSha(memoryEntry.Sha256, ref candidates);
                            }
                            // The first candidate hash that decrypts the existing bytes for
                            // cleanRel proves the file belongs to this entry. The file then stays
                            // at its normal path.
                            for (int i = 0; i < candidates.candidateShas.Count; i++)
                            {
                                if (TryDecryptEnvelope(ctx.expectedSnap.HttpBaseUrl, ctx.accountId, ctx.cleanRel, candidates.candidateShas[i], bytes, out var _, out expiresAtUtcTicks, out var _, true))
                                {
                                    existingValid = true;
                                    break;
                                }
                            }
                        }
                        // A file that occupies the path but cannot be matched to cleanRel may
                        // belong to another case variant. The new envelope goes to the isolated
                        // path instead of overwriting it.
                        if (!existingValid)
                        {
                            isolate = true;
                        }
                    }
                }
                if (isolate)
                {
                    // BuildIsolatedRelPath yields a path relative to the account directory, which
                    // ToOsPath turns into a full OS path.
                    publishState.cachePath = ToOsPath(ctx.acctDir, RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(ctx.cleanRel));
                }
            }
            // cacheExists is taken after isolation, so it describes the path that would actually
            // be written.
            bool cacheExists = File.Exists(publishState.cachePath);
            // A manifest with no entry for cleanRel is compared as an empty string. A manifest
            // hash that differs only in letter case is not a conflict.
            bool manifestConflict = diskManifestReadStatus == DiskManifestReadStatus.Loaded && !string.Equals(diskManifestSha ?? string.Empty, ctx.normSha, StringComparison.OrdinalIgnoreCase);
            // A transient manifest read failure blocks the write only when a file already exists
            // at the target. With no file there, nothing on disk can be overwritten.
            bool manifestTransient = diskManifestReadStatus == DiskManifestReadStatus.TransientReadFailure && cacheExists;
            bool indexConflict = false;
            bool indexTransient = false;
            // The index decides only when the manifest did not load and did not already force the
            // fallback. A loaded manifest is authoritative.
            if (!manifestConflict && !manifestTransient && diskManifestReadStatus != DiskManifestReadStatus.Loaded)
            {
                if (diskIndexMergeReadResult == DiskIndexMergeReadResult.TransientFailure && cacheExists)
                {
                    indexTransient = true;
                }
                else if (diskIndexMergeReadResult == DiskIndexMergeReadResult.Loaded && diskIndex != null && diskIndex.TryGetValue(ctx.cleanRel, out var conflictEntry) && !string.Equals(conflictEntry.Sha256, ctx.normSha, StringComparison.OrdinalIgnoreCase) && TryCaptureFileStamp(publishState.cachePath, out var diskLength, out var diskLastWriteUtcTicks) && diskLength == conflictEntry.Size && diskLastWriteUtcTicks == conflictEntry.LastWriteUtcTicks)
                {
                    indexConflict = true;
                }
            }
            if (manifestConflict || manifestTransient || indexConflict || indexTransient)
            {
                // Logs the target rel, the local hash, the manifest status and each conflict flag,
                // so the reason for the downgrade can be traced.
                LogW($"[RuntimeDataStore] PersistVerified 保留共享盘现有文件并降级仅提交本进程内存缓存 rel={ctx.cleanRel} localSha={ctx.normSha} manifestStatus={diskManifestReadStatus} manifestConflict={manifestConflict} indexConflict={indexConflict} indexTransient={indexTransient}");
                // CommitMemoryOnly runs only if the session generation is still current. The
                // delegate is cached in a field, so repeated calls reuse one instance.
                SessionGenGuard.ExecuteIfCurrent(ctx.expectedSnap, commitMemoryOnlyAction ?? (commitMemoryOnlyAction = CommitMemoryOnly));
                return;
            }
            // The atomic write receives the publish callback and a still-listed check, both
            // cached. Its result becomes committed, and the disk file is left as it was when the
            // conflict path returned above.
            committed = WriteFileAtomicIfSessionCurrent(ctx.expectedSnap, publishState.cachePath, envelope, publishState.PublishToMemoryAndIndex, ctx.stillListedCheck ?? (ctx.stillListedCheck = ctx.IsStillListedInManifest));
        }

        /// <summary>
        /// Stores the bytes in MemoryCache only while the in-memory manifest still maps cleanRel to
        /// normSha. Otherwise committed is left unchanged.
        /// </summary>
        internal void CommitMemoryOnly()
        {
            if (MatchesCurrentManifestLocked(ctx.expectedSnap, ctx.cleanRel, ctx.normSha))
            {
                MemoryCache[ctx.cleanRel] = CreateMemoryCacheEntry(ctx.cachedBytes, ctx.normSha, ctx.actualExpTicks);
                committed = true;
            }
        }
    }

    /// <summary>
    /// Links the path actually written back to its PersistDiskWrite, so the publish callback can
    /// read the shared context.
    /// </summary>
    private sealed class PersistPublishState
    {
        public string cachePath;

        public PersistDiskWrite owner;

        /// <summary>
        /// The memory entry is always replaced. The index is upserted only when the file exists,
        /// using its real length and UTC write ticks, so later stamp comparisons in
        /// WriteUnderAccountMutex and pruning match this file. The upsert result goes into
        /// ctx.scheduleDebounce.
        /// </summary>
        internal void PublishToMemoryAndIndex()
        {
            MemoryCache[owner.ctx.cleanRel] = CreateMemoryCacheEntry(owner.ctx.cachedBytes, owner.ctx.normSha, owner.ctx.actualExpTicks);
            FileInfo fileInfo = new FileInfo(cachePath);
            if (fileInfo.Exists)
            {
                owner.ctx.scheduleDebounce = UpsertVerifiedIndexLocked(owner.ctx.expectedSnap, owner.ctx.cleanRel, fileInfo.Length, fileInfo.LastWriteTimeUtc.Ticks, owner.ctx.normSha);
            }
        }
    }

    /// <summary>
    /// Same manifest-guarded memory commit as CommitMemoryOnly, but it reports through memCommitted
    /// for callers holding only a PersistContext.
    /// </summary>
    private sealed class MemoryOnlyCommit
    {
        public bool memCommitted;

        public PersistContext ctx;

        internal void Commit()
        {
            if (MatchesCurrentManifestLocked(ctx.expectedSnap, ctx.cleanRel, ctx.normSha))
            {
                MemoryCache[ctx.cleanRel] = CreateMemoryCacheEntry(ctx.cachedBytes, ctx.normSha, ctx.actualExpTicks);
                memCommitted = true;
            }
        }
    }

    /// <summary>
    /// The caller fills these fields from a disk read before AcceptRead runs. diskSize and
    /// diskTicks are the file stamp observed at that read.
    /// </summary>
    private sealed class CachedRead
    {
        public string cleanRel;

        public SessionGenSnapshot expectedSnap;

        public string cachePath;

        public bool fromUnmanifestedIndex;

        public byte[] resolvedBytes;

        public bool accepted;

        public string normSha;

        public long diskSize;

        public long diskTicks;

        public DiskIndexCheck check;

        public bool dirty;

        public byte[] plaintext;

        public long expiresAtTicks;

        internal void AcceptRead()
        {
            // An unexpired memory entry whose hash still matches the current manifest wins over
            // the disk bytes just read.
            if (MemoryCache.TryGetValue(cleanRel, out var cached) && cached != null && DateTime.UtcNow.Ticks < cached.ExpiresAtUtcTicks && MatchesCurrentManifestLocked(expectedSnap, cleanRel, cached.VerifiedSha))
            {
                resolvedBytes = cached.Bytes;
                accepted = true;
            }
            else
            {
                // Disk bytes are accepted only if the manifest still matches normSha and the file
                // stamp is unchanged since the read. Otherwise accepted stays false.
                if (!MatchesCurrentManifestLocked(expectedSnap, cleanRel, normSha) || !FileStampMatches(cachePath, diskSize, diskTicks))
                {
                    return;
                }
                // For a read found through an index entry the manifest did not list, with no
                // manifest entry now, the read is kept only while the in-memory index still holds
                // normSha for cleanRel.
                if (fromUnmanifestedIndex)
                {
                    TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out var hasCurrent, out var _);
                    if (!hasCurrent && (!TryGetVerifiedIndexEntry(expectedSnap, cleanRel, out var entry) || !string.Equals(entry.Sha256, normSha, StringComparison.OrdinalIgnoreCase)))
                    {
                        return;
                    }
                }
                // Only a read marked NeedVerify writes its stamp and hash into the index. dirty
                // records what the upsert returns.
                if (check == DiskIndexCheck.NeedVerify)
                {
                    dirty = UpsertVerifiedIndexLocked(expectedSnap, cleanRel, diskSize, diskTicks, normSha);
                }
                // The entry caches plaintext with the expiry taken from the envelope, which the
                // fast path above checks against DateTime.UtcNow.
                MemoryCache[cleanRel] = CreateMemoryCacheEntry(plaintext, normSha, expiresAtTicks);
                accepted = true;
            }
        }
    }

    /// <summary>
    /// State shared by every candidate in one prune pass: the session snapshot, account root,
    /// trusted anchor and manifest.
    /// </summary>
    private sealed class PruneContext
    {
        public SessionGenSnapshot expectedSnap;

        public string acctDir;

        public string trustedAnchor;

        public Dictionary<string, string> manifest;
    }

    /// <summary>
    /// One prune candidate. preLen and preTicks are its stamp when enumerated, and each delete step
    /// rechecks them so a file rewritten since then is kept.
    /// </summary>
    private sealed class PruneFile
    {
        public string full;

        public long preLen;

        public long preTicks;

        public string rel;

        public bool isReservedIsoDir;

        public PruneContext ctx;
    }

    private sealed class OrphanDelete
    {
        public bool isoDeleted;

        public PruneFile file;

        public Action deleteIsolatedAction;

        /// <summary>
        /// Deletes nothing if the session changed, the root chain fails its check or the file
        /// changed. A transient read of the disk manifest or disk index also keeps the file.
        /// </summary>
        internal void CheckReferencesAndDelete()
        {
            if (!SessionGenGuard.IsCurrent(file.ctx.expectedSnap) || !RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(file.ctx.acctDir, file.ctx.trustedAnchor) || !FileStampMatches(file.full, file.preLen, file.preTicks))
            {
                return;
            }
            DiskManifestReadStatus diskManifestReadStatus = TryReadDiskManifestSnapshot(file.ctx.expectedSnap, file.ctx.acctDir, out var snapshot, out var _);
            if (diskManifestReadStatus == DiskManifestReadStatus.TransientReadFailure)
            {
                return;
            }
            // A reference is an exact key, or a case-insensitive key match for files outside the
            // reserved isolation directory, or the physical path of an isolated logical entry. Any
            // of the three keeps the file.
            if (diskManifestReadStatus == DiskManifestReadStatus.Loaded && snapshot != null && (snapshot.ContainsKey(file.rel) || (!file.isReservedIsoDir && ContainsKeyIgnoreCase(snapshot.Keys, file.rel)) || RuntimeCaseInsensitivePathResolver.BuildIsolatedPhysicalToLogicalMap(snapshot).ContainsKey(file.rel)))
            {
                return;
            }
            DiskIndexMergeReadResult diskIndexMergeReadResult = TryReadDiskVerifiedIndexForMerge(file.ctx.expectedSnap, VerifiedIndexFilePath(file.ctx.acctDir), out var diskIndex);
            // The index check applies only when it loaded with at least one entry. An empty or
            // missing index lets the candidate through.
            if (diskIndexMergeReadResult == DiskIndexMergeReadResult.TransientFailure || (diskIndexMergeReadResult == DiskIndexMergeReadResult.Loaded && diskIndex != null && diskIndex.Count > 0 && (diskIndex.ContainsKey(file.rel) || (!file.isReservedIsoDir && ContainsKeyIgnoreCase(diskIndex.Keys, file.rel)) || RuntimeCaseInsensitivePathResolver.BuildIsolatedPhysicalToLogicalMap(diskIndex.Keys).ContainsKey(file.rel))))
            {
                return;
            }
            // The final check and delete run only if the session generation is still current.
            SessionGenGuard.ExecuteIfCurrent(file.ctx.expectedSnap, deleteIsolatedAction ?? (deleteIsolatedAction = DeleteIsolatedIfUnreferenced));
        }

        /// <summary>
        /// The in-memory manifest counts only when its generation equals the snapshot's. A stale
        /// manifest does not protect the file.
        /// </summary>
        internal void DeleteIsolatedIfUnreferenced()
        {
            lock (ManifestGate)
            {
                if (_manifestGeneration == file.ctx.expectedSnap.Generation && _manifestFiles != null && (_manifestFiles.ContainsKey(file.rel) || (!file.isReservedIsoDir && ContainsKeyIgnoreCase(_manifestFiles.Keys, file.rel)) || RuntimeCaseInsensitivePathResolver.BuildIsolatedPhysicalToLogicalMap(_manifestFiles).ContainsKey(file.rel)))
                {
                    return;
                }
            }
            // The stamp is checked again just before deleting, because the file could have been
            // rewritten after the reference checks. isoDeleted reports the guarded delete.
            if (FileStampMatches(file.full, file.preLen, file.preTicks) && File.Exists(file.full))
            {
                isoDeleted = RuntimeCachePathBoundaryGuard.TryDeleteFileSafelyWithinRoot(file.ctx.acctDir, file.full, file.ctx.trustedAnchor);
            }
        }
    }

    /// <summary>
    /// Deletes a legacy copy only once its migrated isolated copy is proven readable.
    /// </summary>
    private sealed class LegacyCopyDelete
    {
        public string matchedKey;

        public string migratedIsoPath;

        public bool legacyMigratedDeleted;

        public PruneFile file;

        internal void DeleteLegacyIfMigrated()
        {
            // The migrated file must exist, read within the root bounds and decrypt for matchedKey
            // with the manifest's hash. The legacy file's stamp is checked both before and after
            // that read, and any failure returns without deleting.
            if (!SessionGenGuard.IsCurrent(file.ctx.expectedSnap) || !RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(file.ctx.acctDir, file.ctx.trustedAnchor) || !FileStampMatches(file.full, file.preLen, file.preTicks) || !File.Exists(migratedIsoPath) || !RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(file.ctx.acctDir, migratedIsoPath, file.ctx.trustedAnchor, MaxEnvelopeFileBytes, out var bytes, out var _, out var _, out var genCheckTicks) || !TryDecryptEnvelope(file.ctx.expectedSnap.HttpBaseUrl, file.ctx.expectedSnap.AccountId, matchedKey, file.ctx.manifest[matchedKey], bytes, out var _, out genCheckTicks, out var _, false) || !FileStampMatches(file.full, file.preLen, file.preTicks))
            {
                return;
            }
            legacyMigratedDeleted = RuntimeCachePathBoundaryGuard.TryDeleteFileSafelyWithinRoot(file.ctx.acctDir, file.full, file.ctx.trustedAnchor);
        }
    }

    private sealed class VerifiedIndexLoad
    {
        public SessionGenSnapshot expectedSnap;

        public bool corruptFile;

        public bool hasFileStamp;

        public string path;

        public long fileLength;

        public long fileLastWriteUtcTicks;

        public Dictionary<string, VerifiedEntry> loaded;

        /// <summary>
        /// Records a pending retry for this snapshot when the shared index is not owned by it.
        /// AttachLoadedIndex later applies deltas queued for that snapshot.
        /// </summary>
        internal void MarkRetryIfNotOwned()
        {
            lock (VerifiedIndexGate)
            {
                if (!IsVerifiedIndexOwnedBy(expectedSnap))
                {
                    _verifiedIndexDiskLoadPendingRetry = true;
                    _verifiedIndexPendingRetrySnap = expectedSnap;
                }
            }
        }

        /// <summary>
        /// Installs loaded as the shared index unless this snapshot already owns one. Detached
        /// deltas and pending deltas are merged in first, and ownership and version state are
        /// reset.
        /// </summary>
        internal void AttachLoadedIndex()
        {
            lock (VerifiedIndexGate)
            {
                if (IsVerifiedIndexOwnedBy(expectedSnap))
                {
                    return;
                }
                // A corrupt index replaces the shared one only if the file on disk is unchanged
                // since the corrupt read. Starting dirty at true then forces a rewrite by flush.
                if (corruptFile)
                {
                    if (!hasFileStamp || !FileStampMatches(path, fileLength, fileLastWriteUtcTicks))
                    {
                        return;
                    }
                }
                bool dirty = corruptFile;
                string accountDir = ServerOriginNormalizer.BuildOriginAccountDirName(expectedSnap.HttpBaseUrl, expectedSnap.AccountId);
                DetachedPendingIndexDelta detachedPendingIndexDelta = null;
                // Detached deltas are keyed by the origin-account directory name and removed as
                // they are taken, so each is merged at most once.
                lock (DetachedIndexGate)
                {
                    if (DetachedPendingIndexFlushes.TryGetValue(accountDir, out var pendingDelta))
                    {
                        DetachedPendingIndexFlushes.Remove(accountDir);
                        detachedPendingIndexDelta = pendingDelta;
                    }
                }
                if (detachedPendingIndexDelta != null)
                {
                    if (detachedPendingIndexDelta.Removals.Count > 0)
                    {
                        _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                        _verifiedIndexDirtyRemovalStamps ??= new Dictionary<string, (long, long)>(StringComparer.Ordinal);
                        _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                        // A key is never both a dirty upsert and a dirty removal. A positive
                        // queued removal version is kept, and any other value takes a new sequence
                        // number.
                        foreach (string removal in detachedPendingIndexDelta.Removals)
                        {
                            _verifiedIndexDirtyUpserts?.Remove(removal);
                            _verifiedIndexDirtyRemovals.Add(removal);
                            if (detachedPendingIndexDelta.RemovalStamps.TryGetValue(removal, out var stamp))
                            {
                                _verifiedIndexDirtyRemovalStamps[removal] = stamp;
                            }
                            _verifiedIndexDirtyRemovalVersions[removal] = (detachedPendingIndexDelta.RemovalVersions.TryGetValue(removal, out var version) && version > 0) ? version : NextVerifiedIndexRemovalSeq();
                            loaded.Remove(removal);
                            dirty = true;
                        }
                    }
                    if (detachedPendingIndexDelta.Upserts.Count > 0)
                    {
                        _verifiedIndexDirtyUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                        // Upserts are applied after removals, so a key present in both ends up as
                        // an upsert in loaded and in the dirty sets.
                        foreach (KeyValuePair<string, VerifiedEntry> upsert in detachedPendingIndexDelta.Upserts)
                        {
                            _verifiedIndexDirtyRemovals?.Remove(upsert.Key);
                            _verifiedIndexDirtyRemovalStamps?.Remove(upsert.Key);
                            _verifiedIndexDirtyRemovalVersions?.Remove(upsert.Key);
                            _verifiedIndexDirtyUpserts[upsert.Key] = upsert.Value;
                            loaded[upsert.Key] = upsert.Value;
                            dirty = true;
                        }
                    }
                }
                // Pending retry deltas are merged only when the retry snapshot has the same
                // account and the same normalised origin, with a null origin treated as empty.
                if (_verifiedIndexPendingRetrySnap.AccountId == expectedSnap.AccountId)
                {
                    string left = ServerOriginNormalizer.FromHttpUrl(_verifiedIndexPendingRetrySnap.HttpBaseUrl) ?? string.Empty;
                    if (string.Equals(left, ServerOriginNormalizer.FromHttpUrl(expectedSnap.HttpBaseUrl) ?? string.Empty, StringComparison.Ordinal))
                    {
                        HashSet<string> verifiedIndexPendingRemovals = _verifiedIndexPendingRemovals;
                        if (verifiedIndexPendingRemovals != null && verifiedIndexPendingRemovals.Count > 0)
                        {
                            _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                            _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                            foreach (string pendingRemoval in _verifiedIndexPendingRemovals)
                            {
                                _verifiedIndexDirtyUpserts?.Remove(pendingRemoval);
                                _verifiedIndexDirtyRemovalStamps?.Remove(pendingRemoval);
                                _verifiedIndexDirtyRemovals.Add(pendingRemoval);
                                _verifiedIndexDirtyRemovalVersions[pendingRemoval] = NextVerifiedIndexRemovalSeq();
                                if (!loaded.Remove(pendingRemoval))
                                {
                                    dirty = true;
                                }
                                else
                                {
                                    dirty = true;
                                }
                            }
                        }
                        {
                            Dictionary<string, VerifiedEntry> verifiedIndexPendingUpserts = _verifiedIndexPendingUpserts;
                            if (verifiedIndexPendingUpserts != null && verifiedIndexPendingUpserts.Count > 0)
                            {
                                _verifiedIndexDirtyUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                                foreach (KeyValuePair<string, VerifiedEntry> pendingUpsert in _verifiedIndexPendingUpserts)
                                {
                                    _verifiedIndexDirtyRemovals?.Remove(pendingUpsert.Key);
                                    _verifiedIndexDirtyRemovalStamps?.Remove(pendingUpsert.Key);
                                    _verifiedIndexDirtyRemovalVersions?.Remove(pendingUpsert.Key);
                                    _verifiedIndexDirtyUpserts[pendingUpsert.Key] = pendingUpsert.Value;
                                    loaded[pendingUpsert.Key] = pendingUpsert.Value;
                                    dirty = true;
                                }
                            }
                        }
                    }
                }
                _verifiedIndexDiskLoadPendingRetry = false;
                _verifiedIndexPendingRetrySnap = default(SessionGenSnapshot);
                _verifiedIndexPendingUpserts = null;
                _verifiedIndexPendingRemovals = null;
                _verifiedIndexFlushFailureCount = 0;
                _verifiedIndex = loaded;
                _verifiedIndexSnap = expectedSnap;
                _verifiedIndexDirty = dirty;
                _verifiedIndexVersion++;
                // Leaving the flushed version one behind when dirty marks the index as needing a
                // flush. For example, version 5 becomes 6 and flushed becomes 5, while a clean
                // load sets both to 6.
                _verifiedIndexFlushedVersion = ((!dirty) ? _verifiedIndexVersion : (_verifiedIndexVersion - 1));
                if (dirty)
                {
                    ScheduleVerifiedIndexFlushLocked();
                }
            }
        }
    }

    private sealed class ManifestLoad
    {
        public SessionGenSnapshot expectedSnap;

        public bool corrupt;

        public bool hasFileStamp;

        public string path;

        public long fileLength;

        public long fileLastWriteUtcTicks;

        public Dictionary<string, string> parsed;

        public string sha;

        /// <summary>
        /// Nothing changes when a manifest for the same account, generation and origin is already
        /// installed. Origins are compared ordinally, with null as empty.
        /// </summary>
        internal void ApplyLoadedManifest()
        {
            lock (ManifestGate)
            {
                if (_manifestFiles != null && _manifestAccountId == expectedSnap.AccountId && _manifestGeneration == expectedSnap.Generation && string.Equals(_manifestOrigin ?? string.Empty, expectedSnap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal))
                {
                    return;
                }
                if (corrupt)
                {
                    // A corrupt manifest clears the shared manifest only if the file is unchanged
                    // since it was read. A null parse without corruption changes nothing.
                    if (hasFileStamp && FileStampMatches(path, fileLength, fileLastWriteUtcTicks))
                    {
                        _manifestFiles = null;
                        _manifestSha = null;
                        _manifestAccountId = 0L;
                        _manifestOrigin = null;
                        _manifestGeneration = 0L;
                    }
                }
                else if (parsed != null)
                {
                    _manifestFiles = parsed;
                    _manifestSha = sha;
                    _manifestAccountId = expectedSnap.AccountId;
                    _manifestOrigin = expectedSnap.HttpBaseUrl;
                    _manifestGeneration = expectedSnap.Generation;
                }
            }
        }
    }

    private sealed partial class LegacyKeystoreUpgrade
    {
        public byte[] loadedKey;

        public string root;

        public string ksPath;

        public string trustedAnchor;

        /// <summary>
        /// Record the keystore file as it was observed: its length, last-write ticks and raw bytes.
        /// </summary>
        public long observedLen;

        public long observedTicks;

        public byte[] observedRawBytes;
    }
}
