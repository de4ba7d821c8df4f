/*
 * Stands in for one actor in a scripted movie scene. Its exported fields hold the actor's
 * identity, wardrobe, mount and emote state, and it advances movement, animation, alpha, grey and
 * flight every frame. _Process calls Step (movement, emote and component-view ticks, mount
 * animation) and then StepSimulation (alpha, grey and fly tweens), so tween fields set by other
 * methods take effect on the next frame. Pathing uses an AStarGrid2D attached through
 * UpdateNavigationGrid, and BuildPath moves a blocked start or end cell to a walkable cell nearby.
 * Ride and mount-jump resolution reads WardrobeJson through UnifiedAppearanceSelectedState and
 * OfficialWardrobeLibrary, writes candidate keys and dye bands back, and broadcasts an actor
 * event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using Lordemex.Contracts;

namespace Lordemex.Client.Scripts.MovieScript;

/// <summary>
/// 剧情场景中的演员代理。只负责行为编排，不再承担最终官方视觉拼装实现。
/// </summary>
public partial class MovieActorNode : Node2D
{
	/// <summary>
	/// True only when both a component version and a component model are stored; if either is null,
	/// the component playback path counts as absent.
	/// </summary>
	public bool HasComponentPlayback => _componentVersion != null && _componentModel != null;
	public bool ComponentHasFlight => _componentHasFlight;
	/// <summary>
	/// Falls back to 1.0 when no component version is set, so callers can multiply by the scale
	/// without a null check.
	/// </summary>
	public float FlightScale => _componentVersion?.FlightScale ?? 1.0f;
	public bool SuppressDetachedMountFallbackForTesting { get; set; }
	public int ComponentRefreshCountForTesting { get; private set; }
	public int AsyncComponentFetchCountForTesting { get; private set; }

	/// <summary>
	/// Static, thread-safe caches shared by every actor instance; the string-keyed ones compare
	/// ordinally, so keys that differ only in letter case are separate entries.
	/// </summary>
	private static readonly ConcurrentDictionary<UnifiedAppearanceComponentVersion?, OfficialWardrobeOverlayAdapter.WardrobeAppearanceOverlay> ComponentVersionOverlayCache = new();
	private static readonly ConcurrentDictionary<string, System.Threading.Tasks.Task<OfficialWardrobeOverlayAdapter.WardrobeAppearanceOverlay?>> ComponentVersionOverlayTaskCache = new(StringComparer.Ordinal);
	private static readonly ConcurrentDictionary<string, UnifiedAppearanceModelDefinition?> ComponentVersionDefinitionCache = new(StringComparer.Ordinal);
	#region Identity / Appearance / Mount

	/// <summary>
	/// Passed as the actor id in every BroadcastActorEvent call here, in the self-block check of
	/// IsCellBlockedForSelf, and in mount and ride resolution.
	/// </summary>
	[Godot.Export] public uint ActorId;
	[Godot.Export] public bool IsHero;
	[Godot.Export] public bool IsPlayerOrChar;
	[Godot.Export] public string DisplayName = "";
	[Godot.Export] public string DisplayTitle = "";
	[Godot.Export] public string WardrobeJson = "{}";
	[Godot.Export] public string ResolvedModelKey = "";
	[Godot.Export] public int PrimaryShapeId;

	[Godot.Export] public int DirectionVersion;

	[Godot.Export] public int MountShapeId;
	[Godot.Export] public string ResolvedMountKey = "";
	[Godot.Export] public bool HasMountAppearance;
	/// <summary>
	/// Matches a trailing "_man" or "_woman" in any letter case; for example "kid_Man" matches,
	/// while "kid_mans" does not because of the end anchor.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex SkinRegexStatic = new(@"(?i)_(?:man|woman)$", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>染色编码：仅当 MovieSpec 点名 color 时赋值（形如 "10000000000000"）。</summary>
	[Godot.Export] public string ColorStr = "";

	/// <summary>当前应用的染色递增计数。用于判断染色是否真的生效（而不是构建期被丢弃）。</summary>
	[Godot.Export] public int RecolorCount = 0;
	/// <summary>通过 ActorBase::SetAvatarSpec 设置的默认气泡框（执行 .spc 时会用到这份样式配置）。</summary>
	[Godot.Export] public int NSColor = 0;
	[Godot.Export] public bool HasNSColorApplied = false;
	[Godot.Export] public MovieActorDefaultBubbleBoxConfigRes? DefaultBubbleBox;
	[Godot.Export] public string LastSpokenBubbleText = "";
	[Godot.Export] public bool IsPlaceholder;

	[Godot.Export] public bool IsMoving;
	/// <summary>
	/// Exported copy of the facing; the animation and direction code here works on the private
	/// _currentDir instead.
	/// </summary>
	[Godot.Export] public int CurrentDir = ActorView.OfficialDirectionDown;
	[Godot.Export] public int CurrentFrame;
	[Godot.Export] public bool HasAppearance;
	[Godot.Export] public bool HasRealAppearance;
	[Godot.Export] public int Avt5;

	/// <summary>仅在注入 AvatarSpec 时赋值；持久化保存变身状态的完整载体。</summary>
	[Godot.Export] public string AvatarSpec = "";

	/// <summary>5 槽值数组，任一槽位加速击、奇门 NPC 模型切换。</summary>
	[Godot.Export] public int[] AvatarSlots = new System.Int32[5];
	[Godot.Export] public bool HasAvatarWardrobe;
	/// <summary>通过 <c>ActorBase::SetAvatarSpec</c> 统一组件衣橱触发的官方视觉链刷新入口递增计数。（官方：SC_InitPlayerAvatar 可随意调衣橱 API，再 Clean() 拆现有容器，只保留最终动作/方向状态。）</summary>
	[Godot.Export] public int AvatarVisualRefreshCount = 0;

	/// <summary>统一组件 Weapon 槽映射到 <c>PlayerBase::SetWeapon</c> 后实际命中的 shape。</summary>
	[Godot.Export] public string ResolvedAvatarWeaponKey = "";

	/// <summary>统一组件 Ornament 槽映射到 <c>PlayerBase::SetOrnament</c> 后实际命中的 shape。</summary>
	[Godot.Export] public string ResolvedAvatarOrnamentKey = "";

	/// <summary>是否已有高倍饰件附加资源，如仙女翅膀这类武器位外挂。</summary>
	[Godot.Export] public bool HasAvatarAccessoryVisual;
	/// <summary>仅用于集成测试；不参与游戏逻辑。</summary>
	public AnimatedSprite2D? AvatarOrnamentSprite => _avatarOrnamentSprite;


	#endregion

	#region Descriptor / Recolor / Bubble / Emote

	[Godot.Export] public string LastPathfindFailed = "";
	[Godot.Export] public bool LastMovementBlockedByDynamicObstacle;

	#endregion

	#region ReSpawn

	[Godot.Export] public string DescSpec = "";
	[Godot.Export] public string RideDescSpec = "";
	[Godot.Export] public int ParsedRideDesc;
	[Godot.Export] public string XuanKaSpec = "";
	[Godot.Export] public int ParsedXuanKaId;
	[Godot.Export] public bool HasXuanKa;
	[Godot.Export] public string ResolvedXuanKaKey = "";
	[Godot.Export] public bool HasXuanKaVisual;
	[Godot.Export] public int SpecVersion;
	[Godot.Export] public int BlockType;
	[Godot.Export] public bool IsOptionalActor;
	[Godot.Export] public int OverrideWeaponShapeId;
	[Godot.Export] public string ResolvedOverrideWeaponKey = "";
	[Godot.Export] public bool HasOverrideWeaponLoaded;
	[Godot.Export] public string LastEmote = "";

	/// <summary>最近一次请求的 emote attr（0~3=常规，>=4=自定义）。</summary>
	[Godot.Export] public int LastEmoteAttr;
	[Godot.Export] public int LastOfficialEmoteAttr;
	[Godot.Export] public WardrobePickerEmoteLevel LastEmoteLevel = WardrobePickerEmoteLevel.Basic;
	[Godot.Export] public int LastAttemptedEmoteTier;

	[Godot.Export] public bool CustomEmoteSlotHit;
	[Godot.Export] public bool CustomEmoteAssetLoaded;
	[Godot.Export] public string LastCustomEmoteId = "";
	[Godot.Export] public int LastSubstituteShapeId;

	[Godot.Export] public string LastSubstituteModelKey = "";
	[Godot.Export] public bool UsedSubstituteForLastEmote;
	[Godot.Export] public string LastEmoteBubbleText = "";
	[Godot.Export] public int LastEmoteBalloonIconId;

	#endregion

	private static readonly string BubbleUiScenePath =
		"res://client/prefabs/officialui/OfficialMovieBubbleUI.tscn";

	public Sprite2D? ShadowSprite => _shadow;
	public Node2D? MountRoot => _mountRoot;
	public AnimatedSprite2D? MountSprite => _mountSprite;
	public AnimatedSprite2D? WeaponSprite => _wpnSprite;
	public AnimatedSprite2D? SecondaryWeaponSprite => _wpn2Sprite;
	public Label? HeadTitleLabel => _titleLabel;
	public Label? HeadNameLabel => _nameLabel;

	/// <summary>累计移动耗时（秒）。测试钩子：m1.6b 用于断言角色确实走过一段路程。</summary>
	[Godot.Export] public float TotalMoveElapsedSeconds;

	/// <summary>
	/// Alias of the MoviePathing speed, so walking here and path timing elsewhere use the same
	/// pixels-per-second value.
	/// </summary>
	private const float MoveSpeedPxPerSec = MoviePathing.MoveSpeedPxPerSec;
	private static readonly NodePath ShadowMigotoPath = new NodePath("Migoto_Shadow");

	/// <summary>
	/// Set by SetFlying; StepFlyPhysics does not read it and instead picks its target height from
	/// _flying.
	/// </summary>
	private bool IsFlying;
	/// <summary>
	/// SetAlphaNormalized overwrites this with a clamped value, never lower than the minimum
	/// visible official alpha divided by MaxAlpha.
	/// </summary>
	private float CurrentAlpha = MoviePhysicsSimulator.RenderMinAlpha;
	private float CurrentGrey01;
	private Godot.Color[]? DyeBands;

	// 原始 DescSpec 的动态化身候选与染色，用于奇遇内变身后恢复原始画皮。
	private string[] CandidateKeys = Array.Empty<string>();

	/// <summary>原地传送等场景不应再走一次入场（与 SC_SetSpawnInLocation 语义一致）。</summary>
	public bool ExternalStepOnly { get; set; }

	/// <summary>
	/// Both fields must be non-null for HasComponentPlayback; SetFlying only refreshes component
	/// appearance when _componentVersion is set.
	/// </summary>
	private UnifiedAppearanceComponentVersion? _componentVersion;
	private MovieCharacterAppearanceComponentModel? _componentModel;
	private string _componentLoadedAction = "";
	private int _componentLoadedDirection;
	private bool _componentHasFlight;
	private int _overrideBaseWeaponId;
	private float _flightBlend;
	private float _groundZ;

	// 仙卡身体覆盖时保留的 state 用于归位。
	// 强制下马不能只靠“身体就绪瞬间软件未骑乘”这个判据：剧情里可以先
	// 调 dismount，随后才切仙卡。此时点骑乘接口本来就不该做视觉分文件拼装，组件
	// Ride 槽一旦在仙卡到场后回灌，会把官方“下马变仙卡”的顺序重新强翻成
	// “骑乘变仙卡”。用显式意图把这个手势钉住，清骑乘也会撤销它。
	private string _xuanKaOverridingBody = "";
	/// <summary>
	/// SetXuanKa resets this to false each time a new xuanka spec is applied.
	/// </summary>
	private bool _explicitDismount;

	// 进入仙卡坐骑前的本体视觉快照。仙卡身体离开后，剧情脚本仍可能显式调用
	// dismount 并以坐怒恢复角色本体；官方 PlayerBase 会直接使用保存的
	// m_pkBaseStates 恢复衣橱默认视觉，而不是退化成剧情占位的箭头。
	private Godot.Collections.Array<string> _baseCandidateKeys = new();
	/// <summary>
	/// Saved together with _baseCandidateKeys in LoadBaseOverworldModel; it is reset to zero
	/// whenever that method finds no base keys.
	/// </summary>
	private int _basePrimaryShapeId;

	private Sprite2D? _shadowLayer;

	// 战斗/物件对象建模为剧情空间内的动态障碍，按检测半径避开（格子坐标）。
	// 对象通过 WORLD_SetActorPosition / WORLD_SetActorFactor 更新位置与半径。

	// 通过阻塞寻路缓存保存剧情空间 AStar 网格。挂载后由网格更新钩子维护其单格 solid 状态。
	private AStarGrid2D? _astarGrid;
	/// <summary>
	/// Passed to MovieMapGeometry.WorldToGrid, which turns world pixel positions into cells of the
	/// attached grid.
	/// </summary>
	private Rect2I _gridRegion;
	private int _mapHeightPx;  // 当前剧情地图高度（像素），跨地图切换更新

	/// <summary>
	/// LoadBaseOverworldModel takes the first entry as ResolvedModelKey; it is a separate list from
	/// the CandidateKeys array that the ride and mount paths write.
	/// </summary>
	private Godot.Collections.Array<string> _candidateKeys = new();
	private Godot.Color[]? _dyeBands;

	// === Appearance 三件套 (新增) ===
	private bool _allowPlaceholder = false;

	// 华生剧情中的维尼斯骨架
	private bool _isHuasheng;

	// === 实例化 SKILL ICON 的图层 ===
	private Node2D? _bodyRoot;
	/// <summary>
	/// This and the other root and sprite fields below are created together by
	/// EnsureVisualContainers, so each one is null until that method has run once.
	/// </summary>
	private Node2D? _mountRoot;
	private AnimatedSprite2D? _mountSprite;
	private Node2D? _weaponRoot;
	private AnimatedSprite2D? _wpnSprite;
	private AnimatedSprite2D? _wpn2Sprite;
	private AnimatedSprite2D? _avatarOrnamentSprite;
	private Sprite2D? _shadow;
	private Label? _titleLabel;
	private Label? _nameLabel;

	/// <summary>单个剧情角色找不到地图阻塞数据时，只提示一次避免刷屏。</summary>
	private bool _hasReportedBlock;

	/// <summary>坐骑独立帧号：坐骑动画速度和角色走路动画不一样（utree.xml 里每段动作配的 freq 生效同时作用于两者）。与 _currentFrame 分离，避免在 GetView 中再做数学转换。</summary>
	private int _mountFrame;

	/// <summary>
	/// Elapsed time for the mount animation, kept apart from _animElapsedSec so the mount and the
	/// body can run at different frame rates.
	/// </summary>
	private float _mountAnimElapsedSec;
	private bool _playingEmote;
	private int _emoteAttr;
	private int _officialEmoteAttr;
	private bool _emoteFrozenAtLastFrame;
	private int _lastEmoteActorKind;

	/// <summary>
	/// Stored by QueueComponentVersion even when no refresh is started, so the newest version is
	/// kept for a later refresh.
	/// </summary>
	private UnifiedAppearanceComponentVersion? _latestComponentVersion;

	// === Initialize base64 增量 ===
	private System.Collections.Generic.List<string>? _initialCandidateKeys;
	/// <summary>
	/// Initial identity and appearance values; nothing shown in this file reads them.
	/// </summary>
	private string? _initialDisplayName;
	private string? _initialDisplayTitle;
	private string? _initialWardrobeJson;
	private Godot.Color[]? _initialDyeBands;
	private string? _initialColorStr;
	private string? _initialRideShape;
	private int _initialPrimaryShapeId;

	// === 动画驱动 ===
	private int _currentDir;
	/// <summary>
	/// Reset to zero, together with _animElapsedSec, by the idle path, by StopMovementInternal and
	/// by the not-moving branch of ApplyWalkAnimation.
	/// </summary>
	private int _currentFrame;
	private float _animElapsedSec;

	// === 移动（WalkTo, 不走 SetMovePath 那条线）===
	private Godot.Vector2 _exactPosition;          // 世界像素浮点坐标（每帧用）
	/// <summary>
	/// ResumeRemainingPath treats a path of one point or fewer as finished and goes idle instead of
	/// walking.
	/// </summary>
	private Godot.Vector2[] _remainingPath = Array.Empty<Godot.Vector2>();
	private int _movePathIndex;
	private float _moveSpeedPxPerSec;
	private bool _moveUseAStar;                    // true 走 A* 拆格，false 直线一段
	private Godot.Vector2 _moveFinalTargetWorld;

	// === 落地方向（官方：MacroMoveActor::BeingMoved 移动结束后 GetActor → SetDirection(m_nDirEnd)） ===
	// 必须本轮真的位移后再延迟切换，避免同帧 [MOVE, DIRECTION] 时一闪就答罐
	private bool _pendingMoveEndIsPlayerOrChar;
	/// <summary>
	/// int.MinValue means no pending move-end direction; StopMovementInternal restores it, and
	/// ApplyPendingMoveEndDirection does nothing while DirectionVersion equals it.
	/// </summary>
	private int _pendingMoveEndDirectionVersion = int.MinValue;

	// === 销毁幂等 ===
	private bool _cleanedUp;

	// === α 渐变（DURATION/FACTOR）===
	private bool _alphaTweenActive;
	/// <summary>
	/// Tween state read by StepAlphaPhysics, which interpolates from _alphaStart to _alphaTarget
	/// over _alphaDuration seconds.
	/// </summary>
	private float _alphaStart;
	private float _alphaTarget;
	private float _alphaElapsed;
	private float _alphaDuration;

	// === 灰阶渐变（DYEFACTOR/GREY）===
	private ShaderMaterial? _greyMaterial;
	/// <summary>
	/// Start and target are on the official grey scale; StepGreyPhysics divides them by
	/// OfficialGraySettingMax to get the 0 to 1 shader amount.
	/// </summary>
	private bool _greyTweenActive;
	private float _greyStart;
	private float _greyTarget;
	private float _greyElapsed;
	private float _greyDuration;
	// === 飘浮移动（WalkTo 的 fly 参数）===
	private bool _flying;
	/// <summary>
	/// Current lift in pixels, eased each frame toward either zero or the fly height;
	/// ApplyFlyBodyOffset subtracts it from the node Y positions.
	/// </summary>
	private float _flyHeightPx;
	private float _flyElapsedSec;

	public override void _Ready()
	{
		// Runs before hero registration; the hero is registered only when the body root exists,
		// because the bubble offset is measured from the name and title labels.
		LoadBaseOverworldModel();
		if (IsHero && _bodyRoot != null)
			PlayerSpeech_Manager.RegisterHero(this, GetBubbleHeadTopOffsetY());
	}

	public override void _ExitTree()
	{
		// Mirrors the registration in _Ready, so a hero removed from the tree no longer receives
		// speech bubbles.
		if (IsHero)
			PlayerSpeech_Manager.UnregisterHero(this);
	}

	/// <summary>挂载阻塞网格，等同原 SC_SetMapBlockInfo。剧情启动时按当前地图调用一次。</summary>
	public void UpdateNavigationGrid(AStarGrid2D grid, Rect2I region, int mapHeightPx)
	{
		// Stores the grid, region and map height and sets _hasReportedBlock;
		// LoadBaseOverworldModel later copies that flag into HasRealAppearance and HasAppearance.
		_astarGrid = grid;
		_gridRegion = region;
		_mapHeightPx = mapHeightPx;
		_hasReportedBlock = true;
	}

	/// <summary>
	/// 更新动态障碍格子集合。同一逻辑也会把动态 solid 写入 apply 在的 <see cref="AStarGrid2D"/>（静态图 + nogo），
	/// 使寻路与直线判定一致。
	/// </summary>
	public void SetBlockType(int type)
	{
		// Setting the type the actor already has changes nothing; otherwise BlockType is updated
		// first and the pattern store applies it, with its result ignored.
		var oldType = BlockType;

		if (oldType == type)
			return;

		BlockType = type;
		_ = MovieBlockPatternStore.TryApplyActorBlockType(this, type);
	}

	private void NotifyBlockCellIfChanged(uint targetActorId)
	{
		// Once _isHuasheng is set it stays set here, and LoadBaseOverworldModel then returns
		// before it resolves a model key.
		if (_isHuasheng)
			return;

		var relation = IsActorBlockedAt(GetCell());

		// The flag is set only when the target id is this actor and the cell under it reports a
		// positive block relation.
		if (ActorId == targetActorId && relation > 0)
		{
			_isHuasheng = true;
			return;
		}
	}

	#region  Look and Speak



	/// <summary>
	/// Applies _dyeBands to the body root when it exists; the count still increments and the COLOR
	/// event is still broadcast when it does not.
	/// </summary>
	public void RecolorAll()
	{
		if (_bodyRoot != null)
		{
			if (_mountRoot?.Visible == true)
				MovieActorVisualConsistency.ApplyColorToVisuals(_bodyRoot, _dyeBands);
			else
				MovieActorVisualConsistency.ApplyColorToVisuals(_bodyRoot, _dyeBands);
		}

		RecolorCount++;

		ActionRunner.BroadcastActorEvent(
			GetTree(),
			ActorId,
			WardrobeEvent.COLOR,
			null);
	}

	// ScObject.SetColor → MovieActorNode.SetColorStr(10 位方向带) → SC.PLAYER.PATTERN(dir+1, "4"+colorStr)。

	#endregion

	public void SetXuanKa(string xuanKaSpec)
	{
		// A null spec is stored as an empty string, but ParseXuanKaSpec receives the raw argument.
		XuanKaSpec = xuanKaSpec ?? "";
		ParsedXuanKaId = ParseXuanKaSpec(xuanKaSpec);
		// 参数含义会把非零误解为“挂上仙卡”，仙卡是否已在身上只能看挡位持久化模型结论。
		HasXuanKa = HasManualXuanKaVisual || !string.IsNullOrWhiteSpace(_xuanKaOverridingBody);
		_explicitDismount = false;
		// m1.22 第二刀：同步查 catalog，命中则加载首帧并挂到 XuanKaSprite。
		EnsureXuanKaVisualLoaded();
		// 仙卡坐骑 ↔ 同 movie 其它演员的精灵层视觉类型必须一致（参考：C++
		// SC_SetRideObjectByIdInstantly 会把 system+mid 同步到对方身上）。
		// 调用方不一定同步给剧情角色发坐骑事件，这里把同 movie 所有演员的撘种也走一次。
		if (_allowPlaceholder && HasXuanKaVisual)
		{
			ActionRunner.BroadcastActorEvent(
				GetTree(),
				ActorId,
				WardrobeEvent.RIDE,
				null);
		}
	}

	private void EnsureVisualContainers()
	{
		// Guard on the body root: after the first call, every later call returns here without
		// rebuilding anything.
		if (_bodyRoot != null)
			return;

		_bodyRoot = new Node2D();
		_bodyRoot.Name = "BodyRoot";
		AddChild(_bodyRoot);

		// The visual model comes from a Migoto_Shadow child when one exists, otherwise from the
		// static default prefabs; the colour setup that follows also depends on which source was
		// used.
		var shadowMigoto = GetNodeOrNull<AdvancedMigotoShadow>(ShadowMigotoPath);
		var visualModel = shadowMigoto?.Model
			?? ActorStaticRes.AdvancedMigotoShadow.VisualPrefabs;

		MoviePrefabMounter.Mount(_bodyRoot, visualModel, "SceneFlatShadow");
		if (shadowMigoto != null)
			MovieActorVisualConsistency.SetColorToPlayerChild(_bodyRoot);
		else
			SetDefaultColorToChild();

		_weaponRoot = new Node2D();
		_weaponRoot.Name = "WeaponRoot";
		// A Z index of 1 draws the weapon layer above sibling roots left at the default Z index of
		// 0, such as the body root.
		_weaponRoot.ZIndex = 1;
		AddChild(_weaponRoot);

		// Weapon, second-weapon and ornament sprites start hidden and share the weapon root, so
		// alpha, grey and lift offsets can be applied to them in one place.
		_wpnSprite = new AnimatedSprite2D { Name = "WpnSprite", Visible = false };
		_weaponRoot.AddChild(_wpnSprite);

		_wpn2Sprite = new AnimatedSprite2D { Name = "Wpn2Sprite", Visible = false };
		_weaponRoot.AddChild(_wpn2Sprite);

		_avatarOrnamentSprite = new AnimatedSprite2D { Name = "AvatarOrnamentSprite", Visible = false };
		_weaponRoot.AddChild(_avatarOrnamentSprite);

		_mountRoot = new Node2D();
		_mountRoot.Name = "MountRoot";
		AddChild(_mountRoot);

		_mountSprite = new AnimatedSprite2D { Name = "MountSprite", Visible = false };
		// ApplyWalkAnimation reads this meta back with GetMeta to backfill SpriteFrames metadata
		// for the "walk" animation.
		_mountSprite.SetMeta(MoviePrefabMounter.BindingMetaKey, "res://client/prefabs/SceneFlatMigoto_MoveInfo.tres");
		_mountRoot.AddChild(_mountSprite);

		// Migoto 各身份共用精灵名 ScaleRoot，布局由挂接层统一挂点与缩放。
		var migotoPrefab = GD.Load<PackedScene>("res://client/prefabs/SceneFlatMigoto.tscn");
		var migotoImporter = new MigotoImporter();
		var kingmaker = migotoPrefab.Instantiate<AnimatedSprite2D>();
		kingmaker.Name = "ScaleRoot";
		Migoto(ActorStaticRes.ActorId.Hero, _mountSprite, "KingmakingShadow", kingmaker, migotoImporter.LoadFromSingleFile(
			"res://client/data/zboy/kingmaking/kingmaking.mgt.json"));

		_mountSprite.SpriteFrames = ActorStaticRes.DefaultMvCharacterFrames.CreateDuplicate();
		// 坐骑根节点已由挂接路径固定在内部度量原点，精灵不额外偏离挂点。
	}

	// =========================================================================
	// B3 (Part 3.1)：archive desc / xuanka_spec 的相位切换 API
	// C++ ScHeroObject::ReSpawn → ScPlayerObject::ReSpawn → ScActorObject::ReSpawn
	// → SetDescInfo / SetXuanKa / SetServerVersion / SetBlockType
	// =========================================================================

	private static readonly System.Text.RegularExpressions.Regex SkinRegex = SkinRegexStatic;
	/// <summary>
	/// 套装解析：官方 kid_stand_00_KSuit_awushi.spr、子线风格），
	/// 拆成 "kid_stand_00_KSuit" + "awushi" 两个独立搜索通道。
	/// 典型命名示例："_KSuit_awushi" — 是正装+阿武师套装组合。
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex SuitRegex = new(@"^(.*)_([A-Za-z]+)$", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// Part 2.5 解析：从剩余候选链反向扫 Action part。
	/// 常用模式：_Steal2_BMan → Action=BMan 时，只有存在 _Steal2_BMan 文件才算命中。
	/// 若无 _Steal2_BMan 文件但存在 _KB 文件，其他候选空间层。
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex PartActionRegex = new(@"^(.*)_([A-Za-z]+)$", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// 数值参数解析：允许引号包裹；<c>''</c> 或 <c>""</c> 表示无动态状态；<c>^id=N</c> 显式契旺。
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex SpecNumRegex = new(@"(?i)(?:^|[_\s^])(?:id=)?(['""]?)(\d+)\1(?=\s|$)", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>主体外形键：官方 XML 实际写 7_0、34_3；旧运行时资产曾写 indoorer_0、84_0。同时收纳原始画皮与仙卡共用的字母数字 ID；空匹配保持 false，防止角色命令被误置为毛孔废话跟居。</summary>
	private static readonly System.Text.RegularExpressions.Regex SlotShapeKeyRegex = new(@"^[A-Za-z0-9]+(?:_[A-Za-z]+)?_\d+$", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// The six single-letter part codes.
	/// </summary>
	private static readonly string[] KnownPartLetters = { "M", "K", "B", "G", "P", "S" };
	/// <summary>
	/// Descriptor prefixes that identify weapon sprites.
	/// </summary>
	private static readonly string[] WeaponSpriteDescriptorPrefixes =
	{
		"Ben", "Bow", "Lan", "Nu", "Gun", "Bro", "Nin",
		"Pan", "San", "PGun", "PGun3", "Qin", "Gao", "PLa",
		"Cha", "Chui", "chao"
	};
	/// <summary>
	/// 载入移动时使用的缓动曲线（对应 .spc 的 WALK … MOVE … 衣橱表 ySpeed / mov）。
	/// 直线移动: default / linear / steady；
	/// 衣橱随机落脚: beziber=1（现配技能表「弯曲比例」条件：beziber==100 或 beziber==1 才执行）。
	/// 参考：矿矿塔 utree.xml（ksgrid 同步式）。
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, MovieMoveEasing> MoveEasingMap = new(System.StringComparer.OrdinalIgnoreCase)
	{
		["default"] = MovieMoveEasing.Default,
		["linear"] = MovieMoveEasing.Linear,
		["steady"] = MovieMoveEasing.Steady,
		["1"] = MovieMoveEasing.Beziber
	};

	// === 动作图书馆 ===
	private void LoadBaseOverworldModel()
	{
		// Adds PrimaryShapeId as a key when it is positive and not already present; for example,
		// keys ["a"] with id 7 give ["a","7"], while id 0 leaves ["a"] unchanged.
		var baseKeys =
			PrimaryShapeId > 0 && !CandidateKeys.Contains(PrimaryShapeId.ToString())
				? CandidateKeys.Concat(new[] { PrimaryShapeId.ToString() }).ToArray()
				: CandidateKeys;

		_currentDir = ActorView.OfficialDirectionDown;
		_currentFrame = 0;
		_animElapsedSec = 0f;
		// Direction, frame and timer are reset before the component frame is applied, so it is
		// always shown facing down at frame 0.
		ApplyComponentLoadedFrame();
		// The appearance flags first reflect only whether a navigation grid has been attached; the
		// key loop below can set them true.
		HasRealAppearance = _hasReportedBlock;
		HasAppearance = _hasReportedBlock;
		IsPlaceholder = false;
		_cleanedUp = false;

		// Snapshot of the base body; with no keys, both the key list and the shape id are cleared,
		// so there is nothing to restore later.
		if (baseKeys.Length > 0)
		{
			_baseCandidateKeys = new Godot.Collections.Array<string>();
			foreach (var key in baseKeys)
			{
				_baseCandidateKeys.Add(key);
			}

			_basePrimaryShapeId = PrimaryShapeId;
		}
		else
		{
			_baseCandidateKeys = new Godot.Collections.Array<string>();
			_basePrimaryShapeId = 0;
		}

		if (_isHuasheng)
			return;
		// The loop body returns on its first pass, so this uses _candidateKeys[0] when the list
		// has any entries and does nothing when it is empty.
		for (var i = 0; i < _candidateKeys.Count; i++)
		{
			ResolvedModelKey = _candidateKeys[i];

			HasRealAppearance = true;
			HasAppearance = true;
			return;
		}
	}

	/// <summary>
	/// Case-insensitive linear scan over ActionKey; an empty array returns false.
	/// </summary>
	private static bool HasExplicitActionSupport(
		string actionKey,
		OfficialWardrobeLibrary.ActionChoice[] actions)
	{
		foreach (var action in actions)
		{
			if (string.Equals(action.ActionKey, actionKey, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Frame and timer always reset; the component frame and accessory refresh happen only when the
	/// actor has an appearance.
	/// </summary>
	private void ApplyIdleAnimation()
	{
		_currentFrame = 0;
		_animElapsedSec = 0f;
		if (HasAppearance)
		{
			ApplyComponentLoadedFrame();
			RefreshAvatarAccessoryVisual();
		}
	}

	/// <summary>
	/// With movingByDelta true, this shows the mount and plays "walk" on it; with false, it resets
	/// to frame 0 and refreshes the static appearance.
	/// </summary>
	private void ApplyWalkAnimation(bool movingByDelta)
	{
		if (movingByDelta)
		{
			// 坐骑根节点已由挂接层保存内部度量原点，图层 AnimatedSprite2D 直接渲染内部像素。
			// 后一挂载层清零，才能把图层外显归并到挂载层。
			if (_mountRoot != null)
			{
				_mountRoot.Visible = true;
				// If the mount frames have no "walk" animation, the whole mount root is hidden for
				// this step instead of showing a still mount.
				if (_mountSprite?.SpriteFrames?.GetAnimationNames().Contains("walk") == true)
				{
					MoviePrefabMounter.ResetLayerScale(_mountSprite);

					_mountSprite.Play("walk");
					MoviePrefabMounter.BackfillSpriteFramesMetadataIfAvailable(
						_mountSprite,
						"walk",
						0,
						_mountSprite.GetMeta(MoviePrefabMounter.BindingMetaKey).AsString());
					MoviePrefabMounter.RefreshSpriteVisualTransform(_mountSprite);
					// _mountFrame increments once per call in which the mount walk animation was
					// started.
					_mountFrame++;
				}
				else
				{
					_mountRoot.Visible = false;
				}
			}

			if (HasXuanKaVisual && _xuanKaSprite != null)
			{
				MoviePrefabMounter.ResetLayerScale(_xuanKaSprite);

				// 官方 ride.cfg：骑乘 body 顶（y_bmp_offset）与头顶（y_bmp_head）分相位 2 段；仙卡 j=m=0 固定零背包偏移。变身进度 2 段，固定属性 4 段。
				if (_xuanKaSprite.SpriteFrames?.HasAnimation("stand") == true && _xuanKaSprite.SpriteFrames.GetAnimationNames().Contains("move"))
					_xuanKaSprite.Play("move");
				MoviePrefabMounter.RefreshSpriteVisualTransform(_xuanKaSprite);
				// 加载后重建订着首帧尺寸的碰面 shape 重背包将落在角色上半身。
				EnsureXuanKaHitbox();
			}
		}
		else
		{
			_currentFrame = 0;
			_animElapsedSec = 0f;
			if (HasAppearance)
			{
				ApplyComponentLoadedFrame();
			RefreshComponentAppearanceAsync();
			RefreshComponentAppearanceAsync();
				RefreshAvatarAccessoryVisual();
				MoviePrefabMounter.RefreshSpriteVisualTransform(_shadow);
				// 静止时不要在这里重挂 apply_mount_augmentation：A* 一段 _Process 会逆道改 _overrideBaseWeaponId 与本分支相反方向；BASE 动画经 _resolve_animation_name 已含引道规则。子刑出将也没有按未引道落到引为时差。
			}
		}
	}

	/// <summary>
	/// Clears the path, the elapsed walk time and any pending move-end direction before going idle,
	/// so a later ApplyPendingMoveEndDirection does nothing.
	/// </summary>
	public void StopMovementInternal()
	{
		if (this == null || !IsInstanceValid(this))
		{
			return;
		}

		IsMoving = false;
		_remainingPath = Array.Empty<Godot.Vector2>();
		_movePathIndex = 0;
		// Reset to zero, so this counter measures only the current walk.
		TotalMoveElapsedSeconds = 0f;
		_pendingMoveEndIsPlayerOrChar = false;
		_pendingMoveEndDirectionVersion = int.MinValue;
		_currentFrame = 0;
		_animElapsedSec = 0f;
		// 官方 SC_MoveControl 在 ObjectBase::OESetPosition 之后才执行创建时动作。
		ApplyIdleAnimation();
	}



	private Godot.Vector2I WorldToGrid(Godot.Vector2 world)
	{
		return MovieMapGeometry.WorldToGrid(world, _gridRegion);
	}



	/// <summary>
	/// Checks the start cell and then its eight neighbours in a fixed order; after each of those,
	/// it checks that cell's four orthogonal neighbours, and it returns the first walkable cell or
	/// null.
	/// </summary>
	private Godot.Vector2I? FindNearestWalkable(Godot.Vector2I startWidget)
	{
		// The first offset is (0,0), so a start cell that is already walkable is returned
		// unchanged.
		var directions = new[] { new Godot.Vector2I(0, 0), new Godot.Vector2I(1, 0), new Godot.Vector2I(-1, 0), new Godot.Vector2I(0, 1),
		                  new Godot.Vector2I(0, -1), new Godot.Vector2I(1, 1), new Godot.Vector2I(-1, 1), new Godot.Vector2I(1, -1), new Godot.Vector2I(-1, -1) };

		var visited = new HashSet<Godot.Vector2I>();

		foreach (var dir in directions)
		{
			if (visited.Contains(dir))
			{
				continue;
			}

			visited.Add(dir);

			var neighbor = startWidget + dir;

			if (IsPointWalkable(neighbor))
			{
				return neighbor;
			}

			foreach (var notableDir in new[] { Godot.Vector2I.Right, Godot.Vector2I.Left, Godot.Vector2I.Up, Godot.Vector2I.Down })
			{
				var candidate = neighbor + notableDir;

				if (visited.Contains(candidate))
				{
					continue;
				}

				visited.Add(candidate);
				if (IsPointWalkable(candidate))
				{
					return candidate;
				}
			}
		}

		return null;
	}

	// =========================================================================
	// 内部：剧情行为辅助方法（不属于脚本调用面）
	// =========================================================================

	/// <summary>把 t [0,1] 按指定缓动曲线映射到插值进度。</summary>
	private static float ApplyMoveEasing(float t, MovieMoveEasing easing)
	{
		// Every case returns t unchanged, so with any easing t=0.25 gives progress 0.25, and
		// travel time depends only on path length and speed.
		return easing switch
		{
			// Linear / Steady / Default 在官方表中都是恒速插值，区别主要在
			// 命令语义与曲线声音，Travel 时长取决于路径长度。
			MovieMoveEasing.Linear or MovieMoveEasing.Steady or MovieMoveEasing.Default => t,
			// Beziber: 官方 ySpeed=1 的位置曲线要求位置与该直线分量一起翻转。
			// 之前用 3t²-2t³ (SmoothStep), 与 ksgrid 不合, 导致油中中小心走下坡终向极慢奔去.
			// 现改为与 Linear 一致的恒速, 已满 [C# 脚本实现]"latest [spc 计时策略]".
			MovieMoveEasing.Beziber => t,
			_ => t,
		};
	}

	private const float DefaultSpeedPxPerSec = MovieScriptConstants.DefaultMoveSpeedPxPerSec;
	/// <summary>
	/// One wardrobe library instance shared by all actors; ApplySelection receives the actor, so
	/// the per-actor state is passed in on each call.
	/// </summary>
	private static readonly OfficialWardrobeLibrary OfficialWardrobe = new();

	/// <summary>
	/// 官方表情媒体从自使用动作写出。直接播放传递的
	/// 动作本身。StdAction、自定义头部标志和头部动作是与前者无关的配形表信源。
	/// </summary>
	private MovieEmoteAppearanceSource ResolveOfficialEmoteAttr(OfficialEmoteLevel levelHandle)
	{
		return OfficialEmoteRules.Resolve(levelHandle);
	}

	public override void _Process(double delta)
	{
		// Step runs before StepSimulation, so alpha, grey and flight offsets are applied after
		// this frame's movement.
		Step((float)delta);
		StepSimulation((float)delta);
	}

	public void Step(float delta)
	{
		var explicitMove = false;
		// While moving, the current frame and mount sprite are shown before the position and
		// animation advance.
		if (IsMoving)
		{
			ShowCurrentFrame();
			RenderMountSprite(false);

			StepMovementPhysics(delta);
			StepAnimationPhysics(delta);
			explicitMove = true;
		}

		// A non-zero emote attr also advances the animation, so an emote keeps playing while the
		// actor stands still.
		if (_emoteAttr != 0 || _officialEmoteAttr != 0)
			StepAnimationPhysics(delta);

		TickComponentViews(delta, explicitMove);

		// Mount animation advances only while the mount root is visible; ApplyWalkAnimation hides
		// it when no "walk" frames exist.
		if (_mountRoot?.Visible == true)
			StepMountAnimationPhysics(delta);
	}

	public void StepSimulation(float delta)
	{
		StepAlphaPhysics(delta);
		StepGreyPhysics(delta);
		StepFlyPhysics(delta);

		// Requests a redraw every frame while the actor has no appearance.
		if (!HasAppearance)
			QueueRedraw();
	}

	/// <summary>
	/// Linear tween; for example, start 0.2, target 1, duration 2 and 1 s elapsed give t=0.5 and
	/// alpha 0.6.
	/// </summary>
	public void StepAlphaPhysics(float delta)
	{
		if (!_alphaTweenActive)
			return;

		_alphaElapsed += delta;
		// A duration at or below Epsilon is replaced by Epsilon, so a zero-length tween finishes
		// in one step without dividing by zero.
		var dur = _alphaDuration <= MoviePhysicsSimulator.Epsilon ? MoviePhysicsSimulator.Epsilon : _alphaDuration;
		var t = Mathf.Clamp(_alphaElapsed / dur, 0f, 1f);
		var alpha = _alphaStart + ((_alphaTarget - _alphaStart) * t);

		SetAlphaNormalized(alpha);

		// The tween stops within Epsilon of t=1; the last SetAlphaNormalized call has already
		// written the target value.
		if (t >= 1f - MoviePhysicsSimulator.Epsilon)
		{
			_alphaTweenActive = false;
		}
	}



	// === α 读写包装 (C++ ScActorObject::OEGetAlpha/OESetAlpha 的 G 包装) ===

	private void NormalizeOfficialAlpha()
	{
		// Values already inside [DefaultAlpha, MaxAlpha] are left unchanged; only out-of-range
		// values are clamped.
		if (CurrentAlpha < MoviePhysicsSimulator.DefaultAlpha || CurrentAlpha > MoviePhysicsSimulator.MaxAlpha)
		{
			CurrentAlpha = Mathf.Clamp(CurrentAlpha, MoviePhysicsSimulator.DefaultAlpha, MoviePhysicsSimulator.MaxAlpha);
		}
	}

	/// <summary>
	/// 官方 ALPHA/FACTOR 参数为 0~255（0=全透明，255=实体）。
	/// 等同官方像素 α 像素链上游传入透明度命令，直接归一化为 0~1 再写生成源官方 MODULATE 声明有效的 ALPHA（0~255）。
	/// </summary>
	public void SetAlpha(float alpha) => SetAlphaOfficial(alpha);

	/// <summary>官方 ALPHA/FACTOR：0~255。</summary>
	public void SetAlphaOfficial(float alpha)
	{
		// Converts the official scale to 0 to 1 by dividing by MaxAlpha; for example, an input
		// equal to MaxAlpha gives 1 and half of it gives 0.5 before clamping.
		SetAlphaNormalized(alpha / MoviePhysicsSimulator.MaxAlpha);
	}

	/// <summary>Godot 内部用：0~1 常量。官方 SetAlpha 像素 min 保留 100/255，防止 .spr 帧本身透明余度时美奴本体诺像素。</summary>
	public void SetAlphaNormalized(float normalizedAlpha)
	{
		// With neither root built, the call returns early and CurrentAlpha keeps its previous
		// value.
		if (_bodyRoot == null && _mountRoot == null)
		{
			return;
		}

		// The lower bound is the minimum visible official alpha over MaxAlpha, so a request of 0
		// still leaves the actor partly visible.
		CurrentAlpha = Mathf.Clamp(
			normalizedAlpha,
			OfficialActorVisibilityPolicy.MinimumVisibleOfficialAlpha
				/ MoviePhysicsSimulator.MaxAlpha,
			1f);
		ApplyAlphaToChildren(_bodyRoot, CurrentAlpha);
		ApplyAlphaToChildren(_mountRoot, CurrentAlpha);
	}



	/// <summary>
	/// Recurses depth-first and overwrites only the alpha channel of Modulate on each CanvasItem
	/// descendant; the parent passed in is not changed.
	/// </summary>
	private static void ApplyAlphaToChildren(Godot.Node? parent, float alpha)
	{
		if (parent == null)
		{
			return;
		}

		var count = parent.GetChildCount();

		for (var i = 0; i < count; i++)
		{
			var child = parent.GetChild(i);
			switch (child)
			{
				case CanvasItem canvasItem:
					var modulate = canvasItem.Modulate;
					modulate.A = alpha;
					canvasItem.Modulate = modulate;
					break;
			}

			ApplyAlphaToChildren(child, alpha);
		}
	}

	/// <summary>ScActorObject::ReSetMoveInfo 恢复剩余路径并逐帧 BeingMoved。剧情暂停不允许使本体被地景阻塞时立刻回到这里后续。</summary>
	private void ResumeRemainingPath()
	{
		// With one point or none left, the actor stops and goes idle instead of resuming the walk.
		if (_remainingPath.Length <= 1)
		{
			IsMoving = false;
			ApplyIdleAnimation();
			return;
		}

		// Hero input movement is stopped before IsMoving is set, so the script-driven path takes
		// over the actor.
		StopHeroMoveOverInput();
		IsMoving = true;
		ApplyWalkAnimation(true);
	}

	/// <summary>DoFly/DoWalk fly: → OPFointiredBody 背包推高主体。SC.SetTinyModel 为带调用，不是幼体分支。</summary>
	private void SetFlying(bool flying)
	{
		// Entering flight restarts the sway timer used by ComputeFlyBodyXOffset; leaving flight
		// keeps the timer running.
		IsFlying = flying;
		if (flying)
			_flyElapsedSec = 0f;

		if (_componentVersion != null)
		{
			RefreshComponentAppearanceAsync();
			RefreshComponentAppearanceAsync();
		}
		// Offsets are reapplied at once, so the roots move in this frame and not only on the next
		// StepFlyPhysics.
		ApplyFlyBodyOffset();
	}

	/// <summary>
	/// Same linear tween as alpha, but the value is divided by OfficialGraySettingMax and clamped;
	/// for example, a value equal to half that maximum gives a grey amount of 0.5.
	/// </summary>
	public void StepGreyPhysics(float delta)
	{
		if (!_greyTweenActive)
			return;
		_greyElapsed += delta;
		var dur = _greyDuration <= MoviePhysicsSimulator.Epsilon ? MoviePhysicsSimulator.Epsilon : _greyDuration;
		var t = Mathf.Clamp(_greyElapsed / dur, 0f, 1f);
		var value = _greyStart + ((_greyTarget - _greyStart) * t);
		CurrentGrey01 = Mathf.Clamp(value / MoviePhysicsSimulator.OfficialGraySettingMax, 0f, 1f);
		ApplyGreyVisual();
		if (t >= 1f - MoviePhysicsSimulator.Epsilon)
		{
			_greyTweenActive = false;
		}
	}



	/// <summary>
	/// Loaded once for the type; if it fails to load, GetSharedGreyShader returns null and grey is
	/// never applied.
	/// </summary>
	private static readonly Shader? SharedGreyShader = GD.Load<Shader>(
			"res://client/scripts/Animate_Components/OfficialPlayerGreyEffect.gdshader");

	/// <summary>
	/// Creates one ShaderMaterial per actor on first use; every sprite shares it, so setting
	/// grey_amount once changes all of them.
	/// </summary>
	private ShaderMaterial? GetSharedGreyShader()
	{
		if (SharedGreyShader == null)
		{
			return null;
		}
		if (_greyMaterial == null)
		{
			_greyMaterial = new ShaderMaterial { Shader = SharedGreyShader };
		}
		return _greyMaterial;
	}

	/// <summary>
	/// 把当前 CurrentGrey01 写进去 Shader 参数。
	/// MODULATE 法（DYED）ShaderMaterial 挂在主体每个活动的 AnimatedSprite2D 上（共享一份实例减少复制）。
	/// </summary>
	private void ApplyGreyVisual()
	{
		// 遍历 body/mount 子节点逐个设置，层加装就在同一棵根下。
		ApplyGreyToSprite(_bodyRoot);
		// The weapon sprites are children of _weaponRoot and are reached through it; passing them
		// directly visits only their own children.
		ApplyGreyToSprite(_mountRoot);
		ApplyGreyToSprite(_weaponRoot);
		ApplyGreyToSprite(_wpnSprite);
		ApplyGreyToSprite(_wpn2Sprite);
		ApplyGreyToSprite(_avatarOrnamentSprite);
		ApplyGreyToSprite(_xuanKaSprite);
	}



	/// <summary>
	/// Only AnimatedSprite2D descendants are changed; the node passed in is not changed itself,
	/// only the nodes below it.
	/// </summary>
	private void ApplyGreyToSprite(Godot.Node? node)
	{
		if (node == null || !IsInstanceValid(node))
		{
			return;
		}

		var count = node.GetChildCount();
		for (var i = 0; i < count; i++)
		{
			var child = node.GetChild(i);
			if (child is AnimatedSprite2D anim)
			{
				// Above Epsilon the shared grey material is assigned; at or below it the material
				// is set to null, which also removes any other material the sprite had.
				if (CurrentGrey01 > MoviePhysicsSimulator.Epsilon)
				{
					if (GetSharedGreyShader() is ShaderMaterial greyMaterial)
					{
						greyMaterial.SetShaderParameter("grey_amount", CurrentGrey01);
						anim.Material = greyMaterial;
					}
				}
				else
				{
					anim.Material = null;
				}
			}
			ApplyGreyToSprite(child);
		}
	}

	/// <summary>bigJump 主体飞行高度平滑；m_pRideNode 同步上抬。出错前 _flyHeightPx 一直为负贴图初为 0：§15.61→15.73 先丢人，稳定后再刷 offset。</summary>
	public void StepFlyPhysics(float delta)
	{
		var target = _flying
			? MovePhysicsSimulator.FlyHeightPx
			: 0f;
		var rate = MovePhysicsSimulator.FlyLerpRatePerSec;
		// Exponential approach; for example, height 0, target H and delta*rate 0.25 give 0.25H,
		// and a factor of 1 or more jumps straight to the target.
		_flyHeightPx = Mathf.Lerp(_flyHeightPx, target, Mathf.Min(1f, delta * rate));
		// Snaps to the target once it is close, so the height settles exactly instead of
		// approaching forever.
		if (MovePhysicsSimulator.IsNearTarget(_flyHeightPx, target)) _flyHeightPx = target;
		// Y-sort apparent lateral motion with flight instead of leaving a detached glow behind.
		_flyElapsedSec += delta;
		ApplyFlyBodyOffset();
	}

	private void ApplyFlyBodyOffset()
	{
		// A numeric xuanka key above 20 selects the lifted layout; for example, key "23" gives
		// sway index 3, while "20", a key of 20 or below, or a non-numeric key fall through to the
		// plain layout.
		if (uint.TryParse(ResolvedXuanKaKey, out var flyId) && flyId > 20 && _mountRoot != null)
		{
			_mountRoot.Position = new Godot.Vector2(
				0f,
				-_flyHeightPx + MoviePhysicsSimulator.XuanKaLiftPx + ComponentFlightLocalPosition.Y);
			// Mount scale resets to one while lifted.
			_mountRoot.Scale = Vector2.One;
			if (_wpnSprite is not null)
				_wpnSprite.Position = new Godot.Vector2(0f, -_flyHeightPx + MoviePhysicsSimulator.XuanKaLiftPx);
			if (_wpn2Sprite is not null)
				_wpn2Sprite.Position = new Godot.Vector2(0f, -_flyHeightPx + MoviePhysicsSimulator.XuanKaLiftPx);
			if (_avatarOrnamentSprite is not null)
				_avatarOrnamentSprite.Position = new Godot.Vector2(0f, -_flyHeightPx + MoviePhysicsSimulator.XuanKaLiftPx);
			if (_bodyRoot != null)
			{
				_bodyRoot.Position = new Godot.Vector2(
					MoviePhysicsSimulator.ComputeFlyBodyXOffset(_flyElapsedSec, _flying, flyId - 20),
					-_flyHeightPx
						- MoviePhysicsSimulator.BodyBackpackBasePx
						+ ComponentFlightLocalPosition.Y);
			}
			return;
		}

		if (_bodyRoot != null)
		{
			_bodyRoot.Position = new Godot.Vector2(
				MoviePhysicsSimulator.ComputeFlyBodyXOffset(_flyElapsedSec, _flying, 0),
				-_flyHeightPx - MoviePhysicsSimulator.BodyBackpackBasePx);
			// EnsureVisualContainers creates the body and mount roots together, so the mount root
			// exists whenever the body root does.
			_mountRoot!.Position = new Godot.Vector2(0f, -_flyHeightPx);
		}
	}

	public void Destroy()
	{
		// _cleanedUp makes repeated calls do nothing, so only the first call runs the teardown and
		// QueueFree.
		if (_cleanedUp)
		{
			return;
		}

		IsMoving = false;
		// The temporary weapon is cleared and the tiny model turned off before the node is queued
		// for freeing.
		ClearTemporaryWeaponOverride(false);
		// 坐骑不再是订阅需要单独销毁的兄活动演员，整个 Node2D 自身需要在官方里
// 随缓俄现里 CleanActorView 挂下的 Migoto / Native 一起释放，
// 否则同名剧情中断后会在 SceneSwitcher 的新地图里以重复坐骑形象残留。
		TinyModel(false);

		_cleanedUp = true;
		// resource.cache + weak 弱引元化。非 Migoto Hero 起全不再需要显式释放。

		QueueFree();
	}

	/// <summary>
	/// Public pass-through wrappers exposing the private helpers unchanged.
	/// </summary>
	public void LoadBaseOverworldModel_Compat() => LoadBaseOverworldModel();

	public bool HasExplicitActionSupport_Compat(string actionKey, OfficialWardrobeLibrary.ActionChoice[] actions) => HasExplicitActionSupport(actionKey, actions);

	public void ApplyIdleAnimation_Compat() => ApplyIdleAnimation();

	public void ApplyWalkAnimation_Compat(bool movingByDelta) => ApplyWalkAnimation(movingByDelta);

	// [C# 脚本实现] 旧档 Child 等无参调用点的根度保留入口。
	public void SetColorStr(string colorStr) => SetColorStr(colorStr, -1);

	/// <summary>
	/// Forwards with -1 as the second argument.
	/// </summary>
	public void SetNSColor(int nsColor) => SetNSColor(nsColor, -1);

	/// <summary>
	/// Tries four moves in order: the full step, a shifted step, then only the X part and only the
	/// Y part of the shift, and takes the first one whose cell is not blocked.
	/// </summary>
	public bool StepMovementPhysics(float delta)
	{
		var targetPos = Position + (GetNextStepDelta(delta) * MoviePhysicsSimulator.MoveDirectionSign);
		if (!IsCellBlockedForSelf(targetPos))
		{
			Position = targetPos;
			return true;
		}

		var shift = MoveRevAlignment(targetPos, delta);
		if (!IsCellBlockedForSelf(Position + shift))
		{
			Position += shift;
			return true;
		}

		if (!IsCellBlockedForSelf(Position + new Godot.Vector2(shift.X, 0)))
		{
			Position += new Godot.Vector2(shift.X, 0);
			return true;
		}

		if (!IsCellBlockedForSelf(Position + new Godot.Vector2(0, shift.Y)))
		{
			Position += new Godot.Vector2(0, shift.Y);
			return true;
		}

		// When all four moves are blocked, movement is handed to StopMovingOrResumeLongRangePath
		// and the method returns false for this frame.
		StopMovingOrResumeLongRangePath(true);
		return false;
	}

	/// <summary>
	/// Passes this actor's id so that the actor's own block does not count against it.
	/// </summary>
	public bool IsCellBlockedForSelf(Godot.Vector2 pos) => IsCellImpassableForActor(pos, ActorId);



	/// <summary>
	/// 把 Action.xml / 枠矿動知歌枢 的 mount catalog 折算成两条可用xialove：
	/// 1) `mount_model` = 动作枢 ride.csf 里挑的 mount-of-action 链，传给 INST 路线；
	/// 2) `mount_fallback` = 形象选输 "ride" shape 出来的备用偙者，该 wardrobe 选菜名子昨方式。
	/// 两条都为空通话 "" 代表该情况沒坐骑渲控。
	/// </summary>
	private void GetOfficialRideShape(
		string indoorRideField,
		string wardrobeRideShape,
		out string mountModel,
		out string mountFallback)
	{
		// Null arguments are treated as empty strings; an empty, non-numeric or zero ride field
		// gives an empty mountModel with the wardrobe shape as fallback.
		var shape = wardrobeRideShape ?? "";
		var field = indoorRideField ?? "";

		if (!string.IsNullOrEmpty(field))
		{
			var itemId = 0;
			if (uint.TryParse(field, out var parsed))
				itemId = (int)parsed;

			if (itemId != 0)
			{
				// For the Chosen actor id the mount comes from the Chosen variant of the lookup;
				// for example, field "12" on that actor calls LU_Active_Mount_Chosen with item 12.
				if (ActorId == ActorStaticRes.ActorId.Chosen)
				{
					mountModel = LU_Active_Mount_Chosen(ActorId, itemId, shape);
					mountFallback = shape;
					return;
				}

				if (itemId != 0)
				{
					mountModel = LU_Active_Mount(ActorId, itemId, shape);
					mountFallback = shape;
					return;
				}
			}
		}

		// 上出的官方化
		mountModel = "";
		mountFallback = shape;
	}

	private bool TryResolveFallbackMountKey(OfficialWardrobeLibrary.Item ride, out string fallbackKey)
	{
		fallbackKey = "";
		// An item without a "ride" action has no fallback key at all.
		if (!HasExplicitActionSupport("ride", ride.ActionChoices))
			return false;

		EnsureOfficialRawManifest();

		// Candidates are tried in the sorted order; the first one that is in the raw manifest for
		// "ride" and whose frames load wins.
		foreach (var candidate in SortRideCandidates(
			ride.GenderHint,
			BuildMountCandidateKeys(ride.Shape, ride.Variant, ride.GenderHint)))
		{
			if (OfficialRawManifest?.Exists(candidate, "ride") != true)
				continue;
			if (!LoadAndOverlayRideFrames(candidate))
				continue;

			fallbackKey = candidate;
			return true;
		}

		return false;
	}

	private bool TryCompleteResolvedRideAppearance()
	{
		var current = UnifiedAppearanceSelectedState.FromLegacy(ActorId, WardrobeJson);
		var root = current.Descriptor.ToRootElement();
		// A missing or non-object Slots property becomes a default JsonElement, which
		// TryGetPositiveWardrobeItemId rejects.
		var slots = root.TryGetProperty("Slots", out var slotsValue) && slotsValue.ValueKind == System.Text.Json.JsonValueKind.Object
			? slotsValue
			: default;
		if (!TryGetPositiveWardrobeItemId(slots, "Ride", out var rideDescriptor)
			|| !OfficialWardrobeLibrary.Instance.TryFind(rideDescriptor, out var ride))
		{
			return false;
		}
		var resolvedRideSlot = current.Descriptor.SelectedPieces.FirstOrDefault(
			piece => piece.Slot == UnifiedAppearanceSlot.Ride
				&& piece.State == UnifiedAppearanceSelectionState.Selected);
		// The Ride slot must be in the Selected state and hold the same item the descriptor named;
		// otherwise nothing is changed.
		if (resolvedRideSlot == null || resolvedRideSlot.Value != ride.Id)
			return false;

		// Uses the first ride action, or "stand" when the item has none, and then lets
		// ResolveSelectableActionKey choose among the actions that have no requirement.
		var desiredPart3 = ride.ActionChoices.Length > 0 ? ride.ActionChoices[0].ActionKey : "stand";
		var ridePart3 = string.IsNullOrWhiteSpace(current.RidePart3Candidate)
			? "stand"
			: current.RidePart3Candidate;
		desiredPart3 = OfficialWardrobeLibrary.ResolveSelectableActionKey(
			ridePart3,
			desiredPart3,
			ride.ActionChoices
				.Where(action => string.IsNullOrWhiteSpace(action.Requirement))
				.Select(action => action.ActionKey));
		var selectedPart3 = current.Part3 ?? "";
		var selectedPart4 = current.Part4 ?? "";
		var ridePart4Override = current.RidePart4KeepOriginalInvalid;
		// A Part3 that is not one of the ride's action keys is replaced by the resolved desired
		// action.
		if (ride.ActionChoices.All(action => !string.Equals(action.ActionKey, selectedPart3, StringComparison.OrdinalIgnoreCase)))
			selectedPart3 = desiredPart3;
		// When this flag is set, Part4 is kept as it was and the StdAction check below is skipped.
		if (ridePart4Override)
		{
			// m34 官方资料：StdAction 无效，此时保原 ride.Part3；idle UI 已在预览阶段发射。
		}
		else if (ride.ActionChoices
			.Where(action => string.Equals(action.ActionKey, selectedPart3, StringComparison.OrdinalIgnoreCase))
			.All(action => !string.Equals(action.StdAction, selectedPart4, StringComparison.OrdinalIgnoreCase)))
		{
			// Part4 becomes the StdAction of the first action whose key equals the chosen Part3.
			selectedPart4 = ride.ActionChoices.First(action =>
				string.Equals(action.ActionKey, selectedPart3, StringComparison.OrdinalIgnoreCase)).StdAction;
		}

		var selectedState = UnifiedAppearanceSelectedState.FromLegacy(
			ActorId,
			current.LegacyWardrobeJson,
			part3: selectedPart3,
			part4: selectedPart4);
		OfficialWardrobe.ApplySelection(selectedState, this);
		var selectedParts = selectedState.Descriptor.ToSelectedParts();
		OfficialWardrobeLibrary.WardrobeAppearanceState finalAppearance = OfficialWardrobe.Resolve(selectedParts, registry: null);
		if (IsPlayerOrChar)
		{
			// The action index is looked up by the keys "BSTAND" and "STAND"; if none is found and
			// actions exist, index 0 is used.
			int actionIndex = FindActionIndexByKeys(finalAppearance.Action, "BSTAND", "STAND");
			if (actionIndex < 0 && finalAppearance.Action.Length > 0)
				actionIndex = 0;
			PlayerAction.MountActorAction(this, actionIndex, (int)finalAppearance.ActionLevel,
							WardrobeActionCategory.Wardrobe, 0, finalAppearance.CurrentActionFrame);

		}
		else
		{
			var actionIndex = FindActionIndexByKeys(finalAppearance.Action, "BSTAND", "STAND");
			if (actionIndex < 0 && finalAppearance.Action.Length > 0)
				actionIndex = 0;

			PlayerAction.MountActorAction(
				this,
				actionIndex,
				(int)finalAppearance.ActionLevel,
				WardrobeActionCategory.Wardrobe,
				0,
				finalAppearance.CurrentActionFrame);
		}

		// The legacy JSON, candidate keys and dye bands are written back before RIDE is broadcast,
		// so listeners read the new values.
		WardrobeJson = current.LegacyWardrobeJson;
		CandidateKeys = finalAppearance.Candidates;
		_dyeBands = finalAppearance.Dye;
		ActionRunner.BroadcastActorEvent(
			GetTree(),
			ActorId,
			WardrobeEvent.RIDE,
			null);
		return true;
	}

	private static bool TryGetPositiveWardrobeItemId(
		System.Text.Json.JsonElement slots,
		string slotName,
		out int itemId)
	{
		// Every check must pass: the slot is an object, schema_id is a string, the slot name
		// parses as a picker slot, and the schema id equals the catalog version.
		itemId = 0;
		if (slots.ValueKind != System.Text.Json.JsonValueKind.Object
			|| !slots.TryGetProperty(slotName, out var slotValue)
			|| slotValue.ValueKind != System.Text.Json.JsonValueKind.Object
			|| !slots.TryGetProperty("schema_id", out var schemaValue)
			|| schemaValue.ValueKind != System.Text.Json.JsonValueKind.String
			|| !System.Enum.TryParse<WardrobePickerSlot>(slotName, out var legacySlot)
			|| !WardrobePickerTypedSelectionRules.TryParseDescriptor(
					schemaValue.GetString() ?? "",
					out var schemaId,
					out _)
			|| schemaId != MigotoPackageWardrobeCatalog.Instance.CatalogVersionId)
		{
			return false;
		}

		// When several selections come back, the last one's ItemId wins; the result is true only
		// if that id is positive.
		foreach (var selection in MigotoPackageWardrobeCatalog.Instance.CreateSelections(legacySlot, slotValue))
		{
			itemId = selection.ItemId;
		}
		return itemId > 0;
	}

	private bool TryCompleteMountJumpAppearance()
	{
		var current = UnifiedAppearanceSelectedState.FromLegacy(ActorId, WardrobeJson);
		if (current.Mount.SelectionState != UnifiedAppearanceSelectionState.Selected
			|| !OfficialWardrobeLibrary.Instance.TryFind(current.Mount.SelectedItemId, out var mount)
			|| mount.ActionChoices.Length == 0)
		{
			return false;
		}

		var firstAction = mount.ActionChoices[0];
		// Negative jump levels are clamped to 0.
		var jumpLevel = Math.Max(0, current.JumpLevel);
		var requestedAction = mount.ActionChoices.FirstOrDefault(
			action => string.Equals(action.ActionKey, current.Part3, StringComparison.OrdinalIgnoreCase)
				&& action.WardrobeLevel == jumpLevel);
		var hasRequestedAction = requestedAction != null;
		// The action is chosen in this order: one matching both Part3 and the jump level, else the
		// first level-2 action, else the first level-1 action, else the first action; for example,
		// with no match and levels [1,2], the level-2 action is used.
		var targetAction = requestedAction
			?? mount.ActionChoices.FirstOrDefault(action => action.WardrobeLevel == 2)
			?? mount.ActionChoices.FirstOrDefault(action => action.WardrobeLevel == 1)
			?? firstAction;
		var targetLevel = hasRequestedAction ? jumpLevel : targetAction.WardrobeLevel;
		var targetPart3 = hasRequestedAction ? current.Part3 ?? "" : targetAction.ActionKey;
		// The current Part4 is kept only if some action with the target key has it as its
		// StdAction; otherwise the target's StdAction is used.
		var stdAction = mount.ActionChoices.Any(action => string.Equals(
				action.ActionKey,
				targetAction.ActionKey,
				StringComparison.OrdinalIgnoreCase)
			&& string.Equals(
				action.StdAction,
				current.Part4,
				StringComparison.OrdinalIgnoreCase))
			? current.Part4
			: targetAction.StdAction;
		var targetState = UnifiedAppearanceSelectedState.FromLegacy(
			ActorId,
			current.LegacyWardrobeJson,
			part1: targetLevel.ToString(CultureInfo.InvariantCulture),
			part3: targetPart3,
			part4: stdAction);
		OfficialWardrobe.ApplySelection(targetState, this);
		// FindIndex returns -1 when no action key matches, and Math.Max turns that into index 0.
		var actionIndex = Math.Max(
			0,
			Array.FindIndex(
				OfficialWardrobe.Resolve(targetState.Descriptor.ToSelectedParts()).Action,
				action => string.Equals(action.ActionKey, targetAction.ActionKey, StringComparison.OrdinalIgnoreCase)));
		// The action frame is reset to 0 to match the frame passed to MountActorAction below.
		var finalAppearance = OfficialWardrobe.ResetActionFrame(targetState, 0);
		WardrobeJson = current.LegacyWardrobeJson;
		CandidateKeys = finalAppearance.Candidates;
		_dyeBands = finalAppearance.Dye;
		PlayerAction.MountActorAction(
			this,
			actionIndex,
			(int)finalAppearance.ActionLevel,
			WardrobeActionCategory.Wardrobe,
			0,
			0);
		ActionRunner.BroadcastActorEvent(
			GetTree()!,
			ActorId,
			WardrobeEvent.WARDROBE,
			null);
		return true;
	}




	/// <summary>
	/// Returns null for a blank key, a missing manifest or root, an empty URL or a missing file;
	/// otherwise it returns a stream the caller must dispose.
	/// </summary>
	private static System.IO.Stream? ResolveLocalRidePackageStream(string objectKey, string actionKey)
	{
		if (string.IsNullOrWhiteSpace(objectKey))
			return null;

		EnsureOfficialRawManifest();
		if (OfficialRawManifest == null || OfficialRawRoot.Length == 0)
			return null;

		string basicUrl = OfficialRawManifest.ResolveObjectUrl(objectKey, actionKey);
		if (string.IsNullOrEmpty(basicUrl))
			return null;

		// Manifest URLs use forward slashes; they are converted to the platform separator before
		// being joined under the raw root.
		string localRealPath = Path.Combine(OfficialRawRoot, basicUrl.Replace('/', Path.DirectorySeparatorChar));
		if (!File.Exists(localRealPath))
			return null;

		var coverageRegistry = GD.Load<OfficialWardrobeCoverageRegistry>(
			"res://client/data/OfficialWardrobeCoverage.tres");
		if (coverageRegistry != null
			&& OfficialWardrobeLocalWav.Ensure(OfficialRawRoot, basicUrl, coverageRegistry, out _))
		{
			// When the coverage check passes and rewriting gives bytes, those bytes are returned
			// as a read-only memory stream instead of the file itself.
			var rewrittenSpr = ModelRelationGenTor.RewritePackageSpr(OfficialRawManifest, basicUrl, localRealPath);
			if (rewrittenSpr.Length > 0)
				return new System.IO.MemoryStream(rewrittenSpr, writable: false);
		}

		try
		{
			// The file is opened read-only while allowing others to read, write or delete it, so
			// the open does not conflict with other handles.
			return System.IO.File.Open(
				localRealPath,
				System.IO.FileMode.Open,
				System.IO.FileAccess.Read,
				System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
		}
		catch (Exception ex)
		{
			// Any open failure is logged with the exception type and message and turned into a
			// null result.
			GD.PushWarning(
				$"[Lordemex] failed to open mount package '{objectKey}': {localRealPath}; reason: {ex.GetType().Name}: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// 使用阻塞网格计算逐格路径。
	/// 目标格或起点格若被 solid 挡住会自动吸附到最近 walkable 格，避免走格撞墙；找不到可走格时返回 null。
	/// </summary>
	private Godot.Vector2[]? BuildPath(Godot.Vector2I endCell)
	{
		// No grid attached means there is no path; the start cell comes from _exactPosition, not
		// from Position.
		if (_astarGrid == null)
			return null;

		var startCell = WorldToGrid(_exactPosition);
		var targetCell = endCell;
		var adjustedEnd = false;
		// A solid target cell is moved to a walkable cell nearby; if none is found, the whole path
		// request fails.
		if (_astarGrid.IsPointSolid(targetCell))
		{
			var walkable = FindNearestWalkable(targetCell);
			if (walkable.HasValue)
			{
				targetCell = walkable.Value;
				endCell = targetCell;
				adjustedEnd = true;
			}
			else
			{
				return null;
			}
		}

		// A solid start cell is moved the same way, so an actor standing inside a blocked cell can
		// still get a path.
		if (_astarGrid.IsPointSolid(startCell))
		{
			var walkable = FindNearestWalkable(startCell);
			if (walkable.HasValue)
				startCell = walkable.Value;
			else
				return null;
		}

		return _astarGrid.GetPointPath(startCell, targetCell);
	}

	/// <summary>m1.21 接入：停止移动、清空阻塞格。对应 ScActorObject::ReSetMoveInfo。</summary>
	public new void Hide()
	{
		// Hides the node, drops its event subscriptions and clears its path, without going through
		// the idle animation.
		Visible = false;
		var v = Lordemex.Client.Scripts.Movie.MovieUiFacade.Eventor;
		v?.UnsubscribeByOwner(this);
		IsMoving = false;
		_remainingPath = Array.Empty<Godot.Vector2>();
	}

	/// <summary>编辑所用指令的固定视线方向。</summary>
	public void FaceTowardsWorld(Godot.Vector2 target)
	{
		// A target equal to the current position leaves the facing unchanged.
		if (target == Position)
		{
			return;
		}

		var delta = target - Position;
		// Godot's Y axis points down, so 90 degrees means facing down; for example, delta (10,10)
		// gives 45 degrees and dir8 1, and delta (-10,0) gives 180 and dir8 4.
		var angle = Mathf.RadToDeg(Mathf.Atan2(delta.Y, delta.X));

		if (angle < 0)
		{
			angle += 360;
		}

		var dir8 = (int)Mathf.Floor(angle / 45f);
		// After adding 360 to negatives the angle stays below 360, so dir8 is already within 0 to
		// 7 before the modulo.
		dir8 = dir8 % 8;

		SetDirectionOfficial(ToOfficialDirection(ActorView.NormalizeMacroMoveDirection(dir8)));
	}

	public void QueueComponentVersion(UnifiedAppearanceComponentVersion? version)
	{
		// Stored every time; a refresh starts only when the version has a skin and the actor
		// already has an appearance.
		_latestComponentVersion = version;
		// 语义：当前版本就地应用，覆盖
		// ApplySlotMappingFromJson / Evaluator.Apply* 写在 wardrobeJson 上的影响。
		if (version?.Skin != null && HasAppearance)
			RefreshComponentAppearanceAsync();
	}

	public void Destroy_Compat() => Destroy();

	public void ClearBubbles()
	{
		// Hero bubbles belong to the shared speech manager; the other actors' bubbles are children
		// of their body root.
		if (IsHero)
		{
			PlayerSpeech_Manager.ClearHeroBubbles();
			return;
		}

		if (_bodyRoot == null)
		{
			return;
		}

		// Matching children are collected first and freed afterwards, so the child list is not
		// changed while it is being looped over.
		var toRemove = new System.Collections.Generic.List<Node>();
		foreach (var child in _bodyRoot.GetChildren())
		{
			if (string.Equals(child.Name.ToString(), "MovieBubble", StringComparison.Ordinal))
			{
				toRemove.Add(child);
			}
		}

		foreach (var node in toRemove)
		{
			node.QueueFree();
		}
	}

	/// <summary>
	/// 官方气泡锚点需要把道路头顶测算坐标。这个偏移只影响气泡计算，不改变
	/// 角色本体、标题文本锚点或阴影位置。
	/// </summary>
	public float GetBubbleHeadTopOffsetY()
	{
		// The anchor is the name label's offset plus position; when the name text is empty, the
		// title label is used instead.
		var anchor = _nameLabel!.OffsetTop + _nameLabel.Position.Y;
		if (string.IsNullOrEmpty(_nameLabel?.Text))
		{
			anchor = _titleLabel!.OffsetTop + _titleLabel.Position.Y;
		}

		return anchor;
	}

	#region Recolor

	/// <summary>
	/// 拆分官方服饰 token：<c>KSuit_indoorer</c>、<c>Man_Steal</c> 这类 token 的 suit 组件
	/// 是合成原始字符串。拆出后者可以确保现阶段写在同一 BlockContainer manifest 中、官方本不广泛使用的角色通过搜索回落其他领域的服饰资源。
	/// </summary>
	private static System.Collections.Generic.List<string> SplitWardrobePart(System.Collections.Generic.List<string>? list)
	{
		// A null list gives a new empty list and an empty list is returned as is; otherwise each
		// entry is kept and its split parts are added after it.
		if (list == null || list.Count == 0) return list ?? new();
		var result = new List<string>(list.Count + 4);
		foreach (var entry in list)
		{
			result.Add(entry);
			if (string.IsNullOrEmpty(entry)) continue;
			// The greedy first group splits at the last underscore; for example,
			// "kid_stand_00_KSuit_awushi" gives head "kid_stand_00_KSuit" and tail "awushi".
			var m = SuitRegex.Match(entry);
			if (!m.Success) continue;
			var head = m.Groups[1].Value;
			var tail = m.Groups[2].Value;
			// 拆出 `KSuit`/`Steal` 子 token；值全大写 (2+) 或首字母大写 (1 字母分化行为时代) 章方通过
			// 长度二分判再放进。C++ 真实资源如 "_Steal2_KSuit_indoorer_70" 不被拆出作塞疑误匹配散置队列。
			// C#：扩展原始 token 集合，覆盖 yooh.cfg 里「引号前靿字段』各风格后缀。
			//
			// 原冰度：把 lya.spclib 条件载入 block 行 idx 88-89 (_SKIRT_1_IDX / _SKIRT_2_IDX) 与 block 行 idx 62-87
			// 导流字段统计为 ""，触发本函数对 "_Pant01" 字串的拆分重大公式裤、平克裤等工厂皮肤ate渲倉测量。
			if (tail.Length >= 2 && tail.All(char.IsUpper)) result.Add(tail);
			if (tail.Length == 1
				&& (char.IsUpper(tail[0])
					|| string.Equals(tail, "Pant01", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(tail, "Skirt02", StringComparison.OrdinalIgnoreCase)))
				result.Add(tail);
			if (!string.IsNullOrEmpty(head)) result.Add(head);
			// 同步在"响应语"配置过判冰度化推进阿恒意思子调方只有一层拆为幼秋先後间遍度。
		}
		return result;
	}



	private void ReloadVisualsAfterDyeChange()
	{
		if (_bodyRoot == null) return;
		// Clears the material on every AnimatedSprite2D under the body root, including a grey
		// material that ApplyGreyVisual had set.
		foreach (AnimatedSprite2D sprite in _bodyRoot.FindChildren("*", "AnimatedSprite2D", true, false))
		{
			sprite.Material = null;
		}
	}

	#endregion

	public void ApplyXuanKaVisual(string key)
	{
		// An empty key clears the xuanka visual in the background and starts no load.
		if (string.IsNullOrEmpty(key))
		{
			_ = ClearXuanKaVisualLoadedAsync();
			return;
		}

		// The same key with a live sprite is kept as is, so no second load starts.
		if (string.Equals(_xuanKaAssetKey, key, StringComparison.Ordinal) && _xuanKaSprite != null && IsInstanceValid(_xuanKaSprite))
			return;

		// The load version is incremented and the new value is passed to the background load.
		_xuanKaLoadVersion++;
		int version = _xuanKaLoadVersion;
		Godot.GD.Print(
			$"[MovieActor] M10.2 load xuanka async id={key}, actor={ActorId}, version={version}");
		_ = LoadXuanKaVisualAsync(key, version);
	}

	/// <summary>按提交层优先级选一个可用的 shaps key。</summary>
	private string ResolveOfficialRideShape(string shape)
	{
		// 坐骑 id 解析
		var resolved = LU_Active_Mount(0, 0, shape);
		// Tried in order: the resolved active mount, then fallback+"_0", then a shape ending in
		// "_digit" with the underscore removed, then shape+"_4"; an empty string means nothing
		// matched.
		GetOfficialRideShape("", shape, out _, out var fallback);
		if (!string.IsNullOrEmpty(resolved)
			&& OfficialRawManifest?.Exists(resolved, expectPreviewImage: true) == true)
			return resolved;
		// 优先：道具 indoor.ride (游戏内当前实际跑乘) → fallback 用传入参数。
		if (OfficialRawManifest?.Exists(fallback + "_0", expectPreviewImage: true) == true) return fallback + "_0";
		// 次选：若 shape 本身（如 13_xxx）自带方向编码, 骑乘主体依骑姿
		var m = System.Text.RegularExpressions.Regex.Match(shape, @"^(.*)_(\d)$");
		if (m.Success)
		{
			return m.Groups[1].Value + m.Groups[2].Value;
		}
		// 最后兜底：骑马硬 4 (技术上实际方向与 0 等价，但字段语义为骑马优先)
		var horse = shape + "_4";
		if (OfficialRawManifest?.Exists(horse, expectPreviewImage: true) == true) return horse;

		return string.Empty;
	}

	private void ApplyPendingMoveEndDirection()
	{
		// Applies the stored direction only while a move-end direction is pending and
		// DirectionVersion has moved past the pending version.
		if (!_pendingMoveEndIsPlayerOrChar || DirectionVersion == _pendingMoveEndDirectionVersion)
			return;
		SetDirectionOfficial(_currentDir);
	}

	/// <summary>
	/// calculateMove 将 core 向量借助镑詹斣断前画方向，使用官方三级化方向枚举
	/// （只有斜方向、上、下、左、右，没有"世右"这类双轴组合）。
	/// C++ ObjectMove = MacroMove CalculateMove，设置 ScObject 上下左右、右下、右上、左上、左下。
	/// </summary>
	#region Direction
	public void SetDirectionOfficial(int dir4) => SetDirection(dir4);

	/// <summary>
	/// 矿矿矿基本方向切换，同一 8 方向值序与直接跑官方。545-552 度非饰藏还落在本端方向裙默认。
	/// </summary>
	public void SetFacingDir8(int dir8)
	{
		// With no move end pending, the direction applies at once; otherwise it is stored in
		// _currentDir and DirectionVersion increments, wrapping on overflow, for
		// ApplyPendingMoveEndDirection to apply later.
		var canonical = ActorView.NormalizeMacroMoveDirection(dir8);
		var dirOrder = ToOfficialDirection(canonical);
		if (!_pendingMoveEndIsPlayerOrChar)
		{
			SetDirectionOfficial(dirOrder);
			return;
		}

		_currentDir = dirOrder;
		DirectionVersion = unchecked(DirectionVersion + 1);
	}

	#endregion

	public void PlayEmote(string emote)
	{
		if (this == null || !IsInstanceValid(this))
		{
			Godot.GD.PushWarning($"[MovieActorNode] PlayEmote(\"{emote}\") on freed node (actor {ActorId}).");
			return;
		}

		// A null emote is stored as an empty string and takes the default case.
		LastEmote = emote ?? string.Empty;
		// Matching is trimmed and case-insensitive: "shy" gives 3, "cry", "crying" or "bc" give 1,
		// "upset" gives 2, and any other name keeps a non-zero attr or sets 3 when it is 0.
		switch ((emote ?? "").Trim().ToLowerInvariant())
		{
			case "shy":
				LastEmoteAttr = 3;
				break;
			case "cry":
			case "crying":
			case "bc":
				LastEmoteAttr = 1;
				break;
			case "upset":
				LastEmoteAttr = 2;
				break;
			default:
				// Shared EMOTE context consumer. Direct CALL:EMOTE already sets attr before invoking PlayEmote.
				if (LastEmoteAttr == 0)
					LastEmoteAttr = 3; // reference SC.UNLOT -> attr=3 (act1.frames emote path)
				break;

		}
	}

	public void Step_Compat(float delta) => Step(delta);

	public bool StepMovementPhysics_Compat(float delta) => StepMovementPhysics(delta);

	public void StepAlphaPhysics_Compat(float delta) => StepAlphaPhysics(delta);

	/// <summary>
	/// Returns -1 when the level has no official slot attr.
	/// </summary>
	public int GetOfficialEmoteSlotAttr(OfficialEmoteLevel level) => TryGetOfficialEmoteSlotAttr(level, out var att) ? att : -1;

	public void StepGreyPhysics_Compat(float delta) => StepGreyPhysics(delta);

	public void StepFlyPhysics_Compat(float delta) => StepFlyPhysics(delta);

}
