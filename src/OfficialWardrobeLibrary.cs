/*
 * Holds one character's wardrobe data from the server and caches the clips decoded from it. Static
 * caches, all guarded by Gate, keep the character list, full libraries by id and name, the latest
 * paged view per character, and page results by request key. A full library comes from
 * EnsureCharacterLibraryAsync. Paged views come from FetchPageAsync followed by CreatePagedView,
 * reusing metadata from earlier views or the full library. Current prefers the full library, then
 * the paged view, then a placeholder. Instance methods turn a slot → item selection into parts,
 * poses, clip keys, seat keys and frame timing. Load reads clips from resource packs and caches
 * them per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;

/// <summary>
/// 官服外观库：一个角色的服装/坐骑/光效目录与部件、挂点数据（服务端下发），
/// 以及按资源键（"…/…/包名/…"，第三段为「官服外观_」资源包）读取并解码的逐帧图。
/// 完整库按角色缓存；霓裳宝阁按页拉取条目，分页视图沿用同角色的库元数据。
/// </summary>
public sealed class OfficialWardrobeLibrary
{
    /// <summary>一帧图：X/Y 为左上角相对锚点的偏移，Pixels 为 4 字节像素，Auxiliary 为附加片元 (索引, alpha) 对。</summary>
    public sealed record Frame(int X, int Y, int Width, int Height, byte[] Pixels, byte[] Auxiliary);

    /// <summary>一段逐帧图；Kind 为像素格式（1=索引+深度，2=RGBA，3=16 位深度）。</summary>
    public sealed record Clip(int Kind, Frame[] Frames);

    /// <summary>由若干图层按顺序合成的颜色图，Count 为合成后的帧数。</summary>
    public sealed class ColorRecipe
    {
        public int Count { get; set; }
        public string[] Layers { get; set; } = [];
    }

    /// <summary>人物部件：调色板落在全局色表 Offset 起；Body 部件用来裁切身后的穿戴物。</summary>
    public sealed class Part
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Body { get; set; }
        public int Offset { get; set; }
        public int[][] Palette { get; set; } = [];
        /// <summary>姿态 → 方向 → 资源键。</summary>
        public Dictionary<string, Dictionary<int, string>> Clips { get; set; } = new();
        /// <summary>体型映射下的姿态 → 方向 → 资源键。</summary>
        public Dictionary<string, Dictionary<int, string>> MappedClips { get; set; } = new();
        /// <summary>骑乘座位上下文 → 资源键。</summary>
        public Dictionary<string, string> SeatClips { get; set; } = new();
        /// <summary>
        /// Used instead of SeatClips by SeatParts when mapping is on and this map is not empty.
        /// </summary>
        public Dictionary<string, string> MappedSeatClips { get; set; } = new();
    }

    /// <summary>坐骑上的一个座位：逐帧挂点为 [x, y, 深度偏置]。</summary>
    public sealed class RideSeat
    {
        public int Index { get; set; }
        public string? Pose { get; set; }
        public int? Direction { get; set; }
        public string Context { get; set; } = "";
        public int[][] Sockets { get; set; } = [];
        public bool EmbeddedPlacement { get; set; }
        public string Status { get; set; } = "ready";
    }

    /// <summary>坐骑某动作某方向的图层与挂点。</summary>
    public sealed class RideClip
    {
        public string Color { get; set; } = "";
        public ColorRecipe? Colors { get; set; }
        public string Depth { get; set; } = "";
        public int[][] Sockets { get; set; } = [];
        public string[] BackAttachments { get; set; } = [];
        public string[] FrontAttachments { get; set; } = [];
        public string[] MissingAttachments { get; set; } = [];
        /// <summary>多座坐骑的座位；null 表示单人坐骑。</summary>
        public RideSeat[]? Seats { get; set; }
        /// <summary>逐帧的座位绘制顺序。</summary>
        public int[][] DrawOrder { get; set; } = [];
        public string Status { get; set; } = "ready";
    }

    /// <summary>坐骑源附属层（按节点号与序号排序，AboveRider 的层画在骑手之上）。</summary>
    public sealed class MountLayerSource
    {
        public int Node { get; set; }
        public int Order { get; set; }
        public bool AboveRider { get; set; }
        public string Key { get; set; } = "";
    }

    public sealed class Mount
    {
        /// <summary>动作 → 方向 → 图层。</summary>
        public Dictionary<string, Dictionary<int, RideClip>> Clips { get; set; } = new();
        /// <summary>坐骑动作 → 骑手姿态。</summary>
        public Dictionary<string, string> Poses { get; set; } = new();
        /// <summary>动作 → 方向 → 附属层。</summary>
        public Dictionary<string, Dictionary<int, MountLayerSource[]>> SourceLayers { get; set; } = new();
        /// <summary>
        /// Passed through unchanged in SourceMountLayers results.
        /// </summary>
        public int MainNode { get; set; }

        /// <summary>骑乘时骑手所用姿态；未配置时用 "ride"。</summary>
        public string Pose(string action) => Poses.TryGetValue(action, out var pose) && !string.IsNullOrEmpty(pose) ? pose : "ride";
    }

    public sealed record MountLayer(int Node, int Order, bool AboveRider, Frame[] Frames);
    /// <summary>
    /// Missing holds one message per layer whose clip could not be found.
    /// </summary>
    public sealed record MountLayers(MountLayer[] Layers, int MainNode, string[] Missing);

    /// <summary>体型映射：AlwaysRoles 中的角色总用映射图，穿着 Items 中条目时也改用映射图。</summary>
    public sealed class BodyMappingData
    {
        /// <summary>
        /// Checked against Data.Id, the library's character id.
        /// </summary>
        public HashSet<int> AlwaysRoles { get; set; } = new();
        /// <summary>
        /// Checked against every value in the selection, whatever its slot.
        /// </summary>
        public HashSet<string> Items { get; set; } = new(StringComparer.Ordinal);
    }

    public sealed class ActionInfo
    {
        /// <summary>
        /// Empty means the action name itself is used as the pose.
        /// </summary>
        public string Pose { get; set; } = "";
        /// <summary>每帧停留的 tick 数（30 tick/秒）。</summary>
        public int Wait { get; set; } = 3;
    }

    public sealed class Item
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Slot plus Id is the identity used to drop duplicates in CreatePagedView.
        /// </summary>
        public string Slot { get; set; } = "";
        public string GroupId { get; set; } = "";
        public string VariantName { get; set; } = "";
        public int VariantCount { get; set; } = 1;
        public bool IsBaseVariant { get; set; }
        public string[] SearchNames { get; set; } = [];
        public bool IsDisabled { get; set; }
        public int Price { get; set; }
        public int AvtMask { get; set; }
        public bool Flying { get; set; }
        /// <summary>缩略图资源键；空串表示没有。</summary>
        public string Thumbnail { get; set; } = "";
        public string? PreviewSha { get; set; }
        /// <summary>资源状态：ready / partial / missing。</summary>
        public string Status { get; set; } = "ready";
    }

    public sealed class ActionChoice
    {
        public string Id { get; set; } = "";
        /// <summary>动作显示名。</summary>
        public string Name { get; set; } = "";
        public int[] Directions { get; set; } = [];
    }

    public sealed class CharacterChoice
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>库数据（服务端下发）。</summary>
    public sealed class LibraryData
    {
        /// <summary>
        /// When the server leaves this 0, fetch and view code fill in the requested character id.
        /// </summary>
        public int Id { get; set; }
        public string Character { get; set; } = "";
        public Item[] Items { get; set; } = [];
        /// <summary>
        /// Slot → item id; an empty id becomes "0" in DefaultSelection.
        /// </summary>
        public Dictionary<string, string> Defaults { get; set; } = new();
        public Dictionary<string, ActionInfo> Actions { get; set; } = new();
        public Dictionary<string, Part> Parts { get; set; } = new();
        /// <summary>总是绘制的身体部件键。</summary>
        public string[] BodyParts { get; set; } = [];
        /// <summary>条目 id → 姿态 → 部件键（姿态 "" 为通用部件）。</summary>
        public Dictionary<string, Dictionary<string, string>> ItemParts { get; set; } = new();
        public Dictionary<string, Mount> Mounts { get; set; } = new();
        public BodyMappingData? BodyMapping { get; set; }
        public Dictionary<string, List<string>> Effects { get; set; } = new();
        public Dictionary<string, int[]> EffectOffsets { get; set; } = new();
        /// <summary>经典整图：武器 → 动作 → 方向 → 颜色图。</summary>
        public Dictionary<string, Dictionary<string, Dictionary<int, ColorRecipe>>> Classic { get; set; } = new();
    }

    public sealed class PageResult
    {
        /// <summary>
        /// Replaced by the requested id when the server sends 0.
        /// </summary>
        public int CharacterId { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public Item[] Items { get; set; } = [];
        /// <summary>当前穿戴但不在本页的条目。</summary>
        public Item[] EquippedItems { get; set; } = [];
        /// <summary>includeMeta 时附带的库元数据（Items 为空）。</summary>
        public LibraryData? Meta { get; set; }
    }

    /// <summary>
    /// Request and response shapes for NetworkAutoload.SendRequestAsync. A null response or Success
    /// false is treated as failure and logged with Reason.
    /// </summary>
    public sealed class CharactersRequestDto { }
    public sealed class CharactersResponseDto
    {
        public bool Success { get; set; }
        public string? Reason { get; set; }
        public CharacterChoice[] Characters { get; set; } = [];
    }
    public sealed class LibraryRequestDto { public int CharacterId { get; set; } }
    public sealed class LibraryResponseDto
    {
        public bool Success { get; set; }
        public string? Reason { get; set; }
        public LibraryData? Library { get; set; }
    }
    public sealed class PageRequestDto
    {
        public int CharacterId { get; set; }
        public string Category { get; set; } = "";
        public string? Search { get; set; }
        public string? GroupId { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public List<string> EquippedIds { get; set; } = new();
        public bool IncludeMeta { get; set; }
    }
    public sealed class PageResponseDto
    {
        public bool Success { get; set; }
        public string? Reason { get; set; }
        public PageResult? Page { get; set; }
    }

    /// <summary>选择字典里的槽位键；值 "0" 表示该槽位为空。</summary>
    static readonly string[] Slots =
        ["suit", "head", "upper", "lower", "special", "pendant", "weapon", "war_weapon", "mount", "aura", "footprint"];
    /// <summary>
    /// The garment slots IsClassic requires to be empty; weapon, mount and effect slots are not
    /// included.
    /// </summary>
    static readonly string[] GarmentSlots = ["suit", "head", "upper", "lower", "special", "pendant"];

    /// <summary>
    /// Guards every static cache below; per-instance clip caches lock on their own dictionary
    /// instead.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Empty until a fetch returns at least one character.
    /// </summary>
    static CharacterChoice[] _characters = [];
    static readonly Dictionary<int, OfficialWardrobeLibrary> LoadedById = new();
    static readonly Dictionary<string, OfficialWardrobeLibrary> LoadedByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Last view built by CreatePagedView per character; Current falls back to it.
    /// </summary>
    static readonly Dictionary<int, OfficialWardrobeLibrary> LatestViews = new();
    /// <summary>
    /// Request key → page. Entries stay until ClearPageCache.
    /// </summary>
    static readonly Dictionary<string, PageResult> PageCache = new(StringComparer.Ordinal);

    /// <summary>服务端断线重连完成（可能来自非主线程）。</summary>
    public static event Action? ServerReconnected;

    /// <summary>
    /// Per-instance clip cache, so each new view or library decodes its clips again.
    /// </summary>
    readonly Dictionary<string, Clip> _clips = new(StringComparer.Ordinal);

    public LibraryData Data { get; }
    /// <summary>尚无真实库数据的占位库。</summary>
    public bool IsPlaceholder { get; }

    /// <summary>空占位库（角色 id 0）。</summary>
    public OfficialWardrobeLibrary() : this(0) { }

    /// <summary>某角色的空占位库，真实库就绪前使用。</summary>
    public OfficialWardrobeLibrary(int characterId)
    {
        Data = new LibraryData { Id = characterId };
        IsPlaceholder = true;
    }

    OfficialWardrobeLibrary(LibraryData data, bool placeholder)
    {
        Data = data;
        IsPlaceholder = placeholder;
    }

    // ── 角色与库的缓存 ──

    public static CharacterChoice[] Characters()
    {
        lock (Gate) return _characters;
    }

    public static async Task<CharacterChoice[]> GetCharactersAsync()
    {
        // Only a non-empty list counts as cached, so an empty result leads to another fetch next
        // time.
        lock (Gate)
            if (_characters.Length > 0) return _characters;
        var net = NetworkAutoload.Instance;
        // Offline returns whatever is cached, possibly an empty array.
        if (net?.IsOpen != true) return Characters();
        // No lock is held across the await, so concurrent callers may each fetch; the last one to
        // finish wins.
        var resp = await net.SendRequestAsync<CharactersRequestDto, CharactersResponseDto>(
            "official_wardrobe_characters_request", new CharactersRequestDto());
        // An empty character list is treated the same as a failed request.
        if (resp is not { Success: true } || resp.Characters.Length == 0)
        {
            GameLog.W($"[WardrobeLibrary] 角色目录拉取失败 · {resp?.Reason ?? "无响应"}");
            return Characters();
        }
        lock (Gate) _characters = resp.Characters;
        return resp.Characters;
    }

    public static bool TryGetLoaded(int characterId, out OfficialWardrobeLibrary? library)
    {
        lock (Gate) return LoadedById.TryGetValue(characterId, out library);
    }

    public static bool TryGetLoadedByName(string name, out OfficialWardrobeLibrary? library)
    {
        library = null;
        if (string.IsNullOrEmpty(name)) return false;
        lock (Gate) return LoadedByName.TryGetValue(name, out library);
    }

    /// <summary>角色当前可用的库：完整库，其次最近的分页视图，否则空占位库。</summary>
    public static OfficialWardrobeLibrary Current(int characterId)
    {
        // A full library takes priority over a paged view of the same character.
        lock (Gate)
        {
            if (LoadedById.TryGetValue(characterId, out var loaded)) return loaded;
            if (LatestViews.TryGetValue(characterId, out var view)) return view;
        }
        // A fresh placeholder on each call; it is never cached.
        return new OfficialWardrobeLibrary(characterId);
    }

    /// <summary>按角色名加载完整库；未知角色或拉取失败返回 null。</summary>
    public static async Task<OfficialWardrobeLibrary?> EnsureCharacterLibraryAsync(string name)
    {
        // Only non-placeholder libraries are returned without a request.
        if (TryGetLoadedByName(name, out var loaded) && loaded is { IsPlaceholder: false }) return loaded;
        // Names are matched exactly and case-sensitively.
        var character = (await GetCharactersAsync()).FirstOrDefault(c => c.Name == name);
        if (character is null) return null;
        var net = NetworkAutoload.Instance;
        if (net?.IsOpen != true) return null;
        var resp = await net.SendRequestAsync<LibraryRequestDto, LibraryResponseDto>(
            "official_wardrobe_library_request", new LibraryRequestDto { CharacterId = character.Id }, 20000);
        if (resp is not { Success: true, Library: not null })
        {
            GameLog.W($"[WardrobeLibrary] 外观库拉取失败 character={name} · {resp?.Reason ?? "无响应"}");
            return null;
        }
        var data = resp.Library;
        // Missing name and id are filled from the catalogue entry, so the cache keys below are
        // never empty or 0.
        if (string.IsNullOrEmpty(data.Character)) data.Character = character.Name;
        if (data.Id == 0) data.Id = character.Id;
        var library = new OfficialWardrobeLibrary(data, false);
        lock (Gate)
        {
            // A later fetch for the same character replaces the earlier library in both maps.
            LoadedById[data.Id] = library;
            LoadedByName[data.Character] = library;
        }
        return library;
    }

    /// <summary>拉取一页条目；bypassCache 时不读页缓存。失败返回 null。</summary>
    public static async Task<PageResult?> FetchPageAsync(int characterId, string category, string? search, string? groupId,
        int pageIndex, int pageSize, IReadOnlyList<string>? equippedIds = null, bool includeMeta = false, bool bypassCache = false)
    {
        // Null or empty ids are dropped and order is kept. The same ids in another order make a
        // different cache key.
        var equipped = equippedIds?.Where(id => !string.IsNullOrEmpty(id)).ToList() ?? new List<string>();
        // Example: character 3, category "head", no search or group, page 0, size 20, ids a and b
        // give "3␟head␟␟␟0␟20␟False␟a,b", where ␟ is U+001F.
        string key = string.Join("\u001f", characterId, category, search ?? "", groupId ?? "", pageIndex, pageSize,
            includeMeta, string.Join(",", equipped));
        // bypassCache skips only the read; a successful result is still stored below.
        if (!bypassCache)
            lock (Gate)
                if (PageCache.TryGetValue(key, out var cached)) return cached;
        var net = NetworkAutoload.Instance;
        // Offline gives null even if a cached page existed but was bypassed.
        if (net?.IsOpen != true) return null;
        var resp = await net.SendRequestAsync<PageRequestDto, PageResponseDto>("official_wardrobe_page_request",
            new PageRequestDto
            {
                CharacterId = characterId, Category = category ?? "", Search = search, GroupId = groupId,
                PageIndex = pageIndex, PageSize = pageSize, EquippedIds = equipped, IncludeMeta = includeMeta,
            });
        if (resp is not { Success: true, Page: not null })
        {
            GameLog.W($"[WardrobeLibrary] 分页拉取失败 character={characterId} category={category} page={pageIndex} · {resp?.Reason ?? "无响应"}");
            return null;
        }
        var page = resp.Page;
        if (page.CharacterId == 0) page.CharacterId = characterId;
        // Only successful pages enter the cache.
        lock (Gate) PageCache[key] = page;
        return page;
    }

    public static void ClearPageCache()
    {
        lock (Gate) PageCache.Clear();
    }

    /// <summary>
    /// 以一页条目（含穿戴中条目）建库视图；库元数据取本页 Meta，其次同角色的前一视图或已加载完整库。
    /// </summary>
    public static OfficialWardrobeLibrary CreatePagedView(PageResult page, OfficialWardrobeLibrary? previous = null)
    {
        // Metadata comes from the page's own Meta first. Next is the previous view, but only if it
        // is real and of the same character. Last is a loaded full library.
        LibraryData? meta = page.Meta;
        if (meta is null && previous is { IsPlaceholder: false } && previous.Data.Id == page.CharacterId) meta = previous.Data;
        if (meta is null && TryGetLoaded(page.CharacterId, out var loaded) && loaded is not null) meta = loaded.Data;
        // Page items come before equipped items, and duplicates by Slot/Id keep the first. An
        // entry on the page therefore wins over its equipped copy. Null arrays and null items are
        // skipped.
        var items = (page.Items ?? []).Concat(page.EquippedItems ?? [])
            .Where(item => item != null)
            .GroupBy(item => item.Slot + "/" + item.Id).Select(group => group.First()).ToArray();
        // Copying lets Items be replaced without touching the shared metadata object.
        var data = meta is null ? new LibraryData { Id = page.CharacterId } : CopyMeta(meta);
        if (data.Id == 0) data.Id = page.CharacterId;
        data.Items = items;
        // Without any metadata the view counts as a placeholder.
        var view = new OfficialWardrobeLibrary(data, meta is null);
        // Replaces the previous latest view for this character.
        lock (Gate) LatestViews[page.CharacterId] = view;
        return view;
    }

    /// <summary>
    /// Shallow copy: all dictionaries and arrays are shared with the source, and Items stays empty.
    /// </summary>
    static LibraryData CopyMeta(LibraryData meta) => new()
    {
        Id = meta.Id, Character = meta.Character, Defaults = meta.Defaults, Actions = meta.Actions,
        Parts = meta.Parts, BodyParts = meta.BodyParts, ItemParts = meta.ItemParts, Mounts = meta.Mounts,
        BodyMapping = meta.BodyMapping, Effects = meta.Effects, EffectOffsets = meta.EffectOffsets, Classic = meta.Classic,
    };

    /// <summary>
    /// Handlers run on the calling thread, which may not be the main thread.
    /// </summary>
    public static void NotifyServerReconnected() => ServerReconnected?.Invoke();

    // ── 资源 ──

    /// <summary>解码一段官服资源；帧的左上角为 -锚点。</summary>
    public static Clip DecodeClip(byte[] bytes, string key)
    {
        // Negating the key point puts frames in anchor space. KeyX 12 gives X = -12.
        var source = WasReader.DecodeSourceClip(bytes, key);
        return new Clip((int)source.Format, source.Frames
            .Select(f => new Frame(-f.KeyX, -f.KeyY, f.Width, f.Height, f.Pixels, f.Auxiliary ?? []))
            .ToArray());
    }

    /// <summary>按资源键读取并解码（本库内缓存）；资源缺失时抛出 FileNotFoundException。</summary>
    public Clip Load(string key)
    {
        // Decoding happens outside the lock, so two threads may decode the same key; both get a
        // valid clip and the last one is kept.
        lock (_clips)
            if (_clips.TryGetValue(key, out var cached)) return cached;
        // The third segment picks the pack: "a/b/c/d" reads from the wardrobe pack prefix plus
        // "c". Keys with fewer than three segments count as missing.
        var segments = key.Split('/');
        byte[]? bytes = segments.Length >= 3 ? ResourcePackRegistry.Get("官服外观_" + segments[2], key) : null;
        // Null or empty bytes throw. Failed keys are not cached, so each call tries again.
        if (bytes is not { Length: > 0 }) throw new FileNotFoundException("官服外观资源缺失：" + key, key);
        var clip = DecodeClip(bytes, key);
        lock (_clips) _clips[key] = clip;
        return clip;
    }

    // ── 选择与部件 ──

    /// <summary>全部槽位置空（"0"），再套用库的默认穿戴。</summary>
    public Dictionary<string, string> DefaultSelection()
    {
        // Every known slot starts as "0". Defaults may overwrite slots and may also add slots
        // outside this list.
        var selection = Slots.ToDictionary(slot => slot, _ => "0", StringComparer.Ordinal);
        foreach (var (slot, id) in Data.Defaults) selection[slot] = string.IsNullOrEmpty(id) ? "0" : id;
        return selection;
    }

    /// <summary>动作对应的人物姿态；未配置时即动作名。</summary>
    public string Pose(IReadOnlyDictionary<string, string> selection, string action)
        => Data.Actions.TryGetValue(action, out var info) && !string.IsNullOrEmpty(info.Pose) ? info.Pose : action;

    /// <summary>条目在该姿态下所用的部件键；strict 时只接受该姿态专用部件。</summary>
    public string GarmentPart(string itemId, string pose, bool strict)
    {
        if (Data.ItemParts.TryGetValue(itemId, out var byPose))
        {
            // A part for the exact pose is preferred.
            if (byPose.TryGetValue(pose, out var part)) return part;
            // The generic "" entry is the fallback only when not strict.
            if (!strict && byPose.TryGetValue("", out part)) return part;
        }
        // Reached when the item has no ItemParts entry or no part matches.
        throw new KeyNotFoundException($"官服条目 {itemId} 没有姿态 {pose} 的部件");
    }

    /// <summary>身体部件加上各槽位所穿条目的部件，按绘制顺序。</summary>
    public Part[] Parts(IReadOnlyDictionary<string, string> selection, string action)
    {
        string pose = Pose(selection, action);
        var parts = new List<Part>();
        // Body parts come first in BodyParts order; keys not in Parts are skipped.
        foreach (var key in Data.BodyParts)
            if (Data.Parts.TryGetValue(key, out var body)) parts.Add(body);
        foreach (var slot in Slots)
        {
            // Mount and effect slots have no garment parts here.
            if (slot is "mount" or "aura" or "footprint") continue;
            // Slots that are missing, set to "0", or whose item has no part mapping are skipped.
            if (!selection.TryGetValue(slot, out var id) || id == "0" || !Data.ItemParts.ContainsKey(id)) continue;
            var byPose = Data.ItemParts[id];
            // Exact pose first, then the generic "" part; null if neither exists.
            string? key = byPose.TryGetValue(pose, out var exact) ? exact : byPose.GetValueOrDefault("");
            // Contains compares Part references, so one part shared by two slots is added once.
            // Order follows the Slots array.
            if (key != null && Data.Parts.TryGetValue(key, out var part) && !parts.Contains(part)) parts.Add(part);
        }
        return [.. parts];
    }

    /// <summary>是否使用体型映射图（总是映射的角色，或穿着需映射的条目）。</summary>
    public bool UsesMapped(IReadOnlyDictionary<string, string> selection, string action, string pose)
    {
        var mapping = Data.BodyMapping;
        if (mapping is null) return false;
        // Any selection value counts, whatever its slot, so an id listed in Items switches mapping
        // on from any slot.
        return mapping.AlwaysRoles.Contains(Data.Id) || selection.Values.Any(mapping.Items.Contains);
    }

    /// <summary>
    /// The mapped table is used only if mapping is on and it is not empty. An unknown pose gives an
    /// empty map.
    /// </summary>
    public IReadOnlyDictionary<int, string> PartDirections(Part part, bool mapped, string pose)
        => (mapped && part.MappedClips.Count > 0 ? part.MappedClips : part.Clips).TryGetValue(pose, out var directions)
            ? directions
            : new Dictionary<int, string>();

    /// <summary>座位上下文下各部件的资源键（部件 id → 键）。</summary>
    public IReadOnlyDictionary<string, string> SeatParts(RideSeat seat, bool mapped)
    {
        // Only parts with a clip for the seat's Context appear in the result.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in Data.Parts.Values)
        {
            var clips = mapped && part.MappedSeatClips.Count > 0 ? part.MappedSeatClips : part.SeatClips;
            if (clips.TryGetValue(seat.Context, out var key)) result[part.Id] = key;
        }
        return result;
    }

    /// <summary>持有经典整图武器且未穿任何服装时按经典整图绘制。</summary>
    public bool IsClassic(IReadOnlyDictionary<string, string> selection)
        => selection.TryGetValue("weapon", out var weapon) && weapon != "0" && Data.Classic.ContainsKey(weapon)
           && GarmentSlots.All(slot => !selection.TryGetValue(slot, out var id) || id == "0");

    /// <summary>动作的逐帧时长（动作配置的 Wait，默认每帧 3 tick），循环从头开始。</summary>
    public WasReader.AnimationDescription LoadDescription(IReadOnlyDictionary<string, string> selection, string action, int frameCount)
    {
        // Missing or non-positive Wait becomes 3, and values above 255 are capped to fit a byte.
        // Wait 400 gives 255.
        int wait = Data.Actions.TryGetValue(action, out var info) && info.Wait > 0 ? Math.Min(info.Wait, 255) : 3;
        // A negative frameCount gives no frames. Frame indices above 255 are all stored as 255.
        var frames = Enumerable.Range(0, Math.Max(frameCount, 0))
            .Select(i => new WasReader.DescriptionFrame((byte)Math.Min(i, 255), (byte)wait, 0, 0))
            .ToArray();
        return new WasReader.AnimationDescription(frames, []);
    }

    /// <summary>坐骑源附属层的逐帧图；读不到的层记入 Missing。</summary>
    public MountLayers SourceMountLayers(string mountId, string action, int direction)
    {
        // An unknown mount gives no layers and MainNode 0.
        if (!Data.Mounts.TryGetValue(mountId, out var mount)) return new MountLayers([], 0, []);
        // A known mount without layers for this action and direction still reports its MainNode.
        if (!mount.SourceLayers.TryGetValue(action, out var byDirection)
            || !byDirection.TryGetValue(direction, out var sources))
            return new MountLayers([], mount.MainNode, []);
        var layers = new List<MountLayer>();
        var missing = new List<string>();
        // Layers keep the order of the configured source array.
        foreach (var source in sources)
        {
            try
            {
                // Load caches per instance, so repeated calls reuse decoded clips.
                layers.Add(new MountLayer(source.Node, source.Order, source.AboveRider, Load(source.Key).Frames));
            }
            catch (FileNotFoundException)
            {
                // Only missing resources are collected; other decode errors still propagate to the
                // caller.
                missing.Add("缺少坐骑附属层：" + source.Key);
            }
        }
        return new MountLayers([.. layers], mount.MainNode, [.. missing]);
    }
}
