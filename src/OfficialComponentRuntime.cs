/*
 * Resolves outfit appearance descriptors from the game server, caches them in memory and on disk,
 * and prepares the component source clips those descriptors reference. A describe call goes from
 * selectionKey to the in-memory descriptions, then to the disk JSON cache, then to SharedRequest,
 * Request and Send. Each stage compares a generation counter that ClearDescriptions bumps, so late
 * replies from an old connection are not cached. Raw source bytes are read from the local raw
 * cache, resource packs or the asset library through Read. Short-lived negative caches throttle
 * repeated failures, and concurrent callers share in-flight tasks keyed per request, per SHA and
 * per ComponentSources instance, while saved-outfit preheating warms map and battle slices in a
 * versioned background run per character.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Collections;
using System.IO.Compression;
using Lordemex.Contracts.Network;
using DORSAREN.Network;
using DORSAREN.UI.Wardrobe;

public static partial class OfficialComponentRuntime
{
/// <summary>
/// Parsing option for descriptors read back from disk. The depth limit of 256 is four times the
/// System.Text.Json default of 64, so a deeply nested descriptor still loads from cache instead of
/// throwing JsonException and being deleted by TryReadJsonDisk.
/// </summary>
private static readonly JsonDocumentOptions DeepJsonDocumentOptions = new()
{
    MaxDepth = 256,
};
    public const int OfficialCloudTimeoutSeconds = 30;
    public const int OfficialNeteaseTimeoutRetryCount = 3;
    public const int OfficialNeteaseRetryBackoffBaseMs = 500;
    /// <summary>
    /// Becomes the last folder of DescriptorCacheDirectory, so changing this string points every
    /// disk lookup at a fresh, empty folder and leaves earlier descriptor files unread rather than
    /// parsing them with a different layout.
    /// </summary>
    private const string DescriptorDiskAbi = "descriptor-v10";
    /// <summary>
    /// Maps a source SHA (the descriptor's source Id) to its pack, entry id, candidate URLs and
    /// ften flag. RegisterSource fills it from every descriptor path, and TryReadLocal and
    /// HasLocalSource consult it to find bytes inside local packs. ClearDescriptions leaves it
    /// untouched, so registrations outlive cache resets.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Pack, uint EntryId, string[] Urls, bool IsFten)> locations = new(StringComparer.Ordinal);
    private static readonly string defaultCacheRootDirectory = Path.GetFullPath(Path.Combine(AssetPaths.Root, "client/cache/official-wardrobe"));
    /// <summary>
    /// Swapped by UseCacheRootForTesting and ResetCacheRoot. The raw, component and descriptor
    /// directory properties below recompute their paths on every access, so they follow the swap
    /// without being reset separately.
    /// </summary>
    private static string cacheRootDirectory = defaultCacheRootDirectory;
    private static string RawCacheDirectory => Path.Combine(cacheRootDirectory, "raw");
    private static string ComponentCacheDirectory => Path.Combine(cacheRootDirectory, "components");
    private static string DescriptorCacheDirectory => Path.Combine(cacheRootDirectory, "descriptors", DescriptorDiskAbi);
    /// <summary>
    /// Guards descriptions, actionChoices, tryOnControls, iconCatalogs, the three negative caches,
    /// the used stamp and writes to descriptionBytes. RequestGate guards the in-flight task maps,
    /// and SavedOutfitGate guards the per-character preheat state.
    /// </summary>
    private static readonly object CacheGate = new();
    private static readonly object RequestGate = new();
    private static readonly object SavedOutfitGate = new();
    /// <summary>
    /// In-flight source fetches per SHA, locked on the dictionary itself.
    /// EnsureSourceAvailableAsync adds and removes entries by counting waiters.
    /// </summary>
    private static readonly Dictionary<string, InflightFetch> remoteFetches = new(StringComparer.Ordinal);
    private static readonly SemaphoreSlim remoteFetchConcurrency = new(8);
    private static readonly SemaphoreSlim backgroundFetchConcurrency = new(4);
    /// <summary>
    /// Bounds concurrent decodes on the synchronization-context path to
    /// PrepareDecodeConcurrencyLimit (4). The constant is declared below, but as a compile-time
    /// const it is already set when this initializer runs.
    /// </summary>
    private static readonly SemaphoreSlim prepareDecodeConcurrency = new(PrepareDecodeConcurrencyLimit);
    /// <summary>
    /// Single slot shared by every decode and the final Trim on the path without a synchronization
    /// context, so there decoding and buffer trimming never overlap.
    /// </summary>
    private static readonly SemaphoreSlim noSyncContextPrepareGate = new(1);
    private const int PrepareDecodeConcurrencyLimit = 4;
    private const int MapWarmBatchSize = 4;
    private const int BattleWarmBatchSize = 4;
    private static readonly HttpClient officialHttp = CreateOfficialHttp();
    /// <summary>
    /// Built with Read as the byte loader, so whenever these sources need raw bytes they call Read,
    /// which does not touch the network. sources starts as this instance and is replaced only by
    /// the cache-root switches.
    /// </summary>
    private static readonly WasReader.ComponentSources defaultSources = new(Read, Path.Combine(defaultCacheRootDirectory, "components"));
    private static WasReader.ComponentSources sources = defaultSources;
    /// <summary>
    /// LRU stamp shared by descriptions and tryOnControls. It is only incremented under CacheGate,
    /// and a larger value means more recently used, which is all the eviction scans compare.
    /// </summary>
    private static long used;
    /// <summary>
    /// Descriptor cache. The key is a selectionKey built with actions=false, and the value holds
    /// the descriptor, its LRU stamp and its UTF-8 size in bytes. The sum of those sizes is kept in
    /// descriptionBytes.
    /// </summary>
    private static readonly Dictionary<string, (System.Text.Json.JsonElement Value, long Used, int Bytes)> descriptions = new();
    private static readonly Dictionary<string, OfficialWardrobeLibrary.ActionChoice[]> actionChoices = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached outcome of TryOnControlsAsync. CloneControlsResult copies the mutable parts out on
    /// each hit. The same instance can be stored under two keys: the requested selection and the
    /// server's normalized one.
    /// </summary>
    private sealed class CachedTryOnControls
    {
        public OfficialWardrobeLibrary.ActionChoice[] Actions;
        public int[] DyeSegments;
        public int MountSaturationMax;
        public Dictionary<string, OfficialDunhuangPresetDto> DunhuangPresets;
        public OfficialMountAccessoryStyleDto[] MountAccessoryStyles;
        public int WeaponSaturationMax;
        public OfficialWeaponStyleDto[] WeaponStyles;
        public string[] WeaponStyleItems;
        public Dictionary<string, string> Selection;
        public bool IsWarRide;
        public long Used;
    }
    private const int TryOnControlsCacheLimit = 256;
    /// <summary>
    /// Keyed by TryOnControlsCacheKey, which embeds the generation and both view scopes.
    /// StoreTryOnControlsCache caps it at TryOnControlsCacheLimit.
    /// </summary>
    private static readonly Dictionary<string, CachedTryOnControls> tryOnControls = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight descriptor requests keyed by selectionKey and shared by SharedRequest. Each entry
    /// removes itself when its task finishes, whatever the outcome.
    /// </summary>
    private static readonly Dictionary<string, Task<AppearanceDescriptorResponseDto>> requests = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight bundle requests. Keys start with the generation and end with the sorted slice list
    /// built in DescribeBundleAsync.
    /// </summary>
    private static readonly Dictionary<string, Task<AppearanceDescriptorResponseDto>> bundleRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight decodes keyed by ComponentSources instance and SHA, so two instances decoding the
    /// same SHA each get their own clip.
    /// </summary>
    private static readonly Dictionary<(WasReader.ComponentSources Sources, string Sha), Task<WasReader.SpriteClip>> preparingSources = new();
    private static readonly Dictionary<string, Task<System.Text.Json.JsonElement>> iconRequests = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, System.Text.Json.JsonElement> iconCatalogs = new(StringComparer.Ordinal);

    // 用独立的字节上界限制描述缓存的内存占用。
    private const long DescriptionBudget = 32L * 1024 * 1024;
    /// <summary>
    /// Running total of the sizes stored in descriptions. It is written only under CacheGate and
    /// read lock-free through DescriptionBytes.
    /// </summary>
    private static long descriptionBytes;

    /// <summary>
    /// Short-lived failure memos. Descriptor and source entries expire after
    /// TransientNegativeCacheTtlMs (5 s), and URL entries keyed as sha|url expire after
    /// UrlNegativeCacheTtlMs (15 s). Expired entries are dropped lazily when looked up.
    /// </summary>
    private static readonly Dictionary<string, (long ExpiresMs, string Reason)> negativeDescriptors = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (long ExpiresMs, string Reason)> negativeSources = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> negativeUrls = new(StringComparer.Ordinal);
    private const long UrlNegativeCacheTtlMs = 15000;
    private const long TransientNegativeCacheTtlMs = 5000;

    private static readonly SemaphoreSlim sendGate = new(1);
    /// <summary>
    /// Sliding one-second window of recent throttled sends used by Send. Each entry is tagged with
    /// its outfit key and a Stopwatch timestamp, and sendGate serializes every read and write of
    /// this queue.
    /// </summary>
    private static readonly Queue<(string Key, long Ticks)> sendTimes = new();

    /// <summary>
    /// Bumped by ClearDescriptions. Async paths capture it before awaiting and refuse to cache, or
    /// throw, when it has changed by the time the reply arrives.
    /// </summary>
    private static int generation;
    private static int networkRequestCount;
    private static int descriptorDiskHitCount;
    private static int descriptorDiskWriteCount;
    private static int officialCdnHitCount;
    private static int officialCloudRenderHitCount;
    private static int serverBackupHitCount;
    private static int localRawCacheHitCount;
    public const string FallbackKeepCurrentMessage = "资源下载失败，继续使用当前装扮方案";

    // 外观下载错误可能连续触发（例如描述 + 资源批次），短合并窗口避免排队 Toast 重复刷屏。
    private static int fallbackNoticeCount;
    /// <summary>
    /// Starts at -2000 so the first notice always passes the 1200 ms check. Environment.TickCount64
    /// is never negative, so now - (-2000) is at least 2000.
    /// </summary>
    private static long lastFallbackNoticeTickMs = -2000;

    /// <summary>
    /// Classifies a failure reason by substring. The Chinese markers match ordinally and the
    /// English codes ignore case. Null or empty is never a download failure, and
    /// RecordNegativeDescriptor only memoizes reasons this accepts.
    /// </summary>
    public static bool IsResourceDownloadFailure(string reason)
    {
        if(string.IsNullOrEmpty(reason))
        {
            return false;
        }

        return reason.Contains("资源下载失败", StringComparison.Ordinal)
               || reason.Contains("官服及备份库均缺少原件", StringComparison.Ordinal)
               || reason.Contains("这组外观缺少官服原件", StringComparison.Ordinal)
               || reason.Contains("server_pack_missing:", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("remote_source_download_failed", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("official_cdn_timeout", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("zstd_decode_failed", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("asset_missing:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An AggregateException is judged only by its flattened inner exceptions, and any one of them
    /// is enough. Otherwise the inner-exception chain is walked, and either a FileNotFoundException
    /// anywhere in it (such as the one EnsureSourceAvailableAsync throws) or any message accepted
    /// by the string overload counts.
    /// </summary>
    public static bool IsResourceDownloadFailure(Exception ex)
    {
        if(ex == null)
        {
            return false;
        }

        if (ex is AggregateException aggregate)
        {
            return aggregate.Flatten().InnerExceptions.Any(IsResourceDownloadFailure);
        }

        for (Exception current = ex; current != null; current = current.InnerException)
        {
            if (current is FileNotFoundException)
            {
                return true;
            }

            if (IsResourceDownloadFailure(current.Message))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every call counts and logs, but the toast shows at most once per 1200 ms. Only the caller
    /// whose CompareExchange swaps in its own tick wins, so racing callers in one window produce a
    /// single toast. Example: after a toast at 4500 ms, calls at 5000 and 5600 ms show nothing, and
    /// a call at 5700 ms shows one.
    /// </summary>
    public static void NotifyResourceDownloadFallback(string reason = null)
    {
        LastFallbackNoticeForTesting = FallbackKeepCurrentMessage;
        Interlocked.Increment(ref fallbackNoticeCount);

        var now = Environment.TickCount64;
        var previous = Volatile.Read(ref lastFallbackNoticeTickMs);
        if(now - previous >= 1200 && Interlocked.CompareExchange(ref lastFallbackNoticeTickMs, now, previous) == previous)
        {
            ToastManager.Instance?.ShowToast("霓裳宝阁", FallbackKeepCurrentMessage, 2f, 0.4f, true);
        }

        GameLog.W($"[OfficialComponent] 资源下载失败，继续使用当前装扮方案 reason={reason}");
    }

    private static int officialNeteaseAttemptCount;
    public static int OfficialNeteaseAttemptCount => Volatile.Read(ref officialNeteaseAttemptCount);
    public static bool ForceOfficialNeteaseFailureForTesting { get; set; }
    public static bool ForceServerBackupFailureForTesting { get; set; }
    public static bool SimulateStaticCdnMissForTesting { get; set; }
    public static bool SimulateSlimClientWithoutLocalSkinPacksForTesting { get; set; }
    /// <summary>
    /// While any of these three switches is on, the negative caches are neither read nor written,
    /// so every simulated failure runs its full path instead of being answered from a memo.
    /// </summary>
    private static bool HasTestingFailureSimulation =>
        ForceOfficialNeteaseFailureForTesting || ForceServerBackupFailureForTesting || SimulateStaticCdnMissForTesting;
    public static string LastFallbackNoticeForTesting { get; private set; }
    public static int FallbackNoticeCountForTesting => Volatile.Read(ref fallbackNoticeCount);

    public static void ResetFallbackNoticeStatsForTesting()
    {
        LastFallbackNoticeForTesting = null;
        Interlocked.Exchange(ref fallbackNoticeCount, 0);
        Volatile.Write(ref lastFallbackNoticeTickMs, -2000);
    }

    /// <summary>
    /// Points every cache directory at rootDirectory, installs a fresh disk quota for it and a new
    /// ComponentSources over its components folder, then drops the memory caches and counters. The
    /// default maxBytes is 20 GiB (20 × 1024³ = 21474836480).
    /// </summary>
    public static OfficialWardrobeDiskQuota UseCacheRootForTesting(string rootDirectory, long maxBytes = 21474836480, bool scanInBackground = false)
    {
        var root = Path.GetFullPath(rootDirectory);
        Directory.CreateDirectory(root);
        cacheRootDirectory = root;
        var quota = new OfficialWardrobeDiskQuota(root, maxBytes, scanInBackground);
        OfficialWardrobeDiskQuota.Active = quota;
        sources = new WasReader.ComponentSources(Read, Path.Combine(root, "components"));
        ClearDescriptions();
        ResetTelemetry();
        return quota;
    }
    /// <summary>
    /// Undoes UseCacheRootForTesting with the same sequence, restoring the default root, quota and
    /// shared sources.
    /// </summary>
    public static void ResetCacheRoot()
    {
        cacheRootDirectory = defaultCacheRootDirectory;
        OfficialWardrobeDiskQuota.Active = OfficialWardrobeDiskQuota.Default;
        sources = defaultSources;
        ClearDescriptions();
        ResetTelemetry();
    }
    public static event Action ViewScopesChanged;
    /// <summary>
    /// Garment and mount view scopes are part of selectionKey and of the request DTO. After they
    /// change, this drops cached descriptors and bumps the generation before notifying subscribers,
    /// so in-flight replies computed under the old scopes are not stored.
    /// </summary>
    public static void RefreshViewScopes()
    {
        ClearDescriptions();
        ViewScopesChanged?.Invoke();
    }

    /// <summary>
    /// The generation is bumped before either map is cleared, so a request that captured the old
    /// value sees the mismatch even if it completes between the two locks. Clearing the in-flight
    /// maps does not stop their tasks. Their completion handlers remove an entry only when it is
    /// still the same task, so a newer request under the same key is left alone. Disk descriptors
    /// and the locations map are kept.
    /// </summary>
    public static void ClearDescriptions()
    {
        Interlocked.Increment(ref generation);
        lock(CacheGate)
        {
            descriptions.Clear();
            actionChoices.Clear();
            tryOnControls.Clear();
            iconCatalogs.Clear();
            negativeDescriptors.Clear();
            negativeSources.Clear();
            negativeUrls.Clear();
            Volatile.Write(ref descriptionBytes, 0L);
        }
        lock(RequestGate)
        {
            requests.Clear();
            bundleRequests.Clear();
            iconRequests.Clear();
            preparingSources.Clear();
        }
    }

    public static WasReader.ComponentSources Sources => sources;
    public static long DescriptionBytes => Volatile.Read(ref descriptionBytes);
    public static int NetworkRequestCount => Volatile.Read(ref networkRequestCount);
    public static int DescriptorDiskHitCount => Volatile.Read(ref descriptorDiskHitCount);
    public static int DescriptorDiskWriteCount => Volatile.Read(ref descriptorDiskWriteCount);
    public static int OfficialCdnHitCount => Volatile.Read(ref officialCdnHitCount);
    public static int OfficialCloudRenderHitCount => Volatile.Read(ref officialCloudRenderHitCount);
    public static int ServerBackupHitCount => Volatile.Read(ref serverBackupHitCount);
    public static int LocalRawCacheHitCount => Volatile.Read(ref localRawCacheHitCount);
    public static TimeSpan OfficialHttpTimeout => officialHttp.Timeout;

    /// <summary>
    /// Zeroes every counter, turns off the listed simulation switches and empties the negative
    /// caches, so counts start from a clean slate.
    /// </summary>
    public static void ResetTelemetry()
    {
        Interlocked.Exchange(ref networkRequestCount, 0);
        Interlocked.Exchange(ref descriptorDiskHitCount, 0);
        Interlocked.Exchange(ref descriptorDiskWriteCount, 0);
        Interlocked.Exchange(ref officialCdnHitCount, 0);
        Interlocked.Exchange(ref officialCloudRenderHitCount, 0);
        Interlocked.Exchange(ref serverBackupHitCount, 0);
        Interlocked.Exchange(ref localRawCacheHitCount, 0);
        Interlocked.Exchange(ref officialNeteaseAttemptCount, 0);
        ForceOfficialNeteaseFailureForTesting = false;
        SimulateStaticCdnMissForTesting = false;
        SimulateSlimClientWithoutLocalSkinPacksForTesting = false;
        ClearNegativeCaches();
    }

    /// <summary>
    /// Returns the memoized failure reason while it is unexpired. Apart from the bulk clears, an
    /// expired entry leaves only through this removal.
    /// </summary>
    private static bool TryGetNegativeDescriptor(string key, out string reason)
    {
        reason = null;
        if(HasTestingFailureSimulation)
        {
            return false;
        }

        var now = Environment.TickCount64;
        lock(CacheGate)
        {
            if(negativeDescriptors.TryGetValue(key, out var entry))
            {
                if(now < entry.ExpiresMs)
                {
                    reason = entry.Reason;
                    return true;
                }
                negativeDescriptors.Remove(key);
            }
        }

        return false;
    }

    /// <summary>
    /// 只缓存这次爆发里确认反复失败的服务端降级，不接管一次性的传输错误。
    /// 这样同一个 selection 会经受一次约 5 秒的短熔断，但广播已经有合理重试窗口 RetryAfterMs。
    /// </summary>
    private static void RecordNegativeDescriptor(string key, string reason, int retryAfterMs)
    {
        if(HasTestingFailureSimulation)
        {
            return;
        }

        // A positive retryAfterMs means the server asked to be retried, which Send already honors,
        // and an empty reason has nothing to replay, so neither is memoized.
        if(retryAfterMs > 0 || string.IsNullOrEmpty(reason))
        {
            return;
        }

        if (IsNonCacheableAuthOrRateReason(reason))
        {
            return;
        }

        // Only resource download failures are memoized. Example: the reason asset_missing:foo with
        // retryAfterMs 0 is stored for 5000 ms, while a login or rate-limit reason has already
        // been dropped by the check above.
        if(!IsResourceDownloadFailure(reason))
        {
            return;
        }

        var expiresMs = Environment.TickCount64 + TransientNegativeCacheTtlMs;
        lock(CacheGate)
        {
            // Above 512 entries the whole map is emptied before the new entry is stored, rather
            // than evicting a single entry.
            if(negativeDescriptors.Count > 512)
            {
                // 这里只是古老错误的上界清理，不是热路径；失败数量本身很小。
                negativeDescriptors.Clear();
            }
            negativeDescriptors[key] = (expiresMs, reason);
        }
    }

    /// <summary>
    /// Matches wording for login, account binding, rate limits, expiry and connections. These
    /// reasons depend on session state that can change at any moment, so RecordNegativeDescriptor
    /// never memoizes them and the next attempt reaches the server.
    /// </summary>
    private static bool IsNonCacheableAuthOrRateReason(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return false;
        }

        return reason.Contains("未登录", StringComparison.Ordinal)
               || reason.Contains("账号注册绑定", StringComparison.Ordinal)
               || reason.Contains("外观查询过于频繁", StringComparison.Ordinal)
               || reason.Contains("需要登录账号", StringComparison.Ordinal)
               || reason.Contains("已过期", StringComparison.Ordinal)
               || reason.Contains("连接", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checked by EnsureSourceAvailableAsync before it joins or starts a fetch. A hit makes that
    /// method throw FileNotFoundException with the memoized reason, which IsResourceDownloadFailure
    /// then recognizes.
    /// </summary>
    private static bool TryGetNegativeSource(string sha, out string reason)
    {
        reason = null;
        if(HasTestingFailureSimulation)
        {
            return false;
        }

        var now = Environment.TickCount64;
        lock(CacheGate)
        {
            if(negativeSources.TryGetValue(sha, out var entry))
            {
                if(now < entry.ExpiresMs)
                {
                    reason = entry.Reason;
                    return true;
                }
                negativeSources.Remove(sha);
            }
        }

        return false;
    }

    private static void RecordNegativeSource(string sha, string reason)
    {
        if(HasTestingFailureSimulation)
        {
            return;
        }

        // A null or empty SHA or reason is ignored, so nothing is memoized without both a key and
        // something to report.
        if(string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(reason))
        {
            return;
        }

        var expiresMs = Environment.TickCount64 + TransientNegativeCacheTtlMs;
        lock(CacheGate)
        {
            if(negativeSources.Count > 512)
            {
                negativeSources.Clear();
            }
            negativeSources[sha] = (expiresMs, reason);
        }
    }

    private static bool IsUrlNegativeCached(string sha, string url)
    {
        if(HasTestingFailureSimulation)
        {
            return false;
        }

        // The key joins SHA and URL with a vertical bar, the same format RecordUrlNegativeCache
        // writes.
        var key = $"{sha}|{url}";
        var now = Environment.TickCount64;
        lock(CacheGate)
        {
            if(negativeUrls.TryGetValue(key, out var expiresMs))
            {
                if(now < expiresMs)
                {
                    return true;
                }
                negativeUrls.Remove(key);
            }
        }

        return false;
    }

    private static void RecordUrlNegativeCache(string sha, string url)
    {
        if(HasTestingFailureSimulation)
        {
            return;
        }

        if(string.IsNullOrEmpty(sha) || string.IsNullOrEmpty(url))
        {
            return;
        }

        var expiresMs = Environment.TickCount64 + UrlNegativeCacheTtlMs;
        lock(CacheGate)
        {
            if(negativeUrls.Count > 1024)
            {
                negativeUrls.Clear();
            }
            negativeUrls[$"{sha}|{url}"] = expiresMs;
        }
    }

    private static void ClearNegativeCaches()
    {
        lock(CacheGate)
        {
            negativeDescriptors.Clear();
            negativeSources.Clear();
            negativeUrls.Clear();
        }
    }

    /// <summary>
    /// Shared client whose timeout comes from OfficialCloudTimeoutSeconds and is reported through
    /// OfficialHttpTimeout.
    /// </summary>
    private static HttpClient CreateOfficialHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(OfficialCloudTimeoutSeconds), DefaultRequestHeaders = { Referrer = new("https://xyq.163.com/") } };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return http;
    }

    /// <summary>
    /// Produces the canonical selection text used for cache keys and signatures. It drops entries
    /// with an empty key, one of the four non-appearance keys, or a blank or "0" value, and sorts
    /// the rest ordinally so insertion order never changes the key. Example: {hat:0, weapon:12,
    /// mount:3, classic_ride_dye:5, chat_bubble:7} becomes {"mount":"3","weapon":"12"}. If no
    /// entries survive, the result is {}.
    /// </summary>
    internal static string NormalizeSelectionJson(IReadOnlyDictionary<string, string> selection)
    {
        if(selection == null || selection.Count == 0)
        {
            return "{}";
        }

        // 坐骑本体选择为 0 表示卸下坐骑；外观、皮肤、配饰染色和铠甲染色不能走“0 == 未指定”兼容规则。
        bool mountUnequipped = selection.TryGetValue("mount", out var mount) && !string.IsNullOrWhiteSpace(mount) && mount != "0";
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach(var pair in selection)
        {
            if(string.IsNullOrEmpty(pair.Key) || pair.Key == "skill_skins" || pair.Key == "chat_bubble" || pair.Key == "cute_pet" || pair.Key == "classic_move_speed")
            {
                continue;
            }
            // The is-pattern with or binds tighter than &&, so this reads as mountUnequipped &&
            // (key is one of the four ride keys).
            if(mountUnequipped && pair.Key is "classic_ride_shape" or "classic_ride_ornament" or "classic_ride_dye" or "classic_ride_war")
            {
                continue;
            }
            if(!string.IsNullOrWhiteSpace(pair.Value) && pair.Value != "0")
            {
                sorted[pair.Key] = pair.Value;
            }
        }
        return sorted.Count == 0 ? "{}" : JsonSerializer.Serialize(sorted);
    }

    /// <summary>
    /// Parses stored outfit JSON back into the canonical form. Only string-valued properties
    /// survive, a non-object root becomes {}, and text that is not valid JSON is returned trimmed
    /// but otherwise unnormalized.
    /// </summary>
    internal static string CanonicalizeOutfitJson(string rawJson)
    {
        if(string.IsNullOrWhiteSpace(rawJson) || rawJson == "{}")
        {
            return "{}";
        }
        try
        {
            using var document = JsonDocument.Parse(rawJson);
            if(document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return "{}";
            }
            var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach(var property in document.RootElement.EnumerateObject())
            {
                if(property.Value.ValueKind == JsonValueKind.String)
                {
                    parsed[property.Name] = property.Value.GetString();
                }
            }
            return NormalizeSelectionJson(parsed);
        }
        catch(JsonException)
        {
            return rawJson.Trim();
        }
    }

    /// <summary>
    /// Builds the composite key for caching and dedupe. Scopes are read from ClientConfig on every
    /// call, so the same arguments give a different key after a scope change. When owner is true
    /// and both scopes are 2, the preview flag is forced false, so those owner requests share one
    /// key whatever tryOnPreview says. Example: owner true, scopes 2/2 and tryOnPreview true yield
    /// …|True|False|2|2|{…}.
    /// </summary>
    private static string selectionKey(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool actions, bool owner, bool tryOnPreview)
    {
        var garmentScope = ClientConfig.GetGarmentViewScope();
        var mountScope = ClientConfig.GetMountViewScope();
        var preview = owner && garmentScope == 2 && mountScope == 2 ? false : tryOnPreview;
        return $"{model}|{context}|{action}|{direction}|{loop}|{actions}|{owner}|{preview}|{garmentScope}|{mountScope}|{NormalizeSelectionJson(selection)}";
    }
    /// <summary>
    /// Hashes kind|key with SHA-256 into 64 lowercase hex characters, with a prefix when
    /// COMPONENT_PROFILE_NAME is scope-preview, and fans files out by the first two. Example: a
    /// digest starting ab12 lands in descriptors/descriptor-v10/ab/ab12….json under the cache root.
    /// </summary>
    private static string DescriptorDiskPath(string kind, string key)
    {
        // 描述包含当前坐标/颜色，科研版和正式版绝不能互相命中。
        var profilePrefix = Godot.OS.GetEnvironment("COMPONENT_PROFILE_NAME") == "scope-preview" ? "scope-preview|" : "";
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{profilePrefix}{kind}|{key}"))).ToLowerInvariant();
        return Path.Combine(DescriptorCacheDirectory, digest[..2], digest + ".json");
    }

    /// <summary>
    /// Descriptors with a true HasTransientUnavailableParts flag are still returned. However, every
    /// caller in this class skips the memory and disk caches for them, so the next request asks the
    /// server again.
    /// </summary>
    internal static bool HasTransientUnavailableParts(System.Text.Json.JsonElement descriptor)
    {
        return descriptor.ValueKind == System.Text.Json.JsonValueKind.Object
            && descriptor.TryGetProperty("HasTransientUnavailableParts", out var flag)
            && flag.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Clone is required because the JsonDocument is disposed when the method returns. A hit
    /// refreshes the file in the disk quota. An unreadable, unparsable or inaccessible file is
    /// deleted and dropped from the quota, and returning false sends the caller on to the server.
    /// </summary>
    private static bool TryReadJsonDisk(string kind, string key, out System.Text.Json.JsonElement element)
    {
        var path = DescriptorDiskPath(kind, key);
        if(!File.Exists(path))
        {
            element = default;
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path), DeepJsonDocumentOptions);
            element = document.RootElement.Clone();
            OfficialWardrobeDiskQuota.ForPath(path)?.Touch(path);
            Interlocked.Increment(ref descriptorDiskHitCount);
            return true;
        }
        catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // 坏缓存不能拖垮换装预览；删除后回到服务端权威描述。
            try
            {
                if(File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
            OfficialWardrobeDiskQuota.ForPath(path)?.Remove(path);
            element = default;
            return false;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target,
    /// so readers do not see a partly written descriptor. The quota is charged with the byte count
    /// written.
    /// </summary>
    private static void WriteJsonDisk(string kind, string key, System.Text.Json.JsonElement element)
    {
        var path = DescriptorDiskPath(kind, key);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(path);
            if(!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var bytes = Encoding.UTF8.GetBytes(element.GetRawText());
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
            OfficialWardrobeDiskQuota.ForPath(path)?.RecordWrite(path, bytes.Length);
            Interlocked.Increment(ref descriptorDiskWriteCount);
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
        {
            // 缓存写失败不影响当前 UI；原始资源仍由现有内存 + 本地 raw/读写包缓存兜底。
            try
            {
                if(File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch { }
            GameLog.W($"[ComponentRuntime] disk_write_failed path={path} reason={exception.Message}");
        }
    }

    /// <summary>
    /// Size is measured outside the lock, and replacing a key first subtracts its old size. While
    /// the total exceeds the 32 MiB budget, the entry with the smallest stamp is evicted, but one
    /// entry always remains. The new entry carries the largest stamp, so it goes last. Example:
    /// 33,000,000 cached bytes plus a 1,000,000-byte descriptor gives 34,000,000 &gt; 33,554,432,
    /// so the oldest entries go until the total fits.
    /// </summary>
    private static void RememberDescriptionInMemory(string key, System.Text.Json.JsonElement descriptor)
    {
        // 计量整棵 UTF-8 JSON 时不在 lock 中分配 GetRawText 字符串。
        var size = Encoding.UTF8.GetByteCount(descriptor.GetRawText());
        lock (CacheGate)
        {
            var next = Volatile.Read(ref descriptionBytes);
            if(descriptions.TryGetValue(key, out var previous))
            {
                next -= previous.Bytes;
            }
            descriptions[key] = (descriptor, ++used, size);
            next += size;
            while(next > DescriptionBudget && descriptions.Count > 1)
            {
                var entry = descriptions.OrderBy(pair => pair.Value.Used).First();
                descriptions.Remove(entry.Key);
                next -= entry.Value.Bytes;
            }
            Volatile.Write(ref descriptionBytes, next);
        }
    }
    /// <summary>登记描述中的来源及其候选 URL；单个失败时顺延到下一个。</summary>
    internal static string RegisterSource(System.Text.Json.JsonElement source)
    {
        // 权威描述提供多个 URL；任一来源可以提供正确字节。
        var id = source.GetProperty("Id").GetString();
        var pack = source.GetProperty("Pack").GetString();
        // URLs are gathered in order: the Urls array, then Url, then FallbackUrl. Empty values and
        // ordinal duplicates are skipped, so a primary URL also listed in Urls keeps its array
        // position.
        var parsedUrls = new List<string>(3);
        void addUrl(string candidate)
        {
            if(!string.IsNullOrEmpty(candidate) && !parsedUrls.Contains(candidate, StringComparer.Ordinal))
            {
                parsedUrls.Add(candidate);
            }
        }
        if(source.TryGetProperty("Urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
        {
            foreach(var urlElement in urls.EnumerateArray())
            {
                if(urlElement.ValueKind == JsonValueKind.String)
                {
                    addUrl(urlElement.GetString());
                }
            }
        }
        if(source.TryGetProperty("Url", out var primaryUrl) && primaryUrl.ValueKind == JsonValueKind.String)
        {
            addUrl(primaryUrl.GetString());
        }
        if(source.TryGetProperty("FallbackUrl", out var fallbackUrl) && fallbackUrl.ValueKind == JsonValueKind.String)
        {
            addUrl(fallbackUrl.GetString());
        }
        var isFten = source.TryGetProperty("Format", out var format) && format.ValueKind == JsonValueKind.String && format.GetString() == "ften";
        // Id, Pack and Entry are required: GetProperty throws KeyNotFoundException when one is
        // absent, and GetUInt32 throws when Entry is not an unsigned 32-bit number.
        var entryId = source.GetProperty("Entry").GetUInt32();
        // The skin/ or private/ prefix is stripped only to check the remainder as a single folder
        // name; the stored pack keeps its prefix. skin/robe passes as robe. skin/.., an empty
        // remainder, or a remainder with a path separator such as skin/a/b throws.
        var packDirectory = pack.StartsWith("skin/", StringComparison.Ordinal) ? pack[5..] : pack.StartsWith("private/", StringComparison.Ordinal) ? pack[8..] : pack;
        if(packDirectory.Length == 0 || packDirectory is "." or ".." || packDirectory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException("服务端外观资源包名无效");
        }
        // On re-registration the pack and entry are replaced. An empty URL list keeps the
        // previously stored URLs, and the ften flag stays true once any registration has set it.
        locations.AddOrUpdate(id, _ => (pack, entryId, parsedUrls.Count > 0 ? parsedUrls.ToArray() : Array.Empty<string>(), isFten), (_, prev) => (pack, entryId, parsedUrls.Count > 0 ? parsedUrls.ToArray() : prev.Urls, isFten || prev.IsFten));
        return id;
    }
    /// <summary>
    /// True only for a registered source whose registration marked its format as ften.
    /// </summary>
    internal static bool IsRegisteredFtenSource(string sha)
    {
        return !string.IsNullOrEmpty(sha) && locations.TryGetValue(sha, out var registered) && registered.IsFten;
    }


    /// <summary>诊断契约：可观察服务端外观描述是否带上官方镜像候选地址。</summary>
    internal static string[] GetRegisteredOfficialUrlsForTesting(string sha)
    {
        return !string.IsNullOrEmpty(sha) && locations.TryGetValue(sha, out var registration)
            ? registration.Urls
            : Array.Empty<string>();
    }

    private static bool IsOfficialCloudRenderHost(string host)
    {
        return host.Equals("msycloudrender.nie.netease.com", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOfficialNeteaseHost(string host)
    {
        return host.Equals("xyq.gsf.netease.com", StringComparison.OrdinalIgnoreCase)
               || host.Equals("xyq-19.gsf.netease.com", StringComparison.OrdinalIgnoreCase)
               || host.Equals("xyq.gdl.netease.com", StringComparison.OrdinalIgnoreCase)
               || IsOfficialCloudRenderHost(host);
    }

    /// <summary>
    /// 锦衣祥瑞预览图包始终允许本地读取；其它本地皮肤包在模拟精简客户端时不可读。
    /// </summary>
    private static bool AllowLocalSkinPackRead((string Pack, uint EntryId, string[] Urls, bool) location)
    {
        if(location.Pack.StartsWith("skin/锦衣祥瑞_预览图_", StringComparison.Ordinal))
        {
            return true;
        }

        return !SimulateSlimClientWithoutLocalSkinPacksForTesting;
    }

    /// <summary>
    /// Compares the uppercase hex SHA-256 of the bytes to expectedSha, ignoring case. Null bytes or
    /// an empty expected value never match.
    /// </summary>
    private static bool Sha256Matches(byte[] bytes, string expectedSha)
    {
        return bytes != null
               && !string.IsNullOrEmpty(expectedSha)
               && Convert.ToHexString(SHA256.HashData(bytes)).Equals(expectedSha, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDeleteCorruptRawCache(string sha)
    {
        if(string.IsNullOrEmpty(sha))
        {
            return;
        }

        var rawPath = Path.Combine(RawCacheDirectory, sha + ".bin");
        try
        {
            if(File.Exists(rawPath))
            {
                File.Delete(rawPath);
            }
        }
        catch
        {
            // 坏缓存只会触发重拉/失败回退，不依赖删除成功。
        }

        OfficialWardrobeDiskQuota.ForPath(rawPath)?.Remove(rawPath);
    }
    /// <summary>
    /// Looks for bytes in three places, in order. First is the raw cache file, accepted only if its
    /// SHA-256 matches sha. Next, for a registered source whose pack is not private/, comes the
    /// skin pack or the named resource pack. Last is the asset library's copy. A raw file that
    /// fails to read or verify is deleted before the search falls through, and bytes from packs or
    /// the library are returned without a hash check here.
    /// </summary>
    private static bool TryReadLocal(string sha, out byte[] raw)
    {
        var path = Path.Combine(RawCacheDirectory, sha + ".bin");
        if(File.Exists(path))
        {
            var cacheReadVerificationSucceeded = false;
            try
            {
                var cachedBytes = File.ReadAllBytes(path);
                if(Sha256Matches(cachedBytes, sha))
                {
                    OfficialWardrobeDiskQuota.ForPath(path)?.Touch(path);
                    Interlocked.Increment(ref localRawCacheHitCount);
                    raw = cachedBytes;
                    return true;
                }

                cacheReadVerificationSucceeded = false;
            }
            catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
            {
                GameLog.W($"[ComponentRuntime] raw_cache_read_failed sha={sha} reason={exception.Message}");
            }

            if(!cacheReadVerificationSucceeded)
            {
                TryDeleteCorruptRawCache(sha);
                GameLog.W($"[ComponentRuntime] raw_cache_corrupted_deleted sha={sha}");
            }
        }
        // A skin pack blocked by AllowLocalSkinPackRead skips both branches, because the else-if
        // only takes non-skin packs, so the search moves on to the asset library.
        if(locations.TryGetValue(sha, out var location) && !location.Pack.StartsWith("private/", StringComparison.Ordinal))
        {
            if(location.Pack.StartsWith("skin/", StringComparison.Ordinal) && AllowLocalSkinPackRead(location))
            {
                raw = ResourcePackRegistry.GetSkin(location.Pack[5..], location.EntryId);
                if(raw != null)
                {
                    return true;
                }
            }
            else if(!location.Pack.StartsWith("skin/", StringComparison.Ordinal))
            {
                // Non-skin entries are addressed by eight uppercase hex digits; EntryId 255
                // becomes 0x000000FF.
                raw = ResourcePackRegistry.Get(location.Pack, $"0x{location.EntryId:X8}");
                if(raw != null)
                {
                    return true;
                }
            }
        }
        if(OfficialAssetLibrary.ContainsReference($"官服原始/{sha}.bin"))
        {
            var asset = OfficialAssetLibrary.Describe(sha);
            if(asset != null && OfficialAssetLibrary.PackExists(asset.PackName)
                && (!asset.PackName.StartsWith("锦衣祥瑞_", StringComparison.Ordinal) || !SimulateSlimClientWithoutLocalSkinPacksForTesting))
            {
                raw = OfficialAssetLibrary.Read(asset);
                if(raw != null)
                {
                    return true;
                }
            }
        }
        raw = null;
        return false;
    }
    /// <summary>
    /// A cheap existence check with the same search order as TryReadLocal, except that a raw cache
    /// file only needs a nonzero length, not a matching hash. A file that later fails verification
    /// is removed by TryReadLocal, and PrepareDecodedCoreAsync rebuilds after such corruption. Only
    /// EnsureSourceAvailableAsync passes recordRawCacheHit as true.
    /// </summary>
    private static bool HasLocalSource(string sha, bool recordRawCacheHit = false)
    {
        if(string.IsNullOrEmpty(sha))
        {
            return false;
        }
        var path = Path.Combine(RawCacheDirectory, sha + ".bin");
        if(File.Exists(path))
        {
            try
            {
                if(new FileInfo(path).Length > 0)
                {
                    if(recordRawCacheHit)
                    {
                        OfficialWardrobeDiskQuota.ForPath(path)?.Touch(path);
                        Interlocked.Increment(ref localRawCacheHitCount);
                    }
                    return true;
                }
            }
            catch
            {
                // 已取得文件句柄的缓存文件由读取路径重试处理；不可达指标不是阻断条件。
            }
        }
        if(locations.TryGetValue(sha, out var location) && !location.Pack.StartsWith("private/", StringComparison.Ordinal))
        {
            if(location.Pack.StartsWith("skin/", StringComparison.Ordinal) && AllowLocalSkinPackRead(location))
            {
                if(ResourcePackRegistry.HasSkin(location.Pack[5..], location.EntryId))
                {
                    return true;
                }
            }
            else if(!location.Pack.StartsWith("skin/", StringComparison.Ordinal)
                && ResourcePackRegistry.Has(location.Pack, $"0x{location.EntryId:X8}"))
            {
                return true;
            }
        }
        if(OfficialAssetLibrary.ContainsReference($"官服原始/{sha}.bin"))
        {
            var asset = OfficialAssetLibrary.Describe(sha);
            if(asset != null && OfficialAssetLibrary.PackExists(asset.PackName)
                && (!asset.PackName.StartsWith("锦衣祥瑞_", StringComparison.Ordinal) || !SimulateSlimClientWithoutLocalSkinPacksForTesting))
            {
                return true;
            }
        }
        return false;
    }
    internal static bool IsSourceLocallyAvailable(string sha)
    {
        return HasLocalSource(sha);
    }

    internal static Task EnsureSourceAvailableAsync(string sha)
    {
        return EnsureSourceAvailableAsync(sha, false, CancellationToken.None);
    }

    /// <summary>
    /// Returns at once when a local copy exists, and throws FileNotFoundException while a failure
    /// is memoized. Otherwise it joins or starts the one fetch for this SHA. A running or
    /// successful entry is joined, while a faulted or cancelled one is replaced by a new fetch. The
    /// fetch uses its own token source and each caller waits with its own token, so one caller's
    /// cancellation ends only its own wait.
    /// </summary>
    internal static async Task EnsureSourceAvailableAsync(string sha, bool interactive, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(HasLocalSource(sha, true))
        {
            return;
        }
        if(TryGetNegativeSource(sha, out var cachedReason))
        {
            throw new FileNotFoundException(cachedReason);
        }
        InflightFetch entry;
        lock(remoteFetches)
        {
            if(remoteFetches.TryGetValue(sha, out entry) && (!entry.Task.IsCompleted || entry.Task.IsCompletedSuccessfully))
            {
                // Preview waiters must not inherit the first caller's pre-network cancellation.
                entry.Waiters++;
            }
            else
            {
                entry = new InflightFetch { Waiters = 1 };
                entry.Task = FetchRemoteAndCacheAsync(sha, interactive, entry.Cts.Token);
                remoteFetches[sha] = entry;
            }
        }
        try
        {
            await entry.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            // The last waiter to leave removes the entry (only if it is still the one in the map)
            // and cancels the fetch's token source. It disposes that source only after the fetch
            // task finishes, so the token is not disposed while the fetch may still observe it.
            var last = false;
            lock(remoteFetches)
            {
                entry.Waiters--;
                if(entry.Waiters <= 0)
                {
                    if(remoteFetches.TryGetValue(sha, out var current) && ReferenceEquals(current, entry))
                    {
                        remoteFetches.Remove(sha);
                    }
                    last = true;
                }
            }
            if(last)
            {
                try { entry.Cts.Cancel(); } catch { }
                _ = entry.Task.ContinueWith(static (_, state) => ((CancellationTokenSource)state).Dispose(), entry.Cts, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
    }

    /// <summary>
    /// Accepts downloaded bytes that already hash to expectedSha. Otherwise, if they start with a
    /// dynamic-slot header, it decodes them and accepts the payload only if the decoded bytes hash
    /// correctly. A null payload paired with the decoder's status means the bytes were rejected.
    /// </summary>
    private static (byte[] Payload, OfficialDynamicSlotStatus Status, string CodecTag) VerifyOrDecodeDownloaded(byte[] downloaded, string expectedSha)
    {
        if(Sha256Matches(downloaded, expectedSha))
        {
            return (downloaded, OfficialDynamicSlotStatus.NotDynamicSlot, "");
        }
        if(OfficialDynamicSlotDecoder.IsDynamicSlotHeader(downloaded))
        {
            var decoded = OfficialDynamicSlotDecoder.Decode(downloaded);
            return decoded.Status == OfficialDynamicSlotStatus.Decoded
                && Sha256Matches(decoded.Payload, expectedSha)
                ? (decoded.Payload, OfficialDynamicSlotStatus.Decoded, decoded.CodecTag)
                : (null, decoded.Status, decoded.CodecTag);
        }
        return (null, OfficialDynamicSlotStatus.NotDynamicSlot, "");
    }

    /// <summary>
    /// Synchronous byte loader handed to ComponentSources. It reads local storage only and throws
    /// InvalidOperationException on a miss, so no caller blocks on the network;
    /// EnsureSourceAvailableAsync must therefore succeed before a decode needs the SHA.
    /// </summary>
    private static byte[] Read(string sha)
    {
        if(TryReadLocal(sha, out var localBytes))
        {
            return localBytes;
        }
        throw new InvalidOperationException("官服部件原件尚未就绪，禁止主线程同步等待网络：" + sha);
    }

    /// <summary>
    /// TryReadLocal can return pack or library bytes without verifying them, so the hash is checked
    /// again here. A mismatch throws InvalidDataException instead of returning false; only a
    /// missing copy or an empty sha returns false.
    /// </summary>
    internal static bool TryReadCachedPreview(string sha, out byte[] png)
    {
        png = null;
        if(string.IsNullOrEmpty(sha) || !TryReadLocal(sha, out var cached))
        {
            return false;
        }
        if(!Sha256Matches(cached, sha))
        {
            throw new InvalidDataException("官服预览原件校验失败：" + sha);
        }
        png = cached;
        return true;
    }

    /// <summary>
    /// Parts missing from the local cache are not downloaded: fetching them from the third-party game's
    /// servers (with a borrowed Referer) is not done by this code base, so a miss fails like a negative cache entry.
    /// </summary>
    private static Task<byte[]> FetchRemoteAndCacheAsync(string sha, bool interactive, CancellationToken cancellationToken)
        => Task.FromException<byte[]>(new FileNotFoundException("官服部件原件不在本地缓存：" + sha));

    /// <summary>
    /// Tries the local copy, then waits for EnsureSourceAvailableAsync and tries again. The final
    /// FetchRemoteAndCacheAsync step returns a faulted task, so reaching it ends with
    /// FileNotFoundException.
    /// </summary>
    internal static async Task<byte[]> ReadPreviewAsync(string sha, bool interactive = true, CancellationToken cancellationToken = default)
    {
        if(TryReadCachedPreview(sha, out var cached))
        {
            return cached;
        }
        await EnsureSourceAvailableAsync(sha, interactive, cancellationToken).ConfigureAwait(false);
        if(TryReadCachedPreview(sha, out cached))
        {
            return cached;
        }
        var bytes = await FetchRemoteAndCacheAsync(sha, interactive, cancellationToken).ConfigureAwait(false);
        if(!Sha256Matches(bytes, sha))
        {
            throw new InvalidDataException("官服预览原件校验失败：" + sha);
        }
        return bytes;
    }

    /// <summary>
    /// Main-thread variant that returns only an already cached, verified copy and otherwise throws
    /// instead of waiting.
    /// </summary>
    internal static byte[] ReadPreview(string sha)
    {
        if(TryReadCachedPreview(sha, out var cached))
        {
            return cached;
        }
        throw new InvalidOperationException("官服预览原件尚未缓存，禁止主线程同步等待网络：" + sha);
    }

    /// <summary>
    /// Stamps the account id, captures the generation, then loops over at most three attempts.
    /// Non-interactive calls pass through the throttle below; interactive ones skip it but still
    /// check for staleness. The throttle key exists only for non-interactive descriptor requests,
    /// not for source fetches or icon listings.
    /// </summary>
    private static async Task<AppearanceDescriptorResponseDto> Send(NetworkAutoload network, AppearanceDescriptorRequestDto input, bool interactive = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var accountId = ClientStore.Instance?.AccountId ?? throw new IOException("外观查询需要登录账号");
        input.Uid = accountId;
        var localGeneration = Volatile.Read(ref generation);
        var limitRegistration = interactive || !string.IsNullOrEmpty(input.FetchSourceSha) || input.ListIcons ? null : $"outfit:{input.Model}|{input.SelectionJson}";
        for(var attempt = 0;; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(!interactive)
            {
                await sendGate.WaitAsync(cancellationToken);
                try
                {
                    // Scans the one-second window oldest first. Expired sends are dropped. If a
                    // send for the same outfit key is already in the window, or fewer than 5 live
                    // sends remain, this call goes through without waiting. Otherwise it sleeps
                    // until the oldest send expires. Example: five sends that are 200 ms old make
                    // wait 800, so this call sleeps 800 ms while holding sendGate, and other
                    // throttled callers queue behind it.
                    while(sendTimes.TryPeek(out var previousSend))
                    {
                        var wait = 1000 - Stopwatch.GetElapsedTime(previousSend.Ticks).TotalMilliseconds;
                        if(wait <= 0)
                        {
                            sendTimes.Dequeue();
                            continue;
                        }
                        if(limitRegistration != null && sendTimes.Any(entry => entry.Key == limitRegistration))
                        {
                            break;
                        }
                        if(sendTimes.Count < 5)
                        {
                            break;
                        }
                        await Task.Delay((int)Math.Ceiling(wait), cancellationToken);
                    }
                    // Checked after the wait because the generation, connection or account may
                    // have changed while sleeping; any such change makes the request stale.
                    if(localGeneration != Volatile.Read(ref generation) || !network.IsOpen || ClientStore.Instance?.AccountId != accountId)
                    {
                        throw new IOException("外观请求已过期");
                    }
                    // A key already in the window is not added again, so repeats of one outfit
                    // within a second occupy a single one of the five slots.
                    if(limitRegistration != null && !sendTimes.Any(entry => entry.Key == limitRegistration))
                    {
                        sendTimes.Enqueue((limitRegistration, Stopwatch.GetTimestamp()));
                    }
                }
                finally
                {
                    sendGate.Release();
                }
            }
            else if(localGeneration != Volatile.Read(ref generation) || !network.IsOpen || ClientStore.Instance?.AccountId != accountId)  throw new IOException("外观请求已过期");
            Interlocked.Increment(ref networkRequestCount);
            var result = await network.SendRequestAsync<AppearanceDescriptorRequestDto, AppearanceDescriptorResponseDto>("appearance_descriptor_request", input, 30000).WaitAsync(cancellationToken);
            // Returns the reply as is when it is null, has no RetryAfterMs, or is the third reply.
            // Otherwise it waits RetryAfterMs clamped to 100–3000 ms and resends. Example: 50
            // waits 100 ms and 8000 waits 3000 ms.
            if(result == null || result.RetryAfterMs <= 0 || attempt >= 2)  return result;
            await Task.Delay(Math.Clamp(result.RetryAfterMs, 100, 3000), cancellationToken);
        }
    }

    /// <summary>
    /// Makes one server round trip for one slice. The DTO carries SerializeOutfitSelection output,
    /// which keeps zero and empty values, while the negative-cache key uses the normalized
    /// selection. A failed reply is memoized through RecordNegativeDescriptor; a missing reply is
    /// not.
    /// </summary>
    private static async Task<AppearanceDescriptorResponseDto> Request(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool actions, bool owner, bool tryOnPreview, bool interactive = false, CancellationToken cancellationToken = default)
    {
        var network = NetworkAutoload.Instance;
        if(network is null || !network.IsOpen)  throw new IOException("外观描述需要连接游戏服务端");
        var negKey = selectionKey(model, selection, context, action, direction, loop, actions, owner, tryOnPreview);
        if(TryGetNegativeDescriptor(negKey, out var negReason))
        {
            throw new InvalidDataException(negReason);
        }
        var clock = Stopwatch.StartNew();
        var result = await Send(network, new AppearanceDescriptorRequestDto
        {
            Model = model, SelectionJson = SerializeOutfitSelection(selection), Context = context,
            Action = action, Direction = direction, Loop = loop, ListActions = actions,
            GarmentScope = ClientConfig.GetGarmentViewScope(), MountScope = ClientConfig.GetMountViewScope(),
            IsOwner = owner, TryOnPreview = tryOnPreview
        }, interactive, cancellationToken);
        GameLog.I($"[ComponentRuntime] request_ms={clock.Elapsed.TotalMilliseconds:F2} actions={actions} success={result?.Success}");
        if(result == null || !result.Success)
        {
            var failureReason = result?.Reason ?? "服务端外观描述没有返回";
            if(result != null)
            {
                RecordNegativeDescriptor(negKey, failureReason, result.RetryAfterMs);
            }
            throw new InvalidDataException(failureReason);
        }
        return result;
    }

    /// <summary>
    /// Deduplicates concurrent requests for the same selectionKey. The shared task runs with
    /// CancellationToken.None and uses the first caller's interactive flag, and each caller waits
    /// with its own token.
    /// </summary>
    private static async Task<AppearanceDescriptorResponseDto> SharedRequest(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool actions, bool owner, bool tryOnPreview, bool interactive = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = selectionKey(model, selection, context, action, direction, loop, actions, owner, tryOnPreview);
        if(TryGetNegativeDescriptor(key, out var negReason))
        {
            throw new InvalidDataException(negReason);
        }
        Task<AppearanceDescriptorResponseDto> task;
        lock(RequestGate)
        {
            if(!requests.TryGetValue(key, out task))
            {
                // 共享请求会离开调用方的 await 边界；必须持有选择的独立副本。
                var ownedSelection = new Dictionary<string, string>(selection, StringComparer.Ordinal);
                task = Request(model, ownedSelection, context, action, direction, loop, actions, owner, tryOnPreview, interactive, CancellationToken.None);
                requests[key] = task;
                // Removal is by reference, so a newer task stored under the same key after
                // ClearDescriptions is kept. Faulted tasks are removed too, so the next call after
                // a failure starts a fresh request unless the negative cache answers first.
                _ = task.ContinueWith(completed =>
                {
                    lock(RequestGate)
                    {
                        if(requests.TryGetValue(key, out var current) && ReferenceEquals(current, completed))
                        {
                            requests.Remove(key);
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        return await task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Bundle variant of Request. It refuses to run while reconnecting and takes the action,
    /// direction and loop of the first slice for the top-level fields, so bundleItems must be
    /// non-empty. It does not memoize failures.
    /// </summary>
    private static async Task<AppearanceDescriptorResponseDto> RequestBundle(string model, IReadOnlyDictionary<string, string> selection, string context, AppearanceBundleSliceDto[] bundleItems, bool owner, bool tryOnPreview, bool interactive = false, CancellationToken cancellationToken = default)
    {
        var network = NetworkAutoload.Instance;
        if(network is null || !network.IsOpen || network.IsReconnecting)  throw new IOException("外观描述需要已鉴权的游戏服务端连接");
        var clock = Stopwatch.StartNew();
        var result = await Send(network, new AppearanceDescriptorRequestDto {
            Model = model, SelectionJson = SerializeOutfitSelection(selection), Context = context,
            Action = bundleItems[0].Action, Direction = bundleItems[0].Direction, Loop = bundleItems[0].Loop,
            BundleItems = bundleItems,
            GarmentScope = ClientConfig.GetGarmentViewScope(), MountScope = ClientConfig.GetMountViewScope(),
            IsOwner = owner, TryOnPreview = tryOnPreview
        }, interactive, cancellationToken);
        GameLog.I($"[ComponentRuntime] bundle_request_ms={clock.Elapsed.TotalMilliseconds:F2} count={bundleItems.Length} success={result?.Success}");
        if(result is not { Success: true })  throw new InvalidDataException(result?.Reason ?? "服务端批量外观描述没有返回");
        return result;
    }
    /// <summary>
    /// Memory-only lookup using the same key as ActionsAsync, with a null selection treated as
    /// empty. A cached empty or null list reports false.
    /// </summary>
    internal static bool TryGetCachedActions(string model, IReadOnlyDictionary<string, string> selection, string context, bool owner, bool tryOnPreview, out OfficialWardrobeLibrary.ActionChoice[] actions)
    {
        if(string.IsNullOrWhiteSpace(model))
        {
            actions = Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
            return false;
        }
        var key = selectionKey(model, selection ?? new Dictionary<string, string>(), context, "stand", 0, true, true, owner, tryOnPreview);
        lock (CacheGate)
        {
            if (actionChoices.TryGetValue(key, out actions))
            {
                return actions is { Length: > 0 };
            }
        }

        actions = Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
        return false;
    }
    /// <summary>
    /// Memory-only descriptor lookup. It also bumps the LRU stamp and re-registers the descriptor's
    /// sources, so TryReadLocal can locate their packs right after a hit.
    /// </summary>
    internal static bool TryGetCachedDescriptor(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool owner, bool tryOnPreview, out System.Text.Json.JsonElement descriptor)
    {
        if(string.IsNullOrWhiteSpace(model))
        {
            descriptor = default;
            return false;
        }
        var key = selectionKey(model, selection ?? new Dictionary<string, string>(), context, action, direction, loop, false, owner, tryOnPreview);
        var hit = false;
        descriptor = default;
        lock (CacheGate)
        {
            if(descriptions.TryGetValue(key, out var cached))
            {
                descriptions[key] = (cached.Value, ++used, cached.Bytes);
                descriptor = cached.Value;
                hit = true;
            }
        }
        if(!hit || descriptor.ValueKind != JsonValueKind.Object)
        {
            descriptor = default;
            return false;
        }
        foreach(var source in descriptor.GetProperty("Sources").EnumerateArray())
        {
            RegisterSource(source);
        }
        return true;
    }
    /// <summary>
    /// Resolves the action list from memory, then disk, then a shared request with actions=true.
    /// Disk hits are not checked against the generation. A server reply is cached only if the
    /// generation is unchanged, but a stale reply is still returned.
    /// </summary>
    public static async Task<OfficialWardrobeLibrary.ActionChoice[]> ActionsAsync(string model, IReadOnlyDictionary<string, string> selection, string context, bool owner = true, bool tryOnPreview = false, bool interactive = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = selectionKey(model, selection, context, "stand", 0, true, true, owner, tryOnPreview);
        JsonElement value;
        lock (CacheGate)
        {
            if (actionChoices.TryGetValue(key, out var memoryActions))
            {
                return memoryActions;
            }
        }

        var requestedGeneration = Volatile.Read(ref generation);
        if(TryReadJsonDisk("actions", key, out value))
        {
            var cachedActions = JsonSerializer.Deserialize<OfficialWardrobeLibrary.ActionChoice[]>(value.GetRawText());
            lock (CacheGate)
            {
                actionChoices[key] = cachedActions;
            }
            return cachedActions;
        }
        var description = await SharedRequest(model, selection, context, "stand", 0, true, true, owner, tryOnPreview, interactive, cancellationToken);
        value = description.Actions;
        var actions = JsonSerializer.Deserialize<OfficialWardrobeLibrary.ActionChoice[]>(value.GetRawText());
        // 旧连接的动作请求可能晚到；不允许它写入新装扮/新连接的权威查询缓存。
        if(requestedGeneration == Volatile.Read(ref generation))
        {
            lock (CacheGate)
            {
                actionChoices[key] = actions;
            }
            WriteJsonDisk("actions", key, description.Actions);
            // The actions reply also carries the stand/0/loop descriptor. It is stored under the
            // matching actions=false key, in memory only when absent but on disk always, so a
            // later DescribeAsync for that slice needs no round trip.
            value = description.Descriptor;
            if(value.ValueKind == JsonValueKind.Object)
            {
                if(!HasTransientUnavailableParts(description.Descriptor))
                {
                    var full = selectionKey(model, selection, context, "stand", 0, true, false, owner, tryOnPreview);
                    bool memoryDescriptionMissing;
                    lock (CacheGate)
                    {
                        memoryDescriptionMissing = !descriptions.ContainsKey(full);
                    }

                    if (memoryDescriptionMissing)
                    {
                        RememberDescriptionInMemory(full, description.Descriptor);
                    }
                    WriteJsonDisk("desc", full, description.Descriptor);
                }
                foreach(var source in value.GetProperty("Sources").EnumerateArray())
                {
                    RegisterSource(source);
                }
            }
        }
        return actions;
    }

    /// <summary>
    /// Embeds the generation and both scopes, so entries from before a reset or scope change cannot
    /// match current lookups.
    /// </summary>
    private static string TryOnControlsCacheKey(string model, string normalizedSelection, string context, int garmentScope, int mountScope, int gen)
    {
        return $"{model}|{context}|{garmentScope}|{mountScope}|{gen}|{normalizedSelection}";
    }

    /// <summary>
    /// Returns fresh copies of DyeSegments, DunhuangPresets and Selection. Actions,
    /// MountAccessoryStyles, WeaponStyles and WeaponStyleItems are the cached arrays themselves, so
    /// callers must not modify those.
    /// </summary>
    private static (OfficialWardrobeLibrary.ActionChoice[] Actions, int[] DyeSegments, int MountSaturationMax, Dictionary<string, OfficialDunhuangPresetDto> DunhuangPresets, OfficialMountAccessoryStyleDto[] MountAccessoryStyles, int WeaponSaturationMax, OfficialWeaponStyleDto[] WeaponStyles, (string[] WeaponStyleItems, Dictionary<string, string> Selection, bool IsWarRide) WeaponSelection) CloneControlsResult(CachedTryOnControls entry)
    {
        return (
            entry.Actions,
            entry.DyeSegments != null ? (int[])entry.DyeSegments.Clone() : Array.Empty<int>(),
            entry.MountSaturationMax,
            entry.DunhuangPresets != null ? new Dictionary<string, OfficialDunhuangPresetDto>(entry.DunhuangPresets, StringComparer.Ordinal) : new Dictionary<string, OfficialDunhuangPresetDto>(StringComparer.Ordinal),
            entry.MountAccessoryStyles ?? Array.Empty<OfficialMountAccessoryStyleDto>(),
            entry.WeaponSaturationMax,
            entry.WeaponStyles ?? Array.Empty<OfficialWeaponStyleDto>(),
            (entry.WeaponStyleItems ?? Array.Empty<string>(),
             entry.Selection != null ? new Dictionary<string, string>(entry.Selection, StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal),
             entry.IsWarRide)
        );
    }

    /// <summary>
    /// Stamps and stores the entry, then evicts exactly one least-recently-used entry when the
    /// count passes 256. The scan is linear in the cache size.
    /// </summary>
    private static void StoreTryOnControlsCache(string key, CachedTryOnControls entry)
    {
        lock (CacheGate)
        {
            entry.Used = ++used;
            tryOnControls[key] = entry;
            if (tryOnControls.Count > TryOnControlsCacheLimit)
            {
                var oldest = tryOnControls.OrderBy(pair => pair.Value.Used).First();
                tryOnControls.Remove(oldest.Key);
            }
        }
    }

    /// <summary>
    /// Always asks the server as owner with tryOnPreview, for the stand slice with actions, and
    /// cache hits return clones. The reply is cached under the requested selection and, when the
    /// server normalized it differently, under the returned selection too, so a follow-up call with
    /// the server's selection is also a hit.
    /// </summary>
    public static async Task<(OfficialWardrobeLibrary.ActionChoice[] Actions, int[] DyeSegments, int MountSaturationMax, Dictionary<string, OfficialDunhuangPresetDto> DunhuangPresets, OfficialMountAccessoryStyleDto[] MountAccessoryStyles, int WeaponSaturationMax, OfficialWeaponStyleDto[] WeaponStyles, (string[] WeaponStyleItems, Dictionary<string, string> Selection, bool IsWarRide) WeaponSelection)> TryOnControlsAsync(string model, IReadOnlyDictionary<string, string> selection, string context, bool interactive = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var requestedGeneration = Volatile.Read(ref generation);
        var garmentScope = ClientConfig.GetGarmentViewScope();
        var mountScope = ClientConfig.GetMountViewScope();
        var normSel = NormalizeSelectionJson(selection);
        var cacheKey = TryOnControlsCacheKey(model, normSel, context, garmentScope, mountScope, requestedGeneration);
        lock (CacheGate)
        {
            if(tryOnControls.TryGetValue(cacheKey, out var cached))
            {
                cached.Used = ++used;
                return CloneControlsResult(cached);
            }
        }
        var description = await SharedRequest(model, selection, context, "stand", 0, true, true, true, true, interactive, cancellationToken);
        var actions = JsonSerializer.Deserialize<OfficialWardrobeLibrary.ActionChoice[]>(description.Actions.GetRawText()) ?? Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
        // Flattens every dye control into one array: the garment segments, one mount body value,
        // one 0/1 per mount accessory style (1 when it has hues), and one 0/1 per weapon dye part.
        // Example: garment [3,2], mount 4, accessory hue counts [2,0] and weapon parts
        // [true,false] give [3,2,4,1,0,1,0].
        var dyeSegments = description.GarmentDyeSegments
            .Append(description.MountBodyDyeSegments)
            .Concat(description.MountAccessoryStyles.Select(style => style.Hues.Length > 0 ? 1 : 0))
            .Concat(description.WeaponDyeParts.Select(enabled => enabled ? 1 : 0))
            .ToArray();
        var dunhuangPresets = description.DunhuangPresets != null
            ? new Dictionary<string, OfficialDunhuangPresetDto>(description.DunhuangPresets, StringComparer.Ordinal)
            : new Dictionary<string, OfficialDunhuangPresetDto>(StringComparer.Ordinal);
        var selectionOut = JsonSerializer.Deserialize<Dictionary<string, string>>(description.SelectionJson) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var entry = new CachedTryOnControls
        {
            Actions = actions,
            DyeSegments = dyeSegments,
            MountSaturationMax = description.MountBodyDyeSaturationMax,
            DunhuangPresets = dunhuangPresets,
            MountAccessoryStyles = description.MountAccessoryStyles ?? Array.Empty<OfficialMountAccessoryStyleDto>(),
            WeaponSaturationMax = description.WeaponDyeSaturationMax,
            WeaponStyles = description.WeaponStyles ?? Array.Empty<OfficialWeaponStyleDto>(),
            WeaponStyleItems = description.WeaponStyleItems ?? Array.Empty<string>(),
            Selection = selectionOut,
            IsWarRide = description.IsWarRide
        };
        if(requestedGeneration == Volatile.Read(ref generation))
        {
            StoreTryOnControlsCache(cacheKey, entry);
            var outSel = NormalizeSelectionJson(selectionOut);
            if (outSel != normSel)
            {
                StoreTryOnControlsCache(TryOnControlsCacheKey(model, outSel, context, garmentScope, mountScope, requestedGeneration), entry);
            }
        }
        return CloneControlsResult(entry);
    }

    /// <summary>官方改装/换装：发送当前选择和用户点击的槽位，返回服务端执行规则后的新选择。</summary>
    public static Task<Dictionary<string, string>> ChangeSelectionAsync(string model, IReadOnlyDictionary<string, string> selection, string item)
        => ChangeSelectionAsync(model, selection, item, false, CancellationToken.None);

    /// <summary>
    /// Sends only the model, selection and clicked item. The server applies its rules and returns
    /// the new selection, and nothing from this reply is cached.
    /// </summary>
    public static async Task<Dictionary<string, string>> ChangeSelectionAsync(string model, IReadOnlyDictionary<string, string> selection, string item, bool interactive, CancellationToken cancellationToken)
    {
        var network = NetworkAutoload.Instance;
        if(network is null || !network.IsOpen)  throw new IOException("换装需要连接游戏服务端");
        var result = await Send(network, new AppearanceDescriptorRequestDto { Model = model, SelectionJson = SerializeOutfitSelection(selection), ChangedItem = item }, interactive, cancellationToken);
        if(result is not { Success: true })
        {
            throw new InvalidDataException(result?.Reason ?? "官服换装方案未返回");
        }
        return JsonSerializer.Deserialize<Dictionary<string, string>>(result.SelectionJson);
    }

    /// <summary>
    /// Applies a cached icon catalog for the character. Each item found in it gets its PreviewSha
    /// from RegisterSource, and items absent from the catalog keep their current value.
    /// </summary>
    internal static bool TryApplyCachedIcons(OfficialWardrobeLibrary library)
    {
        if(library?.Data == null || string.IsNullOrEmpty(library.Data.Character))
        {
            return false;
        }
        JsonElement catalog;
        lock (CacheGate)
        {
            if(!iconCatalogs.TryGetValue(library.Data.Character, out catalog))
            {
                return false;
            }
        }

        foreach(var item in library.Data.Items)
        {
            if(catalog.TryGetProperty(item.Id, out var source))
            {
                item.PreviewSha = RegisterSource(source);
            }
        }
        return true;
    }
    /// <summary>官服图鉴：首次打开时一次性加载整套封面索引，后续切换/筛选只查索引。</summary>
    public static async Task<bool> LoadIconsAsync(OfficialWardrobeLibrary library, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without an open connection this returns false before starting any request. Concurrent
        // loads for one character share one catalog task, and a non-object catalog yields false.
        if(library?.Data == null || string.IsNullOrEmpty(library.Data.Character))  return false;
        if(TryApplyCachedIcons(library))  return true;
        var character = library.Data.Character;
        var requestedGeneration = Volatile.Read(ref generation);
        Task<JsonElement> task;
        lock(RequestGate)
        {
            if(!iconRequests.TryGetValue(character, out task))
            {
                var network = NetworkAutoload.Instance;
                if(network is null || !network.IsOpen)  return false;
                task = FetchIconCatalogAsync(network, character, requestedGeneration);
                iconRequests[character] = task;
                _ = task.ContinueWith(completed =>
                {
                    lock(RequestGate)
                    {
                        if(iconRequests.TryGetValue(character, out var current) && ReferenceEquals(current, completed))
                        {
                            iconRequests.Remove(character);
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        var icons = await task.WaitAsync(cancellationToken);
        if(icons.ValueKind != System.Text.Json.JsonValueKind.Object)  return false;
        foreach (var item in library.Data.Items)
        {
            if(icons.TryGetProperty(item.Id, out var source))  item.PreviewSha = RegisterSource(source);
        }
        return true;
    }

    /// <summary>
    /// Sent as interactive, so the catalog request skips the throttle. The cloned element outlives
    /// the reply and is cached only if the generation is unchanged, though it is returned either
    /// way.
    /// </summary>
    private static async Task<JsonElement> FetchIconCatalogAsync(NetworkAutoload network, string character, int requestedGeneration)
    {
        var result = await Send(network, new AppearanceDescriptorRequestDto { Model = character, ListIcons = true }, true);
        if(result is not { Success: true })  throw new InvalidDataException(result?.Reason ?? "官服封面索引未返回");
        var value = result.Icons.Clone();
        if(requestedGeneration == Volatile.Read(ref generation))
        {
            lock (CacheGate)
            {
                iconCatalogs[character] = value;
            }
        }
        return value;
    }


    /// <summary>
    /// Describes the slice, prepares every source it lists, and builds the playback over the
    /// current sources. Both awaits share the caller's token.
    /// </summary>
    public static async Task<WasReader.ComponentPlayback> LoadAsync(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, WasReader.ComponentPlayback previous = null, bool owner = true, bool tryOnPreview = false, bool interactive = false, CancellationToken cancellationToken = default)
    {
        var descriptor = await DescribeAsync(model, selection, context, action, direction, loop, owner, tryOnPreview, interactive, cancellationToken);
        var prepared = await PrepareSourcesAsync(descriptor, interactive, cancellationToken);
        return new WasReader.ComponentPlayback(descriptor, sources, previous, prepared);
    }
    public static Task<Dictionary<string, WasReader.SpriteClip>> PrepareSourcesAsync(JsonElement descriptor)
    {
        return PrepareSourcesAsync(descriptor, false, CancellationToken.None);
    }

    /// <summary>
    /// Collects each distinct non-empty source Id of the descriptor; a descriptor without Sources
    /// throws KeyNotFoundException here.
    /// </summary>
    public static Task<Dictionary<string, WasReader.SpriteClip>> PrepareSourcesAsync(JsonElement descriptor, bool interactive, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // 防止同一 SHA 并发解码两次。
        var shaList = descriptor.GetProperty("Sources").EnumerateArray()
            .Select(source => source.GetProperty("Id").GetString())
            .Where(sha => !string.IsNullOrEmpty(sha))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return PrepareSourcesByShaAsync(shaList, interactive, cancellationToken);
    }

    /// <summary>准备已经由权威快照选出的源；边下载和边解码，避免大批量外观整批完成后才解码。</summary>
    internal static async Task<Dictionary<string, WasReader.SpriteClip>> PrepareSourcesByShaAsync(IEnumerable<string> rawShas, bool interactive, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var shas = (rawShas ?? Array.Empty<string>())
            .Where(sha => !string.IsNullOrEmpty(sha))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var prepared = new Dictionary<string, WasReader.SpriteClip>(shas.Length, StringComparer.Ordinal);
        if(shas.Length == 0)
        {
            return prepared;
        }

        // sources is captured once, so a concurrent cache-root switch cannot mix instances within
        // one call. With a synchronization context, each SHA runs fetch-then-decode on its own,
        // and decodes are bounded by prepareDecodeConcurrency. Results merge only after all have
        // finished, and any single failure faults the whole call.
        var currentSources = sources;
        var componentCacheDir = ComponentCacheDirectory;
        if(SynchronizationContext.Current != null)
        {
            // Godot 主线程：下载/解压保留有界背景流水线；字典只在主线程合入。
            var pipelined = await Task.WhenAll(shas.Select(sha =>
                PrepareOnePipelinedAsync(currentSources, componentCacheDir, sha, interactive, true, cancellationToken)).ToArray());
            foreach (var (pipelinedSha, source) in pipelined)
            {
                prepared[pipelinedSha] = source;
            }
            currentSources.Trim();
            return prepared;
        }
        // 非 Godot 线程（测试等）：先并行获取，再串行解码，保留现有语义与错误传播。
        await Task.WhenAll(shas.Select(sha => EnsureSourceAvailableAsync(sha, interactive, cancellationToken)));
        foreach(var sha in shas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            prepared[sha] = await PrepareDecodedSharedAsync(currentSources, componentCacheDir, sha, interactive, false, cancellationToken);
        }
        // 解码完成后统一回收临时缓冲。
        await noSyncContextPrepareGate.WaitAsync(cancellationToken);
        try { currentSources.Trim(); } finally { noSyncContextPrepareGate.Release(); }
        return prepared;
    }

    /// <summary>Godot 路径的流水线单件：磁盘/网络 → 解码（共享门 + 单次飞行）。</summary>
    private static async Task<(string Sha, WasReader.SpriteClip Source)> PrepareOnePipelinedAsync(
        WasReader.ComponentSources currentSources, string componentCacheDir, string sha,
        bool interactive, bool hasSyncContext, CancellationToken cancellationToken)
    {
        // 单包失败按现有路径自行抛出，不影响其它包的并行准备。
        await EnsureSourceAvailableAsync(sha, interactive, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return (sha, await PrepareDecodedSharedAsync(currentSources, componentCacheDir, sha, interactive, hasSyncContext, cancellationToken));
    }

    /// <summary>同一包的并发准备只共享一次磁盘命中、解码与转换，避免预热/试换/普通换装互相反复解码。</summary>
    private static async Task<WasReader.SpriteClip> PrepareDecodedSharedAsync(WasReader.ComponentSources currentSources, string componentCacheDir, string sha, bool interactive, bool hasSyncContext, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // 每个 WardrobeTryOn 都有独立 ComponentSources；键必须同时包含容器实例与 SHA。
        var key = (currentSources, sha);
        Task<WasReader.SpriteClip> task;
        lock(RequestGate)
        {
            if(!preparingSources.TryGetValue(key, out task))
            {
                // The shared decode runs without a token, so one caller cancelling does not abort
                // it for the others; each caller's token only ends its own wait.
                task = PrepareDecodedCoreAsync(currentSources, componentCacheDir, sha, interactive, hasSyncContext);
                preparingSources[key] = task;
                _ = task.ContinueWith(completed =>
                {
                    lock(RequestGate)
                    {
                        if(preparingSources.TryGetValue(key, out var current) && ReferenceEquals(current, completed))
                        {
                            preparingSources.Remove(key);
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        return await task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Takes the gate for its path, then decodes. On corruption-style errors it deletes the raw and
    /// component cache copies, makes sure the bytes are available again, and retries exactly once
    /// while still holding the gate. A second failure propagates.
    /// </summary>
    private static async Task<WasReader.SpriteClip> PrepareDecodedCoreAsync(WasReader.ComponentSources currentSources, string componentCacheDir, string sha, bool interactive, bool hasSyncContext)
    {
        var gate = hasSyncContext ? prepareDecodeConcurrency : noSyncContextPrepareGate;
        await gate.WaitAsync();
        try
        {
            return await currentSources.PrepareAsync(sha);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or EndOfStreamException)
        {
            // 坏缓存必须先清除原始缓存与部件缓存，再重新获取并重建。
            GameLog.W($"[ComponentRuntime] corrupt_source_rebuild sha={sha} reason={exception.Message}");
            TryDeleteCorruptRawCache(sha);
            OfficialComponentSourceCache.DeleteIfExists(componentCacheDir, sha);
            await EnsureSourceAvailableAsync(sha, interactive);
            return await currentSources.PrepareAsync(sha);
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Looks in memory, then on disk, then makes a shared server request. Only the server path
    /// checks the generation, throwing IOException when it changed during the wait, and transient
    /// descriptors come back uncached. Sources are registered on every path. The log line requires
    /// Id, Nodes and Sources, so a descriptor lacking any of them throws there.
    /// </summary>
    public static async Task<JsonElement> DescribeAsync(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool owner = true, bool tryOnPreview = false, bool interactive = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var key = selectionKey(model, selection, context, action, direction, loop, false, owner, tryOnPreview);
        var storeGeneration = Volatile.Read(ref generation);
        JsonElement descriptor;
        var hit = false;
        lock (CacheGate)
        {
            if(descriptions.TryGetValue(key, out var memoryDescription))
            {
                descriptions[key] = (memoryDescription.Value, ++used, memoryDescription.Bytes);
                descriptor = memoryDescription.Value;
                hit = true;
            }
            else
            {
                descriptor = default;
            }
        }

        if(!hit)
        {
            if(TryReadJsonDisk("desc", key, out var diskDescription))
            {
                descriptor = diskDescription;
                RememberDescriptionInMemory(key, descriptor);
            }
            else
            {
                var response = await SharedRequest(model, selection, context, action, direction, loop, false, owner, tryOnPreview, interactive, cancellationToken);
                // 断线重连后，旧连接计算出的描述不能当作新连接的权威描述。
                if(Volatile.Read(ref generation) != storeGeneration)
                {
                    throw new IOException("连接变化，当前外观描述请求已过期");
                }
                descriptor = response.Descriptor;
                if(!HasTransientUnavailableParts(descriptor))
                {
                    RememberDescriptionInMemory(key, descriptor);
                    WriteJsonDisk("desc", key, descriptor);
                }
            }
        }
        foreach(var source in descriptor.GetProperty("Sources").EnumerateArray())
        {
            RegisterSource(source);
        }
        GameLog.I($"[ComponentRuntime] descriptor={descriptor.GetProperty("Id").GetString()} nodes={descriptor.GetProperty("Nodes").GetArrayLength()} sources={descriptor.GetProperty("Sources").GetArrayLength()}");
        return descriptor;
    }

    /// <summary>一次发送批量切片只返回结果，并把每条描述缓存在原切片的精确 key 下。</summary>
    public static async Task<Dictionary<(string Action, int Direction, bool Loop), JsonElement>> DescribeBundleAsync(
        string model,
        IReadOnlyDictionary<string, string> selection,
        string context,
        IEnumerable<(string Action, int Direction, bool Loop)> slices,
        bool owner = true,
        bool tryOnPreview = false,
        bool interactive = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Duplicates are dropped first, so each slice counts once when deciding between no
        // request, DescribeAsync and a bundle.
        var unique = slices.Distinct().ToArray();
        var results = new Dictionary<(string Action, int Direction, bool Loop), JsonElement>(unique.Length);
        if (unique.Length == 0) return results;

        // 每次网络请求都重新核对 generation；断线/重新连接强制替换新连接也不能串用旧连接。
        var requestedGeneration = Volatile.Read(ref generation);
        var uncachedSlices = new List<(string Action, int Direction, bool Loop)>();
        foreach (var (action, direction, loop) in unique)
        {
            var key = selectionKey(model, selection, context, action, direction, loop, false, owner, tryOnPreview);
            var hit = false;
            JsonElement descriptor;
            lock (CacheGate)
            {
                if (descriptions.TryGetValue(key, out var cached))
                {
                    descriptions[key] = (cached.Value, ++used, cached.Bytes);
                    descriptor = cached.Value;
                    hit = true;
                }
                else
                {
                    descriptor = default;
                }
            }
            if (hit)
            {
                foreach (var source in descriptor.GetProperty("Sources").EnumerateArray()) RegisterSource(source);
                results[(action, direction, loop)] = descriptor;
            }
            else if (TryReadJsonDisk("desc", key, out descriptor))
            {
                RememberDescriptionInMemory(key, descriptor);
                foreach (var source in descriptor.GetProperty("Sources").EnumerateArray()) RegisterSource(source);
                results[(action, direction, loop)] = descriptor;
            }
            else uncachedSlices.Add((action, direction, loop));
        }
        if (uncachedSlices.Count == 0) return results;
        // A single uncached slice goes through DescribeAsync, which shares in-flight work with
        // plain describe calls.
        if (uncachedSlices.Count == 1)
        {
            var (action, direction, loop) = uncachedSlices[0];
            results[(action, direction, loop)] = await DescribeAsync(model, selection, context, action, direction, loop, owner, tryOnPreview, interactive, cancellationToken);
            return results;
        }

        // Sorting by action (ordinal), then direction, then loop with false first makes the shared
        // key independent of the order in which callers listed the slices. Example key:
        // g3|bundle|<key with empty action>|walk:0:True,walk:2:True.
        uncachedSlices.Sort((a, b) =>
        {
            var order = string.CompareOrdinal(a.Action, b.Action);
            return order != 0 ? order : a.Direction.CompareTo(b.Direction) is var byDirection && byDirection != 0 ? byDirection : a.Loop.CompareTo(b.Loop);
        });
        var bundleItems = uncachedSlices.Select(s => new AppearanceBundleSliceDto(s.Action, s.Direction, s.Loop)).ToArray();
        var sharedKey = $"g{requestedGeneration}|bundle|{selectionKey(model, selection, context, "", 0, false, false, owner, tryOnPreview)}|{string.Join(",", uncachedSlices.Select(s => $"{s.Action}:{s.Direction}:{s.Loop}"))}";
        Task<AppearanceDescriptorResponseDto> task;
        lock(RequestGate)
        {
            // Checked inside RequestGate before joining or starting a request, so no bundle is
            // started under a generation that has already been replaced.
            if(requestedGeneration != Volatile.Read(ref generation))  throw new IOException("连接变化，当前外观描述请求已过期");
            if(!bundleRequests.TryGetValue(sharedKey, out task))
            {
                var ownedSelection = new Dictionary<string, string>(selection, StringComparer.Ordinal);
                task = RequestBundle(model, ownedSelection, context, bundleItems, owner, tryOnPreview, interactive, CancellationToken.None);
                bundleRequests[sharedKey] = task;
                _ = task.ContinueWith(completed =>
                {
                    lock(RequestGate)
                    {
                        if(bundleRequests.TryGetValue(sharedKey, out var current) && ReferenceEquals(current, completed))
                            bundleRequests.Remove(sharedKey);
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        var result = await task.WaitAsync(cancellationToken);
        // 服务端响应可能迟于断线重连；只有同一连接仍有效时才把属于当时连接的延迟结果登记到缓存。
        if(requestedGeneration != Volatile.Read(ref generation))  throw new IOException("连接变化，当前外观描述请求已过期");
        if(result.BundleDescriptors == null || result.BundleDescriptors.Length == 0) throw new InvalidDataException("服务端未返回批量外观描述列表");
        // Results are keyed by the entries the server returns. A slice the server omits is absent
        // from the dictionary, and entries with transient parts are returned but not cached.
        foreach(var entry in result.BundleDescriptors)
        {
            if(!HasTransientUnavailableParts(entry.Descriptor))
            {
                var key = selectionKey(model, selection, context, entry.Action, entry.Direction, entry.Loop, false, owner, tryOnPreview);
                RememberDescriptionInMemory(key, entry.Descriptor);
                WriteJsonDisk("desc", key, entry.Descriptor);
            }
            foreach (var source in entry.Descriptor.GetProperty("Sources").EnumerateArray()) RegisterSource(source);
            results[(entry.Action, entry.Direction, entry.Loop)] = entry.Descriptor;
        }
        return results;
    }

    /// <summary>
    /// Shared fetch state. Waiters is only changed under the remoteFetches lock, Task is the single
    /// fetch, and Cts is cancelled and disposed by the last waiter to leave.
    /// </summary>
    private sealed class InflightFetch
    {
        public int Waiters;
        public Task<byte[]> Task;
        public readonly CancellationTokenSource Cts = new();
    }

    /// <summary>
    /// Per-character preheat bookkeeping guarded by SavedOutfitGate. The version counts starts, the
    /// token source belongs to the current run, and the task is what callers await. The signature
    /// lets an identical start reuse the run, and the callbacks are that run's subscribers.
    /// </summary>
    private static readonly Dictionary<long, int> savedOutfitVersions = [];
    private static readonly Dictionary<long, System.Threading.CancellationTokenSource> savedOutfitCts = [];
    private static readonly Dictionary<long, Task> savedOutfitTasks = [];
    private static readonly Dictionary<long, string> savedOutfitSignatures = [];
    private static readonly Dictionary<long, List<(Action<string, int, int> Progress, Action<Exception> Failed)>> savedOutfitCallbacks = [];
    /// <summary>返回角色正在进行的开局外观预热/保存任务，供部件界面等待刚保下来的快照可见。</summary>
    public static Task GetSavedOutfitDownloadTask(long characterId)
    {
        lock (SavedOutfitGate)
        {
            // 无角色/无任务时必须返回已完成任务，不能 null 卡界面。
            return savedOutfitTasks.TryGetValue(characterId, out var task) ? task : Task.CompletedTask;
        }
    }

    /// <summary>保存外观成功后后台预构建权威描述+资源，不影响当前角色展示。</summary>
    public static Task StartSavedOutfitDownload(long characterId, string model, IReadOnlyDictionary<string, string> selection, Action<string, int, int> progress = null, Action<Exception> completed = null)
    {
        // Snapshots the selection, so later edits by the caller do not change what is warmed. The
        // signature includes the generation, so the same outfit after a reconnect starts a new
        // run.
        var snapshot = new Dictionary<string, string>(selection ?? new Dictionary<string, string>(StringComparer.Ordinal), StringComparer.Ordinal);
        var signature = $"{Volatile.Read(ref generation)}|{model}|{NormalizeSelectionJson(snapshot)}";
        CancellationTokenSource previous = null;
        CancellationTokenSource cts;
        int version;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (SavedOutfitGate)
        {
            // An unfinished run with the same signature is reused and only gains the new
            // subscribers; anything else starts a new run.
            if (savedOutfitTasks.TryGetValue(characterId, out var active) && !active.IsCompleted
                && savedOutfitSignatures.TryGetValue(characterId, out var activeSignature) && activeSignature == signature)
            {
                // 相同已保存状态复用进行中的任务；只有有进度/失败订阅时才交给已有任务通知。
                if(progress != null || completed != null)
                {
                    if (!savedOutfitCallbacks.TryGetValue(characterId, out var callbacks))
                    {
                        savedOutfitCallbacks[characterId] = callbacks = [];
                    }
                    callbacks.Add((progress, completed));
                }
                return active;
            }
            // A new run bumps the version, installs a new token source and replaces the callback
            // list, so subscribers of the superseded run stop receiving reports. The old token is
            // cancelled after leaving the lock.
            version = savedOutfitVersions.TryGetValue(characterId, out var previousVersion) ? previousVersion + 1 : 1;
            savedOutfitVersions[characterId] = version;
            savedOutfitCts.TryGetValue(characterId, out previous);
            cts = new CancellationTokenSource();
            savedOutfitCts[characterId] = cts;
            savedOutfitSignatures[characterId] = signature;
            var registered = new List<(Action<string, int, int> Progress, Action<Exception> Failed)>();
            if (progress != null || completed != null)
            {
                registered.Add((progress, completed));
            }
            savedOutfitCallbacks[characterId] = registered;

            savedOutfitTasks[characterId] = completion.Task;
        }

        if (previous != null)
        {
            // Cancelling a token source that the old run has already disposed throws
            // ObjectDisposedException, which this catch absorbs.
            try { previous.Cancel(); } catch { }
        }

        _ = RunSavedOutfitDownload();
        // The returned task always completes successfully, whether the run finished, failed or was
        // cancelled; failures reach only the Failed callbacks.
        return completion.Task;

        // The run stays current only while its token is not cancelled and both its version and its
        // token source are still the ones registered for the character.
        bool TokenStillCurrent()
        {
            if (cts.IsCancellationRequested)
            {
                return false;
            }

            lock (SavedOutfitGate)
            {
                return savedOutfitVersions.TryGetValue(characterId, out var currentVersion)
                    && currentVersion == version
                    && savedOutfitCts.TryGetValue(characterId, out var current)
                    && ReferenceEquals(current, cts);
            }
        }

        // Repeats the currency test of TokenStillCurrent inside the lock and returns a copy, so
        // callbacks run outside SavedOutfitGate. Null means there is nothing to notify.
        List<(Action<string, int, int> Progress, Action<Exception> Failed)> SavedOutfitCallbacks()
        {
            if (cts.IsCancellationRequested)
            {
                return null;
            }

            lock (SavedOutfitGate)
            {
                if (cts.IsCancellationRequested)
                {
                    return null;
                }
                if (!savedOutfitVersions.TryGetValue(characterId, out var currentVersion) || currentVersion != version)
                {
                    return null;
                }
                if (!savedOutfitCts.TryGetValue(characterId, out var current) || !ReferenceEquals(current, cts))
                {
                    return null;
                }
                return savedOutfitCallbacks.TryGetValue(characterId, out var list) && list.Count > 0
                    ? new List<(Action<string, int, int> Progress, Action<Exception> Failed)>(list)
                    : null;
            }
        }

        // Reports progress with an empty stage. An exception from one subscriber is swallowed and
        // does not stop the rest.
        void SavedOutfitReport(string stage, int done, int total)
        {
            var callbacks = SavedOutfitCallbacks();
            if (callbacks == null)
            {
                return;
            }

            foreach (var (Progress, Failed) in callbacks)
            {
                try { Progress?.Invoke(stage, done, total); } catch { }
            }
        }

        // Delivers the exception (null on normal completion) to each Failed callback of the
        // current run exactly once. It first removes the signature and callbacks, so an identical
        // later start begins a new run instead of joining this one.
        void SavedOutfitFail(Exception exception)
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            List<(Action<string, int, int> Progress, Action<Exception> Failed)> callbacks = null;
            lock (SavedOutfitGate)
            {
                if (!cts.IsCancellationRequested
                    && savedOutfitVersions.TryGetValue(characterId, out var currentVersion)
                    && currentVersion == version
                    && savedOutfitCts.TryGetValue(characterId, out var current)
                    && ReferenceEquals(current, cts))
                {
                    if (savedOutfitCallbacks.TryGetValue(characterId, out var list) && list.Count > 0)
                    {
                        callbacks = new List<(Action<string, int, int>, Action<Exception>)>(list);
                    }

                    savedOutfitSignatures.Remove(characterId);
                    savedOutfitCallbacks.Remove(characterId);
                }
            }

            if (callbacks == null)
            {
                return;
            }

            foreach (var (Progress, Failed) in callbacks)
            {
                try { Failed?.Invoke(exception); } catch { }
            }
        }

        // Waits 400 ms first, so a save superseded within that time is cancelled before any
        // request is made. It then warms map and battle in turn, rechecking currency between
        // stages. Cancellation is logged at debug level without notifying subscribers.
        async Task RunSavedOutfitDownload()
        {
            GameLog.I($"[WardrobePanel] save_preheat start character={characterId} model={model}");
            try
            {
                await Task.Delay(400, cts.Token);
                if (!TokenStillCurrent())
                {
                    return;
                }

                await WarmOutfitContextAsync(model, snapshot, false, (done, total) =>
                {
                    SavedOutfitReport("", done, total);
                }, TokenStillCurrent, cts.Token);
                if (!TokenStillCurrent())
                {
                    return;
                }

                await WarmOutfitContextAsync(model, snapshot, true, (done, total) =>
                {
                    SavedOutfitReport("", done, total);
                }, TokenStillCurrent, cts.Token);
                if (!TokenStillCurrent())
                {
                    return;
                }

                GameLog.I($"[WardrobePanel] save_preheat complete character={characterId} model={model}");
                // 正常完成也通知界面。
                SavedOutfitFail(null);
            }
            catch (OperationCanceledException)
            {
                GameLog.D($"[WardrobePanel] save_preheat canceled character={characterId} model={model}");
            }
            catch (Exception exception)
            {
                GameLog.E($"[WardrobePanel] save_preheat failed character={characterId} reason={exception.Message}");
                SavedOutfitFail(exception);
            }
            finally
            {
                // Cleans up the character's entries only if this run is still current, then
                // completes the awaited task and disposes the token source.
                lock (SavedOutfitGate)
                {
                    if (savedOutfitCts.TryGetValue(characterId, out var currentCts) && ReferenceEquals(currentCts, cts))
                    {
                        savedOutfitCts.Remove(characterId);
                        savedOutfitSignatures.Remove(characterId);
                        savedOutfitCallbacks.Remove(characterId);
                        if (savedOutfitTasks.TryGetValue(characterId, out var task) && ReferenceEquals(task, completion.Task))
                        {
                            savedOutfitTasks.Remove(characterId);
                        }
                    }
                }

                completion.TrySetResult();
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Convenience overload that never stops early: it has no token, and its continuation check
    /// always passes.
    /// </summary>
    public static Task WarmAsync(string model, IReadOnlyDictionary<string, string> selection, bool battle, Action<int, int> progress)
    {
        return WarmOutfitContextAsync(model, selection, battle, progress, () => true);
    }

    /// <summary>
    /// cosmeticOwner is passed as both owner and interactive, so an owner's battle warm also skips
    /// the send throttle.
    /// </summary>
    public static Task WarmOutfitForBattleAsync(string model, IReadOnlyDictionary<string, string> selection, bool cosmeticOwner, CancellationToken cancellationToken = default)
    {
        return WarmOutfitContextAsync(model, selection, true, null, () => true, cancellationToken, cosmeticOwner, cosmeticOwner);
    }

    /// <summary>
    /// Sets the map warm order: stand, walk, fly_stand, fly_walk, then everything else. OrderBy is
    /// stable, so unlisted actions keep the server's order among themselves.
    /// </summary>
    private static int MapActionWarmPriority(string actionId)
    {
        return actionId switch
        {
            "stand" => 0,
            "walk" => 1,
            "fly_stand" => 2,
            "fly_walk" => 3,
            _ => 4,
        };
    }

    /// <summary>
    /// Fetches the action list, expands each action into one slice per direction, and warms the
    /// slices in batches of four. preparedBySha accumulates across batches, so each SHA is prepared
    /// at most once per run. The shouldContinue and token checks return quietly, although a
    /// cancelled token can still surface as OperationCanceledException from the awaited calls.
    /// </summary>
    private static async Task WarmOutfitContextAsync(string model, IReadOnlyDictionary<string, string> selection, bool battle, Action<int, int> progress, Func<bool> shouldContinue, CancellationToken cancellationToken = default, bool owner = true, bool interactive = false)
    {
        if (!shouldContinue() || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        var context = battle ? "battle" : "map";
        var actions = await ActionsAsync(model, selection, context, owner, false, interactive, cancellationToken);
        if (!shouldContinue() || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // 战斗保留服务端声明的动作顺序；大地图按站立/行走/飞行优先排序。
        var warmActions = battle
            ? actions
            : actions.OrderBy(a => MapActionWarmPriority(a.Id)).ToArray();
        // Map slices always loop, while battle slices loop only for actions that
        // OfficialWardrobeAnimation marks as looping. Example: three actions with four directions
        // each make twelve slices and three batches.
        var slices = warmActions
            .SelectMany(action => action.Directions
                .Select(direction => (action.Id, direction, loop: !battle || OfficialWardrobeAnimation.IsLoopingBattleAction(action.Id))))
            .Distinct()
            .ToArray();
        var total = slices.Length;
        var done = 0;
        if(total == 0)  return;
        var batchSize = battle ? BattleWarmBatchSize : MapWarmBatchSize;
        // 批量拿全该模型的描述后，同 SHA 资源只下载+解码一次，逐方向播放复用解码结果。
        var preparedBySha = new Dictionary<string, WasReader.SpriteClip>(StringComparer.Ordinal);
        for(var offset = 0; offset < slices.Length; offset += batchSize)
        {
            if (!shouldContinue() || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            var batch = new (string Action, int Direction, bool Loop)[Math.Min(batchSize, slices.Length-offset)];
            Array.Copy(slices, offset, batch, 0, batch.Length);
            var batchDescriptors = await DescribeBundleAsync(model, selection, context, batch, owner, false, interactive, cancellationToken);
            if (!shouldContinue() || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            var shas = batchDescriptors.Values
                .SelectMany(d => d.GetProperty("Sources").EnumerateArray())
                .Select(s => s.GetProperty("Id").GetString())
                .Where(sha => !string.IsNullOrEmpty(sha) && !preparedBySha.ContainsKey(sha))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if(shas.Length > 0)
            {
                var batchPrepared = await PrepareSourcesByShaAsync(shas, interactive, cancellationToken);
                if (!shouldContinue() || cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                foreach(var pair in batchPrepared)  preparedBySha[pair.Key] = pair.Value;
            }
            // Progress counts every slice of the batch, including one the bundle did not return,
            // so done reaches total.
            foreach (var (action, direction, loop) in batch)
            {
                if (!shouldContinue() || cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                if(batchDescriptors.TryGetValue((action, direction, loop), out var descriptor))
                {
                    var dictionary = descriptor.GetProperty("Sources").EnumerateArray()
                        .Select(source => source.GetProperty("Id").GetString())
                        .Distinct(StringComparer.Ordinal)
                        .ToDictionary(sha => sha, sha => preparedBySha[sha], StringComparer.Ordinal);
                    var playback = new WasReader.ComponentPlayback(descriptor, sources, null, dictionary);
                }
                // 进度只上报本切片完成数。
                progress?.Invoke(++done, total);
            }
        }
        // 等待描述写盘完成后再退出当前任务。
        await OfficialComponentSourceCache.FlushAsync();
        return;
    }

    /// <summary>
    /// Renders a descriptor into the legacy clip layout by sampling playback at 30 ticks per
    /// second. The first sample is at time 0, and each later one advances 1/30 s.
    /// </summary>
    public static async Task<OfficialWardrobeComposer.RenderedClip> RenderLegacyClipAsync(string model, IReadOnlyDictionary<string, string> selection, string context, string action, int direction, bool loop, bool owner = true)
    {
        var descriptorElement = await DescribeAsync(model, selection, context, action, direction, loop, owner);
        var prepared = await PrepareSourcesAsync(descriptorElement);
        var playback = new WasReader.ComponentPlayback(descriptorElement, sources, null, prepared);
        var samples = new List<WasReader.ComponentPlayback.Layer[]>();
        var events = new List<WasReader.DescriptionFrame>();
        var firstEventIndex = 0;
        var track = descriptorElement.GetProperty("Tracks");
        // Loops sample LoopStartTick + LoopSpanTicks ticks, and one-shots sample ceil(Duration ×
        // 30) + 1 ticks so the end tick is included. Example: a 1.0 s one-shot gives 31 samples
        // and only index 30 gets the 0 flag, while a loop starting at 6 and spanning 24 gives 30.
        var loopStart = loop ? track.GetProperty("LoopStartTick").GetInt32() : 0;
        var tickCount = loop
            ? loopStart + track.GetProperty("LoopSpanTicks").GetInt32()
            : (int)Math.Ceiling(playback.Duration * 30d);
        var orderedCount = loop ? tickCount : tickCount + 1;
        for (var index = 0; index < orderedCount; index++)
        {
            samples.Add(playback.Sample(index == 0 ? 0 : 1d / 30));
            // 从 playback 的累计事件边界取区间，归入当前 tick。
            var eventsForFrame = playback.Tracks.Events
                .Skip(firstEventIndex)
                .Select(value => new WasReader.DescriptionEvent((ushort)value[0].GetInt32(), JsonSerializer.Deserialize<Dictionary<string, int>>(value[1].GetRawText())))
                .ToArray();
            // Remembering the event count makes each tick take only the events appended since the
            // previous sample; the first of those supplies the frame's attributes and data.
            firstEventIndex = playback.Tracks.Events.Count;
            events.Add(new WasReader.DescriptionFrame(
                (byte)Math.Min(playback.Tracks.Frame(playback.PrimaryNode), 255),
                (byte)(!loop && index == tickCount ? 0 : 1),
                eventsForFrame.FirstOrDefault()?.Attributes ?? 0,
                0,
                eventsForFrame.FirstOrDefault()?.Data ?? new Dictionary<string, int>(),
                eventsForFrame));
        }
        var first = samples[0];
        // Transposes the samples into one frame array per layer, sized by the first sample's layer
        // count. The actor layer index and the relative Z values also come from that first sample.
        var frames = first.Select((_, index) => samples.Select(sample => sample[index].Frame).ToArray()).ToArray();
        var eventDescription = new WasReader.AnimationDescription(events.ToArray(),
            descriptorElement.GetProperty("ExtraData").GetBytesFromBase64(), loopStart);
        return new OfficialWardrobeComposer.RenderedClip(frames, Array.FindIndex(first, layer => layer.Actor), eventDescription, true, playback.UsesEquippedWeapon, playback.UsesOwnerMaskAnchor, true)
        {
            RelativeZ = first.Select(layer => layer.Z).ToArray()
        };
    }

    /// <summary>
    /// Wire form of a selection: only skill_skins and chat_bubble are removed, and zero or empty
    /// values and the caller's order are kept. Unlike NormalizeSelectionJson, this means the server
    /// still receives an explicit "0", such as an unequipped mount.
    /// </summary>
    private static string SerializeOutfitSelection(IEnumerable<KeyValuePair<string, string>> selection)
    {
        if(selection == null)
        {
            return "{}";
        }

        var visibleSelection = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach(var pair in selection)
        {
            if(pair.Key != "skill_skins" && pair.Key != "chat_bubble")
            {
                visibleSelection[pair.Key] = pair.Value;
            }
        }
        return JsonSerializer.Serialize(visibleSelection);
    }
}
