/*
 * Coordinates the client's UI in the Godot scene tree. _Ready restores the stored resolution and
 * UI scale and creates long-lived helper children such as the window manager. InitializeHUD builds
 * the in-game HUD, wires global events once, and then emits GameSessionStarted. TeardownHUD frees
 * the HUD and the root-level layers and resets per-session state, so InitializeHUD can run again
 * for the next session. Async handlers for login announcements and active pets drop late replies
 * using sequence counters and account, session and connection checks. ClientStore events drive the
 * stat-frame rebuilds, lazy full-character loads and the per-character active-pet cache.
 */
using Godot;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client.Services;
using DORSAREN.Autoload;

/// <summary>
/// A5 &#8212; UIManager 总协调器
///
/// 职责：
///   1. 注册/初始化字体（FontRegistry）
///   2. 注册窗口工厂（WindowManager）
///   3. 注册自定义光标（BattleCursorManager）
///   4. 创建 HUDLayer、A2BottomBar、A4ChatPanel
///   5. 管理 A3SkillBar 绑定（由外部按战斗状态驱动，不在自身定时检测）
///   6. 发射 GameSessionStarted 信号
/// </summary>
public partial class UIManager : Node
{
    /// <summary>
    /// Set in _Ready; _ExitTree clears it only while it still points at this node, so a newer
    /// instance is not wiped.
    /// </summary>
    public static UIManager Instance { get; private set; }

    // ★ 战斗场景专用窗口顶部偏移（像素，相对游戏区）
    //   WIN_TOP_STD  → 标准窗口
    //   WIN_TOP_HIGH → 高窗口
    private const int WIN_TOP_STD  = 160;
    private const int WIN_TOP_HIGH = 80;
    // 地图信息面板专用顶距
    private const int WIN_TOP_MID  = 100;
    // 人物属性窗口顶距
    private const int WIN_TOP_CHARSTATUS  = 85;
    // 合成窗口顶距
    private const int WIN_TOP_FUSION      = 120;
    // 集市行情窗口顶距
    private const int WIN_TOP_MARKET      = 155;
    // 仓库窗口左距
    private const int WIN_LEFT_STORAGE    = 40;

    // 对话框半宽/半高
    private const int DIALOGUE_HALF_W = 300;
    private const int DIALOGUE_HALF_H = 150;

    // A2 底部操作栏尺寸（贴右下角）
    public const int BASE_ACTION_BAR_W = 384;
    /// <summary>
    /// The A2 placement in SetupHUD writes the literals 384 and 71, which match these two values.
    /// </summary>
    public const int BASE_ACTION_BAR_H = 71;

    // B1 任务追踪栏：底边与默认下移量
    private const int B1_BOTTOM = 602;
    private const int B1_DEFAULT_TOP_NUDGE = 50;

    /// <summary>B1 任务追踪栏宽度。</summary>
    private static int B1_W => 200;

    private WindowManager windowManager;
    private HUDLayer     hudLayer;
    private CanvasLayer  _autoTopLayer;
    private A2BottomBar  a2BottomBar;
    private A3SkillBar   a3SkillBar;
    private B1QuestTracker b1QuestTracker;
    private MailHudButton mailHudButton;
    private BattleExitHudButton battleExitHudButton;
    /// <summary>★ 右上角官方走马灯栏：选角 + 登录后可见，不吃战斗点击。</summary>
    private OfficialTopRumorBanner topRumorBanner;
    /// <summary>★ 官方战斗结算提示栏。</summary>
    private OfficialSettlementNoticeBanner settlementNoticeBanner;
    /// <summary>
    /// Guards BindRumorBroadcast so the SystemChatMessage handler is attached at most once between
    /// unbinds.
    /// </summary>
    private bool _rumorNetSubscribed;
    private A4ChatPanel  a4ChatPanel;

    // ★ 官方战中状态条
    private Lordemex.Client.Battle.UI.OfficialBattleStatusBar _officialBattleStatusBar;

    private DORSAREN.UI.OfficialKit.OfficialConfirmModal _battleExitConfirmModal;
    private string _battleExitConfirmSessionId;
    private Node _battleExitConfirmBattleNode;
    /// <summary>
    /// Reset to false by TeardownHUD, so a new session always starts outside battle UI mode.
    /// </summary>
    private bool _inBattleUiMode;
    /// <summary>★ 本帧战斗已退出（OnBattleSessionEnded），微信/坐骑阅览壳层需跳过一次。</summary>
    private bool _battleExitedThisFrame;

    /// <summary>
    /// IsHUDVisibleForTheater exposes the negation of this flag.
    /// </summary>
    private bool        globalUIHidden    = false;
    /// <summary>★ 电影院（动态脚本）模式标记：隐藏 HUD≠清除表现层，是两套策略</summary>
    private bool _movieTheaterModeActive;
    /// <summary>★ 进电影院模式前的隐藏状态，退出时恢复。</summary>
    private bool _preMovieGlobalUiHidden;
    private bool        _hudInitialized   = false;

    /// <summary>全局事件只挂一次（Teardown 下 _hudInitialized 会复位，曾导致重复 +=）。</summary>
    private bool _globalSubsWired;
    /// <summary>登录序列化：丢弃乱序旧 HTTP 回包。</summary>
    private int _loginAnnouncementSeq;

    /// <summary>★ 面板之间的空隙。</summary>
    private const int PANEL_GAP = 4;

    /// 成员肖像尺寸
    private const int MEMBER_AVATAR_SIZE = 44;           // 队长肖像
    private const int MEMBER_GROUP_GAP = 2;              // 档 1 小间距（探索区/卡片间）
    private const int MEMBER_ROW_GAP = 4;                // 档 2 中间距（同列多行）
    private const int PARTY_SLOT_COUNT = 4;              // 探索区最多 4 槽（1 队长 + 3 队员）

    // ★ 角色状态条（头像下方）
    private const int STATUS_ICON_SIZE = 24;             // 状态 ICON=24x24
    private const int STATUS_MAX_ROWS  = 3;              // 最多 3 行
    private const int STATUS_GAP       = 2;              // 状态 ICON ↔ 角色头块：2px
    private const int STATUS_PET_GAP   = 6;              // 状态 ICON ↔ 宠物头像

    /// <summary>
    /// Holds the leader's entry from _activePets. It is recomputed at the end of each accepted
    /// RefreshActivePetAsync reply and cleared when the character list is empty or the account or
    /// session changes.
    /// </summary>
    private Lordemex.SharedLogic.Network.Dto.Game.PetListItemDto _activePet; // 队长出战宠
    /// <summary>出战宠缓存所属账号与会话：换账号/会话时作废旧缓存。</summary>
    private long _activePetsAccountId;
    private string _activePetsSessionToken;
    /// <summary>出战宠刷新序号：旧回包静默丢弃</summary>
    private long _activePetRefreshSeq;
    /// <summary>★ HUD 缩放百分比（客户端私有，不入存档）。</summary>
    private int _uiScalePercent; // 0=自动；>0 为百分整数。
    public const int UI_SCALE_AUTO = 0;

    /// <summary>当前悬停成员头像（队长 4 槽镜框 / 宠物）。</summary>
    private Control _hoverMemberCtrl;
    private bool _hoverMemberIsPet;

    /// <summary>战斗轮询/拉取可能并发晚到，版本号防止旧异步回包在战后弹窗。</summary>
    private int _settlementFlowSeq;
    /// <summary>
    /// Remembers which service instance holds the OnSettlementUpdated handler, so _ExitTree can
    /// detach from exactly that one.
    /// </summary>
    private DORSAREN.Client.Services.IBattleService _settlementServiceSubscribed;
    /// <summary>★ 战后结算自动弹窗去重：记录上一次自动弹出过的结算。</summary>
    private (string battleId, int logCount)? _lastAutoPresentedSettlement;

    public HUDLayer HudLayer => hudLayer;
    public A2BottomBar BottomBar => a2BottomBar;
    public B1QuestTracker QuestTracker => b1QuestTracker;

    /// <summary>★ 电影院模式进行中。</summary>
    public bool IsMovieTheaterModeActive => _movieTheaterModeActive;

    /// <summary>★ true = HUD 可见，false = 全局界面被隐藏。</summary>
    public bool IsHUDVisibleForTheater => !globalUIHidden;

    // ══════════════════════════════════════════════════════════
    // 元流程方法
    // ══════════════════════════════════════════════════════════
    public override void _Ready()
    {
        // Published before any child is created, so the children can reach this manager through
        // Instance during their own setup.
        Instance = this;

        // ★ 分辨率优先走设置存储；只有显式保存的分辨率才恢复，首次启动回退默认档。
        int storedPresetIdx = DORSAREN.Network.ClientConfig.GetResolutionIndex();
        // A negative stored index means nothing was saved, so preset 5 is used. A saved index is
        // clamped into the preset table; for example, 99 becomes All.Length - 1.
        CurrentResolutionPresetIndex = storedPresetIdx >= 0 ? System.Math.Clamp(storedPresetIdx, 0, ResolutionPresets.All.Length - 1) : 5;

        // ★ 读 UI 缩放偏好
        int storedUiScale = DORSAREN.Network.ClientConfig.GetUiScalePercent();
        // Example: a stored 0 or any percent missing from UI_SCALE_PCTS yields 0 (auto), while a
        // listed percent is kept as is.
        _uiScalePercent = System.Array.IndexOf(UI_SCALE_PCTS, storedUiScale) >= 0 ? storedUiScale : UI_SCALE_AUTO;

        // persist is false: the stored preset is applied without being written back.
        ApplyResolution(CurrentResolutionPresetIndex, persist: false);

        DisplayServer.WindowSetTitle("【拾梦西游---开发中】【QQ 123456789】");
        // CallDeferred runs at idle time at the end of the current frame, so the title is applied
        // again after the rest of this frame's processing.
        Callable.From(() => DisplayServer.WindowSetTitle("【拾梦西游---开发中】【QQ 123456789】")).CallDeferred();

        // These helpers are children of UIManager, not of the HUD, so they live as long as this
        // node and survive TeardownHUD.
        var fontReg = new FontRegistry();
        fontReg.Name = "FontRegistry";
        AddChild(fontReg);

        windowManager = new WindowManager();
        AddChild(windowManager);

        var cursorMgr = new BattleCursorManager();
        cursorMgr.Name = "CursorManager";
        AddChild(cursorMgr);

        // MapFlightClient is not rebuilt per session, which is why TeardownHUD resets it
        // explicitly.
        AddChild(new MapFlightClient()); // 地图坐骑高速巡航客户端

        var dlgClient = new DialogueClient();
        dlgClient.Name = "DialogueClient";
        AddChild(dlgClient);

        GameLog.D("[UIManager] _Ready: FontRegistry/WindowManager/Cursor 初始化完成，HUD 待 InitializeHUD() 触发");
    }

    public override void _ExitTree()
    {
        // Detaches the system broadcast handler first, so no queued messages reach the banner
        // while the node leaves the tree.
        UnbindRumorBroadcast();
        // 退出时解绑全部全局事件，避免退出游戏后文字依然滚动。
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.GameSessionStarted -= OnGameSessionStartedAnnouncements;
            UIEventBus.Instance.GameSessionStarted -= OnGameSessionStartedPendingSettlement;
            UIEventBus.Instance.BattleExitRevealCompleted -= OnBattleExitRevealCompleted;
        }
        if (NetworkAutoload.Instance != null)
            NetworkAutoload.Instance.Reconnected -= OnNetworkReconnectedPendingSettlement;
        // Only the remembered service is unsubscribed, then the reference is dropped so a second
        // exit does nothing.
        if (_settlementServiceSubscribed != null)
        {
            _settlementServiceSubscribed.OnSettlementUpdated -= OnBattleSettlementUpdated;
            _settlementServiceSubscribed = null;
        }
        CloseBattleExitConfirmModal();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// ★ HUD 拆分为游戏态独立方法，
    /// 由 SceneManager.EnterLogin/EnterGame 调用，不再在 _Ready 无条件执行。
    /// </summary>
    public void InitializeHUD()
    {
        // Repeated calls return early, so the HUD and its event subscriptions are not built twice;
        // TeardownHUD clears the flag to allow a rebuild.
        if (_hudInitialized)
        {
            GameLog.D("[UIManager] InitializeHUD: 已初始化，跳过");
            return;
        }
        GameLog.D("[UIManager] InitializeHUD 开始");
        // Runs before SetupHUD, so stored skin state is loaded before any HUD control is created.
        SkinManager.Instance?.InitFromStore();
        // SetupHUD registers factories on windowManager, so it depends on _Ready having already
        // created it.
        SetupHUD();
        SetupWindows();
        // _globalSubsWired is set only after both wiring blocks and SetupHUD have run. This keeps
        // a Teardown-then-Initialize cycle from adding the same handlers a second time.
        if (!_globalSubsWired && UIEventBus.Instance != null)
        {
            UIEventBus.Instance.GameSessionStarted += OnGameSessionStartedAnnouncements;
            UIEventBus.Instance.GameSessionStarted += OnGameSessionStartedPendingSettlement;
            UIEventBus.Instance.BattleExitRevealCompleted += OnBattleExitRevealCompleted;
        }
        if (!_globalSubsWired && NetworkAutoload.Instance != null)
            NetworkAutoload.Instance.Reconnected += OnNetworkReconnectedPendingSettlement;
        EnsureBattleSettlementServiceSubscribed();
        _globalSubsWired = true;
        _hudInitialized = true;
        // Emitted last, so handlers such as OnGameSessionStartedAnnouncements already see
        // _hudInitialized as true and hudLayer as built.
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.GameSessionStarted);
        GameLog.D("[UIManager] InitializeHUD 完成，GameSessionStarted 已发射");
    }

    /// <summary>★ 游戏态成功建立后自动弹出一次登录更新公告；
    /// 无头/自动化模式、拉取失败或无公告时静默跳过。</summary>
    private async void OnGameSessionStartedAnnouncements()
    {
        // The counter is incremented before any early return. A fetch still awaiting from an
        // earlier session start will therefore see a mismatch and drop its reply.
        int seq = ++_loginAnnouncementSeq;
        if (!_hudInitialized || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
            return;

        // ★ 自动化/headless 跳过：用户参数与原生参数都要查
        bool isHeadless =
            string.Equals(DisplayServer.GetName(), "headless", System.StringComparison.OrdinalIgnoreCase)
            || System.Environment.GetEnvironmentVariable("CLASSIC_DRYRUN") == "1";
        if (!isHeadless)
            foreach (var a in OS.GetCmdlineArgs())
                if (a == "--headless" || a == "--run-tests") { isHeadless = true; break; }
        if (!isHeadless)
            foreach (var a in OS.GetCmdlineUserArgs())
                if (a == "--run-tests") { isHeadless = true; break; }
        if (isHeadless)
        {
            GameLog.D("[Announcement] 检测到无头/自动化测试模式，跳过登录公告自动弹窗");
            return;
        }

        try
        {
            // 使用独立公告接口拉取已发布公告列表
            AnnouncementFetchResult fetch = await ServiceLocator.Get<IFeedbackAnnouncementService>()
                .FetchLoginAnnouncementsAsync(10);
            // After the await the node may have left the tree, the HUD may have been torn down, or
            // a newer session start may have bumped the counter. Any of these ends the handler
            // without showing a panel.
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
                || seq != _loginAnnouncementSeq
                || !_hudInitialized || hudLayer == null || !GodotObject.IsInstanceValid(hudLayer))
                return;

            if (!fetch.Ok)
            {
                // 失败静默跳过，不弹窗影响登录体验
                GameLog.W($"[Announcement] 登录拉取公告失败（已静默跳过，不干扰登录体验）：{fetch.Error}");
                return;
            }
            if (fetch.Items.Count == 0)
            {
                GameLog.I("[Announcement] 当前暂无已发布公告，跳过登录弹窗");
                return;
            }

            // 仅当存在至少 1 条已发布公告时才弹出 LoginAnnouncementPanel（窗口 66=登录更新公告）
            var panel = windowManager?.GetOrCreatePanel<LoginAnnouncementPanel>(LoginAnnouncementPanel.WINDOW_ID);
            if (panel != null)
            {
                panel.SetInitialAnnouncements(fetch.Items);
                windowManager.ShowWindow(66);
                GameLog.I($"[Announcement] 已弹出登录更新公告，共 {fetch.Items.Count} 条");
            }
        }
        catch (System.Exception ex)
        {
            // 任何异常都不阻断游戏；下一场会话将再次尝试
            GameLog.W($"[Announcement] 登录弹窗异常（已静默跳过）：{ex.GetType().Name} - {ex.Message}");
        }
    }

    /// <summary>
    /// 镜像 InitializeHUD：显式销毁根上常驻 HUD 节点并复位会话态。重复调用自守卫。
    /// </summary>
    public void TeardownHUD()
    {
        // These resets run even when the HUD was never initialized, so settlement and theater
        // state is always cleared before the guard below.
        _settlementFlowSeq++;
        _lastAutoPresentedSettlement = null;
        _inFlightSilentAckBattleIds.Clear();
        // ★ 退出游戏若电影剧场仍开着，先强停剧场，避免残留角色落脚框/口白条。
        SceneManager.Instance?.MovieTheaterHost?.ForceAbortIfActive("teardown_hud");
        _movieTheaterModeActive = false;
        _preMovieGlobalUiHidden = false;
        _preMovieHudChildVisibilities.Clear();

        // Everything after this point assumes SetupHUD ran, so a second teardown stops here.
        if (!_hudInitialized) return;
        // ★ MapFlightClient 是单例，不随 HUD 节点销毁 → 必须显式 Reset
        MapFlightClient.Instance?.Reset();
        GameLog.D("[UIManager] TeardownHUD · 销毁 root 常驻 HUD 节点");

        // 子节点连带销毁
        if (hudLayer != null && GodotObject.IsInstanceValid(hudLayer))
        {
            // QueueFree deletes at the end of the frame, and every HUD child goes with it. The
            // field is nulled immediately so nothing reuses a node pending deletion.
            hudLayer.QueueFree();
            hudLayer = null;
        }
        if (_autoTopLayer != null && GodotObject.IsInstanceValid(_autoTopLayer))
        {
            _autoTopLayer.QueueFree();
            _autoTopLayer = null;
        }
        // 切账号时复位窗口管理器会话态，账簿随角色会话走。
        windowManager?.ResetForTeardown();

        // Root 下常驻 HUD 节点：若不销毁，「退出游戏再进入」时会堆积多份。
        var root = GetTree().Root;
        // These names must match those given in SetupHUD. The lookup is by name directly under the
        // root, so a rename there leaves the node behind and it stacks up on re-entry.
        foreach (var nodeName in new[] { "QuestManager", "ChatLayer", "BattleInfoLayer" })
        {
            var node = root.GetNodeOrNull(nodeName);
            if (node != null && GodotObject.IsInstanceValid(node))
            {
                node.QueueFree();
                GameLog.D($"[UIManager] TeardownHUD · 释放 root/{nodeName}");
            }
        }
        // The fields below point at children of hudLayer, which is already queued for deletion, so
        // only the references need dropping. The settlement banner is cleared first without firing
        // its callback.
        UnbindRumorBroadcast();
        _officialBattleStatusBar = null;
        mailHudButton = null;
        battleExitHudButton = null;
        settlementNoticeBanner?.ClearWithoutCallback();
        settlementNoticeBanner = null;
        topRumorBanner = null;
        a4ChatPanel = null;

        _inBattleUiMode = false;
        _hudInitialized = false;
    }

    public bool IsHUDInitialized => _hudInitialized;

    /// <summary>聊天窗，提供给 SocialInviteManager 等全局服务定位</summary>
    public A4ChatPanel ChatPanel => a4ChatPanel;

    /// <summary>★ 右上角官方走马灯栏。</summary>
    public OfficialTopRumorBanner TopRumorBanner => topRumorBanner;

    /// <summary>★ 官方战斗结算提示栏。</summary>
    public OfficialSettlementNoticeBanner SettlementNoticeBanner => settlementNoticeBanner;

    /// <summary>对外 API：推入一条公告到走马灯队列，一条一条走。</summary>
    public void ShowTopRumor(string message, bool lightBackground = false) => topRumorBanner?.Enqueue(message, lightBackground);

    private void BindRumorBroadcast()
    {
        // Returns early if already bound or if NetworkAutoload is absent; in the latter case the
        // flag stays false, so a later call can still bind.
        if (_rumorNetSubscribed || NetworkAutoload.Instance == null) return;
        NetworkAutoload.Instance.SystemChatMessage += OnSystemRumorBroadcast;
        _rumorNetSubscribed = true;
    }

    private void UnbindRumorBroadcast()
    {
        // Safe to call repeatedly: the flag makes every call after the first a no-op until the
        // next bind.
        if (!_rumorNetSubscribed) return;
        if (NetworkAutoload.Instance != null)
            NetworkAutoload.Instance.SystemChatMessage -= OnSystemRumorBroadcast;
        _rumorNetSubscribed = false;
    }

    /// <summary>服务端系统广播 → 同一条走马灯滚动轨道。</summary>
    private void OnSystemRumorBroadcast(string message) => topRumorBanner?.Enqueue(message, false);

    // ══════════════════════════════════════════════════════════
    // 子系统初始化
    // ══════════════════════════════════════════════════════════
    private void SetupHUD()
    {
        // The HUD layer is added to the scene root rather than to UIManager, so its lifetime is
        // controlled only by TeardownHUD.
        hudLayer = new HUDLayer();
        hudLayer.Name = "HUDLayer";
        GetTree().Root.AddChild(hudLayer);

        // ★ 战后提示位于最高层，打开记录窗时不被主窗口遮挡。
        _autoTopLayer = new CanvasLayer { Layer = 12, Name = "AutoBattleTopLayer" };
        GetTree().Root.AddChild(_autoTopLayer);

        var q = new QuestManager();
        q.Name = "QuestManager";
        GetTree().Root.AddChild(q);

        var tracker = new B1QuestTracker();
        tracker.Name = "B1QuestTracker";
        // 探索区右列任务追踪栏：位于队伍区下方
        tracker.AnchorLeft = 0f;
        tracker.AnchorTop = 0f;
        tracker.AnchorRight = 0f;
        tracker.AnchorBottom = 0f;
        tracker.OffsetLeft = GAME_W - B1_W;
        // Example: if the party area ends at 300, the tracker's top is 300 + 8 + 50 = 358 and it
        // stretches down to 602.
        tracker.OffsetTop = PartyAreaMaxBottom() + 8 + B1_DEFAULT_TOP_NUDGE;
        tracker.OffsetRight = GAME_W;
        tracker.OffsetBottom = B1_BOTTOM;
        hudLayer.AddChild(tracker);
        b1QuestTracker = tracker;

        hudLayer.AddChild(new GameplayLiveClientBridge(){ Name = "GameplayLiveClientBridge" });
        hudLayer.AddChild(new Lordemex.Client.ContentPlay.TutorialGuideManager() { Name = "TutorialGuideManager" });
        // ★ 注册各网络客户端的推送处理
        YingShenTuNetClient.EnsurePushHandlersRegistered();
        DORSAREN.Net.AchievementNetClient.EnsurePushHandlersRegistered();
        DORSAREN.Net.TitleNetClient.EnsurePushHandlersRegistered();
        DORSAREN.Net.MailNetClient.EnsurePushHandlersRegistered();
        DORSAREN.Net.BountyNetClient.EnsurePushHandlersRegistered();
        // ★ 成就弹窗
        var achievementToast = new AchievementToastOverlay { Name = "AchievementToastOverlay" };
        hudLayer.AddChild(achievementToast);

        // ★ 官方走马灯栏：战斗中也显示，接服务端系统广播。
        topRumorBanner = new OfficialTopRumorBanner
        {
            Name = "OfficialTopRumorBanner"
        };
        // The show_in_battle meta marks, per the inline notes, whether the control stays visible
        // in battle; the rumor banner is set to stay.
        topRumorBanner.SetMeta("show_in_battle", true);
        hudLayer.AddChild(topRumorBanner);
        // Bound right after the banner exists, so server broadcasts always have a target to
        // enqueue into.
        BindRumorBroadcast();

        // ★ 官方战斗结算提示栏：战斗中不显示。
        settlementNoticeBanner = new OfficialSettlementNoticeBanner
        {
            Name = "OfficialSettlementNoticeBanner"
        };
        settlementNoticeBanner.SetMeta("show_in_battle", false);
        hudLayer.AddChild(settlementNoticeBanner);


        // 窗口 10=小地图
        windowManager.RegisterFactory(10, () =>
        {
            var p = new OfficialMinimapPreviewWindow
            {
                Name = "MinimapWindow",
                Visible = false
            };
            hudLayer.AddChild(p);
            return p;
        });

        // A5 TimeBar
        var ta = new A5TimeBar();
        ta.Name = "A5TimeBar";
        ta.AnchorLeft = 0f;
        ta.AnchorTop = 0f;
        ta.AnchorRight = 0f;
        ta.AnchorBottom = 0f;
        ta.OffsetLeft = 0f;
        ta.OffsetTop = 0f;
        ta.OffsetRight = 150f;
        ta.OffsetBottom = 68f;
        ta.SetMeta("show_in_battle", true);
        hudLayer.AddChild(ta); // 左上角面板

        mailHudButton = new MailHudButton { Name = "MailHudButton" };
        // The time bar ends at x = 150, so x = 158 leaves an 8-pixel gap to its right.
        mailHudButton.Position = new Vector2(158f, 8f);
        hudLayer.AddChild(mailHudButton);
        battleExitHudButton = null;
        BuildStatFrames();
        // _globalSubsWired is still false during the first SetupHUD, because InitializeHUD sets it
        // only after this method returns; later rebuilds skip the block.
        if (!_globalSubsWired && ClientStore.Instance != null)
        {
            ClientStore.Instance.CharactersChanged += BuildStatFrames;
            ClientStore.Instance.PartyMembershipChanged += BuildStatFrames;
            // 切换队长/加入队员时，为缺 Derived 的成员静默拉取全量，补齐后广播会再 BuildStatFrames 刷新头像。
            ClientStore.Instance.CharactersChanged += EnsureActivePartyFull;
            ClientStore.Instance.PartyMembershipChanged += EnsureActivePartyFull;
            // 出战宠同步：队员上下阵 / 队伍顺序变更时重刷出战宠
            ClientStore.Instance.CharactersChanged += RefreshActivePetAsync;
            ClientStore.Instance.PartyMembershipChanged += RefreshActivePetAsync;
            // A pure reorder only re-points the cached pets and does not refetch from the network.
            ClientStore.Instance.PartyOrderChanged += RepointActivePetFromCache;
            // HUD 需跟随角色状态刷新状态显隐
            ClientStore.Instance.OverworldStatusChanged += BuildStatFrames;
        }
        // Called on every setup, whether or not the events were wired in this call, so a new
        // session gets a fresh pet list at once.
        RefreshActivePetAsync();

        var a2 = new A2BottomBar();
        a2.Name = "A2BottomBar";
        a2.AnchorLeft = 0f;
        // Anchors at the bottom edge with a top offset of -71, giving a bar 71 tall and 384 wide
        // that ends at GAME_W.
        a2.AnchorTop = 1f;
        a2.AnchorRight = 0f;
        a2.AnchorBottom = 1f;
        a2.OffsetLeft = GAME_W - 384;
        a2.OffsetTop = -71f;
        a2.OffsetRight = GAME_W;
        a2.OffsetBottom = 0f;
        a2.SetMeta("show_in_battle", true);
        hudLayer.AddChild(a2);
        a2BottomBar = a2;

        // A3 — 单例缓存：TeamButton/PK 等外部代理入口必须操作同一实例。
        var a3 = new A3SkillBar();
        a3.Name = "A3SkillBar";
        a3.Visible = false;
        // Relayout runs before AddChild, so the offsets logged next come from the bar's own layout
        // rather than from these assignments.
        a3.Relayout();
        GameLog.D($"[UIManager] A3SkillBar 定位 · left={a3.OffsetLeft} right={a3.OffsetRight} bottom={a3.OffsetBottom} top={a3.OffsetTop}");
        a3.SetMeta("show_in_battle", true);
        hudLayer.AddChild(a3);
        // Window id 3 resolves to this exact instance, so every caller that opens window 3 drives
        // the same skill bar.
        windowManager.RegisterInstance(3, a3);
        a3SkillBar = a3;

        var chatInput = new ChatInputBox();
        chatInput.Name = "ChatInputBox";
        chatInput.SetMeta("show_in_battle", true);
        hudLayer.AddChild(chatInput);

        // The chat lives on its own root-level layer outside hudLayer, which is why TeardownHUD
        // frees ChatLayer by name.
        var chatLayer = new CanvasLayer();
        chatLayer.Name = "ChatLayer";
        chatLayer.Layer = 10;
        GetTree().Root.AddChild(chatLayer);

        var chatPanel = new A4ChatPanel();
        chatPanel.Name = "A4ChatPanel";
        chatPanel.AnchorLeft = 0f;
        chatPanel.AnchorTop = 0f;
        chatPanel.AnchorRight = 0f;
        chatPanel.AnchorBottom = 1f;
        // Example: the panel spans x from GAME_W + 10 to GAME_W + 360, to the right of the game
        // area, over the full height.
        chatPanel.OffsetLeft = GAME_W + 10;          // 游戏区右侧 10px
        chatPanel.OffsetRight = GAME_W + 10 + 350;   // 宽 350
        chatPanel.OffsetTop = 0f;
        chatPanel.OffsetBottom = 0f;
        chatLayer.AddChild(chatPanel);
        a4ChatPanel = chatPanel;

        // ★ 战斗状态栏所在层
        const int battleInfoLayer = 11;
        var battleInfoCanvas = new CanvasLayer { Name = "BattleInfoLayer", Layer = battleInfoLayer };
        GetTree().Root.AddChild(battleInfoCanvas);

        _officialBattleStatusBar = new Lordemex.Client.Battle.UI.OfficialBattleStatusBar
        {
            Name = "OfficialBattleStatusBar",
            Visible = false
        };
        // 状态栏独占高度变化 → 聊天面板同步
        _officialBattleStatusBar.ExclusiveChatHeightChanged += _ => SyncChatStatusExclusiveHeight();
        battleInfoCanvas.AddChild(_officialBattleStatusBar);

        // Runs once after construction, so the chat panel matches the status bar before any height
        // change has fired.
        SyncChatStatusExclusiveHeight();
    }

    /// <summary>出战队伍里仍是瘦身角色（无职业派生）→ 静默拉全量补齐</summary>
    private void EnsureActivePartyFull()
    {
        // Each active slot either has derived data, in which case its id leaves the pending set so
        // a later slim state can request again, or it triggers one fire-and-forget full load.
        var chars = ClientStore.Instance?.Characters;
        if (chars == null) return;
        int activeCount = ClientStore.Instance.ActivePartyCount;
        for (int i = 0; i < activeCount; i++)
        {
            var ch = chars[i];
            if (ch.Derived != null) { _loadingFullIds.Remove(ch.Id); continue; }
            // Ids of 0 or below are skipped. An id already in _loadingFullIds has a request in
            // flight and is not requested twice.
            if (ch.Id <= 0 || _loadingFullIds.Contains(ch.Id)) continue; // 已请求中：防重复
            _loadingFullIds.Add(ch.Id);
            GameLog.D($"[UIManager] 出战瘦角色 cid={ch.Id} → 懒加载全量");
            DORSAREN.Client.Services.ServiceLocator.Get<DORSAREN.Client.Services.ICharacterService>().GetCharacterFullAsync(ch.Id);
        }
    }

    // ──────────────────────────────────────────────
    // 出战宠（事件驱动）
    // ──────────────────────────────────────────────
    // 队员出战/队伍变更时批量拉取一次账号全宠，按出战队员分桶，HUD 即据此渲染。

    /// <summary>按角色 ID 查询该角色出战宠（无则 null）。HUD/队伍栏/快照取数统一入口。</summary>
    public Lordemex.SharedLogic.Network.Dto.Game.PetListItemDto GetActivePet(long charId)
        => _activePets.TryGetValue(charId, out var p) ? p : null;

    /// <summary>
    /// Slot 0 of the character list is the leader; 0 is returned when there are no characters.
    /// </summary>
    private static long LeaderCharId()
    {
        var chars = ClientStore.Instance?.Characters;
        return chars != null && chars.Count > 0 ? chars[0].Id : 0;
    }

    private async void RefreshActivePetAsync()
    {
        var store = ClientStore.Instance;
        var chars = store?.Characters;
        // With no characters every cached pet and the account and session key are cleared, so
        // nothing stale remains to render.
        if (chars == null || chars.Count == 0)
        {
            _activePet = null;
            _activePets.Clear();
            _activePetsAccountId = 0;
            _activePetsSessionToken = null;
            return;
        }
        long reqAccountId = store.AccountId.GetValueOrDefault();
        string reqSessionToken = store.SessionToken;
        // The cache belongs to one account and session token. A change of either empties it before
        // the new request, so another account's pets are never shown.
        if (_activePetsAccountId != reqAccountId
            || !string.Equals(_activePetsSessionToken, reqSessionToken, System.StringComparison.Ordinal))
        {
            // 换账号/会话：旧缓存作废
            _activePet = null;
            _activePets.Clear();
            _activePetsAccountId = reqAccountId;
            _activePetsSessionToken = reqSessionToken;
        }
        long reqSeq = System.Threading.Interlocked.Increment(ref _activePetRefreshSeq);

        // The connection generation is captured before the await. A reply is dropped if a
        // reconnect changed it, but only when a nonzero generation was known at request time.
        long reqConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0;
        var swPerf = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var (getOk, result) = await DORSAREN.Net.PetOpsClient.TryListPetsAsync(0, true, false);
            // On failure the existing map is kept untouched, so the HUD continues showing the last
            // confirmed pets.
            if (!getOk)
            {
                GameLog.W($"[UIManager·HUD宠] 批量拉取出战宠超时/未连通，保留上一次已确认出战宠列表(count={_activePets.Count})");
                return;
            }

            var net = NetworkAutoload.Instance;
            // Example: refreshes 1 and 2 start, and 1's reply arrives after 2 began; the counter
            // now reads 2, so reply 1 is discarded.
            if (reqSeq != System.Threading.Interlocked.Read(ref _activePetRefreshSeq)
                || (reqConnGen > 0 && net != null && net.ClientConnectionGen != reqConnGen))
            { GameLog.D($"[UIManager·HUD宠] 丢弃已过期出战宠回包 reqSeq={reqSeq} connGen={reqConnGen}"); return; }

            // Account and session are checked again after the await, since either may have changed
            // while the request was pending.
            var storeNow = ClientStore.Instance;
            if (storeNow == null
                || storeNow.AccountId.GetValueOrDefault() != reqAccountId
                || !string.Equals(storeNow.SessionToken, reqSessionToken, System.StringComparison.Ordinal))
                return;
            var charsNow = storeNow.Characters;
            if (charsNow == null || charsNow.Count == 0)
            { _activePet = null; _activePets.Clear(); CallDeferred(MethodName.BuildStatFrames); return; }

            long leaderCid = charsNow[0].Id;
            // Capped by the list length. For example, an active count of 4 with only 3 characters
            // scans 3 slots.
            int activeCount = System.Math.Min(storeNow.ActivePartyCount, charsNow.Count);
            var map = new System.Collections.Generic.Dictionary<long, Lordemex.SharedLogic.Network.Dto.Game.PetListItemDto>();
            for (int slot = 0; slot < activeCount; slot++)
            {
                long cid = charsNow[slot].Id;
                if (cid <= 0) continue;
                // Takes the first pet whose ActiveByCharacterId equals this slot's id. A character
                // without a match gets no entry, so GetActivePet returns null for it.
                var pet = result.Find(p => p.ActiveByCharacterId.HasValue && p.ActiveByCharacterId.Value == cid);
                if (pet != null) map[cid] = pet;
                GameLog.D($"[UIManager·HUD宠] cid={cid} 出战宠={pet?.Name ?? "无"}");
            }
            // The new buckets are built in a local map first, so discarded or failed replies never
            // leave _activePets half-filled.
            _activePets.Clear();
            foreach (var kv in map) _activePets[kv.Key] = kv.Value;

            swPerf.Stop();
            GameLog.D($"[Perf·切队长] RefreshActivePetAsync · 1 次批量 ListPets(账号全宠)分桶 · 耗时={swPerf.ElapsedMilliseconds}ms");

            _activePet = _activePets.TryGetValue(leaderCid, out var leaderPet) ? leaderPet : null;
            // The stat frames are rebuilt at idle time through CallDeferred rather than inside
            // this continuation.
            CallDeferred(MethodName.BuildStatFrames);
        }
        catch (System.Exception ex)
        {
            // Any exception keeps the previous cache, matching the behavior of a failed fetch.
            GameLog.W($"[UIManager·HUD宠] 批量拉取出战宠异常，保留上一次已确认出战宠列表(count={_activePets.Count}) · {ex.Message}");
        }
    }

    /// <summary>公开的出战宠刷新入口</summary>
    public void RefreshActivePet() => RefreshActivePetAsync();
}
