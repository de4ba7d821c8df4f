/*
 * Loads every mask record from a map file, indexes the masks on a 320x240 world block grid, and
 * streams them into Sprite2D nodes around the camera. LoadMap parses the masks, and
 * UpdateStreamingBounds orders them by distance to a priority center. Each frame, _Process spends
 * about 3 ms draining a render queue and that decode order. Decodes go to the thread pool, and
 * results come back through a deferred call that is dropped once the map generation counter has
 * moved. A mask renders only when MapParser reports its whole area loaded; otherwise it waits in a
 * pending set that block-load events and eviction also feed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using IOPath = System.IO.Path;

public partial class MapMask : Node2D
{
	/// <summary>
	/// LoadMap replaces this with the parser's SourceMapPath whenever a parser is attached.
	/// </summary>
	[Export] private string _mapPath = "res://client/assets/maps/1001.map";
	/// <summary>
	/// Added to every sprite position, and used by CountFrontBehind to move between body-box space
	/// and mask space.
	/// </summary>
	[Export] private Vector2 _globalOffset = Vector2.Zero;
	/// <summary>
	/// Extent of the block grid touched by any indexed mask, set by BuildSpatialIndex; the max
	/// values are exclusive ends, and TryGetMaskBlockRange clamps every query to them.
	/// </summary>
	private int _minMaskBlockCol;
	private int _maxMaskBlockCol;
	private int _minMaskBlockRow;
	private int _maxMaskBlockRow;
	/// <summary>
	/// Stays false when no mask has positive area, so every range query fails and IsAreaReady
	/// reports true.
	/// </summary>
	private bool _hasMaskBlocks;
	/// <summary>
	/// When true, sprites take their ZIndex from PlatformMaskBand; otherwise the raw layer number
	/// is used. UnloadMap resets it.
	/// </summary>
	private bool _platformLayerSorting;
	// 0/99/100/200 Mask 做成 Ground → YSort → Platform，绑定到当前 Map。
	// 不写 ProjectSettings 全局状态；全局会被保留场景和排序性能测试跨地图继承。
	private Node2D _ySort;
	/// <summary>遮罩数据、官方图层和分块索引的唯一来源。禁止再用像素推断图层。</summary>
	private MapParser _mapParser;
	/// <summary>
	/// FlagToAlpha yields only 0, 1 or 128, so only flag 3 pixels reach this threshold.
	/// </summary>
	private const int MASK_OPAQUE_THRESHOLD = 128;
	/// <summary>
	/// Ids that failed to decode, had zero size or had no opaque pixel; every path skips them, and
	/// only UnloadMap clears the set.
	/// </summary>
	private readonly System.Collections.Generic.HashSet<int> _emptyMasks = new();
	/// <summary>
	/// Keys are block origins in world units (col*320, row*240), not indices. A mask is listed
	/// under every block its bounds touch, so scanners dedupe ids with a seen set.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<Vector2I, List<int>> _masksByBlock = new();
	private readonly System.Collections.Generic.HashSet<int> _disabledMaskLayers = new();
	/// <summary>
	/// Mask coordinates are in source pixels; dividing by this gives world units.
	/// </summary>
	private float _sourcePixelScale = 1f;

	/// <summary>
	/// Indexed by mask Id, because ParseGlobalMask assigns each mask its file index as Id.
	/// </summary>
	private List<MaskInfo> _masks = new();
	/// <summary>
	/// A key here means the mask is on screen; eviction removes the entry but keeps the decoded
	/// alpha.
	/// </summary>
	private Dictionary<int, Sprite2D> _maskSprites = new();
	/// <summary>
	/// Masks that are decoded or in flight but cannot render yet because their blocks are not
	/// loaded, plus evicted masks waiting to come back.
	/// </summary>
	private HashSet<int> _pendingMasks = new();

	// --- 分帧解码 / 视口渲染队列 ---
	private readonly List<int> _decodeOrder = new();
	private const int BLOCK_WIDTH = 320;
	private const int BLOCK_HEIGHT = 240;
	/// <summary>
	/// Per-frame time budget shared by the render queue drain and the decode step.
	/// </summary>
	private const double MASK_FRAME_BUDGET_MS = 3.0;
	/// <summary>
	/// Cap on live sprites; eviction removes the farthest masks outside the keep rect until the
	/// count fits.
	/// </summary>
	private const int MAX_RESIDENT_MASKS = 180;
	/// <summary>
	/// Position in _decodeOrder; every rebuild of the order resets it to 0.
	/// </summary>
	private int _decodeCursor;
	/// <summary>
	/// True while _decodeOrder still has unvisited entries.
	/// </summary>
	private bool _decoding;
	/// <summary>
	/// Together these limit new Task.Run calls per step and the total tasks outstanding.
	/// </summary>
	private const int MAX_BG_DECODE_DISPATCH_PER_FRAME = 12;
	private const int MAX_BG_DECODE_INFLIGHT = 24;
	/// <summary>
	/// _renderQueued mirrors the queue so an id is never queued twice; DrainRenderQueue removes it
	/// from both.
	/// </summary>
	private readonly Queue<int> _renderQueue = new();
	private readonly HashSet<int> _renderQueued = new();
	/// <summary>
	/// Ids with a background task outstanding, touched only on the main thread. It is cleared
	/// whenever the generation is bumped, so stale ids cannot block a new dispatch.
	/// </summary>
	private readonly HashSet<int> _bgDecodingMasks = new();
	private ulong _decodeStartMs;
	private bool _initialReadyLogged;
	/// <summary>
	/// Bumped with Interlocked; each task captures the value and drops its result on a mismatch.
	/// </summary>
	private int _mapGeneration;
	private long _bgDecodedCount = 0;
	/// <summary>
	/// Volatile because thread-pool tasks read it.
	/// </summary>
	private volatile bool _exiting = false;
	/// <summary>
	/// World rect the decode order was built for; _Process compares it each frame with the parser's
	/// rect.
	/// </summary>
	private Rect2 _streamingBounds;

	public int MaskCount => _masks.Count;
	public int RenderedMaskCount => _maskSprites.Count;
	public int EmptyMaskCount => _emptyMasks.Count;
	public int MapGeneration => Volatile.Read(ref _mapGeneration);
	public int InFlightBackgroundDecodeCount => _bgDecodingMasks.Count;
	public long BackgroundDecodedCount => _bgDecodedCount;

	// 2-bit flag → 4 个 alpha 像素的查找表：256 项，每个字节的 4 个 flag 折叠为一个 uint32，
	// 让 DecodeMaskAlphaManaged 热路径每字节只需一次查表 + 一次 store。
	private static readonly uint[] ByteToFourAlphaLut = BuildByteToFourAlphaLut();
	/// <summary>
	/// Each byte holds four 2-bit flags, lowest bits first, and flag k becomes byte k of the uint.
	/// Example: 0xC7 has flags 3,1,0,3 → 0x80000180, which a little-endian store writes as pixels
	/// 128,1,0,128.
	/// </summary>
	private static uint[] BuildByteToFourAlphaLut()
	{
		uint[] lut = new uint[256];
		for (int b = 0; b < 256; b++)
		{
			uint f0 = FlagToAlpha(b & 3);
			uint f1 = FlagToAlpha((b >> 2) & 3);
			uint f2 = FlagToAlpha((b >> 4) & 3);
			uint f3 = FlagToAlpha((b >> 6) & 3);
			lut[b] = f0 | (f1 << 8) | (f2 << 16) | (f3 << 24);
		}
		return lut;
	}

	/// <summary>
	/// Flag 3 maps to 128, flag 1 to 1, and flags 0 and 2 to 0.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static uint FlagToAlpha(int flag) => flag == 3 ? 128u : (flag == 1 ? 1u : 0u);

	/// <summary>接入真实平台层、可排序的遮罩，并可注入可共享的 MapParser。</summary>
	public void SetYSortLayer(Node2D ySort, MapParser mapParser = null)
	{
		if (_mapParser != null)
		{
			_mapParser.OnBlockLoaded -= OnBlockLoaded;
			_mapParser.OnBlocksEvicted -= OnBlocksEvicted;
		}
		_ySort = ySort;
		_mapParser = mapParser;
		if (_mapParser != null)
		{
			_mapParser.OnBlockLoaded += OnBlockLoaded;
			_mapParser.OnBlocksEvicted += OnBlocksEvicted;
		}
	}

/// <summary>
/// Unsubscribing here means later block events from a shared parser no longer reach a detached
/// node.
/// </summary>
public override void _ExitTree()
	{
		// 切图后原 Mask 节点会离树。作废代际并解除订阅，阻止晚到解码结果写回旧遮罩。
		_exiting = true;
		Interlocked.Increment(ref _mapGeneration);
		_bgDecodingMasks.Clear();
		if (_mapParser != null)
		{
			_mapParser.OnBlockLoaded -= OnBlockLoaded;
			_mapParser.OnBlocksEvicted -= OnBlocksEvicted;
		}
	}

	/// <summary>
	/// Setting _exiting here also makes in-flight tasks return before queuing their deferred
	/// callback.
	/// </summary>
	public override void _Notification(int what)
	{
		// 关闭窗口/释放期间取消排队中的后台解码回包 + 抑制死 Node 续做
		if (what == NotificationWMCloseRequest || what == NotificationPredelete)
		{
			_exiting = true;
			System.Threading.Interlocked.Increment(ref _mapGeneration);
		}
	}

	/// <summary>
	/// With no priority center, LoadMap falls back to the camera center, then to the streaming
	/// bounds center.
	/// </summary>
	public void LoadMap(string path)
{
	LoadMap(path, null);
}

/// <summary>
/// The parser's path and scale must be read before parsing, since ParseMasksFromMap and MaskBounds
/// use them. UnloadMap runs before _masks is cleared, so the generation moves and old sprites are
/// freed first.
/// </summary>
public void LoadMap(string path, Vector2? priorityCenter)
{
	_mapPath = _mapParser?.SourceMapPath ?? path;
	_sourcePixelScale = _mapParser?.SourcePixelScale ?? 1f;
	// 新图前先作废旧异步世界
	UnloadMap();
	_masks.Clear();
	ParseMasksFromMap();
	_decodeStartMs = Time.GetTicksMsec();
	// Without a parser this is a zero rect, TryGetMaskBlockRange fails, and nothing is queued
	// until a parser supplies bounds.
	var bounds = _mapParser?.StreamingBounds ?? new Rect2(Vector2.Zero, _mapParser?.MapSize ?? Vector2.Zero);
	UpdateStreamingBounds(
		bounds,
		priorityCenter ?? FollowCamera.Instance?.WorldViewRect.GetCenter()
	);
	GameLog.D($"[MapMask] 镜头范围入队 {_decodeOrder.Count}/{_masks.Count} 个遮罩 · 分帧 {MASK_FRAME_BUDGET_MS:F1}ms/帧");
}

	/// <summary>
	/// 强制把所有剩余遮罩补解码+补渲染（跳逐帧预算）。仅用于加载屏"即将放行游戏"时
	/// leftTotal 已经可控（<28）的场景——否则这一步本身就是冻屏源头。
	/// 配合 SetPlatformLayerSorting(true) 的顺序，可以保证放行时首屏的遮罩全在树里。
	/// </summary>
	public void FinishMaskLoadingNow()
	{
		// Unlike UpdateStreamingBounds, this collects every undecoded, non-empty mask on the map,
		// and the all=true step ignores the streaming bounds.
		_decodeOrder.Clear();
		_decodeCursor = 0;
		foreach (var m in _masks)
		{
			if (m.AlphaData == null && !_emptyMasks.Contains(m.Id))
				_decodeOrder.Add(m.Id);
		}
		_decoding = _decodeOrder.Count > 0;
		var sw = Stopwatch.StartNew();
		// With an unlimited budget each step runs to the end of the order, clears _decoding and
		// returns false, which ends the loop.
		while (_decoding)
		{
			if (!DrainMaskStep(sw, double.MaxValue, true, out _)) break;
		}
		// With an unlimited budget, queued masks lacking alpha are decoded synchronously instead
		// of being sent to the pool.
		DrainRenderQueue(sw, double.MaxValue);
		// 强制把那些"数据齐了但因为邻居没收到"还在 _pendingMasks 的也补算渲染——调用方明确
		// 要求定稿，剩下这点逐帧拖尾是 OPPROC Min ≈ 0 的源头（年久失修注B 2026 收尾项）。
		if (_pendingMasks.Count > 0)
		{
			// Ids are collected first because TryRenderMask edits _pendingMasks, which cannot
			// change while it is being enumerated.
			var flushIds = new List<int>();
			foreach (int id in _pendingMasks)
			{
				if (!_maskSprites.ContainsKey(id) && !_emptyMasks.Contains(id) && AreAllBlocksLoadedForMask(_masks[id]))
				{
					flushIds.Add(id);
				}
			}
			for (int i = 0; i < flushIds.Count; i++)
			{
				TryRenderMask(_masks[flushIds[i]]);
			}
		}
		GameLog.D($"[MapMask] FinishMaskLoadingNow 强制定稿 · 已渲染 {_maskSprites.Count} · 空遮罩 {_emptyMasks.Count}");
	}

	/// <summary>
	/// 在主线程同步解码遮罩 alpha；解码失败时记为空遮罩并移出待渲染集合。
	/// </summary>
	private bool EnsureMaskAlphaDecoded(MapMask.MaskInfo mask)
	{
		// Already decoded, for example by a background task, so no work is done.
		if (mask.AlphaData != null) return true;
		mask.AlphaData = MapMask.DecodeMaskAlphaManaged(mask.RawPixelData, mask.Width, mask.Height);
		if (mask.AlphaData == null)
		{
			GameLog.E($"[MapMask] 遮罩 ID:{mask.Id} 解码失败，跳过");
			_emptyMasks.Add(mask.Id);
			_pendingMasks.Remove(mask.Id);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns true only when a task was started, and DrainMaskStep counts only those against its
	/// per-step limit.
	/// </summary>
	private bool DispatchBackgroundDecode(MapMask.MaskInfo mask)
	{
		if (_exiting || mask.AlphaData != null || _emptyMasks.Contains(mask.Id) || _maskSprites.ContainsKey(mask.Id))
			return false;
		// Add fails for an id that is already in flight, so one mask never has two tasks.
		if (!_bgDecodingMasks.Add(mask.Id))
			return false;

		// Fields are copied to locals so the task never touches the MaskInfo.
		int maskId = mask.Id;
		int generation = Volatile.Read(ref _mapGeneration);
		var raw = mask.RawPixelData;
		int width = mask.Width;
		int height = mask.Height;
		// Task 使用 .NET 线程池，不占用 Godot 主循环；生成代龄保证回包回到正确世界。
		Task.Run(() =>
		{
			// The check runs before and after decoding, so a map change during the decode skips
			// the deferred call.
			if (_exiting || Volatile.Read(ref _mapGeneration) != generation) return;
			byte[] alpha = null;
			try { alpha = MapMask.DecodeMaskAlphaManaged(raw, width, height); }
			catch (Exception ex) { if (!_exiting) GameLog.E($"[MapMask] 后台遮罩解码异常 ID:{maskId} {ex.Message}"); }
			if (_exiting || Volatile.Read(ref _mapGeneration) != generation) return;
			// CallDeferred runs the callback on the main thread; ObjectDisposedException covers a
			// node freed in the meantime.
			try { Callable.From(() => OnBackgroundMaskDecoded(maskId, generation, alpha)).CallDeferred(); }
			catch (ObjectDisposedException) { /* 切图/退场边界 */ }
		});
		return true;
	}

	/// <summary>
	/// A stale generation returns before touching _bgDecodingMasks, which the generation bump
	/// already cleared.
	/// </summary>
	private void OnBackgroundMaskDecoded(int maskId, int generation, byte[] alpha)
	{
		// 切图/退场时结果回包可能晚于节点释放。
		if (_exiting || !GodotObject.IsInstanceValid(this) || !IsInsideTree() || generation != Volatile.Read(ref _mapGeneration))
			return;
		_bgDecodingMasks.Remove(maskId);
		// Guards against ids from a mask list that has since been replaced.
		if (maskId < 0 || maskId >= _masks.Count) return;
		var mask = _masks[maskId];
		if (alpha == null)
		{
			GameLog.E($"[MapMask] 遮罩 ID:{maskId} 后台解码失败，跳过");
			_emptyMasks.Add(maskId);
			_pendingMasks.Remove(maskId);
			return;
		}
		mask.AlphaData = alpha;
		_bgDecodedCount++;
		// Alpha is still stored, but a mask that is already rendered or empty is not queued again.
		if (_maskSprites.ContainsKey(maskId) || _emptyMasks.Contains(maskId)) return;
		if (_mapParser != null && AreAllBlocksLoadedForMask(mask))
		{
			_pendingMasks.Remove(maskId);
			EnqueueRender(maskId);
		}
		else _pendingMasks.Add(maskId);
	}

	/// <summary>从 _decodeOrder 推进解码；all=true 解完全部（旧语义，加载完主地图后的兜底批量渲染）。</summary>
	private bool DrainMaskStep(Stopwatch sw, double budgetMs, bool all, out bool renderedAny)
	{
		// Returns true when it stops early and work remains, and false when the cursor reaches the
		// end, which clears _decoding. Example with the default limits and 30 undecoded masks:
		// frame 1 dispatches 12 and stops, frame 2 dispatches 12 more, and frame 3 returns at once
		// while 24 are in flight.
		renderedAny = false;
		int bgDispatchedThisStep = 0;
		while (_decodeCursor < _decodeOrder.Count)
		{
			int id = _decodeOrder[_decodeCursor];
			var mask = _masks[id];
			// Masks that stopped intersecting the streaming bounds after the order was built are
			// skipped, not decoded.
			if (!all && !MaskBounds(mask).Intersects(_streamingBounds, false))
			{
				_decodeCursor++;
				continue;
			}

			if (_maskSprites.ContainsKey(mask.Id) || _emptyMasks.Contains(mask.Id))
			{
				_decodeCursor++;
				continue;
			}

			// 年久失修注B·2026 RSM-IO R10: 默认轮(~60fps · dt≈16ms) 必须派发后台解码；
			// all=true 仅用于加载屏放行前 leftTotal<28 的强制补齐，那时几乎无剩余待解码。
			// all 模式仍走主线程（放行前最后一搏，可在极短时窗内补完）。
			if (all)
			{
				_decodeCursor++;
				if (EnsureMaskAlphaDecoded(mask) && TryRenderMask(mask)) renderedAny = true;
				continue;
			}

			if (mask.AlphaData == null)
			{
				// This mask will be queued by OnBackgroundMaskDecoded, so it is not revisited
				// here.
				if (_bgDecodingMasks.Contains(mask.Id))
				{
					_decodeCursor++;
					continue;
				}
				// 限速：本帧或整体飞行派发数达上限时让出余帧，下一帧 DrainMaskStep 继续补雨下派发。
				// 防止「先前落帧 → 批量 Task.Run 抢光线程池 → 主线程解码」负反馈环（R10 实机复现 7.2fps）。
				if (bgDispatchedThisStep >= MAX_BG_DECODE_DISPATCH_PER_FRAME ||
				    _bgDecodingMasks.Count >= MAX_BG_DECODE_INFLIGHT)
					return true;
				// The cursor advances even when dispatch returns false, so an id that cannot be
				// dispatched is not retried in this pass.
				_decodeCursor++;
				if (DispatchBackgroundDecode(mask)) bgDispatchedThisStep++;
				continue;
			}
			_decodeCursor++;
			if (TryRenderMask(mask)) renderedAny = true;

			// The budget is checked only after a render attempt; skips and dispatches are cheap
			// and do not count toward it.
			if (sw.Elapsed.TotalMilliseconds >= budgetMs)
				return true;
		}

		_decoding = false;
		// Only the all=true path logs here; the normal path's first-ready log is in _Process and
		// shares the same flag.
		if (!_initialReadyLogged && all)
		{
			_initialReadyLogged = true;
			GameLog.D($"[MapMask] 加载完成，共 {_masks.Count} 个遮罩，已渲染 {_maskSprites.Count}，空遮罩 {_emptyMasks.Count}，待渲染 {_pendingMasks.Count} · 耗时={Time.GetTicksMsec() - _decodeStartMs}ms");
		}
		return false;
	}

	/// <summary>
	/// 从渲染队列取出并渲染（视口/相机队列，加载与运行中共用）。
	/// </summary>
	private bool DrainRenderQueue(Stopwatch sw, double budgetMs)
	{
		// Any budget of at least half of double.MaxValue counts as unlimited, so callers passing
		// double.MaxValue qualify.
		bool renderedAny = false;
		bool unlimited = budgetMs >= double.MaxValue * 0.5;
		while (_renderQueue.Count > 0)
		{
			int id = _renderQueue.Dequeue();
			_renderQueued.Remove(id);
			// Masks can be rendered or marked empty by other paths after being queued, so their
			// entries are skipped.
			if (_maskSprites.ContainsKey(id) || _emptyMasks.Contains(id)) continue;
			var mask = _masks[id];
			// AlphaData 未准备时：不限预算则主线程同步解码，否则派发后台解码，
			// 完成后由 OnBackgroundMaskDecoded 重新入队。
			if (mask.AlphaData == null)
			{
				if (unlimited)
				{
					if (!EnsureMaskAlphaDecoded(mask)) continue; // 解码失败已被剔除
				}
				else
				{
					// The mask is not queued again here; the background callback queues it once
					// its blocks are ready.
					DispatchBackgroundDecode(mask);
					continue;
				}
			}
			if (_mapParser == null || !AreAllBlocksLoadedForMask(mask))
			{
				_pendingMasks.Add(id);
				continue;
			}
			_pendingMasks.Remove(id);
			if (RenderMask(mask)) renderedAny = true;
			// Pending and skipped ids return before this check, so only real render attempts use
			// the budget.
			if (!unlimited && sw.Elapsed.TotalMilliseconds >= budgetMs)
				break;
		}
		return renderedAny;
	}

	/// <summary>
	/// _masks is left alone here; LoadMap clears it afterwards. Platform sorting and disabled
	/// layers are reset, so callers must apply them again after each load.
	/// </summary>
	public void UnloadMap()
	{
		Interlocked.Increment(ref _mapGeneration); // 旧解码回包全部作废
		_bgDecodingMasks.Clear();
		foreach (var sprite in _maskSprites.Values)
		{
			if (GodotObject.IsInstanceValid(sprite)) sprite.QueueFree();
		}
		_maskSprites.Clear();
		_disabledMaskLayers.Clear();
		_platformLayerSorting = false;
		_pendingMasks.Clear();
		_emptyMasks.Clear();          // 空遮罩跟随地图走：不清理会让新地图里的 Mask 全被吞掉
		_masksByBlock.Clear();
		_hasMaskBlocks = false;
		_renderQueue.Clear();
		_renderQueued.Clear();
		_decodeOrder.Clear();
		_decoding = false;
		_decodeCursor = 0;
		_initialReadyLogged = false;
		_streamingBounds = new Rect2();
	}

	/// <summary>
	/// RenderMask reads the set for future sprites, and existing sprites are toggled here.
	/// </summary>
	public void SetLayerDisabled(int layer, bool disabled)
	{
		if (disabled) _disabledMaskLayers.Add(layer);
		else _disabledMaskLayers.Remove(layer);
		foreach (var m in _masks)
		{
			if (m.Layer == layer && _maskSprites.TryGetValue(m.Id, out var s))
				s.Visible = !disabled;
		}
		GameLog.D($"[MapMask·Layer] source={_mapPath} layer={layer} disabled={disabled}");
	}

	/// <summary>
	/// Returns early when nothing changes; otherwise it recomputes ZIndex for every live sprite.
	/// </summary>
	public void SetPlatformLayerSorting(bool enabled)
	{
		if (_platformLayerSorting == enabled) return;
		_platformLayerSorting = enabled;
		foreach (var m in _masks)
		{
			if (!_maskSprites.TryGetValue(m.Id, out var s)) continue;
			s.ZIndex = enabled ? PlatformMaskBand(m.Layer) : m.Layer;
		}
		GameLog.I($"[MapMask·PlatformOrder] source={_mapPath} enabled={enabled}");
	}

	/// <summary>
	/// Any layer other than 0, 99, 100 or 200 throws, both here and when a sprite is created while
	/// platform sorting is on.
	/// </summary>
	private static int PlatformMaskBand(int sourceLayer) => sourceLayer switch
	{
		0 => 0,    // Ground：方格、长条、塔座和材质垫
		99 => 1,   // Map 99：YSort 可形成前/后遮挡
		100 => 2,  // 官方顶部装饰：永远高于 YSort，并保持原号顺序
		200 => 4,  // 天气：永远高于装饰
		_ => throw new InvalidOperationException("Unregistered Tianji mask layer: " + sourceLayer)
	};

	public override void _Ready()
	{
		// 仅在显式 LoadMap() 后生成遮罩，场景启动时不自动加载任何地图。
	}

	/// <summary>
	/// Skipped entirely during battle. Order: refresh the streaming bounds, drain the render queue,
	/// run a decode step with the budget left, request areas for pending masks, then evict.
	/// </summary>
	public override void _Process(double delta)
	{
		if (SceneManager.Instance?.IsInBattle == true) return;
		// Falls back to the streaming bounds when there is no camera or its rect has no area.
		var cameraBounds = FollowCamera.Instance?.WorldViewRect ?? _streamingBounds;
		if (cameraBounds.Size.X <= 0 || cameraBounds.Size.Y <= 0)
			cameraBounds = _streamingBounds;
		bool streamingChanged = false;
		// Rect2 inequality is exact, so any parser change rebuilds the decode order.
		if (_mapParser != null && _mapParser.StreamingBounds != _streamingBounds)
		{
			UpdateStreamingBounds(_mapParser.StreamingBounds, cameraBounds.GetCenter());
			streamingChanged = true;
		}
		bool renderedAny = false;
		if (_renderQueue.Count > 0 || _decoding)
		{
			var sw = Stopwatch.StartNew();
			if (_renderQueue.Count > 0) renderedAny |= DrainRenderQueue(sw, MASK_FRAME_BUDGET_MS);
			// The decode step runs only when the render queue left part of the 3 ms budget.
			if (_decoding && sw.Elapsed.TotalMilliseconds < MASK_FRAME_BUDGET_MS)
			{
				DrainMaskStep(sw, MASK_FRAME_BUDGET_MS, false, out bool stepRendered);
				renderedAny |= stepRendered;
			}
		}
		if (_pendingMasks.Count > 0)
		{
		// 收集视口当前覆盖的所有块，只为其中与视口相交的 pending 遮罩向 MapParser 申请区域。
		if (TryGetMaskBlockRange(cameraBounds, out int viewStartCol, out int viewEndCol, out int viewStartRow, out int viewEndRow))
		{
			// Each id is examined once even when the mask spans several blocks, because Add runs
			// before the pending check.
			var block2RequestOn = new HashSet<int>();
			for (int row = viewStartRow; row < viewEndRow; row++)
				for (int col = viewStartCol; col < viewEndCol; col++)
				{
					var bp = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
					if (!_masksByBlock.TryGetValue(bp, out var blockMaskIds)) continue;
					for (int di = 0; di < blockMaskIds.Count; di++)
					{
						int id = blockMaskIds[di];
						if (!block2RequestOn.Add(id) || !_pendingMasks.Contains(id)) continue;
						var bounds = MaskBounds(_masks[id]);
						if (!bounds.Intersects(cameraBounds, false)) continue;
						// Requests the mask's whole area; once the blocks arrive, OnBlockLoaded
						// queues the mask.
						_mapParser?.RequestArea(bounds);
					}
				}
		}
		}
		// Trimming happens only after new renders or a streaming change, and only above the cap.
		if ((renderedAny || streamingChanged) && _maskSprites.Count > MAX_RESIDENT_MASKS
			&& _streamingBounds.Size.X > 0 && _streamingBounds.Size.Y > 0)
		{
			// The keep rect is the streaming rect grown by 640 x 480 on each side; streaming
			// (0,0,1000,800) becomes (-640,-480) with size (2280,1760).
			var keep = new Rect2(_streamingBounds.Position - new Vector2(640, 480),
				_streamingBounds.Size + new Vector2(1280, 960));
			EvictOutside(keep, MAX_RESIDENT_MASKS);
		}
		if (!_initialReadyLogged && _masks.Count > 0 && cameraBounds.Size.X > 0 && cameraBounds.Size.Y > 0 && IsAreaReady(cameraBounds))
		{
			_initialReadyLogged = true;
			GameLog.D($"[MapMask] 首屏就绪: 已渲染 {_maskSprites.Count}，空遮罩 {_emptyMasks.Count}，总计 {_masks.Count}");
		}
	}


	/// <summary>
	/// Converts source pixels to world units. Example: at scale 2, a mask at (640,480) of size
	/// 100x50 maps to (320,240) with size 50x25.
	/// </summary>
	private Rect2 MaskBounds(MaskInfo mask) => new(
		new Vector2(mask.X, mask.Y) / _sourcePixelScale,
		new Vector2(mask.Width, mask.Height) / _sourcePixelScale);

	private Vector2 MaskCenter(MaskInfo mask) => new Vector2(
		mask.X + mask.Width * 0.5f, mask.Y + mask.Height * 0.5f) / _sourcePixelScale;

	/// <summary>
	/// Produces half-open column and row ranges clamped to the indexed extent. Example: x from 300
	/// to 700 gives floor(0.94)=0 and ceil(2.19)=3, so columns 0, 1 and 2. Returns false when the
	/// clamped range is empty.
	/// </summary>
	private bool TryGetMaskBlockRange(Rect2 bounds, out int startCol, out int endCol,
		out int startRow, out int endRow)
	{
		if (!_hasMaskBlocks || bounds.Size.X <= 0 || bounds.Size.Y <= 0)
		{
			startCol = endCol = startRow = endRow = 0;
			return false;
		}
		startCol = Math.Max(_minMaskBlockCol, (int)Math.Floor(bounds.Position.X / BLOCK_WIDTH));
		endCol = Math.Min(_maxMaskBlockCol, (int)Math.Ceiling(bounds.End.X / BLOCK_WIDTH));
		startRow = Math.Max(_minMaskBlockRow, (int)Math.Floor(bounds.Position.Y / BLOCK_HEIGHT));
		endRow = Math.Min(_maxMaskBlockRow, (int)Math.Ceiling(bounds.End.Y / BLOCK_HEIGHT));
		return startCol < endCol && startRow < endRow;
	}

	/// <summary>
	/// Rebuilds the decode order from scratch. Masks that already have alpha go straight to the
	/// render queue or the pending set, and masks in flight are left to their callback.
	/// </summary>
	private void UpdateStreamingBounds(Rect2 bounds, Vector2? priorityCenter)
	{
		_streamingBounds = bounds;
		_decodeOrder.Clear();
		_decodeCursor = 0;
		if (TryGetMaskBlockRange(bounds, out int startCol, out int endCol,
			out int startRow, out int endRow))
		{
			var seen = new HashSet<int>();
			for (int row = startRow; row < endRow; row++)
				for (int col = startCol; col < endCol; col++)
				{
					var key = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
					if (!_masksByBlock.TryGetValue(key, out var ids)) continue;
					for (int i = 0; i < ids.Count; i++)
					{
						int id = ids[i];
						if (!seen.Add(id) || _maskSprites.ContainsKey(id) || _emptyMasks.Contains(id)) continue;
						var mask = _masks[id];
						if (!MaskBounds(mask).Intersects(bounds, false)) continue;
						if (mask.AlphaData == null)
						{
							// _decodeOrder 仅收主线程必需顺序；AlphaData 已解码的直接走渲染队列，避免 UpdateStreamingBounds
							// 每帧重新查 masksByBlock 派发已 OnBackgroundMaskDecoded 完成的 mask（过期 _decoding 取下一集）。
							if (!_bgDecodingMasks.Contains(id)) _decodeOrder.Add(id);
						}
						else if (AreAllBlocksLoadedForMask(mask)) EnqueueRender(id);
						else _pendingMasks.Add(id);
					}
				}
			// Nearest mask centers to the priority center come first, so the view around the
			// player fills in first.
			if (_decodeOrder.Count > 1)
			{
				var center = priorityCenter ?? bounds.GetCenter();
				_decodeOrder.Sort((a, b) =>
				{
					var left = MaskCenter(_masks[a]);
					var right = MaskCenter(_masks[b]);
					return left.DistanceSquaredTo(center).CompareTo(right.DistanceSquaredTo(center));
				});
			}
		}
		_decoding = _decodeOrder.Count > 0;
	}

	private void EnqueueRender(int id)
	{
		// Dedupes through _renderQueued and skips masks that are already rendered or empty.
		if (_maskSprites.ContainsKey(id) || _emptyMasks.Contains(id)) return;
		if (_renderQueued.Add(id))
		{
			_renderQueue.Enqueue(id);
		}
	}

	/// <summary>区域内所有相交的遮罩都已渲染或为空遮罩时返回 true。</summary>
	public bool IsAreaReady(Rect2 bounds)
	{
	// A degenerate rect, or a map with no indexed masks, counts as ready.
	if (!TryGetMaskBlockRange(bounds, out int startCol, out int endCol,
		out int startRow, out int endRow))
		return true;
		var seen = new HashSet<int>();
		for (int row = startRow; row < endRow; row++)
			for (int col = startCol; col < endCol; col++)
			{
				var key = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
				if (!_masksByBlock.TryGetValue(key, out var ids)) continue;
				for (int i = 0; i < ids.Count; i++)
				{
					int id = ids[i];
					if (!seen.Add(id) || _maskSprites.ContainsKey(id) || _emptyMasks.Contains(id)) continue;
					if (MaskBounds(_masks[id]).Intersects(bounds, false)) return false;
				}
			}
		return true;
	}

	/// <summary>
	/// Reports the lowest-id intersecting mask that is neither rendered nor empty; the id &gt;=
	/// best skip prunes candidates that cannot win. Returns "none" when there is no such mask.
	/// </summary>
	public string PendingArea(Rect2 bounds)
	{
		if (!TryGetMaskBlockRange(bounds, out int startCol, out int endCol,
			out int startRow, out int endRow))
			return "none";
		int best = int.MaxValue;
		var seen = new HashSet<int>();
		for (int row = startRow; row < endRow; row++)
			for (int col = startCol; col < endCol; col++)
			{
				var key = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
				if (!_masksByBlock.TryGetValue(key, out var ids)) continue;
				for (int i = 0; i < ids.Count; i++)
				{
					int id = ids[i];
					if (!seen.Add(id) || id >= best || _maskSprites.ContainsKey(id) || _emptyMasks.Contains(id)) continue;
					if (MaskBounds(_masks[id]).Intersects(bounds, false)) best = id;
				}
			}
		if (best != int.MaxValue)
		{
			var m = _masks[best];
			return $"mask={m.Id} bounds={MaskBounds(m)} alpha={m.AlphaData != null} blocks={AreAllBlocksLoadedForMask(m)}";
		}
		return "none";
	}

	/// <summary>
	/// Width / 2 and Height / 2 use integer division before scaling; with no masks, the fixed point
	/// (800,600) is returned.
	/// </summary>
	public Vector2 GetFirstMaskCenter()
	{
		if (_masks.Count > 0)
		{
			var m = _masks[0];
			return new Vector2(m.X + m.Width / 2, m.Y + m.Height / 2) / _sourcePixelScale;
		}
		return new Vector2(800, 600);
	}

	/// <summary>
	/// Only pending masks that already have alpha and whose whole area is now loaded are queued;
	/// undecoded ones wait for their background callback.
	/// </summary>
	private void OnBlockLoaded(Vector2I worldBlockPos)
	{
		if (_pendingMasks.Count == 0) return;
		if (!_masksByBlock.TryGetValue(worldBlockPos, out var ids)) return;
		for (int i = 0; i < ids.Count; i++)
		{
			int id = ids[i];
			if (!_pendingMasks.Contains(id) || _maskSprites.ContainsKey(id) || _emptyMasks.Contains(id) || _renderQueued.Contains(id)) continue;
			var mask = _masks[id];
			if (mask.AlphaData == null || !AreAllBlocksLoadedForMask(mask)) continue;
			EnqueueRender(id);
		}
	}

	private void OnBlocksEvicted(Rect2 keepRect, Vector2 center)
	{
		EvictOutside(keepRect, MAX_RESIDENT_MASKS);
	}

	/// <summary>MapMask 跟随 MapParser 视口淘汰，把已出视野的遮罩精灵释放、回 pending，回到视野时再次挂载。
	/// 默认链条随 MapParser 的 `OnBlocksEvicted` 触发。`_emptyMasks` 与 `_masks` 主数据（含已解码 alpha）保留，
	/// 仅释放 `_maskSprites` 并放回 `_pendingMasks`。
	/// 常驻精灵仍超过 maxResidentMasks 时，按距镜头中心由远到近继续踢出。</summary>
	public void EvictOutside(Rect2 keepWorldRect, int maxResidentMasks = MAX_RESIDENT_MASKS)
	{
		// Does nothing with no sprites or an empty keep rect.
		if (_maskSprites.Count == 0 || keepWorldRect.Size.X <= 0 || keepWorldRect.Size.Y <= 0) return;

		var center = FollowCamera.Instance?.WorldViewRect.GetCenter() ?? keepWorldRect.GetCenter();
		var toClose = new List<int>();
		var sortedByDist = new List<(int id, float dist2)>();
		foreach (int id in _maskSprites.Keys)
		{
			var m = _masks[id];
			// Masks that touch the keep rect are never evicted, so the sprite count can stay above
			// the cap.
			if (MaskBounds(m).Intersects(keepWorldRect, false)) continue;
			// 所在块已不全在内存中的遮罩直接淘汰。
			if (_mapParser != null && !AreAllBlocksLoadedForMask(m)) { toClose.Add(id); continue; }
			sortedByDist.Add((id, MaskCenter(m).DistanceSquaredTo(center)));
		}

		if (toClose.Count == 0 && _maskSprites.Count <= maxResidentMasks) return;

		int evicted = 0;
		for (int i = 0; i < toClose.Count; i++) { EvictMaskSprite(toClose[i]); evicted++; }
		if (_maskSprites.Count > maxResidentMasks && sortedByDist.Count > 0)
		{
			// Sorted by descending distance, so the farthest masks go first until the count fits.
			sortedByDist.Sort((a, b) => b.dist2.CompareTo(a.dist2));
			for (int i = 0; i < sortedByDist.Count && _maskSprites.Count > maxResidentMasks; i++)
			{
				EvictMaskSprite(sortedByDist[i].id); evicted++;
			}
		}
		if (evicted > 0)
			GameLog.D($"[MapMask·P1-2淘汰] evicted={evicted} resident={_maskSprites.Count} max={maxResidentMasks}");
	}

	/// <summary>
	/// The id goes to pending even when no sprite existed; the kept AlphaData means re-rendering
	/// needs no decode.
	/// </summary>
	private void EvictMaskSprite(int id)
	{
		if (_maskSprites.TryGetValue(id, out var sprite))
		{
			if (GodotObject.IsInstanceValid(sprite)) sprite.QueueFree();
			_maskSprites.Remove(id);
		}
		_pendingMasks.Add(id);
	}

	private bool TryRenderMask(MaskInfo mask)
	{
		if (_maskSprites.ContainsKey(mask.Id) || _emptyMasks.Contains(mask.Id)) return false;
		if (_mapParser == null || !AreAllBlocksLoadedForMask(mask))
		{
			_pendingMasks.Add(mask.Id);
			return false;
		}
		_pendingMasks.Remove(mask.Id);
		return RenderMask(mask);
	}

	/// <summary>
	/// Asks the parser about the mask's world bounds, so partly loaded areas return false.
	/// </summary>
	private bool AreAllBlocksLoadedForMask(MaskInfo mask)
	{
		if (_mapParser == null) return false;
		return _mapParser.IsAreaLoaded(MaskBounds(mask));
	}

	/// <summary>
	/// Returns false and marks the mask empty when no pixel reaches 128, so a mask made only of
	/// alpha-1 pixels is never drawn.
	/// </summary>
	private bool RenderMask(MaskInfo mask)
	{
		if (mask.AlphaData == null || mask.Width <= 0 || mask.Height <= 0) return false;
		var alphaData = mask.AlphaData;
		// 没有任何像素达到不透明阈值时当作空遮罩，不入树。
		bool hasAnyAlpha = false;
		for (int i = 0; i < alphaData.Length; i++)
		{
			if (alphaData[i] >= MASK_OPAQUE_THRESHOLD) { hasAnyAlpha = true; break; }
		}
		if (!hasAnyAlpha) { _emptyMasks.Add(mask.Id); return false; }

		int w = mask.Width;
		int h = mask.Height;
		// Starts at all zeros, so pixels no block covers stay fully transparent.
		var rgbaBuffer = new byte[w * h * 4];

		// 遮罩颜色取自所覆盖地图块的像素，alpha 取自遮罩自身；取不到块时退化为仅 alpha 着色。
		if (_mapParser != null)
		{
			// Block size and covered block range in source pixels. Example at scale 1: X=300 and
			// w=100 give columns floor(300/320)=0 to ceil(400/320)=2, so blocks 0 and 1.
			int bw = (int)(BLOCK_WIDTH * _sourcePixelScale);
			int bh = (int)(BLOCK_HEIGHT * _sourcePixelScale);
			int bcs = (int)Math.Floor((double)mask.X / bw);
			int bce = (int)Math.Ceiling((double)(mask.X + w) / bw);
			int brs = (int)Math.Floor((double)mask.Y / bh);
			int bre = (int)Math.Ceiling((double)(mask.Y + h) / bh);
			// 记录是否有块取不到 RGBA；为真时在最后对未着色像素回退到 alpha 着色。
			bool usedParserBlock = false;

			for (int br = brs; br < bre; br++)
			{
				for (int bc = bcs; bc < bce; bc++)
				{
					// The parser is queried by world block origin, while the overlap below is
					// measured in source-pixel blocks.
					if (!_mapParser.TryGetBlockRgbaBytes(bc * BLOCK_WIDTH, br * BLOCK_HEIGHT,
						out var blockRgba, out int blockWidth, out int blockHeight))
					{
						// Set whenever any covering block's RGBA cannot be fetched, which turns on
						// the alpha-only pass after the loop.
						usedParserBlock = true;
						continue;
					}
					int gbRight = bc * bw;
					int gbTop = br * bh;
					// Overlap size of mask and block; ssx/ssy are the offset inside the block, and
					// dx0/dy0 the offset inside the mask.
					int iw2 = Math.Min(mask.X + w, gbRight + bw) - Math.Max(mask.X, gbRight);
					int ih2 = Math.Min(mask.Y + h, gbTop + bh) - Math.Max(mask.Y, gbTop);
					if (iw2 <= 0 || ih2 <= 0) continue;
					int ssx = Math.Max(mask.X, gbRight) - gbRight;
					int ssy = Math.Max(mask.Y, gbTop) - gbTop;
					int dx0 = Math.Max(mask.X, gbRight) - mask.X;
					int dy0 = Math.Max(mask.Y, gbTop) - mask.Y;
					// Blocks of the expected size are copied row by row with three parallel
					// cursors.
					if (blockWidth == bw && blockHeight == bh)
					{
						// 1:1 块像素用，源块直接回送位图。
						for (int iy = 0; iy < ih2; iy++)
						{
							int blockOff = ((ssy + iy) * blockWidth + ssx) * 4;
							int ai = (dy0 + iy) * w + dx0;
							int o = ai * 4;
							for (int ix = 0; ix < iw2; ix++)
							{
								byte a = alphaData[ai];
								if (a != 0)
								{
									rgbaBuffer[o] = blockRgba[blockOff];
									rgbaBuffer[o + 1] = blockRgba[blockOff + 1];
									rgbaBuffer[o + 2] = blockRgba[blockOff + 2];
									// Alpha of 128 or more becomes 153; weaker non-zero alpha is
									// kept as it is.
									rgbaBuffer[o + 3] = (a >= MASK_OPAQUE_THRESHOLD) ? (byte)153 : a;
								}
								ai++;
								o += 4;
								blockOff += 4;
							}
						}
					}
					else
					{
						// 块尺寸不一致时按比例回采颜色。
						for (int iy = 0; iy < ih2; iy++)
						{
							// Nearest-neighbour scaling by integer ratio: with blockWidth 160 and
							// bw 320, source column 100 reads block column 50.
							int bsy = (ssy + iy) * blockHeight / bh;
							int ai = (dy0 + iy) * w + dx0;
							int o = ai * 4;
							for (int ix = 0; ix < iw2; ix++)
							{
								byte a = alphaData[ai];
								if (a != 0)
								{
									int bsx = (ssx + ix) * blockWidth / bw;
									int blockOff = (bsy * blockWidth + bsx) * 4;
									rgbaBuffer[o] = blockRgba[blockOff];
									rgbaBuffer[o + 1] = blockRgba[blockOff + 1];
									rgbaBuffer[o + 2] = blockRgba[blockOff + 2];
									rgbaBuffer[o + 3] = (a >= MASK_OPAQUE_THRESHOLD) ? (byte)153 : a;
								}
								ai++;
								o += 4;
							}
						}
					}
				}
			}
			// 有块取不到时，未着色的像素退回到仅 alpha 着色。
			if (usedParserBlock)
			{
				// Fills only the alpha channel, so these pixels keep zero RGB.
				for (int i = 0; i < alphaData.Length; i++)
				{
					byte a = alphaData[i];
					if (a != 0 && rgbaBuffer[i * 4 + 3] == 0)
						rgbaBuffer[i * 4 + 3] = a >= MASK_OPAQUE_THRESHOLD ? (byte)153 : a;
				}
			}
		}
		else
		{
			// NoBlock / 无邻接块调试路径：保留 mask alpha 着色。
			for (int i = 0; i < alphaData.Length; i++)
			{
				// No parser: RGB stays zero for every pixel, and only alpha is set.
				byte alpha = alphaData[i];
				if (alpha == 0) continue;
				rgbaBuffer[i * 4 + 3] = alpha >= MASK_OPAQUE_THRESHOLD ? (byte)153 : alpha;
			}
		}

		// The Image is disposed in finally once the texture has been created from it.
		var img = Image.CreateFromData(w, h, false, Image.Format.Rgba8, rgbaBuffer);
		try
		{
			var tex = ImageTexture.CreateFromImage(img);

			// Position is moved up by 26 while Offset moves the texture down by the same amount,
			// so the texture top stays at Y/scale. Example at scale 1, Y=100, H=50: position y is
			// 124, offset is -24, top is 100. Only the sprite origin, which Y-sorting uses, moves.
			int knife = 26;
			var pos = new Vector2(
				mask.X / _sourcePixelScale,
				((mask.Y + mask.Height) / _sourcePixelScale) - knife) + _globalOffset;
			var offset = new Vector2(
				0,
				-mask.Height + knife * _sourcePixelScale);

			var sprite = new Sprite2D
			{
				Name = $"Mask_{mask.Id}",
				ZIndex = _platformLayerSorting
					? PlatformMaskBand(mask.Layer)
					: mask.Layer,
				Visible = !_disabledMaskLayers.Contains(mask.Layer),
				Texture = tex,
				Centered = false,
				Position = pos,
				Offset = offset,
				Scale = Vector2.One / _sourcePixelScale,
				Modulate = new Color(ClassicColorRules.WHITE, 1)
			};
			// Records the source layer on the node for code that reads node metadata.
			sprite.SetMeta("official_mask_layer", mask.Layer);
			// 遮罩与人物YSort 在同一层。人物vs遮罩排序完全交给引擎 YSort：做 Sprite.Position.y/背景覆盖 AlphaData 的 alpha 够了。
			if (_ySort != null)
				_ySort.AddChild(sprite);
			else
			{
				// _ySort 未注入：挂到自身下，无法与人物同层 YSort 排序。
				GameLog.E($"[MapMask] 遮罩 ID:{mask.Id} 渲染时 _ySort 未注入(SetYSortLayer 未调用)· 无法与人物同层排序");
				// Without a Y-sort node the sprite cannot sort against characters on the same
				// layer.
				AddChild(sprite);
			}
			_maskSprites[mask.Id] = sprite;
			return true;
		}
		finally
		{
			img.Dispose();
		}
	}

	/// <summary>统计与身体框相交的已渲染遮罩中，位于人物前方与后方的数量。</summary>
	public void CountFrontBehind(Vector2 footWorld, Rect2 bodyBox,
								 out int front, out int behind)
	{
		// bodyBox is in offset space: offset is removed for the block lookup and added back to
		// each mask rect. ZIndex below 0, or ZIndex 0 with the foot more than 26 below the mask
		// top bound... counts as front; everything else, including any positive ZIndex, counts as
		// behind. Example: mask bottom 300 and foot 280 is above 274, so front.
		front = 0; behind = 0;
		var regionWorld = new Rect2(bodyBox.Position - _globalOffset, bodyBox.Size);
		if (!TryGetMaskBlockRange(regionWorld, out int scanStartCol, out int scanEndCol,
			out int scanStartRow, out int scanEndRow)) return;
		var seen = new HashSet<int>();
		for (int row = scanStartRow; row < scanEndRow; row++)
			for (int col = scanStartCol; col < scanEndCol; col++)
			{
				var key = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
				if (!_masksByBlock.TryGetValue(key, out var ids)) continue;
				for (int i = 0; i < ids.Count; i++)
				{
					int id = ids[i];
					if (!seen.Add(id) || !_maskSprites.TryGetValue(id, out var sprite)) continue;
					var mask = _masks[id];
					var maskRect = new Rect2(
						new Vector2(mask.X / _sourcePixelScale + _globalOffset.X, mask.Y / _sourcePixelScale + _globalOffset.Y),
						new Vector2(mask.Width / _sourcePixelScale, mask.Height / _sourcePixelScale));
					if (!maskRect.Intersects(bodyBox, false)) continue;
					if (sprite.ZIndex < 0 || (sprite.ZIndex == 0 && footWorld.Y > maskRect.End.Y - 26))
						front++;
					else
						behind++;
				}
			}
	}

	/// <summary>
	/// Header layout: 4-char tag, pixel width and height, one uint per block, 4 skipped bytes, then
	/// a mask count and an offset table. Block counts use ceiling division: width 1000 with
	/// 320-pixel blocks gives (1000+319)/320 = 4.
	/// </summary>
	private void ParseMasksFromMap()
	{
		using var f = MapSliceFile.Open(_mapPath);
		if (f == null)
		{
			GameLog.E($"[MapMask] 无法打开地图文件: {_mapPath}");
			return;
		}
		string mh = f.GetBuffer(4).GetStringFromAscii();
		uint mapPixelWidth = f.Get32();
		uint mapPixelHeight = f.Get32();
		uint blockWidth = (uint)(BLOCK_WIDTH * _sourcePixelScale);
		uint blockHeight = (uint)(BLOCK_HEIGHT * _sourcePixelScale);
		uint blockColumns = (mapPixelWidth + blockWidth - 1) / blockWidth;
		uint blockRows = (mapPixelHeight + blockHeight - 1) / blockHeight;
		uint blockCount = blockColumns * blockRows;
		var unused = new List<uint>();
		for (int i = 0; i < blockCount; i++)
			unused.Add(f.Get32());
		// Seeks past 4 bytes that are not read.
		f.Seek(f.Position + 4);

		// Only the "0.1M" tag is parsed; any other tag logs an error and leaves _masks empty.
		if (mh == "0.1M")
		{
			// maskCount 直接 Get32 信任打包;若主图有问题成串 `(int)` 进 NRD 循环跟 masks.Add 会膨胀内存
			uint maskCount = f.Get32();
			var offsets = new List<uint>();
			for (int i = 0; i < maskCount; i++)
				offsets.Add(f.Get32());

			for (int i = 0; i < maskCount; i++)
			{
				// Each offset is absolute, so masks can be stored in any order in the file.
				f.Seek(offsets[i]);
				ParseGlobalMask(f, offsets[i], i);
			}
		}
		else
		{
			GameLog.E($"[MapMask] 未知地图标志 {mh}，无法解析遮罩");
		}
		// Runs even when no masks were parsed, leaving _hasMaskBlocks false.
		BuildSpatialIndex();
		GameLog.D($"[MapMask] source={_mapPath} masks={_masks.Count} indexed_blocks={_masksByBlock.Count} order=official_layer_then_y");
	}

	/// <summary>
	/// Zero-size masks are marked empty here, before any decode is attempted. The extents are
	/// widened per mask, with exclusive ends.
	/// </summary>
	private void BuildSpatialIndex()
	{
		_masksByBlock.Clear();
		_hasMaskBlocks = false;
		_minMaskBlockCol = int.MaxValue;
		_maxMaskBlockCol = int.MinValue;
		_minMaskBlockRow = int.MaxValue;
		_maxMaskBlockRow = int.MinValue;
		for (int i = 0; i < _masks.Count; i++)
		{
			var mask = _masks[i];
			if (mask.Width <= 0 || mask.Height <= 0)
			{
				_emptyMasks.Add(mask.Id);
				continue;
			}
			var bounds = MaskBounds(mask);
			var startCol = (int)Math.Floor(bounds.Position.X / BLOCK_WIDTH);
			var endCol = (int)Math.Ceiling(bounds.End.X / BLOCK_WIDTH);
			var startRow = (int)Math.Floor(bounds.Position.Y / BLOCK_HEIGHT);
			var endRow = (int)Math.Ceiling(bounds.End.Y / BLOCK_HEIGHT);
			// A mask that covers no whole column or row range is not indexed and is never scanned.
			if (endCol <= startCol || endRow <= startRow) continue;
			_hasMaskBlocks = true;
			if (startCol < _minMaskBlockCol) _minMaskBlockCol = startCol;
			if (endCol > _maxMaskBlockCol) _maxMaskBlockCol = endCol;
			if (startRow < _minMaskBlockRow) _minMaskBlockRow = startRow;
			if (endRow > _maxMaskBlockRow) _maxMaskBlockRow = endRow;
			for (int row = startRow; row < endRow; row++)
			{
				for (int col = startCol; col < endCol; col++)
				{
					var key = new Vector2I(col * BLOCK_WIDTH, row * BLOCK_HEIGHT);
					if (!_masksByBlock.TryGetValue(key, out var ids))
						_masksByBlock[key] = ids = new List<int>();
					ids.Add(mask.Id);
				}
			}
		}
	}

	/// <summary>
	/// Record layout: X, Y, width, height and data length as uint32 values cast to int, then that
	/// many compressed bytes. The layer comes from the parser, or 0 without one.
	/// </summary>
	private void ParseGlobalMask(MapSliceFile file, uint maskOffset, int maskIndex)
	{
		int originalX = (int)file.Get32();
		int originalY = (int)file.Get32();
		int width = (int)file.Get32();
		int height = (int)file.Get32();
		int dataBytes = (int)file.Get32();
		byte[] rawPixelData = file.GetBuffer(dataBytes);

		_masks.Add(new MaskInfo
		{
			Id = maskIndex,
			Layer = _mapParser?.GetOfficialMaskLayer(maskIndex) ?? 0,
			X = originalX,
			Y = originalY,
			Width = width,
			Height = height,
			RawPixelData = rawPixelData
		});
	}


	/// <summary>
	/// The decompressed plane holds (width+3)/4 flag bytes per row, and each byte expands through
	/// the LUT into four alpha bytes. Example: width 10 gives 3 bytes per row, made of two full
	/// quads and a 2-pixel tail. Returns null on bad input or a failed decompress.
	/// </summary>
	public static byte[] DecodeMaskAlphaManaged(ReadOnlySpan<byte> rawData, int width, int height)
	{
		// 入参不信任：畸形 mask 不让解码器越界或溢出。
		if (width <= 0 || height <= 0 || rawData.IsEmpty) return null;
		if (width > 16384 || height > 16384) return null;
		int outputPlanBytes;
		int outputPlaneSize;
		try
		{
			// checked makes oversized products throw instead of wrapping, and the throw becomes a
			// null result.
			outputPlanBytes = checked(((width + 3) / 4) * height);
			outputPlaneSize = checked(width * height);
		}
		catch (System.OverflowException) { return null; }
		// 中间的 2-bit flag 平面从 ArrayPool 租用并先清零，避免每次解码都分配。
		byte[] rented = System.Buffers.ArrayPool<byte>.Shared.Rent(outputPlanBytes);
		try
		{
			// Rent can return a larger array, so only the used prefix is cleared; bytes the
			// decompressor leaves unwritten read as flag 0, alpha 0.
			Array.Clear(rented, 0, outputPlanBytes);
			var output = rented.AsSpan(0, outputPlanBytes);
			// A negative result means malformed input; the byte count itself is not used further.
			int written = DecompressMaskFast(rawData, output);
			if (written < 0) return null;
			var decompressed = new byte[outputPlaneSize];
			uint[] flagAlphaLut = ByteToFourAlphaLut;
			int outputRowQuarters = width >> 2;
			int tailPixels = width & 3;
			int outPos = 0;
			// Each row writes exactly width bytes (4 per quad plus the tail), so the unchecked
			// writes stay inside decompressed.
			ref byte dstRef = ref MemoryMarshal.GetArrayDataReference(decompressed);
			ref byte srcRef = ref MemoryMarshal.GetReference(output);
			for (int y = 0; y < height; y++)
			{
				int dstRowBase = y * width;
				for (int qi = 0; qi < outputRowQuarters; qi++)
				{
					// Stops at the end of the plane and returns the rows written so far.
					if (outPos >= outputPlanBytes) return decompressed;
					byte flagByte = Unsafe.Add(ref srcRef, outPos++);
					Unsafe.WriteUnaligned(ref Unsafe.Add(ref dstRef, dstRowBase), flagAlphaLut[flagByte]);
					dstRowBase += 4;
				}
				if (tailPixels > 0)
				{
					if (outPos >= outputPlanBytes) return decompressed;
					uint quad = flagAlphaLut[Unsafe.Add(ref srcRef, outPos++)];
					for (int t = 0; t < tailPixels; t++)
						Unsafe.Add(ref dstRef, dstRowBase + t) = (byte)((quad >> (t * 8)) & 0xFF);
				}
			}
			return decompressed;
		}
		finally
		{
			// Returned in finally, including on the early returns above.
			System.Buffers.ArrayPool<byte>.Shared.Return(rented);
		}
	}

	/// <summary>
	/// A dictionary decoder that alternates literal runs copied from input with back-references
	/// copying earlier output. Every step is bounds-checked. It returns the output length when it
	/// meets the end marker, and -1 on any overrun or truncation.
	/// </summary>
	private static int DecompressMaskFast(ReadOnlySpan<byte> input, Span<byte> output)
	{
		if (input.IsEmpty || output.IsEmpty) return -1;

		int inputPosition = 0;
		int outputPosition = 0;
		int inputLength = input.Length;
		int outputLength = output.Length;
		int token = 0;

		bool copyRunAndCopyBackPending = false;
		// A first byte above 17 starts with a literal run of (byte - 17) bytes; for example 20
		// gives 3 literals.
		if (input[inputPosition] > 17)
		{
			token = input[inputPosition++] - 17;
			if (token < 4)
			{
				if (inputPosition + token > inputLength || outputPosition + token > outputLength)
					return -1;
				input.Slice(inputPosition, token).CopyTo(output.Slice(outputPosition, token));
				inputPosition += token;
				outputPosition += token;
				if (inputPosition >= inputLength) return -1;
				token = input[inputPosition++];
				copyRunAndCopyBackPending = true;
			}
			else
			{
				if (inputPosition + token > inputLength || outputPosition + token > outputLength)
					return -1;
				input.Slice(inputPosition, token).CopyTo(output.Slice(outputPosition, token));
				inputPosition += token;
				outputPosition += token;
				if (inputPosition >= inputLength) return -1;
				token = input[inputPosition++];
				if (token >= 16) copyRunAndCopyBackPending = true;
				else
				{
					if (inputPosition >= inputLength) return -1;
					// A 3-byte match at distance 2049 + (token>>2) + next*4; token 4 with next
					// byte 1 reaches back 2054 bytes.
					int copyBackPos = outputPosition - 2049 - (token >> 2) - (input[inputPosition++] << 2);
					if (copyBackPos < 0 || copyBackPos + 3 > outputPosition || outputPosition + 3 > outputLength)
						return -1;
					output[outputPosition++] = output[copyBackPos++];
					output[outputPosition++] = output[copyBackPos++];
					output[outputPosition++] = output[copyBackPos];
					// The low two bits of the token give the number of trailing literals, 0 to 3,
					// copied after the match.
					token = input[inputPosition - 2] & 3;
					if (token != 0)
					{
						if (inputPosition + token > inputLength || outputPosition + token > outputLength)
							return -1;
						input.Slice(inputPosition, token).CopyTo(output.Slice(outputPosition, token));
						inputPosition += token;
						outputPosition += token;
						if (inputPosition >= inputLength) return -1;
						token = input[inputPosition++];
						copyRunAndCopyBackPending = true;
					}
				}
			}
		}

		while (true)
		{
			// When the flag is set, token already holds a match token read after trailing
			// literals, so literal parsing is skipped.
			if (!copyRunAndCopyBackPending)
			{
				if (inputPosition >= inputLength) return -1;
				token = input[inputPosition++];
				if (token < 16)
				{
					if (token == 0)
					{
						// A zero token extends the length: each extra 0 byte adds 255 and the
						// final byte adds 15. Example: bytes 0, 0, 5 give 255+15+5 = 275, plus 3 =
						// 278 literals.
						while (inputPosition < inputLength && input[inputPosition] == 0)
						{
							token += 255;
							inputPosition++;
							if (token > outputLength)
								return -1;
						}
						if (inputPosition >= inputLength) return -1;
						token += 15 + input[inputPosition++];
					}

					int literalCount = token + 3;
					if (inputPosition + literalCount > inputLength || outputPosition + literalCount > outputLength)
						return -1;
					input.Slice(inputPosition, literalCount).CopyTo(output.Slice(outputPosition, literalCount));
					inputPosition += literalCount;
					outputPosition += literalCount;
					if (inputPosition >= inputLength) return -1;

					token = input[inputPosition++];
					// A token below 16 right after a literal run means a 3-byte match at distance
					// 2049 or more.
					if (token < 16)
					{
						if (inputPosition >= inputLength) return -1;
						int copyBackPos = outputPosition - 2049 - (token >> 2) - (input[inputPosition++] << 2);
						if (copyBackPos < 0 || copyBackPos + 3 > outputPosition || outputPosition + 3 > outputLength)
							return -1;
						output[outputPosition++] = output[copyBackPos++];
						output[outputPosition++] = output[copyBackPos++];
						output[outputPosition++] = output[copyBackPos];
						token = input[inputPosition - 2] & 3;
						if (token == 0) continue;
						if (inputPosition + token > inputLength || outputPosition + token > outputLength)
							return -1;
						input.Slice(inputPosition, token).CopyTo(output.Slice(outputPosition, token));
						inputPosition += token;
						outputPosition += token;
						if (inputPosition >= inputLength) return -1;
						token = input[inputPosition++];
					}
				}
			}

			copyRunAndCopyBackPending = false;

			int copyPos, copyLength;
			// Length is (token>>5)+1, so 3 to 8 bytes; distance is 1 + ((token>>2)&7) + next*8.
			// Token 64 with next byte 0 copies 3 bytes from distance 1.
			if (token >= 64)
			{
				if (inputPosition >= inputLength) return -1;
				copyPos = outputPosition - 1 - ((token >> 2) & 7) - (input[inputPosition++] << 3);
				copyLength = (token >> 5) - 1 + 2;
			}
			else if (token >= 32)
			{
				// Length is the low 5 bits plus 2, or extended with zero bytes; distance is 1 plus
				// a little-endian 16-bit value shifted right by 2.
				copyLength = token & 31;
				if (copyLength == 0)
				{
					while (inputPosition < inputLength && input[inputPosition] == 0)
					{
						copyLength += 255;
						inputPosition++;
						if (copyLength > outputLength) return -1;
					}
					if (inputPosition >= inputLength) return -1;
					copyLength += 31 + input[inputPosition++];
				}
				copyLength += 2;
				if (inputPosition + 1 >= inputLength) return -1;
				copyPos = outputPosition - 1 - ((input[inputPosition] | (input[inputPosition + 1] << 8)) >> 2);
				inputPosition += 2;
			}
			else if (token >= 16)
			{
				// Bit 3 adds 16384 to the distance. If the position equals the output position
				// before the extra 16384 is subtracted, that is the end marker: token 17 followed
				// by bytes 0, 0 returns the current length.
				copyPos = outputPosition - ((token & 8) << 11);
				copyLength = token & 7;
				if (copyLength == 0)
				{
					while (inputPosition < inputLength && input[inputPosition] == 0)
					{
						copyLength += 255;
						inputPosition++;
						if (copyLength > outputLength) return -1;
					}
					if (inputPosition >= inputLength) return -1;
					copyLength += 7 + input[inputPosition++];
				}
				copyLength += 2;
				if (inputPosition + 1 >= inputLength) return -1;
				copyPos -= (input[inputPosition] | (input[inputPosition + 1] << 8)) >> 2;
				inputPosition += 2;
				if (copyPos == outputPosition)
					return outputPosition;
				copyPos -= 16384;
			}
			else
			{
				// A token below 16 after a match is a 2-byte match at distance 1 + (token>>2) +
				// next*4.
				if (inputPosition >= inputLength) return -1;
				copyPos = outputPosition - 1 - (token >> 2) - (input[inputPosition++] << 2);
				copyLength = 2;
			}

			if (copyPos < 0 || copyPos >= outputPosition || outputPosition + copyLength > outputLength)
				return -1;

			int copyDist = outputPosition - copyPos;
			// Distance 1 fills with one byte, and a distance of at least the length allows a block
			// copy. Shorter distances copy byte by byte so the pattern repeats: distance 2 and
			// length 6 over "ab" write "ababab".
			if (copyDist == 1)
			{
				output.Slice(outputPosition, copyLength).Fill(output[copyPos]);
				outputPosition += copyLength;
			}
			else if (copyDist >= copyLength)
			{
				output.Slice(copyPos, copyLength).CopyTo(output.Slice(outputPosition, copyLength));
				outputPosition += copyLength;
			}
			else
			{
				for (int i = 0; i < copyLength; i++)
					output[outputPosition++] = output[copyPos++];
			}

			// The trailing literal count comes from the first of the two bytes just read.
			token = input[inputPosition - 2] & 3;
			if (token == 0) continue;
			if (inputPosition + token > inputLength || outputPosition + token > outputLength)
				return -1;
			input.Slice(inputPosition, token).CopyTo(output.Slice(outputPosition, token));
			inputPosition += token;
			outputPosition += token;
			if (inputPosition >= inputLength) return -1;
			token = input[inputPosition++];
			copyRunAndCopyBackPending = true;
		}
	}

	/// <summary>
	/// RawPixelData keeps the compressed bytes after decoding. AlphaData holds width*height bytes,
	/// stays null until decoded, and survives sprite eviction.
	/// </summary>
	private class MaskInfo
	{
		public int Id;
		public int Layer;
		public int X;
		public int Y;
		public int Width;
		public int Height;
		public byte[] RawPixelData;
		public byte[] AlphaData;
	}

}
