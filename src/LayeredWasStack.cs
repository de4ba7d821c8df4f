/*
 * Shows a stack of WAS layers, one Sprite2D per layer under a given Node2D, and provides static
 * loaders that build and cache the readers and frame textures those sprites use. A caller gets a
 * layer list from LoadLayers or LoadEntityLayers, passes it to SetLayers, then calls ShowFrame
 * whenever direction or frame changes. SetPosition, SetModulate and SetVisible act on every sprite
 * created so far. The caches are static dictionaries shared by every stack, and failed loads are
 * stored as null so they are not retried.
 */
using Godot;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// 通用分层 WAS 栈：每个 WAS 层对应一个 Sprite2D 节点，逐层叠加显示。
// 使用：
//   var stack = new LayeredWasStack(node2D);
//   stack.SetLayers(LayeredWasStack.LoadLayers(wasDir, stem));
//   stack.ShowFrame(dir, frame);
public sealed class LayeredWasStack
{
	/// <summary>
	/// Layer 0 is the base layer, and frame and direction counts come from it alone.
	/// </summary>
	public WasReader Main { get { return _layers.Count > 0 ? _layers[0] : null; } }
	public bool HasLayers { get { return _layers.Count > 0; } }
	public int FrameNum { get { return Main != null ? Main.FrameNum : 0; } }
	public int DirectionNum { get { return Main != null ? Main.DirectionNum : 0; } }
	public int LayerCount { get { return _layers.Count; } }

	private readonly Node2D _parent;
	private readonly string _spritePrefix;
	private readonly CanvasItem.TextureFilterEnum _filter;
	private readonly List<Sprite2D> _sprites = new List<Sprite2D>();
	private List<WasReader> _layers = new List<WasReader>();
	/// <summary>
	/// Kept so that sprites EnsureSpriteCount creates later start at the last position set.
	/// </summary>
	private Vector2 _position;

	public LayeredWasStack(Node2D parent, string spritePrefix = "BodyLayer", CanvasItem.TextureFilterEnum filter = CanvasItem.TextureFilterEnum.ParentNode)
	{
		_parent = parent;
		_spritePrefix = spritePrefix;
		_filter = filter;
	}

	public void SetLayers(List<WasReader> layers)
	{
		// A null list counts as empty and hides every sprite. Sprites are cleared but never
		// removed, so the pool only grows.
		_layers = layers ?? new List<WasReader>();
		EnsureSpriteCount(_layers.Count);
		for (int i = _layers.Count; i < _sprites.Count; i++)
		{
			// 清掉多余的精灵内容，避免切换资源时残留旧层。
			_sprites[i].Texture = null;
			_sprites[i].Visible = false;
		}
	}

	public void ShowFrame(int dir, int frame)
	{
		for (int i = 0; i < _layers.Count && i < _sprites.Count; i++)
		{
			var sprite = _sprites[i];
			var layer = _layers[i];
			// An invalid or frameless layer hides its sprite, so the previous frame does not stay
			// on screen.
			if (layer == null || !layer.IsValid || layer.FrameNum == 0)
			{
				sprite.Texture = null;
				sprite.Visible = false;
				continue;
			}
			int d = layer.BaseDirection(dir);
			// The frame index wraps for each layer, so shorter layers loop on their own: frame 9
			// on a 4-frame layer shows frame 1.
			int f = frame % layer.FrameNum;
			var tex = GetCachedFrameTexture(layer, d, f);
			if (tex == null)
			{
				sprite.Texture = null;
				sprite.Visible = false;
				continue;
			}
			// The cached texture was built from this same frame, so the frame is expected to have
			// a value here.
			var data = layer.GetFrame(d, f).Value;
			sprite.Texture = tex;
			// X and Y mark the frame's anchor point. With Centered off, an offset of (-X,-Y) puts
			// that pixel on Position, so X=40 and Y=90 give an offset of (-40,-90).
			sprite.Offset = new Vector2(-data.X, -data.Y);
			sprite.Visible = true;
		}
	}

	public void SetModulate(Color c)
	{
		foreach (var s in _sprites) s.Modulate = c;
	}

	public void SetPosition(Vector2 position)
	{
		_position = position;
		foreach (var s in _sprites) s.Position = position;
	}

	public void SetVisible(bool visible)
	{
		// A sprite with no texture stays hidden even when visible is true.
		foreach (var s in _sprites) s.Visible = visible && s.Texture != null;
	}

	private void EnsureSpriteCount(int n)
	{
		while (_sprites.Count < n)
		{
			// Names run prefix_0, prefix_1 and so on, e.g. BodyLayer_2 for the third sprite.
			var s = new Sprite2D
			{
				Centered = false,
				Name = $"{_spritePrefix}_{_sprites.Count}",
				TextureFilter = _filter,
				Position = _position,
			};
			_parent.AddChild(s);
			_sprites.Add(s);
		}
	}

	// 解析分层 WAS 的物理路径列表：{stem}.was + {stem}_2.was + {stem}_3.was ...
	// 返回按 base→上层 排序的物理路径。
	public static List<string> ResolveLayerFiles(string dir, string stem)
	{
		var outFiles = new List<string>();
		if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem))
			return outFiles;
		string basePath = System.IO.Path.Combine(dir, stem + ".was");
		// If the base file is missing, nothing is returned, even when overlay files exist.
		if (!ModelFS.Exists(basePath)) return outFiles;
		outFiles.Add(basePath);
		// Overlays start at _2 and stop at the first missing number. Given body.was, body_2.was
		// and body_4.was, only the first two are returned.
		for (int ordinal = 2; ; ordinal++)
		{
			string overlayPath = System.IO.Path.Combine(dir, $"{stem}_{ordinal}.was");
			if (!ModelFS.Exists(overlayPath)) break;
			outFiles.Add(overlayPath);
		}
		return outFiles;
	}

	/// <summary>
	/// Shared by LoadCachedReader and the file branch of LoadLayers, keyed by the slash-normalized
	/// path plus DyeKey.
	/// </summary>
	private static readonly Dictionary<string, WasReader> _readerCache = new Dictionary<string, WasReader>();
	private static readonly Dictionary<(WasReader, int, int), ImageTexture> _frameTexCache = new Dictionary<(WasReader, int, int), ImageTexture>();
	/// <summary>
	/// This is separate from _frameTexCache, so a frame requested through both methods becomes two
	/// textures.
	/// </summary>
	private static readonly Dictionary<(WasReader, int, int), (ImageTexture tex, int width, int height)> _frameTexOffsetCache = new Dictionary<(WasReader, int, int), (ImageTexture tex, int width, int height)>();
	private static readonly Dictionary<string, (ImageTexture Tex, int W, int H)> _packFrame0Cache = new Dictionary<string, (ImageTexture Tex, int W, int H)>();
	private static readonly Dictionary<string, WasReader> _packReaderCache = new Dictionary<string, WasReader>();

	public static WasReader LoadCachedReader(string path) => LoadCachedReader(path, null);

	public static WasReader LoadCachedReader(string path, float[] dyeBands)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		// handle: 前缀路径交由 BaseModelHd 解析。
		if (path.StartsWith("handle:", System.StringComparison.Ordinal))
			return BaseModelHd.TryLoadHandle(path.Substring("handle:".Length), dyeBands, out var hd) ? hd : null;
		// Backslashes become slashes so both spellings of a path share one entry. Paths starting
		// with handle: never reach these caches.
		path = path.Replace('\\', '/');
		string key = path + DyeKey(dyeBands);
		if (_readerCache.TryGetValue(key, out var cached))
			return cached;
		var bytes = ModelFS.ReadBytes(path);
		var r = bytes != null ? (dyeBands == null ? new WasReader(bytes) : new WasReader(bytes, dyeBands)) : null;
		// An unreadable or invalid file is cached as null, so later calls return null without
		// reading it again.
		_readerCache[key] = r != null && r.IsValid ? r : null;
		return _readerCache[key];
	}

	public static ImageTexture GetCachedFrameTexture(WasReader wr, int dir, int frame)
	{
		if (wr == null || !wr.IsValid)
			return null;
		var key = (wr, dir, frame);
		if (_frameTexCache.TryGetValue(key, out var cached))
			return cached;
		var fr = wr.GetFrame(dir, frame);
		// Null results are cached as well, so a missing frame is looked up once per reader,
		// direction and frame.
		var tex = fr.HasValue && fr.Value.Img != null ? ImageTexture.CreateFromImage(fr.Value.Img) : null;
		_frameTexCache[key] = tex;
		return tex;
	}

	public static (ImageTexture tex, int width, int height) GetCachedFrameTextureWithOffset(WasReader wr, int dir, int frame)
	{
		if (wr == null || !wr.IsValid)
			return (null, 0, 0);
		var key = (wr, dir, frame);
		if (_frameTexOffsetCache.TryGetValue(key, out var cached))
			return cached;
		var fr = wr.GetFrame(dir, frame);
		// The width and height slots hold the frame's X and Y, the same anchor pair that ShowFrame
		// uses.
		var result = fr.HasValue && fr.Value.Img != null
			? (ImageTexture.CreateFromImage(fr.Value.Img), fr.Value.X, fr.Value.Y)
			: (null, 0, 0);
		_frameTexOffsetCache[key] = result;
		return result;
	}

	public static WasReader LoadPackReader(string pack, string key)
	{
		if (string.IsNullOrEmpty(key))
			return null;
		string cacheKey = pack + "/" + key;
		if (_packReaderCache.TryGetValue(cacheKey, out var cached))
			return cached;
		var bytes = ResourcePackRegistry.Get(pack, key);
		if (bytes == null)
		{
			string path = "res://client/assets/" + key;
			if (Godot.FileAccess.FileExists(path))
			{
				using var f = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
				if (f != null)
					bytes = f.GetBuffer((long)f.GetLength());
			}
		}
		var reader = bytes != null ? new WasReader(bytes) : null;
		_packReaderCache[cacheKey] = reader != null && reader.IsValid ? reader : null;
		return _packReaderCache[cacheKey];
	}

	public static (ImageTexture Tex, int W, int H) LoadPackFrame0(string pack, string key)
	{
		if (string.IsNullOrEmpty(key))
			return (null, 0, 0);
		string cacheKey = pack + "/" + key;
		if (_packFrame0Cache.TryGetValue(cacheKey, out var cached))
			return cached;
		var bytes = ResourcePackRegistry.Get(pack, key);
		if (bytes == null)
		{
			string path = "res://client/assets/" + key;
			if (Godot.FileAccess.FileExists(path))
			{
				using var f = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
				if (f != null)
					bytes = f.GetBuffer((long)f.GetLength());
			}
		}
		var result = (Tex: (ImageTexture)null, W: 0, H: 0);
		if (bytes != null)
		{
			// This reader is not cached. Only frame 0 of direction 0 is kept, with its X and Y
			// stored in W and H.
			var wr = new WasReader(bytes);
			if (wr.IsValid && wr.FrameNum > 0)
			{
				var fr = wr.GetFrame(0, 0);
				if (fr.HasValue && fr.Value.Img != null)
					result = (ImageTexture.CreateFromImage(fr.Value.Img), fr.Value.X, fr.Value.Y);
			}
		}
		_packFrame0Cache[cacheKey] = result;
		return result;
	}

	public static List<WasReader> LoadLayers(string dir, string stem) => LoadLayers(dir, stem, null);

	// 实体绘制：优先由 OfficialModelLoader 加载（或取得占位模型），返回合成后的图层。
	// 加载失败时返回占位 WasReader，兜底渲染不崩。
	public static List<WasReader> LoadEntityLayers(string entityKey, string fallbackQueryKey, string stem, float[] dyeBands, out bool isPlaceholder, System.Action onReady = null)
	{
		if (OfficialModelLoader.TryLoadOrPlaceholder(entityKey, fallbackQueryKey, stem, dyeBands, out var act, out isPlaceholder, onReady))
			return act.ToCompositeLayers();
		// On failure the caller still gets a one-element list holding the shared placeholder
		// reader, with isPlaceholder set.
		isPlaceholder = true;
		return new List<WasReader> { PlaceholderSpriteFactory.GetOrCreatePlaceholderReader() };
	}

	// 加载分层 WAS：handle: 前缀走 BaseModelHd，其次切片，否则按 ResolveLayerFiles 读取物理 .was。
	// 带 dye 时以 path+dye 为 key 长期缓存，避免每帧重新构造。
	public static List<WasReader> LoadLayers(string dir, string stem, float[] dyeBands)
	{
		// handle: 前缀：直接由 BaseModelHd 加载，失败返回空列表。
		if (!string.IsNullOrEmpty(dir) && dir.StartsWith("handle:", System.StringComparison.Ordinal))
		{
			if (!BaseModelHd.TryLoadHandle(dir.Substring("handle:".Length), dyeBands, out var wr))
				return new List<WasReader>();
			return new List<WasReader> { wr };
		}
		// 切片优先。
		if (!string.IsNullOrEmpty(dir) && OfficialModelLoader.TryLoadAction(dir, stem, out var lma, dyeBands))
			return lma.ToCompositeLayers();
		// 降级：复用 ResolveLayerFiles 解析物理路径列表
		var list = new List<WasReader>();
		// This branch uses the same key format as LoadCachedReader, so each reuses readers the
		// other loaded.
		string dyeKey = DyeKey(dyeBands);
		foreach (var p in ResolveLayerFiles(dir, stem))
		{
			var path = p.Replace('\\', '/');
			string key = path + dyeKey;
			if (!_readerCache.TryGetValue(key, out var r))
			{
				var bytes = ModelFS.ReadBytes(p);
				r = bytes != null ? (dyeBands == null ? new WasReader(bytes) : new WasReader(bytes, dyeBands)) : null;
				_readerCache[key] = r != null && r.IsValid ? r : null;
				if (r != null && !r.IsValid) r = null;
			}
			// Files that fail to load are skipped, so the result can be shorter than the file
			// list, or empty.
			if (r != null && r.IsValid) list.Add(r);
		}
		return list;
	}

	private static string DyeKey(float[] d)
	{
		// Null gives an empty suffix, so an undyed key is the bare path. Any non-null array, even
		// an empty one, adds "#dye".
		if (d == null) return "";
		var sb = new StringBuilder("#dye");
		// Each band is written with at most one decimal and a trailing comma: {0.5f, 1f} gives
		// "#dye0.5,1,", and 0.51 and 0.54 both become 0.5.
		foreach (var v in d) sb.Append(v.ToString("0.#", CultureInfo.InvariantCulture)).Append(',');
		return sb.ToString();
	}
}
