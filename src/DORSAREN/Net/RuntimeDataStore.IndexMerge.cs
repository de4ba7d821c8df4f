/*
 * Merges this process's verified-index changes with what is on disk, checking each change against
 * the real files before it is kept. Reads of the encrypted manifest and verified index give a
 * three-way result (loaded or found, missing, corrupt or transient), and callers treat those
 * outcomes differently. File stamps (length plus last-write UTC ticks) are probed across up to
 * three candidate paths per relative path, and the probe results decide whether an entry is
 * written, dropped, kept or deferred. Keys whose outcome is uncertain go into caller-supplied
 * retry sets. The flush timer is shared by the 800 ms debounce and the failure backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using DORSAREN.Network;
using Lordemex.Contracts;

namespace DORSAREN.Net
{
    public static partial class RuntimeDataStore
    {
        /// <summary>
        /// Arms the debounced flush; when the index is clean, every version is flushed and no retry
        /// is waiting, it returns without touching the timer.
        /// </summary>
        private static void ScheduleVerifiedIndexFlushLocked()
        {
            // A disk-load retry only counts as work when it still has queued upserts or removals;
            // a pending-retry flag with both queues empty does not arm the timer.
            bool pendingRetryNeeded = _verifiedIndexDiskLoadPendingRetry
                && ((_verifiedIndexPendingUpserts?.Count ?? 0) > 0
                    || (_verifiedIndexPendingRemovals?.Count ?? 0) > 0);
            // A version mismatch alone is enough to flush, even when the dirty flag is already
            // clear.
            if (!_verifiedIndexDirty &&
                _verifiedIndexVersion == _verifiedIndexFlushedVersion &&
                !pendingRetryNeeded)
            {
                return;
            }

            // The timer is created once, disarmed (both periods infinite), and reused after that;
            // its callback swallows every exception because it runs on a thread-pool thread with
            // no caller to catch it.
            _verifiedIndexDebounceTimer ??= new Timer(
                static _ =>
                {
                    try
                    {
                        FlushVerifiedIndexIfDirty();
                    }
                    catch
                    {
                        // 防抖线程上的失败不能向宿主泄漏。
                    }
                },
                null,
                Timeout.Infinite,
                Timeout.Infinite);
            // Each call restarts the one-shot 800 ms countdown, so a burst of changes closer
            // together than 800 ms ends in a single flush 800 ms after the last one.
            _verifiedIndexDebounceTimer.Change(800, Timeout.Infinite);
        }

        /// <summary>
        /// Builds a named-mutex name that is the same for every spelling of the same account
        /// directory, so separate processes agree on one name.
        /// </summary>
        private static string BuildVerifiedIndexMutexName(string acctDir)
        {
            // Canonicalisation: for example "C:\Cache\Acct\" and "c:\cache\acct" both become
            // "c:\cache\acct", because GetFullPath resolves relative parts, TrimEnd removes
            // trailing separators and ToLowerInvariant removes case differences.
            string canonical = Path.GetFullPath(acctDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();
            // Hashing gives a fixed-length name made of safe characters, however long the path or
            // whatever characters it holds.
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
            // Only the first 16 of the 32 SHA-256 bytes are used, which gives 32 lowercase hex
            // characters; the "Local\" prefix places the mutex in the Windows session-local
            // namespace.
            return @"Local\DORSAREN_RDS_VIDX_" + Convert.ToHexString(digest.AsSpan(0, 16)).ToLowerInvariant();
        }

        /// <summary>
        /// Reads and decrypts the account's manifest and returns both the parsed path-to-SHA map
        /// and the SHA-256 of the decrypted bytes. Missing means the file is confirmed absent,
        /// Corrupt means the content cannot be used, and TransientReadFailure means a retry may
        /// succeed. The out values are filled only on Loaded.
        /// </summary>
        private static DiskManifestReadStatus TryReadDiskManifestSnapshot(
            SessionGenSnapshot expectedSnap,
            string acctDir,
            out Dictionary<string, string>? diskManifest,
            out string diskRawSha)
        {
            diskManifest = null;
            diskRawSha = null!;
            // The read is bounded to the account directory and to the trusted cache root, and
            // capped at MaxEnvelopeFileBytes.
            string manifestPath = ManifestCacheFilePath(acctDir);
            string cacheRoot = ResolveTrustedCacheAnchorDirectory();

            try
            {
                if (!DORSAREN.Network.RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(
                        acctDir,
                        manifestPath,
                        cacheRoot,
                        MaxEnvelopeFileBytes,
                        out byte[] ciphertext,
                        out DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus status,
                        out _,
                        out _))
                {
                    // An oversized file counts as Corrupt rather than transient, because retrying
                    // would not make it smaller; every read status other than NotFound and
                    // TooLarge is treated as transient.
                    return status switch
                    {
                        DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.NotFound
                            => DiskManifestReadStatus.Missing,
                        DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.TooLarge
                            => DiskManifestReadStatus.Corrupt,
                        _
                            => DiskManifestReadStatus.TransientReadFailure,
                    };
                }

                // Expired envelopes are refused here; a decrypt failure counts as corruption and
                // is not retried.
                if (!TryDecryptEnvelope(
                        expectedSnap.HttpBaseUrl,
                        expectedSnap.AccountId,
                        "_manifest.json",
                        null,
                        ciphertext,
                        out byte[]? diskPlain,
                        out _,
                        out string reason,
                        allowExpired: false))
                {
                    return DiskManifestReadStatus.Corrupt;
                }

                // If ParseManifestFiles returns null the plaintext was decrypted but has no usable
                // file map, so it is Corrupt.
                Dictionary<string, string>? parsedDisk = ParseManifestFiles(Encoding.UTF8.GetString(diskPlain!));
                if (parsedDisk == null)
                {
                    return DiskManifestReadStatus.Corrupt;
                }

                diskManifest = parsedDisk;
                // The hash is taken over the decrypted bytes, not over the ciphertext on disk.
                diskRawSha = ComputeSha256Hex(diskPlain!);
                return DiskManifestReadStatus.Loaded;
            }
            catch (FileNotFoundException)
            {
                // A file that vanishes between the bounded read and later steps is still reported
                // as Missing, not as an error.
                return DiskManifestReadStatus.Missing;
            }
            catch (DirectoryNotFoundException)
            {
                return DiskManifestReadStatus.Missing;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException or ArgumentException)
            {
                // Parse and format exceptions mean bad content, so they are Corrupt; keystore, I/O
                // and access exceptions, and any other exception, fall through to
                // TransientReadFailure.
                return DiskManifestReadStatus.Corrupt;
            }
            catch (Exception ex) when (ex is KeystoreUnavailableException or IOException or UnauthorizedAccessException)
            {
                return DiskManifestReadStatus.TransientReadFailure;
            }
            catch
            {
                return DiskManifestReadStatus.TransientReadFailure;
            }
        }

        /// <summary>
        /// Looks up one relative path in the disk manifest. The read status is returned unchanged,
        /// so a Loaded result can still leave expectedSha null when the path has no entry or only a
        /// blank SHA.
        /// </summary>
        private static DiskManifestReadStatus TryReadDiskManifestExpectedSha(
            SessionGenSnapshot expectedSnap,
            string acctDir,
            string cleanRel,
            out string expectedSha)
        {
            expectedSha = null!;
            DiskManifestReadStatus status = TryReadDiskManifestSnapshot(
                expectedSnap,
                acctDir,
                out Dictionary<string, string>? disk,
                out _);
            // cleanRel must already be in the manifest's key form, because the lookup uses the
            // dictionary's own comparer with no extra normalisation.
            if (status == DiskManifestReadStatus.Loaded
                && disk != null
                && disk.TryGetValue(cleanRel, out string? s)
                && !string.IsNullOrWhiteSpace(s))
            {
                // SHAs are trimmed and lowercased so that later comparisons do not depend on how
                // the manifest wrote them.
                expectedSha = s.Trim().ToLowerInvariant();
            }

            // Callers must check the status, because expectedSha stays null on Missing, Corrupt
            // and TransientReadFailure alike.
            return status;
        }

        /// <summary>
        /// Re-reads the verified index file from disk for a merge across processes. Corrupt tells
        /// the caller to rebuild from the snapshot this process knows, and TransientFailure tells
        /// it to skip this write and stay dirty. diskEntries is never null, even on failure.
        /// </summary>
        private static DiskIndexMergeReadResult TryReadDiskVerifiedIndexForMerge(
            SessionGenSnapshot expectedSnap,
            string path,
            out Dictionary<string, VerifiedEntry> diskEntries)
        {
            // Keys are compared ordinally, so paths that differ only in case are separate entries.
            diskEntries = new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
            string? directory = Path.GetDirectoryName(path);
            // Without a parent directory there is no base for the bounded read, so the read is not
            // tried and TransientFailure keeps the index dirty.
            if (string.IsNullOrEmpty(directory))
            {
                return DiskIndexMergeReadResult.TransientFailure;
            }

            string cacheRoot = ResolveTrustedCacheAnchorDirectory();
            try
            {
                if (!DORSAREN.Network.RuntimeCachePathBoundaryGuard.TryReadBoundedRegularFileWithinRoot(
                        directory,
                        path,
                        cacheRoot,
                        MaxEnvelopeFileBytes,
                        out byte[] ciphertext,
                        out DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus status,
                        out _,
                        out _))
                {
                    // The status mapping matches the manifest read: NotFound becomes NotFound,
                    // TooLarge becomes Corrupt, and everything else is transient.
                    return status switch
                    {
                        DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.NotFound
                            => DiskIndexMergeReadResult.NotFound,
                        DORSAREN.Network.RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.TooLarge
                            => DiskIndexMergeReadResult.Corrupt,
                        _
                            => DiskIndexMergeReadResult.TransientFailure,
                    };
                }

                if (!TryDecryptEnvelope(
                        expectedSnap.HttpBaseUrl,
                        expectedSnap.AccountId,
                        "_verified_index.json",
                        null,
                        ciphertext,
                        out byte[]? plain,
                        out _,
                        out string reason,
                        allowExpired: false))
                {
                    // 解密失败或已过期时，磁盘中的旧索引不能参与本次合并。
                    LogW("[RuntimeDataStore] 跨进程合并重读 _verified_index.json 解密或过期失效（reason=" + reason + "），将按本进程已知快照重建");
                    return DiskIndexMergeReadResult.Corrupt;
                }

                // A file whose JSON is literally null deserialises to null, which skips the loop
                // and still returns Loaded with an empty set.
                Dictionary<string, VerifiedEntry>? diskParsed = JsonSerializer.Deserialize<Dictionary<string, VerifiedEntry>>(plain!, VerifiedIndexJsonOptions);
                if (diskParsed != null)
                {
                    foreach (KeyValuePair<string, VerifiedEntry> kv in diskParsed)
                    {
                        // Entries with a blank key, a null value or a blank SHA are skipped one by
                        // one, not treated as corruption of the whole file.
                        if (!string.IsNullOrWhiteSpace(kv.Key)
                            && kv.Value != null
                            && !string.IsNullOrWhiteSpace(kv.Value.Sha256))
                        {
                            try
                            {
                                // Keys are normalised, so two raw keys that normalise to the same
                                // path collapse into one entry, and the one enumerated later wins.
                                // A normalisation exception drops only that entry.
                                string diskRel = NormalizeRelPath(kv.Key);
                                diskEntries[diskRel] = new VerifiedEntry
                                {
                                    Size = kv.Value.Size,
                                    LastWriteUtcTicks = kv.Value.LastWriteUtcTicks,
                                    Sha256 = kv.Value.Sha256.Trim().ToLowerInvariant(),
                                };
                            }
                            catch
                            {
                                // 磁盘索引里一条损坏不能导致整体合并丢失其余有效条目。
                            }
                        }
                    }
                }

                // Loaded can come with zero entries when every record was filtered out.
                return DiskIndexMergeReadResult.Loaded;
            }
            catch (FileNotFoundException)
            {
                return DiskIndexMergeReadResult.NotFound;
            }
            catch (DirectoryNotFoundException)
            {
                return DiskIndexMergeReadResult.NotFound;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException or ArgumentException)
            {
                LogW("[RuntimeDataStore] 跨进程合并重读 _verified_index.json 内容损坏，将按本进程已知快照重建: " + ex.Message);
                return DiskIndexMergeReadResult.Corrupt;
            }
            catch (Exception ex) when (ex is KeystoreUnavailableException or IOException or UnauthorizedAccessException)
            {
                LogW("[RuntimeDataStore] 跨进程合并重读 _verified_index.json 遇暂态失败，放弃本次覆写并保留脏状态: " + ex.Message);
                return DiskIndexMergeReadResult.TransientFailure;
            }
            catch (Exception ex)
            {
                // 跨进程合并读是尽力而为的辅助步骤：任何未知异常都只能让
                // 本次写盘跳过，绝不击穿业务主流程。
                LogW("[RuntimeDataStore] 跨进程合并重读 _verified_index.json 遇未知暂态异常，放弃本次覆写并保留脏状态: " + ex.Message);
                return DiskIndexMergeReadResult.TransientFailure;
            }
        }

        /// <summary>
        /// Stamp fields must match exactly, but the SHA comparison ignores case, so "ABC" and "abc"
        /// count as the same entry.
        /// </summary>
        private static bool VerifiedEntryEquals(VerifiedEntry a, VerifiedEntry b)
        {
            return a.Size == b.Size
                   && a.LastWriteUtcTicks == b.LastWriteUtcTicks
                   && string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns Present with the stamp, ConfirmedMissing, or TransientFailure. The outs stay 0
        /// unless the result is Present.
        /// </summary>
        private static FileStampProbeStatus TryCaptureFileStampWithStatus(string path, out long length, out long lastWriteUtcTicks)
        {
            length = 0L;
            lastWriteUtcTicks = 0L;
            // 先走底层 POSIX/Win32 存在性语义，避免 FileInfo 在加密挂载
            // 未解锁、ACL 抖动等短暂状态下把临时故障误报为已确认缺失。
            DORSAREN.Network.PhysicalFilePresenceProbeResult presence =
                DORSAREN.Network.RuntimeCachePathBoundaryGuard.ProbePhysicalFilePresence(path);
            // The physical presence probe runs first so that a temporarily unreadable file is
            // reported as transient rather than as missing.
            if (presence == DORSAREN.Network.PhysicalFilePresenceProbeResult.ConfirmedMissing)
            {
                return FileStampProbeStatus.ConfirmedMissing;
            }
            if (presence == DORSAREN.Network.PhysicalFilePresenceProbeResult.InaccessibleOrTransient)
            {
                return FileStampProbeStatus.TransientFailure;
            }

            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists)
                {
                    // FileInfo.Exists 和属性读取不是同一个原子观察点；复核所属物理目录，
                    // 避免文件刚被创建/删除时把竞态短暂状态误当作可持久化的确认状态。
                    return DORSAREN.Network.RuntimeCachePathBoundaryGuard.ProbePhysicalFilePresence(path) == DORSAREN.Network.PhysicalFilePresenceProbeResult.ConfirmedMissing
                        ? FileStampProbeStatus.ConfirmedMissing
                        : FileStampProbeStatus.TransientFailure;
                }
                // Length and last-write ticks are read from the same FileInfo, which together make
                // the stamp.
                length = fi.Length;
                lastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks;
                return FileStampProbeStatus.Present;
            }
            catch (Exception ex)
            {
                // Exceptions are sorted by the guard's classifier: only one it classes as
                // confirmed missing reports ConfirmedMissing, and any other exception is
                // transient.
                return DORSAREN.Network.RuntimeCachePathBoundaryGuard.ClassifyFilePresenceProbeException(ex)
                       == DORSAREN.Network.PhysicalFilePresenceProbeResult.ConfirmedMissing
                    ? FileStampProbeStatus.ConfirmedMissing
                    : FileStampProbeStatus.TransientFailure;
            }
        }

        /// <summary>
        /// Looks for a candidate path whose stamp equals the expected size and ticks. On Windows
        /// and macOS it probes the isolated path, then the legacy isolated path, then the plain
        /// path; other systems probe only the plain path. The first exact match returns Present
        /// with hadTransientFailure false.
        /// </summary>
        private static FileStampProbeStatus TryCaptureMatchingPhysicalFileStampWithStatus(
            string acctDir,
            string cleanRel,
            long expectedSize,
            long expectedTicks,
            out long matchedSize,
            out long matchedTicks,
            out bool hadTransientFailure)
        {
            matchedSize = 0L;
            matchedTicks = 0L;
            var bs = new ByStampExistenceProbeState();
            // For example, with expected 10/200 on Windows, an isolated file at 10/100, no legacy
            // file and a plain file at 10/200, the plain probe matches and 10/200 is returned.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            {
                if (ByStampProbeFileIdentity(
                        ToOsPath(
                            acctDir,
                            DORSAREN.Network.RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(cleanRel)),
                        out long ifLen,
                        out long ifTicks,
                        ref bs) == FileStampProbeStatus.Present
                    && ifLen == expectedSize
                    && ifTicks == expectedTicks)
                {
                    matchedSize = ifLen;
                    matchedTicks = ifTicks;
                    hadTransientFailure = false;
                    return FileStampProbeStatus.Present;
                }

                if (ByStampProbeFileIdentity(
                        ToOsPath(
                            acctDir,
                            DORSAREN.Network.RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(
                                cleanRel)),
                        out long ilLen,
                        out long ilTicks,
                        ref bs) == FileStampProbeStatus.Present
                    && ilLen == expectedSize
                    && ilTicks == expectedTicks)
                {
                    matchedSize = ilLen;
                    matchedTicks = ilTicks;
                    hadTransientFailure = false;
                    return FileStampProbeStatus.Present;
                }
            }
            // The plain relative path is probed last on every platform, so on Windows and macOS
            // the isolated layouts take priority.
            if (ByStampProbeFileIdentity(
                    ToOsPath(acctDir, cleanRel),
                    out long len,
                    out long ticks,
                    ref bs) == FileStampProbeStatus.Present
                && len == expectedSize
                && ticks == expectedTicks)
            {
                matchedSize = len;
                matchedTicks = ticks;
                hadTransientFailure = false;
                return FileStampProbeStatus.Present;
            }

            // When nothing matches, hadTransientFailure reports whether any probe was uncertain. A
            // match returns false at once, even if an earlier probe was transient.
            hadTransientFailure = bs.anyTransient;
            // Present here does not mean a match: the outs hold the first present candidate's
            // stamp, which differs from the expected one. In the example above with the plain file
            // at 12/300, the result would be Present with 10/100.
            if (bs.hasFallbackPresent)
            {
                matchedSize = bs.fallbackLen;
                matchedTicks = bs.fallbackTicks;
                return FileStampProbeStatus.Present;
            }
            // Missing is only confirmed when every candidate probe said missing and none was
            // transient.
            return bs.anyTransient ? FileStampProbeStatus.TransientFailure : FileStampProbeStatus.ConfirmedMissing;
        }

        /// <summary>
        /// Probes one candidate path for the by-stamp search: a transient failure is noted in the
        /// state, and the first present file's stamp becomes the fallback stamp.
        /// </summary>
        private static FileStampProbeStatus ByStampProbeFileIdentity(string path, out long length, out long lastWriteUtcTicks, ref ByStampExistenceProbeState bs)
        {
            FileStampProbeStatus status = TryCaptureFileStampWithStatus(path, out length, out lastWriteUtcTicks);
            if (status == FileStampProbeStatus.TransientFailure)
            {
                bs.anyTransient = true;
            }
            else if (status == FileStampProbeStatus.Present && !bs.hasFallbackPresent)
            {
                bs.hasFallbackPresent = true;
                bs.fallbackLen = length;
                bs.fallbackTicks = lastWriteUtcTicks;
            }
            return status;
        }

        /// <summary>
        /// Expected SHA of one path from the disk manifest, read at most once per merge. Without an
        /// owner snapshot no manifest can be decrypted, so no SHA is known. A transient manifest
        /// read is reported so the caller defers the key.
        /// </summary>
        private static string? GetValidatedMergeManifestExpectedShaForMergeCached(string rel, out bool manifestTransient, ref VerifiedIndexMergeManifestAuthority authority)
        {
            // Resolved is set before the read, so a failed or transient read is not repeated for
            // later keys in the same merge.
            if (!authority.Resolved)
            {
                authority.Resolved = true;
                if (authority.OwnerSnap is { } owner)
                {
                    authority.DiskManifestStatus = TryReadDiskManifestSnapshot(owner, authority.AccountDirectory, out Dictionary<string, string>? disk, out _);
                    // Any status other than Loaded leaves no map, so every later lookup returns
                    // null. With no owner snapshot the status stays at whatever the caller set,
                    // which the merge sets to Missing.
                    authority.DiskManifest = authority.DiskManifestStatus == DiskManifestReadStatus.Loaded ? disk : null;
                }
            }
            // The transient flag is raised for every key while the cached status is transient, so
            // all keys that need the manifest are deferred together.
            manifestTransient = authority.DiskManifestStatus == DiskManifestReadStatus.TransientReadFailure;
            if (authority.DiskManifest != null && authority.DiskManifest.TryGetValue(rel, out string? sha) && !string.IsNullOrWhiteSpace(sha))
            {
                return sha.Trim().ToLowerInvariant();
            }
            return null;
        }

        /// <summary>
        /// Returns the first stamp that can be read, in the same path order as the matching probe;
        /// unlike that probe it does not compare against an expected stamp.
        /// </summary>
        private static bool TryCaptureAnyPhysicalFileStamp(
            string acctDir,
            string cleanRel,
            out long length,
            out long lastWriteUtcTicks)
        {
            // When no attempt succeeds, the outs are whatever the last TryCaptureFileStamp call
            // left.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            {
                if (TryCaptureFileStamp(
                        ToOsPath(acctDir, DORSAREN.Network.RuntimeCaseInsensitivePathResolver.BuildIsolatedRelPath(cleanRel)),
                        out length,
                        out lastWriteUtcTicks))
                {
                    return true;
                }

                if (TryCaptureFileStamp(
                        ToOsPath(
                            acctDir,
                            DORSAREN.Network.RuntimeCaseInsensitivePathResolver.BuildLegacyIsolatedRelPath(
                                cleanRel)),
                        out length,
                        out lastWriteUtcTicks))
                {
                    return true;
                }
            }

            // On systems other than Windows and macOS this is the only probe.
            return TryCaptureFileStamp(ToOsPath(acctDir, cleanRel), out length, out lastWriteUtcTicks);
        }

        /// <summary>
        /// Gives the status result as a bool. True also covers the fallback case where some
        /// candidate exists with a different stamp, so callers must compare matchedSize and
        /// matchedTicks themselves.
        /// </summary>
        private static bool TryCaptureMatchingPhysicalFileStamp(
            string acctDir,
            string cleanRel,
            long expectedSize,
            long expectedTicks,
            out long matchedSize,
            out long matchedTicks)
        {
            // The transient flag is dropped here, so a transient probe and a confirmed absence
            // both give false.
            return TryCaptureMatchingPhysicalFileStampWithStatus(
                       acctDir,
                       cleanRel,
                       expectedSize,
                       expectedTicks,
                       out matchedSize,
                       out matchedTicks,
                       out _)
                   == FileStampProbeStatus.Present;
        }

        /// <summary>
        /// Applies the removal and upsert deltas to mergedToWrite in place, judging each key by the
        /// files in acctDir. Removals run before upserts, so a key in both sets ends with the
        /// upsert's outcome. Keys that cannot be decided are added to the deferral sets when those
        /// are supplied; with null sets they are simply left unchanged.
        /// </summary>
        private static void MergeVerifiedIndexDeltasWithDiskVerification(
            string acctDir,
            Dictionary<string, VerifiedEntry> mergedToWrite,
            Dictionary<string, VerifiedEntry>? deltaUpserts,
            HashSet<string>? deltaRemovals,
            Dictionary<string, (long Size, long LastWriteUtcTicks)>? deltaRemovalStamps,
            SessionGenSnapshot? ownerSnap = null,
            HashSet<string>? deferredRetryUpsertKeys = null,
            HashSet<string>? deferredRetryRemovalKeys = null)
        {
            // 同一次合并内缓存磁盘 _manifest.json 的读取结果，避免每个候选条目
            // 都重复解密并计算 SHA256；该缓存只存在于本次内存合并扫描中。
            var manifestAuthority = new VerifiedIndexMergeManifestAuthority
            {
                OwnerSnap = ownerSnap,
                AccountDirectory = acctDir,
                Resolved = false,
                DiskManifest = null,
                DiskManifestStatus = DiskManifestReadStatus.Missing,
            };
            // Removals only act on keys that are still in the merged map; anything else is already
            // gone.
            if (deltaRemovals != null)
            {
                foreach (string rel in deltaRemovals)
                {
                    // Skipping absent keys also means a removal cannot create an entry.
                    if (!mergedToWrite.TryGetValue(rel, out VerifiedEntry? current))
                    {
                        continue;
                    }

                    // The probe uses the current entry's stamp, to test whether the file still
                    // looks the way the entry describes.
                    FileStampProbeStatus currentProbeStatus = TryCaptureMatchingPhysicalFileStampWithStatus(
                        manifestAuthority.AccountDirectory,
                        rel,
                        current.Size,
                        current.LastWriteUtcTicks,
                        out long currentSizeNow,
                        out long currentTicksNow,
                        out bool hadTransientStampFailure);
                    // Only an uncertain probe defers the key. A confirmed absence, or a present
                    // file with a different stamp, goes on to removal at the end of this loop
                    // body.
                    if (currentProbeStatus == FileStampProbeStatus.TransientFailure || hadTransientStampFailure)
                    {
                        // 无法确认文件状态时保留该记录，留待下次重试删除。
                        deferredRetryRemovalKeys?.Add(rel);
                        continue;
                    }

                    // The file still matches the entry's stamp on some candidate path, so removal
                    // needs more proof: the manifest SHA and the stamp recorded with the removal.
                    if (currentProbeStatus == FileStampProbeStatus.Present
                        && current.Size == currentSizeNow
                        && current.LastWriteUtcTicks == currentTicksNow)
                    {
                        string? manifestSha = GetValidatedMergeManifestExpectedShaForMergeCached(rel, out bool manifestTransient, ref manifestAuthority);
                        if (manifestTransient)
                        {
                            deferredRetryRemovalKeys?.Add(rel);
                            continue;
                        }
                        // Example: the current entry is 10/100 with SHA "a". If the manifest says
                        // "a", the entry is kept. If the manifest says "b" and the removal stamp
                        // is 10/100, it is removed.
                        bool observedSameShaAfterStamp =
                            !string.IsNullOrEmpty(manifestSha)
                            && string.Equals(current.Sha256, manifestSha, StringComparison.OrdinalIgnoreCase);
                        // A removal with no recorded stamp never matches, so an entry whose file
                        // is unchanged is kept.
                        bool removedStampMatches = deltaRemovalStamps != null
                                                   && deltaRemovalStamps.TryGetValue(rel, out var removedStamp)
                                                   && removedStamp.Size == currentSizeNow
                                                   && removedStamp.LastWriteUtcTicks == currentTicksNow;
                        // An empty or missing manifest SHA counts as not observed, so a removal
                        // stamp that matches alone is enough to remove the entry.
                        if (observedSameShaAfterStamp || !removedStampMatches)
                        {
                            // 文件仍与当前条目一致，且不能证明删除针对的正是这一状态时，保留该条目。
                            continue;
                        }
                    }

                    // Reached when the file is confirmed gone from every candidate, when its stamp
                    // has changed, or when the stamp-matched checks above allowed removal.
                    mergedToWrite.Remove(rel);
                }
            }

            // Each upsert is first checked against the file's current stamp; a delta is written
            // only when some candidate path carries exactly its stamp.
            if (deltaUpserts != null)
            {
                foreach (KeyValuePair<string, VerifiedEntry> kv in deltaUpserts)
                {
                    string rel = kv.Key;
                    VerifiedEntry deltaEntry = kv.Value;
                    // Because of the early return in the probe, size and ticks equal to the
                    // delta's means an exact match, and any other Present result carries a
                    // different fallback stamp.
                    FileStampProbeStatus probeStatus = TryCaptureMatchingPhysicalFileStampWithStatus(
                        manifestAuthority.AccountDirectory,
                        rel,
                        deltaEntry.Size,
                        deltaEntry.LastWriteUtcTicks,
                        out long diskSize,
                        out long diskTicks,
                        out bool hadTransientStampFailure);
                    // A confirmed-missing file drops the delta but does not remove an entry that
                    // is already in the map.
                    if (probeStatus == FileStampProbeStatus.ConfirmedMissing)
                    {
                        // 文件已确认不存在时不写入该条目。
                        continue;
                    }

                    // The delta is deferred whole when no candidate matched and at least one probe
                    // was uncertain with none present.
                    if (probeStatus == FileStampProbeStatus.TransientFailure)
                    {
                        deferredRetryUpsertKeys?.Add(rel);
                        continue;
                    }

                    // Exact-match branch: the delta is written unless an existing entry that
                    // differs from it proves to be newer or to be the better match for the
                    // manifest.
                    if (diskSize == deltaEntry.Size && diskTicks == deltaEntry.LastWriteUtcTicks)
                    {
                        // An entry equal to the delta, or no entry at all, skips the checks and is
                        // simply overwritten.
                        if (mergedToWrite.TryGetValue(rel, out VerifiedEntry? currentEntry)
                            && !VerifiedEntryEquals(currentEntry, deltaEntry))
                        {
                            // 与磁盘文件对齐只证明本次观察到的 stamp，还需判断现有条目
                            // 是否描述了更新的状态，避免较新的条目被 delta 覆盖。
                            FileStampProbeStatus currentProbeStatus = TryCaptureMatchingPhysicalFileStampWithStatus(
                                manifestAuthority.AccountDirectory,
                                rel,
                                currentEntry.Size,
                                currentEntry.LastWriteUtcTicks,
                                out long currentSizeNow,
                                out long currentTicksNow,
                                out bool currentHadFailure);
                            // The existing entry counts as current only when some candidate path
                            // still carries its exact stamp.
                            bool currentMatchesWorkspace = currentProbeStatus == FileStampProbeStatus.Present
                                                          && currentEntry.Size == currentSizeNow
                                                          && currentEntry.LastWriteUtcTicks == currentTicksNow;
                            // If the existing entry matches nowhere but a probe was uncertain, it
                            // may still be valid, so the key is deferred rather than overwritten.
                            if (!currentMatchesWorkspace
                                && (currentProbeStatus == FileStampProbeStatus.TransientFailure || currentHadFailure))
                            {
                                // 探测结果不确定时不能推断现有条目已过期，延后重试。
                                deferredRetryUpsertKeys?.Add(rel);
                                continue;
                            }

                            if (currentMatchesWorkspace)
                            {
                                // Example: existing ticks 300 against delta ticks 200, with both
                                // stamps still found on disk (possibly on different candidate
                                // paths), keeps the existing entry.
                                if (currentEntry.LastWriteUtcTicks > deltaEntry.LastWriteUtcTicks)
                                {
                                    // 现有条目比 delta 更新时保留现有条目。
                                    continue;
                                }

                                // With equal ticks, the manifest SHA breaks the tie; a transient
                                // manifest read defers the key.
                                if (currentEntry.LastWriteUtcTicks == deltaEntry.LastWriteUtcTicks)
                                {
                                    string? currentExpectedSha = GetValidatedMergeManifestExpectedShaForMergeCached(rel, out bool currentManifestTransient, ref manifestAuthority);
                                    if (currentManifestTransient)
                                    {
                                        deferredRetryUpsertKeys?.Add(rel);
                                        continue;
                                    }

                                    bool deltaMatchesCurrentManifest = !string.IsNullOrEmpty(currentExpectedSha)
                                                    && string.Equals(deltaEntry.Sha256, currentExpectedSha, StringComparison.OrdinalIgnoreCase);
                                    bool currentMatchesCurrentManifest = !string.IsNullOrEmpty(currentExpectedSha)
                                                      && string.Equals(currentEntry.Sha256, currentExpectedSha, StringComparison.OrdinalIgnoreCase);
                                    // The delta replaces the existing entry only when its SHA
                                    // matches the manifest and the existing entry's does not; with
                                    // no manifest SHA the existing entry is kept.
                                    if (!deltaMatchesCurrentManifest || currentMatchesCurrentManifest)
                                    {
                                        // ticks 相同时，仅当 delta 与磁盘 manifest 一致而现有条目不一致才替换。
                                        continue;
                                    }
                                }
                            }
                        }

                        // delta 与磁盘文件的 stamp 一致时写入 delta。
                        mergedToWrite[rel] = deltaEntry;
                        continue;
                    }

                    // stamp 不匹配且探测存在暂态失败时延后重试，不据此删除现有记录。
                    if (probeStatus == FileStampProbeStatus.Present && hadTransientStampFailure)
                    {
                        deferredRetryUpsertKeys?.Add(rel);
                        continue;
                    }

                    // No match and no transient probe: the delta is never written on this path,
                    // and the only question is whether the existing entry has gone stale.
                    if (mergedToWrite.TryGetValue(rel, out VerifiedEntry? noMatchExisting))
                    {
                        FileStampProbeStatus noMatchExistingStatus = TryCaptureMatchingPhysicalFileStampWithStatus(
                            manifestAuthority.AccountDirectory,
                            rel,
                            noMatchExisting.Size,
                            noMatchExisting.LastWriteUtcTicks,
                            out long existingSizeNow,
                            out long existingTicksNow,
                            out bool existingHadFailure);
                        // This is true when the existing entry's stamp is found on no candidate
                        // path, so it cannot be kept silently.
                        bool notSilentlyPreserve = !(noMatchExistingStatus == FileStampProbeStatus.Present
                                                    && noMatchExisting.Size == existingSizeNow
                                                    && noMatchExisting.LastWriteUtcTicks == existingTicksNow);
                        // Example: existing 10/100, delta 12/150, disk now 14/200, all probes
                        // certain: the existing entry is older and matches nowhere, so it is
                        // removed. If the disk ticks were 50, it would be kept.
                        bool suspectedStaleFromOld = noMatchExistingStatus != FileStampProbeStatus.TransientFailure
                                                    && !existingHadFailure
                                                    && (noMatchExisting.Size != diskSize || noMatchExisting.LastWriteUtcTicks != diskTicks)
                                                    && noMatchExisting.LastWriteUtcTicks < diskTicks
                                                    && notSilentlyPreserve;

                        // When the fallback stamp was taken from a different candidate path, an
                        // existing entry for another path can still match and is kept.
                        if (suspectedStaleFromOld)
                        {
                            mergedToWrite.Remove(rel);
                        }
                        // 现有条目仍与磁盘一致或探测结果不确定时保留。
                    }
                }
            }
        }

        /// <summary>
        /// Arms the shared flush timer with an exponential backoff after a failed flush, but only
        /// when the given session is still current and still owns unflushed work.
        /// </summary>
        private static void ScheduleVerifiedIndexRetryBackoffForSession(SessionGenSnapshot expectedSnap)
        {
            // The session is checked before taking the lock, so a stale session does not contend
            // for VerifiedIndexGate.
            if (!SessionGenGuard.IsCurrent(expectedSnap))
            {
                return;
            }

            lock (VerifiedIndexGate)
            {
                // A loaded index counts only when it belongs to the same snapshot and is dirty or
                // has unflushed versions.
                bool hasDirtyIndex = _verifiedIndex != null
                                     && _verifiedIndexSnap.Equals(expectedSnap)
                                     && (_verifiedIndexDirty || _verifiedIndexVersion != _verifiedIndexFlushedVersion);
                // A pending disk-load retry counts only while the index is unloaded, belongs to
                // this snapshot and still has queued upserts or removals.
                bool hasPendingDiskRetry = _verifiedIndex == null
                                           && _verifiedIndexDiskLoadPendingRetry
                                           && _verifiedIndexPendingRetrySnap.Equals(expectedSnap)
                                           && ((_verifiedIndexPendingUpserts?.Count ?? 0) > 0
                                               || (_verifiedIndexPendingRemovals?.Count ?? 0) > 0);
                if (!hasDirtyIndex && !hasPendingDiskRetry)
                {
                    return;
                }

                // 临时失败按指数退避延后下一次刷新。
                _verifiedIndexFlushFailureCount = Math.Min(_verifiedIndexFlushFailureCount + 1, 5);
                // With the failure count capped at 5 the delays are 1500, 3000, 6000, 12000 and
                // 24000 ms; the count keeps rising across calls until something else resets it.
                int delayMs = Math.Min(
                    30_000,
                    1500 * (1 << (_verifiedIndexFlushFailureCount - 1)));
                // This is the same timer field the debounce uses, so whichever path creates it
                // first supplies the callback, and both callbacks run FlushVerifiedIndexIfDirty.
                _verifiedIndexDebounceTimer ??= new Timer(
                    static _ =>
                    {
                        try { FlushVerifiedIndexIfDirty(); } catch { }
                    },
                    null,
                    Timeout.Infinite,
                    Timeout.Infinite);
                // Change replaces any pending 800 ms debounce, so after a failure the backoff
                // delay wins until the next debounced schedule.
                _verifiedIndexDebounceTimer.Change(delayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Takes a snapshot of the unflushed deltas for one account and origin. It acquires
        /// VerifiedIndexGate itself. It returns new collections, so later changes to the live sets
        /// do not affect the capture; it returns null when there is no owner or nothing to carry.
        /// </summary>
        private static CapturedUnflushedIndexDeltas? ExtractActiveUnflushedDeltasInsideLock(
            SessionGenSnapshot fallbackPrevSnap)
        {
            lock (VerifiedIndexGate)
            {
                // Owner priority: the loaded index's snapshot, then the pending-retry snapshot,
                // then fallbackPrevSnap. An AccountId of zero or less means that source has no
                // owner.
                SessionGenSnapshot marker = default;
                if (_verifiedIndex != null && _verifiedIndexSnap.AccountId > 0)
                {
                    marker = _verifiedIndexSnap;
                }
                else if (_verifiedIndexDiskLoadPendingRetry && _verifiedIndexPendingRetrySnap.AccountId > 0)
                {
                    marker = _verifiedIndexPendingRetrySnap;
                }
                else if (fallbackPrevSnap.AccountId > 0)
                {
                    marker = fallbackPrevSnap;
                }

                // With no source giving a positive AccountId, nothing can be attributed to an
                // account, so nothing is captured.
                if (marker.AccountId <= 0)
                {
                    return null;
                }

                Dictionary<string, VerifiedEntry>? upserts = null;
                HashSet<string>? removals = null;
                Dictionary<string, (long Size, long LastWriteUtcTicks)>? removalStamps = null;
                Dictionary<string, long>? removalVersions = null;

                // Dirty sets are copied only when the loaded index has the same account and the
                // same normalised server origin as the chosen owner.
                if (_verifiedIndex != null
                    && _verifiedIndexSnap.AccountId == marker.AccountId
                    && ServerOriginNormalizer.AreSameOrigin(_verifiedIndexSnap.HttpBaseUrl, marker.HttpBaseUrl))
                {
                    // A clean, fully flushed index adds nothing, even when its dirty collections
                    // still hold items.
                    if (_verifiedIndexDirty || _verifiedIndexVersion != _verifiedIndexFlushedVersion)
                    {
                        if (_verifiedIndexDirtyUpserts is { Count: > 0 })
                        {
                            upserts = new Dictionary<string, VerifiedEntry>(_verifiedIndexDirtyUpserts, StringComparer.Ordinal);
                        }
                        if (_verifiedIndexDirtyRemovals is { Count: > 0 })
                        {
                            removals = new HashSet<string>(_verifiedIndexDirtyRemovals, StringComparer.Ordinal);
                        }
                        if (_verifiedIndexDirtyRemovalStamps is { Count: > 0 })
                        {
                            removalStamps = new Dictionary<string, (long Size, long LastWriteUtcTicks)>(
                                _verifiedIndexDirtyRemovalStamps, StringComparer.Ordinal);
                        }
                        if (_verifiedIndexDirtyRemovalVersions is { Count: > 0 })
                        {
                            removalVersions = new Dictionary<string, long>(
                                _verifiedIndexDirtyRemovalVersions, StringComparer.Ordinal);
                        }
                    }
                }

                // Pending-retry queues are folded in after the dirty sets, so the pending state
                // wins over a dirty entry for the same key.
                if (_verifiedIndexDiskLoadPendingRetry
                    && _verifiedIndexPendingRetrySnap.AccountId == marker.AccountId
                    && ServerOriginNormalizer.AreSameOrigin(_verifiedIndexPendingRetrySnap.HttpBaseUrl, marker.HttpBaseUrl))
                {
                    if (_verifiedIndexPendingRemovals is { Count: > 0 })
                    {
                        removals ??= new HashSet<string>(StringComparer.Ordinal);
                        removalVersions ??= new Dictionary<string, long>(StringComparer.Ordinal);
                        // A pending removal cancels any captured upsert for the path and gets a
                        // fresh removal sequence number; no removal stamp is recorded for it.
                        foreach (string rel in _verifiedIndexPendingRemovals)
                        {
                            upserts?.Remove(rel);
                            removals.Add(rel);
                            // Each call draws a new sequence number, so a path captured twice gets
                            // a different version each time.
                            removalVersions[rel] = NextVerifiedIndexRemovalSeq();
                        }
                    }
                    // Pending upserts are applied last and clear any removal, stamp and version
                    // for the same key, so a path queued both ways ends as an upsert.
                    if (_verifiedIndexPendingUpserts is { Count: > 0 })
                    {
                        upserts ??= new Dictionary<string, VerifiedEntry>(StringComparer.Ordinal);
                        foreach (KeyValuePair<string, VerifiedEntry> kv in _verifiedIndexPendingUpserts)
                        {
                            removals?.Remove(kv.Key);
                            removalStamps?.Remove(kv.Key);
                            removalVersions?.Remove(kv.Key);
                            upserts[kv.Key] = kv.Value;
                        }
                    }
                }

                // Removal stamps or versions alone, with no upserts and no removals, are not worth
                // publishing.
                if ((upserts == null || upserts.Count == 0) && (removals == null || removals.Count == 0))
                {
                    return null;
                }

                // The owner snapshot travels with the deltas, so whoever applies them later can
                // match them to the right account and origin.
                return new CapturedUnflushedIndexDeltas(
                    marker,
                    upserts,
                    removals,
                    removalStamps,
                    removalVersions);
            }
        }

        /// <summary>
        /// Hands a capture to the detached queue, and returns false for null. The "InsideLock" name
        /// marks that the caller holds a lock, so arming the timer is left to a separate step such
        /// as ScheduleDetachedIndexRetryAfterPublish.
        /// </summary>
        private static bool PublishCapturedDeltasToDetachedQueueInsideLock(CapturedUnflushedIndexDeltas captured)
        {
            // Null is accepted because ExtractActiveUnflushedDeltasInsideLock returns null when
            // there is nothing to carry.
            if (captured == null)
            {
                return false;
            }
            // The retry path arms no flush timer inside the lock.
            return EnqueueDetachedIndexDeltasCore(
                captured.OwnerSnap,
                captured.Upserts,
                captured.Removals,
                captured.RemovalStamps,
                captured.RemovalVersions,
                scheduleTimerInsideLock: false);
        }

        /// <summary>
        /// Arms the detached-queue retry at 1500 ms only while entries are still waiting; an empty
        /// queue leaves the timer as it is.
        /// </summary>
        private static void ScheduleDetachedIndexRetryAfterPublish()
        {
            lock (DetachedIndexGate)
            {
                // The count check and the scheduling happen under the same DetachedIndexGate, so
                // the queue cannot drain between the two.
                if (DetachedPendingIndexFlushes.Count > 0)
                {
                    ScheduleDetachedIndexRetryLocked(1500);
                }
            }
        }
    }
}
