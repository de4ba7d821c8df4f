/*
 * MapParser turns a tiled .map file into Sprite2D children that stream in and out around the
 * camera, and builds an AStarGrid2D from obstacle bytes stored in the same file. LoadMap first
 * clears everything through UnloadMap, which bumps _mapGeneration. It may then take geometry from
 * a server tile manifest, scans the header for per-block offsets and LLEC obstacles, and builds
 * the grid and navigation layer. UpdateLoadedBlocks and RequestArea fill a queue that _Process
 * drains into LoadBlock, which decodes on the main thread or in Task.Run. Decoded results are
 * committed on the main thread and dropped when the generation they captured is stale. Failed
 * blocks are kept in a per-generation set so they are not queued again. Blocks far outside the
 * view are evicted once a budget is exceeded.
 */
using Godot;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.World;

using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public partial class MapParser : Node2D
{
    /// <summary>
    /// LoadMap overwrites this. GetCurrentMapNumericId reads its file name to find the server
    /// manifest, so the value must be the numeric map file path.
    /// </summary>
    [Export] public string MapPath = "res://client/assets/maps/1001.map";

    // ===== 子图块参数（回归成功版本）=====
    private int _blockW = 320;   // 与老版本一致
    /// <summary>
    /// Logical block size in world pixels. A block index times these gives the block's world
    /// origin, e.g. index (2,3) is origin (640,720). Decoded images of other sizes are scaled to
    /// this size when drawn.
    /// </summary>
    private int _blockH = 240;

    /// <summary>
    /// Logical map size. ParseMapHeader reads it from the file and may replace it with the manifest
    /// width and height. A value of zero means no map is loaded, and most public entry points
    /// return early on it.
    /// </summary>
    private uint _mapWidth;
    private uint _mapHeight;
    /// <summary>
    /// Always starts at (0,0) and counts 20-pixel cells, so a grid coordinate equals world pixels
    /// divided by 20.
    /// </summary>
    private Rect2I _gridRegion;
    /// <summary>
    /// Number of existing blocks inside the last streaming range, whether or not they are loaded.
    /// It sets both the eviction budget and the eviction target.
    /// </summary>
    private int _desiredBlockCount;
    /// <summary>
    /// Incremented by UnloadMap. Background decodes and navigation fetches capture it and discard
    /// their result when it has changed.
    /// </summary>
    private int _mapGeneration;
    private const int MAX_DECODE_PER_FRAME = 4;  // 每帧最多处理4个块
    /// <summary>
    /// Upper bound on chunks TryResolveDntsPayload reads while looking for a DNTS chunk.
    /// </summary>
    private const int MaxWebpExtensionSkipChunks = 32;

    /// <summary>
    /// World-pixel top-left corners of blocked 20×20 cells collected by ParseLLEC. They are
    /// reapplied whenever navigation layer 0 is rebuilt.
    /// </summary>
    private readonly List<Vector2> _obstaclePositions = new();
    /// <summary>
    /// Keyed by the block's world pixel origin, unlike _blockOffsets and _loadedBlocks, which use
    /// block indices. Convert with index × _blockW/_blockH.
    /// </summary>
    private readonly Dictionary<Vector2I, Godot.Image> _blockImages = new();
    // 伴生块 RGBA 缓存
    // 键 = worldKey（像素坐标原点，与 _blockImages 同帧），值 = img.GetData() 的结果
    private readonly Dictionary<Vector2I, byte[]> _blockRgbaBytes = new();
    /// <summary>
    /// Block index to file offset. Only non-zero offsets are stored, so ContainsKey doubles as
    /// "this block exists in the file".
    /// </summary>
    private Dictionary<Vector2I, uint> _blockOffsets = new();
    /// <summary>
    /// Block index to the sprite drawn for it. A key here means the block is registered and must
    /// not be decoded again.
    /// </summary>
    private Dictionary<Vector2I, Sprite2D> _loadedBlocks = new();  // Sprite2D 为子节点切片
    /// <summary>
    /// The queue and _enqueuedBlocks are kept in step: every enqueue adds to the set, and _Process
    /// removes a key from the set when it dequeues it. This lets RequestArea skip keys that are
    /// already queued.
    /// </summary>
    private Queue<Vector2I> _loadQueue = new();  // 加载队列
    /// <summary>
    /// Mirror of _loadQueue used for constant-time duplicate checks.
    /// </summary>
    private HashSet<Vector2I> _enqueuedBlocks = new();
    /// <summary>后台 WebP/JPEG 解码在飞图块（锁外解码，主线程提交）。</summary>
    private readonly HashSet<Vector2I> _decodingBlocks = new();
    /// <summary>子线程解码开关 · env MAP_DECODE_SYNC=1 退回原主线程解码</summary>
    public static readonly bool BackgroundDecode = OS.GetEnvironment("MAP_DECODE_SYNC") != "1";

    /// <summary>
    /// Block indices that failed any decode path, JPEG included. IsBlockFailed reads this set, and
    /// a failed block is skipped by every loader until the generation changes.
    /// </summary>
    private readonly HashSet<Vector2I> _webpFailures = new();
    /// <summary>
    /// Generation the failure set belongs to. EnsureWebpGenerationState clears the set whenever
    /// this differs from _mapGeneration.
    /// </summary>
    private int _webpFailureGeneration = -1;
    /// <summary>
    /// Generation for which _sortedBlockOffsets was built. A value of -1 forces a rebuild.
    /// </summary>
    private int _blockEndCacheGeneration = -1;
    /// <summary>
    /// Sorted distinct non-zero block offsets, used to find where a block's data ends in the file.
    /// </summary>
    private uint[] _sortedBlockOffsets = Array.Empty<uint>();

    /// <summary>
    /// May differ from MapPath when the manifest supplies source_map_path. All file reads use this
    /// path.
    /// </summary>
    private string _mapFilePath = "";     // 当前.map文件路径
    /// <summary>
    /// Ratio of native file pixels to logical pixels. A native block is _blockW × scale wide, e.g.
    /// 320 × 1.25 = 400.
    /// </summary>
    public float SourcePixelScale { get; private set; } = 1f;
    /// <summary>
    /// A sentinel that no real block range equals, so the first UpdateLoadedBlocks after a load
    /// always rebuilds the queue.
    /// </summary>
    private Rect2I _loadedRect = new(-1, -1, 0, 0);       // 当前加载区域
    public AStarGrid2D? AstarGrid { get; private set; }  // A* 无阻挡网格（public）
    public Rect2I GridRegion => _gridRegion;   // public 访问

    /// <summary>
    /// Logical size in world pixels, after any manifest override.
    /// </summary>
    public Vector2 MapSize => new Vector2(_mapWidth, _mapHeight);
    /// <summary>
    /// Viewport expanded by one block on each side. While its size is zero,
    /// EvictDistantBlocksIfNeeded does nothing.
    /// </summary>
    public Rect2 StreamingBounds { get; private set; }
    /// <summary>
    /// Extra layer number to its sprites, so SetExtraLayerOpacity can reach every sprite of that
    /// layer.
    /// </summary>
    private readonly Dictionary<int, System.Collections.Generic.List<Sprite2D>> _extraLayerSprites = new();
    /// <summary>
    /// Block index to the extra-layer sprites created for it, so eviction can free them along with
    /// the base sprite.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Vector2I, System.Collections.Generic.List<Sprite2D>> _extraBlockSprites = new();
    /// <summary>
    /// Last opacity set per extra layer. It is also applied to extra sprites created later; layers
    /// never set use 1.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, float> _extraLayerOpacities = new();
    /// <summary>
    /// Guards the cached manifest JSON document, which TryGetOfficialMap may build from more than
    /// one thread.
    /// </summary>
    private readonly object _officialMapDocLock = new();
    /// <summary>
    /// Generation the registered portal cells belong to. A mismatch makes replay skip them and
    /// RememberPortalCells clear them.
    /// </summary>
    private int _registeredPortalGeneration = -1;
    /// <summary>
    /// Navigation layer to the portal cells last registered while that layer was active. They are
    /// reopened every time the layer is applied.
    /// </summary>
    private readonly Dictionary<int, System.Collections.Generic.List<Vector2I>> _registeredPortalCellsByLayer = new();

    /// <summary>官服高清瓦片缩放倍数（265 块资源均为 400×300）。</summary>
    private const float OfficialHdTileScale = 1.25f;

    /// <summary>
    /// Data holds encoded image bytes. SourceSize is the exact pixel size the decoded image must
    /// have.
    /// </summary>
    private sealed record OfficialExtraTile(int Layer, byte[] Data, Vector2I SourceSize);

    // ===== 外部查询 API =====

    /// <summary>按块的世界像素原点取块像素数据（用于 GM 重迭层等外部系统做切片直读）</summary>
    /// <param name="bx">块原点世界像素 X</param>
    /// <param name="by">块原点世界像素 Y</param>
    /// <param name="rgbaBytes">输出的 RGBA8 字节流，长度 = 图宽 × 图高 × 4</param>
    public bool TryGetBlockRgbaBytes(int bx, int by, out byte[] rgbaBytes)
    {
        // The key is a world pixel origin, so callers pass (640,720), not the block index (2,3).
        // Only blocks currently registered and not evicted are found.
        var key = new Vector2I(bx, by);
        return _blockRgbaBytes.TryGetValue(key, out rgbaBytes);
    }

    /// <summary>按块的世界像素原点取块像素数据（含宽高，对齐 SetCustomTileFromBytes 的 width/height 入参）</summary>
    /// <param name="bx">块原点世界像素 X</param>
    /// <param name="by">块原点世界像素 Y</param>
    /// <param name="rgbaBytes">输出的 RGBA8 字节流</param>
    /// <param name="width">输出的块标宽</param>
    /// <param name="height">输出的块标高</param>
    /// <returns>若块尚未加载则返回 false</returns>
    public bool TryGetBlockRgbaBytes(int bx, int by, out byte[] rgbaBytes, out int width, out int height)
    {
        // Succeeds only when both the byte cache and the image are present under the same world
        // key.
        var key = new Vector2I(bx, by);
        if (_blockRgbaBytes.TryGetValue(key, out rgbaBytes)
            && _blockImages.TryGetValue(key, out var img))
        {
            // Width and height are those of the stored image, which can be larger than _blockW ×
            // _blockH (e.g. 400×300). The byte length is width × height × 4.
            width = img.GetWidth();
            height = img.GetHeight();
            return true;
        }
        // Out parameters are zeroed on failure so callers can't mistake stale values for a loaded
        // block.
        rgbaBytes = null;
        width = 0;
        height = 0;
        return false;
    }
    
    /// <summary>获取指定区域的地图图像（合并子图块）</summary>
    public Godot.Image GetMapImage(Rect2I rect)
    {
        // Pixels with no loaded block behind them keep whatever CreateEmpty gave them. Only
        // registered blocks are copied in.
        var result = Godot.Image.CreateEmpty(rect.Size.X, rect.Size.Y, false, Image.Format.Rgba8);
        // Integer division snaps the rectangle start down to the block grid, e.g. x=700 becomes
        // 640.
        int startBlockX = rect.Position.X / _blockW * _blockW;
        int startBlockY = rect.Position.Y / _blockH * _blockH;
        // Steps one logical block at a time until the bottom edge of the rectangle.
        for (int by = startBlockY; by < rect.Position.Y + rect.Size.Y; by += _blockH)
        {
            for (int bx = startBlockX; bx < rect.Position.X + rect.Size.X; bx += _blockW)
            {
                var key = new Vector2I(bx, by);
                if (_blockImages.TryGetValue(key, out var blockImg))
                {
                    // Overlap between the block and the rectangle. For a rect at (300,100) of size
                    // 100×50 and the block at (0,0): srcX=300, dstX=0 and
                    // copyW=min(320,400)-300=20.
                    int srcX = Mathf.Max(rect.Position.X, bx) - bx;
                    int srcY = Mathf.Max(rect.Position.Y, by) - by;
                    int dstX = Mathf.Max(rect.Position.X, bx) - rect.Position.X;
                    int dstY = Mathf.Max(rect.Position.Y, by) - rect.Position.Y;
                    int copyW = Mathf.Min(bx + _blockW, rect.Position.X + rect.Size.X) - Mathf.Max(rect.Position.X, bx);
                    int copyH = Mathf.Min(by + _blockH, rect.Position.Y + rect.Size.Y) - Mathf.Max(rect.Position.Y, by);
                    for (int py = 0; py < copyH; py++)
                    {
                        for (int px = 0; px < copyW; px++)
                        {
                            // Logical coordinates are rescaled to the stored image's real size,
                            // taking the nearest pixel. With a 400-wide image, logical x=160 reads
                            // pixel 200.
                            Color color = blockImg.GetPixel(
                                (srcX + px) * blockImg.GetWidth() / _blockW,
                                (srcY + py) * blockImg.GetHeight() / _blockH);
                            result.SetPixel(dstX + px, dstY + py, color);
                        }
                    }
                }
            }
        }
        return result;
    }
    
    /// <summary>判断某个块是否已加载</summary>
    public bool IsBlockLoaded(Vector2I worldBlockPos) => _blockImages.ContainsKey(worldBlockPos);
    /// <summary>
    /// Takes a world pixel position rather than an index, and converts it by integer division
    /// before checking whether the file has data for that block.
    /// </summary>
    public bool BlockExists(Vector2I worldBlockPos)
    {
        // Guards the division when block size is zero.
        if (_blockW == 0 || _blockH == 0) return false;
        var blockIndex = new Vector2I(worldBlockPos.X / _blockW, worldBlockPos.Y / _blockH);
        return _blockOffsets.ContainsKey(blockIndex);
    }
    /// <summary>单块加载完成（参数为块的世界像素原点）。</summary>
    public event Action<Vector2I>? OnBlockLoaded;
    /// <summary>块被淘汰（Rect2 世界像素区）；消费方（TownMap）据此清残留 HD 小地图小块</summary>
    public event Action<Rect2, Vector2>? OnBlocksEvicted;

    public override void _Ready() { }

    /// <summary>
    /// 加载 .map 地图文件
    /// </summary>
    /// <param name="path"></param>
    public void LoadMap(string path)
    {
        // MapPath is updated before UnloadMap and TryGetOfficialMap because the manifest lookup
        // derives its map id from MapPath. Setting it later would read the previous map's
        // manifest.
        MapPath = path;  // 同步路径
        
        // Clears the previous map and bumps the generation, so decodes still in flight for the old
        // map are discarded when they finish.
        UnloadMap();
        _mapFilePath = path;
        // Reset before the manifest check so a map without a manifest always uses 1:1 pixels.
        SourcePixelScale = 1f;
        // A manifest can set the native-to-logical scale and redirect the file path. The path
        // comes from a hex uid string resolved through AssetPaths.ClientAsset.
        if (TryGetOfficialMap(out var official))
        {
            if (official.TryGetProperty("source_pixel_scale", out var sourceScale))
                SourcePixelScale = sourceScale.GetSingle();
            if (official.TryGetProperty("source_map_path", out var sourcePath))
                _mapFilePath = AssetPaths.ClientAsset(sourcePath.GetString());
        }
        // The header parse needs SourcePixelScale to compute block counts, and it fills
        // _obstaclePositions. That is why it must run before the grid is built.
        ParseMapHeader();
        // The grid is built from obstacles collected above. Afterwards, a numeric file name such
        // as 1001 is taken as the scene id, and navigation layer 0 is applied for it; non-numeric
        // names skip that step.
        InitializeAStarGrid();

        // 把当前地图解析为 int sceneId 应用官服导航层
        if (int.TryParse(System.IO.Path.GetFileNameWithoutExtension(path), out int loadedSceneId))
            ApplyNavigationLayer(loadedSceneId, 0);
    }

    /// <summary>
    /// 卸载当前地图：清节点 / 清集合 / 释放所有 Image / 清队列
    /// 必须在 LoadMap 前调用，确保切图时数据与内存一起释放
    /// </summary>
    public void UnloadMap()
    {
        // 释放所有 Godot 节点（Sprite2D 图块切片）
        foreach (var child in GetChildren())
            child.QueueFree();

        // 清数据集合
        _obstaclePositions.Clear();
        // Offsets are cleared so BlockExists and the loaders find nothing until the next header
        // parse.
        _blockOffsets.Clear();
        // The sprites themselves were queued for freeing with the other children above; this only
        // drops the references.
        _loadedBlocks.Clear();

        // 显式释放每个 Image 的原生内存
        foreach (var img in _blockImages.Values)
            img?.Dispose();
        // Images are disposed before the dictionary is cleared. The same objects are not
        // referenced anywhere else in this class after this point.
        _blockImages.Clear();
        // The byte cache holds managed arrays only, so clearing it is enough.
        _blockRgbaBytes.Clear();

        _loadQueue.Clear();
        _enqueuedBlocks.Clear();
        // Clearing the in-flight set lets the same keys load for the next map. Results from tasks
        // still running are filtered by the bumped generation.
        _decodingBlocks.Clear();
        // Extra-layer sprites were children and are already queued for freeing; stored opacities
        // are dropped as well.
        _extraLayerSprites.Clear();
        _extraBlockSprites.Clear();
        _extraLayerOpacities.Clear();

        // 世代 +1 · 使在飞的 Task.Run 子线程结果被丢弃，而非写到新地图
        _mapGeneration++;
        // Runs after the generation increment, so the failure set and the offset cache are stamped
        // with the new generation.
        ResetWebpGenerationState();
        // Clears pending navigation requests and stored portal cells, and ties them to the new
        // generation.
        ResetNavigationLayerState();
        AstarGrid = null;
        _mapWidth = 0;
        _mapHeight = 0;
        _desiredBlockCount = 0;
        // A zero-size StreamingBounds turns eviction off until the next UpdateLoadedBlocks.
        StreamingBounds = new Rect2();

        // 重置增量状态
        _loadedRect = new Rect2I(-1, -1, 0, 0);
    }

    /// <summary>加载初始区域，并返回已加载的块位置集合</summary>
    public List<Vector2I> LoadInitialBlocks(Vector2 spawnWorldPos)
    {
        // UpdateLoadedBlocks only fills the queue. The returned list holds world-origin keys of
        // blocks already decoded when this is called, not the keys just queued.
        UpdateLoadedBlocks(spawnWorldPos);
        return new List<Vector2I>(_blockImages.Keys);
    }
    /// <summary>切图前同步预热当前视窗：本图已解码的数据先进入首帧，剩余块由后续图集推进。</summary>
    public void PrewarmAreaSync(Vector2 centerWorldPos, Vector2 viewSize)
    {
        // Nothing to prewarm until a header has been parsed.
        if (_mapWidth == 0 || _mapHeight == 0) return;
        // View sizes of 10 pixels or less are treated as unknown and replaced with 1600×900.
        float viewW = viewSize.X > 10f ? viewSize.X : 1600f;
        float viewH = viewSize.Y > 10f ? viewSize.Y : 900f;
        var view = new Rect2(centerWorldPos - new Vector2(viewW, viewH) * 0.5f,
            new Vector2(viewW, viewH));
        // Same one-block margin on each side that UpdateLoadedBlocks uses, so the same blocks end
        // up resident.
        var bounds = new Rect2(view.Position - new Vector2(_blockW, _blockH),
            view.Size + new Vector2(_blockW * 2, _blockH * 2));
        var range = BlockRange(bounds);
        for (int by = range.Position.Y; by < range.End.Y; by++)
            for (int bx = range.Position.X; bx < range.End.X; bx++)
            {
                var key = new Vector2I(bx, by);
                // Loaded, failed and empty blocks are skipped. A block still decoding in the
                // background may also load here; ApplyDecodedBlock later drops the background
                // result because the key is already in _loadedBlocks.
                if (!_loadedBlocks.ContainsKey(key) && !IsBlockFailed(key)
                    && _blockOffsets.TryGetValue(key, out var offset))
                    LoadBlock(key, offset, true);  // 预热同步加载（冷启动边地图不白）
        }
    }

    /// <summary>控制摄像头移动时动态加载/卸载SP块</summary>
    public void UpdateLoadedBlocks(Vector2 centerPos)
    {
        // Without map dimensions there is no block range. Otherwise the view comes from
        // FollowCamera, or from a viewport-sized rect centred on centerPos when no camera instance
        // exists.
        if (_mapWidth == 0 || _mapHeight == 0) return;
        // 见 FollowCamera.WorldViewRect（可见范围计算唯一源头）
        var view = FollowCamera.Instance?.WorldViewRect
            ?? new Rect2(centerPos - GetViewportRect().Size / 2, GetViewportRect().Size);
        // 视口外扩一圈块
        StreamingBounds = new Rect2(view.Position - new Vector2(_blockW, _blockH),
            view.Size + new Vector2(_blockW * 2, _blockH * 2));
        // StreamingBounds is the view plus one block on each side. Its block range decides what is
        // queued.
        Rect2I blockRect = BlockRange(StreamingBounds);
        // While the camera stays inside the same block range, the queue and counts are left alone.
        if (blockRect == _loadedRect) return; // 区域未变，跳过

        _loadedRect = blockRect;
        // The queue is rebuilt from scratch, so keys added by RequestArea are dropped whenever the
        // range changes.
        _loadQueue.Clear();  // 一清后重排队
        _enqueuedBlocks.Clear();

        int desired = 0;
        var pending = new List<Vector2I>();
        for (int by = blockRect.Position.Y; by < blockRect.End.Y; by++)
        {
            for (int bx = blockRect.Position.X; bx < blockRect.End.X; bx++)
            {
                var key = new Vector2I(bx, by);
                if (!_blockOffsets.ContainsKey(key)) continue;
                // Every existing block in range counts toward the desired total, loaded or not, so
                // the eviction budget follows the size of the area.
                desired++;
                // Loaded, in-flight and failed blocks are not queued again.
                if (_loadedBlocks.ContainsKey(key) || _decodingBlocks.Contains(key)
                    || IsBlockFailed(key)) continue;
                pending.Add(key);
            }
        }
        // Stored for EvictDistantBlocksIfNeeded, which runs right after and after every
        // registration.
        _desiredBlockCount = desired;

        // 按图块原点距视口中心由近及远装队
        var viewCenter = view.GetCenter();
        // Nearest first, measured from each block's top-left origin to the view centre using
        // squared distance, which keeps the same order without square roots.
        pending.Sort((a, b) => new Vector2(a.X * _blockW, a.Y * _blockH).DistanceSquaredTo(viewCenter)
            .CompareTo(new Vector2(b.X * _blockW, b.Y * _blockH).DistanceSquaredTo(viewCenter)));
        foreach (var key in pending) { _loadQueue.Enqueue(key); _enqueuedBlocks.Add(key); }
        // Eviction runs here so that moving far away frees old blocks even before any new block
        // finishes loading.
        EvictDistantBlocksIfNeeded();
        GameLog.D($"[地图·镜头加载] view={view} blocks={blockRect} queued={pending.Count} loaded={_loadedBlocks.Count}/{_blockOffsets.Count}");
    }

    /// <summary>
    /// Converts world pixels to a clamped block-index range whose End is exclusive. Example: bounds
    /// x from -320 to 1920 on a 1000-wide map gives start 0 and end min(ceil(1000/320)=4,
    /// ceil(1920/320)=6)=4.
    /// </summary>
    private Rect2I BlockRange(Rect2 bounds)
    {
        // Floor keeps blocks that are partly covered on the left and top; negative positions clamp
        // to 0.
        var start = new Vector2I(Math.Max(0, (int)Math.Floor(bounds.Position.X / _blockW)),
            Math.Max(0, (int)Math.Floor(bounds.Position.Y / _blockH)));
        // Ceil keeps blocks that are partly covered on the right and bottom, capped at the number
        // of blocks the logical map holds.
        var end = new Vector2I(Math.Min((int)Math.Ceiling(_mapWidth / (double)_blockW),
                                        (int)Math.Ceiling(bounds.End.X / _blockW)),
            Math.Min((int)Math.Ceiling(_mapHeight / (double)_blockH),
                     (int)Math.Ceiling(bounds.End.Y / _blockH)));
        // When bounds lie wholly outside the map, the size can be zero or negative, and loops over
        // the range do nothing.
        return new Rect2I(start, end - start);
    }
    /// <summary>判断区域内的块是否均已就绪（过渡幕依赖）。</summary>
    public bool IsAreaLoaded(Rect2 bounds)
    {
        // A block counts as ready when it is loaded, has no data, or has failed, so a failed block
        // never keeps a transition waiting.
        var range = BlockRange(bounds);
        for (int by = range.Position.Y; by < range.End.Y; by++)
            for (int bx = range.Position.X; bx < range.End.X; bx++)
            {
                var key = new Vector2I(bx, by);
                // IsBlockLoaded expects a world origin, hence the multiplication by block size.
                if (_blockOffsets.ContainsKey(key)
                    && !IsBlockLoaded(new Vector2I(bx * _blockW, by * _blockH))
                    && !IsBlockFailed(key))
                    return false;
        }
        return true;
    }
    /// <summary>把指定区域的块追加到加载队列（过渡幕用 · 绕过视口判定）。</summary>
    public void RequestArea(Rect2 bounds)
    {
        // Keys are appended after anything already queued and are not sorted by distance.
        var range = BlockRange(bounds);
        for (int by = range.Position.Y; by < range.End.Y; by++)
            for (int bx = range.Position.X; bx < range.End.X; bx++)
            {
                var key = new Vector2I(bx, by);
                // Skips absent, loaded, in-flight, already queued and failed blocks, so repeated
                // calls add nothing new.
                if (!_blockOffsets.ContainsKey(key) || _loadedBlocks.ContainsKey(key)
                    || _decodingBlocks.Contains(key) || _enqueuedBlocks.Contains(key)
                    || IsBlockFailed(key))
                    continue;
                _loadQueue.Enqueue(key);
                _enqueuedBlocks.Add(key);
            }
    }

    public override void _Process(double delta)
    {
        // Streaming pauses during battle; the queue is kept and resumes afterwards.
        if (SceneManager.Instance?.IsInBattle == true) return;
        int processed = 0;
        // Only calls to LoadBlock count toward the four-per-frame limit. With background decoding
        // this limits dispatches per frame, not finished blocks.
        while (_loadQueue.Count > 0 && processed < MAX_DECODE_PER_FRAME)
        {
            // Keys can become stale while queued, so each one is checked again below.
            var key = _loadQueue.Dequeue();
            // Kept in step with the queue so RequestArea can enqueue this key again if it is
            // requested later.
            _enqueuedBlocks.Remove(key);
            if (!_loadedBlocks.ContainsKey(key) && !IsBlockFailed(key)
                && !_decodingBlocks.Contains(key)
                && _blockOffsets.TryGetValue(key, out var offset))
            {
                // LoadBlock either finishes the block synchronously or marks it in flight before
                // returning.
                LoadBlock(key, offset);
                processed++;
            }
        }
    }

    /// <summary>
    /// Reads the header, the per-block offset table and every block's LLEC chunk. Image chunks are
    /// only located later, in LoadBlock.
    /// </summary>
    private void ParseMapHeader()
    {
        // MapSliceFile.Open returning null leaves the dimensions at the zero set by UnloadMap, so
        // grid building and streaming then do nothing.
        using var file = MapSliceFile.Open(_mapFilePath);
        if (file == null)
        {
            GameLog.E("[MapParser] 无法打开地图文件: " + _mapFilePath);
            return;
        }

        // 1. 跳过GIFm(4字节)
        var data = file.GetBuffer(4);

        // 2. 读取宽高
        _mapWidth = file.Get32();
        // Width and height are read as two 32-bit values right after the 4-byte signature.
        _mapHeight = file.Get32();
        // The native size is kept because the offset table has one entry per native block, even
        // after the manifest replaces the logical size.
        var nativeWidth = _mapWidth;
        var nativeHeight = _mapHeight;
        // The manifest's width and height become the logical map size used by the grid and block
        // ranges.
        if (TryGetOfficialMap(out var geometry))
        {
            _mapWidth = geometry.GetProperty("width").GetUInt32();
            _mapHeight = geometry.GetProperty("height").GetUInt32();
        }
        // Example: native 1600×1200 with scale 1.25 gives native blocks of 400×300, hence 4×4 = 16
        // offset entries.
        uint wBlocks = (uint)Math.Ceiling(nativeWidth / (_blockW * (double)SourcePixelScale));
        uint hBlocks = (uint)Math.Ceiling(nativeHeight / (_blockH * (double)SourcePixelScale));
        GameLog.I($"[MapParser·SourceGeometry] source={_mapFilePath} native={nativeWidth}x{nativeHeight} logical={_mapWidth}x{_mapHeight} pixel_scale={SourcePixelScale}");
        uint totalBlocks = wBlocks * hBlocks;
        GameLog.D($"[MapParser] 地图尺寸: {_mapWidth}x{_mapHeight}，分块: {wBlocks}x{hBlocks}={totalBlocks}");

        // 3. 读取全部偏移
        var offsetList = new List<uint>();
        // One 32-bit offset per block in row-major order, followed by a 4-byte marker that is
        // skipped.
        for (int i = 0; i < totalBlocks; i++)
            offsetList.Add(file.Get32());

        // 4. 读MPAA结束标记
        file.Seek(file.Position + 4);

        // 5. 遍历每个块，解析PAGE+LLEC
        for (int i = 0; i < totalBlocks; i++)
        {
            // A zero offset means the block has no data. It is not recorded, so BlockExists is
            // false and no loader touches it.
            if (offsetList[i] == 0) continue; // 跳过空块

            // Row-major index to column and row. With 4 blocks per row, i=6 is block (2,1).
            int bx = i % (int)wBlocks;
            int by = i / (int)wBlocks;
            var blockKey = new Vector2I(bx, by);
            // Only the offset is stored; image data is left for LoadBlock to read on demand.
            _blockOffsets[blockKey] = offsetList[i]; // 只记偏移，不解析
            // Logical world origin of the block, used to place its obstacle cells.
            var blockPos = new Vector2(bx * _blockW, by * _blockH);

            // 跳过PAGE区，直接定位JPEG/LLEC
            ulong pos = offsetList[i];
            file.Seek(pos);
            // Each block starts with a count of 32-bit entries that is skipped together with the
            // entries.
            uint pageHeaderCount = file.Get32();
            // Example: a count of 3 moves past 4 + 3×4 = 16 bytes to reach the first chunk header.
            pos += 4 + pageHeaderCount * 4; // 跳过PAGE区，直接定位JPEG/LLEC

            while (true)
            {
                file.Seek(pos);
                // Stops when fewer than 8 bytes remain for a tag and size.
                if (file.Length < 8 || file.Position >= file.Length - 8) { break; }
                var tagStr = file.GetBuffer(4).GetStringFromAscii();
                uint size = file.Get32();
                pos += 8;

                // Only LLEC chunks are read here; they hold one byte per 20-pixel cell.
                if (tagStr == "LLEC")
                {
                    var llecData = file.GetBuffer((int)size);
                    ParseLLEC(llecData, blockPos);
                    pos += size;
                    continue;
                }
                // Listed chunk types are skipped by their size; any other tag ends the scan for
                // this block.
                if (!(tagStr == "GEPJ" || tagStr == "2GPJ" || tagStr == "PBEW" || tagStr == "1GNP" || tagStr == "DNTS" || IsWebpExtensionChunkTag(tagStr)
                      || tagStr == "GIRB" || tagStr == "KSAM" || tagStr == "2SAM" || tagStr == "BLOK"))
                    break; // 非数据 chunk 则停

                pos += size;
            }
        }
    }

    // 解析LLEC块，提取障碍点
    private void ParseLLEC(byte[] data, Vector2 pos)
    {
        // 每行16格，每格20x20像素
        for (int i = 0; i < data.Length; i++)
        {
            // Any non-zero byte marks its cell as blocked. Rows are 16 cells of 20 pixels, i.e.
            // 320 pixels, the logical block width.
            if (data[i] != 0)
            {
                // Example: i=35 is column 3, row 2, so the obstacle sits at pos + (60,40).
                Vector2 obstaclePos = pos + new Vector2((i % 16) * 20, (i / 16) * 20);
                _obstaclePositions.Add(obstaclePos);
            }
        }
        // 障碍点已全部收集，A*在ParseMapHeader结束后统一初始化
    }

    // 块键与文件偏移直接传入
    private void LoadBlock(Vector2I blockKey, uint fileOffset, bool forceSync = false)
    {
        // A block that already failed in this generation is never read again.
        if (IsBlockFailed(blockKey)) { return; }
        // The file is opened per block. Every read, including the DNTS lookup inside
        // TryDispatchWebp, happens before this method returns, and background work only receives
        // byte arrays.
        using var file = MapSliceFile.Open(_mapFilePath);
        if (file == null)
        {
            // An unopenable file is not recorded as a failure, so the block can be tried again
            // later.
            return;
        }

        // Logical world origin used for the sprite position and the world key.
        Vector2 position = new Vector2(blockKey.X * _blockW, blockKey.Y * _blockH);

        // 用之前记录的偏移直接定位
        ulong pos = fileOffset;
        file.Seek(pos);
        uint pageHeaderCount = file.Get32();
        // Same page-entry skip as in ParseMapHeader.
        pos += 4u + pageHeaderCount * 4u; // 跳过PAGE区，直接定位JPEG/LLEC

        // Tracks whether any image chunk was handed to a decoder, so a block with none can be
        // marked failed below.
        bool emitted = false;   // 是否已派发图像数据
        while (true)
        {
            file.Seek(pos);
            if (file.Length < 8 || file.Position >= file.Length - 8) { break; }
            var tagStr = file.GetBuffer(4).GetStringFromAscii();
            uint size = file.Get32();
            pos += 8;

            // The first image chunk found wins; later chunks in the block are not read.
            if (tagStr == "GEPJ" || tagStr == "2GPJ" || tagStr == "PBEW" || tagStr == "1GNP")
            {
                byte[] raw = file.GetBuffer((int)size);
                // TryDispatchWebp handles WebP, PNG, manifest tiles and 8-byte payloads that point
                // to a DNTS chunk. It returns false only for plain data in the other tags, which
                // then takes the JPEG path.
                if (TryDispatchWebp(tagStr, raw, file, position, blockKey, forceSync))
                {
                    emitted = true;
                    break;
                }
                // Synchronous requests decode on this thread; others go to DispatchDecode, which
                // may still decode synchronously when BackgroundDecode is off.
                if (forceSync) RenderBlock(raw, position, blockKey);
                else DispatchDecode(raw, position, blockKey);  // JPEG 子线程解码
                emitted = true;
                break;
            }
            // LLEC, DNTS and the other listed tags are skipped to reach an image chunk; any other
            // tag ends the search.
            if (!(tagStr == "LLEC" || tagStr == "DNTS" || tagStr == "GIRB" || tagStr == "KSAM"
                  || tagStr == "2SAM" || tagStr == "BLOK"
                  || IsWebpExtensionChunkTag(tagStr)))
                break;
            pos += size;
        }
        // With no image chunk, the block is marked failed so streaming stops asking for it.
        if (!emitted && !IsBlockFailed(blockKey))
            RejectWebp(blockKey, "no decodable image chunk in block");
    }

    /// <summary>子线程解码提交（JPEG）：锁外解码，主线程登记；世代戳不符则丢弃。</summary>
    private void DispatchDecode(byte[] raw, Vector2 pos, Vector2I blockKey)
    {
        // MAP_DECODE_SYNC=1 时退回主线程解码
        if (!BackgroundDecode) { RenderBlock(raw, pos, blockKey); return; }
        // The in-flight mark keeps _Process, UpdateLoadedBlocks and RequestArea from dispatching
        // the same block again before the result arrives.
        _decodingBlocks.Add(blockKey);
        // Captured so results can be matched against the map that was current at dispatch time.
        int gen = _mapGeneration;
        // World key computed here so the deferred call does not depend on later state.
        var worldKey = new Vector2I((int)pos.X, (int)pos.Y);
        // Repair, decode, RGBA conversion, byte extraction and texture creation all happen inside
        // this task; only registration is deferred to the main thread.
        Task.Run(() =>
        {
            try
            {
                var decodeSw = System.Diagnostics.Stopwatch.StartNew();
                byte[]? repaired = JpegRepair(raw);
                // The same 100-byte threshold as RenderBlock. Shorter output is treated as
                // unusable.
                if (repaired is null || repaired.Length < 100)
                {
                    // The shared sets are only changed on the main thread. Background failures
                    // remove the key and mark the block failed through a deferred call, so it is
                    // not queued again.
                    Callable.From(() => { _decodingBlocks.Remove(blockKey); if (gen == _mapGeneration) RejectWebp(blockKey, "JPEG repair produced no usable data"); }).CallDeferred();
                    return;
                }
                // A fresh image per decode; ownership moves to ApplyDecodedBlock, which stores or
                // disposes it.
                var img = new Godot.Image();
                if (img.LoadJpgFromBuffer(repaired) != Error.Ok)
                {
                    // Disposed before reporting so a failed decode leaves no native image behind.
                    img.Dispose();
                    Callable.From(() => { _decodingBlocks.Remove(blockKey); if (gen == _mapGeneration) RejectWebp(blockKey, "JPEG decode failed"); }).CallDeferred();
                    return;
                }
                // RGBA8 gives GetData a fixed layout of 4 bytes per pixel.
                img.Convert(Godot.Image.Format.Rgba8);
                byte[] rgbaBytes = img.GetData(); // BG thread read-only
                var tex = ImageTexture.CreateFromImage(img);
                // Decode time is measured before the deferred call, so waiting for the main thread
                // is not counted.
                long decodeMs = decodeSw.ElapsedMilliseconds;
                // CallDeferred runs the commit on the main thread, where the shared dictionaries
                // are changed.
                Callable.From(() => ApplyDecodedBlock(img, tex, pos, blockKey, worldKey, gen, decodeMs, rgbaBytes)).CallDeferred();
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged with their type and message.
                GameLog.E($"[MapParser·后台解码·BG-ERR] key={blockKey} · {ex.GetType().Name} · {ex.Message}");
                // Only the in-flight mark is removed; the block is not marked failed, so a later
                // range change can queue it again.
                Callable.From<bool>(() => _decodingBlocks.Remove(blockKey)).CallDeferred();
            }
        });
    }

    /// <summary>主线程注册已解码图块（复用 WebP 轨道注册路径）· 世代不符则丢弃。</summary>
    private void ApplyDecodedBlock(Godot.Image img, ImageTexture tex, Vector2 pos, Vector2I blockKey, Vector2I worldKey, int gen, long decodeMs, byte[]? rgbaBytes = null)
    {
        // The in-flight mark is cleared first so the key is free to load again even when this
        // result is dropped.
        _decodingBlocks.Remove(blockKey);
        // Results are dropped when the map changed since dispatch, or when the block was
        // registered by another path meanwhile, e.g. a synchronous prewarm.
        if (gen != _mapGeneration || _loadedBlocks.ContainsKey(blockKey))
        {
            img?.Dispose(); // 切图后或块已加载则丢弃
            return;
        }
        // Both the JPEG and WebP tracks end in the same registration.
        RegisterLoadedBlock(img, tex, pos, blockKey, worldKey, rgbaBytes);
        // Only decodes of 3 ms or more are logged; the WebP track passes 0 and is never logged
        // here.
        if (decodeMs >= 3) GameLog.D($"[Perf·地图解码] 后台块解码 key={blockKey} 耗时={decodeMs}ms(主线程 0 阻塞)");
    }

    /// <summary>
    /// 渲染子图块
    /// </summary>
    private void RenderBlock(byte[] data, Vector2 pos, Vector2I blockKey)
    {
        // JPEG修复
        byte[]? repaired = JpegRepair(data);
        // Results under 100 bytes are treated as unusable and the block is marked failed.
        if (repaired == null || repaired.Length < 100)
        {
            // Failing JPEG data is recorded so the block is not retried this generation.
            RejectWebp(blockKey, "JPEG repair produced no usable data");
            return; // 数据过小不能传入
        }
        // Decoding happens on the calling thread, which is the main thread whenever this path is
        // taken.
        var img = new Godot.Image();
        var result = img.LoadJpgFromBuffer(repaired);
        if (result == Error.Ok)
        {
            // 统一为 Rgba8 后取原始字节缓存
            img.Convert(Godot.Image.Format.Rgba8);
            // After the RGBA8 conversion above, the bytes are width × height × 4, e.g. 320×240
            // gives 307200.
            byte[]? rgbaBytes = img.GetData();
            var texture = ImageTexture.CreateFromImage(img);
            // World key derived from the logical position, matching RegisterLoadedBlock's
            // dictionaries.
            Vector2I worldKey = new Vector2I((int)pos.X, (int)pos.Y);
            RegisterLoadedBlock(img, texture, pos, blockKey, worldKey, rgbaBytes);
        }
        else
        {
            // The image is disposed before the failure is recorded.
            img.Dispose();
            RejectWebp(blockKey, "JPEG decode failed");
        }
    }

    /// <summary>主线程登记已加载的子图块（JPEG / WebP 两条解码轨道共享）。</summary>
    private void RegisterLoadedBlock(Godot.Image img, ImageTexture texture, Vector2 pos, Vector2I blockKey, Vector2I worldKey, byte[]? rgbaBytes)
    {
        // 若调用方未给字节流，则从图像取
        if (rgbaBytes is null)
        {
            // Bytes are produced here only when the caller had none, converting the image in place
            // to RGBA8 if needed.
            if (img.GetFormat() != Godot.Image.Format.Rgba8)
                img.Convert(Godot.Image.Format.Rgba8);
            rgbaBytes = img.GetData();
        }
        // Image and bytes share the world key so TryGetBlockRgbaBytes can match them.
        _blockImages[worldKey] = img;
        _blockRgbaBytes[worldKey] = rgbaBytes;
        // Scale maps any texture size onto one logical block. A 400×300 texture gets scale 0.8 on
        // both axes and covers exactly 320×240.
        var sprite = new Sprite2D
        {
            Texture = texture,
            Centered = false,
            Position = pos,
            ZIndex = 0,
            // 缩放至标准块尺寸，所有块大小统一，不出现切块和空白
            Scale = new Vector2(
                (float)_blockW / texture.GetWidth(),
                (float)_blockH / texture.GetHeight()
            )
        };

        // Added as a child so UnloadMap's child sweep frees it.
        AddChild(sprite);
        // From here on the loaders treat this block as done.
        _loadedBlocks[blockKey] = sprite;
        // Listeners receive the world pixel origin, not the block index.
        OnBlockLoaded?.Invoke(worldKey);
        // Each registration can push the count over budget, so eviction runs here as well.
        EvictDistantBlocksIfNeeded();
    }

    private void EvictDistantBlocksIfNeeded()
    {
        // No streaming bounds means no view to keep blocks around, so nothing is evicted.
        if (StreamingBounds.Size.X <= 0 || StreamingBounds.Size.Y <= 0) return;
        const int budgetMultiplier = 2; const int budgetMargin = 16; const int currentMinimum = 160;
        const int retainMargin = 24; const int coldStartMinimum = 128;
        // Example: 40 desired blocks gives a budget of max(96, 160) = 160 and a target of max(64,
        // 128) = 128.
        int budget = Math.Max(_desiredBlockCount * budgetMultiplier + budgetMargin, currentMinimum);
        // Eviction starts only once the loaded count exceeds the budget.
        if (_loadedBlocks.Count <= budget) return;
        // Blocks are then removed until the count reaches the target, leaving room before the
        // budget is hit again.
        int target = Math.Max(_desiredBlockCount + retainMargin, coldStartMinimum);
        // Keep zone: streaming bounds grown by two more blocks on each side. Blocks inside it are
        // never evicted, so the count can stay above target.
        var retain = new Rect2(StreamingBounds.Position - new Vector2(_blockW * budgetMultiplier, _blockH * budgetMultiplier),
            StreamingBounds.Size + new Vector2(_blockW * (budgetMultiplier * 2), _blockH * (budgetMultiplier * 2)));
        var range = BlockRange(retain); var center = StreamingBounds.GetCenter();
        var distantBlocks = new List<(Vector2I Key, float DistanceSquared)>();
        foreach (var key in _loadedBlocks.Keys)
        {
            // Loaded keys are block indices, compared against the keep zone's index range.
            if (key.X >= range.Position.X && key.X < range.End.X && key.Y >= range.Position.Y && key.Y < range.End.Y) continue;
            // Distance is measured from the block centre, unlike the load order, which uses the
            // origin.
            var blockCenter = new Vector2((key.X + 0.5f) * _blockW, (key.Y + 0.5f) * _blockH);
            distantBlocks.Add((key, blockCenter.DistanceSquaredTo(center)));
        }
        if (distantBlocks.Count == 0) return;
        // Farthest first, so the blocks closest to the view are the last to go.
        distantBlocks.Sort((a, b) => b.DistanceSquared.CompareTo(a.DistanceSquared));
        int evicted = 0;
        // Stops at the target even if more blocks lie outside the keep zone.
        for (int i = 0; i < distantBlocks.Count && _loadedBlocks.Count > target; i++)
        {
            var key = distantBlocks[i].Key;
            if (_loadedBlocks.TryGetValue(key, out var sprite))
            {
                // The sprite may already be freed, e.g. by an unload, so it is checked before
                // QueueFree.
                if (GodotObject.IsInstanceValid(sprite)) sprite.QueueFree();
                _loadedBlocks.Remove(key);
            }
            // Extra-layer sprites belong to the block and are freed with it.
            RemoveExtraBlockSprites(key);
            // The image dictionaries use world origins, hence the conversion from the index.
            var worldKey = new Vector2I(key.X * _blockW, key.Y * _blockH);
            if (_blockImages.TryGetValue(worldKey, out var image))
            {
                // Native image memory is released explicitly before removal.
                image.Dispose(); _blockImages.Remove(worldKey);
            }
            _blockRgbaBytes.Remove(worldKey);
            evicted++;
        }
        if (evicted > 0)
        {
            GameLog.D($"[MapParser·P1-2淘汰] evicted={evicted} resident={_loadedBlocks.Count} target={target} max={budget}");
            // Listeners get the keep zone and its centre to clear their own per-block data outside
            // it.
            OnBlocksEvicted?.Invoke(retain, center);
        }
    }

    /// <summary>
    /// 初始化A*无阻挡网格
    /// </summary>
    private void InitializeAStarGrid()
    {
        // No map dimensions means no grid; AstarGrid stays null and callers skip navigation.
        if (_mapWidth == 0 || _mapHeight == 0) { return; }

        int cellSize = 20; // 每个格子20像素
        // Integer division drops a partial last cell, e.g. a 1010-pixel map gives 50 columns.
        int gridW = (int)_mapWidth / cellSize;
        int gridH = (int)_mapHeight / cellSize;
        AstarGrid = new AStarGrid2D();
        _gridRegion = new Rect2I(0, 0, gridW, gridH);
        AstarGrid.Region = _gridRegion;
        AstarGrid.CellSize = new Vector2(cellSize, cellSize);
        // 欧氏启发式；仅在无障碍时允许对角线移动
        AstarGrid.DefaultComputeHeuristic = AStarGrid2D.Heuristic.Euclidean;
        AstarGrid.DefaultEstimateHeuristic = AStarGrid2D.Heuristic.Euclidean;
        AstarGrid.DiagonalMode = AStarGrid2D.DiagonalModeEnum.OnlyIfNoObstacles;
        // Update builds the points from Region and CellSize; points can be marked solid only after
        // this call.
        AstarGrid.Update();

        // 遍历所有障碍点，换算成格子编号，设为不可通行
        foreach (var obstaclePos in _obstaclePositions)
        {
            // WorldToGrid clamps, so obstacles past the grid edge land on the last row or column
            // instead of being dropped.
            Vector2I gridPos = WorldToGrid(obstaclePos);
            // HasPoint only rejects when the grid has no cells at all, since the clamp keeps every
            // other result inside.
            if (_gridRegion.HasPoint(gridPos))
            {
                AstarGrid.SetPointSolid(gridPos, true);
            }
        }
    }

    /// <summary>
    /// 把世界像素坐标换算成A*网格坐标
    /// </summary>
    private Vector2I WorldToGrid(Vector2 worldPos)
    {
        int cellSize = 20;
        // Truncates to a cell and clamps to the grid, e.g. world (65,41) becomes cell (3,2).
        int gx = Mathf.Clamp((int)((worldPos.X - _gridRegion.Position.X) / cellSize), 0, _gridRegion.Size.X - 1);
        int gy = Mathf.Clamp((int)((worldPos.Y - _gridRegion.Position.Y) / cellSize), 0, _gridRegion.Size.Y - 1);
        return new Vector2I(gx, gy);
    }

    // ================================================================
    // 小地图接口（本图 NPC / 传送门标记）
    // ================================================================

    /// <summary>
    /// 收集当前地图的所有小地图标记。
    /// 数据来自 GameData（NPC 刷新点 + 传送门入口）；
    /// 传送门作为出口标记（Name 为空，图标区分）。
    /// 地图未加载时返回空列表。
    /// </summary>
    public List<MinimapMarker> GetMinimapMarkers()
    {
        var markers = new List<MinimapMarker>();
        // The scene comes from SceneManager, not from this parser's map path.
        int currentScene = SceneManager.Instance?.CurrentSceneId ?? -1;
        // Without a scene or game data the list is returned empty.
        if (currentScene < 0 || GameData.Instance == null) return markers;

        foreach (var npc in GameData.Instance.Npcs)
        {
            if (npc.SceneId != currentScene) continue;
            markers.Add(new MinimapMarker
            {
                Type = MinimapMarkerType.Npc,
                WorldPos = new Vector2(npc.X * 20f, npc.Y * 20f),
                Name = npc.Name ?? "",
                Category = MapNpcColorToCategory(npc.Color)
            });
        }

        foreach (var tp in GameData.Instance.TeleportPoints)
        {
            // Only portals leaving the current scene are shown.
            if (tp.FromScene != currentScene) continue;
            markers.Add(new MinimapMarker
            {
                Type = MinimapMarkerType.Teleport,
                WorldPos = new Vector2(tp.X * 20f, tp.Y * 20f),
                Name = "",
                Category = MinimapNpcCategory.Exit
            });
        }

        return markers;
    }

    /// <summary>
    /// MapNPC 表 Color 字段 → 小地图标记分类。
    ///   0 白 = 普通 NPC
    ///   2 蓝 = 商店 NPC
    ///   3 黄 = 特殊/功能 NPC
    ///   4 青 = 传送 NPC（自由传送点）
    ///   5 绿 = 任务 NPC
    /// </summary>
    private static MinimapNpcCategory MapNpcColorToCategory(int color) => color switch
    {
        2 => MinimapNpcCategory.Business,
        3 => MinimapNpcCategory.Special,
        4 => MinimapNpcCategory.Teleport,
        5 => MinimapNpcCategory.Quest,
        _ => MinimapNpcCategory.Normal
    };


    /// <summary>
    /// JPEG 数据修复
    /// </summary>
    private byte[] JpegRepair(byte[] input)
    {
        // Rebuilds stored block data marker by marker into a stream LoadJpgFromBuffer accepts. i
        // and count always advance together, so count equals i throughout.
        var output = new List<byte>();
        int i = 0;
        int end = input.Length;
        int count = 0;

        // Each iteration expects a 0xFF at the current position. The first byte that isn't one
        // ends the loop, and the output so far is returned; empty input returns an empty array,
        // which callers reject.
        while (count < end && input[i] == 0xFF)
        {
            output.Add(0xFF);
            i++;
            count++;
            if (count >= end) break;

            byte marker = input[i];
            switch (marker)
            {
                case 0xD8: // SOI
                    output.Add(0xD8);
                    i++;
                    count++;
                    continue;
                // These markers are removed entirely: the 0xFF already written is taken back and
                // the marker byte is skipped.
                case 0xA0: // 私有标记：丢弃前导 FF
                    i++; count++;
                    if (output.Count > 0) output.RemoveAt(output.Count - 1);
                    continue;
                // Copies the marker, its two length bytes and length-2 body bytes, stopping early
                // at the end of input.
                case 0xC0: case 0xC4: case 0xDB: // SOF0 / DHT / DQT 段
                    output.Add(marker); i++; count++;
                    if (count + 2 > end) continue;
                    int len = (input[i] << 8) | input[i + 1];
                    output.Add(input[i++]); output.Add(input[i++]);
                    count += 2;
                    for (int j = 0; j < len - 2 && count < end; j++) { output.Add(input[i++]); count++; }
                    continue;
                case 0xDA: // SOS 段：数据中的 FF 转义为 FF 00，末尾补 FF D9
                    // Writes the SOS marker followed by two fixed bytes in place of the stored
                    // length bytes.
                    output.Add(0xDA); output.Add(0x00); output.Add(0x0C);
                    i++; count++;
                    if (count + 2 > end) continue;
                    // Reads the stored length and copies length-2 header bytes, e.g. a stored
                    // length of 10 copies 8 bytes.
                    int sosLen = (input[i] << 8) | input[i + 1]; i += 2; count += 2;
                    for (int j = 2; j < sosLen && count < end; j++, count++) output.Add(input[i++]);
                    // Three fixed bytes are appended after the copied header.
                    output.Add(0x00); output.Add(0x3F); output.Add(0x00);
                    // Entropy data is copied up to, but not including, the last two input bytes.
                    // Each 0xFF is followed by a 0x00, the JPEG byte-stuffing rule for scan data.
                    while (count < end - 2)
                    {
                        if (input[i] == 0xFF) { output.Add(0xFF); output.Add(0x00); i++; count++; }
                        else { output.Add(input[i++]); count++; }
                    }
                    // The stream always ends with an EOI marker; this is the only branch that
                    // returns early.
                    output.Add(0xFF); output.Add(0xD9);
                    return output.ToArray();
                case 0xD9: // EOI
                    output.Add(0xD9); i++; count++;
                    continue;
                case 0xE0: // APP0：余下数据原样拷贝
                    // After this copy count equals end, so the outer loop stops.
                    while (count < end) { output.Add(input[i++]); count++; }
                    continue;
            }
            // Any other marker byte is skipped without being copied, leaving only the 0xFF written
            // above.
            i++; count++;
        }
        return output.ToArray();
    }

    /// <summary>当前载入的 .map 文件路径。</summary>
    public string SourceMapPath => _mapFilePath;
    private int GetCurrentMapNumericId()
    {
        // MapPath is preferred over the source file path because the manifest may have redirected
        // _mapFilePath to a uid-named file.
        var name = !string.IsNullOrEmpty(MapPath)
            ? System.IO.Path.GetFileNameWithoutExtension(MapPath)
            : !string.IsNullOrEmpty(_mapFilePath)
                ? System.IO.Path.GetFileNameWithoutExtension(_mapFilePath)
                : null;
        // Non-numeric names give 0, which GetServerTileManifest treats as "no manifest".
        return int.TryParse(name, out var id) ? id : 0;
    }

    private MapTileManifestDto? GetServerTileManifest()
    {
        var mapId = GetCurrentMapNumericId();
        // Only positive ids are looked up in the client store.
        return mapId > 0 ? DORSAREN.Autoload.ClientStore.Instance?.GetMapTileManifest(mapId) : null;
    }

    /// <summary>
    /// Compared by reference: a new manifest instance from the store rebuilds the document even if
    /// its contents are unchanged.
    /// </summary>
    private MapTileManifestDto? _cachedManifestRef;  // 上次构建几何文档所用的清单
    /// <summary>
    /// Cached document whose root element TryGetOfficialMap hands out.
    /// </summary>
    private System.Text.Json.JsonDocument? _cachedOfficialMapDoc;  // 由清单生成的几何文档缓存
    private bool TryGetOfficialMap(out JsonElement map)
    {
        // Callers get default when there is no manifest.
        map = default;
        var manifest = GetServerTileManifest();
        if (manifest is null) return false;
        lock (_officialMapDocLock)  // 后台预热线程与主线程共用
        {
            // Rebuilding disposes the old document, so elements taken from it earlier become
            // unusable; callers read the returned element straight away.
            if (!ReferenceEquals(manifest, _cachedManifestRef) || _cachedOfficialMapDoc is null)
            {
                _cachedOfficialMapDoc?.Dispose();
                using var stream = new System.IO.MemoryStream(128);
                using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("width", manifest.Width);
                    writer.WriteNumber("height", manifest.Height);
                    writer.WriteNumber("source_pixel_scale", manifest.SourcePixelScale);
                    // A zero uid omits the path, so LoadMap keeps the given path. A uid of 0x1A is
                    // written as "0x0000001A".
                    if (manifest.SourceMapUid != 0) writer.WriteString("source_map_path", $"0x{manifest.SourceMapUid:X8}");
                    writer.WriteEndObject();
                }
                _cachedOfficialMapDoc = System.Text.Json.JsonDocument.Parse(stream.ToArray());
                _cachedManifestRef = manifest;
            }
            // Returned while holding the lock; the element stays valid until the next rebuild.
            map = _cachedOfficialMapDoc.RootElement; 
            return true;
        }
    }

    private List<OfficialExtraTile> ReadOfficialExtraTiles(Vector2I block)
    {
        var result = new List<OfficialExtraTile>();
        var manifest = GetServerTileManifest();
        if (manifest?.ExtraTiles == null || manifest.ExtraTiles.Count == 0) return result;
        // Blocks per row is the ceiling of the logical width over _blockW, e.g. 1000 gives 4, and
        // the manifest is indexed row-major.
        int blocksPerRow = (int)((_mapWidth + _blockW - 1u) / (uint)_blockW);
        int index = block.Y * blocksPerRow + block.X;
        // An empty pack name falls back to the default pack name used throughout this class.
        string pack = string.IsNullOrEmpty(manifest.TileResourcePack) ? "官服地图高清图块" : manifest.TileResourcePack;
        var source = new Vector2I((int)(_blockW * SourcePixelScale), (int)(_blockH * SourcePixelScale));
        // When the manifest registers an extra-tile size, it must equal 1.25 × the block size
        // (400×300), or the call throws.
        bool registered = manifest.ExtraSourceWidth > 0 && manifest.ExtraSourceHeight > 0;
        var extraSource = registered ? new Vector2I(manifest.ExtraSourceWidth, manifest.ExtraSourceHeight) : source;
        foreach (var (layer, values) in manifest.ExtraTiles)
        {
            // Layers with no entry or a zero uid for this block are skipped.
            if (values == null || !values.TryGetValue(index, out uint uid) || uid == 0) continue;
            if (registered)
            {
                var hd = new Vector2I((int)(_blockW * OfficialHdTileScale), (int)(_blockH * OfficialHdTileScale));
                if (extraSource != hd)
                    throw new InvalidOperationException($"Unregistered extra conversion: map={manifest.MapId} layer={layer} block={index} size={extraSource}");
            }
            // A missing resource throws instead of silently drawing the block without that layer.
            var data = ResourcePackRegistry.GetByUid(pack, uid)
                       ?? throw new InvalidOperationException($"Missing official extra uid=0x{uid:X8}");
            result.Add(new OfficialExtraTile(layer, data, extraSource));
        }
        // Sorted ascending by layer, so blending and sprite order both follow layer numbers.
        result.Sort((a, b) => a.Layer.CompareTo(b.Layer));
        return result;
    }

    private Godot.Image DecodeOfficialImage(byte[] raw, Vector2I sourceSize)
    {
        var image = new Godot.Image();
        // The format is picked by signature: WebP, then PNG, otherwise JPEG.
        Error result = IsWebp(raw) ? image.LoadWebpFromBuffer(raw)
            : IsPng(raw) ? image.LoadPngFromBuffer(raw) : image.LoadJpgFromBuffer(raw);
        // Any decode error throws, and the caller turns it into a block failure.
        if (result != Error.Ok) { image.Dispose(); throw new InvalidOperationException($"Native image decode={result}"); }
        // The decoded size must match exactly; a mismatch throws with both sizes.
        if (image.GetWidth() != sourceSize.X || image.GetHeight() != sourceSize.Y)
        {
            string actual = $"{image.GetWidth()}x{image.GetHeight()}"; image.Dispose();
            throw new InvalidOperationException($"Source tile={actual}, registered={sourceSize}");
        }
        // Always returns RGBA8 so blending and byte extraction share one layout.
        image.Convert(Godot.Image.Format.Rgba8); return image;
    }

    private void AddOfficialExtraTiles(Vector2I block, Vector2 position, List<(int Layer, Godot.Image Image)> images)
    {
        // Nothing to add when the block has no extra layers.
        if (images.Count == 0) return;
        // If the base block was not registered (stale or dropped), the extra images are disposed
        // and no sprites are made.
        if (!_loadedBlocks.ContainsKey(block)) { foreach (var (_, image) in images) image.Dispose(); return; }
        int blocksPerRow = (int)((_mapWidth + _blockW - 1u) / (uint)_blockW);
        int index = block.Y * blocksPerRow + block.X;
        // Per-block list so eviction can find these sprites later.
        if (!_extraBlockSprites.TryGetValue(block, out var createdSprites))
            _extraBlockSprites[block] = createdSprites = new System.Collections.Generic.List<Sprite2D>(images.Count);
        foreach (var (layer, image) in images)
        {
            var sprite = new Sprite2D
            {
                Name = $"MapExtra_{layer}_{index}",
                Texture = ImageTexture.CreateFromImage(image),
                Centered = false, Position = position,
                Scale = new Vector2((float)_blockW / image.GetWidth(), (float)_blockH / image.GetHeight()),
                Modulate = new Color(1, 1, 1, _extraLayerOpacities.GetValueOrDefault(layer, 1f))
            };
            // Added after the base sprite at the same ZIndex, so Godot draws it on top.
            AddChild(sprite);
            if (!_extraLayerSprites.TryGetValue(layer, out var sprites))
                _extraLayerSprites[layer] = sprites = new System.Collections.Generic.List<Sprite2D>();
            sprites.Add(sprite);
            createdSprites.Add(sprite);
            // The texture was created from the image, so the image is no longer needed.
            image.Dispose();
        }
        GameLog.D($"[MapParser·Extra] source={_mapFilePath} block={block} layers={images.Count} sample=composited");
    }

    private void RemoveExtraBlockSprites(Vector2I block)
    {
        // Blocks without extra sprites have nothing to remove.
        if (!_extraBlockSprites.TryGetValue(block, out var sprites)) return;
        foreach (var sprite in sprites)
        {
            foreach (var layerSprites in _extraLayerSprites.Values)
                layerSprites.Remove(sprite);
            if (GodotObject.IsInstanceValid(sprite)) sprite.QueueFree();
        }
        _extraBlockSprites.Remove(block);
    }

    /// <summary>Return the current source rectangle at original .map dimensions.</summary>
    public Godot.Image GetNativeMapImage(Rect2I rect)
    {
        var image = Godot.Image.CreateEmpty(rect.Size.X, rect.Size.Y, false, Godot.Image.Format.Rgba8);
        // Native block size, e.g. 400×300 at scale 1.25. The rect is given in native pixels.
        int nativeBlockW = (int)(_blockW * SourcePixelScale), nativeBlockH = (int)(_blockH * SourcePixelScale);
        for (int nativeY = rect.Position.Y / nativeBlockH * nativeBlockH; nativeY < rect.End.Y; nativeY += nativeBlockH)
            for (int nativeX = rect.Position.X / nativeBlockW * nativeBlockW; nativeX < rect.End.X; nativeX += nativeBlockW)
            {
                // Native origin back to the logical world key, e.g. native (800,300) becomes
                // (640,240).
                var block = new Vector2I((int)(nativeX / SourcePixelScale), (int)(nativeY / SourcePixelScale));
                // Blocks not loaded leave their area of the result untouched.
                if (!_blockImages.TryGetValue(block, out var source)) continue;
                int sourceX = Math.Max(nativeX, rect.Position.X), sourceY = Math.Max(nativeY, rect.Position.Y);
                // Overlap of the native block with the rect, copied at native resolution with no
                // rescaling.
                int overlapWidth = Math.Min(nativeX + nativeBlockW, rect.End.X) - sourceX, overlapHeight = Math.Min(nativeY + nativeBlockH, rect.End.Y) - sourceY;
                image.BlitRect(source, new Rect2I(sourceX - nativeX, sourceY - nativeY, overlapWidth, overlapHeight),
                    new Vector2I(sourceX - rect.Position.X, sourceY - rect.Position.Y));
            }
        return image;
    }

    public void SetExtraLayerOpacity(int layer, float opacity)
    {
        // Stored first so extra sprites created later also use this opacity.
        _extraLayerOpacities[layer] = opacity;
        if (_extraLayerSprites.TryGetValue(layer, out var sprites))
            foreach (var sprite in sprites) if (GodotObject.IsInstanceValid(sprite)) sprite.Modulate = new Color(1, 1, 1, opacity);
        GameLog.D($"[MapParser·Extra] source={_mapFilePath} layer={layer} opacity={opacity}");
    }

    /// <summary>把传送门格子设为可通行，并记入当前导航层以便切层后重放。</summary>
    public void ApplyPortalCells(IEnumerable<Vector2I> cells)
    {
        // Stored before the null check, so the cells are replayed when a layer is applied later
        // even if no grid exists yet.
        RememberPortalCells(cells);
        if (AstarGrid == null) return;
        int applied = 0, reopened = 0, outside = 0;
        foreach (var cell in cells)
        {
            // Cells outside the grid are logged as errors and skipped.
            if (!_gridRegion.HasPoint(cell))
            {
                outside++;
                GameLog.E($"[MapParser·PortalCell] source={_mapFilePath} cell={cell} outside_grid={_gridRegion}");
                continue;
            }
            // Counts cells that were solid before being opened, for the log line.
            if (AstarGrid.IsPointSolid(cell)) reopened++;
            AstarGrid.SetPointSolid(cell, false);
            applied++;
        }
        GameLog.I($"[MapParser·PortalCell] source={_mapFilePath} applied={applied} reopened={reopened} outside={outside} grid={_gridRegion}");
    }

    /// <summary>按 mask_id 取官服清单登记的遮罩层（未登记返回 0）。</summary>
    public int GetOfficialMaskLayer(int maskId)
    {
        var manifest = GetServerTileManifest();
        // Returns 0 when there is no manifest, no mask table or no entry for the id.
        return manifest?.MaskLayers != null && manifest.MaskLayers.TryGetValue(maskId, out var layer) ? layer : 0;
    }

    /// <summary>按 (sceneId, layer) 切换 A* 网格的可走格（public）
    /// <para>layer=0：先恢复 LLEC 障碍，再叠加官服导航层中的阻挡格；未登记则保持 LLEC 结果。</para>
    /// <para>其他层：按导航层整区覆盖；资源缺失或尺寸不一致时抛出异常。</para>
    /// <para>导航层数据尚未就绪时发起后台拉取，就绪后补刷。</para>
    /// </summary>
    public void ApplyNavigationLayer(int sceneId, int layer)
    {
        // Recorded even without a grid; RememberPortalCells files cells under this layer.
        _activeNavLayer = layer;
        if (AstarGrid == null) return;
        if (layer == 0)
        {
            // Layer 0 starts from a clean grid and reapplies LLEC obstacles; other layers
            // overwrite every cell below instead.
            AstarGrid.FillSolidRegion(_gridRegion, false);  // ① 清空
            foreach (var obs in _obstaclePositions)
            {
                var gridPos = WorldToGrid(obs);
                if (_gridRegion.HasPoint(gridPos)) AstarGrid.SetPointSolid(gridPos, true);  // ② 回填 LLEC 障碍
            }
        }
        // Returns the cached collision data or reads it synchronously from the runtime store; null
        // means it isn't available yet.
        OfficialLayerCollision layerCollision = TryGetLayerCollisionFromStore();
        if (layerCollision == null)
        {
            StartAsyncLayerCollisionFetch(sceneId, layer);
            // On layer 0, portal cells are reopened on the LLEC-only grid now; other layers keep
            // the current grid until the fetch finishes.
            if (layer == 0) ReplayRegisteredPortalCells(0);
            return;
        }
        // Data is present, so any pending request is settled by this call.
        _hasPendingNavLayer = false;  // 已就绪 移除 pending
        var grid = layerCollision.Get(sceneId, layer);
        // Layer 0 without navigation data keeps the LLEC result plus portal cells.
        if (layer == 0 && grid == null) { ReplayRegisteredPortalCells(0); return; }
        if (grid == null) throw new InvalidOperationException($"官服导航层资源缺失: {sceneId}/{layer}");
        // The navigation grid must match the A* grid cell for cell, or this throws.
        if (grid.Cols != _gridRegion.Size.X || grid.Rows != _gridRegion.Size.Y)
            throw new InvalidOperationException($"官服导航层尺寸不一致: {sceneId}/{layer}");
        // Cells are stored row-major. Layer 0 only adds blocked cells on top of LLEC, while other
        // layers also open cells: a value of 0 leaves a layer-0 cell alone but makes a layer-2
        // cell walkable.
        for (int row = 0; row < grid.Rows; row++)
            for (int col = 0; col < grid.Cols; col++)
                if (layer != 0 || grid.Cells[row * grid.Cols + col] != 0)
                    AstarGrid.SetPointSolid(new Vector2I(col, row), grid.Cells[row * grid.Cols + col] != 0);
        // Portals are reopened after the overlay so they stay walkable on every layer.
        ReplayRegisteredPortalCells(layer);
        GameLog.D($"[OfficialCollision.Layer] map={sceneId} layer={layer} grid={grid.Cols}x{grid.Rows}");
    }

    internal void ResetNavigationLayerState()
    {
        _hasPendingNavLayer = false; _pendingNavSceneId = 0; _pendingNavLayer = 0;
        // Pending requests and portal registrations are stamped with the current generation, so
        // stale ones are ignored.
        _pendingNavGeneration = _mapGeneration; _activeNavLayer = 0;
        _registeredPortalCellsByLayer.Clear(); _registeredPortalGeneration = _mapGeneration;
    }

    internal void RememberPortalCells(IEnumerable<Vector2I> cells)
    {
        // Cells from a previous map are cleared on the first registration after a map change.
        if (_registeredPortalGeneration != _mapGeneration)
        {
            _registeredPortalCellsByLayer.Clear();
            _registeredPortalGeneration = _mapGeneration;
        }
        var values = new List<Vector2I>();
        // Copied into a list so the caller's sequence can be enumerated again without depending on
        // the source.
        foreach (var cell in cells) values.Add(cell);
        // Replaces, rather than merges with, any cells stored for the active layer.
        _registeredPortalCellsByLayer[_activeNavLayer] = values;
    }

    private void ReplayRegisteredPortalCells(int layer)
    {
        // Nothing is replayed without a grid or when the stored cells belong to another map.
        if (AstarGrid == null || _registeredPortalGeneration != _mapGeneration) return;
        if (!_registeredPortalCellsByLayer.TryGetValue(layer, out var cells) || cells.Count == 0) return;
        int replayed = 0, reopened = 0;
        foreach (var cell in cells)
        {
            // Cells outside the grid are skipped quietly here; they were logged when first
            // applied.
            if (!_gridRegion.HasPoint(cell)) continue;
            if (AstarGrid.IsPointSolid(cell)) reopened++;
            AstarGrid.SetPointSolid(cell, false);
            replayed++;
        }
        GameLog.I($"[MapParser·PortalCell·Replay] source={_mapFilePath} layer={layer} gen={_mapGeneration} replayed={replayed} reopened={reopened}");
    }

    private static OfficialLayerCollision TryGetLayerCollisionFromStore()
    {
        // The cache is checked under the lock; the read and parse happen outside it.
        lock (LayerCollisionGate)
        {
            // 已缓存则直接返回
            if (_layerCollision != null) return _layerCollision;
        }
        // A missing or blank file gives null, which leads ApplyNavigationLayer to start a
        // background fetch.
        if (!RuntimeDataStore.TryReadText(LayerCollisionRelPath, out var json) || string.IsNullOrWhiteSpace(json)) return null;
        var parsed = OfficialLayerCollision.LoadFromJson(json);
        // If another thread stored a result meanwhile, that one is kept and returned.
        lock (LayerCollisionGate) { _layerCollision ??= parsed; return _layerCollision; }
    }

    private const string LayerCollisionRelPath = "official_layer_collision.json";
    /// <summary>
    /// The collision data is static and shared by every MapParser instance.
    /// </summary>
    private static OfficialLayerCollision? _layerCollision;
    /// <summary>
    /// The one fetch in progress, shared by all callers until it finishes.
    /// </summary>
    private static Task<OfficialLayerCollision>? _layerCollisionLoadTask;
    private static readonly object LayerCollisionGate = new object();
    /// <summary>
    /// The pending request is per instance and holds only the most recent scene and layer asked
    /// for.
    /// </summary>
    private bool _hasPendingNavLayer;
    private int _pendingNavSceneId;
    private int _pendingNavLayer;
    private int _pendingNavGeneration;
    private int _activeNavLayer;

    private void StartAsyncLayerCollisionFetch(int sceneId, int layer)
    {
        // Each call overwrites the pending request, so only the latest scene and layer are applied
        // when data arrives.
        _hasPendingNavLayer = true;
        _pendingNavSceneId = sceneId;
        _pendingNavLayer = layer;
        _pendingNavGeneration = _mapGeneration;
        Task<OfficialLayerCollision> task;
        lock (LayerCollisionGate)
        {
            // 已缓存：下一拍 ApplyPendingNavigationLayerIfReady 即可应用
            if (_layerCollision != null)
            {
                // Data arrived between the synchronous read and this check, so the pending layer
                // is applied on the next main-thread idle.
                Godot.Callable.From(ApplyPendingNavigationLayerIfReady).CallDeferred();
                return;
            }
            // Reuses a running fetch; only one fetch runs at a time.
            _layerCollisionLoadTask ??= FetchLayerCollisionAsync();
            task = _layerCollisionLoadTask;
        }
        GameLog.W($"[OfficialCollision.Layer] 导航层配置尚未预热完毕，已发起后台异步拉取并在就绪后补刷 map={sceneId} layer={layer}");
        // The continuation runs on the thread pool; on success it posts the apply step to the main
        // thread.
        task.ContinueWith(t =>
        {
            // A null result (empty file or failed parse) is logged inside the fetch, and the
            // request stays pending until a later ApplyNavigationLayer.
            if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                Godot.Callable.From(ApplyPendingNavigationLayerIfReady).CallDeferred();
            else if (t.IsFaulted && t.Exception != null)
                GameLog.W($"[OfficialCollision.Layer] 后台拉取导航层配置异常: {t.Exception.GetBaseException().Message}");
        }, TaskScheduler.Default);
    }

    private static async Task<OfficialLayerCollision> FetchLayerCollisionAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the rest of the method run on a pool thread.
            byte[] bytes = await RuntimeDataStore.ReadBytesAsync(LayerCollisionRelPath).ConfigureAwait(false);
            if (bytes == null || bytes.Length == 0)
            {
                GameLog.W("[OfficialCollision.Layer] 后台异步拉取 official_layer_collision.json 返回空");
                return null;
            }
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            var parsed = OfficialLayerCollision.LoadFromJson(json);
            // The parsed data is published to all instances under the lock.
            lock (LayerCollisionGate) { _layerCollision = parsed; }
            GameLog.I("[OfficialCollision.Layer] 后台异步拉取并解析 official_layer_collision.json 就绪");
            return parsed;
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialCollision.Layer] 后台拉取或解析导航层失败: {ex.Message}");
            // Failures return null instead of throwing, so the continuation only sees
            // RanToCompletion with a null result.
            return null;
        }
        finally
        {
            // Cleared in every case so a later call can start a fresh fetch after a failure.
            lock (LayerCollisionGate) { _layerCollisionLoadTask = null; }
        }
    }

    private void ApplyPendingNavigationLayerIfReady()
    {
        // The node may have been freed before the deferred call ran.
        if (!GodotObject.IsInstanceValid(this) || !_hasPendingNavLayer) return;
        // Requests from an earlier map, or made while there was no grid, are dropped.
        if (AstarGrid == null || _pendingNavGeneration != _mapGeneration) { _hasPendingNavLayer = false; return; }
        int cur = GetCurrentMapNumericId();
        // Dropped when the map id changed or another layer became active since the request was
        // made; an unknown id of 0 skips the id check.
        if ((cur > 0 && _pendingNavSceneId != cur) || _pendingNavLayer != _activeNavLayer) { _hasPendingNavLayer = false; return; }
        // Data still missing keeps the request pending.
        if (TryGetLayerCollisionFromStore() == null) return;
        int sid = _pendingNavSceneId, layer = _pendingNavLayer;
        // Cleared before applying, because ApplyNavigationLayer may set it again.
        _hasPendingNavLayer = false;
        ApplyNavigationLayer(sid, layer);
    }

    // ==================== 共用工具 ====================
    /// <summary>RIFF…WEBP（官服散图格式）</summary>
    private static bool IsWebp(byte[] data) =>
        data.Length >= 12 && data.AsSpan(0, 4).SequenceEqual("RIFF"u8) && data.AsSpan(8, 4).SequenceEqual("WEBP"u8);

    /// <summary>JPEG SOI FF D8</summary>
    private static bool IsJpeg(byte[] data) =>
        data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8;
    /// <summary>PNG 签名。</summary>
    private static bool IsPng(byte[] data) =>
        data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
        data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A;

    private static bool IsValidChunkTag(string tag)
    {
        // Valid tags are exactly four printable ASCII characters.
        if (string.IsNullOrEmpty(tag) || tag.Length != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            char c = tag[i];
            if (c < 0x20 || c > 0x7E) return false;
        }
        return true;
    }

    /// <summary>One decimal digit followed by "TXE" marks a native map extension chunk.</summary>
    internal static bool IsWebpExtensionChunkTag(string tag) =>
        tag != null && tag.Length == 4 && tag[0] >= '0' && tag[0] <= '9' && tag[1] == 'T' && tag[2] == 'X' && tag[3] == 'E';

    private void EnsureWebpGenerationState()
    {
        // Lazy reset: the first failure check after a map change clears the old set.
        if (_webpFailureGeneration == _mapGeneration) return;
        _webpFailures.Clear();
        _webpFailureGeneration = _mapGeneration;
    }

    internal void ResetWebpGenerationState()
    {
        _webpFailures.Clear();
        _webpFailureGeneration = _mapGeneration;
        // Also drops the sorted offsets; -1 forces a rebuild on next use.
        _sortedBlockOffsets = Array.Empty<uint>();
        _blockEndCacheGeneration = -1;
    }

    internal bool IsBlockFailed(Vector2I key)
    {
        // Every check first makes sure the set belongs to the current map.
        EnsureWebpGenerationState();
        return _webpFailures.Contains(key);
    }

    public bool HasAreaBlockFailure(Rect2 bounds)
    {
        EnsureWebpGenerationState();
        // Returns at once when nothing has failed on this map.
        if (_webpFailures.Count == 0) return false;
        var range = BlockRange(bounds);
        for (int by = range.Position.Y; by < range.End.Y; by++)
            for (int bx = range.Position.X; bx < range.End.X; bx++)
            {
                var key = new Vector2I(bx, by);
                // Only blocks that exist in the file count.
                if (_blockOffsets.ContainsKey(key) && _webpFailures.Contains(key)) return true;
            }
        return false;
    }

    private ulong ResolveBlockEndBoundary(Vector2I key, ulong fileLength)
    {
        // Unknown or zero offsets are bounded by the file length.
        if (!_blockOffsets.TryGetValue(key, out uint blockOffset) || blockOffset == 0) return fileLength;
        // Rebuilt lazily once per generation, after ParseMapHeader has filled _blockOffsets.
        if (_blockEndCacheGeneration != _mapGeneration)
        {
            // Duplicates are removed so a shared offset does not end a block at its own start.
            var unique = new HashSet<uint>();
            foreach (uint offset in _blockOffsets.Values)
                if (offset > 0) unique.Add(offset);
            var sorted = new uint[unique.Count];
            unique.CopyTo(sorted);
            Array.Sort(sorted);
            _sortedBlockOffsets = sorted;
            _blockEndCacheGeneration = _mapGeneration;
        }
        // A block ends at the next larger offset, e.g. with offsets {100, 5000, 9000}, the block
        // at 5000 ends at 9000 and the one at 9000 ends at the file length.
        int index = Array.BinarySearch(_sortedBlockOffsets, blockOffset);
        return index >= 0 && index + 1 < _sortedBlockOffsets.Length
            ? Math.Min(_sortedBlockOffsets[index + 1], fileLength) : fileLength;
    }

    private bool TryResolveDntsPayload(MapSliceFile file, Vector2I key, out byte[] payload, out string failureDetail)
    {
        payload = Array.Empty<byte>();
        // The search for DNTS never reads past the end of the current block.
        ulong blockEnd = ResolveBlockEndBoundary(key, file.Length);
        // The reader starts right after an 8-byte image chunk; already being past the block end is
        // a failure.
        if (file.Position > blockEnd)
        {
            failureDetail = $"cursor={file.Position} exceeds blockEnd={blockEnd}";
            return false;
        }
        int scannedChunks = 0;
        // Stops after 32 chunks or when no full chunk header fits before the block end.
        while (scannedChunks < MaxWebpExtensionSkipChunks && file.Position + 8 <= blockEnd)
        {
            scannedChunks++;
            byte[] tag = file.GetBuffer(4);
            if (tag.Length != 4) { failureDetail = "truncated chunk tag"; return false; }
            string ts = tag.GetStringFromAscii();
            uint chunkSz = file.Get32();
            // A tag with non-printable bytes means the reader is not at a chunk boundary.
            if (!IsValidChunkTag(ts)) { failureDetail = $"invalid chunk tag at pos={file.Position - 8}"; return false; }
            ulong remaining = blockEnd - file.Position;
            // The size must fit both an int and the bytes left in the block.
            if (chunkSz > int.MaxValue || chunkSz > remaining)
            {
                failureDetail = $"chunk={ts} size={chunkSz} exceeds remaining={remaining} blockEnd={blockEnd}";
                return false;
            }
            if (ts == "DNTS")
            {
                byte[] bytes = file.GetBuffer((int)chunkSz);
                // A short read is a failure rather than a partial payload.
                if (bytes.Length != chunkSz) { failureDetail = $"DNTS truncated read={bytes.Length} expected={chunkSz}"; return false; }
                payload = bytes;
                failureDetail = string.Empty;
                return true;
            }
            if (IsWebpExtensionChunkTag(ts))
            {
                // Extension chunks are skipped by their size on the way to DNTS.
                file.Seek(file.Position + chunkSz);
                continue;
            }
            // Any other tag ends the search, since DNTS must come before it.
            failureDetail = $"stopped at non-extension chunk={ts} before DNTS";
            return false;
        }
        failureDetail = scannedChunks >= MaxWebpExtensionSkipChunks
            ? $"exceeded max extension scan limit={MaxWebpExtensionSkipChunks}" : $"reached blockEnd={blockEnd} without DNTS";
        return false;
    }

    private bool TryReadOfficialTile(Vector2I block, out byte[]? data, out Vector2I sourceSize)
    {
        data = null;
        // Defaults to the native block size, used when the manifest registers no size.
        sourceSize = new Vector2I((int)(_blockW * SourcePixelScale), (int)(_blockH * SourcePixelScale));
        var manifest = GetServerTileManifest();
        // With no manifest tile table, the file's own data is used.
        if (manifest is null || manifest.TileEntryUids is null || manifest.TileEntryUids.Length == 0) return false;
        int blocksPerRow = (int)((_mapWidth + _blockW - 1u) / (uint)_blockW);
        int index = block.Y * blocksPerRow + block.X;
        // Indices outside the table and zero uids also fall back to file data.
        if (index < 0 || index >= manifest.TileEntryUids.Length) return false;
        uint uid = manifest.TileEntryUids[index];
        if (uid == 0) return false;
        bool registered = false;
        // A per-tile size override wins over the map-wide tile size.
        if (manifest.TileSizeOverrides is not null && manifest.TileSizeOverrides.TryGetValue(index, out var overrideSize) && overrideSize != null && overrideSize.Length >= 2)
        { sourceSize = new Vector2I(overrideSize[0], overrideSize[1]); registered = true; }
        else if (manifest.TileSourceWidth > 0 && manifest.TileSourceHeight > 0)
        { sourceSize = new Vector2I(manifest.TileSourceWidth, manifest.TileSourceHeight); registered = true; }
        if (registered)
        {
            // Upscaled maps use explicitly registered HD tiles; every registration must equal the official 1.25x tile geometry.
            var hd = new Vector2I((int)(_blockW * OfficialHdTileScale), (int)(_blockH * OfficialHdTileScale));
            // A registered size other than 400×300 is logged and the file data is used instead.
            if (sourceSize != hd)
            { GameLog.E($"[MapParser·Source] unregistered conversion map={manifest.MapId} tile={index} size={sourceSize}"); return false; }
        }
        // manifest 未注册资源包时用默认高清地图块包
        string pack = string.IsNullOrEmpty(manifest.TileResourcePack) ? "官服地图高清图块" : manifest.TileResourcePack;
        // A missing resource is logged and also falls back to the file data.
        data = ResourcePackRegistry.GetByUid(pack, uid);
        if (data is null) GameLog.E($"[MapParser·Source] external tile missing map={manifest.MapId} tile={index} uid=0x{uid:X8}");
        return data is not null;
    }

    /// <summary>Decode WebP payload/segments and complete all official internal filters before the result may be used.</summary>
    private bool TryDispatchWebp(string tag, byte[] raw, MapSliceFile file, Vector2 pos, Vector2I key, bool forceSync = false)
    {
        EnsureWebpGenerationState();
        // Returns false to send LoadBlock down the JPEG path: a tag other than PBEW or 1GNP whose
        // payload is not 8 bytes, WebP or PNG.
        if (tag != "PBEW" && tag != "1GNP" && raw.Length != 8 && !IsWebp(raw) && !IsPng(raw)) return false;
        // Already failed, so true is returned and LoadBlock does nothing more.
        if (_webpFailures.Contains(key)) return true;
        var sourceSize = new Vector2I((int)(_blockW * SourcePixelScale), (int)(_blockH * SourcePixelScale));
        // A manifest tile replaces the file payload entirely, together with its registered size.
        if (TryReadOfficialTile(key, out var externalTile, out var externalSize))
        { raw = externalTile!; sourceSize = externalSize; }
        else if (!IsWebp(raw) && !IsPng(raw) && raw.Length == 8)
        {
            // An 8-byte payload is resolved through the DNTS chunk that follows in the same block.
            if (TryResolveDntsPayload(file, key, out var payload, out var payloadFailure))
                raw = payload;
            else
            {
                // Unresolved payloads fail the block; true stops LoadBlock from trying the JPEG
                // path.
                RejectWebp(key, $"tag={tag} bytes={raw.Length}; {payloadFailure}");
                return true;
            }
        }
        bool isWebp = IsWebp(raw), isPng = !isWebp && IsPng(raw);
        // JPEG is accepted here too; DecodeOfficialImage falls back to the JPEG loader.
        if (!isWebp && !isPng && !IsJpeg(raw))
        {
            RejectWebp(key, $"tag={tag} bytes={raw.Length}; native image unresolved");
            return true;
        }
        // Extra tiles are gathered on the calling thread, before any background work starts.
        var extraSources = ReadOfficialExtraTiles(key);
        // Generation and path are captured so the commit can detect a map change.
        int generation = _mapGeneration; string source = _mapFilePath;

        void Commit(Godot.Image image, Godot.Image sample, byte[] rgbaBytes,
            List<(int Layer, Godot.Image Image)> extras, string error)
        {
            // Errors and stale results go down one path: every image is disposed, and the block is
            // marked failed only when the map is still the same.
            if (!GodotObject.IsInstanceValid(this) || generation != _mapGeneration || error != null)
            {
                // sample can be the same object as image; the check avoids disposing it twice.
                if (!ReferenceEquals(sample, image)) sample?.Dispose();
                image?.Dispose();
                foreach (var (_, extraImage) in extras) extraImage.Dispose();
                if (GodotObject.IsInstanceValid(this) && generation == _mapGeneration)
                { _decodingBlocks.Remove(key); RejectWebp(key, error); }
                return;
            }
            // The in-flight mark is cleared on success too, before registration.
            _decodingBlocks.Remove(key);
            // The texture comes from the unblended base image; extra layers are drawn as separate
            // sprites above it.
            var tex = ImageTexture.CreateFromImage(image);
            var worldKey = new Vector2I((int)pos.X, (int)pos.Y);
            // The stored image and bytes are the composite sample, so GetMapImage and
            // TryGetBlockRgbaBytes see all layers blended.
            ApplyDecodedBlock(sample, tex, pos, key, worldKey, generation, 0, rgbaBytes);
            // Runs after registration, so AddOfficialExtraTiles finds the block loaded.
            AddOfficialExtraTiles(key, pos, extras);
            // The base image is disposed only when a separate composite exists; otherwise it is
            // the stored image.
            if (!ReferenceEquals(sample, image)) image.Dispose();
            GameLog.D($"[MapParser·NativeImage] source={source} block={key} codec={(isWebp ? "WebP" : isPng ? "PNG" : "JPEG")} source_size={sourceSize} logical_size={_blockW}x{_blockH} bytes={raw.Length} generation={generation}");
        }

        void Work()
        {
            Godot.Image image = null!, sample = null!;
            byte[]? rgbaBytes = null;
            var extras = new List<(int Layer, Godot.Image Image)>();
            string error = null;
            try
            {
                image = DecodeOfficialImage(raw, sourceSize);
                sample = image;
                // Blends into a copy so the base image stays unblended for the sprite texture.
                if (extraSources.Count > 0) // Avoid format/alpha shortcuts; extra layers sample the B layer.
                {
                    if (image.GetFormat() != Godot.Image.Format.Rgba8) image.Convert(Godot.Image.Format.Rgba8);
                    // The copy is made from the base image's RGBA8 bytes at the same size.
                    sample = Godot.Image.CreateFromData(image.GetWidth(), image.GetHeight(), false, Godot.Image.Format.Rgba8, image.GetData());
                    foreach (var extraTile in extraSources)
                    {
                        var extra = DecodeOfficialImage(extraTile.Data, extraTile.SourceSize);
                        if (extra.GetFormat() != Godot.Image.Format.Rgba8) extra.Convert(Godot.Image.Format.Rgba8);
                        extras.Add((extraTile.Layer, extra));
                        // Each extra layer is alpha-blended at the origin, in the ascending layer
                        // order set by ReadOfficialExtraTiles.
                        sample.BlendRect(extra, new Rect2I(0, 0, extra.GetWidth(), extra.GetHeight()), Vector2I.Zero);
                    }
                }
                if (sample.GetFormat() != Godot.Image.Format.Rgba8) sample.Convert(Godot.Image.Format.Rgba8);
                // Bytes are taken after blending, so they describe the composite.
                rgbaBytes = sample.GetData();
            }
            catch (Exception e) { error = $"{e.GetType().Name}: {e.Message}"; }
            // Background work hands its result to the main thread, which owns the shared
            // collections.
            if (BackgroundDecode && !forceSync)
                Godot.Callable.From(() => Commit(image, sample, rgbaBytes, extras, error)).CallDeferred();
            else
                Commit(image, sample, rgbaBytes, extras, error);
        }

        // The key is marked in flight before Task.Run so it is not dispatched twice. The
        // synchronous path runs Work inline and has committed before returning.
        if (BackgroundDecode && !forceSync) { _decodingBlocks.Add(key); Task.Run(Work); } else Work();
        return true;
    }

    private void RejectWebp(Vector2I key, string reason)
    {
        EnsureWebpGenerationState();
        // HashSet.Add returns false for a repeat, so each block is logged once per map.
        if (_webpFailures.Add(key))
            GameLog.E($"[MapParser·NativeImage·FAIL] source={_mapFilePath} gen={_mapGeneration} block={key} {reason}");
    }
}
