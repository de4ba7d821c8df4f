/*
 * Moves unsaved verified-index changes of an account being switched away from into a per-account
 * side queue, and writes them to that account's encrypted index file in the background.
 * StashUnflushedDeltasForDetachedSession copies the dirty and pending-retry deltas under
 * VerifiedIndexGate, then hands them to EnqueueDetachedIndexDeltasCore. That method merges them
 * into DetachedPendingIndexFlushes under DetachedIndexGate and arms a one-shot timer. When the
 * timer fires, FlushDetachedPendingIndexDeltas takes copies of the queue and writes each scope
 * that no longer matches the live session while holding VerifiedIndexFlushGate and the account
 * cache mutex. It then clears only the entries that were written unchanged, and re-arms the timer
 * with backoff for whatever remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using DORSAREN.Network;

namespace DORSAREN.Net;

public static partial class RuntimeDataStore
{
    /// <summary>切号时把旧账号闸门内已提交但尚未写盘的 verified 索引增量隔离出来；锁内只拷贝，锁外抢 cache-mutex 补刷旧账号目录。</summary>
    private static void StashUnflushedDeltasForDetachedSession(SessionGenSnapshot prevSnap)
    {
        // An account id of zero or below means there is no account to save for, so nothing is
        // stashed.
        if (prevSnap.AccountId <= 0)
            return;

        // All four copies stay null when there is nothing to carry over; the enqueue step then
        // returns early because both upserts and removals are null or empty.
        Dictionary<string, VerifiedEntry>? detUpserts = null;
        HashSet<string>? detRemovals = null;
        Dictionary<string, (long Ticks, long Seq)>? detRemovalStamps = null;
        Dictionary<string, long>? detRemovalVersions = null;
        lock (VerifiedIndexGate)
        {
            // Copies are taken only when the in-memory index still belongs to prevSnap and has
            // unwritten changes, shown either by the dirty flag or by the version being ahead of
            // the flushed version. The copies keep later edits made under the new session out of
            // the detached work.
            if (IsVerifiedIndexOwnedBy(prevSnap) &&
                (_verifiedIndexDirty || _verifiedIndexVersion != _verifiedIndexFlushedVersion))
            {
                if (_verifiedIndexDirtyUpserts is { Count: > 0 })
                    detUpserts = new Dictionary<string, VerifiedEntry>(
                        _verifiedIndexDirtyUpserts, StringComparer.Ordinal);
                if (_verifiedIndexDirtyRemovals is { Count: > 0 })
                    detRemovals = new HashSet<string>(_verifiedIndexDirtyRemovals, StringComparer.Ordinal);
                if (_verifiedIndexDirtyRemovalStamps is { Count: > 0 })
                    detRemovalStamps = new Dictionary<string, (long Ticks, long Seq)>(
                        _verifiedIndexDirtyRemovalStamps, StringComparer.Ordinal);
                if (_verifiedIndexDirtyRemovalVersions is { Count: > 0 })
                    detRemovalVersions = new Dictionary<string, long>(
                        _verifiedIndexDirtyRemovalVersions, StringComparer.Ordinal);
            }

            // 旧账号仍处于磁盘加载待重试状态时，把已提交的 pending 队列并入 detached 补刷项；
            // 否则 detached 仅从 Dirty 出发，会丢失 pending 中的增量。
            if (_verifiedIndexDiskLoadPendingRetry &&
                _verifiedIndexPendingRetrySnap.AccountId == prevSnap.AccountId &&
                ServerOriginNormalizer.AreSameOrigin(
                    _verifiedIndexPendingRetrySnap.HttpBaseUrl,
                    prevSnap.HttpBaseUrl))
            {
                // Pending removals are applied before pending upserts, so a key present in both
                // ends up as an upsert with its removal data dropped.
                if (_verifiedIndexPendingRemovals is { Count: > 0 })
                {
                    if (detRemovals == null)
                        detRemovals = new HashSet<string>(StringComparer.Ordinal);
                    if (detRemovalVersions == null)
                        detRemovalVersions = new Dictionary<string, long>(StringComparer.Ordinal);
                    foreach (var rk in _verifiedIndexPendingRemovals)
                    {
                        // Each pending removal cancels a copied upsert of the same key and gets a
                        // fresh removal sequence number. It gets no stamp here, so the enqueue
                        // step clears any older stamp for that key.
                        detUpserts?.Remove(rk);
                        detRemovals!.Add(rk);
                        detRemovalVersions[rk] = NextVerifiedIndexRemovalSeq();
                    }
                }
                if (_verifiedIndexPendingUpserts is { Count: > 0 })
                {
                    if (detUpserts == null)
                        detUpserts = new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                    foreach (var kv in _verifiedIndexPendingUpserts)
                    {
                        detRemovals?.Remove(kv.Key);
                        detRemovalStamps?.Remove(kv.Key);
                        detRemovalVersions?.Remove(kv.Key);
                        detUpserts[kv.Key] = kv.Value;
                    }
                }
            }
        }
        // Runs after VerifiedIndexGate is released; the enqueue takes DetachedIndexGate on its
        // own, so this path never holds both gates together.
        EnqueueDetachedIndexDeltas(prevSnap, detUpserts, detRemovals, detRemovalStamps, detRemovalVersions);
    }

    /// <summary>
    /// Always arms the 1.5 s flush timer while the queue gate is held.
    /// </summary>
    private static void EnqueueDetachedIndexDeltas(
        SessionGenSnapshot ownerSnap,
        Dictionary<string, VerifiedEntry>? upserts,
        HashSet<string>? removals,
        Dictionary<string, (long Ticks, long Seq)>? removalStamps,
        Dictionary<string, long>? removalVersions = null)
    {
        EnqueueDetachedIndexDeltasCore(ownerSnap, upserts, removals, removalStamps, removalVersions,
            scheduleTimerInsideLock: true);
    }

    /// <param name="scheduleTimerInsideLock">为 true 时在 DetachedIndexGate 内排 1.5s 后的补刷定时器。</param>
    /// <returns>条目是否已落队列/合并。</returns>
    private static bool EnqueueDetachedIndexDeltasCore(
        SessionGenSnapshot ownerSnap,
        Dictionary<string, VerifiedEntry>? upserts,
        HashSet<string>? removals,
        Dictionary<string, (long Ticks, long Seq)>? removalStamps,
        Dictionary<string, long>? removalVersions,
        bool scheduleTimerInsideLock)
    {
        // Nothing to record: returns false and leaves the queue and timer untouched.
        if ((upserts == null || upserts.Count == 0) &&
            (removals == null || removals.Count == 0))
            return false;
        // Deltas for an account with no id or no resolvable cache directory are dropped, and the
        // method returns false.
        if (ownerSnap.AccountId <= 0 ||
            !TryGetAccountCacheDirectory(ownerSnap, out var acctDir))
        {
            return false;
        }

        // 脱附 delta 按源站 + 账号目录名归并。
        var delKey = ServerOriginNormalizer.BuildOriginAccountDirName(
            ownerSnap.HttpBaseUrl, ownerSnap.AccountId);
        lock (DetachedIndexGate)
        {
            // There is one queue entry per origin-and-account scope. A later stash for the same
            // scope merges into it, takes the newest Snap and AcctDir, and resets RetryCount to 0
            // so that new changes get the full retry budget.
            if (!DetachedPendingIndexFlushes.TryGetValue(delKey, out var pending))
            {
                pending = new DetachedPendingIndexDelta
                {
                    Snap = ownerSnap,
                    AcctDir = acctDir,
                };
                DetachedPendingIndexFlushes[delKey] = pending;
            }
            else
            {
                pending.Snap = ownerSnap;
                pending.AcctDir = acctDir;
                pending.RetryCount = 0;
            }

            // Removals are merged before upserts, so a key that appears in both within one call
            // ends up queued as an upsert.
            if (removals != null)
            {
                foreach (var key in removals)
                {
                    pending.Upserts.Remove(key);
                    pending.Removals.Add(key);
                    // When the caller gives no stamp for a key, any stamp left from an earlier
                    // delta is removed so that it is not paired with this newer removal.
                    if (removalStamps != null && removalStamps.TryGetValue(key, out var stamp))
                        pending.RemovalStamps[key] = stamp;
                    else
                        pending.RemovalStamps.Remove(key);

                    // 保留调用方给出的删除序；缺省时取新序号。
                    pending.RemovalVersions[key] = removalVersions != null &&
                        removalVersions.TryGetValue(key, out var rv) && rv > 0
                        ? rv
                        : NextVerifiedIndexRemovalSeq();
                }
            }

            if (upserts != null)
            {
                foreach (var kv in upserts)
                {
                    pending.Removals.Remove(kv.Key);
                    pending.RemovalStamps.Remove(kv.Key);
                    pending.RemovalVersions.Remove(kv.Key);
                    pending.Upserts[kv.Key] = kv.Value;
                }
            }

            // The timer is one-shot and is re-armed on each call, so every enqueue pushes the next
            // flush to 1.5 s after the latest change.
            if (scheduleTimerInsideLock)
                ScheduleDetachedIndexRetryLocked(1500);
            return true;
        }
    }

    /// <summary>
    /// The timer is created once with an infinite due time and period, so it stays idle until
    /// Change arms a single run. Both callers hold DetachedIndexGate, which serializes creating and
    /// re-arming it. Exceptions from the flush are swallowed so the timer callback does not throw.
    /// </summary>
    private static void ScheduleDetachedIndexRetryLocked(int delayMs)
    {
        _detachedIndexRetryTimer ??= new System.Threading.Timer(_ =>
        {
            try { FlushDetachedPendingIndexDeltas(); }
                catch
                {
                    // 后台补刷：忽略单次异常
                }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        _detachedIndexRetryTimer.Change(delayMs, System.Threading.Timeout.Infinite);
    }

    /// <summary>切号后的隔离补刷只按保存时绑定的账号加载旧账号磁盘索引，绝不复用全局 _verifiedIndexMemory。</summary>
    private static void FlushDetachedPendingIndexDeltas()
    {
        // Each queued entry is copied in full so that disk I/O runs without DetachedIndexGate
        // while enqueues continue. Comparing against these copies afterwards shows what changed
        // during the write.
        List<(string Key, DetachedPendingIndexDelta Item)> work;
        lock (DetachedIndexGate)
        {
            if (DetachedPendingIndexFlushes.Count == 0)
                return;
            work = new List<(string Key, DetachedPendingIndexDelta Item)>(DetachedPendingIndexFlushes.Count);
            foreach (var kv in DetachedPendingIndexFlushes)
            {
                work.Add((kv.Key, new DetachedPendingIndexDelta
                {
                    Snap = kv.Value.Snap,
                    AcctDir = kv.Value.AcctDir,
                    Upserts = new Dictionary<string, VerifiedEntry>(kv.Value.Upserts, StringComparer.Ordinal),
                    Removals = new HashSet<string>(kv.Value.Removals, StringComparer.Ordinal),
                    RemovalStamps = new Dictionary<string, (long Ticks, long Seq)>(
                        kv.Value.RemovalStamps, StringComparer.Ordinal),
                    RemovalVersions = new Dictionary<string, long>(
                        kv.Value.RemovalVersions, StringComparer.Ordinal),
                    RetryCount = kv.Value.RetryCount,
                }));
            }
        }

        // 持 VerifiedIndexFlushGate，与 FlushVerifiedIndexIfDirty 互斥。
        var nextDelay = 0;
        // nextDelay stays 0 unless some scope asks to be retried; across scopes it keeps the
        // smallest requested delay.
        lock (VerifiedIndexFlushGate)
        {
            foreach (var (scopeKey, item) in work)
            {
                var liveAtRetry = SessionGenGuard.Capture();
                // Only scopes whose account or origin differs from the live session are written. A
                // scope that matches the live session again is left in the queue unchanged and
                // does not request a reschedule by itself.
                if (liveAtRetry.AccountId <= 0 ||
                    liveAtRetry.AccountId != item.Snap.AccountId ||
                    !ServerOriginNormalizer.AreSameOrigin(liveAtRetry.HttpBaseUrl, item.Snap.HttpBaseUrl))
                {
                    bool wroteOk = false;
                    var detachedDeferredRetryUpsertKeys = new HashSet<string>(StringComparer.Ordinal);
                    var detachedDeferredRetryRemovalKeys = new HashSet<string>(StringComparer.Ordinal);
                    bool tookLock;
                    try
                    {
                        // 持账号 cache-mutex 后才读盘、合并并写盘。
                        wroteOk = false;
                        // The non-short-circuit & reads wroteOk only after the call returns, and
                        // the lambda sets it. tookLock is therefore true only when the mutex was
                        // acquired and the atomic replace completed. An early return on a
                        // transient read counts as a failure.
                        tookLock = TryExecuteWithAccountCacheMutex(
                            item.AcctDir,
                            3000,
                            () =>
                            {
                                // 瞬时读失败则本次不写；索引损坏则从空索引重建。
                                var indexPath = VerifiedIndexFilePath(item.AcctDir);
                                // A transient read failure returns before anything is written. A
                                // corrupt index is rebuilt starting from an empty dictionary
                                // merged with the queued deltas.
                                var readResult = TryReadDiskVerifiedIndexForMerge(
                                    item.Snap, indexPath, out var merged);
                                if (readResult == DiskIndexMergeReadResult.TransientFailure)
                                    return;
                                if (readResult == DiskIndexMergeReadResult.Corrupt)
                                    merged = new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);

                                // Keys that the merge defers are collected here. The clearing step
                                // later skips them, so they stay queued for the next attempt.
                                MergeVerifiedIndexDeltasWithDiskVerification(
                                    item.AcctDir,
                                    merged,
                                    item.Upserts,
                                    item.Removals,
                                    item.RemovalStamps,
                                    item.Snap,
                                    detachedDeferredRetryUpsertKeys,
                                    detachedDeferredRetryRemovalKeys);

                                // The whole merged index is serialized and encrypted under the
                                // detached snapshot's origin and account, not the live session's.
                                var verifiedBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(merged);
                                // 用旧账号的源站与账号加密索引。
                                var verifiedCipher = EncryptEnvelope(
                                    item.Snap.HttpBaseUrl,
                                    item.Snap.AccountId,
                                    "_verified_index.json", "", verifiedBytes, out _);

                                // 目标文件 + 父目录 pin 校验后再写临时/改名，避免越界或父目录 swap。
                                var expectedAnchorRoot = ResolveTrustedCacheAnchorDirectory();
                                // A failed boundary check throws. The outer catch logs it and
                                // treats it like any other failed attempt.
                                if (!RuntimeCachePathBoundaryGuard.TryEnsureSafeParentDirectoryWithinRoot(
                                        item.AcctDir, indexPath, expectedAnchorRoot) ||
                                    !RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(
                                        item.AcctDir, indexPath, mustExist: false))
                                {
                                    throw new IOException("切号补刷 _verified_index.json 目标路径含重解析点或越界: " + indexPath);
                                }

                                using var indexPin = RuntimeCachePathBoundaryGuard.TryPinVerifiedParentDirectory(
                                    item.AcctDir, indexPath, expectedAnchorRoot);
                                if (indexPin is null)
                                    throw new IOException("切号补刷 _verified_index.json 父目录句柄校验失败: " + indexPath);

                                var indexName = Path.GetFileName(indexPath);
                                // The "N" GUID format gives 32 hex digits without hyphens, so each
                                // attempt gets a distinct temporary file name.
                                var indexTmpName = $"{indexName}.{Guid.NewGuid():N}.tmp";
                                try
                                {
                                    if (!RuntimeCachePathBoundaryGuard.TryCreateTempFileUnderPinnedParent(
                                            indexPin, indexTmpName, verifiedCipher, flushToDisk: false))
                                    {
                                        throw new IOException(
                                            "切号补刷 _verified_index.json 在锁定父目录内创建临时文件失败: " + indexPath);
                                    }
                                    if (!RuntimeCachePathBoundaryGuard.TryAtomicReplaceUnderPinnedParent(
                                            indexPin, indexTmpName, indexName))
                                    {
                                        throw new IOException(
                                            "切号补刷 _verified_index.json 在锁定父目录内原子替换失败: " + indexPath);
                                    }
                                    wroteOk = true;
                                }
                                catch
                                {
                                    // A partly written temporary file is unlinked before the
                                    // exception is rethrown to the outer handler.
                                    RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(indexPin, indexTmpName);
                                    throw;
                                }
                            }) & wroteOk;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the locked block lands here and forces the
                        // retry-with-backoff path.
                        LogW("[RuntimeDataStore] 切号后隔离补刷旧账号 _verified_index.json 失败 scope=" + scopeKey + ": " + ex.Message);
                        tookLock = false;
                    }

                    lock (DetachedIndexGate)
                    {
                        // The scope may have left the queue during the write, for example when an
                        // overlapping run dropped it; there is then nothing to update.
                        if (!DetachedPendingIndexFlushes.TryGetValue(scopeKey, out var pendingNow))
                            continue;

                        if (tookLock)
                        {
                            // An upsert is cleared only if the queued value still equals the one
                            // just written. A value replaced by an enqueue during the write stays
                            // queued.
                            foreach (var kv in item.Upserts)
                            {
                                if (detachedDeferredRetryUpsertKeys.Contains(kv.Key))
                                    continue;
                                if (pendingNow.Upserts.TryGetValue(kv.Key, out var nowValue) &&
                                    VerifiedEntryEquals(nowValue, kv.Value))
                                {
                                    pendingNow.Upserts.Remove(kv.Key);
                                }
                            }
                            foreach (var key in item.Removals)
                            {
                                if (detachedDeferredRetryRemovalKeys.Contains(key))
                                    continue;
                                // A removal is cleared only when its stamp and version still match
                                // the copy that was written. A newer removal of the same key
                                // carries a new sequence number, so it stays queued.
                                if (RemovalStampAndVersionMatch(
                                        pendingNow.RemovalStamps,
                                        pendingNow.RemovalVersions,
                                        item.RemovalStamps,
                                        item.RemovalVersions,
                                        key))
                                {
                                    pendingNow.Removals.Remove(key);
                                    pendingNow.RemovalStamps.Remove(key);
                                    pendingNow.RemovalVersions.Remove(key);
                                }
                            }

                            // An emptied scope leaves the queue. Otherwise the scope asks for
                            // another pass 1.5 s later.
                            if (pendingNow.Upserts.Count == 0 && pendingNow.Removals.Count == 0)
                            {
                                DetachedPendingIndexFlushes.Remove(scopeKey);
                                continue;
                            }
                            nextDelay = nextDelay == 0 ? 1500 : Math.Min(nextDelay, 1500);
                            continue;
                        }

                        // RetryCount counts failures since the last enqueue for this scope.
                        // Reaching 6 discards whatever is still queued for it.
                        pendingNow.RetryCount++;
                        if (pendingNow.RetryCount >= 6)
                        {
                            LogW("[RuntimeDataStore] 切号后隔离补刷旧账号 _verified_index.json 达最大重试次数，放弃残留 scope="
                                 + scopeKey);
                            DetachedPendingIndexFlushes.Remove(scopeKey);
                            continue;
                        }

                        // The delay doubles from 1500 ms: retry counts 1 to 5 give 1500, 3000,
                        // 6000, 12000 and 24000 ms.
                        var backoff = Math.Min(30_000, 1500 * (1 << Math.Min(pendingNow.RetryCount - 1, 4)));
                        nextDelay = nextDelay == 0 ? backoff : Math.Min(nextDelay, backoff);
                    }
                }
            }
        }

        // The timer is re-armed only when some scope asked for a retry and the queue still holds
        // entries.
        if (nextDelay > 0)
        {
            lock (DetachedIndexGate)
            {
                if (DetachedPendingIndexFlushes.Count > 0)
                    ScheduleDetachedIndexRetryLocked(nextDelay);
            }
        }
    }

    /// <summary>按 <paramref name="expectedSnap"/> 写出待落盘的 verified 索引，失败时按退避重排。</summary>
    public static bool FlushVerifiedIndexIfDirty(SessionGenSnapshot? expectedSnap = null)
        => FlushVerifiedIndexIfDirtyCore(expectedSnap, scheduleBackoffOnFailure: true);
}
