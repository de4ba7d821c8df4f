/*
 * Keeps an in-memory index of cache files whose SHA-256 has been verified, keyed by a cleaned
 * relative path and tied to one session snapshot (account id, generation and HTTP base URL).
 * Recording, removing and pruning entries all take VerifiedIndexGate and mark each change in dirty
 * upsert or removal sets, with removal stamps and removal sequence numbers. Each such change bumps
 * _verifiedIndexVersion, and the recording and deleting paths schedule a flush only when no
 * sync/batch window is open. While a disk index load for the same snapshot awaits retry, upserts
 * and removals go to pending queues instead, and lookups read those queues. Deleting a stale cache
 * file re-reads the shared manifest and disk index under the account cache mutex, and gives up on
 * a transient read failure or any sign that the file is still wanted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using DORSAREN.Network;
using Godot;

namespace DORSAREN.Net
{
    public static partial class RuntimeDataStore
    {
        /// <summary>
        /// Records a file whose hash was just computed. The entry is written only if the snapshot
        /// is still current, the current manifest still accepts this SHA, and the file's size and
        /// last-write ticks are unchanged since hashing. A file replaced mid-verification is
        /// therefore never indexed under the old stamp.
        /// </summary>
        private static void RecordVerifiedDiskFile(SessionGenSnapshot expectedSnap, string cleanRel, long diskSize, long diskTicks, string actualSha, string diskPath)
        {
            // Stored hashes are lowercase, so the manifest check and the index entry both receive
            // the normalised form.
            string normSha = actualSha.ToLowerInvariant();

            // Loading first lets the upsert land in the owned index. If the disk index file exists
            // but could not be loaded, the upsert goes to the pending-retry queue instead.
            EnsureDiskVerifiedIndexLoaded(expectedSnap);

            // Stays false when the snapshot is stale, a check fails, or the index already held an
            // identical size, ticks and hash.
            bool dirty = false;
            SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
            {
                // A later manifest that expects a different hash drops the record. The stamp is
                // then re-read, so a rewrite between hashing and recording also drops it.
                if (!MatchesCurrentManifestLocked(expectedSnap, cleanRel, normSha))
                    return;
                if (!FileStampMatches(diskPath, diskSize, diskTicks))
                    return;
                dirty = UpsertVerifiedIndexLocked(expectedSnap, cleanRel, diskSize, diskTicks, normSha);
            });

            // RC-U4：sync/batch 窗口内（_syncBatchDepth>0）不即时落盘，只标脏
            if (dirty && Volatile.Read(ref _syncBatchDepth) == 0)
            {
                // With a batch window open the change is not flushed here and stays only in the
                // dirty sets.
                ScheduleVerifiedIndexFlush();
            }
        }
        /// <summary>
        /// Deletes one cached file and, unless preserveVerifiedIndexOnDelete is set, its index
        /// entry and possibly its memory cache entry; returns true only when the file itself was
        /// deleted. The optional parameters describe what the caller saw when it decided: the file
        /// stamp, the manifest or index SHA, and whether the key must be absent. These are
        /// rechecked before any side effect, and a mismatch returns quietly.
        /// </summary>
        private static bool DeleteStaleDiskFile(SessionGenSnapshot expectedSnap, string cleanRel, string diskPath,
            long? expectedFileLength = null, long? expectedLastWriteUtcTicks = null,
            string expectedManifestShaAtDecision = null,
            bool requireManifestAbsent = false,
            string expectedIndexShaAtDecision = null,
            bool requireVerifiedIndexAbsent = false,
            bool preserveVerifiedIndexOnDelete = false)
        {
            // Set inside nested callbacks and read after the mutex call returns, together with
            // fileDeleted and indexRemoved.
            string acctDirForDelete;
            bool fileDeleted = false;
            bool indexRemoved = false;

            // These platforms are treated as case-insensitive, so keys that differ only in case
            // map to one physical file. For example, a shared manifest key "Data/A.bin" blocks
            // deleting "data/a.bin".
            bool caseInsensitiveFs = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

            bool hasAcctDir = TryGetAccountCacheDirectory(expectedSnap, out acctDirForDelete);
            // The anchor is resolved once, so both root-chain checks and the delete call compare
            // against the same root.
            string trustedAnchorForDelete = ResolveTrustedCacheAnchorDirectory();
            // F-R11-1：删盘前完整性前置检查——缓存根链含任一重解析点/软链或目录不可信则彻底拒绝执行（不继续任何副作用）
            if (!hasAcctDir || !RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(acctDirForDelete, trustedAnchorForDelete))
            {
                LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 检测到缓存根链含重解析点/软链或目录不可信，拒绝删盘 rel={cleanRel}");
                return false;
            }
            if (hasAcctDir)
            {
                // On the main thread the mutex is tried with zero wait, so the main thread never
                // blocks; other threads wait up to 3000 ms.
                bool isMain = IsRunningOnMainThread();
                if (!TryExecuteWithAccountCacheMutex(acctDirForDelete, isMain ? 0 : 3000, () =>
                {
                    // F-R11-1 + RC-U9 第二轮修订：锁内再次复核缓存根链完整性，不安全则彻底拒绝执行
                    if (!RuntimeCachePathBoundaryGuard.IsTrustedRootChainSafe(acctDirForDelete, trustedAnchorForDelete))
                    {
                        LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 锁内复核缓存根链不可信，中止删盘 rel={cleanRel}");
                        return;
                    }
                    // F-R7-1 + RC-U9：任何访问共享盘前必须先读取“共享盘最新顶层 _manifest.json”
                    var decisionManifestStatus = TryReadDiskManifestSnapshot(expectedSnap, acctDirForDelete, out var diskManifest, out _);
                    // Any status other than a transient failure continues. Only Loaded supplies a
                    // shared manifest SHA below.
                    if (decisionManifestStatus == DiskManifestReadStatus.TransientReadFailure)
                    {
                        LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 共享盘 _manifest.json 暂态不可读，中止删盘并保留磁盘文件 rel={cleanRel}");
                        return; // 不得把“清单暂态不可读”误判为缺席/空清单而删除共享盘现有文件
                    }
                    // F-R11-1-REG-RC-INDEX-TRANSIENT（RC-U11）：共享盘 _verified_index.json 暂态不可读且无权威共享清单时，
                    // 不得把磁盘真实文件判定为 orphan 而删除。
                    var decisionIndexStatus = TryReadDiskVerifiedIndexForMerge(expectedSnap, VerifiedIndexFilePath(acctDirForDelete), out var diskVerified);
                    // With a Loaded manifest, a transient index failure does not abort. The
                    // index-based protection further down is then skipped, because it requires a
                    // Loaded index.
                    if (decisionManifestStatus != DiskManifestReadStatus.Loaded && decisionIndexStatus == DiskIndexMergeReadResult.TransientFailure)
                    {
                        LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 共享盘 _verified_index.json 暂态不可读且无共享清单，中止删盘并保留磁盘文件 rel={cleanRel}");
                        return; // 索引暂态失败 + 无权威共享清单 → fail-safe 中止删盘
                    }
                    // 若共享盘清单成功读取为非空，使用最新清单 SHA 进行“删除前重验”
                    string sharedManifestShaLower = null;
                    bool caseInsensitiveDuplicateOnSharedManifest = false;
                    if (decisionManifestStatus == DiskManifestReadStatus.Loaded && diskManifest != null)
                    {
                        if (diskManifest.TryGetValue(cleanRel, out var sm) && !string.IsNullOrWhiteSpace(sm))
                            sharedManifestShaLower = sm.Trim().ToLowerInvariant();
                        // RC-U7 大小写兼容：Windows/macOS 下异大小写键指向同一物理共享路径——不可逐键判定存在/缺失，必须按“同一物理键”统一视为存在（fail-safe 不删）
                        if (caseInsensitiveFs)
                        {
                            // The scan also matches the exact-case key itself. So on these systems
                            // the flag is true even when the key is present with a blank SHA.
                            foreach (string existingKey in diskManifest.Keys)
                            {
                                if (string.Equals(existingKey, cleanRel, StringComparison.OrdinalIgnoreCase))
                                {
                                    caseInsensitiveDuplicateOnSharedManifest = true;
                                    break;
                                }
                            }
                        }
                    }
                    // RC-U6：顶层清单驱动清理 — 当方法入口声明要求“共享盘最新顶层 _manifest.json 中绝对缺席”时，
                    // 只要目标键重新出现于最新清单就立即终止删盘。
                    if (requireManifestAbsent && decisionManifestStatus == DiskManifestReadStatus.Loaded)
                    {
                        // A non-blank SHA for the exact key counts as present. On case-insensitive
                        // systems, so does any key equal to it ignoring case.
                        if ((!string.IsNullOrEmpty(sharedManifestShaLower)) ||
                            (caseInsensitiveFs && caseInsensitiveDuplicateOnSharedManifest))
                        {
                            LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 共享盘最新清单仍包含目标键，中止孤儿删盘 rel={cleanRel}");
                            return;
                        }
                    }
                    else if (expectedManifestShaAtDecision != null && decisionManifestStatus == DiskManifestReadStatus.Loaded)
                    {
                        // Only a differing non-blank SHA aborts; the comparison ignores case. A
                        // key now missing from the shared manifest falls through to the later
                        // checks.
                        if (!string.IsNullOrEmpty(sharedManifestShaLower))
                        {
                            if (!string.Equals(sharedManifestShaLower, expectedManifestShaAtDecision, StringComparison.OrdinalIgnoreCase))
                            {
                                LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 共享盘最新清单已更新至新版本（disk={sharedManifestShaLower} != decision={expectedManifestShaAtDecision}），中止删盘 rel={cleanRel}");
                                return;
                            }
                        }
                    }
                    // 若共享盘索引成功读取且含与当前文件戳一致的同名记录，且与清单/决策匹配、文件未过期（RC-U3 信封头有效期判定）→ 绝不删除
                    if (decisionIndexStatus == DiskIndexMergeReadResult.Loaded &&
                        diskVerified.TryGetValue(cleanRel, out var sharedIdx) &&
                        TryCaptureFileStamp(diskPath, out long curIdxLen, out long curIdxTicks) &&
                        curIdxLen == sharedIdx.Size &&
                        curIdxTicks == sharedIdx.LastWriteUtcTicks)
                    {
                        // The shared index entry already carries the file's current size and
                        // ticks. This expression decides whether that entry still stands, and only
                        // then is the envelope header consulted.
                        bool decisionMatches = ((decisionManifestStatus == DiskManifestReadStatus.Loaded &&
                                                 !string.IsNullOrEmpty(sharedManifestShaLower) &&
                                                 string.Equals(sharedIdx.Sha256, sharedManifestShaLower, StringComparison.OrdinalIgnoreCase)) ||
                                                (expectedIndexShaAtDecision != null && !string.Equals(sharedIdx.Sha256, expectedIndexShaAtDecision, StringComparison.OrdinalIgnoreCase)) ||
                                                (expectedManifestShaAtDecision != null && decisionManifestStatus != DiskManifestReadStatus.Loaded && !string.Equals(sharedIdx.Sha256, expectedManifestShaAtDecision, StringComparison.OrdinalIgnoreCase)));
                        if (decisionMatches)
                        {
                            // Any header result other than InvalidOrExpired keeps the file.
                            var checkResult = CheckEnvelopeHeaderValidAndUnexpired(diskPath);
                            if (checkResult != EnvelopeHeaderCheckResult.InvalidOrExpired)
                            {
                                LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} " +
                                     $"当前磁盘文件未过期且与共享盘最新索引/清单匹配（sha={sharedIdx.Sha256}, hdr={checkResult}），中止删盘 rel={cleanRel}");
                                return;
                            }
                        }
                    }
                    // The final checks and all side effects run only while the snapshot is
                    // current. From here on they use the in-memory manifest and index rather than
                    // the disk copies read above.
                    SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                    {
                        // Containment and reparse-point checks are repeated on the exact file path
                        // just before deleting, not only on the root chain.
                        if (!hasAcctDir || !RuntimeCachePathBoundaryGuard.IsSafePathStrictlyWithinRoot(acctDirForDelete, diskPath) ||
                            !RuntimeCachePathBoundaryGuard.VerifyTargetFilePathSafeForWriteOrDelete(acctDirForDelete, diskPath, false))
                        {
                            LogW($"[{nameof(RuntimeDataStore)}] {nameof(DeleteStaleDiskFile)} 拒绝越界或含重解析点/符号链接路径删除 rel={cleanRel} path={diskPath}");
                            return;
                        }
                        // P-R11-4（RC-U10）：缺席前置校验统一提前到 File.Exists 之前，
                        // 任何缺席校验不通过时严禁执行后续 delete/index removal/内存缓存清理等任意副作用。
                        if (requireVerifiedIndexAbsent)
                        {
                            // A true flag from the current-manifest lookup aborts, whatever SHA it
                            // returns.
                            TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out bool reqVrfManifestPresent, out _);
                            if (reqVrfManifestPresent)
                                return; // 当前清单仍含键 → 不删除
                            lock (VerifiedIndexGate)
                            {
                                // Absence can only be shown by an index owned by this snapshot
                                // that is not awaiting a load retry. While a retry is pending the
                                // in-memory contents are incomplete.
                                if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndexDiskLoadPendingRetry || _verifiedIndex.TryGetValue(cleanRel, out _))
                                    return;
                            }
                        }
                        if (requireManifestAbsent)
                        {
                            // Proceeds only when the lookup reports true and yields an empty SHA;
                            // any other combination returns before touching the file.
                            TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out bool reqManifestPresent, out string reqManifestSha);
                            if (!reqManifestPresent || !string.IsNullOrEmpty(reqManifestSha))
                            {
                                return;
                            }
                            // RC-U7 大小写兼容：Windows/macOS 下二次校验防当前清单仍有等价大小写键，避免删到当前有效文件
                            if (caseInsensitiveFs && HasManifestKeyCaseInsensitiveLocked(expectedSnap, cleanRel))
                            {
                                return;
                            }
                        }
                        else if (expectedManifestShaAtDecision != null)
                        {
                            // When the lookup reports true, the current SHA (null treated as
                            // empty) must equal the decision SHA, ignoring case.
                            TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out bool hasManifestForPrecheck, out string curManifestShaForPrecheck);
                            if (hasManifestForPrecheck)
                            {
                                string expectedNorm = expectedManifestShaAtDecision ?? string.Empty;
                                if (!string.Equals(curManifestShaForPrecheck ?? string.Empty, expectedNorm, StringComparison.OrdinalIgnoreCase))
                                {
                                    return; // 当前清单与入参不一致，中止删除
                                }
                            }
                            // 当前清单不含该键时，若提供了索引 SHA 则校验索引一致性
                            if (!hasManifestForPrecheck && expectedIndexShaAtDecision != null)
                            {
                                if (!TryGetVerifiedIndexEntry(expectedSnap, cleanRel, out var idxEntryForPrecheck) || !string.Equals(idxEntryForPrecheck.Sha256, expectedIndexShaAtDecision, StringComparison.OrdinalIgnoreCase))
                                {
                                    return; // 索引缺失或哈希不符，中止删除
                                }
                            }
                        }
                        else if (expectedIndexShaAtDecision != null)
                        {
                            // An index-only decision stays valid only while the manifest lookup
                            // reports false. The index entry must then still carry the decision
                            // SHA.
                            TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out bool hasManifestForIdxPrecheck, out _);
                            if (hasManifestForIdxPrecheck)
                            {
                                return; // 当前清单存在，中止删除
                            }
                            if (!TryGetVerifiedIndexEntry(expectedSnap, cleanRel, out var idxEntryForIdxPrecheck) || !string.Equals(idxEntryForIdxPrecheck.Sha256, expectedIndexShaAtDecision, StringComparison.OrdinalIgnoreCase))
                            {
                                return; // 索引缺失或哈希不符，中止删除
                            }
                        }
                        long curLen = 0L, curTicks = 0L;
                        bool haveStamp = false;
                        // When the caller passed both stamp parts, the file must still have them
                        // or nothing at all happens. Otherwise the current stamp is captured so
                        // the index removal can be conditioned on it.
                        if (expectedFileLength.HasValue && expectedLastWriteUtcTicks.HasValue)
                        {
                            if (!FileStampMatches(diskPath, expectedFileLength.Value, expectedLastWriteUtcTicks.Value))
                                return;
                            curLen = expectedFileLength.Value;
                            curTicks = expectedLastWriteUtcTicks.Value;
                            haveStamp = true;
                        }
                        else
                        {
                            // If capture fails, for example because the file is already gone, the
                            // index removal runs without a stamp condition.
                            haveStamp = TryCaptureFileStamp(diskPath, out curLen, out curTicks);
                        }
                        try
                        {
                            // Exceptions from the delete are swallowed and leave fileDeleted
                            // false, and the index and memory cleanup below still runs.
                            if (File.Exists(diskPath))
                            {
                                fileDeleted = RuntimeCachePathBoundaryGuard.TryDeleteFileSafelyWithinRoot(
                                    acctDirForDelete,
                                    diskPath,
                                    trustedAnchorForDelete);
                            }
                        }
                        catch { }

                        // preserveVerifiedIndexOnDelete：仅删盘，保留已验证索引与内存缓存
                        if (preserveVerifiedIndexOnDelete) return;
                        // R15-F7-6：有文件戳时，索引记录与文件 (size,ticks) 相符才移除
                        indexRemoved = RemoveVerifiedIndexLocked(expectedSnap, cleanRel,
                            haveStamp ? curLen : null,
                            haveStamp ? curTicks : null,
                            haveStamp);

                        // The memory entry is read after deletion. It is removed when the key had
                        // to be absent from the manifest or the entry has expired. An unexpired
                        // entry is kept when its verified SHA matches the current manifest SHA, or
                        // when the lookup reports false.
                        var memEntry = MemoryCache.TryGetValue(cleanRel, out var memoryCandidateAfterDelete) ? memoryCandidateAfterDelete : null;
                        bool hasMemEntry = memEntry != null;
                        // Expiry is compared in UTC ticks; an ExpiresAtUtcTicks equal to now
                        // already counts as expired.
                        bool decisionStillValid = hasMemEntry && DateTime.UtcNow.Ticks < memEntry.ExpiresAtUtcTicks;
                        bool hasCurSha = false;
                        string curShaAfterDelete = null;
                        if (hasMemEntry)
                            TryGetCurrentManifestShaLocked(expectedSnap, cleanRel, out hasCurSha, out curShaAfterDelete);
                        // Needs a non-empty verified SHA equal, ignoring case, to a non-empty
                        // current manifest SHA. With requireManifestAbsent it is false.
                        bool finalDecisionValid = !requireManifestAbsent && hasMemEntry && decisionStillValid && !string.IsNullOrEmpty(memEntry.VerifiedSha) && hasCurSha && !string.IsNullOrEmpty(curShaAfterDelete) && string.Equals(memEntry.VerifiedSha, curShaAfterDelete, StringComparison.OrdinalIgnoreCase);

                        bool shouldRemoveMemAfterDelete = false;
                        if (hasMemEntry)
                        {
                            if (requireManifestAbsent)
                            {
                                shouldRemoveMemAfterDelete = true;
                            }
                            else if (!decisionStillValid)
                            {
                                shouldRemoveMemAfterDelete = true;
                            }
                            else if (hasCurSha)
                            {
                                // A lookup that reports true but returns an empty SHA makes
                                // finalDecisionValid false, so the memory entry is removed.
                                shouldRemoveMemAfterDelete = !finalDecisionValid;
                            }
                            else
                            {
                                shouldRemoveMemAfterDelete = false;
                            }
                        }

                        if (shouldRemoveMemAfterDelete)
                        {
                            MemoryCache.TryRemove(cleanRel, out _);
                        }
                    });
                }) && isMain)
                {
                    // A false result from the mutex call returns false here only on the main
                    // thread. On other threads execution falls through with fileDeleted and
                    // indexRemoved still holding whatever the callback set, or their initial
                    // false.
                    return false;
                }
            }
            else
            {
                return false;
            }

            // RC-U4：窗口内（sync/batch 深度>0）不即时落盘
            if (indexRemoved && Volatile.Read(ref _syncBatchDepth) == 0) ScheduleVerifiedIndexFlush();
            // The flush is skipped while a batch window is open; the return value reflects only
            // the physical delete.
            return fileDeleted;
        }

        /// <summary>
        /// Forwards to the fuller overload with its extra flag set to false and discards its extra
        /// out value.
        /// </summary>
        private static bool TryReadVerifiedCachedBytes(SessionGenSnapshot expectedSnap, string cleanRel, string cachePath, string expectedSha, out byte[] bytes,
            bool isUnmanifestedFallback = false,
            long? expectedInitialSize = null, long? expectedInitialTicks = null)
        {
            return TryReadVerifiedCachedBytes(expectedSnap, cleanRel, cachePath, expectedSha, out bytes, isUnmanifestedFallback, expectedInitialSize, expectedInitialTicks, false, out _);
        }

        /// <summary>
        /// The lookup runs under ManifestGate and hands over both the stored manifest generation
        /// and the snapshot's generation, together with the file map.
        /// </summary>
        private static string TryGetExpectedSha(SessionGenSnapshot expectedSnap, string cleanRel, out bool hasManifest)
        {
            lock (ManifestGate)
            {
                return RuntimeManifestMembershipEvaluator.TryGetExpectedSha(
                    _manifestFiles, _manifestGeneration, expectedSnap.Generation, cleanRel, out hasManifest);
            }
        }


        /// <summary>
        /// The index belongs to a snapshot only when it is loaded and account id, generation and
        /// HTTP base URL all match. A null base URL equals an empty one, and the comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private static bool IsVerifiedIndexOwnedBy(SessionGenSnapshot expectedSnap)
        {
            if (_verifiedIndex == null || _verifiedIndexSnap.AccountId != expectedSnap.AccountId || _verifiedIndexSnap.Generation != expectedSnap.Generation)
            {
                return false;
            }

            return string.Equals(_verifiedIndexSnap.HttpBaseUrl ?? string.Empty, expectedSnap.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing file and any exception both yield false with both outputs zero. Callers must
        /// check the return value rather than treat (0, 0) as a real stamp.
        /// </summary>
        private static bool TryCaptureFileStamp(string path, out long length, out long lastWriteUtcTicks)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    length = 0;
                    lastWriteUtcTicks = 0;
                    return false;
                }

                length = fi.Length;
                // Ticks come from the UTC last-write time, so stamps stay comparable across
                // time-zone changes.
                lastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks;
                return true;
            }
            catch
            {
                length = 0;
                lastWriteUtcTicks = 0;
                return false;
            }
        }

        /// <summary>
        /// A missing or unreadable file never matches, even when the expected stamp is (0, 0).
        /// </summary>
        private static bool FileStampMatches(string path, long expectedLength, long expectedLastWriteUtcTicks)
        {
            return TryCaptureFileStamp(path, out long len, out long ticks) && len == expectedLength && ticks == expectedLastWriteUtcTicks;
        }
        /// <summary>
        /// Answers from the owned index. While a disk load for this exact snapshot awaits retry, it
        /// answers from the queued upserts unless the key is also queued for removal. Otherwise it
        /// reports not found with a null entry.
        /// </summary>
        private static bool TryGetVerifiedIndexEntry(SessionGenSnapshot expectedSnap, string cleanRel, out VerifiedEntry entry)
        {
            EnsureDiskVerifiedIndexLoaded(expectedSnap);
            lock (VerifiedIndexGate)
            {
                if (IsVerifiedIndexOwnedBy(expectedSnap)) return _verifiedIndex.TryGetValue(cleanRel, out entry);
                // RC-U7：磁盘索引加载待重试期间，同一 snapshot 排队的 Upsert/Remove 结果须对消费侧可见，
                // 否则已成功验证的缓存会被误报为索引缺项
                if (_verifiedIndexDiskLoadPendingRetry &&
                    _verifiedIndexPendingRetrySnap.Equals(expectedSnap))
                {
                    if (!(_verifiedIndexPendingRemovals?.Contains(cleanRel) ?? false) &&
                        _verifiedIndexPendingUpserts != null &&
                        _verifiedIndexPendingUpserts.TryGetValue(cleanRel, out entry))
                    {
                        return true;
                    }
                }
                entry = default;
                return false;
            }
        }

        /// <summary>
        /// Returns true when the entry changed or was queued, and false for a non-positive account
        /// id or an identical existing entry. Without ownership, the entry is queued when a disk
        /// index file exists or a retry for this snapshot is pending. In any other unowned case, an
        /// empty index is first taken over for this snapshot.
        /// </summary>
        private static bool UpsertVerifiedIndexLocked(SessionGenSnapshot expectedSnap, string cleanRel, long size, long lastWriteUtcTicks, string sha256Lower)
        {
            if (expectedSnap.AccountId <= 0)
                return false;

            lock (VerifiedIndexGate)
            {
                if (!IsVerifiedIndexOwnedBy(expectedSnap))
                {
                    bool diskIndexExists = TryGetAccountCacheDirectory(expectedSnap, out var gateAcctDir) && File.Exists(VerifiedIndexFilePath(gateAcctDir));
                    // RC-U10：同一 snapshot 已处于 pending-retry 或磁盘索引文件已存在时，
                    // 统一路由到 pending retry 队列以在磁盘合并重试后重放，绝不丢弃持久化已登记条目。
                    // （否则走“owner 接管 + 清空”路径。）
                    if ((_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.Equals(expectedSnap)) || diskIndexExists)
                    {
                        _verifiedIndexDiskLoadPendingRetry = true;
                        _verifiedIndexPendingRetrySnap = expectedSnap;
                        // Queuing an upsert cancels a queued removal of the same key, so the
                        // replay sees only the newest intent.
                        _verifiedIndexPendingRemovals?.Remove(cleanRel);
                        _verifiedIndexPendingUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                        _verifiedIndexPendingUpserts[cleanRel] = new VerifiedEntry { Size = size, LastWriteUtcTicks = lastWriteUtcTicks, Sha256 = sha256Lower };
                        return true;
                    }
                    // Taking ownership discards every entry that belonged to the previous
                    // snapshot's index.
                    _verifiedIndex = new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                    _verifiedIndexSnap = expectedSnap;
                }
                // An identical entry, with the hash compared ignoring case, is a no-op that
                // returns false, so no flush is scheduled.
                if (_verifiedIndex.TryGetValue(cleanRel, out var curUp))
                {
                    if (curUp.Size == size && curUp.LastWriteUtcTicks == lastWriteUtcTicks &&
                        string.Equals(curUp.Sha256, sha256Lower, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                var newEnt = new VerifiedEntry { Size = size, LastWriteUtcTicks = lastWriteUtcTicks, Sha256 = sha256Lower };
                _verifiedIndex[cleanRel] = newEnt;
                // A fresh upsert cancels any removal tombstone for the key, along with its stamp
                // and removal sequence, so a flush writes the entry rather than deleting it.
                _verifiedIndexDirtyRemovals?.Remove(cleanRel);
                _verifiedIndexDirtyRemovalStamps?.Remove(cleanRel);
                _verifiedIndexDirtyRemovalVersions?.Remove(cleanRel);
                _verifiedIndexDirtyUpserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                _verifiedIndexDirtyUpserts[cleanRel] = newEnt;
                _verifiedIndexDirty = true;
                // The version rises on every change, which lets holders of an observation from
                // CaptureVerifiedIndexObservation detect intervening writes.
                _verifiedIndexVersion++;
                return true;
            }
        }

        /// <summary>
        /// Captures the index version and a copy of the entry for a later conditional removal. The
        /// version stays -1 and the entry null for a non-positive account or an index owned by
        /// another snapshot; the entry is also null when the key is absent.
        /// </summary>
        private static void CaptureVerifiedIndexObservation(SessionGenSnapshot expectedSnap, string cleanRel, out long observedVersion, out VerifiedEntry observedEntry)
        {
            observedVersion = -1L;
            observedEntry = null;
            if (expectedSnap.AccountId <= 0)
            {
                return;
            }

            lock (VerifiedIndexGate)
            {
                if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndex == null)
                {
                    return;
                }
                // RC-U10：仅在索引已属于当前 expectedSnap 时才回填 _verifiedIndexVersion，否则 observedVersion 保持 -1L。
                observedVersion = _verifiedIndexVersion;
                if (_verifiedIndex.TryGetValue(cleanRel, out var entry) && entry != null)
                {
                    // Copying the fields keeps the observation independent of later changes to the
                    // stored object.
                    observedEntry = new VerifiedEntry
                    {
                        Size = entry.Size,
                        LastWriteUtcTicks = entry.LastWriteUtcTicks,
                        Sha256 = entry.Sha256
                    };
                }
            }
        }

        /// <summary>
        /// Removes the entry only if it is unchanged since the observation. A known, equal version
        /// proceeds directly; otherwise the current entry must equal the observed copy field by
        /// field. For example, if the version was 7 and the index is now at 9 but size, ticks and
        /// hash are the same, removal continues.
        /// </summary>
        private static bool TryRemoveVerifiedIndexIfUnchangedLocked(SessionGenSnapshot expectedSnap, string cleanRel, long observedVersion, VerifiedEntry observedEntry)
        {
            if (expectedSnap.AccountId <= 0)
            {
                return false;
            }

            lock (VerifiedIndexGate)
            {
                if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndex == null)
                {
                    return false;
                }

                if (!_verifiedIndex.TryGetValue(cleanRel, out var current) || current == null)
                {
                    return false;
                }

                // RC-U7：版本号已知且未变 → 直接放行；
                // 版本号未知或已变则改按值比较，仅当观测值确实未变才继续删除，防止与入站 Upsert/Remove 交错竞争
                if (observedVersion < 0 || _verifiedIndexVersion != observedVersion)
                {
                    // An unknown or changed version without an observed copy leaves nothing to
                    // compare, so the entry is kept.
                    if (observedEntry == null)
                    {
                        return false;
                    }
                    if (current.Size != observedEntry.Size ||
                        current.LastWriteUtcTicks != observedEntry.LastWriteUtcTicks ||
                        !string.Equals(current.Sha256, observedEntry.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            // RC-U7：把观测值传入以复用 stamp 条件移除防护
            return RemoveVerifiedIndexLocked(expectedSnap, cleanRel, observedEntry?.Size, observedEntry?.LastWriteUtcTicks,
                observedEntry != null);
        }


        /// <summary>
        /// Removes an entry and records a tombstone. With requireStampMatch and both stamp parts
        /// given, an existing entry with a different size or ticks is kept. Without ownership, the
        /// pending-retry snapshot moves the key from pending upserts to pending removals and
        /// returns whether it was newly added. Any other snapshot gets false.
        /// </summary>
        private static bool RemoveVerifiedIndexLocked(SessionGenSnapshot expectedSnap, string cleanRel, long? deletedFileSize = null, long? deletedLastWriteUtcTicks = null, bool requireStampMatch = false)
        {
            if (expectedSnap.AccountId <= 0)
                return false;

            lock (VerifiedIndexGate)
            {
                if (!IsVerifiedIndexOwnedBy(expectedSnap))
                {
                    if (_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.Equals(expectedSnap))
                    {
                        if (requireStampMatch && deletedFileSize.HasValue && deletedLastWriteUtcTicks.HasValue && _verifiedIndexPendingUpserts != null && _verifiedIndexPendingUpserts.TryGetValue(cleanRel, out var pendingRemEntry))
                        {
                            if (pendingRemEntry.Size != deletedFileSize.Value || pendingRemEntry.LastWriteUtcTicks != deletedLastWriteUtcTicks.Value)
                                return false;
                        }
                        _verifiedIndexPendingUpserts?.Remove(cleanRel);
                        _verifiedIndexPendingRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                        return _verifiedIndexPendingRemovals.Add(cleanRel);
                    }
                    return false;
                }
                bool existed = _verifiedIndex.TryGetValue(cleanRel, out var existingEnt);
                if (requireStampMatch && existed && existingEnt != null && deletedFileSize.HasValue && deletedLastWriteUtcTicks.HasValue)
                {
                    if (existingEnt.Size != deletedFileSize.Value || existingEnt.LastWriteUtcTicks != deletedLastWriteUtcTicks.Value)
                        return false;
                }
                var removed = _verifiedIndex.Remove(cleanRel);
                if (removed)
                {
                    _verifiedIndexDirtyUpserts?.Remove(cleanRel);
                    _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                    _verifiedIndexDirtyRemovals.Add(cleanRel);
                    // The tombstone stamp prefers the caller's values, then the removed entry's.
                    // For example, caller size null with ticks 5 and entry size 10 gives (10, 5).
                    // When both end up zero, no stamp is stored and any old one is dropped.
                    long tombSize = deletedFileSize ?? (existed && existingEnt != null ? existingEnt.Size : 0L);
                    long tombTicks = deletedLastWriteUtcTicks ?? (existed && existingEnt != null ? existingEnt.LastWriteUtcTicks : 0L);
                    if (tombSize > 0L || tombTicks > 0L)
                    {
                        _verifiedIndexDirtyRemovalStamps ??= new Dictionary<string, (long Size, long LastWriteUtcTicks)>(StringComparer.Ordinal);
                        _verifiedIndexDirtyRemovalStamps[cleanRel] = (tombSize, tombTicks);
                    }
                    else
                    {
                        _verifiedIndexDirtyRemovalStamps?.Remove(cleanRel);
                    }
                    _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                    // Each removal gets a fresh sequence number from NextVerifiedIndexRemovalSeq,
                    // stored per key.
                    _verifiedIndexDirtyRemovalVersions[cleanRel] = NextVerifiedIndexRemovalSeq();
                    _verifiedIndexDirty = true;
                    _verifiedIndexVersion++;
                }
                return removed;
            }
        }

        /// <summary>P-R11-2 / RC-U5：顶层清单改变时，已验证索引按新清单裁剪——当前清单不含的残留项移除，当前清单内但物理文件已确认缺失的项移除；
        /// 磁盘访问在账号级别缓存互斥锁内执行。
        /// F-R11-1-REG-RC-MANIFEST-TRANSIENT（RC-U11）：磁盘最新顶层 _manifest.json 读取为暂态失败时，不对清单缺项执行孤儿清理。</summary>
        private static void PruneVerifiedIndexKeys(SessionGenSnapshot expectedSnap, string acctDir, HashSet<string> seenRelPaths, Dictionary<string, string> manifest)
        {
            // Returns at once for a non-positive account or a stale snapshot. The snapshot is
            // checked again inside the mutex and inside each guarded block.
            if (expectedSnap.AccountId <= 0 || !SessionGenGuard.IsCurrent(expectedSnap))
                return;

            EnsureDiskVerifiedIndexLoaded(expectedSnap);

            // Same timeout policy as deletion: no wait on the main thread, up to 3000 ms
            // elsewhere.
            int lockTimeout = IsRunningOnMainThread() ? 0 : 3000;
            if (!TryExecuteWithAccountCacheMutex(acctDir, lockTimeout, () =>
            {
                if (!SessionGenGuard.IsCurrent(expectedSnap))
                    return;
                // F-R11-1-REG-RC-MANIFEST-TRANSIENT：先读取磁盘最新顶层 _manifest.json，按 Status 判定是否安全执行本次 orphan 清理
                var latestDiskManifestStatus = TryReadDiskManifestSnapshot(expectedSnap, acctDir, out var latestDiskManifest, out _);
                // Missing counts as readable: every index key absent from the passed manifest may
                // then be pruned. With Loaded, pruning is limited to keys also absent from the
                // disk manifest.
                bool canPruneManifestOrphans = latestDiskManifestStatus == DiskManifestReadStatus.Loaded || latestDiskManifestStatus == DiskManifestReadStatus.Missing;
                if (!canPruneManifestOrphans)
                {
                    // 暂态读取失败：本轮不对清单缺项执行孤儿清理
                    LogW($"[{nameof(RuntimeDataStore)}] {nameof(PruneVerifiedIndexKeys)} 磁盘最新 _manifest.json 读取异常（status={latestDiskManifestStatus}），本轮跳过孤儿索引剪除 account_id={expectedSnap.AccountId}");
                }
                // The first pass under the index lock copies entries whose keys are in the
                // manifest but not in seenRelPaths. Their physical files can then be checked
                // without holding the lock.
                List<(string key, VerifiedEntry entry)> unseenManifestKeys = null;
                SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                {
                    lock (VerifiedIndexGate)
                    {
                        if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndex.Count == 0)
                            return;
                        foreach (var kv in _verifiedIndex)
                        {
                            if (manifest.ContainsKey(kv.Key) && !seenRelPaths.Contains(kv.Key) && kv.Value != null)
                            {
                                unseenManifestKeys ??= new List<(string key, VerifiedEntry entry)>();
                                unseenManifestKeys.Add((kv.Key, new VerifiedEntry { Size = kv.Value.Size, LastWriteUtcTicks = kv.Value.LastWriteUtcTicks, Sha256 = kv.Value.Sha256 }));
                            }
                        }
                    }
                });
                Dictionary<string, VerifiedEntry> confirmedMissingByKey = null;
                if (unseenManifestKeys != null)
                {
                    for (int i = 0; i < unseenManifestKeys.Count; i++)
                    {
                        var (key, staleEntry) = unseenManifestKeys[i];
                        // Physical checks run outside VerifiedIndexGate. Only keys whose
                        // candidates are all confirmed missing reach confirmedMissingByKey.
                        if (!AreAllPhysicalCandidatesConfirmedMissing(expectedSnap, acctDir, key, null))
                            continue;
                        confirmedMissingByKey ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                        confirmedMissingByKey[key] = staleEntry;
                    }
                }
                // The second pass takes the lock again and decides removals against the live
                // index, which may have changed since the first pass.
                SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                {
                    lock (VerifiedIndexGate)
                    {
                        if (!IsVerifiedIndexOwnedBy(expectedSnap) || _verifiedIndex.Count == 0)
                            return;
                        List<string> removedKeys = null;
                        foreach (var kv in _verifiedIndex)
                        {
                            string key = kv.Key;
                            if (!manifest.ContainsKey(key))
                            {
                                // 仅当磁盘最新清单可以成功读取（Loaded/Missing）且不含该键时才对缺项索引项执行孤儿清理
                                if (canPruneManifestOrphans && (latestDiskManifestStatus != DiskManifestReadStatus.Loaded ||
                                                                latestDiskManifest == null || !latestDiskManifest.ContainsKey(key)))
                                {
                                    removedKeys ??= new List<string>();
                                    removedKeys.Add(key);
                                }
                            }
                            else
                            {
                                // RC-U5：仅当锁外已确认所有物理候选文件缺失且索引项自确认起未变时才清理
                                if (confirmedMissingByKey != null && confirmedMissingByKey.TryGetValue(key, out var checkedMissingEntry) &&
                                    kv.Value != null && VerifiedEntryEquals(kv.Value, checkedMissingEntry))
                                {
                                    removedKeys ??= new List<string>();
                                    removedKeys.Add(key);
                                }
                            }
                        }
                        if (removedKeys != null)
                        {
                            // Each removal mirrors RemoveVerifiedIndexLocked: a stamp tombstone
                            // from the live entry, any dirty upsert dropped, and the key added to
                            // dirty removals with a fresh sequence number. One version bump covers
                            // the whole batch, and this method schedules no flush itself.
                            _verifiedIndexDirtyRemovals ??= new HashSet<string>(StringComparer.Ordinal);
                            _verifiedIndexDirtyRemovalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                            foreach (var k in removedKeys)
                            {
                                if (_verifiedIndex.TryGetValue(k, out var removedEntry) && removedEntry != null)
                                {
                                    _verifiedIndexDirtyRemovalStamps ??= new Dictionary<string, (long Size, long LastWriteUtcTicks)>(StringComparer.Ordinal);
                                    _verifiedIndexDirtyRemovalStamps[k] = (removedEntry.Size, removedEntry.LastWriteUtcTicks);
                                }
                                else
                                {
                                    _verifiedIndexDirtyRemovalStamps?.Remove(k);
                                }
                                _verifiedIndex.Remove(k);
                                _verifiedIndexDirtyUpserts?.Remove(k);
                                _verifiedIndexDirtyRemovals.Add(k);
                                _verifiedIndexDirtyRemovalVersions[k] = NextVerifiedIndexRemovalSeq();
                            }
                            _verifiedIndexDirty = true;
                            _verifiedIndexVersion++;
                        }
                    }
                });
                return;
            }))
            {
                // A mutex timeout only logs, and pruning is skipped for this call.
                LogD($"[{nameof(RuntimeDataStore)}] {nameof(PruneVerifiedIndexKeys)} 获取账号互斥锁超时，本轮延后孤儿索引剪除 account_id={expectedSnap.AccountId}");
            }
        }

        /// <summary>
        /// Wraps the locked scheduler so callers that do not hold VerifiedIndexGate can request a
        /// flush.
        /// </summary>
        private static void ScheduleVerifiedIndexFlush()
        {
            lock (VerifiedIndexGate)
            {
                ScheduleVerifiedIndexFlushLocked();
            }
        }
    }
}
