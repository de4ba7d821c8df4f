/*
 * Assembles the first game scene asynchronously. It finds the fixed world nodes under the game
 * root and creates the party leader and platform session. It then loads the map, navigation, spawn
 * point, camera, mask and scene entities, and reports map entry before raising MapReady. After
 * every await it re-checks the switch preflight gate and, for online starts, an epoch, session and
 * connection snapshot taken at entry, so a reload, logout or reconnect during assembly abandons
 * the run without committing. Online starts need a tile manifest and a confirmed entry report; a
 * report overtaken by a same-connection teleport leaves MapReady pending for the teleport drain.
 */
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Enums;
using System.Threading;
using System.Threading.Tasks;
using System;

/// <summary>
/// 场景管理器 - 负责地图加载和队伍初始化
/// 监听网络 EnterMap 响应，控制从当前场景切换到目标场景
/// </summary>
public partial class SceneManager : Node
{
	// ==============
	// ------引用------
	// ==============

	/// <summary>接入壳：游戏根节点，内含开局不可删除的 MapParser / MaskLayer 等；切场时不再从全树删除。</summary>
	public static Node GetGameRoot() =>
		Main.Instance?.GetNodeOrNull("Main/GameSubViewport/GameAppRoot")
			?? (Engine.GetMainLoop() is SceneTree t ? t.Root.GetNodeOrNull("GameAppRoot")
			: null);

	// ---------------------------节点引用-----------------------------

	/// <summary>地图解析器</summary>
	private MapParser _mapParser;

	/// <summary>地图环境特效管理器</summary>
	private MapEnvironmentEffectManager _mapEnvironmentFx;

	/// <summary>Y排序层</summary>
	private Node2D _ySort;

	/// <summary>阴影层</summary>
	private Node2D _shadowLayer;

	/// <summary>玩家视角的位面山体遮挡：Player 顺位后渲染山体实图 + 地砖半透明 tile 山体</summary>
	private MapMask _mapMask;

	/// <summary>淡入淡出遮罩</summary>
	private ColorRect _fadeRect;

	/// <summary>传送触发器（主角子节点，场景构建时挂）</summary>
	private TeleportTrigger _teleportTrigger;

	/// <summary>跟随相机</summary>
	private FollowCamera _camera;

	/// <summary>队伍领队</summary>
	private PartyLeader _partyLeader;

	/// <summary>
	/// Created and added as a child in ReadyAsync, configured with the leader, parser, mask, Y-sort
	/// layer and ApplyMoveReport, then bound to the current scene id.
	/// </summary>
	private OfficialMapPlatformSession _platformSession;

	// --------------------------场景相关--------------------------

	/// <summary>是否已应用出生点</summary>
	private bool _isSpawnPositionApplied = false;

	/// <summary>是否有初始页场景资源已经装配，等待 YAML 世界成功 / 本机失败提交。</summary>
	private bool _pendingInitialWorldSceneReady;

	/// <summary>当前地图在选包动画接管前准备完成。</summary>
	public bool IsMapReady { get; private set; }
	/// <summary>
	/// Set true once the leader, camera binding and platform session exist, which is before the
	/// manifest wait and map load, so it does not mean the map is loaded.
	/// </summary>
	public bool IsSceneObjectsInitialized { get; private set; } = false;

	/// <summary>号主最后一次存储确认地图允许的逻辑层；body.y 仅是渲染 s。</summary>
	public int CurrentNavLayer { get; private set; } = 0;



	#region 生命周期方法



	/// <summary>
	/// Every early return leaves IsMapReady false and skips emitting MapReady; ct together with
	/// _sceneLoadEpoch decides whether this run is still the current assembly.
	/// </summary>
	private async Task ReadyAsync(CancellationToken ct)
	{
		Godot.RenderingServer.SetDefaultClearColor(MapRender.Tools.ClassicColorRules.BLACK);

		// InitStillCurrent compares against this value, so if a later load changes
		// _sceneLoadEpoch, this run stops at its next check.
		ulong initEpoch = _sceneLoadEpoch;
		// 顺位账本以“本次场景装配开始时”的水位为基线；初始 EnterMap 只有不早于这里的传送顺位才能应用或转交。
		long initAuthorityOrderSeq = AuthorityMoveOrder.PeekCurrentSeq();
		// 网络/声明层会话代次快照：装配期间若会话（登出/非顶号重登）或底层连接（掉线重连）
		// 被代换，IsOpen 仍可能因新连接重新建立而为真，但所有新 Handler 已收不到旧图 EnterMap。
		// 必须以此确认：否则 EnsureCurrentMapManifestAsync 换下新会话清单后，会用该会话代次
		// 上报属于「旧场景」的进图确认并伪用新代次提交 MapReady。
		var initSessionSnap = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();

		// Online means the store reports a login or the session snapshot carries a token. Offline
		// fallback applies only when neither holds and there is a skip-login argument or no
		// network autoload.
		bool initCli = ClientStore.Instance?.IsLoggedIn == true || initSessionSnap.HasToken;
		bool initAllowOfflineFallback = !initCli
			&& (HasSkipLoginCmdArg() || NetworkAutoload.Instance == null);

		// 底层逐连接代次快照（连后首图约定的底层实现）。本地测试首图允许完全离线，语义固定不变。
		// 登录成功后的初始 EnterMap 清单缺失/进图未确认必须强制重连。
		long initConnGen = initAllowOfflineFallback
			? 0L
			: NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;

		// These predicates are re-evaluated after awaits. A captured connection generation of zero
		// (always the case offline) skips the connection comparison and checks only the session
		// snapshot.
		bool InitStillCurrent() => !ct.IsCancellationRequested && _sceneLoadEpoch == initEpoch;
		bool SessionStillCurrent() =>
			DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot().Equals(initSessionSnap)
			&& (initConnGen <= 0 || NetworkAutoload.Instance?.ClientConnectionGen == initConnGen);

		// Start time for the scene_enter_ms figure logged after commit.
		ulong initSceneStartMs = Godot.Time.GetTicksMsec();
		GameLog.D($"[SceneManager] v0.0.73 · _Ready · ClientStore.Instance={(ClientStore.Instance == null ? "NULL" : "OK")} · IsLoggedIn={ClientStore.Instance?.IsLoggedIn} · Characters.Count={ClientStore.Instance?.Characters?.Count ?? -1}");
		ApplyPlayerSession();

		// 加载界面作为世界子节点常驻
		var loadingOverlay = new LoadingOverlay();
		// The overlay goes on the root window rather than under this node, so it is independent of
		// this node's subtree.
		GetTree().Root.AddChild(loadingOverlay);

		// 初始化 HUD（先于地图，必须在第一帧前完成）
		UIManager.Instance?.InitializeHUD();

		// Yields one frame so the HUD setup lands first. A false result from the gate means this
		// run is stale, and it returns without side effects.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
		// 登录后会把 Main3D 白色底图替换为 3D 页。即使网络 EnterMap 早于该按钮到达，
		// 初始场景也必须等用户打开对应的已载入 3D 页后，才允许升级到同一顶号代次 MapReady。
		StorageData.HookClientStoreSignals();

		SceneTree tree = GetTree();
		Window window = tree.Root;

		// 获取场景中的关键节点
		Node gameRoot = GetGameRoot();
		// If the game root is missing, every lookup stays null and later steps skip on their null
		// checks.
		_mapParser = gameRoot?.GetNodeOrNull<MapParser>("MapParser");
		_mapEnvironmentFx = gameRoot?.GetNodeOrNull<MapEnvironmentEffectManager>("MapEnvironmentEffectManager");
		_ySort = gameRoot?.GetNodeOrNull<Node2D>("YSortLayer");
		_shadowLayer = gameRoot?.GetNodeOrNull<Node2D>("ShadowLayer");

		// 山体遮挡层：MapMask 实图 / 玩家透视 tile
		_mapMask = gameRoot?.GetNodeOrNull<MapMask>("MaskLayer/MapMask");

		// 淡入淡出遮罩
		_fadeRect = window.GetNodeOrNull<ColorRect>("Main/FadeLayer/FadeRect");
		// 传送触发器挂在主角子节点上（与 Player 同世代创建、同世代销毁）
		_teleportTrigger = gameRoot?.GetNodeOrNull<TeleportTrigger>("YSortLayer/Player/TeleportTrigger");

		// 跟随相机
		_camera = gameRoot?.GetNodeOrNull<FollowCamera>("FollowCamera");
		EnsureMovieTheaterHost();

		// 先创建玩家和相机（开局队伍不依赖 MapManager 的旧内存图）
		AddChild(new Hj2MapDrawOrder { Name = "Hj2MapDrawOrder" });

		GameLog.D($"[HJ2·遮挡] 挂载 · 遮罩排序原点=底边-{26} 遮罩alpha={(byte)153} 分身alpha={0.49803922f:F3} 分身z={5}");
		UIManager.Instance?.SyncGameViewport();

		// The leader joins the Y-sort layer so it depth-sorts with world nodes; if that layer is
		// null, the leader stays unparented.
		_partyLeader = new PartyLeader
		{
			Speed = NavTuning.WalkPxPerSec,
		};
		_ySort?.AddChild(_partyLeader);

		if (_camera != null)
		{
			_camera.SetLeader(_partyLeader);
		}

		_platformSession = new OfficialMapPlatformSession { Name = nameof(OfficialMapPlatformSession) };
		AddChild(_platformSession);
		// Configure runs before BindScene so the session already holds its collaborators when the
		// scene id arrives.
		_platformSession.Configure(_partyLeader, _mapParser, _mapMask, _ySort, ApplyMoveReport);
		_platformSession.BindScene(CurrentSceneId);

		// Resets per-assembly flags before any early return can leave stale values from an earlier
		// run.
		_isSpawnPositionApplied = false;
		_pendingInitialWorldSceneReady = false;
		IsSceneObjectsInitialized = true;
		// 弹窗/战斗等切换守卫结束时队列常已满，但尚无先导信号；必须显式进入排空链。
		// 逐连接代次：有任一未被本次首图吸收且仍属当前连接的非换图传送，或待重放的裁决型 MapUnknown
		// → 先导进图 EnterMap 只会被底层连接代次门禁直接丢弃，真正的同图快路径和未知场景修复都跑不动，
		// 移交者已清队列会一直等。
		if (_pendingTeleports.Count > 0 && !_drainingTeleports && !IsInBattle
			&& !_battleTransitioning && !_isSwitching && !_drainingReconnectPose)
		{
			// A queued entry is skipped only when it is a same-scene teleport on the current
			// connection (or either generation is zero) and has not been superseded. Any other
			// entry, including a null one, forces a drain. For example, current generation 5 and
			// an entry of generation 4 set needDrain.
			bool needDrain = false;
			long curConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
			foreach (var pq in _pendingTeleports)
			{
				if (pq?.Dto != null && pq.Dto.ReloadScene == false
					&& (curConnGen <= 0 || pq.ConnectionGen <= 0 || pq.ConnectionGen == curConnGen)
					&& !AuthorityMoveOrder.IsSupersededByAppliedSameGen(pq.ConnectionGen, pq.AuthorityOrderSeq))
					continue;
				needDrain = true;
				break;
			}
			if (needDrain)
				Callable.From(() =>
				{
					// Re-checked at deferred time, because drain, battle or switch state may
					// change between scheduling and execution.
					if (!CanBeginDeferredTeleportDrain()) return;
					EmitSignal(SignalName.TeleportRequested, "__init_pending_drain__");
				}).CallDeferred();
		}

		// 等待全局切换门禁放行（包括 CEC 前置解锁）
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;

		var mapDataPath = AssetPaths.ClientAsset($"maps/{CurrentSceneId}.map");
		_loadStageTick = Godot.Time.GetTicksMsec();
		if (!initAllowOfflineFallback)
		{
			// 底层逐连接代次前置门：
			// 本次装配能用的一切服务端数据・资源（进图上报、首图清单、NPC、Party 条幅、传送清单门控）
			// 都经底层连接代次校正；连接被换则本次装配的数据是无主的幽灵连接数据，直接放弃，
			// 绝不提交（不发 ClientMapReady）。
			if (!SessionStillCurrent())
			{
				// The connection was replaced before any server data was used, so the run stops
				// without reporting entry or committing.
				GameLog.W($"[SceneManager] 首图在线初始化前会话/连接已失效 · scene={CurrentSceneId}，中止首图提交");
				return;
			}

			// 首图清单是硬依赖：
			//   第 0 次：直接刷新当前会话清单。
			//   后续：若刷新没成，分别等待 200ms / 500ms 后重试。
			//   链尽前玩家被装图幕布阻塞，不会走进 NPC 点击。
			int[] waitMs = { 200, 500 };
			// Runs attempts 0, 1 and 2. Attempt 0 fetches at once, attempt 1 waits 200 ms and
			// attempt 2 waits 500 ms, giving at most three fetches. The loop exits early once the
			// manifest exists.
			for (int attempt = 0; attempt <= waitMs.Length; attempt++)
			{
				if (ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) != null) break;
				if (!InitStillCurrent() || !SessionStillCurrent()) return;
				var nc = NetworkAutoload.Instance;
				// Break rather than return, so the check after the loop reports the missing
				// manifest and may force a reconnect.
				if (nc == null || !nc.IsOpen || ClientStore.Instance == null) break;
				if (attempt > 0)
				{
					try
					{
						// A cancellation during the wait ends the run quietly, with no log or
						// reconnect.
						await Task.Delay(waitMs[attempt - 1], ct);
					}
					catch (OperationCanceledException)
					{
						return;
					}
					if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
					if (!SessionStillCurrent()) return;
				}
				// Passes a fresh snapshot, the live connection generation and a staleness
				// predicate, so the fetch can stop once this run is no longer current.
				await ClientStore.Instance.EnsureCurrentMapManifestAsync(
					DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot(), nc.ClientConnectionGen,
					ct, () => InitStillCurrent() && SessionStillCurrent());
				if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
			}

			if (!InitStillCurrent() || !SessionStillCurrent() || ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) == null)
			{
				GameLog.E($"[SceneManager] 首图在线清单缺失或会话失效 · scene={CurrentSceneId} manifestReady={ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) != null}，拒绝提交 MapReady");
				// A reconnect is forced only while this run is current and the captured connection
				// is still the live one, so a newer connection is never torn down for this
				// failure.
				if (InitStillCurrent() && initConnGen > 0)
				{
					var nc = NetworkAutoload.Instance;
					if (nc != null && nc.IsOpen && nc.ClientConnectionGen == initConnGen)
						nc.ForceReconnectDesyncedSession(initConnGen, "init_manifest_missing");
				}
				return;
			}
		}
		else if (ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) == null)
		{
			// Offline fallback tries one manifest fetch only if a connection happens to be open,
			// and continues whether or not it succeeds.
			var nc = NetworkAutoload.Instance;
			if (nc != null && nc.IsOpen)
				await ClientStore.Instance.EnsureCurrentMapManifestAsync(
					DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot(), nc.ClientConnectionGen,
					ct, InitStillCurrent);
		}

		// Map/Y-Sort/Mask 原子装配。调用处已在首帧后等待一帧，避免前方协程把地图装图尖峰
		// 压到 CEC 握手窗口；这里不做额外 delay，以免首图进图慢。
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
		// Map data loads here, after the manifest gate, and the navigation layer is bound next,
		// before the spawn position and leader grid use it.
		_mapParser?.LoadMap(mapDataPath);
		// 先绑上当前图的导航层，再创建主角：
		// * 修复「创建始末跳两格」：Party 工厂发档案态初始目标时必须
		//   拿到真实的逻辑层，否则档案态瞬长 = 深度 × TAP · NavTuning，
		//   退化为渲染层伪档案态距离 = y 差 × 2(保底 64× 3(保底 1) 68px 起）。
		// * 与 EnterMap 上报支持多个 nav_layers 的最终确认。带登录会话的再进装配若已知真实层级，
		// 必须同步绑定，不能闲置到 ServerBypassNav 兜底分支；离线层发生变化时压队档。
		_mapParser?.ApplyNavigationLayer(CurrentSceneId, CurrentNavLayer);

		// Each stage yields a frame and re-checks the gate, so a switch that starts mid-assembly
		// stops the run between stages.
		await YieldLoadFrame("地图头/底图");
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;

		// 设置出生点位置（和现有的一样）
		SetSpawnPosition(CurrentSceneId);

		// 设置寻路网格（和现有的一样）
		if (_mapParser?.AstarGrid != null)
		{
			// The leader gets a pathfinding grid only when the parser built one; otherwise it
			// keeps whatever grid it had.
			_partyLeader.SetAStarGrid(
				_mapParser.AstarGrid,
				_mapParser.GridRegion);
		}
		EnsurePartyAndHooksInitialized();

		// 相机属于世界装配的一部分：先绑定主角、用地图尺寸夹紧并直接贴齐出生点。
		// 它必须排在 Capability 报名之前；否则 Main 闸会拒绝主角/AStar 已就绪的场景。
		// 先锚 `0/0` 再穿过该初始位图块，会把开局可见地表、彩条和玩家头像造成几帧黑屏。
		if (_camera != null)
		{
			// Rebinds the leader after the spawn position is applied, clamps the camera to the map
			// size, then snaps it to the spawn point rather than panning from the origin.
			_camera.SetLeader(_partyLeader);
			if (_mapParser != null)
			{
				_camera.SetMapSize(_mapParser.MapSize);
			}

			_camera.SnapTo(_partyLeader.GlobalPosition);
		}

		// EnterMap 可能已经在远端存储的另一槽位收集了本图随机宝箱。
		// 必须在主角与当前相机追踪源存在后、游戏逻辑开始前再做一次资源闸复扫。
		// 场景方案明确：主角存活就继续原地扫描；失败不伪造成功，也不中断已进入体验。
		if (_mapParser != null && _partyLeader != null)
		{
			// 开局初始地图块必须在地图可见之前同步建立；Update 常在它已显示很久后才补到
			// 主角周围，形成“地图完成、主角仍等地面提交”的可见延迟。
			_camera?.ForceUpdateScroll();
			// The initial blocks around the spawn point load synchronously, and the update then
			// settles the loaded set for that same position.
			_mapParser.LoadInitialBlocks(_partyLeader.GlobalPosition);
			_mapParser.UpdateLoadedBlocks(_partyLeader.GlobalPosition);
		}
		await YieldLoadFrame("出生点图块");
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;

		// 配置 MapMask 的 Y-Sort 与 mask，让位面、山体与玩家主角的渲染层级按等抬高象网格逻辑点 y 动态计算
		if (_mapMask != null)
		{
			// The mask needs the Y-sort layer and parser before it loads, and it loads around the
			// leader's position.
			_mapMask.SetYSortLayer(_ySort, _mapParser);
			// 传送落点是主角底部锚点；只在主角上方视口读取，避免整层常驻 1425 高。
			_mapMask.LoadMap(mapDataPath, _partyLeader?.GlobalPosition);
		}

		await YieldLoadFrame("遮罩层");
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
		// 同步世界原子层必须先于任何远程角色进入可见树。
		// SceneState / PlotState 会连同但不限于“地图已同步”一起驱动找宝任务。
		_sceneTransitionGeneration++;
		// Runs after the transition generation is incremented, so the entities bound here belong
		// to the new generation.
		BindSceneEntities(CurrentSceneId);
		// 报名成功后的远程队伍头像水位引导远程实体出现。
		// 本次进图若在预提交窗口内被同连接更高顺位或在途顺位的传送超越（传送者改图单号），
		// 服务端重报被顺位账本忽略 → suppressPresence 仍为真，立即判假并消费新顺位水位保证重报可被放行；
		// 已被替代（传送将装本图）则跳过清队列，传送者照常排空收口；仍未进入本图才告警等重建层兜底
		bool initReportSuperseded = false;
		// The callback records whether a same-connection teleport overtook this report. A false
		// result with that flag set means a teleport took over; a false result without it means
		// the confirmation failed.
		bool canCommit = await ReportEnterMapForMingleiAsync(
			false,
			ct,
			() => CanCommitSceneReady(),
			initAuthorityOrderSeq,
			!initAllowOfflineFallback,
			(s) => initReportSuperseded = s);
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
		if (!initAllowOfflineFallback)
		{
			// Re-checked after the report's awaits, since the session or manifest may have been
			// replaced while it was in flight.
			if (!SessionStillCurrent() || ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) == null)
			{
				GameLog.W($"[SceneManager] 首图进图确认后会话/清单失效 · scene={CurrentSceneId}，中止首图提交");
				return;
			}
			// 连接代次前置门已挡「换连接」；这里补「同会话进行中的改图（HandleClientSwitchMap / ProcessTeleportRemapLocked）」：
			// 同图改图 WaitWhileSwitchPreflight 故意放行不清队列、在途进图确认可能被改图覆盖成 false
			// → canCommit 伪假；原实现不再强行提交 = 玩家干等到下一次切图。
			// 改图因果同步到位后，顶号前位置由服务端程序化改图读模型补一次并吸收。
			// 任一条传送是换图请求、同图处理后仍在本连接排队待换图目标待扫描，
			// 改图显然作废 → 绝不提交，等传送接管。
			// 不再要求“服务器 >=100ms 后确实发出正式可见易位”：Player 创建前已经可以发送
			// 进图确认完成的 mapId/charId/nickname，主画前的本地掩护不能反过来阻断可见性。
			if (!canCommit && !initReportSuperseded)
			{
				// Neither confirmed nor taken over, so the run refuses to commit and forces a
				// reconnect on the captured connection only.
				GameLog.E($"[SceneManager] 首图在线进图确认失败且未被同图传送接管 · scene={CurrentSceneId}，"
					+ "拒绝提交 MapReady 并触发重连恢复");
				if (initConnGen > 0)
				{
					var nc = NetworkAutoload.Instance;
					if (nc != null && nc.IsOpen && nc.ClientConnectionGen == initConnGen)
						nc.ForceReconnectDesyncedSession(initConnGen, "init_enter_map_unconfirmed");
				}
				return;
			}
		}
		// 这些只是氛围/演出/重放。若顶号接管已经取消本次 scene_ready，它们不能继续
		// 消费排队的 Fog / BossAppear，也不能再创建 NPC 或启动留念音频。
		_mapEnvironmentFx?.LoadMap(CurrentSceneId);
		// Effects and NPCs load here, after the report, so a run that stopped earlier never
		// creates them.
		NpcManager.Instance?.SpawnForScene(CurrentSceneId, _ySort, _shadowLayer);
		// NPC 创建晚于地图快照；重新闸闭它们对当前 Local/Shared/Story 世界的是否可见。
		if (IsNarrativeWorldIsolated) SyncNarrativeWorldIsolation(true);
		// 进图确认成功才重试世界场景就绪
		if (canCommit)
		{
			// Confirmation succeeded, which clears both pending flags before retrying world scene
			// readiness.
			_pendingInitialWorldSceneReady = false;
			_initialSceneLoadedAwaitingTeleportConfirm = false;
			Lordemex.Client.ContentPlay.ContentPlayer.Instance?.RetryWorldSceneReady();
		}
		else if (initReportSuperseded)
		{
			// 进图确认被替代传送超越：只挂起 MapReady，
			// pending 待后续进图确认（重试）或真实替代传送把场景移走后收口。
			_pendingInitialWorldSceneReady = true;
		}

		// Another frame boundary; the gate and session checks that follow can still cancel the
		// commit.
		await YieldLoadFrame("明雷/宝箱/他人/进图上报/NPC");
		if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
		if (!initAllowOfflineFallback)
		{
			if (!SessionStillCurrent() || ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) == null)
				return;
		}
		// 背包面板未打开时“换图”只记一个脏标记；彼时运行态已经是新图，Inventory 也已验证过
		// 相同 scene+state。不能把这次同常缺省的重报短路在这里，否则旧 DOM 会把库存伪装成新图实况。
		if (!CanCommitSceneReady())
			return;

		// ===== 本地开始 - 再算依交互的回退候 =====
		if (!initAllowOfflineFallback && !canCommit && initReportSuperseded)
		{
			// 强收顺位经常出现在进图确认未绕出全是「可见但未发送」的替代传送，
			// 至于重报折算后 sameGenSupersedingSeq 可能落在更高但已被消费的顺位上，对不能此时水位判定，严法是拒绝提交。
			// 重报进图
			// 拒绝原位覆盖，强行走新状态板，保证场景可见交互状态不混淆，可用性问题由此可见
			// 见强收顺位原因
			long connGenNow = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
			// Checks whether a live queued teleport or an applied one still supersedes the entry
			// watermark. The retry runs only when neither does.
			bool hasPendingSameGenTeleport = connGenNow > 0 && HasLiveSameGenTeleportAfter(connGenNow, initAuthorityOrderSeq);
			bool superseded = connGenNow > 0 && AuthorityMoveOrder.IsSupersededByAppliedSameGen(connGenNow, initAuthorityOrderSeq);
			if (!hasPendingSameGenTeleport && !superseded)
			{
				var retrySuperseded = false;
				// 重报进图重新折扣出现在主线程想应用的队头顺位号；原 initAuthorityOrderSeq 常在挂起等待中落后而离阳线，不比新在途顺位传送
				long retrySeq = AuthorityMoveOrder.PeekCurrentSeq();
				GameLog.I($"[SceneManager] 首图替代传送已消失，按当前顺序号水位重报首图进图确认 · scene={CurrentSceneId} wm={retrySeq}");
				// Retries with the current sequence watermark, because the one captured at entry
				// may now be behind newer in-flight teleports.
				canCommit = await ReportEnterMapForMingleiAsync(
					false,
					ct,
					() => CanCommitSceneReady(),
					retrySeq,
					true,
					(s) => retrySuperseded = s);
				if (!await WaitWhileSwitchPreflightAsync(ct, initEpoch)) return;
				if (!initAllowOfflineFallback)
				{
					if (!SessionStillCurrent() || ClientStore.Instance?.GetMapTileManifest(CurrentSceneId) == null)
						return;
				}
				if (!CanCommitSceneReady()) return;
				if (canCommit)
				{
					_pendingInitialWorldSceneReady = false;
					_initialSceneLoadedAwaitingTeleportConfirm = false;
					Lordemex.Client.ContentPlay.ContentPlayer.Instance?.RetryWorldSceneReady();
				}
				else
				{
					connGenNow = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
					// After a failed retry, a pending teleport counts only if the retry itself
					// reported being superseded.
					hasPendingSameGenTeleport = retrySuperseded && connGenNow > 0 && HasLiveSameGenTeleportAfter(connGenNow, retrySeq);
					if (!hasPendingSameGenTeleport)
					{
						GameLog.E($"[SceneManager] 首图替代传送已消失且重报进图确认失败 · scene={CurrentSceneId}，拒绝提交 MapReady 并触发重连恢复");
						_initialSceneLoadedAwaitingTeleportConfirm = false;
						_pendingInitialWorldSceneReady = false;
						// Clears the commit markers so nothing treats this scene as committed once
						// the reconnect starts.
						_sceneFullyCommitted = false;
						_committedSceneConnGen = 0L;
						// 改为强制重连恢复
						if (initConnGen > 0)
						{
							var nc = NetworkAutoload.Instance;
							if (nc != null && nc.IsOpen && nc.ClientConnectionGen == initConnGen)
								nc.ForceReconnectDesyncedSession(initConnGen, "init_enter_map_unconfirmed");
						}
						return;
					}
				}
			}

			// Still unconfirmed but taken over, so the run marks MapReady pending, schedules a
			// drain so the teleport can proceed, starts the BGM and returns without emitting
			// MapReady.
			if (!canCommit)
			{
				// 真实自动传送把战斗结束默认转场未送达易位的首图窗口换图：阻止首图仍移动报读书中间链，
				// 不消费scene_ready。但必须挂起 MapReady：传送到达弹出先导不清全部 pending，WM 已上跳、
				// 连接不变，传送排空将要无条件返回，若此时再消耗 Primary 返回开始点只会节奏拍定自动传送，
				// 导致玩家接过鼠标稳后仍自动飘行。传送者换图改连接死亡路径会清掉旧场景 pending。
				_initialSceneLoadedAwaitingTeleportConfirm = true;
				_pendingInitialWorldSceneReady = true;
				GameLog.I($"[SceneManager] 首图已装配完毕但进图确认被同连接在途/排队传送超越，挂起 MapReady 待替代传送确认 · scene={CurrentSceneId}");
				// 登录恰好被传触发时，进图救援可能在切图中跳过排空；必须显式尝试接管传送。
				if (!_drainingTeleports && !IsInBattle && !_battleTransitioning && !_isSwitching && !_drainingReconnectPose)
					Callable.From(() =>
					{
						if (!CanBeginDeferredTeleportDrain()) return;
						EmitSignal(SignalName.TeleportRequested, "__init_pending_drain__");
					}).CallDeferred();
				MusicManager.Instance?.AutoplayMapBgm(CurrentSceneId);
				return;
			}
		}

		// Clears the awaiting and unconfirmed-switch markers. Offline runs record connection
		// generation zero; online runs prefer the generation captured at entry and fall back to
		// the live one.
		_initialSceneLoadedAwaitingTeleportConfirm = false;
		_pendingUnconfirmedSwitchConnGen = 0L;
		_pendingUnconfirmedSwitchSceneId = 0;
		// 以装图快照里捕获的连接为准（可在常规 IsOpen 闸之外被换掉）· 本地测试允许完全离线
		_committedSceneConnGen = initAllowOfflineFallback
			? 0L
			: (initConnGen > 0 ? initConnGen : NetworkAutoload.Instance?.ClientConnectionGen ?? 0L);
		// ========== 第一步：内部切换完成（允许队列生成）==========
		IsMapReady = true;
		// 这在显示小幕布之前，因此当前图可接挤需求；
		// 之后场景状况即完成，小幕布、先导移动和自动开始（如之后适用）为体验域。
		_sceneFullyCommitted = true;
		// Emitted only after IsMapReady and _sceneFullyCommitted are set, so listeners see a
		// committed scene.
		EmitSignal(SignalName.MapReady);
		// 传送到达在切图进行中（elapsed 不足 FADE timing）会跳过排空，Loading 切换可能发生在弹幕叠加时；
		// 进图成功后这里保证补排一次。
		if (_pendingTeleports.Count > 0 && !_drainingTeleports && !IsInBattle
			&& !_battleTransitioning && !_isSwitching && !_drainingReconnectPose)
			Callable.From(() =>
			{
				// A final drain catches teleports queued while assembly was in progress,
				// re-checked at deferred time.
				if (!CanBeginDeferredTeleportDrain()) return;
				EmitSignal(SignalName.TeleportRequested, "__init_pending_drain__");
			}).CallDeferred();
		// Elapsed milliseconds since the start of this run, covering every awaited stage.
		GameLog.I($"[Perf.FirstFrame] scene_enter_ms={Godot.Time.GetTicksMsec() - initSceneStartMs} scene={CurrentSceneId}");
		BaseModelHd.LogStats("scene_enter");
		// 场景角色、导航和彩条恢复后的同游期初始BGM。
		MusicManager.Instance?.AutoplayMapBgm(CurrentSceneId);
		// Last step, reached only on a committed scene.
		EnsureHotReloadPreview().CheckEnvironmentAndStart();
	}
	#endregion


}
