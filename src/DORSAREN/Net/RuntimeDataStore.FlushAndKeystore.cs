/*
 * Persists the per-account verified index to an encrypted file, and manages the machine master key
 * stored in .keystore under the cache root. A flush copies the in-memory index and its pending
 * upsert and removal sets under VerifiedIndexGate, then takes a named cross-process mutex. It
 * merges those copies into whatever index is on disk, encrypts and writes the result, and
 * reconciles memory with the merged entries, re-queueing keys the merge deferred. Flushes are
 * serialized in-process by VerifiedIndexFlushGate and stop whenever the session snapshot is no
 * longer current. The master key comes from a cache keyed by root, or is loaded or generated under
 * KeystoreGate plus a per-root named mutex; main-thread callers never wait for either lock and
 * instead get KeystoreUnavailableException while one background warmup retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;
using Microsoft.Win32.SafeHandles;

namespace DORSAREN.Net
{
    public static partial class RuntimeDataStore
    {
        /// <summary>
        /// 后台异步 .keystore 预热：进程内仅允许一个预热任务在航，任务退出/完成时复位闸门。
        /// </summary>
        private static void ScheduleBackgroundKeystoreWarmup()
        {
            // The compare-exchange lets only the caller that flips the flag from 0 to 1 start a
            // task; for example, ten main-thread misses in a row while a warmup is in flight queue
            // just one task.
            if (Interlocked.CompareExchange(ref _keystoreWarmupScheduled, 1, 0) != 0)
            {
                return;
            }

            // The task is not awaited; its only useful effect is the key cache that
            // GetOrCreateMasterKey fills, which later callers read.
            _ = Task.Run(() =>
            {
                try
                {
                    GetOrCreateMasterKey();
                }
                catch (Exception exception)
                {
                    // A failure is only logged, and because the flag is reset in finally, the next
                    // on-demand miss can schedule another warmup.
                    LogW("[RuntimeDataStore] 后台异步预热/升级 .keystore 暂态失败（后续按需重试）: " + exception.Message);
                }
                finally
                {
                    // Resetting in finally means the gate reopens after success, failure or
                    // exception alike.
                    Volatile.Write(ref _keystoreWarmupScheduled, 0);
                }
            });
        }

        /// <summary>
        /// Returns true when there is nothing to flush or the merged file was written, and false
        /// when the flush could not finish: a pending disk load, a stale session, no account
        /// directory, a mutex timeout, a transient read failure, a failed write or an exception.
        /// Backoff is scheduled on most of those false paths only when scheduleBackoffOnFailure is
        /// set; the stale-session and account-directory paths never schedule it. A null
        /// expectedSnap accepts whatever session is installed.
        /// </summary>
        private static bool FlushVerifiedIndexIfDirtyCore(SessionGenSnapshot? expectedSnap, bool scheduleBackoffOnFailure)
        {
            SessionGenSnapshot? ensureDiskLoadSnap = null;
            lock (VerifiedIndexGate)
            {
                // A pending disk-load retry is picked up only for a real account and, when a
                // snapshot is expected, only if it is that same session.
                if (_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.AccountId > 0L
                    && (!expectedSnap.HasValue || _verifiedIndexPendingRetrySnap.Equals(expectedSnap.Value)))
                {
                    ensureDiskLoadSnap = _verifiedIndexPendingRetrySnap;
                }
            }

            if (ensureDiskLoadSnap.HasValue)
            {
                // The retry load runs after VerifiedIndexGate has been released, so the gate is
                // not held across the load.
                EnsureDiskVerifiedIndexLoaded(ensureDiskLoadSnap.Value);
            }

            // With no in-memory index there is nothing to merge, so success depends only on
            // whether a disk load is still outstanding for this session.
            if (Volatile.Read(ref _verifiedIndex) == null)
            {
                var needRearmDiskLoad = false;
                SessionGenSnapshot rearmSnap = default;
                lock (VerifiedIndexGate)
                {
                    if (_verifiedIndexDiskLoadPendingRetry
                        && (!expectedSnap.HasValue
                            || _verifiedIndexPendingRetrySnap.Equals(expectedSnap.Value)))
                    {
                        needRearmDiskLoad = true;
                        // Prefers the snapshot that was just retried; otherwise it falls back to
                        // the pending one read here, which may not have passed the AccountId check
                        // above.
                        rearmSnap = ensureDiskLoadSnap ?? _verifiedIndexPendingRetrySnap;
                    }
                }

                if (needRearmDiskLoad)
                {
                    // Backoff is scheduled only for a positive account id, but false is returned
                    // either way so the caller knows the flush did not happen.
                    if (scheduleBackoffOnFailure && rearmSnap.AccountId > 0)
                    {
                        ScheduleVerifiedIndexRetryBackoffForSession(rearmSnap);
                    }

                    return false;
                }

                // No index and no pending load for this session means there is nothing to write,
                // which counts as success.
                return true;
            }

            // VerifiedIndexFlushGate keeps two flushes in this process from merging at once; the
            // named mutex below does the same across processes.
            lock (VerifiedIndexFlushGate)
            {
                SessionGenSnapshot snap = default;
                Dictionary<string, VerifiedEntry>? memoryCopy = null, upsertsCopy = null;
                HashSet<string>? removalsCopy = null;
                Dictionary<string, (long Version, long ReferenceValueAndUtcTicks)>? removalStampsCopy = null;
                Dictionary<string, long>? removalVersionsCopy = null;
                long memoryVersionAtStart = 0L;
                bool diskLoadRetryPending = false;
                SessionGenSnapshot diskLoadRetrySnap = default;
                lock (VerifiedIndexGate)
                {
                    // The pending flag is read again because the load attempted above may have
                    // failed or been re-armed since the first check.
                    if (_verifiedIndexDiskLoadPendingRetry)
                    {
                        // 磁盘索引尚未加载完成：本次不合并，交由退避重试
                        diskLoadRetryPending = true;
                        diskLoadRetrySnap = _verifiedIndexPendingRetrySnap;
                    }
                    else
                    {
                        snap = _verifiedIndexSnap;
                        // A flush is needed only when the dirty flag is set or the version is
                        // ahead of the last flushed one; for example, version 12 with flushed
                        // version 12 and dirty false returns true at once.
                        if (_verifiedIndex == null
                            || (!_verifiedIndexDirty && _verifiedIndexVersion == _verifiedIndexFlushedVersion)
                            || snap.AccountId <= 0)
                        {
                            return true;
                        }

                        // A snapshot mismatch means the installed session is not the one the
                        // caller asked about, so nothing is written and this is still reported as
                        // success.
                        if (expectedSnap.HasValue && !snap.Equals(expectedSnap.Value))
                        {
                            return true;
                        }

                        // Copies are taken so that the merge, encryption and file write all run
                        // without VerifiedIndexGate, while other threads keep changing the live
                        // index and dirty sets.
                        memoryCopy = new Dictionary<string, VerifiedEntry>(_verifiedIndex, StringComparer.Ordinal);
                        if (_verifiedIndexDirtyUpserts is { Count: > 0 })
                        {
                            upsertsCopy = new Dictionary<string, VerifiedEntry>(_verifiedIndexDirtyUpserts, StringComparer.Ordinal);
                        }

                        if (_verifiedIndexDirtyRemovals is { Count: > 0 })
                        {
                            removalsCopy = new HashSet<string>(_verifiedIndexDirtyRemovals, StringComparer.Ordinal);
                        }

                        if (_verifiedIndexDirtyRemovalStamps is { Count: > 0 })
                        {
                            removalStampsCopy = new Dictionary<string, (long Version, long ReferenceValueAndUtcTicks)>(
                                _verifiedIndexDirtyRemovalStamps,
                                StringComparer.Ordinal);
                        }

                        if (_verifiedIndexDirtyRemovalVersions is { Count: > 0 })
                        {
                            removalVersionsCopy = new Dictionary<string, long>(
                                _verifiedIndexDirtyRemovalVersions,
                                StringComparer.Ordinal);
                        }

                        // The version at copy time is compared after the write to tell whether
                        // memory changed while the flush was running.
                        memoryVersionAtStart = _verifiedIndexVersion;
                    }
                }

                if (diskLoadRetryPending)
                {
                    if (scheduleBackoffOnFailure && diskLoadRetrySnap.AccountId > 0)
                    {
                        ScheduleVerifiedIndexRetryBackoffForSession(diskLoadRetrySnap);
                    }

                    return false;
                }

                SessionGenSnapshot sessionGenSnap = snap;
                // A stale session returns false without scheduling backoff, since a retry would
                // belong to a session that is gone.
                if (!SessionGenGuard.IsCurrent(sessionGenSnap))
                {
                    return false;
                }

                string acctDir;
                if (!TryGetAccountCacheDirectory(sessionGenSnap, out acctDir))
                {
                    return false;
                }

                // The mutex name comes from the account directory, so flushes for the same account
                // in different processes contend; initiallyOwned is false, so ownership comes only
                // from WaitOne.
                string mutexName = BuildVerifiedIndexMutexName(acctDir);
                using var ipcMutex = new Mutex(false, mutexName);
                bool mutexTaken = false;
                try
                {
                    try
                    {
                        // Waits at most 3000 ms; on timeout the dirty state is left in place for a
                        // later retry.
                        mutexTaken = ipcMutex.WaitOne(3000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still acquired by this thread when WaitOne throws
                        // this, so the flush goes ahead.
                        mutexTaken = true;
                    }

                    if (!mutexTaken)
                    {
                        LogW($"[RuntimeDataStore] 获取 _verified_index.json 跨进程互斥锁超时，跳过本次覆写并保留脏状态 account_id={sessionGenSnap.AccountId}");
                        if (scheduleBackoffOnFailure)
                        {
                            ScheduleVerifiedIndexRetryBackoffForSession(sessionGenSnap);
                        }

                        return false;
                    }

                    // Re-checked because up to three seconds may have passed while waiting for the
                    // mutex.
                    if (!SessionGenGuard.IsCurrent(sessionGenSnap))
                    {
                        return false;
                    }

                    var indexFilePath = VerifiedIndexFilePath(acctDir);

                    // The disk file is read while the mutex is held, so the merge starts from
                    // whatever another process last wrote.
                    DiskIndexMergeReadResult mergeReadResult = TryReadDiskVerifiedIndexForMerge(
                        sessionGenSnap,
                        indexFilePath,
                        out Dictionary<string, VerifiedEntry>? diskEntries);
                    if (mergeReadResult == DiskIndexMergeReadResult.TransientFailure)
                    {
                        if (scheduleBackoffOnFailure)
                        {
                            ScheduleVerifiedIndexRetryBackoffForSession(sessionGenSnap);
                        }

                        return false;
                    }

                    // These sets are handed to the merge helper and come back holding keys it did
                    // not settle; after the write they decide which keys stay queued as dirty.
                    var deferredUpsertsThisMerge = new HashSet<string>(StringComparer.Ordinal);
                    var deferredRemovalsThisMerge = new HashSet<string>(StringComparer.Ordinal);

                    if (mergeReadResult is DiskIndexMergeReadResult.NotFound or DiskIndexMergeReadResult.Corrupt)
                    {
                        // 磁盘索引缺失或损坏：以完整内存验证集合重建，再合并暂存的增量
                        diskEntries = new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                        // The first pass rebuilds from the full memory copy; it passes null for
                        // the removal set, so in that pass only upserts can be deferred.
                        if (memoryCopy is { Count: > 0 })
                        {
                            MergeVerifiedIndexDeltasWithDiskVerification(
                                acctDir,
                                diskEntries,
                                memoryCopy,
                                null,
                                null,
                                sessionGenSnap,
                                deferredUpsertsThisMerge,
                                null);
                        }

                        // The second pass applies the staged upserts and removals on top of the
                        // rebuilt dictionary, exactly as the normal branch does on top of the disk
                        // contents.
                        MergeVerifiedIndexDeltasWithDiskVerification(
                            acctDir,
                            diskEntries,
                            upsertsCopy,
                            removalsCopy,
                            removalStampsCopy,
                            sessionGenSnap,
                            deferredUpsertsThisMerge,
                            deferredRemovalsThisMerge);
                    }
                    else
                    {
                        MergeVerifiedIndexDeltasWithDiskVerification(
                            acctDir,
                            diskEntries,
                            upsertsCopy,
                            removalsCopy,
                            removalStampsCopy,
                            sessionGenSnap,
                            deferredUpsertsThisMerge,
                            deferredRemovalsThisMerge);
                    }

                    // The whole merged dictionary is serialized, so the file always holds the full
                    // index, not a delta.
                    var finalJson = JsonSerializer.SerializeToUtf8Bytes(diskEntries);
                    // The envelope is bound to the session's base URL, account id and file name;
                    // the key id it returns is discarded.
                    var cipher = EncryptEnvelope(
                        sessionGenSnap.HttpBaseUrl,
                        sessionGenSnap.AccountId,
                        "_verified_index.json",
                        string.Empty,
                        finalJson,
                        out _);

                    // The write is checked against the session again; a false result falls through
                    // to backoff and returns false.
                    if (WriteFileAtomicIfSessionCurrent(
                        sessionGenSnap,
                        indexFilePath,
                        cipher,
                        null,
                        null))
                    {
                        bool promotedFastPath = false;
                        bool promotedRemovals = false;
                        lock (VerifiedIndexGate)
                        {
                            // Memory is reconciled only if the same session is still installed and
                            // its index exists; otherwise the file stays written, memory is left
                            // alone and true is still returned.
                            if (_verifiedIndexSnap.Equals(sessionGenSnap) && _verifiedIndex != null)
                            {
                                // The failure counter is reset only when the merge left nothing
                                // deferred.
                                if (deferredUpsertsThisMerge.Count == 0 && deferredRemovalsThisMerge.Count == 0)
                                {
                                    _verifiedIndexFlushFailureCount = 0;
                                }

                                // For example, if the version was 7 when copying began and is
                                // still 7 now, no writer touched memory during the flush, so the
                                // merged result can replace it outright.
                                if (_verifiedIndexVersion == memoryVersionAtStart)
                                {
                                    // 合并期间内存未变：以合并结果替换内存索引并清空暂存
                                    _verifiedIndex = new Dictionary<string, VerifiedEntry>(diskEntries, StringComparer.Ordinal);

                                    _verifiedIndexDirtyUpserts?.Clear();
                                    _verifiedIndexDirtyRemovals?.Clear();
                                    _verifiedIndexDirtyRemovalStamps?.Clear();
                                    _verifiedIndexDirtyRemovalVersions?.Clear();

                                    // Each deferred upsert is queued again, preferring the value
                                    // from the staged upserts over the index snapshot, and is put
                                    // into memory only if the merged result lacks that key.
                                    if (deferredUpsertsThisMerge.Count > 0)
                                    {
                                        _verifiedIndexDirtyUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                                        foreach (var key in deferredUpsertsThisMerge)
                                        {
                                            VerifiedEntry? drainOrSnapshotEntry = null;
                                            if (upsertsCopy != null && upsertsCopy.TryGetValue(key, out var entryFromDrain))
                                            {
                                                drainOrSnapshotEntry = entryFromDrain;
                                            }
                                            else if (memoryCopy != null && memoryCopy.TryGetValue(key, out var entryFromSnapshot))
                                            {
                                                drainOrSnapshotEntry = entryFromSnapshot;
                                            }

                                            if (drainOrSnapshotEntry != null)
                                            {
                                                _verifiedIndexDirtyUpserts[key] = drainOrSnapshotEntry;
                                                if (!_verifiedIndex.ContainsKey(key))
                                                {
                                                    _verifiedIndex[key] = drainOrSnapshotEntry;
                                                }
                                            }
                                        }

                                        // The dirty-upsert set was cleared just above, so anything
                                        // in it now was re-queued by this loop.
                                        promotedFastPath = _verifiedIndexDirtyUpserts.Count > 0;
                                    }

                                    if (deferredRemovalsThisMerge.Count > 0)
                                    {
                                        _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                                        _verifiedIndexDirtyRemovalStamps ??= new Dictionary<string, (long, long)>(StringComparer.Ordinal);
                                        _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                                        foreach (var key in deferredRemovalsThisMerge)
                                        {
                                            // A deferred removal is skipped when the same key was
                                            // just re-queued as an upsert, so an upsert wins over
                                            // a removal for one key.
                                            if (_verifiedIndexDirtyUpserts == null
                                                || !_verifiedIndexDirtyUpserts.ContainsKey(key))
                                            {
                                                _verifiedIndex.Remove(key);
                                                _verifiedIndexDirtyRemovals.Add(key);

                                                if (removalStampsCopy != null && removalStampsCopy.TryGetValue(
                                                        key,
                                                        out var copiedStamp))
                                                {
                                                    _verifiedIndexDirtyRemovalStamps[key] = copiedStamp;
                                                }

                                                // The removal keeps its copied version when that is
                                                // positive; otherwise it gets a fresh sequence
                                                // number.
                                                _verifiedIndexDirtyRemovalVersions[key] =
                                                    removalVersionsCopy != null && removalVersionsCopy.TryGetValue(
                                                        key,
                                                        out var removalVersion)
                                                    && removalVersion > 0L
                                                    ? removalVersion
                                                    : NextVerifiedIndexRemovalSeq();
                                            }
                                        }

                                        promotedRemovals = _verifiedIndexDirtyRemovals.Count > 0;
                                    }

                                    // The dirty flag is assigned inside the condition: it becomes
                                    // true only if something was re-queued, and when nothing was,
                                    // the flushed version catches up to the start version so the
                                    // next call's early return sees a clean index.
                                    if (!(_verifiedIndexDirty = promotedFastPath | promotedRemovals))
                                    {
                                        _verifiedIndexFlushedVersion = memoryVersionAtStart;
                                    }
                                }
                                else
                                {
                                    // 合并期间内存又有变更：仅回填未被暂存覆盖的磁盘条目，保留新的脏数据
                                    foreach (var kv in diskEntries)
                                    {
                                        bool hasDirtyUpsert = _verifiedIndexDirtyUpserts != null
                                            && _verifiedIndexDirtyUpserts.ContainsKey(kv.Key);
                                        bool hasDirtyRemoval = (_verifiedIndexDirtyRemovals != null
                                                && _verifiedIndexDirtyRemovals.Contains(kv.Key))
                                            || deferredRemovalsThisMerge.Contains(kv.Key);
                                        if (!hasDirtyUpsert && !hasDirtyRemoval)
                                        {
                                            _verifiedIndex[kv.Key] = kv.Value;
                                        }
                                    }

                                    if (upsertsCopy != null && _verifiedIndexDirtyUpserts != null)
                                    {
                                        foreach (var kv in upsertsCopy)
                                        {
                                            // A staged upsert counts as written only if it was not
                                            // deferred and the live dirty set still holds an equal
                                            // entry; one replaced during the flush stays dirty for
                                            // the next pass.
                                            if (deferredUpsertsThisMerge.Contains(kv.Key) ||
                                                !_verifiedIndexDirtyUpserts.TryGetValue(kv.Key, out var dirtyEntry) ||
                                                !VerifiedEntryEquals(dirtyEntry, kv.Value))
                                            {
                                                continue;
                                            }

                                            // A written upsert takes the merged form from disk, or
                                            // is dropped from memory when the merge left it out,
                                            // before its dirty mark is cleared.
                                            if (diskEntries.TryGetValue(kv.Key, out var diskEntry))
                                            {
                                                _verifiedIndex[kv.Key] = diskEntry;
                                            }
                                            else
                                            {
                                                _verifiedIndex.Remove(kv.Key);
                                            }

                                            _verifiedIndexDirtyUpserts.Remove(kv.Key);
                                        }
                                    }

                                    if (deferredUpsertsThisMerge.Count > 0)
                                    {
                                        _verifiedIndexDirtyUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                                        foreach (var key in deferredUpsertsThisMerge)
                                        {
                                            // A deferred upsert is not restored over a newer dirty
                                            // upsert or a newer dirty removal recorded during the
                                            // flush.
                                            if (_verifiedIndexDirtyUpserts.ContainsKey(key))
                                            {
                                                continue;
                                            }

                                            if (_verifiedIndexDirtyRemovals != null &&
                                                _verifiedIndexDirtyRemovals.Contains(key))
                                            {
                                                continue;
                                            }

                                            VerifiedEntry? restoreEntry = null;
                                            if (upsertsCopy != null && upsertsCopy.TryGetValue(key, out var e))
                                            {
                                                restoreEntry = e;
                                            }
                                            else if (memoryCopy != null && memoryCopy.TryGetValue(key, out var m))
                                            {
                                                restoreEntry = m;
                                            }

                                            if (restoreEntry != null)
                                            {
                                                _verifiedIndexDirtyUpserts[key] = restoreEntry;
                                            }
                                        }

                                        promotedFastPath = _verifiedIndexDirtyUpserts.Count > 0;
                                    }

                                    if (removalsCopy != null && _verifiedIndexDirtyRemovals != null)
                                    {
                                        foreach (var key in removalsCopy)
                                        {
                                            // A staged removal counts as written only if it was
                                            // not deferred and its stamp and version still match
                                            // the copies taken at the start.
                                            if (deferredRemovalsThisMerge.Contains(key) ||
                                                !RemovalStampAndVersionMatch(
                                                    _verifiedIndexDirtyRemovalStamps,
                                                    _verifiedIndexDirtyRemovalVersions,
                                                    removalStampsCopy,
                                                    removalVersionsCopy,
                                                    key))
                                            {
                                                continue;
                                            }

                                            if (diskEntries.TryGetValue(key, out var diskEntry))
                                            {
                                                _verifiedIndex[key] = diskEntry;
                                            }
                                            else
                                            {
                                                _verifiedIndex.Remove(key);
                                            }

                                            _verifiedIndexDirtyRemovals.Remove(key);
                                            _verifiedIndexDirtyRemovalStamps?.Remove(key);
                                            _verifiedIndexDirtyRemovalVersions?.Remove(key);
                                        }
                                    }

                                    if (deferredRemovalsThisMerge.Count > 0)
                                    {
                                        _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                                        _verifiedIndexDirtyRemovalStamps ??= new Dictionary<string, (long, long)>(StringComparer.Ordinal);
                                        _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                                        foreach (var key in deferredRemovalsThisMerge)
                                        {
                                            // As in the other branch, a deferred removal yields to
                                            // a dirty upsert for the same key.
                                            if (_verifiedIndexDirtyUpserts?.ContainsKey(key) == true)
                                            {
                                                continue;
                                            }

                                            _verifiedIndex.Remove(key);
                                            _verifiedIndexDirtyRemovals.Add(key);

                                            // A stamp or version recorded during the flush is
                                            // kept; copied values fill only missing ones.
                                            if (!_verifiedIndexDirtyRemovalStamps.ContainsKey(key) &&
                                                removalStampsCopy != null &&
                                                removalStampsCopy.TryGetValue(key, out var copiedStamp))
                                            {
                                                _verifiedIndexDirtyRemovalStamps[key] = copiedStamp;
                                            }

                                            if (!_verifiedIndexDirtyRemovalVersions.ContainsKey(key))
                                            {
                                                _verifiedIndexDirtyRemovalVersions[key] =
                                                    removalVersionsCopy != null &&
                                                    removalVersionsCopy.TryGetValue(key, out var removalVersion) &&
                                                    removalVersion > 0
                                                        ? removalVersion
                                                        : NextVerifiedIndexRemovalSeq();
                                            }
                                        }

                                        promotedRemovals = _verifiedIndexDirtyRemovals.Count > 0;
                                    }

                                    // In this branch the dirty flag is only ever raised and the
                                    // flushed version is not advanced, so the changes made during
                                    // the flush still trigger the next flush.
                                    if (promotedFastPath | promotedRemovals)
                                    {
                                        _verifiedIndexDirty = true;
                                    }
                                }
                            }
                        }

                        // The write itself succeeded, so true is returned even while re-queued
                        // keys wait for the backoff retry.
                        if (promotedFastPath | promotedRemovals)
                        {
                            LogW($"[RuntimeDataStore] _verified_index.json 合并存在暂态未决脏增量 upserts={deferredUpsertsThisMerge.Count} removals={deferredRemovalsThisMerge.Count}，已保留未决键并调度退避重试 account_id={sessionGenSnap.AccountId}");
                            if (scheduleBackoffOnFailure)
                            {
                                ScheduleVerifiedIndexRetryBackoffForSession(sessionGenSnap);
                            }
                        }

                        LogD($"[RuntimeDataStore] 加密 _verified_index.json 跨进程合并落盘 account_id={sessionGenSnap.AccountId} origin={sessionGenSnap.HttpBaseUrl} entries={diskEntries.Count} deferredUpsert={deferredUpsertsThisMerge.Count} deferredRemoval={deferredRemovalsThisMerge.Count}");
                        return true;
                    }

                    // Reached when the atomic write reports failure, for example because the
                    // session stopped being current.
                    if (scheduleBackoffOnFailure)
                    {
                        ScheduleVerifiedIndexRetryBackoffForSession(sessionGenSnap);
                    }

                    return false;
                }
                catch (Exception exception)
                {
                    // Any exception from the read, merge, encryption or write ends up here; the
                    // dirty sets are untouched, so a retry can flush the same changes.
                    LogW("[RuntimeDataStore] 写入加密 _verified_index.json 失败: " + exception.Message);
                    if (scheduleBackoffOnFailure)
                    {
                        ScheduleVerifiedIndexRetryBackoffForSession(sessionGenSnap);
                    }

                    return false;
                }
                finally
                {
                    // The mutex is released only if it was acquired; a failed release is swallowed
                    // so the flush result stands and the handle is still disposed.
                    if (mutexTaken)
                    {
                        try
                        {
                            ipcMutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>解析 manifest JSON 中的文件表并规范化相对路径</summary>
        private static Dictionary<string, string>? ParseManifestFiles(string json)
        {
            // Relative paths are normalized by NormalizeRelPath while the manifest JSON is parsed.
            return RuntimeManifestMembershipEvaluator.ParseManifestFilesJson(json, NormalizeRelPath);
        }

        private static Dictionary<string, string> NormalizeManifestDict(Dictionary<string, string>? raw)
        {
            // Validation and normalization both happen in the shared evaluator, with the same path
            // normalizer as parsing.
            return RuntimeManifestMembershipEvaluator.ValidateAndNormalizeManifestEntries(raw, NormalizeRelPath);
        }

        /// <summary>账户缓存目录下的 manifest 快照文件路径</summary>
        private static string ManifestCacheFilePath(string acctDir)
        {
            // The manifest snapshot lives in each account's own directory.
            return Path.Combine(acctDir, "_manifest.json");
        }

        private static string VerifiedIndexFilePath(string acctDir)
        {
            // The verified index file is per account, so accounts never share one merge target.
            return Path.Combine(acctDir, "_verified_index.json");
        }

        /// <summary>
        /// Unlike the index and manifest files, .keystore sits directly under the cache root and is
        /// shared by every account there.
        /// </summary>
        private static string KeystoreFilePath() => Path.Combine(CacheDirectory, ".keystore");

        /// <summary>
        /// .keystore 跨进程独占锁名：按缓存根目录计算 SHA256，防止子串撞击。
        /// </summary>
        private static string BuildKeystoreMutexName(string cacheRoot)
        {
            // Differently written paths to one root map to one lock; for example, a relative path
            // is made absolute, and "C:\Cache\" and "c:\cache" both become "c:\cache".
            var normalizedRoot = Path.GetFullPath(cacheRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalizedRoot));
            // The first 16 bytes of the hash give 32 lowercase hex characters; the Local\ prefix
            // puts the named mutex in the current session's namespace on Windows.
            return "Local\\DORSAREN_RDS_KS_" + Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
        }

        /// <summary>
        /// 在跨进程 .keystore 互斥锁保护下执行冷启动/升级/首次生成动作。
        /// 等待超时时抛出 <see cref="KeystoreUnavailableException"/>，绝不退化为无锁写入。
        /// </summary>
        private static T ExecuteWithKeystoreMutexOrThrow<T>(
            string cacheRoot,
            int timeoutMs,
            Func<T> func,
            bool scheduleWarmupOnTimeout = false)
        {
            var mutexName = BuildKeystoreMutexName(cacheRoot);

            using var mutex = new Mutex(false, mutexName);
            var mutexTaken = false;
            try
            {
                try
                {
                    // A timeout of 0 makes this one non-blocking probe; the background path passes
                    // 5000 ms.
                    mutexTaken = mutex.WaitOne(timeoutMs);
                }
                catch (AbandonedMutexException)
                {
                    mutexTaken = true;
                }

                if (!mutexTaken)
                {
                    // On timeout a warmup may be queued, and an exception is thrown, so func never
                    // runs without the lock.
                    if (scheduleWarmupOnTimeout)
                    {
                        ScheduleBackgroundKeystoreWarmup();
                    }

                    throw new KeystoreUnavailableException(
                        $"等待跨进程 .keystore 互斥锁超时（timeoutMs={timeoutMs}）: {cacheRoot}");
                }

                // func runs while the mutex is held; any exception it throws propagates after the
                // finally block releases the mutex.
                return func();
            }
            finally
            {
                if (mutexTaken)
                {
                    try
                    {
                        mutex.ReleaseMutex();
                    }
                    catch
                    {
                        // 异常释放场景吞掉，确保锁句柄可由 using 正常回收
                    }
                }
            }
        }

        /// <summary>
        /// 获取本机 .keystore 加密主密钥。文件不存在时冷生成并原子落盘；
        /// 并发创建由 <see cref="KeystoreGate"/> 进程内串行 + 跨进程互斥确保唯一生成权。
        /// </summary>
        private static byte[] GetOrCreateMasterKey()
        {
            // The root is read once, so the cache check, mutex name and file paths all use the
            // same value.
            var root = CacheDirectory;
            bool callerIsMainThread = IsRunningOnMainThread();
            bool keystoreGateTaken = false;
            try
            {
                if (callerIsMainThread)
                {
                    // A zero timeout makes this a single attempt; a main-thread caller that loses
                    // the race gets an exception at once instead of blocking.
                    keystoreGateTaken = Monitor.TryEnter(KeystoreGate, 0);
                    if (!keystoreGateTaken)
                    {
                        ScheduleBackgroundKeystoreWarmup();
                        throw new KeystoreUnavailableException(
                            "主线程竞争 .keystore 进程内 KeystoreGate，已转后台异步预热（0ms 零阻塞）");
                    }
                }
                else
                {
                    // Monitor.Enter sets the flag only once the lock is held, so the finally block
                    // exits only a lock that was entered.
                    Monitor.Enter(KeystoreGate, ref keystoreGateTaken);
                }

                // The cache is keyed by root, so changing CacheDirectory forces a reload from the
                // new location.
                if (_cachedMasterKey != null
                    && string.Equals(_cachedKeystoreRoot, root, StringComparison.Ordinal))
                {
                    return _cachedMasterKey;
                }

                // 主线程不等待跨进程锁，超时即转后台预热
                int keystoreMutexTimeoutMs = callerIsMainThread ? 0 : 5000;
                // callerIsMainThread is passed as scheduleWarmupOnTimeout, so a main-thread miss
                // on the 0 ms probe queues a warmup before throwing, while a background caller
                // waits up to 5 s and just throws.
                return ExecuteWithKeystoreMutexOrThrow(
                    root,
                    keystoreMutexTimeoutMs,
                    () =>
                    {
                        // Checked again once the cross-process lock is held, before any file is
                        // touched.
                        if (_cachedMasterKey != null
                            && string.Equals(_cachedKeystoreRoot, root, StringComparison.Ordinal))
                        {
                            return _cachedMasterKey;
                        }

                        var keystorePath = KeystoreFilePath();
                        // An existing file is always loaded instead of replaced, so one root keeps
                        // one key across runs.
                        if (File.Exists(keystorePath))
                        {
                            try
                            {
                                var loaded = LoadExistingMasterKeyOrThrow(keystorePath, true);
                                _cachedKeystoreRoot = root;
                                _cachedMasterKey = loaded;
                                return loaded;
                            }
                            catch (KeystoreVanishedDuringUpgradeException)
                            {
                                // 升级期间 .keystore 消失：文件仍在则再读一次，否则继续冷生成。
                                if (File.Exists(keystorePath))
                                {
                                    // If the file is gone by the time of this check, control falls
                                    // through to cold generation below.
                                    var loaded = LoadExistingMasterKeyOrThrow(keystorePath, true);
                                    _cachedKeystoreRoot = root;
                                    _cachedMasterKey = loaded;
                                    return loaded;
                                }
                            }
                        }

                        // A new key is created only when no usable .keystore was found.
                        var masterKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(MasterKeyBytes);
                        byte[] fileRecord;
                        if (OperatingSystem.IsWindows())
                        {
                            if (!TryDpapiProtect(masterKey, out var protectedKey))
                            {
                                throw new KeystoreUnavailableException(
                                    "Windows DPAPI 保护 .keystore 失败，禁止写明文主密钥入盘");
                            }

                            // The record is the magic bytes, then one format byte at offset
                            // KeystoreMagic.Length, then the payload; format 1 marks a
                            // DPAPI-protected key.
                            fileRecord = new byte[KeystoreMagic.Length + 1 + protectedKey.Length];
                            KeystoreMagic.CopyTo(fileRecord, 0);
                            fileRecord[KeystoreMagic.Length] = 1;
                            Buffer.BlockCopy(protectedKey, 0, fileRecord, KeystoreMagic.Length + 1, protectedKey.Length);
                        }
                        else
                        {
                            // Off Windows the record carries format 0 followed by the raw key
                            // bytes.
                            fileRecord = new byte[KeystoreMagic.Length + 1 + masterKey.Length];
                            KeystoreMagic.CopyTo(fileRecord, 0);
                            fileRecord[KeystoreMagic.Length] = 0;
                            Buffer.BlockCopy(masterKey, 0, fileRecord, KeystoreMagic.Length + 1, masterKey.Length);
                        }

                        var anchorDir = ResolveTrustedCacheAnchorDirectory();
                        // The directory chain from the anchor to the keystore's parent must be
                        // verified or created inside the root before anything is written.
                        if (!RuntimeCachePathBoundaryGuard.TryEnsureSafeParentDirectoryWithinRoot(
                                root, keystorePath, anchorDir))
                        {
                            throw new KeystoreUnavailableException(
                                "无法核验或创建受信任 .keystore 目录链: " + keystorePath);
                        }

                        // The pinned parent-directory handle is used for every file step below and
                        // is disposed when the lambda returns.
                        using var pin = RuntimeCachePathBoundaryGuard.TryPinVerifiedParentDirectory(
                            root, keystorePath, anchorDir);
                        if (pin == null)
                        {
                            throw new KeystoreUnavailableException(
                                "无法锁定并核验 .keystore 父目录句柄: " + keystorePath);
                        }

                        var ksFileName = Path.GetFileName(keystorePath);
                        // A fresh GUID in the temp name keeps concurrent attempts in this or other
                        // processes from sharing one temp file.
                        var emergencyTmpName = $".keystore.{Guid.NewGuid():N}.tmp";

                        try
                        {
                            if (!RuntimeCachePathBoundaryGuard.TryCreateTempFileUnderPinnedParent(
                                    pin, emergencyTmpName, fileRecord, true))
                            {
                                throw new KeystoreUnavailableException(
                                    "在已锁定父目录内创建 .keystore 临时文件失败: " + keystorePath);
                            }

                            // Publishing never overwrites; if another process published first,
                            // this fails and the key already on disk is used instead, so all
                            // processes settle on a single key.
                            if (RuntimeCachePathBoundaryGuard.TryPublishNewFileNoOverwriteUnderPinnedParent(
                                    pin, emergencyTmpName, ksFileName, out var targetAlreadyExists))
                            {
                                _cachedKeystoreRoot = root;
                                _cachedMasterKey = masterKey;
                                return masterKey;
                            }

                            // The temp file is removed before checking whether a winner's file now
                            // exists.
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, emergencyTmpName);
                            if (targetAlreadyExists || File.Exists(keystorePath))
                            {
                                var loaded = LoadExistingMasterKeyOrThrow(keystorePath, true);
                                _cachedKeystoreRoot = root;
                                _cachedMasterKey = loaded;
                                return loaded;
                            }

                            // Neither published nor present on disk, so no key can be returned.
                            throw new KeystoreUnavailableException(
                                "不覆盖原子发布 .keystore 失败: " + keystorePath);
                        }
                        catch (KeystoreUnavailableException)
                        {
                            // Every failure path removes the temp file before the exception leaves
                            // the method.
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, emergencyTmpName);
                            throw;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, emergencyTmpName);
                            if (File.Exists(keystorePath))
                            {
                                var loaded = LoadExistingMasterKeyOrThrow(keystorePath, true);
                                _cachedKeystoreRoot = root;
                                _cachedMasterKey = loaded;
                                return loaded;
                            }

                            throw new KeystoreUnavailableException(
                                "发布 .keystore 失败: " + ex.Message, ex);
                        }
                        catch
                        {
                            // Other exceptions are rethrown unchanged after the temp file is
                            // removed.
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, emergencyTmpName);
                            throw;
                        }
                    },
                    callerIsMainThread);
            }
            finally
            {
                // The gate is released only if it was taken, which covers both the main-thread try
                // path and the blocking path.
                if (keystoreGateTaken)
                {
                    Monitor.Exit(KeystoreGate);
                }
            }
        }

        /// <summary>
        /// Unix/macOS：通过文件句柄将 .keystore 权限收紧为 0600（仅属主读写）并校验结果。
        /// </summary>
        [UnsupportedOSPlatform("windows")]
        private static void EnsureUnixKeystorePermissions0600(SafeFileHandle ksHandle, string ksPath)
        {
            try
            {
                // The mode is changed only when it differs from owner read and write, and it is
                // read back afterward because setting it is not trusted on its own.
                if (File.GetUnixFileMode(ksHandle) != (UnixFileMode.UserRead | UnixFileMode.UserWrite))
                {
                    File.SetUnixFileMode(ksHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }

                var actualMode = File.GetUnixFileMode(ksHandle);
                // Any extra bit, such as group or other read, fails the check even after the set.
                if (actualMode != (UnixFileMode.UserRead | UnixFileMode.UserWrite))
                {
                    throw new KeystoreUnavailableException(
                        $"收紧 .keystore Unix 0600 权限后校验仍不合规（actual={actualMode}），拒绝加载原始密钥: {ksPath}");
                }
            }
            catch (KeystoreUnavailableException)
            {
                // Rethrown as is, so the check failure above is not wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as the file system rejecting the mode change, is wrapped
                // so callers see one exception type.
                throw new KeystoreUnavailableException(
                    "收紧 .keystore Unix 0600 权限失败，拒绝加载原始密钥: " + ex.Message, ex);
            }
        }
    }
}
