/*
 * Turns an item name or numeric item id into a Texture2D icon and caches every decoded result. A
 * name goes through TryResolveItemId, which checks GameData's item id, then its IconRefId, then
 * the built-in name table, and keeps the first id that has an official sha entry or a row in the
 * binary UID index. LoadItemIconByIdCore tries official sha assets first, then the UID index, then
 * the item's IconRefId. Both decoders read PNG bytes directly and otherwise take the first WAS
 * frame. The UID index is parsed lazily into a static map, and textures, including null failures,
 * stay in two static caches until ClearItemIconCacheCore; the instance methods forward WDF-hash
 * requests to OfficialUiTextureLoader.
 */
using System.Buffers.Binary;
using Godot;

/// <summary>
/// [**近代·传统 · UI 工艺**] **道具 ICON**
///
/// 加载、缓存物品 icon：
///   - 先按 itemId 查官服原装 sha 索引（小图 / 大图）；
///   - 再查 道具/_icon_uid_map.bin 索引，按 UID 自「道具图标」资源包取 PNG 或 WAS 首帧；
///   - 物品名经 GameData 与内置名称表解析为 itemId。
/// </summary>
public partial class ItemIconLoader : Node
{
    /// <summary>
    /// Expected value of the first little-endian uint of the UID index header; any other value
    /// makes EnsureIconIndex leave the map empty.
    /// </summary>
    private const uint MxiiMagic = 1229543501u;

    /// <summary>
    /// itemId → (uid, alt) read from the index; Item1 is preferred for small icons and Item2 for
    /// large ones. It stays null until EnsureIconIndex runs and is non-null afterwards, even when
    /// the file is missing or bad.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, (uint, uint)> _iconUidMap;

    public static ItemIconLoader Instance { get; private set; }

    public override void _Ready()
    {

        // A second loader entering the tree frees itself, so Instance keeps pointing at the first
        // one.
        if (Instance != null && Instance != this) { QueueFree(); return; }
        Instance = this;
        GameLog.D("[ItemIconLoader] _Ready · 物品 icon 加载器单例就位");
    }

    public override void _ExitTree()
    {

        // Only the registered instance clears the reference, so a freed duplicate never nulls out
        // the live singleton.
        if (Instance == this) Instance = null;
    }

    // ─────────────────────────── 官服原装 icon ───────────────────────────

    private static readonly System.Collections.Generic.Dictionary<uint, Texture2D> _daojuUidCache = new();
    /// <summary>
    /// Bytes come from OfficialAssetLibrary and are memoized per sha string with ordinal
    /// comparison. The PNG signature picks the decoder, and anything else is decoded as WAS, frame
    /// 0, direction 0. A thrown exception is logged and leaves the result null.
    /// </summary>
    internal static Texture2D LoadOfficialIconByShaCore(string sha)
    {

        if (string.IsNullOrEmpty(sha)) return null;
        if (_officialShaCache.TryGetValue(sha, out var hit)) return hit;
        Texture2D tex = null;
        try
        {
            var data = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(sha));
            if (data != null && data.Length > 0)
            {
                if (IsPngBytes(data))
                {
                    var png = new Image();
                    if (png.LoadPngFromBuffer(data) == Godot.Error.Ok)
                        tex = ImageTexture.CreateFromImage(png);
                }
                else
                {
                    var w = WasReader.FromBytes(data, null);
                    var fr = w.GetFrame(0, 0);
                    if (fr.HasValue && fr.Value.Img != null) tex = ImageTexture.CreateFromImage(fr.Value.Img);
                }
            }
        }
        catch (System.Exception ex)
        {
            GameLog.E("[ItemIconLoader] 官服原装图标解码失败 sha=" + sha + " · " + ex.Message);
        }
        _officialShaCache[sha] = tex;  // 解码失败亦缓存 null
        return tex;
    }


    /// <summary>
    /// Header is three little-endian uints (magic, version, count), followed by count 12-byte
    /// records of int itemId, uint uid and uint alt. Only version 1 is accepted.
    /// </summary>
    private static void EnsureIconIndex()
    {

        if (_iconUidMap != null) return;
        // Assigned before any reading, so a missing or malformed file still leaves an empty
        // non-null map and is never retried; later callers can use ContainsKey and TryGetValue
        // without null checks.
        _iconUidMap = new();

        var raw = ResourcePackRegistry.Get("道具图标", "道具/_icon_uid_map.bin");
        if (raw == null || raw.Length < 12)
        {
            GameLog.E("[ItemIconLoader] 道具二进制索引缺失: 道具/_icon_uid_map.bin");
            return;
        }

        try
        {
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(0, 4));
            uint ver = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4, 4));
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8, 4));
            // The size check runs in ulong arithmetic. Example: count 3 needs at least 12 + 36 =
            // 48 bytes, and a shorter buffer rejects the whole index.
            if (magic != MxiiMagic || ver != 1 || raw.Length < (long)(12ul + count * 12ul))
            {
                GameLog.E($"[ItemIconLoader] 道具二进制索引头无效 magic=0x{magic:X8} ver={ver} count={count}");
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Record i starts at 12 + 12i, so record 2 has itemId at 36, uid at 40 and alt at
                // 44.
                int off = 12 + i * 12;
                int itemId = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(off, 4));
                uint uid = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(off + 4, 4));
                uint alt = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(off + 8, 4));
                // Non-positive ids are skipped, and for a duplicate itemId the first record in the
                // file wins.
                if (itemId > 0 && !_iconUidMap.ContainsKey(itemId))
                    _iconUidMap[itemId] = (uid, alt);
            }
            GameLog.D($"[ItemIconLoader] 道具无名 UID 索引载入 · {_iconUidMap.Count} 物品");
        }
        catch (System.Exception ex)
        {
            GameLog.E("[ItemIconLoader] 二进制索引解析失败: " + ex.Message);
        }
    }



    /// <summary>
    /// Matches the fixed 8-byte PNG signature; buffers shorter than 8 bytes are never treated as
    /// PNG.
    /// </summary>
    private static bool IsPngBytes(byte[] raw)
    {

        return raw.Length >= 8
            && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47
            && raw[4] == 0x0D && raw[5] == 0x0A && raw[6] == 0x1A && raw[7] == 0x0A;
    }

    /// <summary>
    /// Loads from the 道具图标 pack by UID, cached per UID. Zero means "no asset" and returns null
    /// without touching the cache. The WAS branch builds a WasReader and checks IsValid and
    /// FrameNum before asking for frame 0, direction 0.
    /// </summary>
    private static Texture2D LoadDaojuByUid(uint uid)
    {

        if (uid == 0) return null;
        if (_daojuUidCache.TryGetValue(uid, out var hit)) return hit;
        Texture2D tex = null;
        try
        {
            var data = ResourcePackRegistry.GetByUid("道具图标", uid);
            if (data != null && data.Length > 0)
            {
                if (IsPngBytes(data))
                {
                    var png = new Image();
                    if (png.LoadPngFromBuffer(data) == Godot.Error.Ok)
                        tex = ImageTexture.CreateFromImage(png);
                }
                else
                {
                    var w = new WasReader(data);
                    if (w.IsValid && w.FrameNum > 0)
                    {
                        var fr = w.GetFrame(0, 0);
                        if (fr.HasValue && fr.Value.Img != null) tex = ImageTexture.CreateFromImage(fr.Value.Img);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            GameLog.E($"[ItemIconLoader] 道具 UID 加载失败 uid=0x{uid:X8} · {ex.Message}");
        }

        // Empty, undecodable or throwing lookups are cached as null too, so a missing UID is read
        // from the pack only once.
        _daojuUidCache[uid] = tex;
        return tex;
    }

    /// <summary>
    /// Precondition: EnsureIconIndex must already have run, because _iconUidMap is dereferenced
    /// without a null check. A candidate counts only when it has an official sha entry or a UID
    /// row, except that a positive GameData id is returned last as a fallback even without either.
    /// </summary>
    private static bool TryResolveItemId(string itemName, out int itemId)
    {

        itemId = 0;
        if (string.IsNullOrEmpty(itemName)) return false;

        // 先从 GameData 取 itemId / iconRefId
        var gd = GameData.Instance;
        if (gd?.Items != null && gd.Items.TryGetValue(itemName, out var jsonItem))
        {
            var jsonId = jsonItem.Id;
            if (jsonId > 0
                && (OfficialStaticUiAssets.HasItemIconSha(jsonId) || _iconUidMap.ContainsKey(jsonId)))
            {
                itemId = jsonId;
                return true;
            }

            if (jsonItem.IconRefId > 0
                && (OfficialStaticUiAssets.HasItemIconSha(jsonItem.IconRefId) || _iconUidMap.ContainsKey(jsonItem.IconRefId)))
            {
                itemId = jsonItem.IconRefId;
                return true;
            }

            // Inside the GameData branch the name table is only consulted after both the item id
            // and IconRefId lack an asset, and before the bare-id fallback.
            if (_legacyIconIdByName.TryGetValue(itemName, out var legacyIconIdForJson)
                && (OfficialStaticUiAssets.HasItemIconSha(legacyIconIdForJson) || _iconUidMap.ContainsKey(legacyIconIdForJson)))
            {
                itemId = legacyIconIdForJson;
                return true;
            }

            // Returning the id without a known asset still lets LoadItemIconByIdCore try the
            // item's IconRefId fallback through ItemsById.
            if (jsonId > 0)
            {
                itemId = jsonId;
                return true;
            }
        }

        // Names absent from GameData, or any name when GameData or its Items map is not loaded,
        // rely only on the table, and only when the mapped id has an asset.
        if (_legacyIconIdByName.TryGetValue(itemName, out var legacyIconId)
            && (OfficialStaticUiAssets.HasItemIconSha(legacyIconId) || _iconUidMap.ContainsKey(legacyIconId)))
        {
            itemId = legacyIconId;
            return true;
        }

        return false;
    }

    internal static Texture2D LoadItemIconCore(string itemName)
    {

        if (string.IsNullOrEmpty(itemName)) return null;
        // Must come before TryResolveItemId, which reads _iconUidMap directly.
        EnsureIconIndex();

        if (!TryResolveItemId(itemName, out var itemId)) return null;

        // false selects the small-icon preference order.
        return LoadItemIconByIdCore(itemId, false);
    }

    /// <summary>
    /// **物品 icon 加载 · 按 itemId**<br/>
    /// 顺序：官服原装 sha 索引 → 道具 UID 索引 → 素材 IconRefId 兜底。
    /// <paramref name="large"/> 为 true 时优先取大图，否则优先取小图。
    /// </summary>
    internal static Texture2D LoadItemIconByIdCore(int itemId, bool large)
    {

        // Non-positive ids return null before any lookup or index load.
        if (itemId <= 0) return null;

        // For large icons the pic532 sha is tried first and the ico sha second; for small icons
        // the order is reversed. An empty sha simply yields null, and the next one is tried.
        if (OfficialStaticUiAssets.TryGetItemIconSha(itemId, out var icoSha, out var pic532Sha))
        {
            var t = large
                ? LoadOfficialIconByShaCore(pic532Sha) ?? LoadOfficialIconByShaCore(icoSha)
                : LoadOfficialIconByShaCore(icoSha) ?? LoadOfficialIconByShaCore(pic532Sha);
            if (t != null) return t;
        }

        EnsureIconIndex();
        // With no UID row for itemId, the item's IconRefId is tried instead: first its official
        // sha pair, then its own UID row.
        if (!_iconUidMap.TryGetValue(itemId, out var uids))
        {
            // 素材兜底：ItemsById.icon_ref_id
            if (GameData.Instance?.ItemsById != null
                && GameData.Instance.ItemsById.TryGetValue(itemId, out var itemFallback)
                && itemFallback.IconRefId > 0)
            {
                if (OfficialStaticUiAssets.TryGetItemIconSha(
                        itemFallback.IconRefId, out var rIco, out var rPic))
                {
                    var officialIcon = large
                        ? LoadOfficialIconByShaCore(rPic) ?? LoadOfficialIconByShaCore(rIco)
                        : LoadOfficialIconByShaCore(rIco) ?? LoadOfficialIconByShaCore(rPic);
                    if (officialIcon != null) return officialIcon;
                }

                // If IconRefId has no row either, TryGetValue leaves uids as (0, 0), which the
                // next check turns into null.
                _iconUidMap.TryGetValue(itemFallback.IconRefId, out uids);
            }
        }

        // Example: row (0x1234, 0) with large = true makes LoadDaojuByUid(0) return null, so the
        // call falls back to 0x1234.
        if (uids.Item1 == 0 && uids.Item2 == 0) return null;
        if (large) return LoadDaojuByUid(uids.Item2) ?? LoadDaojuByUid(uids.Item1);
        var icon = LoadDaojuByUid(uids.Item1);
        return icon ?? LoadDaojuByUid(uids.Item2);
    }

    /// <summary>按物品名取大图 icon。</summary>
    internal static Texture2D LoadItemIconLargeCore(string itemName)
    {
        // Same path as LoadItemIconCore, but passes large = true to the id loader.
        if (string.IsNullOrEmpty(itemName)) return null;

        EnsureIconIndex();

        if (!TryResolveItemId(itemName, out var itemId)) return null;

        return LoadItemIconByIdCore(itemId, true);
    }

    /// <summary>
    /// Builds a label from the UID index only; it ignores sha assets and the IconRefId fallback.
    /// </summary>
    internal static string GetArtLabelCore(string itemName)
    {

        if (string.IsNullOrEmpty(itemName)) return null;
        EnsureIconIndex();

        if (!TryResolveItemId(itemName, out var itemId)) return null;

        if (!_iconUidMap.TryGetValue(itemId, out var u)) return null;

        // alt is preferred when non-zero. Example: uid 0x1A2B with alt 0 gives "uid:0x00001A2B".
        var art = u.Item2 != 0 ? u.Item2 : u.Item1;
        return art == 0 ? null : $"uid:0x{art:X8}";
    }

    /// <summary>
    /// Drops decoded textures, including cached nulls, so they are decoded again on next use; the
    /// UID index stays loaded.
    /// </summary>
    internal static void ClearItemIconCacheCore()
    {

        _daojuUidCache.Clear();
        _officialShaCache.Clear();
    }

    /// <summary>
    /// Entry counts of the UID cache and the sha cache, cached null results included.
    /// </summary>
    internal static (int DaojuIcon, int Wdf) GetItemIconStatsCore()
    {

        return (_daojuUidCache.Count, _officialShaCache.Count);
    }


    // ─────────────────────────── 静态接口 ───────────────────────────

    internal static Texture2D LoadItemIcon(string itemName, bool useBigIcon = false)
    {
        // Picks the large or small name path; both resolve the name the same way.
        return useBigIcon ? LoadItemIconLargeCore(itemName) : LoadItemIconCore(itemName);
    }

    internal static Texture2D LoadItemIconById(int itemId, bool large = false)
    {

        return LoadItemIconByIdCore(itemId, large);
    }

    internal static Texture2D LoadItemIconLarge(string itemName)
    {

        return LoadItemIconLargeCore(itemName);
    }

    /// <summary>有 itemId 时先按 id 取，取不到再按物品名取。</summary>
    internal static Texture2D LoadItemIconByRef(int itemId, string itemName, bool preferLarge)
    {
        // The id path is skipped for ids ≤ 0. The name path runs whenever the id gives no texture,
        // and an empty name ends in null.
        var tex = itemId > 0 ? LoadItemIconByIdCore(itemId, preferLarge) : null;
        return tex ?? (preferLarge ? LoadItemIconLargeCore(itemName) : LoadItemIconCore(itemName));
    }

    /// <summary>按「道具/…」键读道具图标资源包的原始字节。</summary>
    internal static byte[] ReadItemPackBytes(string key)
        => string.IsNullOrEmpty(key) ? null : ResourcePackRegistry.Get("道具图标", key);

    // ─────────────────────────── 实例接口 ───────────────────────────

    /// <summary>按 WDF hash 取首帧。</summary>
    internal Texture2D LoadIconByHash(string wdfFile, uint hash)
    {
        // Frame 0, direction 0 of the given hash.
        return OfficialUiTextureLoader.LoadByWdfHash(wdfFile, hash, 0, 0);
    }

    /// <summary>按 WDF hash · 帧号取帧。</summary>
    internal Texture2D LoadIconByHash(string wdfFile, uint hash, int frame, int dir = 0)
    {
        return OfficialUiTextureLoader.LoadByWdfHash(wdfFile, hash, frame, dir);
    }

    /// <summary>按 WDF hash 取全部帧。</summary>
    internal Texture2D[] LoadFrames(string wdfFile, uint hash, int dir = 0)
    {
        return OfficialUiTextureLoader.LoadFramesByWdfHash(wdfFile, hash, dir);
    }

    public void ClearCache()
    {
        // Clears OfficialUiTextureLoader's cache only; this class's static item caches are cleared
        // by ClearItemIconCacheCore.
        OfficialUiTextureLoader.ClearCache();
    }

    public (int DaojuIconCached, int WdfCached, int WdfCaching) GetStats()
    {
        // Returns OfficialUiTextureLoader's WDF statistics as they are.
        return OfficialUiTextureLoader.GetWdfStats();
    }

    internal string GetArtLabel(string itemName)
    {
        return GetArtLabelCore(itemName);
    }


    /// <summary>
    /// Keyed by sha with ordinal comparison; it holds null for shas that failed to decode.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _officialShaCache =
        new(System.StringComparer.Ordinal);

    /// <summary>物品名 → 图标 itemId 的兜底表。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> _legacyIconIdByName =
        new(System.StringComparer.Ordinal)
        {
            ["铁蒺黎"] = 21346,
            ["回龙摄魂镖"] = 20369,
            ["回龙镊魂镖"] = 20369,

            ["照妖"] = 3165,
            ["捆仙"] = 3374,

            ["灵光宝匣"] = 5001,
            ["金箍棒"] = 5009,
            ["纸人"] = 5171,

            ["碧玉葫芦"] = 6001,
            ["葫芦"] = 6001,
            ["飞剑"] = 6002,
            ["拭剑石"] = 6003, ["试剑石"] = 6003,
            ["金甲仙衣"] = 6004,
            ["缚妖索"] = 6005,
            ["天师符"] = 6006,
            ["织女扇"] = 6007,
            ["雷兽"] = 6008,
            ["鬼脸面具"] = 6009,
            ["玄冰面具"] = 6010,
            ["神木面具"] = 6011,
            ["金钱镖"] = 6012,
            ["落雨金钱"] = 6013,
            ["捆仙绳"] = 6014,
            ["缚龙索"] = 6015,
            ["现形符"] = 6016,
            ["照妖镜"] = 6017,
            ["惊魂铃"] = 6018,
            ["鬼泣"] = 6019,
            ["缩地尺"] = 6021,
            ["影蛊"] = 6022,
            ["混元伞"] = 6023,
            ["聚妖铃"] = 6024,
            ["万鬼幡"] = 6025,
            ["落宝金钱"] = 6026,
            ["断线木偶"] = 6027,
            ["傀儡"] = 6028,
            ["五彩娃娃"] = 6029,
            ["通灵宝玉"] = 6031,
            ["聚宝盆"] = 6032,
            ["乾坤玄火塔"] = 6033,
            ["七杀"] = 6034,
            ["干将莫邪"] = 6035,
            ["罗汉珠"] = 6036,
            ["慈悲"] = 6037,
            ["曼陀罗"] = 6038,
            ["毫毛"] = 6039,
            ["伏魔天书"] = 6041,
            ["金刚杵"] = 6042,
            ["普渡"] = 6043,
            ["分水"] = 6044,
            ["镇海珠"] = 6045,
            ["奇门五行令"] = 6046,
            ["兽王令"] = 6048,
            ["失心钹"] = 6049,
            ["赤焰"] = 6050,
            ["五火神焰印"] = 6051,
            ["摄魂"] = 6052,
            ["九幽"] = 6053,
            ["忘情"] = 6054,
            ["嗜血幡"] = 6056,
            ["无尘扇"] = 6057,
            ["风袋"] = 6058,
            ["迷魂灯"] = 6059,
            ["定风珠"] = 6060,
            ["发瘟匣"] = 6061,
            ["清心咒"] = 6062,
            ["七宝玲珑灯"] = 6063,
            ["番天印"] = 6064,
            ["无字经"] = 6065,
            ["九黎战鼓"] = 6066,
            ["盘龙壁"] = 6067,
            ["神行飞剑"] = 6068,
            ["汇灵盏"] = 6069,
            ["五色旗盒"] = 6070,
            ["降魔斗篷"] = 6072,
            ["灵玉"] = 6073, ["附灵玉"] = 6073,
            ["月影"] = 6074,
            ["神木宝鼎"] = 6075,
            ["斩魔"] = 6076,
            ["天煞"] = 6078,
            ["金蟾"] = 6079,
            ["宝烛"] = 6080,
            ["幽灵珠"] = 6081,
            ["重明战鼓"] = 6082,
            ["梦云幻甲"] = 6083,
            ["河图洛书"] = 6084,
            ["炽焰丹珠"] = 6085,
            ["翡翠芝兰"] = 6086,
            ["太虚玉液"] = 6087,
            ["蟠龙玉璧"] = 6088,
            ["九梵清莲"] = 6089,
            ["苍灵雪羽"] = 6090,
            ["烽火狼烟"] = 6091,
            ["舞雪冰蝶"] = 6092,
            ["紫火如意"] = 6093,
            ["凌波仙符"] = 6094,
            ["归元圣印"] = 6095,
            ["落星飞鸿"] = 6096,
            ["流影云笛"] = 6097,
            ["软烟罗锦"] = 6098,
            ["谷玄星盘"] = 6099,
            ["千斗金樽"] = 6100,
            ["宿幕星河"] = 6101,
            ["北冥巨鳞"] = 6102,
            ["血魄元幡"] = 6103,
            ["翠碧玉箫"] = 6104,
            ["冷龙石磐"] = 6105,
            ["琉璃云罩"] = 6106,
            ["灵钵"] = 6107,
            ["云雷鼓"] = 6108,
            ["葬龙笛"] = 6109,
            ["会神珠"] = 6110,
            ["神匠袍"] = 6111,
            ["琉璃灯"] = 6112,

            ["锢魂命谱"] = 7500,
            ["相思寒针"] = 7501,
            ["缚仙蛛丝"] = 7502,
            ["真阳令旗"] = 7503,
            ["煞魂冥灯"] = 7504,
            ["静心禅珠"] = 7505,
            ["青狮獠牙"] = 7506,
            ["断穹巨剑"] = 7507,
            ["伏魔灵圈"] = 7508,
            ["神匠火炮"] = 7509,
            ["天雷音鼓"] = 7510,
            ["九霄龙锥"] = 7511,
            ["风舞心经"] = 7512,
            ["冥火炼炉"] = 7513,
            ["三彩琉璃"] = 7514,
            ["化怨清莲"] = 7515,
            ["寒霜盾戟"] = 7516,
            ["宁心道符"] = 7517,
            ["定神仙琴"] = 7518,
            ["赤炎战笛"] = 7519,
            ["护体灵盾"] = 7520,

            ["乾坤金卷"] = 7521,
            ["乾坤木卷"] = 7522,
            ["乾坤水卷"] = 7523,
            ["乾坤火卷"] = 7524,
            ["乾坤土卷"] = 7525,

            ["惊兽云尺"] = 7526,
            ["战神宝典"] = 7527,
            ["百变如意"] = 7528,
            ["夔牛战鼓"] = 7529,
            ["神龟法杖"] = 7530,

            ["噬魔神壶"] = 7532,
            ["饕餮巨斧"] = 7534,
            ["饕餮神像"] = 7535,
            ["饕餮战车"] = 7536,

            ["龙华宝枝"] = 7538,
        };

}
