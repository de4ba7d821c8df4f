/*
 * Caches, per client session, which asset each skill icon or animation name resolves to, and
 * fetches unresolved names from the server in batches. Callers ask through TryLoad,
 * TryAnimationPath, GetIconKeyByOfficialId or RequestIcons. On a miss, the key's session token
 * (loaded beforehand via SetSkillIconTokens) is queued, and a 16 ms one-shot timer runs
 * FlushAsync, which sends up to the server's per-kind limit of tokens; IngestLocked folds the
 * reply into the static or dynamic spec tables. Every table shares the Gate lock because the timer
 * and the awaited request run off the main thread, while callbacks return to the Godot main thread
 * through CallDeferred.
 */
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 服务端 RuntimeModelBinding.skill_icons 的客户端一级缓存。
/// 只保存名字到 sha256 的映射；原始资源查重、落盘和清理全部交给 OfficialAssetLibrary。
/// </summary>
public static class OfficialSummonSkillIcons
{
    /// <summary>
    /// One server asset reference; a null sha256 is stored as an empty string, which
    /// LoadTextureFromSpec and TryAnimationPath treat as having no library asset.
    /// </summary>
    private sealed record IconSpec(string Sha256, string Package, string Format, string PackEntryKey);

    /// <summary>
    /// Guards every table below and _batchTimer; it is taken on the caller's thread, on the timer
    /// thread and after the awaited request.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Still icons keyed by request key (plain names, official_id:N keys and PackEntryKey values),
    /// read by TryLoad.
    /// </summary>
    private static readonly Dictionary<string, IconSpec> StaticSpecs = new(StringComparer.Ordinal);
    /// <summary>
    /// Animation specs keyed by name with the dyn: prefix removed, read by TryAnimationPath.
    /// </summary>
    private static readonly Dictionary<string, IconSpec> DynamicSpecs = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, string> KeyByOfficialId = new();
    // 会话级 skill_token (et1.*) 表：进入对局时灌入，客户端在请求时自行查表换 token
    private static readonly Dictionary<string, string> TokensByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Token to every request key that asked for it; IngestLocked uses this to copy a reply keyed
    /// by token onto those keys.
    /// </summary>
    private static readonly Dictionary<string, List<string>> PendingTokenToKeys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> PendingTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Tokens whose batch reply is outstanding; QueueFetch does not queue them again.
    /// </summary>
    private static readonly HashSet<string> InFlightTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Tokens the server did not return; lookups skip them until IngestTokens or
    /// ClearSpecsKeepTokensInternal empties this set.
    /// </summary>
    private static readonly HashSet<string> MissingTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Callbacks per token, drained in FlushAsync's finally block, so they run whether or not the
    /// request succeeded.
    /// </summary>
    private static readonly Dictionary<string, List<System.Action>> PendingTokenCallbacks = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null while a flush is scheduled, which is what merges requests made within 16 ms into
    /// one batch.
    /// </summary>
    private static System.Threading.Timer? _batchTimer;

    internal static void IngestTokens(IReadOnlyDictionary<string, string>? tokens)
    {
        if (tokens == null || tokens.Count == 0)
            return;

        lock (Gate)
        {
            // The whole missing set is forgotten, even for keys the new table does not mention, so
            // every key gets another chance.
            MissingTokens.Clear();
            foreach (var kv in tokens)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    continue;
                var token = kv.Value.Trim();
                // Values that are not et1. tokens are dropped; entries for other keys stay, so
                // this merges rather than replaces.
                if (!token.StartsWith("et1.", StringComparison.Ordinal))
                    continue;
                TokensByKey[kv.Key.Trim()] = token;
            }
        }
    }

    /// <summary>
    /// 进入对局时灌入会话级 skill_token 表。
    /// </summary>
    internal static void SetSkillIconTokens(IReadOnlyDictionary<string, string>? tokens)
    {
        IngestTokens(tokens);
    }

    internal static bool HasToken(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        lock (Gate)
        {
            string token;
            return TryLookupTokenLocked(key.Trim(), out token)
                && !MissingTokens.Contains(token);
        }
    }

    /// <summary>
    /// Drops resolved specs and misses but keeps the token table and pending or in-flight state, so
    /// later lookups refetch through the existing tokens.
    /// </summary>
    internal static void ClearSpecsKeepTokensInternal()
    {
        lock (Gate)
        {
            StaticSpecs.Clear();
            DynamicSpecs.Clear();
            KeyByOfficialId.Clear();
            MissingTokens.Clear();
        }
    }

    /// <summary>
    /// Caller must hold Gate. Example: key dyn:fireball with no entry of its own falls back to the
    /// entry for fireball; an entry with an empty value counts as absent.
    /// </summary>
    private static bool TryLookupTokenLocked(string key, out string token)
    {
        if (TokensByKey.TryGetValue(key, out token!) && !string.IsNullOrEmpty(token))
            return true;

        // dyn: 兼容：客户端按原始 key 找不到时，去掉 dyn: 前缀再试
        if (key.StartsWith("dyn:", StringComparison.Ordinal))
        {
            var bareKey = key[4..];
            if (TokensByKey.TryGetValue(bareKey, out token!) && !string.IsNullOrEmpty(token))
                return true;
        }
        token = string.Empty;
        return false;
    }

    internal static void Ingest(IReadOnlyDictionary<string, OfficialAssetRefDto>? icons)
    {
        if (icons == null || icons.Count == 0)
            return;

        lock (Gate)
        {
            IngestLocked(icons);
        }
    }

    private static void IngestLocked(IReadOnlyDictionary<string, OfficialAssetRefDto> icons)
    {
        foreach (var kv in icons)
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                continue;

            var spec = new IconSpec(kv.Value.Sha256 ?? "", kv.Value.Package, kv.Value.Format, kv.Value.PackEntryKey);
            // A dyn:et1.X reply key answers token et1.X: each key queued under that token is
            // stored in DynamicSpecs without its dyn: prefix, and keys never queued under it get
            // nothing.
            if (kv.Key.StartsWith("dyn:et1.", StringComparison.Ordinal))
            {
                var token = kv.Key[4..];
                if (PendingTokenToKeys.TryGetValue(token, out var tokenKeys))
                {
                    foreach (var tokenKey in tokenKeys)
                    {
                        var bareKey = tokenKey.StartsWith("dyn:", StringComparison.Ordinal) ? tokenKey[4..] : tokenKey;
                        DynamicSpecs[bareKey] = spec;
                    }
                }
                continue;
            }
            if (kv.Key.StartsWith("et1.", StringComparison.Ordinal))
            {
                // A bare et1. reply key fills StaticSpecs for the keys queued under it, skipping
                // dyn: keys.
                if (PendingTokenToKeys.TryGetValue(kv.Key, out var tokenKeys))
                {
                    foreach (var tokenKey in tokenKeys)
                    {
                        if (tokenKey.StartsWith("dyn:", StringComparison.Ordinal))
                            continue;
                        if (tokenKey.StartsWith("official_id:", StringComparison.Ordinal))
                        {
                            var idPart = tokenKey["official_id:".Length..];
                            if (int.TryParse(idPart, out var oid) && oid > 0)
                            {
                                // Example: official_id:7 with PackEntryKey skill_a stores the spec
                                // under skill_a and official_id:7 and maps 7 to skill_a; the
                                // official_id:7 entry lets QueueFetch see the key as loaded.
                                var cacheKey = !string.IsNullOrEmpty(spec.PackEntryKey) ? spec.PackEntryKey : tokenKey;
                                KeyByOfficialId[oid] = cacheKey;
                                StaticSpecs[cacheKey] = spec;
                                StaticSpecs[tokenKey] = spec;
                                continue;
                            }
                        }
                        StaticSpecs[tokenKey] = spec;
                    }
                }
                continue;
            }
            if (kv.Key.StartsWith("dyn:", StringComparison.Ordinal))
            {
                DynamicSpecs[kv.Key[4..]] = spec;
                continue;
            }
            // A direct official_id:N key maps N but stores the spec only if its cache key is still
            // free; an unparsable or non-positive id falls through and is stored under the raw
            // key.
            if (kv.Key.StartsWith("official_id:", StringComparison.Ordinal))
            {
                var idPart = kv.Key["official_id:".Length..];
                if (int.TryParse(idPart, out var oid) && oid > 0)
                {
                    var cacheKey = !string.IsNullOrEmpty(spec.PackEntryKey)
                        ? spec.PackEntryKey
                        : kv.Key;
                    KeyByOfficialId[oid] = cacheKey;
                    // 已用 et1.token 灌入的资源勿被 official_id 旧键覆盖
                    if (StaticSpecs.ContainsKey(cacheKey))
                        continue;
                    StaticSpecs[cacheKey] = spec;
                    continue;
                }
            }
            StaticSpecs[kv.Key] = spec;
        }
    }

    /// <summary>
    /// The first call for an id that has a token returns null and queues a fetch; a later call,
    /// after the reply is ingested, returns the mapped key.
    /// </summary>
    internal static string? GetIconKeyByOfficialId(int officialId)
    {
        if (officialId <= 0)
            return null;

        var tokenKey = $"official_id:{officialId}";
        bool hasToken;
        lock (Gate)
        {
            if (KeyByOfficialId.TryGetValue(officialId, out var iconKey))
                return iconKey;

            hasToken = TryLookupTokenLocked(tokenKey, out _);
        }

        if (hasToken)
        {
            QueueFetch(tokenKey);
        }

        return null;
    }

    internal static bool TryLoad(string name, out Texture2D? icon)
    {
        icon = null;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        IconSpec? spec;
        var hasToken = false;
        lock (Gate)
        {
            // Only StaticSpecs is consulted, so a name is found here only once a static spec
            // exists for it.
            if (!StaticSpecs.TryGetValue(name, out spec))
            {
                hasToken = TryLookupTokenLocked(name, out var token)
                    && !MissingTokens.Contains(token);
            }
        }

        if (spec == null)
        {
            if (hasToken)
                QueueFetch(name);
            return false;
        }

        // 热缓存优先：已有 Texture2D 直接返回
        var cachedTexture = OfficialSkillIconLoader.TryGetCached(name);
        if (cachedTexture != null)
        {
            icon = cachedTexture;
            return true;
        }

        // The asset is read and decoded on the calling thread.
        icon = LoadTextureFromSpec(spec);
        if (icon != null)
        {
            OfficialSkillIconLoader.CacheTexture(name, icon);
            return true;
        }

        return false;
    }

    internal static bool TryAnimationPath(string name, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        IconSpec? spec;
        var hasToken = false;
        lock (Gate)
        {
            // The bare name is looked up, but the token may be registered under dyn:name or name;
            // the fetch is queued as dyn:name so QueueFetch checks DynamicSpecs.
            if (!DynamicSpecs.TryGetValue(name, out spec))
                hasToken = TryLookupTokenLocked("dyn:" + name, out _)
                    || TryLookupTokenLocked(name, out _);
        }
        if (spec == null)
        {
            if (hasToken)
                QueueFetch("dyn:" + name);
            return false;
        }

        if (string.IsNullOrEmpty(spec.Sha256))
            return false;
        try
        {
            // Any exception from the library is reported as no path rather than thrown.
            path = OfficialAssetLibrary.Describe(spec.Sha256).AssetPath;
            return !string.IsNullOrEmpty(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// onLoaded is registered once per key, so three keys sharing one token call it three times; it
    /// is not called for a key with no token or a missed token, or while the network is closed.
    /// </summary>
    internal static void RequestIcons(IEnumerable<string> keys, System.Action? onLoaded = null)
    {
        if (keys == null)
            return;
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key))
                QueueFetch(key.Trim(), onLoaded);
        }
    }

    private static void QueueFetch(string key, System.Action? onLoaded = null)
    {
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return;

        System.Action? immediateCallback = null;
        lock (Gate)
        {
            // dyn: keys are checked against DynamicSpecs without the prefix, matching how
            // IngestLocked stores them.
            var alreadyLoaded = !key.StartsWith("dyn:", StringComparison.Ordinal)
                ? StaticSpecs.ContainsKey(key)
                : DynamicSpecs.ContainsKey(key[4..]);
            if (alreadyLoaded)
            {
                // Already resolved: the callback still runs, deferred to the main thread after the
                // lock is released.
                immediateCallback = onLoaded;
            }
            else
            {
                if (!TryLookupTokenLocked(key, out var skillToken)
                    || MissingTokens.Contains(skillToken))
                    return;

                if (!PendingTokenToKeys.TryGetValue(skillToken, out var keys))
                {
                    keys = new List<string>(2);
                    PendingTokenToKeys[skillToken] = keys;
                }
                if (!keys.Contains(key))
                    keys.Add(key);

                if (onLoaded != null)
                {
                    if (!PendingTokenCallbacks.TryGetValue(skillToken, out var tokenCbs))
                    {
                        tokenCbs = new List<System.Action>(2);
                        PendingTokenCallbacks[skillToken] = tokenCbs;
                    }
                    tokenCbs.Add(onLoaded);
                }

                // For a token already in flight, the new key and callback stay registered, and
                // that batch's finally block runs the callback.
                if (InFlightTokens.Contains(skillToken))
                    return;
                PendingTokens.Add(skillToken);

                // One-shot timer: it fires once after 16 ms (the period is Infinite) on a
                // thread-pool thread, and the returned task is discarded.
                _batchTimer ??= new System.Threading.Timer(_ => _ = FlushAsync(), null, 16, Timeout.Infinite);
            }
        }
        if (immediateCallback != null)
        {
            Callable.From(() =>
            {
                try { immediateCallback(); } catch { }
            }).CallDeferred();
        }
    }

    private static async Task FlushAsync()
    {
        List<string> batch;
        lock (Gate)
        {
            // The timer that fired is disposed first, so any QueueFetch from here on schedules a
            // fresh one.
            _batchTimer?.Dispose();
            _batchTimer = null;
            if (PendingTokens.Count == 0)
                return;
            // 客户端按服务端允许的单批数量切批次
            var maxKeys = ModelBindingClient.GetMaxKeysForKind("skill_icons");
            // Example: with maxKeys 20 and 45 pending tokens, 20 are sent now and the flush
            // reschedules, then 20 and 5 go in two later flushes. The keys sent to the server are
            // the tokens themselves.
            batch = PendingTokens.Take(maxKeys).ToList();
            foreach (var token in batch)
            {
                PendingTokens.Remove(token);
                InFlightTokens.Add(token);
            }
            if (PendingTokens.Count > 0)
                _batchTimer = new System.Threading.Timer(_ => _ = FlushAsync(), null, 16, Timeout.Infinite);
        }

        try
        {
            var response = await ModelBindingClient.ResolveRuntimeVisualAsync(
                new ResolveRuntimeVisualRequestDto
                {
                    Kind = "skill_icons",
                    Keys = batch
                },
                timeoutMs: 8000).ConfigureAwait(false);
            // A failed or null response marks nothing missing, so those tokens can be queued
            // again.
            if (response?.Success == true)
            {
                lock (Gate)
                {
                    var assets = response.SkillIcons;
                    if (assets is { Count: > 0 })
                        IngestLocked(assets);

                    foreach (var key in batch)
                    {
                        // A token is marked missing when the reply holds neither et1.X nor
                        // dyn:et1.X for it, which stops further fetches of it.
                        if (!(response.SkillIcons?.ContainsKey(key) == true
                            || response.SkillIcons?.ContainsKey("dyn:" + key) == true))
                        {
                            MissingTokens.Add(key);
                        }
                    }
                }
            }

        }
        finally
        {
            // 无论成功失败，都要清理 InFlight 和 pendingCallbacks
            var cbs = new List<System.Action>();
            // Callbacks are copied out under the lock and run later on the main thread; each is
            // wrapped so one throwing callback does not stop the rest.
            lock (Gate)
            {
                foreach (var token in batch)
                {
                    InFlightTokens.Remove(token);
                    if (PendingTokenCallbacks.Remove(token, out var tokenCbs))
                        cbs.AddRange(tokenCbs);
                }
            }
            if (cbs.Count > 0)
            {
                Callable.From(() =>
                {
                    foreach (var cb in cbs)
                    {
                        try { cb(); } catch { }
                    }
                }).CallDeferred();
            }
        }
    }

    private static Texture2D? LoadTextureFromSpec(IconSpec spec)
    {
        if (spec == null)
            return null;
        if (!string.IsNullOrEmpty(spec.Sha256))
        {
            try
            {
                var asset = OfficialAssetLibrary.Describe(spec.Sha256);
                var bytes = OfficialAssetLibrary.Read(asset);
                // Format png is decoded as PNG; any other format is read as a WAS file, and its
                // texture at indices 0, 0 is used.
                if (string.Equals(spec.Format, "png", StringComparison.OrdinalIgnoreCase))
                {
                    var image = new Image();
                    if (image.LoadPngFromBuffer(bytes) == Error.Ok)
                        return ImageTexture.CreateFromImage(image);
                }
                else
                {
                    var reader = WasReader.FromBytes(bytes, null);
                    if (reader.IsValid && reader.FrameNum > 0)
                        return LayeredWasStack.GetCachedFrameTexture(reader, 0, 0);
                }
            }
            catch
            {
            }
        }

        // Reached when there is no sha256, decoding fails or the library throws; the local pack
        // entry is the fallback.
        if (!string.IsNullOrEmpty(spec.PackEntryKey))
            return SkillDisplayRegistry.LoadLocalIconInternal(spec.PackEntryKey);

        return null;
    }
}
