/*
 * Client-side render entity for one battle unit. It stores server-sent HP, MP and rage by clamping
 * them, and shows them through a blood bar, name, title and slot labels. It also runs a blink
 * effect, hit-tests the displayed sprite, and switches between down and revived states. Blood bar
 * visibility comes from three flags: ShowEnemyInfo, the temporary ForceShowBloodBar and the
 * field-effect flag. Every path changes a flag and then calls SetShowEnemyInfo, which is the only
 * place that recomputes the bar. _bloodBarRevealToken is shared by RevealBloodBar, its timeout and
 * SetFieldForceShowEnemyHp, and it makes stale fade timers do nothing.
 */
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;

using System;
using System.Threading;

/// <summary>
/// 战斗单位实体 - 战斗中单个单位的客户端渲染实体。
///
/// 设计原则：不在客户端推算战斗数值，只做「读取服务端状态 → 记录 → 播动画」。
///   气血 / 魔法 / 愤怒 以服务端权威值为准，仅赋值与钳制。
/// </summary>
public partial class BattleUnitEntity : Node2D
{
	/// <summary>
	/// BAR_GAP and MODEL_H place the blood bar above the model at Y = -(MODEL_H + BAR_GAP +
	/// ContentHeight); for example, ContentHeight 12 gives -(85 + 6 + 12) = -103.
	/// </summary>
	private const int BAR_GAP = 6;
	private const int MODEL_H = 85;
	private const float CIRCLE_R = 35f;
	private const float BATTLE_LABEL_BASE_Y = 6f;
	private const float BATTLE_TITLE_LINE_GAP = 15f;
	private const float BATTLE_SLOT_GAP_BELOW_NAME = 18f;

	private RichTextDisplay _nameLabel;
	private RichTextDisplay _titleLabel;
	private Color? _nameColorOverride;
	private OfficialRichText _formationSlotLabel;
	/// <summary>
	/// Incremented on each reveal and on each field-force cancel; a timeout acts only if the token
	/// it captured still equals this value, so only the most recent reveal can start a fade.
	/// </summary>
	private int _bloodBarRevealToken;
	/// <summary>
	/// Holds the running 0.5 s alpha fade so a new reveal or field-force activation can kill it
	/// before its completion callback runs.
	/// </summary>
	private Tween _bloodBarFadeTween;
	private bool _fieldForceShowEnemyHp;
	private Vector2 _homePosition;
	/// <summary>
	/// Timestamp of the last permitted movement log, read and advanced only by
	/// MovementPrintAllowed.
	/// </summary>
	private long _lastMovementPrintMs;
	private const long MOVEMENT_PRINT_THROTTLE_MS = 200L;

	private bool 移动开关;
	private bool 击退开关;
	private bool 返回开关;
	private bool 倒地开关;
	private bool 躲避开关;
	private bool 飞镖开关;
	private bool 掉血开关;
	private bool 影子返回;
	private bool 影子移动;
	private bool 保护开关;
	private float 保护移动速度;
	private Vector2 移动坐标;
	private float 移动速度;
	private Vector2 _移动起点;
	private double _移动经过秒;
	private double _currentDelta;
	private const double 统一移动时长秒 = 0.4;
	private Vector2 击退坐标;
	private float 偏移坐标;
	private int 死亡参数;
	private int _偏移类型;
	private const float 停止偏移 = 40f;
	private int 击退计时器;
	private Vector2 附加;
	private Vector2 击退目的地;
	private bool _香蕉转圈Pending;
	private bool _香蕉转圈;
	private int _香蕉转圈起始方向;
	private const int 香蕉转圈切向周期 = 3;
	private int 躲避类型;
	private float 停止躲避;
	private int 躲避数量;
	private Vector2 躲避xy;
	private float 躲避坐标;
	private bool 击飞开关;
	private Vector2 速度;
	private int 撞击次数;

	private Sprite2D _弓弩Sprite;
	private WasReader.FrameData[] _弓弩Frames;
	private ImageTexture[] _弓弩Textures;
	private int _弓弩FrameIdx;
	private double _弓弩FrameElapsed;
	private const double 弓弩帧间隔秒 = 0.1;
	private Vector2 _弓弩起点;
	private Vector2 _弓弩飞行目标;
	private double _弓弩经过秒;
	private const double 弓弩飞行总耗时秒 = 0.3;
	private BattleUnitEntity _弓弩攻击方;

	private bool _状态抖动开关;
	private int _状态抖动进程;
	private int _物理抖动进程;
	private bool _力辟渐隐已驱动;
	public float 视觉染色强度;
	private Tween _浮空位移Tween;
	private BattleUnitModel _model;
	private Tween _flashTween;
	private float _flashAlpha;
	private int 色相变身;

	/// <summary>单位节点组名。</summary>
	public const string GROUP = "battle_unit_entity";

	private CancellationTokenSource _wardrobeAttachCts;
	/// <summary>
	/// The landing total equals the drop time plus the hold time: 0.1 + 0.5 = 0.6 s.
	/// </summary>
	public const double 浮空落地掉落秒 = 0.1;
	public const double 浮空落地保持秒 = 0.5;
	public const double 浮空落地总时长秒 = 0.6;
	public const string 浮空落地特效路径 = "client/assets/技能/特效库/力辟苍穹_落.was";
	private const string BUILD_MARKER = "20260620-落地力辟苍穹_落特效";
	private static string _clientBuildStamp;
	private float _物理抖动计时;
	private float _物理抖动起始延迟剩余;
	private const float 物理抖动起始延迟 = 0.15f;
	private Action<string> _shakeOnLifecycleEnded;
	private bool _自爆开关;
	private float _自爆计时;
	private float _上次闪烁切;

	public bool IsEnemy { get; set; }
	public bool ForceShowBloodBar { get; private set; }
	public bool IsPet { get; set; }
	public string ModelKey { get; set; }
	public string OfficialWardrobeModel { get; set; }
	public bool ShowEnemyInfo { get; private set; }
	public int FormationSlot { get; set; }
	public int LayoutIndex { get; set; }
	public int UnitNumber { get; set; }
	public long CharacterId { get; set; }
	public long PetId { get; set; }
	public string DataModel { get; set; }
	public string WeaponKey { get; set; }
	public string SecondaryWeaponKey { get; set; }
	public int WeaponSubClass { get; set; }
	public int WeaponLevel { get; set; }
	public int 攻击方式 { get; set; }
	public OfficialBloodBar BloodBar { get; private set; }
	public bool IsHovered { get; private set; }

	public RichTextDisplay NameLabel => _nameLabel;
	public RichTextDisplay TitleLabel => _titleLabel;
	public OfficialRichText FormationSlotLabel => _formationSlotLabel;

	/// <summary>敌方信息显示开关：血条显隐 / 敌方模式 / 站位号标签。</summary>
	public void SetShowEnemyInfo(bool show)
	{
		ClientDiag.V(new object[] { $"[BattleUnitEntity.SetShowEnemyInfo] 入口 · UnitName={UnitName} · IsEnemy={IsEnemy} · show={show}" });
		ShowEnemyInfo = show;
		// The bar is visible if any of the three sources wants it; for example, show=false with a
		// pending reveal still gives barShow=true.
		bool barShow = show || ForceShowBloodBar || _fieldForceShowEnemyHp;
		// Only enemy units with a created bar are repositioned or toggled here; friendly bars are
		// left as they are.
		bool enter = IsEnemy && BloodBar != null;
		ClientDiag.V(new object[] { $"[BattleUnitEntity.SetShowEnemyInfo] 守门 · IsEnemy={IsEnemy} · BloodBar!=null:{BloodBar != null} · 进 if:{enter} · ForceShowBloodBar={ForceShowBloodBar} · barShow={barShow}" });
		if (enter)
		{
			bool oldEnemyMode = BloodBar.EnemyMode;
			// EnemyMode is always set to the opposite of the computed visibility.
			BloodBar.EnemyMode = !barShow;
			// ContentHeight is read after EnemyMode is assigned, so the offset uses the height the
			// bar reports in its new mode.
			float contentHeight = BloodBar.ContentHeight;
			Vector2 oldPosition = BloodBar.Position;
			BloodBar.Position = new Vector2(0f, -(MODEL_H + BAR_GAP + contentHeight));
			BloodBar.RefreshLayout();
			bool oldVisible = BloodBar.Visible;
			BloodBar.Visible = barShow;
			ClientDiag.V(new object[] { $"[BattleUnitEntity.SetShowEnemyInfo] BloodBar.Visible 切前={oldVisible} → 设 {show} → 切后={BloodBar.Visible} · EnemyMode 切前={oldEnemyMode} → 切后={BloodBar.EnemyMode} · ContentHeight={contentHeight} · Position 切前={oldPosition} → 切后={BloodBar.Position} · Parent={BloodBar.GetParent()?.Name ?? "null"} · IsInTree={BloodBar.IsInsideTree()}" });
		}
		// The slot label text is rebuilt on every call, and its visibility follows only `show`,
		// not the forced flags.
		if (_formationSlotLabel != null)
		{
			bool oldVisible = _formationSlotLabel.Visible;
			_formationSlotLabel.SetContent($"{FormationSlot}号位");
			_formationSlotLabel.Visible = show;
			ClientDiag.V(new object[] { $"[BattleUnitEntity.SetShowEnemyInfo] _formationSlotLabel.Visible 切前={oldVisible} → 设 {show} → 切后={_formationSlotLabel.Visible} · Text={_formationSlotLabel.ContentText}" });
		}
	}

	public bool FieldForceShowEnemyHp => _fieldForceShowEnemyHp;

	/// <summary>场地效果强制常显敌方血条；开启时打断临时显示的淡出。</summary>
	public void SetFieldForceShowEnemyHp(bool active)
	{
		// The previous value is compared first so a disable that changes nothing skips the refresh
		// below.
		bool changed = _fieldForceShowEnemyHp != active;
		_fieldForceShowEnemyHp = active;
		if (active)
		{
			// Turning the field effect on cancels any temporary reveal: killing the tween drops
			// its completion callback, and bumping the token turns any pending 3 s timeout into a
			// no-op.
			if (_bloodBarFadeTween != null && _bloodBarFadeTween.IsValid())
			{
				_bloodBarFadeTween.Kill();
				_bloodBarFadeTween = null;
				ForceShowBloodBar = false;
				_bloodBarRevealToken++;
			}
			else if (ForceShowBloodBar)
			{
				ForceShowBloodBar = false;
				_bloodBarRevealToken++;
			}
			// A fade may have stopped partway, so alpha is forced back to 1 while the field effect
			// keeps the bar up.
			if (BloodBar != null && IsInstanceValid(BloodBar))
			{
				Color modulate = BloodBar.Modulate;
				modulate.A = 1f;
				BloodBar.Modulate = modulate;
			}
		}
		// A refresh runs whenever the flag changed, or on any activation, so the bar state is
		// reapplied even when the effect was already on.
		if (changed || active)
			SetShowEnemyInfo(ShowEnemyInfo);
		ClientDiag.V(new object[] { $"[BattleUnitEntity.SetFieldForceShowEnemyHp] UnitName={UnitName} IsEnemy={IsEnemy} active={active} visible={BloodBar?.Visible} enemyMode={BloodBar?.EnemyMode}" });
	}

	/// <summary>临时显示血条，3 秒后淡出。</summary>
	public void RevealBloodBar()
	{
		// Killing an active fade lets a repeated reveal restart the full 3 s hold instead of
		// finishing the old fade.
		if (_bloodBarFadeTween != null && _bloodBarFadeTween.IsValid())
			_bloodBarFadeTween.Kill();
		if (BloodBar != null)
		{
			Color modulate = BloodBar.Modulate;
			modulate.A = 1f;
			BloodBar.Modulate = modulate;
		}
		ForceShowBloodBar = true;
		SetShowEnemyInfo(ShowEnemyInfo);
		// Each reveal gets a new token. For example, a reveal at t=0 gets token 1 and one at t=2
		// gets token 2; the timeout at t=3 is then ignored and the fade starts at t=5.
		int token = ++_bloodBarRevealToken;
		ClientDiag.V(new object[] { $"[BattleUnitEntity.RevealBloodBar] UnitName={UnitName} IsEnemy={IsEnemy} → 显血条·3s后淡出 token={token}" });
		// The timer is created with processAlways=true, so it also runs while the tree is paused.
		// Outside the tree no timer is made, and ForceShowBloodBar stays true until another call
		// clears it.
		SceneTreeTimer timer = GetTree()?.CreateTimer(3.0, true, false, false);
		if (timer != null)
			timer.Timeout += () => OnBloodBarRevealTimeout(token);
	}

	private void OnBloodBarRevealTimeout(int token)
	{
		// A stale timeout from a superseded reveal, or from one cancelled by the field effect,
		// exits here.
		if (token != _bloodBarRevealToken)
			return;

		// While the field effect holds the bar, no fade runs; only the temporary flag is cleared,
		// and the refresh keeps the bar visible through the field flag.
		if (_fieldForceShowEnemyHp)
		{
			ForceShowBloodBar = false;
			if (BloodBar != null && IsInstanceValid(BloodBar))
			{
				Color modulate = BloodBar.Modulate;
				modulate.A = 1f;
				BloodBar.Modulate = modulate;
			}
			SetShowEnemyInfo(ShowEnemyInfo);
			ClientDiag.V(new object[] { $"[BattleUnitEntity.RevealBloodBar] UnitName={UnitName} 1729场地常显中·阻断淡出 token={token}" });
			return;
		}
		// With nothing to fade, only the temporary flag is reset, and no visibility refresh is
		// made.
		if (!ForceShowBloodBar || BloodBar == null)
		{
			ForceShowBloodBar = false;
			return;
		}
		if (!IsInstanceValid(BloodBar))
		{
			ForceShowBloodBar = false;
			return;
		}

		// Alpha goes to 0 over 0.5 s. The callback then clears the flag, restores alpha to 1 so
		// the next showing starts opaque, and refreshes, which hides an enemy bar unless
		// ShowEnemyInfo or the field effect still wants it.
		_bloodBarFadeTween = CreateTween();
		_bloodBarFadeTween.TweenProperty(BloodBar, "modulate:a", 0f, 0.5);
		_bloodBarFadeTween.TweenCallback(Callable.From(() =>
		{
			ForceShowBloodBar = false;
			if (BloodBar != null && IsInstanceValid(BloodBar))
			{
				Color modulate = BloodBar.Modulate;
				modulate.A = 1f;
				BloodBar.Modulate = modulate;
			}
			SetShowEnemyInfo(ShowEnemyInfo);
			ClientDiag.V(new object[] { $"[BattleUnitEntity.RevealBloodBar] UnitName={UnitName} 淡出完成·复位 token={token}" });
		}));
	}

	/// <summary>闪现到目标位置：原地收拢粒子 → 瞬移 → 目标处散开粒子；占用 0.3s 生命周期。</summary>
	public void 开启闪现(Vector2 目标位置, int 朝向, string lifecycleId = "movement")
	{
		// Order: particles gather at the old global position, the unit jumps, then changes facing,
		// and particles scatter at the destination; 移动开关 is cleared so no forward move continues
		// from the new spot.
		SceneTree tree = GetTree();
		PlayBlinkFx(tree, GlobalPosition, false);
		GlobalPosition = 目标位置;
		换方向(朝向);
		PlayBlinkFx(tree, 目标位置, true);
		移动开关 = false;
		// Unregistering before registering replaces any entry already held under the same id; the
		// 0.3 s timer then unregisters it, matching the particle tween length.
		Lifecycles.Unregister(lifecycleId);
		Lifecycles.Register(lifecycleId, null);
		if (tree != null)
			tree.CreateTimer(0.3, true, false, false).Timeout += () => Lifecycles.Unregister(lifecycleId);
		ClientDiag.V(new object[] { $"[BattleUnitEntity·开启闪现] #{UnitNumber}({UnitName}) → ({目标位置.X:F0},{目标位置.Y:F0}) 朝向={朝向}(0=右下/1=左下/2=左上/3=右上)· 0.3s lifecycle='{lifecycleId}'" });
	}

	/// <summary>
	/// Creates 144 dots on a separate CanvasLayer (layer 16) under the tree root, so the effect
	/// does not follow the unit after it teleports.
	/// </summary>
	private static void PlayBlinkFx(SceneTree tree, Vector2 center, bool expand)
	{
		if (tree?.Root == null)
			return;

		Color baseColor = ClassicColorRules.MONEY_T6;
		var layer = new CanvasLayer { Layer = 16 };
		tree.Root.AddChild(layer);
		for (int i = 0; i < 144; i++)
		{
			var dot = new ColorRect
			{
				Size = new Vector2(5f, 5f),
				Color = new Color(baseColor.R, baseColor.G, baseColor.B, 0.95f),
				MouseFilter = Control.MouseFilterEnum.Ignore,
			};
			float angle = (float)GD.RandRange(0.0, Mathf.Tau);
			float t = (float)GD.RandRange(0.0, 1.0);
			// Squaring a uniform t packs dots near the center; for example, t=0.5 gives radius
			// 22.5 of the maximum 90, and Y is doubled, so the spread reaches 180 vertically
			// against 90 horizontally.
			float radius = 90f * t * t;
			Vector2 scattered = center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * 2f);
			// expand=false starts dots scattered and pulls them to the center with an ease-in;
			// expand=true does the reverse with an ease-out.
			dot.Position = expand ? center : scattered;
			layer.AddChild(dot);
			Vector2 target = expand ? scattered : center;

			Tween tween = dot.CreateTween();
			// Position and alpha tween together over 0.3 s; parallel mode is then turned off so
			// the free callback runs only after both finish.
			tween.SetParallel(true);
			tween.TweenProperty(dot, "position", target, 0.3f)
				.SetTrans(Tween.TransitionType.Quad)
				.SetEase(expand ? Tween.EaseType.Out : Tween.EaseType.In);
			tween.TweenProperty(dot, "color:a", 0f, 0.3f);
			tween.SetParallel(false);
			tween.TweenCallback(Callable.From(() => dot.QueueFree()));
		}
		// The layer is freed at 0.35 s, after every dot tween has ended.
		tree.CreateTimer(0.35f, true, false, false).Timeout += () =>
		{
			if (IsInstanceValid(layer))
				layer.QueueFree();
		};
	}

	public BattleUnitModel Model => _model;

	/// <summary>点是否落在当前显示的模型上（优先时间轴演员贴图的命中图）。</summary>
	public bool IsPointInPresentationModel(Vector2 localPos)
	{
		// A visible TimelineActor sprite with a texture takes priority over the model for hit
		// testing.
		var actor = GetNodeOrNull<Sprite2D>("TimelineActor");
		if (actor?.Visible == true && actor.Texture != null)
		{
			Image hitImage = actor.HasMeta("timeline_hit_image")
				? actor.GetMeta("timeline_hit_image").AsGodotObject() as Image
				: null;
			// The point goes from this node's local space to global space, then to the sprite's
			// local space, and Offset is subtracted to get texture pixel coordinates.
			Vector2 point = actor.ToLocal(ToGlobal(localPos)) - actor.Offset;
			if (hitImage == null)
				return new Rect2(Vector2.Zero, actor.Texture.GetSize()).HasPoint(point);
			int x = (int)point.X;
			int y = (int)point.Y;
			// With a hit image, the pixel must be in bounds and have alpha above 0.05, so
			// transparent margins do not register.
			return x >= 0 && y >= 0 && x < hitImage.GetWidth() && y < hitImage.GetHeight() && hitImage.GetPixel(x, y).A > 0.05f;
		}
		// Without an active timeline sprite, the test is delegated to the model.
		return _model.IsPointInModel(localPos);
	}

	public bool IsHidden { get; private set; }

	public void SetHidden(bool hidden)
	{
		IsHidden = hidden;
		Visible = !hidden;
		// Hiding also clears hover so a hidden unit is not left highlighted.
		if (hidden)
			SetHovered(false);
		ApplyNameLabelColor();
		GameLog.I(new object[] { $"[BattleUnit.PRESENCE] unit={UnitNumber} hidden={hidden} visible={Visible} instance={GetInstanceId()} hp={气血} mp={魔法}" });
	}

	public bool HasHomePosition { get; private set; }

	public Vector2 HomePosition
	{
		get => _homePosition;
		set
		{
			// Setting the value also raises HasHomePosition, so callers can tell a real home of
			// (0,0) from one that was never set.
			_homePosition = value;
			HasHomePosition = true;
		}
	}

	public Vector2 挨打坐标 { get; set; }

	public Node2D FloatAnchor { get; private set; }

	public Vector2 取移动坐标(string 类型)
	{
		// "友伤" and "保护" return the current Position, "返回" returns HomePosition, and "挨打" and any
		// other string fall back to 挨打坐标.
		switch (类型)
		{
			case "挨打":
				return 挨打坐标;
			case "友伤":
				return Position;
			case "保护":
				return Position;
			case "返回":
				return HomePosition;
			default:
				return 挨打坐标;
		}
	}

	/// <summary>1 = 我方，2 = 敌方。</summary>
	public int 敌我 => IsEnemy ? 2 : 1;

	public bool 动作复原 { get; private set; }

	public bool 停止更新 { get; private set; }

	public int 方向 { get; private set; }

	public int 初始方向 { get; private set; }

	/// <summary>
	/// Allows at most one log every 200 ms. For example, with a last stamp of 800, calls at 1000,
	/// 1150 and 1210 return true, false, true, because the stamp moves only on true.
	/// </summary>
	private bool MovementPrintAllowed()
	{
		long now = (long)Time.GetTicksMsec();
		if (now - _lastMovementPrintMs >= MOVEMENT_PRINT_THROTTLE_MS)
		{
			_lastMovementPrintMs = now;
			return true;
		}
		return false;
	}

	public bool IsMovingForward => 移动开关;

	public bool IsKnockedBack => 击退开关;

	public bool IsReturning => 返回开关;

	public bool IsProtecting => 保护开关;

	public bool IsFlying => 击飞开关;

	/// <summary>
	/// Only the value 1 counts as pending; both down-pose methods set 2 and 复活重置 sets 0.
	/// </summary>
	public bool DeathPending => 死亡参数 == 1;

	public bool 弓弩开关 { get; private set; }

	public float 击退角度 { get; set; }

	public void 标记香蕉转圈()
	{
		_香蕉转圈Pending = true;
	}

	/// <summary>气泡挂点：取模型高度与可见血条顶部中较高者。</summary>
	public float GetBubbleHeadTopOffsetY()
	{
		// Top = max(MODEL_H, 高度), raised to the bar's top when the bar is visible. For example,
		// 高度=100 with ContentHeight 12 gives max(100, 103)=103; with model Y 0 the result is -103
		// - 6 = -109.
		float top = Mathf.Max(MODEL_H, 高度);
		if (BloodBar != null && BloodBar.Visible)
			top = Mathf.Max(top, MODEL_H + BAR_GAP + BloodBar.ContentHeight);
		float modelY = _model != null && IsInstanceValid(_model) ? _model.Position.Y : 0f;
		return -top + modelY - BAR_GAP;
	}

	public void 同步高度FromModel()
	{
		if (_model == null)
			return;
		// A frame bottom of 0 leaves 高度 unchanged.
		int height = (int)Mathf.Abs(_model.FrameBottomY);
		if (height <= 0)
			return;
		// Trace of the branches: inputs below 60 become 60, 60–84 become 85, 85–120 are kept, and
		// anything above 120 becomes 120; for example, 70 → 85 and 130 → 120.
		if (height > 120)
			height = 120;
		else if (height < 60)
			height = 60;
		else if (height < MODEL_H)
			height = MODEL_H;
		高度 = height;
	}

	public int 攻击帧 { get; private set; }

	public int 终极帧 { get; private set; }

	public bool 攻击抖动 { get; private set; }

	public int 攻击次数 { get; private set; }

	public void 重置攻击次数()
	{
		攻击次数 = 0;
	}

	public bool 物理抖动开关 { get; private set; }

	public Vector2 攻击偏移 { get; set; }

	/// <summary>纯视觉实体：隐藏名字、称谓、血条与站位号。</summary>
	public void 标记纯视觉实体()
	{
		// The name label is looked up by child path rather than through _nameLabel. None of the
		// visibility flags change, so a later SetShowEnemyInfo can show the bar and slot label
		// again.
		var nameLabel = GetNodeOrNull<CanvasItem>("NameLabel");
		if (nameLabel != null)
			nameLabel.Visible = false;
		if (_titleLabel != null && IsInstanceValid(_titleLabel))
			_titleLabel.Visible = false;
		if (BloodBar != null && IsInstanceValid(BloodBar))
			BloodBar.Visible = false;
		if (_formationSlotLabel != null && IsInstanceValid(_formationSlotLabel))
			_formationSlotLabel.Visible = false;
	}

	public int 战意 { get; set; }

	public int? 风灵 { get; set; }

	public int 等级 { get; set; }

	public int 单位类型 { get; set; }

	public bool IsEliteBoss { get; set; }

	public bool IsElf { get; set; }

	public bool IsChild { get; set; }

	public bool IsMutated { get; set; }

	public bool IsAdvanced { get; set; }

	public int MengyingThemeId { get; set; }

	public int ChildJinyiShapeId { get; set; }

	public bool HasAccessory { get; set; }

	public int AccessoryColorIndex { get; set; }

	/// <summary>确保战意资源的 1/2/3 层显示。</summary>
	public void 确保战意Overlay()
	{
		// 视觉资源仍是 战意1/2/3 的显示层级名；数值不再使用战意节点。
		确保资源Overlay("战意", 3);
	}

	/// <summary>门派资源的 1..layers 层状态一次性加入；已加入过则不重复添加，
	/// 各层显隐由资源数值决定。</summary>
	public void 确保资源Overlay(string baseName, int layers)
	{
		// An empty base name or a non-positive layer count adds nothing.
		if (string.IsNullOrEmpty(baseName) || layers <= 0)
			return;

		// 资源状态已加入字典·此处直接返回
		if (状态特效字典 != null && 状态特效字典.ContainsKey(baseName + "1"))
			return;

		for (int i = 1; i <= layers; i++)
			增加状态(baseName + i);
	}

	/// <summary>
	/// 战意 and 风灵 come from their properties (a null 风灵 reads as 0); any other base is read from
	/// 门派资源, and a missing key gives 0.
	/// </summary>
	private int 资源值(string baseName)
	{
		if (baseName == "战意") return 战意;
		if (baseName == "风灵") return 风灵 ?? 0;
		return 门派资源 != null && 门派资源.TryGetValue(baseName, out var value) ? value : 0;
	}

	private bool 资源Overlay显隐(string 名称)
	{
		// Trailing digits are split off as the layer; for example, "战意2" gives base "战意" and
		// suffix "2".
		int split = 名称.Length;
		while (split > 0 && char.IsDigit(名称[split - 1])) split--;
		string baseName = 名称.Substring(0, split);
		string suffix = 名称[split..];
		bool isResource = baseName == "战意" || baseName == "风灵" || (门派资源 != null && 门派资源.ContainsKey(baseName));
		// Names that are not resources are always visible.
		if (!isResource) return true;
		int value = 资源值(baseName);
		// A name with no layer digits is visible whenever the resource is positive.
		if (suffix.Length == 0) return value > 0;
		int target = int.Parse(suffix);
		int max = target;
		// The highest layer registered under this base is found, with the requested layer as the
		// minimum.
		foreach (string name in _状态特效.Keys)
			if (name.Length > baseName.Length && name.StartsWith(baseName) && int.TryParse(name[baseName.Length..], out int layer) && layer > max)
				max = layer;
		// A layer shows when the value equals it, and the top layer also shows for any larger
		// value. For layers 1..3: value 2 shows only layer 2, value 5 shows only layer 3, and
		// value 0 shows none.
		return value == target || (target == max && value > target);
	}
	/// <summary>
	/// 战意加成
	/// </summary>
	public int ZBoost { get; set; }

	/// <summary>
	/// 当前气血
	/// </summary>
	public int 气血 { get; private set; }

	/// <summary>
	/// 最大气血
	/// </summary>
	public int 最大气血 { get; private set; }

	/// <summary>
	/// 权威初始化气血：进场 / 沙盒使用，当前值钳制在 0..maxHp。
	/// </summary>
	public void 设置初始气血(int hp, int maxHp)
	{
		最大气血 = maxHp;
		// The current value is clamped into 0..maxHp; for example, (1200, 1000) stores 1000.
		气血 = Mathf.Clamp(hp, 0, maxHp);
	}

	/// <summary>气血上限同步 · 不动当前气血 · 只设 max（上限最小为 1）</summary>
	public void 设置气血上限(int 新上限)
	{
		var old = 最大气血;
		// The current HP is not re-clamped here, so it can exceed the new cap until the next 同步气血.
		最大气血 = 新上限 < 1 ? 1 : 新上限;
		if (old != 最大气血)
			ClientDiag.V(new object[] { $"[V2-CLIENT-HPCAP-SYNC] 设置气血上限 unit={UnitName} {old}→{最大气血}(伤势 · 当前气血={气血} 不动)" });
	}

	/// <summary>
	/// 同步服务端权威气血 · 客户端不推算，只把服务端告知的新值钳制在 0..最大气血 后赋值。
	/// </summary>
	public void 同步气血(int 权威值)
	{
		var old = 气血;
		// Clamped into 0..最大气血: with a cap of 1000, 1200 becomes 1000 and -5 becomes 0.
		气血 = 权威值 < 0 ? 0 : (权威值 > 最大气血 ? 最大气血 : 权威值);
		if (old != 气血)
			ClientDiag.V(new object[] { $"[V2-CLIENT-HP-SYNC] 同步气血 unit={UnitName} {old}→{气血}/{最大气血}(服务端权威 new_hp={权威值})" });
	}

	/// <summary>
	/// 当前魔法 - 由服务端权威值驱动。
	/// </summary>
	public int 魔法 { get; private set; }

	/// <summary>
	/// 最大魔法
	/// </summary>
	public int 最大魔法 { get; private set; }

	/// <summary>
	/// 权威初始化魔法：进场 / 沙盒使用，当前值钳制在 0..maxMp。
	/// </summary>
	public void 设置初始魔法(int mp, int maxMp)
	{
		最大魔法 = maxMp;
		魔法 = Mathf.Clamp(mp, 0, maxMp);
	}

	/// <summary>
	/// 同步服务端权威魔法 · 仅赋值、不推算。
	/// 兜底：max 从未设置时取权威值。
	/// </summary>
	public void 同步魔法(int 权威值)
	{
		// With no cap yet, a positive value becomes the cap; for example, cap 0 and value 300 set
		// both the cap and MP to 300. A value of 0 or less leaves the cap unchanged.
		if (最大魔法 <= 0) 最大魔法 = (权威值 > 0) ? 权威值 : 最大魔法;

		var old = 魔法;
		魔法 = 权威值 < 0 ? 0 : (权威值 > 最大魔法 ? 最大魔法 : 权威值);
		if (old != 魔法)
			ClientDiag.V(new object[] { $"[V2-CLIENT-MP-SYNC] 同步魔法 unit={UnitName} {old}→{魔法}/{最大魔法}(服务端权威 new_mp={权威值})" });
	}

	/// <summary>
	/// 当前愤怒 - 0..最大愤怒 · 服务端权威值。
	/// </summary>
	public int 愤怒 { get; private set; }

	/// <summary>最大愤怒 · 未设置时默认 150</summary>
	public int 最大愤怒 { get; private set; }

	/// <summary>权威初始化愤怒:进场 / 沙盒使用;上限非正时取 150</summary>
	public void 设置初始愤怒(int rage, int maxRage)
	{
		// A non-positive cap falls back to 150 before the rage value is clamped.
		最大愤怒 = maxRage > 0 ? maxRage : 150;
		愤怒 = Mathf.Clamp(rage, 0, 最大愤怒);
	}

	/// <summary>
	/// 同步服务端权威愤怒(不推算)·仅赋值。
	/// </summary>
	public void 同步愤怒(int 权威值)
	{
		// The same 150 fallback covers a sync that arrives before 设置初始愤怒.
		if (最大愤怒 <= 0) 最大愤怒 = 150;
		var old = 愤怒;
		愤怒 = 权威值 < 0 ? 0 : (权威值 > 最大愤怒 ? 最大愤怒 : 权威值);
		if (old != 愤怒)
			ClientDiag.V(new object[] { $"[V2-CLIENT-RAGE-SYNC] 同步愤怒 unit={UnitName} {old}→{愤怒}/{最大愤怒}(服务端权威 new_rage={权威值})" });
	}

	/// <summary>
	/// 设置掉血 - 仅改视觉气血：减去数额，最低为 0；数额非正时不变。不生成浮字。
	/// </summary>
	public void 设置掉血(int 数额)
	{
		ClientDiag.V(new object[]{ $"[V2-CLIENT-HP-SET] BattleUnitEntity.设置掉血 ENTER · unit={UnitName} · 数额={数额} · 气血Before={气血}/{最大气血} · ⚠\uFE0F本函数仅改视觉 hp · 不 spawn 浮字 · DOT 浮字依赖 BattleScene 路由层另调 DamageFloatDisplay.Spawn" });
		// Unlike the sync methods, this subtracts locally; zero or negative amounts are ignored,
		// and the result floors at 0.
		if (数额 <= 0) return;
		气血 -= 数额;
		if (气血 < 0) 气血 = 0;
		ClientDiag.V(new object[]{ $"[V2-CLIENT-HP-SET] BattleUnitEntity.设置掉血 EXIT · unit={UnitName} · 气血After={气血}/{最大气血}" });
	}

	/// <summary>
	/// 设置加血 - 仅改视觉气血：加上数额，最高为最大气血；数额非正时不变。不生成浮字。
	/// </summary>
	public void 设置加血(int 数额)
	{
		ClientDiag.V(new object[]{ $"[V2-CLIENT-HP-SET] BattleUnitEntity.设置加血 ENTER · unit={UnitName} · 数额={数额} · 气血Before={气血}/{最大气血} · ⚠\uFE0F本函数仅改视觉 hp · 不 spawn 浮字 · HOT 浮字依赖 BattleScene 路由层另调 DamageFloatDisplay.Spawn" });
		// Zero or negative amounts are ignored, and the result is capped at 最大气血.
		if (数额 <= 0) return;
		气血 += 数额;
		if (气血 > 最大气血)
		{
			气血 = 最大气血;
		}
		ClientDiag.V(new object[]{ $"[V2-CLIENT-HP-SET] BattleUnitEntity.设置加血 EXIT · unit={UnitName} · 气血After={气血}/{最大气血}" });
	}

	/// <summary>
	/// Jumps straight to the frozen last frame of the 死亡 action. 倒地开关 stays false because no fall
	/// plays, and 死亡参数=2 keeps DeathPending false.
	/// </summary>
	public void RestoreDownPose()
	{
		动作 = "死亡";
		动作复原 = false;
		停止更新 = true;
		倒地开关 = false;
		死亡参数 = 2;
		_model.LoadAction("死亡");
		_model.定格末帧();
		ClientDiag.V(new object[] { $"[BattleResume·DownPose] unit={UnitNumber} hp={气血} frozen=true" });
	}

	/// <summary>
	/// 播完整倒地动作 · RestoreDownPose 的"播满"变体 · 不定格末帧
	/// </summary>
	public void PlayFallToDownPose()
	{
		// Same down state as RestoreDownPose, except 倒地开关 is true and the last frame is not
		// frozen, so the full fall plays.
		动作 = "死亡";
		动作复原 = false;
		停止更新 = true;
		倒地开关 = true;
		死亡参数 = 2;
		_model.LoadAction("死亡");
		GameLog.I(new object[] { $"[BattleUnitEntity·FallToDownPose] unit={UnitNumber} hp={气血} playing_full_fall=true" });
	}

	/// <summary>
	/// 是否处于倒地状态：动作为 死亡 / 死亡参数非 0 / 倒地开关 / 演出节点已进入终态死亡
	/// </summary>
	public bool IsDownDead => 动作 == "死亡" || 死亡参数 != 0 || 倒地开关
		|| (GetNodeOrNull<OfficialActorPlayback>("OfficialActorPlayback")?.HasTerminalDeath ?? false);

	/// <summary>
	/// 复活态复位 · 复用原实体切回待战:
	/// - 死亡参数 = 0
	/// - 倒地开关 = false
	/// - 停止更新 = false
	/// - 击退开关 = false
	/// - _偏移类型 = 0
	/// - 附加 = Zero
	/// - 清除演出节点的终态死亡，再切回默认动作
	/// </summary>
	public void 复活重置()
	{
		// Both landing-related lifecycle ids are released first, so a revive during a landing does
		// not leave them registered.
		Lifecycles.Unregister("fukong_landing");
		Lifecycles.Unregister("fukong_pose");

		死亡参数 = 0;
		倒地开关 = false;
		停止更新 = false;
		击退开关 = false;
		_偏移类型 = 0;
		附加 = Vector2.Zero;
		// IsDownDead also checks the playback node's terminal-death flag, so it is cleared before
		// the action is switched back.
		GetNodeOrNull<OfficialActorPlayback>("OfficialActorPlayback")?.ClearTerminalDeath();
		换动作("", false, false);
		ClientDiag.V(new object[]{ $"[BattleUnitEntity·复活重置] unit=#{UnitNumber}({UnitName}) hp={气血} 解除倒地锁→待战" });
	}

	/// <summary>
	/// 鬼魂复活 · 复位后加血
	/// </summary>
	public void 鬼魂复活(int 加血数额)
	{
		// The reset runs before the heal; the heal ignores non-positive amounts and is capped at
		// 最大气血.
		复活重置();
		设置加血(加血数额);
	}

}
