/*
 * Upgrades a legacy plaintext master keystore to a DPAPI-protected file, resumes a pending
 * manifest write unless a peer process has already published a different manifest, and drains a
 * queue of deferred stale-index cleanups with exponential backoff. It also declares the interop
 * struct and status enums these paths use. The keystore upgrade writes a temp file under a pinned,
 * verified parent directory and re-reads the live file before an atomic replace. Manifest resume
 * and index cleanup both check session snapshots, so work from an outdated session is dropped.
 * Pending-manifest fields are shared under ManifestGate, and the cleanup queue under
 * DeferredIndexCleanupGate.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Godot;
using DORSAREN.Network;

namespace DORSAREN.Net
{
    public static partial class RuntimeDataStore
    {
        private sealed partial class LegacyKeystoreUpgrade
        {
            /// <summary>
            /// Returns the master key that ends up protected on disk: normally loadedKey, or the
            /// key already stored in format 1 if another process finished the upgrade first.
            /// Concurrent changes and transient reads surface as IOException so the caller can
            /// retry. A vanished file surfaces as KeystoreVanishedDuringUpgradeException.
            /// </summary>
            internal byte[] ProtectAndReplace()
            {
                if (!TryDpapiProtect(loadedKey, out byte[] protectedKey))
                    throw new KeystoreUnavailableException("Windows DPAPI 升级保护遗留明文 .keystore 失败，禁止静默保留明文主密钥", null);
                // The file layout is the magic bytes, one format byte set to 1, then the DPAPI
                // blob. With a 4-byte magic and a 200-byte blob, the array is 205 bytes and the
                // format byte sits at index 4.
                byte[] fileBytes = new byte[KeystoreMagic.Length + 1 + protectedKey.Length];
                KeystoreMagic.CopyTo(fileBytes, 0);
                fileBytes[KeystoreMagic.Length] = 1;
                Buffer.BlockCopy(protectedKey, 0, fileBytes, KeystoreMagic.Length + 1, protectedKey.Length);
                // Creating, unlinking and replacing all go through this one pinned parent handle,
                // so they act on the directory that was verified. The pin is released when the
                // using block ends.
                using (RuntimeCachePathBoundaryGuard.VerifiedParentDirPin pin = RuntimeCachePathBoundaryGuard.TryPinVerifiedParentDirectory(root, ksPath, trustedAnchor))
                {
                    if (pin == null)
                        throw new KeystoreUnavailableException("升级遗留明文 .keystore 时无法锁定并核验父目录句柄: " + ksPath, null);
                    string fileName = Path.GetFileName(ksPath);
                    // A random GUID name keeps temp files from concurrent upgraders from
                    // colliding.
                    string tempName = $".keystore.{Guid.NewGuid():N}.tmp";
                    try
                    {
                        if (!RuntimeCachePathBoundaryGuard.TryCreateTempFileUnderPinnedParent(pin, tempName, fileBytes, true))
                            throw new KeystoreUnavailableException("升级遗留明文 .keystore 时创建 DPAPI 临时文件失败: " + ksPath, null);
                        // The target is re-read after the temp file exists and just before the
                        // replace, so the checks below compare against the current disk state.
                        if (!RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(root, ksPath, trustedAnchor, MaxKeystoreFileBytes,
                                out byte[] currentBytes, out RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus readStatus,
                                out long currentLen, out long currentTicks, out uint linkCount, null))
                        {
                            // Every early exit removes the temp file first. NotFound is reported
                            // as a vanished keystore so the upper layer can recreate it, and a
                            // transient error is reported as IOException so it can retry.
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                            if (readStatus == RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.NotFound)
                                throw new KeystoreVanishedDuringUpgradeException("升级遗留明文 .keystore 前目标已消失，中止覆盖并交由上层重新创建/读取: " + ksPath);
                            if (readStatus == RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.TransientError)
                                throw new IOException("升级遗留明文 .keystore 前复读遇暂态失败，中止覆盖并重试: " + ksPath);
                            throw new KeystoreUnavailableException($"升级遗留明文 .keystore 前复读校验失败（status={readStatus}），中止覆盖: {ksPath}", null);
                        }
                        // A peer has already written a format-1 keystore, so its key is adopted
                        // and this upgrade's blob is thrown away. This keeps every process on the
                        // same key.
                        if (TryReadMasterKeyFile(currentBytes, out byte[] existingKey, out byte existingFormat) && existingFormat == 1)
                        {
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                            return existingKey;
                        }
                        // A file with more than one hard link is refused rather than overwritten.
                        if (linkCount != 1u)
                        {
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                            throw new KeystoreUnavailableException($"升级遗留明文 .keystore 复核检测到多硬链接（numberOfLinks={linkCount} != 1），中止覆盖并拒绝加载: {ksPath}", null);
                        }
                        // Length, timestamp ticks and raw bytes must all equal what was seen when
                        // the legacy file was loaded. Any difference means another writer touched
                        // it between load and replace.
                        if (currentLen != observedLen || currentTicks != observedTicks || !currentBytes.AsSpan().SequenceEqual(observedRawBytes))
                        {
                            RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                            throw new IOException("升级遗留明文 .keystore 期间检测到并发变更，中止覆盖并重试复核: " + ksPath);
                        }
                        // On success the file now holds loadedKey in protected form, so that key
                        // is returned.
                        if (RuntimeCachePathBoundaryGuard.TryAtomicReplaceUnderPinnedParent(pin, tempName, fileName))
                            return loadedKey;
                        RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                        // If the replace failed but the file now parses as format 1, a peer won
                        // the race and its key is used. Otherwise the upgrade fails.
                        if (RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(root, ksPath, trustedAnchor, MaxKeystoreFileBytes,
                                out byte[] rereadBytes, out RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus _, out long _, out long _, null)
                            && TryReadMasterKeyFile(rereadBytes, out byte[] rereadKey, out byte rereadFormat) && rereadFormat == 1)
                            return rereadKey;
                        throw new IOException("原子替换升级 .keystore 为 DPAPI 失败: " + ksPath);
                    }
                    catch
                    {
                        // Also runs for the throws above that already unlinked the temp file, so
                        // the unlink may repeat.
                        RuntimeCachePathBoundaryGuard.TryUnlinkUnderPinnedParent(pin, tempName);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Republishes a queued manifest envelope, skips it on a transient read, or drops it when
        /// the live manifest's hash matches neither the base it was built on nor the new content.
        /// </summary>
        private static void ResumePendingManifestWrite(SessionGenSnapshot expectedSnap, string acctDir, string manifestPath,
            string baseDiskSha, string newSha, long pendingSeq, byte[] env)
        {
            DiskManifestReadStatus status = TryReadDiskManifestSnapshot(expectedSnap, acctDir, out Dictionary<string, string> _, out string liveSha);
            // The early return happens only when the file exists. A transient status with no file
            // on disk falls through to the write.
            if (status == DiskManifestReadStatus.TransientReadFailure && File.Exists(manifestPath))
            {
                LogW("[RuntimeDataStore] 续写挂起 _manifest.json 时共享盘暂态不可读，保留原盘文件待重试");
                return;
            }
            // With base "A" and new "B", a live hash "C" counts as a peer update. A live "A" or
            // "B", or a Missing or Corrupt status, leads to the write.
            bool supersededByPeer = status == DiskManifestReadStatus.Loaded && !string.IsNullOrEmpty(liveSha)
                && !string.Equals(liveSha, baseDiskSha ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(liveSha, newSha ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            // Clearing only happens when sequence and snapshot still match, so a newer pending
            // write queued in the meantime survives.
            Action discardPending = () =>
            {
                lock (ManifestGate)
                {
                    if (_pendingManifestSyncSeq == pendingSeq && _pendingManifestSnap.Equals(expectedSnap))
                    {
                        _pendingManifestEnvelope = null;
                        _pendingManifestPlain = null;
                        _pendingManifestSnap = default(SessionGenSnapshot);
                        _pendingManifestSyncSeq = 0L;
                        _pendingManifestBaseDiskSha = null;
                        _pendingManifestNewSha = null;
                    }
                }
            };
            if (supersededByPeer)
            {
                LogW("[RuntimeDataStore] 续写挂起 _manifest.json 检测到同行进程已发布更新清单，丢弃过时挂起包并保留磁盘新版本 base=" + (baseDiskSha ?? "<none>") + " live=" + liveSha);
                discardPending();
                return;
            }
            // The second callback reports, under ManifestGate, whether this exact pending write is
            // still the one queued.
            WriteFileAtomicIfSessionCurrent(expectedSnap, manifestPath, env, discardPending, () =>
            {
                lock (ManifestGate)
                {
                    return (_pendingManifestEnvelope != null || _pendingManifestPlain != null)
                        && _pendingManifestSyncSeq == pendingSeq && _pendingManifestSnap.Equals(expectedSnap);
                }
            });
        }

        /// <summary>
        /// Background drain loop. It returns, and clears the scheduled flag, only when both the
        /// shared queue and the local retry set are empty.
        /// </summary>
        private static async Task RunDeferredStaleIndexCleanupAsync(int initialDelayMs)
        {
            if (initialDelayMs > 0)
                await Task.Delay(initialDelayMs).ConfigureAwait(false);
            Dictionary<string, DeferredStaleIndexCleanupItem> retryPending = new Dictionary<string, DeferredStaleIndexCleanupItem>(StringComparer.Ordinal);
            try
            {
                while (true)
                {
                    Dictionary<string, DeferredStaleIndexCleanupItem> batch;
                    lock (DeferredIndexCleanupGate)
                    {
                        // The flag is reset inside the same lock as the emptiness check, so any
                        // holder of the gate sees the queue state and the flag change together.
                        if (DeferredStaleIndexCleanups.Count == 0 && retryPending.Count == 0)
                        {
                            Volatile.Write(ref _deferredStaleIndexCleanupScheduled, 0);
                            return;
                        }
                        // Retries are copied first and queued entries are laid over them, so a
                        // newly queued item replaces a retry with the same key.
                        batch = new Dictionary<string, DeferredStaleIndexCleanupItem>(retryPending, StringComparer.Ordinal);
                        retryPending.Clear();
                        foreach (KeyValuePair<string, DeferredStaleIndexCleanupItem> queued in DeferredStaleIndexCleanups)
                            batch[queued.Key] = queued.Value;
                        DeferredStaleIndexCleanups.Clear();
                    }
                    int maxAttempt = 0;
                    foreach (KeyValuePair<string, DeferredStaleIndexCleanupItem> entry in batch)
                    {
                        DeferredStaleIndexCleanupItem item = entry.Value;
                        // Items from a stale session, or whose observed index entry has changed,
                        // are dropped and not retried.
                        if (!SessionGenGuard.IsCurrent(item.Snap)
                            || !IsVerifiedIndexObservationStillUnchanged(item.Snap, item.CleanRel, item.ObservedVersion, item.ObservedEntry))
                            continue;
                        try
                        {
                            if (TryCleanupStaleVerifiedIndexUnderMutex(item.Snap, item.AcctDir, item.CleanRel, null, item.ObservedVersion, item.ObservedEntry, false) == StaleIndexCleanupOutcome.MutexContentionTimedOut
                                && IsVerifiedIndexObservationStillUnchanged(item.Snap, item.CleanRel, item.ObservedVersion, item.ObservedEntry))
                            {
                                // The attempt count is capped at 8, and the batch backoff follows
                                // the highest attempt in the batch.
                                int attempt = Math.Min(item.RetryAttempt + 1, 8);
                                if (attempt > maxAttempt)
                                    maxAttempt = attempt;
                                item = item with { RetryAttempt = attempt };
                                retryPending[entry.Key] = item;
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (retryPending.Count > 0)
                        await Task.Delay(Math.Min(30000, 250 * (1 << Math.Min(Math.Max(0, maxAttempt - 1), 7)))).ConfigureAwait(false);
                }
            }
            catch
            {
                // Retries are put back into the shared queue before rethrowing, but never over a
                // key that was queued again meanwhile.
                if (retryPending.Count > 0)
                {
                    lock (DeferredIndexCleanupGate)
                    {
                        foreach (KeyValuePair<string, DeferredStaleIndexCleanupItem> pending in retryPending)
                        {
                            if (!DeferredStaleIndexCleanups.ContainsKey(pending.Key))
                                DeferredStaleIndexCleanups[pending.Key] = pending.Value;
                        }
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Byte count followed by a pointer, the same shape as the Win32 DATA_BLOB taken by the
        /// DPAPI calls.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public nint pbData;
        }

        private enum DiskIndexCheck
        {
            MissingFile = 0,
            HitValid = 1,
            HitStale = 2,
            NeedVerify = 3,
            ConcurrentChange = 4,
            TransientReadFailure = 5,
        }

        private enum DiskIndexMergeReadResult
        {
            Loaded = 0,
            NotFound = 1,
            Corrupt = 2,
            TransientFailure = 3,
        }

        /// <summary>
        /// In ResumePendingManifestWrite, Loaded allows peer detection and TransientReadFailure can
        /// defer the write. Missing and Corrupt both proceed to write.
        /// </summary>
        private enum DiskManifestReadStatus
        {
            Missing = 0,
            Loaded = 1,
            Corrupt = 2,
            TransientReadFailure = 3,
        }

        private enum EnvelopeHeaderCheckResult
        {
            Valid = 0,
            InvalidOrExpired = 1,
            TransientReadFailure = 2,
        }

        private enum FileStampProbeStatus
        {
            Present = 0,
            ConfirmedMissing = 1,
            TransientFailure = 2,
        }

        /// <summary>
        /// In the deferred cleanup loop, only MutexContentionTimedOut leads to a retry with
        /// backoff.
        /// </summary>
        private enum StaleIndexCleanupOutcome
        {
            CompletedOrSkipped = 0,
            MutexContentionTimedOut = 1,
        }
    }
}
