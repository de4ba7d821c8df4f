/*
 * Keeps the client's map chests in step with the server's chest-sync pushes. A push is applied
 * only if its map id matches the map given to BindScene and a y-sort layer is bound. A Full push
 * replaces every chest, and any other push adds new chests and removes listed ones. Each chest is
 * a MapChestEntity: its node goes under the y-sort layer, its shadow goes under the shadow layer,
 * and _Process advances its animation outside battle. Narrative isolation hides the chests and
 * remembers each one's visibility by chest id.
 */
using System.Collections.Generic;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 天下行 · 野图世界宝箱管理器（客户端）
/// 服务器周期刷新宝箱 → 推送 MapChestSyncDto，这里：
///   · 收到 Spawned：拼行走图 + 落地阴影，行走图挂 MiddlegroundEntityLayer
///   · 收到 Removed：销毁宝箱实体
///   · Full=true（进图下发的存量）：先清光再挂
/// </summary>
public partial class MapChestManager : Node
{
	/// <summary>
	/// Set in _Ready, so the most recently readied manager is the one exposed.
	/// </summary>
	public static MapChestManager Instance { get; private set; }

	private Node2D _ySort;        // MiddlegroundEntityLayer
	private Node2D _shadowLayer;  // ShadowLayer
	/// <summary>
	/// Stays 0 until BindScene runs, and OnSync drops every push whose MapId differs from it.
	/// </summary>
	private int _boundMap;
	/// <summary>
	/// Guards against registering the push handler twice, since both _Ready and BindScene call
	/// TryRegisterPush.
	/// </summary>
	private bool _registered;

	/// <summary>活着的宝箱实体 · key=ChestId</summary>
	private readonly Dictionary<string, MapChestEntity> _chests = new();

	public override void _Ready()
	{
		Instance = this;
		TryRegisterPush();
	}

	public override void _Process(double delta)
	{
		// 战斗中不处理宝箱动画
		if (SceneManager.Instance?.IsInBattle == true) return;
		if (_chests.Count == 0) return;
		foreach (var c in _chests.Values)
		{
			c.Tick(delta);
		}
	}

	/// <summary>
	/// 注册 MapChestSync 推送 · 幂等
	/// 调用点 · _Ready + BindScene（场景切过去时再注册一次兜底）
	/// </summary>
	public void TryRegisterPush()
	{
		if (_registered) return;
		var nm = NetworkAutoload.Instance;
		if (nm == null) return;     // autoload 还没注册 · 等下次调
		nm.RegisterPushHandler<MapChestSyncDto>(
			"map_chest_sync",
			OnSync);
		// Set only after a successful registration, so an early call with no autoload leaves it
		// false and a later call retries.
		_registered = true;
		GameLog.D("[世界宝箱·client] 注册 MapChestSync 推送回调 OK");
	}

	/// <summary>
	/// GameScene 进图或切图时调 · 绑定挂接点 + 清旧 + 订阅
	/// </summary>
	public void BindScene(int mapId, Node2D ySort, Node2D shadowLayer)
	{
		_ySort = ySort;
		_shadowLayer = shadowLayer;
		_boundMap = mapId;
		// Frees the previous map's chests and their saved visibility before any push for the new
		// map can arrive; _narrativeIsolated itself is not reset here.
		ClearAll();
		// 顺手补订阅
		TryRegisterPush();
		GameLog.D($"[世界宝箱·client] BindScene · map={mapId} ySort={(ySort == null ? "NULL" : "OK")}");
	}

	/// <summary>清光所有宝箱实体（切图 / 进图前）</summary>
	public void ClearAll()
	{
		foreach (var c in _chests.Values)
		{
			c.Destroy();
		}
		_chests.Clear();
		// 连同记下的叙事前显隐一起清掉
		_narrativeSavedVis.Clear();
	}

	/// <summary>
	/// 演叙事时打开 · 暂时隐藏本图宝箱、别干扰演出
	/// 关闭时按记下的显隐还原。
	/// </summary>
	public void SetNarrativeIsolated(bool isolated)
	{
		// The early return matters: a second isolate call would otherwise overwrite the saved
		// visibility with the already-hidden state.
		if (_narrativeIsolated == isolated) return;
		_narrativeIsolated = isolated;
		if (isolated)
		{
			// 进叙事态：记下本地宝箱原本的显隐 · 然后藏起来
			_narrativeSavedVis.Clear();
			foreach (var kv in _chests)
			{
				// Freed nodes are skipped and get no saved entry.
				if (kv.Value.Node != null && GodotObject.IsInstanceValid(kv.Value.Node))
				{
					_narrativeSavedVis[kv.Key] = kv.Value.Node.Visible;
					kv.Value.SetVisible(false);
				}
			}
		}
		else
		{
			// 叙事结束 · 用记下的值还原（没记过的默认显示）
			foreach (var kv in _chests)
			{
				if (kv.Value.Node != null && GodotObject.IsInstanceValid(kv.Value.Node))
				{
					bool vis = _narrativeSavedVis.TryGetValue(kv.Key, out bool v) ? v : true;
					kv.Value.SetVisible(vis);
				}
			}
			_narrativeSavedVis.Clear();
		}
	}

	/// <summary>
	/// 叙事态期间记下的宝箱原本显隐 · 叙事结束时用来还原
	/// </summary>
	private readonly Dictionary<string, bool> _narrativeSavedVis = new();
	private bool _narrativeIsolated;

	/// <summary>命中：鼠标世界坐标 → 哪个宝箱（第一个命中）</summary>
	public bool TryGetChestAt(Vector2 worldPos, out string chestId)
	{
		foreach (var kv in _chests)
		{
			// Linear scan, so dictionary enumeration order decides which of two overlapping chests
			// wins; a chest whose frames never had an image keeps a zero-size rect and is never
			// hit.
			if (kv.Value.HitRect.HasPoint(worldPos))
			{
				chestId = kv.Key;
				return true;
			}
		}
		chestId = null;
		return false;
	}

	/// <summary>
	/// 按 ChestId 取世界坐标 · 寻宝走过去用
	/// 返 false 则 client 未见过该宝箱（服务端推送还没到 / 刚切图）。
	/// </summary>
	public bool TryGetChestPos(string chestId, out Vector2 pos)
	{
		if (chestId != null && _chests.TryGetValue(chestId, out var c))
		{
			// This is the position AddChest assigned, since the node is never moved afterwards.
			pos = c.Node.GlobalPosition;
			return true;
		}
		pos = Vector2.Zero;
		return false;
	}

	/// <summary>玩家点击本地消散 · 直接移除（服务器再推 Removed 也会幂等）</summary>
	public void RemoveLocal(string chestId)
	{
		// An unknown id does nothing, so a later Removed push for the same chest is harmless.
		if (chestId != null && _chests.TryGetValue(chestId, out var c))
		{
			c.Destroy();
			_chests.Remove(chestId);
		}
	}

	public void SetHover(string chestId, bool hovered)
	{
		if (chestId != null && _chests.TryGetValue(chestId, out var c))
		{
			c.SetHover(hovered);
		}
	}

	private void OnSync(MapChestSyncDto dto)
	{
		if (dto == null) return;
		// 别图推送 · 忽略（保险起见二次校）
		if (dto.MapId != _boundMap)
		{
			GameLog.D($"[世界宝箱·client] 跳非当前图推送 · dto.map={dto.MapId} bound={_boundMap}");
			return;
		}
		// The push is dropped, not queued, so chests sent before BindScene supplies a layer are
		// lost until the next Full push.
		if (_ySort == null)
		{
			GameLog.E("[世界宝箱·client] OnSync · _ySort=NULL · 跳");
			return;
		}

		if (dto.Full)
		{
			// In a Full push the Removed list is ignored; Spawned is the whole set.
			ClearAll();
			foreach (var s in dto.Spawned)
				AddChest(s);
			GameLog.D($"[世界宝箱·client] {(dto.Revived ? "重置复活立即" : "全量")}下发 · map={dto.MapId} 箱={dto.Spawned.Count}");
			// 复活下发时弹提示
			if (dto.Revived)
			{
				ShowRevivedPopup(dto.Spawned.Count);
			}
			return;
		}

		// 增量 · +新刷的 / -被搜走的
		foreach (var c in dto.Spawned) AddChest(c);
		foreach (var rm in dto.Removed)
		{
			if (_chests.TryGetValue(rm, out var old))
			{
				old.Destroy();
				_chests.Remove(rm);
			}
		}
		if (dto.Spawned.Count > 0 || dto.Removed.Count > 0)
			GameLog.D($"[世界宝箱·client] 增量 · +{dto.Spawned.Count} -{dto.Removed.Count} · 现存={_chests.Count}");
	}

	/// <summary>宝箱复活时弹出提示框</summary>
	private void ShowRevivedPopup(int count)
	{
		string msg = count > 0 ? "✨ 各地宝箱已重新现世,速去寻宝!" : "✨ 宝箱已刷新,他处或有奇珍~";
		OfficialModalHelper.ShowAlert("天机再现", msg, null, "去寻宝");
	}

	private void AddChest(MapChestDto c)
	{
		if (string.IsNullOrEmpty(c.ChestId))
		{
			return;
		}
		// A duplicate keeps the existing entity unchanged, so a new position or model for the same
		// id is not applied.
		if (_chests.ContainsKey(c.ChestId))
		{
			return;  // 重复（断线重连全量可能发两次 · 保险）
		}

		var idle = ResolveChestWas(c.Model);
		var pos = new Vector2(c.X, c.Y);
		var ent = new MapChestEntity(c.ChestId, idle, pos, _shadowLayer);
		// Parenting before assigning GlobalPosition lets the global coordinate be resolved against
		// the y-sort layer's transform.
		_ySort.AddChild(ent.Node, false, Node.InternalMode.Disabled);
		ent.Node.GlobalPosition = pos;
		_chests[c.ChestId] = ent;
		// 叙事态下新箱直接藏住 · 等叙事关掉 SetNarrativeIsolated(false) 再放出来
		if (_narrativeIsolated)
		{
			// The pre-hide visibility is recorded so SetNarrativeIsolated(false) can restore it
			// like the other chests.
			_narrativeSavedVis[c.ChestId] = ent.Node.Visible;
			ent.SetVisible(false);
		}

		// 模型未加载到 · 向服务器请求模型绑定后重试（兼容 npc: 前缀与 _普通 后缀）
		if (idle == null || idle.Count == 0)
		{
			if (!string.IsNullOrEmpty(c.Model))
			{
				// For example, model "box_普通" gives shortId "box", and the candidates are
				// "npc:box_普通", "npc:box", "box_普通", "box".
				string token = c.Model.Trim();
				// 去掉 `_普通` 后缀得短名
				string shortId = token.EndsWith("_普通", System.StringComparison.Ordinal)
					? token.Substring(0, token.Length - 3) : token;
				// 试全名 + 短名 + 带 npc: 前缀两版
				string[] tryIds = { "npc:" + token, "npc:" + shortId, token, shortId };
				string mapToken = null;
				foreach (var id in tryIds)
				{
					// The first candidate the binding client can resolve is requested; if none
					// resolves, the chest stays without layers.
					if (ModelBindingClient.TryResolveToken(id, out _))
					{
						mapToken = id;
						break;
					}
				}

				if (mapToken != null)
				{
					ModelBindingClient.Request(mapToken, new[] { "stand" }, () =>
					{
						// The callback can fire after the manager is freed or the chest is
						// removed, and both cases are ignored.
						if (!GodotObject.IsInstanceValid(this)
							|| !_chests.TryGetValue(c.ChestId, out var cur))
						{
							return;
						}
						var retry = ResolveChestWas(c.Model);
						if (retry != null && retry.Count > 0)
						{
							cur.UpdateIdleLayers(retry);
						}
					});
				}
			}
		}
	}

	/// <summary>拼立绘层 · 动态清单 站立/待机优先 · 否则按非 HD 目录加载</summary>
	private static List<WasReader> ResolveChestWas(string model)
	{
		if (string.IsNullOrEmpty(model)) return null;
		model = model.Trim();
		string shortId = model.EndsWith("_普通", System.StringComparison.Ordinal)
			? model.Substring(0, model.Length - 3) : model;

		if (OfficialModelLoader.TryLoadAction(
			new[] { "npc:" + model, "npc:" + shortId, model, model + "_普通", shortId },
			new[] { "站立", "待机" }, out var act))
		{
			return act.ToCompositeLayers();
		}

		// 全名或短名解析出允许的非 HD 目录
		string hdName = BattleUnitModel.ResolveAllowedNonHdDir(model)
			?? BattleUnitModel.ResolveAllowedNonHdDir(shortId);
		if (hdName == null) return null;

		var layers = LayeredWasStack.LoadLayers(hdName, "站立");
		// 待机 is tried only when 站立 gives no layers; an empty result is handled by AddChest the
		// same way as null.
		if (layers.Count == 0)
		{
			layers = LayeredWasStack.LoadLayers(hdName, "待机");
		}
		return layers;
	}

	#region 单个宝箱实体

	/// <summary>
	/// Owns the chest node, which the caller parents, and the shadow sprite, which the constructor
	/// parents; Destroy frees both.
	/// </summary>
	public sealed class MapChestEntity
	{
		public string Id { get; }
		public Node2D Node { get; }
		/// <summary>
		/// Global-space rectangle of the current frame's image, recomputed on every frame change.
		/// </summary>
		public Rect2 HitRect { get; private set; }

		private LayeredWasStack _body;
		private Sprite2D _shadow;
		private readonly List<WasReader> _idleLayers;
		private int _frame;
		private float _animAccum;
		private bool _hovered;
		/// <summary>
		/// 0.12 s per frame is about 8.3 frames per second.
		/// </summary>
		private const float FrameInterval = 0.12f;  // 行走图待机帧约 8fps

		public MapChestEntity(string id, List<WasReader> idleLayers, Vector2 pos, Node2D shadowLayer)
		{
			Id = id;
			// A null argument becomes an empty list so UpdateIdleLayers can refill it in place.
			_idleLayers = idleLayers ?? new List<WasReader>();
			Node = new Node2D { Name = "Chest_" + id };

			if (shadowLayer != null)
			{
				_shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
				if (_shadow != null)
				{
					// 落地阴影 · 比宝箱锚点略低
					_shadow.Name = "ChestShadow";
					shadowLayer.AddChild(_shadow, false, Godot.Node.InternalMode.Disabled);
					// The shadow is placed once, 4 pixels below the spawn point, and does not
					// follow the node afterwards.
					_shadow.GlobalPosition = pos + new Vector2(0, 4);
				}
			}

			_body = new LayeredWasStack(Node, "ChestLayer", CanvasItem.TextureFilterEnum.ParentNode);
			_body.SetLayers(_idleLayers);
			ShowFrame();
		}

		/// <summary>后台拉到新版行走图 · 就地换层</summary>
		public void UpdateIdleLayers(List<WasReader> layers)
		{
			// The same list instance that was handed to _body is cleared and refilled, then passed
			// to _body again.
			_idleLayers.Clear();
			if (layers != null)
			{
				_idleLayers.AddRange(layers);
			}
			_body?.SetLayers(_idleLayers);
			ShowFrame();
		}

		/// <summary>
		/// 叙事演出时暂时隐藏 · 宝箱与阴影一起显隐
		/// </summary>
		public void SetVisible(bool visible)
		{
			if (Node != null && GodotObject.IsInstanceValid(Node))
			{
				Node.Visible = visible;
			}
			if (_shadow != null && GodotObject.IsInstanceValid(_shadow))
			{
				_shadow.Visible = visible;
			}
		}

		public void Destroy()
		{
			_shadow?.QueueFree();
			Node?.QueueFree();
		}

		public void SetHover(bool hovered)
		{
			// Skips repeated hover events so the modulate is only set on a change.
			if (_hovered == hovered) return;
			_hovered = hovered;
			_body?.SetModulate(hovered ? new Color(1.6f, 1.6f, 1.6f, 1f) : ClassicColorRules.WHITE);
		}

		public void Tick(double delta)
		{
			// With a delta of 0.05, the third tick reaches 0.15, advances one frame and keeps
			// 0.03; each Tick advances at most one frame however large delta is.
			_animAccum += (float)delta;
			if (_animAccum >= FrameInterval)
			{
				_animAccum -= FrameInterval;
				_frame++;
				ShowFrame();
			}
		}

		private void ShowFrame()
		{
			if (_body == null || !_body.HasLayers) return;
			// 方向 0 · 帧号对帧数取模兜边界
			_body.ShowFrame(0, _frame);
			var r = _body.Main;
			// _frame only grows, so it is wrapped here: with FrameNum 4, _frame 9 shows frame 1.
			var fd = r.GetFrame(0, _frame % r.FrameNum);
			if (fd.HasValue && fd.Value.Img != null)
			{
				UpdateHitRect(fd.Value.Img.GetWidth(), fd.Value.Img.GetHeight(), fd.Value.X, fd.Value.Y);
			}
		}

		private void UpdateHitRect(int w, int h, int ox, int oy)
		{
			// Node 锚点是帧的定位点 · 命中框按帧偏移展开
			var c = Node.GlobalPosition;
			// The frame offset is the anchor's position inside the image: an anchor at (100, 200)
			// with offset (20, 40) and a 40×50 image gives the rect (80, 160, 40, 50).
			HitRect = new Rect2(c.X - ox, c.Y - oy, w, h);
		}
	}

	#endregion
}
