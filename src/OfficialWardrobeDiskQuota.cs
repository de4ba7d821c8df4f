/*
 * Tracks the byte total of files under one root directory and deletes the least recently used
 * files once that total goes above a cap. Each tracked path maps to a size and a sequence number,
 * and bySeq maps each number back to its path, so ascending enumeration yields the oldest first.
 * Callers report reads with Touch, finished writes with RecordWrite and deletions with Remove, and
 * ForPath picks the instance whose root contains a path. The constructor runs a directory scan
 * that seeds files already on disk below InitialScanSequenceCap, while runtime calls take numbers
 * above it; the scan ends with an eviction pass. All mutable state is read and written under the
 * single sync lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// 官方原图磁盘缓存的进程内配额账本。
///
/// 账本只覆盖同一个配额器拥有的官方衣柜根目录，不扫描也不删除 wardrobe-cache 等其他资源缓存。
/// 初始全盘枚举在后台执行；扫描完成前只维护内存 touch 顺序。
/// </summary>
public sealed class OfficialWardrobeDiskQuota
{
    /// <summary>
    /// 默认 20 GiB 上限。
    /// </summary>
    public const long DefaultMaxBytes = 21474836480L;

    /// <summary>
    /// Scanned files get sequence numbers from 1 upward, below this value, while runtime touches
    /// and writes count up from it, so any file touched during or after the scan ranks newer than
    /// every scanned file.
    /// </summary>
    private const long InitialScanSequenceCap = 1000000000L;

    private readonly object sync = new();
    /// <summary>
    /// Keyed by full path, case-insensitively; each Seq must equal the bySeq key holding the same
    /// path, so every update removes the old bySeq key before adding the new one.
    /// </summary>
    private readonly Dictionary<string, (long Bytes, long Seq)> entries =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedDictionary<long, string> bySeq = new();
    /// <summary>
    /// Incremented before use, so the first runtime number handed out is 1,000,000,001.
    /// </summary>
    private long runtimeSeq = InitialScanSequenceCap;

    private readonly string normalizedRoot;

    private readonly string normalizedRootWithSlash;
    private readonly Task scanTask;

    /// <summary>
    /// Sum of Bytes over all entries; every add, replace and remove adjusts it inside the same
    /// locked block.
    /// </summary>
    private long totalBytes;
    /// <summary>
    /// Set only at the end of the scan; until then Touch also registers untracked files it finds on
    /// disk.
    /// </summary>
    private bool scanCompleted;
    private long evictedFiles;
    private long evictedBytes;

    public static OfficialWardrobeDiskQuota Default { get; }
        = new OfficialWardrobeDiskQuota(
            Path.Combine(AssetPaths.Root, "client/cache/official-wardrobe"));

    /// 测试隔离用的活动实例，默认等于 <see cref="Default"/>。
    internal static OfficialWardrobeDiskQuota Active { get; set; }
        = Default;

    public string RootDirectory => normalizedRoot;

    public long MaxBytes { get; }

    public long TotalBytes
    {
        get
        {
            lock (sync)
                return totalBytes;
        }
    }

    public int TrackedFileCount
    {
        get
        {
            lock (sync)
                return entries.Count;
        }
    }

    public long EvictedFiles
    {
        get
        {
            lock (sync)
                return evictedFiles;
        }
    }

    public long EvictedBytes
    {
        get
        {
            lock (sync)
                return evictedBytes;
        }
    }

    public OfficialWardrobeDiskQuota(
        string rootDirectory,
        long maxBytes = DefaultMaxBytes,
        bool scanInBackground = true)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException(
                "缓存根目录不能为空", nameof(rootDirectory));
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(maxBytes), "缓存配额上限必须大于 0");

        // Trailing separators are trimmed so "root" and "root/" give the same root, and
        // normalizedRootWithSlash ends in exactly one separator.
        normalizedRoot =
            NormalizePath(rootDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        normalizedRootWithSlash =
            normalizedRoot + Path.DirectorySeparatorChar;
        MaxBytes = maxBytes;
        // With scanInBackground false, the constructor returns only after the scan and its
        // eviction pass have finished.
        if (scanInBackground)
        {
            scanTask = Task.Run(ScanInitialDirectory);
        }
        else
        {
            ScanInitialDirectory();
            scanTask = Task.CompletedTask;
        }
    }

    /// <summary>
    /// 后台扫描任务。测试和启动观测可以等待它；普通下载路径不能依赖它，
    /// 避免把“增量缓存”退化回“每次启动全盘收敛后才缓存”。
    /// </summary>
    public Task WaitForInitialScanAsync() => scanTask;

    /// <summary>
    /// 把任意调用点传入的官方原始下载 / staging 路径解析到唯一归属配额器。
    /// 先检查 <see cref="Active"/>，再检查 <see cref="Default"/>。
    /// 找不到归属时返回 null，调用方应跳过账本写入。
    /// </summary>
    public static OfficialWardrobeDiskQuota ForPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var normalized = NormalizePath(path);

        // Active is read once into a local, so the ownership check and the returned instance are
        // the same object.
        var active = Active;
        if (active != null && active.OwnsNormalizedPath(normalized))
            return active;

        if (Default.OwnsNormalizedPath(normalized))
            return Default;

        return null;
    }

    /// <summary>
    /// 仅供账本自身和测试做只读确认。
    /// </summary>
    public bool Contains(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var normalized = NormalizePath(path);
        lock (sync)
            return entries.ContainsKey(normalized);
    }

    /// <summary>
    /// 缓存命中 / staging stale 回退 / 调用方刚刚读取到该文件后调用。
    /// 对已有账本项刷新 LRU 序号；
    /// </summary>
    public void Touch(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var normalized = NormalizePath(path);
        // Paths outside the root and staging files never enter the ledger.
        if (!OwnsNormalizedPath(normalized) || IsStagingFile(normalized))
            return;

        lock (sync)
        {
            // A known entry keeps its size and moves to the newest position: its old bySeq key is
            // dropped and a fresh runtime number is assigned.
            if (entries.TryGetValue(normalized, out var existing))
            {
                bySeq.Remove(existing.Seq);
                entries[normalized] = (existing.Bytes, ++runtimeSeq);
                bySeq[runtimeSeq] = normalized;
                return;
            }

            // 首扫完成前，尚未入账但已存在的文件按当前大小登记。
            if (!scanCompleted && File.Exists(normalized))
            {
                try
                {
                    var length = new FileInfo(normalized).Length;
                    entries[normalized] = (length, ++runtimeSeq);
                    bySeq[runtimeSeq] = normalized;
                    totalBytes += length;
                }
                catch (IOException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// 原始文件物化成功时记录真实大小。账本登记的是最终物理文件。
    /// </summary>
    public void RecordWrite(string path, long sizeBytes)
    {
        if (string.IsNullOrWhiteSpace(path) || sizeBytes < 0)
            return;
        var normalized = NormalizePath(path);
        if (!OwnsNormalizedPath(normalized) || IsStagingFile(normalized))
            return;

        lock (sync)
        {
            if (entries.TryGetValue(normalized, out var existing))
            {
                // A rewrite of a tracked file first subtracts its old size and drops its old
                // number, so the file is counted once at its new size.
                totalBytes -= existing.Bytes;
                bySeq.Remove(existing.Seq);
            }

            entries[normalized] = (sizeBytes, ++runtimeSeq);
            bySeq[runtimeSeq] = normalized;
            totalBytes += sizeBytes;
            // The file just written is protected, so it stays even if it alone exceeds MaxBytes,
            // and older files are removed instead.
            EvictIfNeededLocked(normalized);
        }
    }

    /// <summary>
    /// 原始文件被验证失效、禁用旧路径或退役清扫删除后移除账本项。
    /// </summary>
    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var normalized = NormalizePath(path);

        lock (sync)
        {
            // No ownership or staging check here; a path that is not tracked is a no-op.
            if (!entries.Remove(normalized, out var existing))
                return;
            bySeq.Remove(existing.Seq);
            totalBytes -= existing.Bytes;
        }
    }

    /// <summary>
    /// 精确前缀边界，防止与 `root-old` 互相误认。
    /// </summary>
    private bool OwnsNormalizedPath(string normalized)
    {
        // The prefix includes the separator, so a root of C:\cache\ow owns C:\cache\ow\a.png but
        // not C:\cache\ow2\a.png.
        return normalized.Equals(
                   normalizedRoot,
                   StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith(
                   normalizedRootWithSlash,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 写入中的临时文件还不是原始缓存文件，不能计入配额。
    /// </summary>
    private static bool IsStagingFile(string path)
    {
        return path.EndsWith(
                   ".writing", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(
                   ".tmp", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        // Resolves relative segments against the current directory without touching the disk and
        // keeps the caller's casing, which is why all comparisons here ignore case.
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// 初始枚举只采纳扫描开始前已经存在的文件，且按修改时间恢复 LRU 顺序。
    /// 这能把阻塞 `Directory.EnumerateFiles` 移出第一次状态监听的快路径；
    /// 扫描期间形成的新 touch 序号放在初始扫描序列空间之上，避免完成即淘汰活跃缓存。
    /// </summary>
    private void ScanInitialDirectory()
    {
        var found = new List<(string Path, long Bytes, long Ticks)>();
        try
        {
            if (Directory.Exists(normalizedRoot))
            {
                foreach (var file in Directory.EnumerateFiles(
                             normalizedRoot, "*", SearchOption.AllDirectories))
                {
                    // An error on one file skips only that file; an error from the enumeration
                    // itself ends the walk and keeps whatever was collected so far.
                    if (IsStagingFile(file))
                        continue;
                    try
                    {
                        var info = new FileInfo(file);
                        if (!info.Exists)
                            continue;
                        found.Add((NormalizePath(info.FullName),
                                   info.Length,
                                   info.LastWriteTimeUtc.Ticks));
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Sorted by last write time, with ties broken by path, so the oldest-modified file gets
        // sequence 1 and is the first to be evicted.
        found.Sort((a, b) =>
        {
            var ticks = a.Ticks.CompareTo(b.Ticks);
            return ticks != 0 ? ticks : StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path);
        });

        lock (sync)
        {
            long seq = 0;
            foreach (var item in found)
            {
                // Paths that Touch or RecordWrite added during the scan keep their runtime number
                // and recorded size; the scanned values are discarded.
                if (entries.ContainsKey(item.Path))
                    continue;

                var nextSeq = ++seq;
                // Only after 999,999,999 scanned files do later ones switch to runtime numbers,
                // which ranks them as recent.
                if (nextSeq >= InitialScanSequenceCap)
                {
                    // 超出初始扫描序列空间时改用运行序号。
                    nextSeq = ++runtimeSeq;
                }

                entries[item.Path] = (item.Bytes, nextSeq);
                bySeq[nextSeq] = item.Path;
                totalBytes += item.Bytes;
            }
            scanCompleted = true;
            // No path is protected here, so any entry may be evicted.
            EvictIfNeededLocked(protectedPath: null);
        }
    }

    private void EvictIfNeededLocked(string protectedPath)
    {
        // Eviction starts only when the total is strictly above MaxBytes.
        if (totalBytes <= MaxBytes)
            return;

        // Victims are collected first because a SortedDictionary cannot be changed while it is
        // being enumerated. Example: MaxBytes 100, total 130, oldest entries A=20, B=15, C=10: A
        // leaves 110, B leaves 95, and the loop stops, so A and B are picked.
        var candidates =
            new List<(string Path, long Bytes, long Seq)>();
        var projectedTotal = totalBytes;
        IReadOnlyDictionary<long, string> readOnlyBySeq = bySeq;
        foreach (var pair in readOnlyBySeq)
        {
            if (projectedTotal <= MaxBytes)
                break;
            if (protectedPath != null &&
                pair.Value.Equals(
                    protectedPath, StringComparison.OrdinalIgnoreCase))
                continue;
            // A number whose path is no longer in entries is skipped.
            if (!entries.TryGetValue(pair.Value, out var entry))
                continue;
            candidates.Add((pair.Value, entry.Bytes, pair.Key));
            projectedTotal -= entry.Bytes;
        }

        foreach (var candidate in candidates)
        {
            // The ledger entry is dropped before the delete is tried, and the eviction counters
            // grow only when the delete call does not throw.
            bySeq.Remove(candidate.Seq);
            entries.Remove(candidate.Path);
            totalBytes -= candidate.Bytes;
            try
            {
                if (File.Exists(candidate.Path))
                    File.Delete(candidate.Path);
                evictedFiles++;
                evictedBytes += candidate.Bytes;
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException)
            {
                // 若删除失败，磁盘文件可能仍在；只从安全账本移除无法保证它一定被淘汰。
                GameLog.W("[WardrobeDiskQuota] evict_delete_failed path=" +
                    candidate.Path + " reason=" + ex.Message);
            }
        }
    }
}
