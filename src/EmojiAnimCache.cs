/*
 * Turns an emoji id into a cached animation: the id picks a wdf file and an entry hash, the wdf
 * reader gives that entry's offset and size, and a WasReader decodes its frames into textures plus
 * per-frame draw offsets. Get is the only entry point that fills the cache. It checks the cache
 * under a lock, decodes outside the lock, then stores the result under the lock again. Open wdf
 * readers and decoded entries both live in static dictionaries for the life of the process, and a
 * failed decode or missing file is remembered too, so it is never retried.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// 解码 + 缓存 emoji 动画。
/// emoji 编号 → 查 hash → WdfReader 定位 → WasReader 解码 N 帧 → 缓存 ImageTexture + 帧偏移。
/// </summary>
public static class EmojiAnimCache
{
    /// <summary>emoji 总数上限(0-190)</summary>
    public const int MAX_ID = 190;
    /// <summary>帧时长(100ms)</summary>
    public const float FRAME_SEC = 0.1f;

    /// <summary>emoji 动画缓存条目 · 失败 IsValid=false</summary>
    public sealed class Entry
    {
        public bool IsValid;
        public int FrameNum;
        /// <summary>
        /// Smallest box, in pixels, that holds every frame once each is placed at its offset;
        /// computed as the largest right and bottom edge over all frames.
        /// </summary>
        public Godot.Vector2 MaxSize;
        public Godot.ImageTexture[] Textures = System.Array.Empty<Godot.ImageTexture>();
        /// <summary>
        /// Same length and order as Textures; each is where that frame's top-left goes relative to
        /// the shared box.
        /// </summary>
        public Godot.Vector2[] Offsets = System.Array.Empty<Godot.Vector2>();
    }

    /// <summary>
    /// Shared result for out-of-range ids; it is returned without being stored in the cache.
    /// </summary>
    private static readonly Entry Invalid = new Entry { IsValid = false };
    /// <summary>
    /// Holds invalid entries as well as good ones, so an id that failed to decode keeps returning
    /// its failed entry.
    /// </summary>
    private static readonly Dictionary<int, Entry> _cache = new Dictionary<int, Entry>();
    /// <summary>
    /// A null value marks a path whose file was missing or whose reader was invalid.
    /// </summary>
    private static readonly Dictionary<string, WdfReader> _wdf = new Dictionary<string, WdfReader>();
    /// <summary>
    /// Guards both dictionaries and the hit and miss counters.
    /// </summary>
    private static readonly object _lock = new object();
    private static long _hit, _miss;

    // BqsHash · emoji 0-120 的 wdf hash · 按 id 下标直索
    private static readonly uint[] BqsHash = new uint[]
    {
        1295847816u, 1853525647u, 1076954610u, 3552721044u, 3990239921u, 3366615112u, 2782337201u, 3771134163u, 1462708813u, 2715893287u, 3002376600u, 3991654351u, 993860032u, 2666294756u, 454787878u, 1382010105u, // 000-015
        2912848813u, 3919700593u, 477926852u, 352380776u, 811687356u, 915719759u, 4249060934u, 1336751228u, 1950021903u, 2235513801u, 3594739784u, 1960900090u, 2382390242u, 1537855326u, 3907030953u, 2290431679u, // 016-031
        3202252097u, 4033571742u, 1492820992u, 655187057u, 2901001332u, 3190903022u, 298183232u, 1945354141u, 3436623848u, 1724964988u, 2592865169u, 3393696884u, 1494002331u, 1310769894u, 1152800681u, 2542768010u, // 032-047
        1378600591u, 2829693277u, 3846038890u, 3901444948u, 68667698u, 3331959614u, 432707334u, 4241851683u, 3448703702u, 2542506275u, 241536076u, 314448958u, 2242677963u, 1887092560u, 1489631920u, 2860202818u, // 048-063
        4076591726u, 4232189420u, 3498505860u, 4241140149u, 3858705890u, 2271353759u, 3452523393u, 963399171u, 2959831232u, 2917226350u, 4215743335u, 3987108486u, 365569753u, 3701218951u, 3044567112u, 3265766525u, // 064-079
        2129343522u, 2401287726u, 2716317030u, 292723042u, 4014574629u, 4183102172u, 4115700508u, 2139528734u, 276624883u, 4099788650u, 2578443618u, 3367759523u, 576638850u, 3586214754u, 2830927389u, 1915332364u, // 080-095
        1341579386u, 3743372972u, 1217313750u, 1208397371u, 156713767u, 2057251015u, 3084935361u, 1485268859u, 470535714u, 2868631088u, 3835251562u, 2896374671u, 3982186902u, 1708428735u, 2448085336u, 1354708809u, // 096-111
        943667221u, 1146784672u, 3592760724u, 611393967u, 1688780051u, 2042812914u, 1466206851u, 770780432u, 3612578974u, // 112-120
    };

    // wdf 文件路径(emoji 0-120 用 登陆资源.wdf · 121-190 用 靓号.wdf)
    private static readonly string PathBaozi = AssetPaths.ClientAsset("wdf/登陆资源.wdf");
    private static readonly string PathLiang = AssetPaths.ClientAsset("wdf/靓号.wdf");

    /// <summary>id 是否在 emoji 范围(0-MAX_ID)</summary>
    public static bool IsEmojiId(int id) => id >= 0 && id <= MAX_ID;

    /// <summary>id → (wdf 路径, hash hex) · 越界返回 false</summary>
    private static bool Resolve(int id, out string wdfPath, out string hashHex)
    {
        wdfPath = null; hashHex = null;
        if (id < 0 || id > MAX_ID) return false;
        // Ids 0 to 120 index the hash table directly and format it as eight uppercase hex digits
        // after "0x".
        if (id <= 120)
        {
            // emoji 0-120 → baozi(登陆资源.wdf)· BqsHash[id] 下标直索
            wdfPath = PathBaozi;
            hashHex = "0x" + BqsHash[id].ToString("X8");
            return true;
        }
        // 121-190 → 靓号.wdf · hash 由 id-120 拼接
        string num = (id - 120).ToString();
        string hex = "0x000000";
        // One-digit results get the digit appended directly and two-digit ones get an extra "0"
        // first, e.g. id 125 gives "0x0000005".
        hex = num.Length == 1 ? hex + num : hex + "0" + num;
        wdfPath = PathLiang;
        hashHex = hex;
        return true;
    }

    /// <summary>取 emoji 缓存条目 · 首次解码 + 缓存 · 失败返回 IsValid=false</summary>
    public static Entry Get(int id)
    {
        // Ids outside 0 to MAX_ID return before any lock is taken.
        if (!IsEmojiId(id)) return Invalid;
        lock (_lock)
        {
            if (_cache.TryGetValue(id, out var ent)) { _hit++; return ent; }
        }
        // Decoding runs outside the lock so a slow decode does not block cache hits for other ids;
        // two threads may decode the same id at once.
        var decoded = Decode(id);
        lock (_lock)
        {
            // double-check · 解码期间另一线程可能已缓存
            if (_cache.TryGetValue(id, out var existed)) { _hit++; return existed; }
            // The first result stored wins, and a duplicate decode from a racing thread is dropped
            // by the check above.
            _cache[id] = decoded;
            _miss++;
            GameLog.D($"[EmojiAnimCache·MISS] id={id} valid={decoded.IsValid} 帧数={decoded.FrameNum} 尺寸={decoded.MaxSize} cacheSize={_cache.Count}");
            return decoded;
        }
    }

    /// <summary>取 wdf reader · 按路径缓存 · 同 wdf 跨 id 复用</summary>
    private static WdfReader GetWdf(string path)
    {
        lock (_lock)
        {
            if (_wdf.TryGetValue(path, out var cached)) return cached;
            // The reader is built while the lock is held, so threads opening different wdf files
            // wait on each other.
            if (!System.IO.File.Exists(path)) { GameLog.D($"[EmojiAnimCache] wdf 不存在: {path}"); _wdf[path] = null; return null; }
            var r = new WdfReader(path);
            _wdf[path] = r.IsValid ? r : null;  // 失败也记住 · 避免每次重 IO
            if (!r.IsValid) GameLog.D($"[EmojiAnimCache] WdfReader 无效: {path}");
            return _wdf[path];
        }
    }

    private static Entry Decode(int id)
    {
        if (!Resolve(id, out var wdfPath, out var hashHex)) return new Entry { IsValid = false };
        var wdf = GetWdf(wdfPath);
        if (wdf == null) return new Entry { IsValid = false };
        if (!wdf.GetEntryInfo(hashHex, out long off, out long sz))
        {
            GameLog.D($"[EmojiAnimCache] id={id} wdf 无条目 {hashHex}");
            return new Entry { IsValid = false };
        }
        var was = new WasReader(wdfPath, off, sz);
        if (!was.IsValid || was.FrameNum == 0)
        {
            GameLog.D($"[EmojiAnimCache] id={id} WasReader 无效/0 帧");
            return new Entry { IsValid = false };
        }
        // 解码第 0 方向 · GetFrame 返 FrameData(X/Y 为每帧偏移)· Img=null 跳过
        int n = was.FrameNum;
        var texList = new List<ImageTexture>(n);
        var fxList = new List<int>(n);
        var fyList = new List<int>(n);
        var fwList = new List<int>(n);
        var fhList = new List<int>(n);
        // Both start at 0, so frames with negative X or Y never lower them; a frame at X = -2 ends
        // up 2 pixels right of the shared origin.
        int maxNegX = 0, maxNegY = 0;
        for (int i = 0; i < n; i++)
        {
            var fd = was.GetFrame(0, i);
            if (fd == null || fd.Value.Img == null) continue;      // 单帧解码失败默认跳过
            texList.Add(ImageTexture.CreateFromImage(fd.Value.Img));
            fxList.Add(fd.Value.X);
            fyList.Add(fd.Value.Y);
            fwList.Add(fd.Value.Img.GetWidth());
            fhList.Add(fd.Value.Img.GetHeight());
            if (fd.Value.X > maxNegX) maxNegX = fd.Value.X;
            if (fd.Value.Y > maxNegY) maxNegY = fd.Value.Y;
        }
        // Counts only frames that produced an image, so the frame number can be lower than the
        // reader's FrameNum.
        int newCount = texList.Count;
        if (newCount == 0)
        {
            GameLog.D($"[EmojiAnimCache] id={id} 全帧空 · 无效");
            return new Entry { IsValid = false };
        }
        // Offset[i] = (maxNegX - fx[i], maxNegY - fy[i])
        var offsets = new Godot.Vector2[newCount];
        // For example, frames with X = 3 and 5 and widths 10 and 8 give maxNegX 5, offsets 2 and
        // 0, and right edges 12 and 8, so MaxSize.X is 12.
        int xMax = 0, yMax = 0;
        for (int i = 0; i < newCount; i++)
        {
            offsets[i] = new Godot.Vector2(maxNegX - fxList[i], maxNegY - fyList[i]);
            int right = (maxNegX - fxList[i]) + fwList[i];
            int bottom = (maxNegY - fyList[i]) + fhList[i];
            if (right > xMax) xMax = right;
            if (bottom > yMax) yMax = bottom;
        }
        if (newCount != n) GameLog.D($"[EmojiAnimCache] id={id} 跳空帧 · 总帧={n} 有效={newCount}");
        return new Entry
        {
            IsValid = true,
            Textures = texList.ToArray(),
            Offsets = offsets,
            FrameNum = newCount,
            MaxSize = new Godot.Vector2(xMax, yMax),
        };
    }

    /// <summary>调试打印缓存命中统计</summary>
    public static void PrintStats(string trigger = "")
    {
        // A non-empty trigger is added to the log tag after a separator so that separate dumps can
        // be told apart.
        lock (_lock)
            GameLog.D($"[EmojiAnimCache·STATS{(string.IsNullOrEmpty(trigger) ? "" : "·" + trigger)}] cacheSize={_cache.Count} hit={_hit} miss={_miss}");
    }
}
