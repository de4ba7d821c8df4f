/*
 * Static cache between the status encyclopedia UI and the server. Init loads the catalog snapshot,
 * and preview tokens map status ids to server-issued tokens. GetPreviewAsync turns a status id
 * into an animation preview: it checks the success cache and a short failure window, then joins or
 * starts a single fetch per id. It refreshes a missing or rejected token and retries once, then
 * registers every asset reference it received with OfficialAssetLibrary. The Decode methods turn
 * asset references into WasAnimCache entries. BuildGroups and BuildSuggestions reshape the catalog
 * for browsing and search. All mutable state sits behind one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Net;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Encyclopedia;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Data
{
    /// <summary>
    /// 状态百科数据源 —— 接入状态总表与官服只读演出资源。
    ///
    /// 设计要点：
    ///   1. 分类/名称/preview_token 由服务端下发；
    ///   2. 动画预览走 ResolveRuntimeVisualAsync('status_encyclopedia_preview')；
    ///   3. 单件演出失败只影响该条目（短时负缓存）。
    /// </summary>
    public static class StatusEncyclopediaSource
    {
        /// <summary>
        /// Single lock for all dictionaries below and _cachedActorClip. It is only taken in
        /// synchronous sections, never across an await.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Status id to preview token, compared ordinally and so case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string> PreviewTokens = new(StringComparer.Ordinal);
        /// <summary>
        /// Successful previews only. Init empties it; token changes do not.
        /// </summary>
        private static readonly Dictionary<string, StatusEncyclopediaPreviewViewDto> PreviewCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Per id, a monotonic millisecond deadline before which GetPreviewAsync returns null
        /// without any network call.
        /// </summary>
        private static readonly Dictionary<string, long> NegativeUntilMs = new(StringComparer.Ordinal);
        /// <summary>
        /// One shared task per id, so concurrent callers await a single fetch instead of issuing
        /// duplicates.
        /// </summary>
        private static readonly Dictionary<string, Task<StatusEncyclopediaPreviewViewDto?>> InFlight = new(StringComparer.Ordinal);
        /// <summary>
        /// First actor clip seen in any preview. Once it is set, later requests ask for "no_actor"
        /// and reuse it.
        /// </summary>
        private static BattleActorClipViewDto? _cachedActorClip;

        public static event Action? CatalogUpdated;
        public static event Action? PreviewTokensUpdated;

        public static BattleActorClipViewDto? CachedActorClip
        {
            get { lock (Gate) { return _cachedActorClip; } }
        }

        /// <summary>登录预加载快照进入客户端总表；不触发网络调用。</summary>
        public static void Init(string? statusEncyclopediaJson)
        {
            // The catalog is replaced before the caches are cleared and the event is raised, so
            // listeners read the new data. Tokens and the cached actor clip survive Init.
            StatusEncyclopediaCatalog.Init(statusEncyclopediaJson);
            lock (Gate)
            {
                PreviewCache.Clear();
                NegativeUntilMs.Clear();
            }
            EncyclopediaData.ClearGroupCache();
            CatalogUpdated?.Invoke();
        }

        /// <summary>
        /// Replaces the whole token map. Pairs with a blank key or value are dropped, and every
        /// failure window is cleared so ids that failed earlier are retried at once. The event
        /// fires even when tokens is null and the map ends up empty.
        /// </summary>
        public static void SetPreviewTokens(IReadOnlyDictionary<string, string>? tokens)
        {
            lock (Gate)
            {
                PreviewTokens.Clear();
                NegativeUntilMs.Clear();
                if (tokens is not null)
                {
                    foreach (var pair in tokens)
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                            PreviewTokens[pair.Key] = pair.Value;
                    }
                }
            }
            PreviewTokensUpdated?.Invoke();
        }

        /// <summary>
        /// Adds or overwrites tokens and lifts the failure window only for the merged ids. For
        /// example, {"a":"t1","b":" "} stores only a, sets changed, and fires one event. Input with
        /// no valid pair fires nothing.
        /// </summary>
        public static void MergePreviewTokens(IReadOnlyDictionary<string, string>? tokens)
        {
            if (tokens is null || tokens.Count == 0) return;
            var changed = false;
            lock (Gate)
            {
                foreach (var pair in tokens)
                {
                    if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
                    PreviewTokens[pair.Key] = pair.Value;
                    NegativeUntilMs.Remove(pair.Key);
                    changed = true;
                }
            }
            if (changed) PreviewTokensUpdated?.Invoke();
        }

        /// <summary>
        /// The id is trimmed before lookup. A blank id returns false with token left as the empty
        /// string.
        /// </summary>
        public static bool TryGetPreviewToken(string statusId, out string token)
        {
            token = string.Empty;
            if (string.IsNullOrWhiteSpace(statusId)) return false;
            lock (Gate)
            {
                return PreviewTokens.TryGetValue(statusId.Trim(), out token!);
            }
        }

        public static IReadOnlyList<StatusEncyclopediaEntry> AllEntries() => StatusEncyclopediaCatalog.All();

        public static StatusEncyclopediaEntry? GetEntry(string id) => StatusEncyclopediaCatalog.Get(id);

        public static IReadOnlyList<StatusEncyclopediaEntry> FilterEntries(string? developmentStatusFilter, string? searchKeyword)
            => StatusEncyclopediaCatalog.Filter(developmentStatusFilter, searchKeyword);

        /// <summary>
        /// Cache-only lookup with no network call; it can only return previews that succeeded
        /// earlier.
        /// </summary>
        public static bool TryGetCachedPreview(string statusId, out StatusEncyclopediaPreviewViewDto? preview)
        {
            preview = null;
            if (string.IsNullOrWhiteSpace(statusId)) return false;
            lock (Gate)
            {
                return PreviewCache.TryGetValue(statusId.Trim(), out preview);
            }
        }

        /// <summary>
        /// 异步读取单条状态演出。缺少 preview_token 或请求失败时强制刷新 token 后再请求一次；
        /// 仍无 token 时返回 null。
        /// </summary>
        public static async Task<StatusEncyclopediaPreviewViewDto?> GetPreviewAsync(string statusId)
        {
            if (string.IsNullOrWhiteSpace(statusId)) return null;
            var cleanId = statusId.Trim();
            BattleActorClipViewDto? actorCached = null;
            var previewToken = string.Empty;
            Task<StatusEncyclopediaPreviewViewDto?>? existing = null;
            bool shouldEnsureTokens;
            lock (Gate)
            {
                if (PreviewCache.TryGetValue(cleanId, out var cached)) return cached;
                // Converts Stopwatch ticks to milliseconds on a monotonic clock. With Frequency
                // 10,000,000 and a timestamp of 25,000,000, nowMs is 2500.
                var nowMs = Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
                if (NegativeUntilMs.TryGetValue(cleanId, out var until) && nowMs < until) return null;
                shouldEnsureTokens = !PreviewTokens.TryGetValue(cleanId, out previewToken) || string.IsNullOrEmpty(previewToken);
                // The actor clip is captured only when this call will start its own fetch; a
                // caller that joins an existing task needs nothing else.
                if (!InFlight.TryGetValue(cleanId, out existing)) actorCached = _cachedActorClip;
            }
            // A joined caller gets whatever the first fetch produced, including null on failure.
            if (existing is not null) return await existing.ConfigureAwait(false);
            // actorCached is captured by the closure, so the first request and the retry use the
            // same "no_actor"/"with_actor" choice, each with an 8000 timeout.
            async Task<ResolveRuntimeVisualResponseDto?> FetchPreviewAsync(string previewToken)
            {
                return await ModelBindingClient.ResolveRuntimeVisualAsync(new ResolveRuntimeVisualRequestDto
                {
                    Kind = "status_encyclopedia_preview",
                    TargetId = previewToken,
                    // 客户端已缓存模特动作时不再请求模特数据。
                    Action = actorCached is not null ? "no_actor" : "with_actor",
                }, 8000).ConfigureAwait(false);
            }

            // With no usable token, it forces a refresh for this one id and checks again. If there
            // is still none, it returns null without setting a failure window and without
            // registering an in-flight task.
            if (shouldEnsureTokens)
            {
                await StaticDataClient.ForceRefreshTokensAsync("status_visual", new[] { cleanId }).ConfigureAwait(false);
                lock (Gate)
                {
                    if (!PreviewTokens.TryGetValue(cleanId, out previewToken) || string.IsNullOrEmpty(previewToken))
                        return null;
                }
            }

            // Running continuations asynchronously keeps joined awaiters from resuming inline
            // inside TrySetResult while this method still has work to finish.
            var tcs = new TaskCompletionSource<StatusEncyclopediaPreviewViewDto?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Gate)
            {
                // Checks again because another caller may have cached this id during the token
                // refresh await.
                if (PreviewCache.TryGetValue(cleanId, out var cached)) return cached;
                InFlight[cleanId] = tcs.Task;
            }

            try
            {
                var resp = await FetchPreviewAsync(previewToken).ConfigureAwait(false);
                // On a failed or empty response, the token is refreshed and the request is sent
                // once more with the new token. If the refresh returns false or yields no token,
                // the failed response stays and the failure window below applies.
                if (resp?.Success != true || resp.StatusEncyclopediaPreview is null)
                {
                    // 强制刷新 token 后由服务端重签，再请求一次。
                    if (await StaticDataClient.ForceRefreshTokensAsync("status_visual", new[] { cleanId }).ConfigureAwait(false)
                        && TryGetPreviewToken(cleanId, out var refreshedToken)
                        && !string.IsNullOrEmpty(refreshedToken))
                    {
                        resp = await FetchPreviewAsync(refreshedToken).ConfigureAwait(false);
                    }
                }
                if (resp?.Success == true && resp.StatusEncyclopediaPreview is { } completedPreview)
                {
                    // The first actor clip received is kept (??=). A preview that arrives without
                    // an actor has the cached clip written into the returned object.
                    if (completedPreview.PreviewActor is not null)
                    {
                        lock (Gate) { _cachedActorClip ??= completedPreview.PreviewActor; }
                    }
                    else
                    {
                        completedPreview.PreviewActor = CachedActorClip;
                    }
                    // 登记状态图层的预编译资源。
                    if (completedPreview.Layers is not null)
                    {
                        foreach (var layer in completedPreview.Layers)
                        {
                            // Layers missing a hash or package, or with a zero entry uid or a
                            // non-positive byte count, are skipped. The format defaults to "sp".
                            if (string.IsNullOrEmpty(layer.AssetRef?.Sha256) || layer.EntryUid == 0 || layer.Bytes <= 0
                                || string.IsNullOrEmpty(layer.AssetRef.Package))
                                continue;
                            OfficialAssetLibrary.RegisterPrecompiled(
                                layer.AssetRef.Sha256, layer.EntryUid, layer.AssetRef.Format ?? "sp", layer.Bytes,
                                layer.AssetRef.Package);
                        }
                    }
                    // 将每个模特动作及其图层的 asset_ref 登记进 OfficialAssetLibrary。
                    if (completedPreview.PreviewActor?.Actions is { } actionMap)
                    {
                        // Null actions and null layers are tolerated because RegisterActorAssetRef
                        // ignores a null reference.
                        foreach (var action in actionMap.Values)
                        {
                            RegisterActorAssetRef(action?.AssetRef);
                            if (action?.Layers is { } actorLayers)
                            {
                                foreach (var layer in actorLayers)
                                    RegisterActorAssetRef(layer?.AssetRef);
                            }
                        }
                    }
                    // The preview is cached before the task completes, so joined awaiters and
                    // later callers see the same object.
                    lock (Gate) PreviewCache[cleanId] = completedPreview;
                    tcs.TrySetResult(completedPreview);
                    return completedPreview;
                }

                // A failure blocks this id for 5000 ms. If now is 2500, until is 7500, and calls
                // before then return null at once.
                var until = Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency + 5000;
                lock (Gate)
                {
                    NegativeUntilMs[cleanId] = until;
                }
                tcs.TrySetResult(null);
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and joined awaiters receive null, but no failure window is
                // set, so the next call tries again.
                GameLog.W($"[StatusEncyclopediaSource] 请求状态动画预览异常 id={cleanId}: {ex.Message}");
                tcs.TrySetResult(null);
                return null;
            }
            finally
            {
                // Runs on every path that registered the task, so a later call never joins a
                // finished or abandoned fetch.
                lock (Gate) InFlight.Remove(cleanId);
            }
        }

        /// <summary>
        /// If the package and the pack entry key are present and the key parses as nonzero hex (the
        /// "0x" prefix is optional, so "0x10" and "10" both give 16), it registers a precompiled
        /// entry with a byte count of 1. Otherwise it only probes a path built from the hash and
        /// discards the result.
        /// </summary>
        private static void RegisterActorAssetRef(OfficialAssetRefDto? assetRef)
        {
            if (assetRef is null || string.IsNullOrWhiteSpace(assetRef.Sha256)) return;
            if (!string.IsNullOrWhiteSpace(assetRef.Package)
                && !string.IsNullOrWhiteSpace(assetRef.PackEntryKey))
            {
                var text = assetRef.PackEntryKey.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? assetRef.PackEntryKey[2..]
                    : assetRef.PackEntryKey;
                if (uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var uid) && uid != 0)
                {
                    OfficialAssetLibrary.RegisterPrecompiled(
                        assetRef.Sha256, uid, assetRef.Format ?? "sp", 1, assetRef.Package);
                    return;
                }
            }
            OfficialAssetLibrary.ContainsReference($"官服原始/{assetRef.Sha256}");
        }

        /// <summary>由官服原始资源摘要按哈希解码状态图层；无法消费的资源返回无效条目。</summary>
        public static WasAnimCache.Entry DecodeOfficialLayer(OfficialAssetRefDto? assetRef, bool pairedSpRows, int dir = 0)
        {
            // Returns an invalid entry for a null reference, a blank hash, an empty built path or
            // any decode exception. Otherwise it decodes as a skill effect and passes pairedSpRows
            // through.
            if (assetRef is null || string.IsNullOrWhiteSpace(assetRef.Sha256)) return new WasAnimCache.Entry { IsValid = false };
            try
            {
                var assetPath = BattleVisualCache.BuildAssetPath(assetRef, assetRef.Format ?? "sp");
                if (string.IsNullOrEmpty(assetPath)) return new WasAnimCache.Entry { IsValid = false };
                return WasAnimCache.GetOrDecodeSkillFx(assetPath, dir, pairedSpRows);
            }
            catch (Exception ex)
            {
                GameLog.W($"[StatusEncyclopediaSource] 解码官服状态图层异常 sha={assetRef.Sha256}: {ex.Message}");
                return new WasAnimCache.Entry { IsValid = false };
            }
        }

        /// <summary>
        /// 解码模特动作槽位（每动作独立 asset_ref）；无法解析时返回无效条目。
        /// </summary>
        public static WasAnimCache.Entry DecodeActorClip(BattleActorActionClipViewDto? actionDto, int dir = 0)
        {
            if (actionDto is null || actionDto.AssetRef is null
                || string.IsNullOrWhiteSpace(actionDto.AssetRef.Sha256))
                return new WasAnimCache.Entry { IsValid = false };
            try
            {
                var clientPath = BattleVisualCache.BuildAssetPath(actionDto.AssetRef, actionDto.AssetRef.Format ?? "sp");
                if (string.IsNullOrEmpty(clientPath)) return new WasAnimCache.Entry { IsValid = false };
                // Unlike the layer decoder, the built path is converted to a resource pack key and
                // then a client asset path, and it is decoded with plain GetOrDecode.
                return WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(clientPath)), dir);
            }
            catch (Exception ex)
            {
                GameLog.W($"[StatusEncyclopediaSource] 解码模特动作异常 sha={actionDto.AssetRef.Sha256}: {ex.Message}");
                return new WasAnimCache.Entry { IsValid = false };
            }
        }

        public static WasAnimCache.Entry DecodeLegacySlice(StatusVisualSliceItemDto? slice, int dir = 0)
        {
            if (slice is null || string.IsNullOrWhiteSpace(slice.PackName) || slice.EntryUid == 0)
                return new WasAnimCache.Entry { IsValid = false };
            try
            {
                // 传统状态切片统一按 pairedSpRows:false 解码。
                return WasAnimCache.GetOrDecodeSkillFx(
                    $"wdfuid:{slice.PackName}:0x{slice.EntryUid:X8}", dir, pairedSpRows: false);
            }
            catch (Exception ex)
            {
                GameLog.W($"[StatusEncyclopediaSource] 解码传统状态切片异常 pack={slice.PackName} uid=0x{slice.EntryUid:X8}: {ex.Message}");
                return new WasAnimCache.Entry { IsValid = false };
            }
        }

        /// <summary>
        /// Entries are bucketed by Group, falling back to Category when Group is blank, and that
        /// same name becomes TooltipBody. Each group gets exactly one category with id "status_"
        /// plus the name.
        /// </summary>
        public static List<EncyclopediaGroup> BuildGroups()
        {
            var buckets = new Dictionary<string, List<EncyclopediaItem>>(StringComparer.Ordinal);
            foreach (var entry in StatusEncyclopediaCatalog.All())
            {
                var tooltipBody = string.IsNullOrWhiteSpace(entry.Group) ? entry.Category : entry.Group;
                var group = string.IsNullOrWhiteSpace(entry.Group) ? entry.Category : entry.Group;
                if (!buckets.TryGetValue(group, out var items)) buckets[group] = items = new List<EncyclopediaItem>();
                items.Add(new EncyclopediaItem
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    DevelopmentStatus = entry.DevelopmentStatus,
                    SourceType = entry.Category,
                    Tooltip = entry.Desc,
                    TooltipBody = tooltipBody,
                });
            }

            var groups = new List<EncyclopediaGroup>();
            foreach (var groupName in StatusEncyclopediaCatalog.GroupOrder)
            {
                if (!buckets.TryGetValue(groupName, out var items) || items.Count == 0) continue;
                groups.Add(new EncyclopediaGroup
                {
                    GroupName = groupName,
                    Categories = new List<EncyclopediaCategory>
                    {
                        new() { Id = "status_" + groupName, Name = groupName, Items = items }
                    }
                });
                // Removing the bucket keeps it out of the leftover loop. A name listed twice in
                // GroupOrder is added only once.
                buckets.Remove(groupName);
            }
            // Buckets missing from GroupOrder are added after the ordered ones, in dictionary
            // enumeration order.
            foreach (var pair in buckets)
            {
                if (pair.Value.Count == 0) continue;
                groups.Add(new EncyclopediaGroup
                {
                    GroupName = pair.Key,
                    Categories = new List<EncyclopediaCategory>
                    {
                        new() { Id = "status_" + pair.Key, Name = pair.Key, Items = pair.Value }
                    }
                });
            }
            return groups;
        }

        /// <summary>
        /// Suggestions list group names first, then each filtered entry's category, name and
        /// aliases. Values are trimmed and deduplicated ordinally, and the first occurrence keeps
        /// its position. Entries whose Group equals the literal below contribute nothing.
        /// </summary>
        public static List<string> BuildSuggestions(string? devStateFilter)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void Add(string? s)
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                if (seen.Add(s.Trim())) list.Add(s.Trim());
            }
            foreach (var groupName in StatusEncyclopediaCatalog.GroupOrder) Add(groupName);
            foreach (var entry in StatusEncyclopediaCatalog.Filter(devStateFilter, null))
            {
                if (entry.Group == "官服无名占位") continue;
                Add(entry.Category);
                Add(entry.Name);
                foreach (var alias in entry.Aliases) Add(alias);
            }
            return list;
        }
    }
}
