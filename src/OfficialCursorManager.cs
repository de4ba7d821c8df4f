/*
 * Manages the game's mouse cursor. It loads frames and hotspots once from a WDF pack for a fixed
 * set of hashes, then resolves each cursor id through a catalog to a hash and two display flags.
 * Apply then takes one of three routes: it hides the cursor, draws a rotating or frame-animated
 * Sprite2D on a high CanvasLayer that _Process moves to the mouse, or installs a static custom
 * hardware cursor with the stored hotspot. _Ready registers the static Instance, loads the frames,
 * builds the overlay and applies Normal, in that order. On a headless display server, Input mouse
 * mode and cursor calls are skipped.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 官方鼠标光标管理器：使用 C 端原脚本里出现过、且已从既有 WDF 完整校验的 11 枚可执行光标 hash。
/// 原始鼠标状态只通过下方表格分发，避免回到旧的 state index 到图片名称的错位。
/// </summary>
public partial class OfficialCursorManager : Node
{
	/// <summary>光标所在的 WDF 资源包名称。</summary>
	public const string CursorWdfPackName = "登陆资源";

	/// <summary>C 端使用的 11 枚可执行光标 hash（十进制，0x-hash 文本）。</summary>
	public const uint HashNormal    = 2178760924u;
	public const uint HashEdit      = 3223615385u;
	public const uint HashTeam      = 406701913u;
	public const uint HashTrade     = 3095269132u;
	public const uint HashMagic     = 3028982589u;
	public const uint HashGive      = 3474792734u;
	public const uint HashAttack    = 532435571u;
	public const uint HashProtect   = 3008540229u;
	public const uint HashStop      = 389276475u;
	public const uint HashCatch     = 3312782101u;
	public const uint HashPointNpc  = 3009816322u;

	/// <summary>
	/// Kept in [0, Tau) by the modulo in _Process; at 1.2 rad per second, one full turn takes about
	/// 5.2 seconds.
	/// </summary>
	private float _rotAngle;
	private const float RotSpeed = 1.2f;
	private int _animFrameIdx;
	private double _animFrameTimer;
	/// <summary>
	/// Seconds per animation frame; the timer resets to zero instead of carrying the overshoot, so
	/// real intervals run slightly longer than 0.1.
	/// </summary>
	private const double AnimFrameInterval = 0.1;
	private CanvasLayer _cursorLayer;
	private Sprite2D _cursorSprite;
	private bool _activeAnimateFrames;
	private bool _activeRotateSprite;
	/// <summary>
	/// Hash whose frame list _Process steps through; Apply sets it on every call, including for
	/// Hide, where it is 0.
	/// </summary>
	private uint _activeHash;

	/// <summary>
	/// Only exposed through PackedWdfHashes; Apply and the loader read the catalog and
	/// UniquePackedHashes instead.
	/// </summary>
	private static readonly Dictionary<OfficialCursorId, uint> DirectPackedHashes = new()
	{
		{ OfficialCursorId.Normal,        HashNormal   },
		{ OfficialCursorId.Edit,          HashEdit     },
		{ OfficialCursorId.Team,          HashTeam     },
		{ OfficialCursorId.Trade,         HashTrade    },
		{ OfficialCursorId.Magic,         HashMagic    },
		{ OfficialCursorId.Give,          HashGive     },
		{ OfficialCursorId.Attack,        HashAttack   },
		{ OfficialCursorId.Protect,       HashProtect  },
		{ OfficialCursorId.TeamStop,      HashStop     },
		{ OfficialCursorId.Catch,         HashCatch    },
		{ OfficialCursorId.PointNpc,      HashPointNpc },
	};

	/// <summary>
	/// Several Stop ids share HashStop and fall back to TeamStop. Rows whose fourth argument is
	/// false reuse another id's hash; for example, Item reuses HashMagic and falls back to Magic.
	/// Hide carries hash 0, which no loaded entry has.
	/// </summary>
	private static readonly OfficialCursorMeta[] CursorCatalog =
	{
		new(OfficialCursorId.Hide,          "隐藏",      0,          true,  OfficialCursorId.Hide,    false, false),
		new(OfficialCursorId.Normal,        "默认",      HashNormal, true,  OfficialCursorId.Normal,  false, false),
		new(OfficialCursorId.Edit,          "输入",      HashEdit,   true,  OfficialCursorId.Edit,    false, false),
		new(OfficialCursorId.Press,         "按下",      HashNormal, false, OfficialCursorId.Normal,  false, false),
		new(OfficialCursorId.TeamStop,      "禁组队",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Team,          "组队",      HashTeam,   true,  OfficialCursorId.Team,    false, false),
		new(OfficialCursorId.FriendStop,    "禁好友",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Friend,        "好友",      HashNormal, false, OfficialCursorId.Normal,  false, false),
		new(OfficialCursorId.TradeStop,     "禁交易",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Trade,         "交易",      HashTrade,  true,  OfficialCursorId.Trade,   false, false),
		new(OfficialCursorId.MagicStop,     "禁法术",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Magic,         "法术",      HashMagic,  true,  OfficialCursorId.Magic,   false, true),
		new(OfficialCursorId.GiveStop,      "禁给予",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Give,          "给予",      HashGive,   true,  OfficialCursorId.Give,    false, false),
		new(OfficialCursorId.AttackStop,    "禁攻击",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Attack,        "攻击",      HashAttack, true,  OfficialCursorId.Attack,  false, false),
		new(OfficialCursorId.ProtectStop,   "禁保护",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Protect,       "保护",      HashProtect,true,  OfficialCursorId.Protect, false, false),
		new(OfficialCursorId.ItemStop,      "禁道具",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Item,          "道具",      HashMagic,  false, OfficialCursorId.Magic,   false, true),
		new(OfficialCursorId.CatchStop,     "禁捕捉",    HashStop,   true,  OfficialCursorId.TeamStop,  false, false),
		new(OfficialCursorId.Catch,         "捕捉",      HashCatch,  true,  OfficialCursorId.Catch,   true,  false),
		new(OfficialCursorId.Click,         "点击",      HashNormal, false, OfficialCursorId.Normal,  false, false),
		new(OfficialCursorId.Resize,        "缩放",      HashNormal, false, OfficialCursorId.Normal,  false, false),
		new(OfficialCursorId.PointNpc,      "指向NPC",   HashPointNpc, true, OfficialCursorId.PointNpc,  false, false),
	};

	/// <summary>
	/// Must stay declared after CursorCatalog: static fields initialize in textual order, so
	/// BuildMetaLookup would otherwise iterate a null array.
	/// </summary>
	private static readonly Dictionary<OfficialCursorId, OfficialCursorMeta> MetaById = BuildMetaLookup();

	/// <summary>
	/// The loader's work list: eleven distinct hashes, excluding Hide's 0.
	/// </summary>
	private static readonly uint[] UniquePackedHashes = new[]
	{
		HashNormal, HashEdit, HashTeam, HashTrade, HashMagic,
		HashGive, HashAttack, HashProtect, HashStop, HashCatch, HashPointNpc,
	};

	/// <summary>按 hash 缓存的全部帧 Texture。同一 hash 可被多枚 mouse state 复用。</summary>
	private readonly Dictionary<uint, List<ImageTexture>> _framesByHash = new();

	/// <summary>Per-hash hotspot = WDH header 的 (BaseX, BaseY)，决定鼠标点击锚点像素。</summary>
	private readonly Dictionary<uint, Vector2> _hotspotsByHash = new();

	/// <summary>当前正在显示的 cursor id（OfficialCursorId 字段里保存的整数值）。</summary>
	public OfficialCursorId Current => _current;

	/// <summary>是否已加载 WDF 图像数据。</summary>
	public bool IsLoaded { get; private set; }

	/// <summary>已加载的光标 hash 数。</summary>
	public int LoadedHashCount => _framesByHash.Count;

	private OfficialCursorId _current = OfficialCursorId.Normal;

	/// <summary>单例实例，供状态机在切换时直接调用。</summary>
	public static OfficialCursorManager Instance { get; private set; }

	private static Dictionary<OfficialCursorId, OfficialCursorMeta> BuildMetaLookup()
	{
		var lookup = new Dictionary<OfficialCursorId, OfficialCursorMeta>(CursorCatalog.Length);
		foreach (var meta in CursorCatalog)
		{
			// Indexer assignment means a repeated id would keep its last catalog row instead of
			// throwing.
			lookup[meta.Id] = meta;
		}

		return lookup;
	}

	/// <summary>只读访问 11 枚直接光标 id -> WDF 文件名 hash。</summary>
	public static IReadOnlyDictionary<OfficialCursorId, uint> PackedWdfHashes => DirectPackedHashes;

	/// <summary>只读枚举完整映射。</summary>
	public static IReadOnlyList<OfficialCursorMeta> AllCursorMetas => CursorCatalog;

	/// <summary>是否为映射表中登记的已知 id。</summary>
	public static bool IsKnownCursorId(OfficialCursorId id) => MetaById.ContainsKey(id);

	/// <summary>尝试取单条 mapping 元数据。</summary>
	public static bool TryGetMeta(OfficialCursorId id, out OfficialCursorMeta meta) => MetaById.TryGetValue(id, out meta);

	/// <summary>取单条 mapping 元数据；未知 id 返回 Normal 兜底。</summary>
	public static OfficialCursorMeta GetMeta(OfficialCursorId id)
	{
		// An unknown id gets a synthesized row with HashNormal, so it still draws the Normal
		// image.
		return MetaById.TryGetValue(id, out var meta)
			? meta
			: new OfficialCursorMeta(id, "回退默认", HashNormal, false, OfficialCursorId.Normal, false, false);
	}

	/// <summary>为给定 id 计算最终生效的 cursor id（处理 fallback）。</summary>
	public static OfficialCursorId ResolveEffectiveId(OfficialCursorId id)
	{
		if (!MetaById.TryGetValue(id, out var m))
		{
			return OfficialCursorId.Normal;
		}

		// A directly packed id resolves to itself, so FriendStop stays FriendStop. An id that
		// isn't directly packed, such as Press, resolves to its fallback, Normal.
		return m.IsDirectPacked ? m.Id : m.FallbackId;
	}

	public static uint ResolveHash(OfficialCursorId id)
	{
		var meta = GetMeta(id);
		// Returns 0 only for Hide; the frame and hotspot getters treat 0 as "no image".
		return meta.WdfHash;
	}

	public override void _Ready()
	{
		Instance = this;
		EnsureLoaded();
		EnsureOverlaySprite();
		// Needs both the loaded frames and the overlay sprite from the two calls above.
		Apply(OfficialCursorId.Normal); // 进入游戏后默认箭头
	}

	public override void _ExitTree()
	{
		if (Instance == this)
		{
			Instance = null;
		}

		// Restores the visible system arrow so a hidden or custom cursor does not outlive this
		// node.
		if (!IsHeadlessDisplay())
		{
			Input.MouseMode = Input.MouseModeEnum.Visible;
			Input.SetCustomMouseCursor(null, Input.CursorShape.Arrow);
		}
	}

	public override void _Process(double delta)
	{
		// The overlay is visible only in Apply's animated or rotating branch, so static and hidden
		// cursors cost nothing here.
		if (_cursorSprite == null || !_cursorSprite.Visible)
		{
			return;
		}

		if (_activeRotateSprite)
		{
			_rotAngle = (_rotAngle + RotSpeed * (float)delta) % MathF.Tau;
			_cursorSprite.Rotation = _rotAngle;
		}

		// With a single frame there is nothing to cycle, so the timer is not advanced.
		if (_activeAnimateFrames && _framesByHash.TryGetValue(_activeHash, out var frames) && frames.Count > 1)
		{
			_animFrameTimer += delta;
			if (_animFrameTimer >= AnimFrameInterval)
			{
				_animFrameTimer = 0.0;
				_animFrameIdx = (_animFrameIdx + 1) % frames.Count;
				_cursorSprite.Texture = frames[_animFrameIdx];
			}
		}

		var viewport = GetViewport();
		if (viewport != null)
		{
			// The sprite is Centered, so the image centre, not the WDF hotspot, sits on the
			// pointer.
			_cursorSprite.GlobalPosition = viewport.GetMousePosition();
		}
	}

	/// <summary>从 WDF 加载全部光标帧与热点（只执行一次）。</summary>
	public void EnsureLoaded()
	{
		if (IsLoaded)
		{
			return;
		}

		// Set before the loop, so a failed pack or hash is never retried; a later call returns at
		// once even if nothing loaded.
		IsLoaded = true;
		foreach (var hash in UniquePackedHashes)
		{
			// Pack entry name: 0x followed by the hash as eight uppercase, zero-padded hex digits.
			var fileName = $"0x{hash:X8}";
			var reader = LayeredWasStack.LoadPackReader(CursorWdfPackName, fileName);
			if (reader == null || !reader.IsValid)
			{
				continue;
			}

			// A reader reporting zero frames is still asked for one frame.
			var fc = Mathf.Max(1, reader.FrameNum);
			var frames = new List<ImageTexture>(fc);
			Vector2 hotspot = Vector2.Zero;
			for (var i = 0; i < fc; i++)
			{
				// Always passes 0 as the second argument; a null frame is skipped rather than
				// aborting the hash.
				var tex = LayeredWasStack.GetCachedFrameTexture(reader, 0, i);
				if (tex == null)
				{
					continue;
				}

				// The hotspot comes from the first frame that loads and is clamped into that
				// texture. For example, BaseX 40 on a 32-pixel-wide frame becomes 31, and a
				// negative BaseY becomes 0.
				if (frames.Count == 0)
				{
					hotspot = new Vector2(
						Math.Clamp(reader.BaseX, 0, Math.Max(1, tex.GetWidth()) - 1),
						Math.Clamp(reader.BaseY, 0, Math.Max(1, tex.GetHeight()) - 1));
				}

				frames.Add(tex);
			}

			// A hash with no usable frames gets no entries, so lookups for it fall through to
			// null, empty or Vector2.Zero.
			if (frames.Count <= 0)
			{
				continue;
			}

			_framesByHash[hash] = frames;
			_hotspotsByHash[hash] = hotspot;
		}

		GameLog.D($"[OfficialCursor] 已加载官服光标 {_framesByHash.Count}/{UniquePackedHashes.Length} 枚");
	}

	/// <summary>取一个 id 应当使用的第一帧 ImageTexture。</summary>
	public ImageTexture GetFirstFrameTexture(OfficialCursorId id)
	{
		// Each getter calls EnsureLoaded, so it works even if called before _Ready.
		EnsureLoaded();
		var hash = ResolveHash(id);
		if (hash == 0)
		{
			return null;
		}

		return _framesByHash.TryGetValue(hash, out var frames) && frames.Count > 0 ? frames[0] : null;
	}

	public System.Collections.Generic.IReadOnlyList<ImageTexture> GetFrames(OfficialCursorId id)
	{
		EnsureLoaded();
		var hash = ResolveHash(id);
		// Returns the cached list itself, not a copy.
		return hash != 0 && _framesByHash.TryGetValue(hash, out var frames) ? frames : System.Array.Empty<ImageTexture>();
	}

	public Vector2 GetHotspot(OfficialCursorId id)
	{
		EnsureLoaded();
		var hash = ResolveHash(id);
		return hash != 0 && _hotspotsByHash.TryGetValue(hash, out var hotspot) ? hotspot : Vector2.Zero;
	}

	/// <summary>根据 cursor id（OfficialCursorId 形参的整数值）切换鼠标光标。</summary>
	public void Apply(int rawCursorId)
	{
		// The cast is unchecked; values outside the catalog are turned into Normal by the Apply
		// overload below.
		Apply((OfficialCursorId)rawCursorId);
	}

	/// <summary>按 OfficialCursorId 切换鼠标光标。</summary>
	public void Apply(OfficialCursorId id)
	{
		EnsureLoaded();

		var meta = GetMeta(id);
		// 未知 id 回退为 Normal。
		_current = IsKnownCursorId(id) ? id : OfficialCursorId.Normal;
		// All animation state is reset on every call, so reapplying the current id restarts its
		// rotation and frames.
		_rotAngle = 0f;
		_animFrameIdx = 0;
		_animFrameTimer = 0.0;
		_activeAnimateFrames = false;
		_activeRotateSprite = false;
		_activeHash = meta.WdfHash;

		// headless 环境不切换系统鼠标。
		var headless = IsHeadlessDisplay();

		// Hide only hides the overlay and the native pointer; any custom cursor set earlier stays
		// installed and reappears once the mode is Visible again.
		if (_current == OfficialCursorId.Hide)
		{
			if (_cursorSprite != null)
			{
				_cursorSprite.Visible = false;
			}

			if (!headless)
			{
				Input.MouseMode = Input.MouseModeEnum.Hidden;
			}

			return;
		}

		// frames stays null when this hash failed to load, which leaves texture null below.
		_framesByHash.TryGetValue(meta.WdfHash, out var frames);
		var texture = frames is { Count: > 0 } ? frames[0] : null;

		// 动态/旋转：自绘 Sprite2D 覆盖层；Godot 原生鼠标保持隐藏，避免出现原始/裁切残片。
		if ((meta.AnimateFrames || meta.RotateSprite) && texture != null && _cursorSprite != null)
		{
			// Frame animation is enabled only with more than one frame; rotation is enabled
			// regardless of the frame count.
			_activeAnimateFrames = meta.AnimateFrames && frames is { Count: > 1 };
			_activeRotateSprite = meta.RotateSprite;
			_cursorSprite.Texture = texture;
			_cursorSprite.Rotation = 0f;
			_cursorSprite.Visible = true;
			// Positions the sprite immediately so it does not appear for one frame at its previous
			// location.
			var viewport = GetViewport();
			if (viewport != null)
			{
				_cursorSprite.GlobalPosition = viewport.GetMousePosition();
			}

			if (!headless)
			{
				Input.MouseMode = Input.MouseModeEnum.Hidden;
			}

			return;
		}

		// 静态：关闭 Sprite2D 覆盖，改用系统硬件鼠标。
		if (_cursorSprite != null)
		{
			// Hides the overlay left by a previous animated cursor before switching to the
			// hardware cursor.
			_cursorSprite.Visible = false;
		}

		if (!headless)
		{
			Input.MouseMode = Input.MouseModeEnum.Visible;

			if (texture != null)
			{
				// A hash that loaded frames always has a stored hotspot; Zero is only the lookup's
				// default.
				var hotspot = _hotspotsByHash.TryGetValue(meta.WdfHash, out var h) ? h : Vector2.Zero;
				Input.SetCustomMouseCursor(texture, Input.CursorShape.Arrow, hotspot);
			}
			else
			{
				// Without a texture, the custom cursor is cleared so the plain system arrow shows,
				// not a stale image.
				Input.SetCustomMouseCursor(null, Input.CursorShape.Arrow);
			}
		}
	}

	/// <summary>重新应用当前光标。</summary>
	public void ApplyCurrent()
	{
		// Useful after something else has changed the mouse mode or custom cursor.
		Apply(_current);
	}

	/// <summary>立刻恢复默认箭头。</summary>
	public void Reset()
	{
		Apply(OfficialCursorId.Normal);
	}

	private void EnsureOverlaySprite()
	{
		// Makes the call repeatable; IsInstanceValid also rebuilds the layer if it has been freed.
		if (_cursorLayer != null && GodotObject.IsInstanceValid(_cursorLayer))
		{
			return;
		}

		// Layer 1000 draws above every CanvasLayer with a lower layer number, so the cursor stays
		// on top of UI layers.
		_cursorLayer = new CanvasLayer
		{
			Name = "OfficialCursorLayer",
			Layer = 1000
		};
		AddChild(_cursorLayer);

		_cursorSprite = new Sprite2D
		{
			Name = "OfficialCursorSprite",
			Visible = false,
			Centered = true
		};
		_cursorLayer.AddChild(_cursorSprite);
	}

	private static bool IsHeadlessDisplay()
	{
		// Compared case-insensitively against the display server's reported name.
		return string.Equals(DisplayServer.GetName(), "headless", StringComparison.OrdinalIgnoreCase);
	}
}
