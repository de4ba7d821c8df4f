/*
 * Serves official-server item encyclopedia data from a static, lock-guarded cache that fills in
 * three lazy stages. BuildGroups starts one background fetch of the group and category skeleton.
 * EnsureCategoryPageAsync fetches a category's item entries page by page. EnsureItemsLoadedAsync
 * then requests full details using the detail tokens those entries supplied. Each successful fetch
 * merges its entries through IngestItems and raises CatalogUpdated on a deferred call, so the UI
 * re-reads through Get, TryGet or Content. Icons are decoded on demand and kept in a separate
 * concurrent cache.
 */
namespace DORSAREN;

using System.Collections.Concurrent;
using DORSAREN.Net;
using Godot;
/// <summary>
/// 官服物品图鉴来源: 从服务端按需拉取分组骨架、分类道具与道具详情, 缓存条目、详情 token 与图标。
/// </summary>
public static class OfficialItemEncyclopediaSource
{
    /// <summary>
    /// Every field is empty, so LoadIcon returns null for this icon because its sha256 is empty.
    /// </summary>
    static readonly Icon EmptyIcon = new("", "", "", "", []);
    /// <summary>
    /// Returned on every lookup miss: zero ids, the placeholder loading name, no text and empty
    /// icons, so callers never receive null.
    /// </summary>
    static readonly Entry EmptyEntry = new(0, 0, [], false, "加载中...", 0, "", "", EmptyIcon, EmptyIcon);
    /// <summary>
    /// Guards every collection and flag below except Icons, which is a concurrent dictionary and is
    /// read without this lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Each entry is stored twice, under its raw id and under its "official_item_"-prefixed form,
    /// so either spelling of the id hits.
    /// </summary>
    static readonly Dictionary<string, Entry> ItemsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Uses the same two-key scheme as ItemsByKey; EnsureItemsLoadedAsync can request details only
    /// for ids that appear here.
    /// </summary>
    static readonly Dictionary<string, string> DetailTokensByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only positive server totals; unknown categories read as 0.
    /// </summary>
    static readonly Dictionary<string, int> CategoryTotalCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Marks a category as complete once its first page came back shorter than the requested size,
    /// which also counts every page of that category as loaded.
    /// </summary>
    static readonly HashSet<string> LoadedCategories = new(StringComparer.Ordinal);
    // 已经加载的目录页标识(格式 "{categoryId}:{pageIndex}"),用于"按页懒拉取"
    static readonly HashSet<string> LoadedCategoryPages = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds "{categoryId}:{pageIndex}" keys for page requests that are still running, so the same
    /// page is never requested twice at once.
    /// </summary>
    static readonly HashSet<string> InFlightCategories = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds item ids, or raw "et1." tokens, that are part of a running detail request.
    /// </summary>
    static readonly HashSet<string> InFlightItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by sha256, palette and selections, so one image decoded with different palettes or
    /// selections is cached separately.
    /// </summary>
    static readonly ConcurrentDictionary<string, Texture2D> Icons = new(StringComparer.Ordinal);

    // 保存从服务端获取的图鉴骨架数据
    static readonly List<EncyclopediaGroup> CachedEncyclopediaGroups = new();
    /// <summary>
    /// Set only after a non-empty skeleton has been stored; it is never reset afterwards.
    /// </summary>
    static bool _groupsLoaded;
    /// <summary>
    /// True while one skeleton request runs; it is cleared in a finally block so that a failed load
    /// can be retried.
    /// </summary>
    static bool _groupsLoading;

    /// <summary>
    /// Raised through NotifyUpdated after each successful fetch, on a deferred call rather than on
    /// the thread that finished the request.
    /// </summary>
    public static event Action CatalogUpdated;

    /// <summary>
    /// Tries the trimmed id first, then the prefixed form. For example, "123" tries "123" and then
    /// "official_item_123". A miss returns EmptyEntry instead of null.
    /// </summary>
    public static Entry Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return EmptyEntry;
        var key = id.Trim();
        lock (Gate)
        {
            if (ItemsByKey.TryGetValue(key, out var e)) return e;
            if (!key.StartsWith("official_item_", StringComparison.Ordinal) &&
                ItemsByKey.TryGetValue("official_item_" + key, out e)) return e;
        }
        return EmptyEntry;
    }

    /// <summary>
    /// 安全查询条目: TryGetValue 为主、自动补齐前缀、找不到返回空。用于 tooltip 这种"可能拿不到就 fallback"的场景。
    /// </summary>
    public static bool TryGet(string id, out Entry entry)
    {
        entry = EmptyEntry;
        if (string.IsNullOrWhiteSpace(id)) return false;
        var key = id.Trim();
        lock (Gate)
        {
            if (ItemsByKey.TryGetValue(key, out var e)) { entry = e; return true; }
            if (!key.StartsWith("official_item_", StringComparison.Ordinal) &&
                ItemsByKey.TryGetValue("official_item_" + key, out e)) { entry = e; return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns true if the whole category is complete or if at least its first page has arrived.
    /// </summary>
    public static bool HasCategoryLoaded(string categoryId)
    {
        lock (Gate) return LoadedCategories.Contains(categoryId) || LoadedCategoryPages.Contains(categoryId + ":0");
    }

    /// <summary>
    /// 目录页是否已经拉过；如果整个分类已经 LoadedCategories.Contains(...) 也视为已拉。
    /// </summary>
    public static bool HasCategoryPageLoaded(string categoryId, int pageIndex)
    {
        if (string.IsNullOrWhiteSpace(categoryId) || pageIndex < 0) return false;
        lock (Gate) return LoadedCategoryPages.Contains($"{categoryId}:{pageIndex}") || LoadedCategories.Contains(categoryId);
    }

    /// <summary>
    /// 返回物品的完整物品详情 token; 没有详情 token 的 Id 返回 false。
    /// </summary>
    public static bool TryGetDetailToken(string itemId, out string detailToken)
    {
        detailToken = string.Empty;
        if (string.IsNullOrWhiteSpace(itemId)) return false;
        var key = itemId.Trim();
        lock (Gate)
        {
            if (DetailTokensByKey.TryGetValue(key, out var token) && !string.IsNullOrEmpty(token))
            {
                detailToken = token;
                return true;
            }
            if (!key.StartsWith("official_item_", StringComparison.Ordinal) &&
                DetailTokensByKey.TryGetValue("official_item_" + key, out token) && !string.IsNullOrEmpty(token))
            {
                detailToken = token;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 0 when the server has reported no positive total for the category.
    /// </summary>
    public static int GetCategoryTotalCount(string categoryId)
    {
        lock (Gate) return CategoryTotalCounts.TryGetValue(categoryId, out var n) ? n : 0;
    }

    /// <summary>
    /// Never blocks. It returns the live cached list, which stays empty until the skeleton arrives,
    /// so callers should call it again on CatalogUpdated.
    /// </summary>
    public static List<EncyclopediaGroup> BuildGroups()
    {
        // 触发骨架加载(但不阻塞, 异步拉取)
        bool needLoad;
        lock (Gate) { needLoad = !_groupsLoaded && !_groupsLoading; }
        // The task is discarded on purpose; completion is signalled only through CatalogUpdated.
        if (needLoad) _ = EnsureGroupsLoadedAsync();
        lock (Gate)
        {
            return CachedEncyclopediaGroups;
        }
    }

    /// <summary>
    /// 异步拉取物品分组 + 各 sub-category 骨架(不含具体道具)。
    /// </summary>
    public static async Task<bool> EnsureGroupsLoadedAsync(Action onLoaded = null)
    {
        lock (Gate)
        {
            // When the skeleton is already present, the callback runs at once on the caller's
            // thread and is not deferred.
            if (_groupsLoaded) { onLoaded?.Invoke(); return true; }
            // A concurrent caller gets false and no callback; it learns of completion only through
            // CatalogUpdated.
            if (_groupsLoading) return false;
            _groupsLoading = true;
        }
        try
        {
            var dto = await ModelBindingClient.ResolveRuntimeVisualAsync(
                new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto { Kind = "item_groups" }
            ).ConfigureAwait(false);
            // A failed response or an empty group list leaves the cache untouched and returns
            // false; the finally block then allows a later retry.
            if (dto is { Success: true, ItemGroups: { Count: > 0 } outlineGroups })
            {
                lock (Gate)
                {
                    // Cleared and refilled under the lock, so a reader holding Gate never sees a
                    // half-built list.
                    CachedEncyclopediaGroups.Clear();
                    foreach (var g in outlineGroups)
                    {
                        var cats = new List<EncyclopediaCategory>(g.Categories.Count);
                        foreach (var c in g.Categories)
                        {
                            // 仅放 ID 占位, 不主动拉道具; 玩家点击分类时再懒拉
                            var items = c.ItemIds.Select(id => new EncyclopediaItem { Id = id, SourceType = "item_official" }).ToList();
                            // Each category carries only placeholder item ids; names, text and
                            // icons stay missing until a category page or detail fetch ingests
                            // them.
                            cats.Add(new EncyclopediaCategory { Id = c.Id, Name = c.Name, Items = items });
                        }
                        CachedEncyclopediaGroups.Add(new EncyclopediaGroup { GroupName = g.Name, Categories = cats });
                    }
                    _groupsLoaded = true;
                }
                NotifyUpdated(onLoaded);
                return true;
            }
            return false;
        }
        finally
        {
            lock (Gate) _groupsLoading = false;
        }
    }

    /// <summary>
    /// 整个分类按最大页长一次拉取首页, 再通知 UI 刷新。
    /// 已拉取过的目录会被 LoadedCategoryPages 锁住, 不会重复请求。
    /// </summary>
    public static Task<bool> EnsureCategoryLoadedAsync(string categoryId, Action onLoaded = null) =>
        EnsureCategoryPageAsync(categoryId, 0, ModelBindingClient.GetMaxKeysForKind("item_category"), onLoaded);

    /// <summary>
    /// 按页拉取目录(分页可让首帧更快)。UI 层优先用这个, 滚动到底再翻下一页。
    /// </summary>
    public static async Task<bool> EnsureCategoryPageAsync(string categoryId, int pageIndex, int pageSize = 0, Action onLoaded = null)
    {
        // A blank id or a negative page index returns false without any request or callback.
        if (string.IsNullOrWhiteSpace(categoryId) || pageIndex < 0) return false;
        var maxKeys = ModelBindingClient.GetMaxKeysForKind("item_category");
        // A pageSize of 0 or less falls back to the server maximum; larger values are capped. For
        // example, with a maximum of 100, a request of 0 becomes 100, 500 becomes 100, and 20
        // stays 20.
        var clampedSize = Math.Clamp(pageSize <= 0 ? maxKeys : pageSize, 1, maxKeys);
        var pageKey = $"{categoryId}:{pageIndex}";
        lock (Gate)
        {
            if (LoadedCategoryPages.Contains(pageKey) || LoadedCategories.Contains(categoryId))
            { onLoaded?.Invoke(); return true; }
            // If the same page is already in flight, this returns false at once without a
            // callback.
            if (!InFlightCategories.Add(pageKey)) return false;
        }
        try
        {
            var dto = await ModelBindingClient.ResolveRuntimeVisualAsync(new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto
            {
                Kind = "item_category",
                TargetId = categoryId,
                PageIndex = pageIndex,
                PageSize = clampedSize
            }).ConfigureAwait(false);
            if (dto is { Success: true, ItemEntries: { } entries })
            {
                IngestItems(entries);
                lock (Gate)
                {
                    LoadedCategoryPages.Add(pageKey);
                    // The total is recorded only when the server sends a positive value; otherwise
                    // any earlier total is kept.
                    if (dto.TotalCount is > 0 and var total) CategoryTotalCounts[categoryId] = total;
                    // 本页填满说明后续可能还有 → 不直接加到 LoadedCategories; 不满说明整分类已拉完
                    if (entries.Count < clampedSize && pageIndex == 0) LoadedCategories.Add(categoryId);
                }
                NotifyUpdated(onLoaded);
                return true;
            }
            return false;
        }
        finally
        {
            // Removing the key even after a failure lets the page be requested again later.
            lock (Gate) InFlightCategories.Remove(pageKey);
        }
    }

    /// <summary>
    /// 异步拉取道具详情(名字 + 描述 + 图标)。
    /// </summary>
    public static async Task<bool> EnsureItemsLoadedAsync(IEnumerable<string> itemIds, Action onLoaded = null)
    {
        // These two lists run in parallel: tokens to send, and the keys that must be removed from
        // InFlightItems afterwards.
        List<string> tokenToSend = [];
        List<string> trackingKeys = [];
        lock (Gate)
        {
            foreach (var raw in itemIds)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var id = raw.Trim();
                if (id.StartsWith("et1.", StringComparison.Ordinal))
                {
                    // An id starting with "et1." is sent as its own token and tracked under
                    // itself, with no lookup in DetailTokensByKey.
                    if (InFlightItems.Add(id)) { tokenToSend.Add(id); trackingKeys.Add(id); }
                    continue;
                }
                // Ids without a stored token are skipped, so details become available only after a
                // category page has ingested that item.
                if (!DetailTokensByKey.TryGetValue(id, out var token) || string.IsNullOrEmpty(token)) continue;
                if (!InFlightItems.Add(id)) continue;
                tokenToSend.Add(token);
                trackingKeys.Add(id);
            }
        }
        // When there is nothing new to send, the callback runs synchronously and no update event
        // is raised.
        if (tokenToSend.Count == 0) { onLoaded?.Invoke(); return true; }
        try
        {
            var batchSize = ModelBindingClient.GetMaxKeysForKind("item_detail");
            // Tokens are sent in server-sized batches. For example, 250 tokens with a batch size
            // of 100 go out as 100, 100 and 50.
            for (var i = 0; i < tokenToSend.Count; i += batchSize)
            {
                var batchTokens = tokenToSend.Skip(i).Take(batchSize).ToList();
                var dto = await ModelBindingClient.ResolveRuntimeVisualAsync(new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto
                {
                    Kind = "item_detail",
                    Keys = batchTokens
                }).ConfigureAwait(false);
                // A batch whose response is not successful is skipped; the method still notifies
                // and returns true after the loop.
                if (dto is { Success: true, ItemEntries: { } entries })
                    IngestItems(entries);
            }
            NotifyUpdated(onLoaded);
            return true;
        }
        finally { lock (Gate) foreach (var id in trackingKeys) InFlightItems.Remove(id); }
    }

    /// <summary>
    /// Merges server entries into both lookup tables, replacing any earlier entry with the same id.
    /// </summary>
    static void IngestItems(IReadOnlyList<Lordemex.SharedLogic.Network.Dto.Game.EncyclopediaItemViewDto> items)
    {
        lock (Gate)
        {
            foreach (var it in items)
            {
                // A numeric Id is used as the entry's Id; otherwise OriginalId is used. For
                // example, "456" gives 456, while "official_item_456" gives OriginalId.
                var n = int.TryParse(it.Id, out var v) ? v : it.OriginalId;
                var entry = new Entry(n, it.OriginalId,
                    it.SourceIds ?? [],
                    it.IsGift,
                    it.Name, it.Level, it.Brief, it.Detail,
                    ToIcon(it.Icon50), ToIcon(it.Icon120));
                // Entries with an empty Id cannot be keyed, so they are dropped.
                if (string.IsNullOrEmpty(it.Id)) continue;
                ItemsByKey[it.Id] = entry;
                // 同一条目用带前缀 key 查询时也命中
                if (!it.Id.StartsWith("official_item_", StringComparison.Ordinal))
                    ItemsByKey["official_item_" + it.Id] = entry;
                // An item without a token stays viewable through Get, but TryGetDetailToken
                // returns false for it.
                if (string.IsNullOrWhiteSpace(it.DetailToken)) continue;
                DetailTokensByKey[it.Id] = it.DetailToken;
                if (!it.Id.StartsWith("official_item_", StringComparison.Ordinal))
                    DetailTokensByKey["official_item_" + it.Id] = it.DetailToken;
            }
        }
    }

    /// <summary>
    /// A null reference maps to EmptyIcon. The fields are positional, so PackEntryKey fills name
    /// and Format fills status.
    /// </summary>
    private static Icon ToIcon(Lordemex.SharedLogic.Network.Dto.Game.OfficialAssetRefDto dto) =>
        dto == null ? EmptyIcon : new(dto.PackEntryKey ?? string.Empty,
            dto.Sha256 ?? string.Empty,
            dto.Format ?? string.Empty,
            dto.PaletteSha256 ?? string.Empty,
            dto.Selections ?? []);

    /// <summary>
    /// Queues both callbacks through Godot's CallDeferred. Continuations resumed with
    /// ConfigureAwait(false) may run on a pool thread, and this moves UI work into the engine's
    /// idle processing.
    /// </summary>
    private static void NotifyUpdated(Action directCallback) =>
        Callable.From(() => { directCallback?.Invoke(); CatalogUpdated?.Invoke(); }).CallDeferred();

    public static Texture2D LoadIcon(Icon icon)
    {
        // Returns null without reading anything when there is no sha256, or when selections are
        // given but no palette is.
        if (icon == null || string.IsNullOrEmpty(icon.sha256) ||
            (icon.selections.Length > 0 && string.IsNullOrEmpty(icon.palette))) return null;
        var key = icon.sha256 + ":" + icon.palette + ":" + string.Join(',', icon.selections);
        if (Icons.TryGetValue(key, out var cached)) return cached;
        // Any exception while reading or decoding returns null without caching anything, so a
        // later call tries again.
        try
        {
            var asset = OfficialAssetLibrary.Describe(icon.sha256);
            var bytes = OfficialAssetLibrary.Read(asset);
            Image image;
            // PNG assets load directly. Other formats decode with the palette when selections
            // exist, or through WasReader otherwise.
            if (asset.Format == "png")
            {
                image = new Image();
                if (image.LoadPngFromBuffer(bytes) != Error.Ok) return null;
            }
            else if (icon.selections.Length > 0)
            {
                var palette = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(icon.palette));
                // Only the first decoded frame is used for the icon.
                var frame = WasReader.DecodeSourceClipWithPalette(bytes, palette, icon.selections, true, icon.name, false, false).Frames[0];
                image = Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.Rgba8, frame.Pixels);
            }
            else if (WasReader.FromBytes(bytes).GetFrame(0, 0) is { } decoded)
            {
                image = decoded.Img;
            }
            else
            {
                // WasReader 解码失败 → 输出名字 + 状态方便排错
                GameLog.E("[OfficialItems.ICON] 官服图标无法解码 name=" + icon.name + " status=" + icon.status);
                return null;
            }
            var texture = ImageTexture.CreateFromImage(image);
            Icons[key] = texture;
            return texture;
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds tooltip data from whatever is cached now, so before loading it shows EmptyEntry's
    /// placeholder. For example, with Level 5 in brief mode the footer reads "等级 5 · 点击查看官服完整资料",
    /// while Level 0 in detail mode gives a null footer.
    /// </summary>
    public static ItemTooltipFactory.TooltipContent Content(EncyclopediaItem item, bool detail)
    {
        var entry = Get(item.Id);
        return new()
        {
            Title = entry.Name,
            Icon = LoadIcon(entry.Icon120),
            Body = detail ? entry.Detail : entry.Brief,
            Footer = entry.Level > 0
                ? detail ? $"等级 {entry.Level}" : $"等级 {entry.Level} · 点击查看官服完整资料"
                : detail ? null : "点击查看官服完整资料",
            Id = entry.Id > 0 ? entry.Id : entry.OriginalId,
            DetailOnE = false,
            IconSize = 120
        };
    }

    public static Control MakeTooltip(EncyclopediaItem item, bool detailMode = false)
    {
        // detailMode is passed as both showDetail and isAdmin; afterwards each RichTextDisplay
        // child is resized to its content height.
        var control = ItemTooltipFactory.Make(Content(item, detailMode), showDetail: detailMode, isAdmin: detailMode);
        // 按内容高度为每个 RichTextDisplay 设置高度
        foreach (var child in control.FindChildren("*", recursive: true, owned: false).OfType<RichTextDisplay>())
            child.SetHeight(child.ContentHeight);
        return control;
    }

    /// <summary>官服图标资源引用: 名称 + sha256 + 格式 + 调色板 + 选区。</summary>
    public sealed record Icon(string name, string sha256, string status, string palette, int[] selections);

    /// <summary>官服物品单条数据。</summary>
    public sealed record Entry(
        int Id,
        int OriginalId,
        int[] SourceIds,
        bool IsGift,
        string Name,
        int Level,
        string Brief,
        string Detail,
        Icon Icon50,
        Icon Icon120);

    /// <summary>物品分类。</summary>
    public sealed record Category(string Id, string Name, string[] Items);

    /// <summary>
    /// Pairs a group name with its Category records.
    /// </summary>
    public sealed record Group(string Name, Category[] Categories);
}
