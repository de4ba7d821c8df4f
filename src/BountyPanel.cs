/*
 * Shows the daily bounty list as a draggable window with four level-tier tabs, each holding task
 * cards built from a DailyBountySyncDto snapshot. Snapshots come from BountyNetClient's cached
 * value, its SyncUpdated event or the public ApplySyncSnapshot preview entry. ApplyServerSync
 * normalises a snapshot into _tasks, and RebuildCards redraws the current tab's cards from
 * scratch. A countdown, derived from the snapshot's RefreshMinutes and the local time it was
 * received, is repainted every five seconds and requests one new list when it hits zero. Accept
 * and submit clicks mark the task id as in flight, which disables its button until the request
 * ends, a failure event arrives or a new snapshot clears the marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN;

/// <summary>
/// 三界每日悬赏窗口（window_id=21）。
/// 4 个 Tab（10/30/60/90 级阈值）× 任务卡片（标题 + 星级 + 描述 + 奖励 + 刷新）。
/// </summary>
public partial class BountyPanel : BasePanel
{
    public const int WINDOW_ID = 21;
    private const int DEFAULT_TAB = 0;

    /// <summary>
    /// Normalised tasks of the last applied snapshot, across all tiers; only the current tab's tier
    /// is drawn.
    /// </summary>
    private readonly List<BountyTask> _tasks = new List<BountyTask>();
    /// <summary>
    /// Task ids with an accept or submit request pending; their buttons render disabled. Compared
    /// case-insensitively, so "B1" and "b1" count as one id.
    /// </summary>
    private readonly HashSet<string> _inFlightTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Countdown labels of the currently drawn cards, repainted in place by _Process; cleared on
    /// every rebuild so freed labels are not kept.
    /// </summary>
    private readonly List<OfficialRichText> _refreshLabels = new List<OfficialRichText>();
    private int _currentTab;
    private string _windowKey = string.Empty;
    /// <summary>
    /// Remaining minutes as reported at receipt, never negative; the live value subtracts time
    /// elapsed since _syncReceivedTicksSec.
    /// </summary>
    private float _baseRefreshMinutes;
    private double _syncReceivedTicksSec;
    private double _lastCountdownUiTickSec;
    /// <summary>
    /// Latch so the zero-countdown fetch fires once per snapshot; ApplyServerSync resets it.
    /// </summary>
    private bool _refreshRequestedAtZero;
    private int _characterLevel;
    private bool _hasServerSync;
    /// <summary>
    /// True while the displayed data came through ApplySyncSnapshot; previews never trigger the
    /// zero-countdown fetch.
    /// </summary>
    private bool _usingPreviewSnapshot;
    private OfficialTabGroup? _tabGroup;
    private OfficialScrollList? _cardList;
    /// <summary>
    /// Card width used for every card: the scroll list width minus 12, but at least 280.
    /// </summary>
    private float _cardInnerW;

    // 4 个固定 Tab（tab_idx 0..3，等级阈值 10/30/60/90）
    private static readonly (string Label, string BigRealm, int Tier)[] TAB_CONFIGS = new[]
    {
        ("≥10 级", "炼气-筑基", 10),
        ("≥30 级", "开光-金丹", 30),
        ("≥60 级", "灵寂-飞升前", 60),
        ("≥90 级", "飞升后", 90),
    };

    /// <summary>
    /// Edge of a reward slot and the height reserved for the reward row in BuildCard.
    /// </summary>
    private static float RewardSlotEdge => 50f;
    private static float PanelBodyWidth => 572f;
    private static float ScrollViewHeight => 455f;
    private static float CardPad => 10f;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        // Window flags are assigned before base._Ready so they are in place when the base setup
        // runs.
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        MouseFilter = MouseFilterEnum.Stop;

        GameLog.D("[BountyPanel] _Ready begin");

        // Built before any subscription or snapshot is applied, so RebuildCards finds _cardList
        // when the first sync arrives.
        BuildContent();
        BountyNetClient.EnsurePushHandlersRegistered();
        // A static event; the matching unsubscribe in _ExitTree keeps it from holding on to a
        // freed panel.
        BountyNetClient.SyncUpdated += OnServerSyncUpdated;
        if (TaskRegistry.Instance != null)
            TaskRegistry.Instance.TaskRegistryChanged += OnTaskRegistryChanged;
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.BountyOperationFailed += OnBountyOperationFailed;

        // 若已有兜底快照（例如首次 GET 晚于面板构建），立即套用一次。
        if (BountyNetClient.CachedSync != null)
            ApplyServerSync(BountyNetClient.CachedSync, isPreview: false);
        else
            RebuildCards();
        CenterOnGameArea();
        // Not awaited; the result reaches the panel through OnServerSyncUpdated when SyncUpdated
        // fires.
        _ = BountyNetClient.FetchListAsync();
        GameLog.D("[BountyPanel] _Ready complete");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[BountyPanel] OnOpened");
        // 已有兜底快照时先立即渲染，避免空白面板；随后后台拉取。
        if (BountyNetClient.CachedSync != null)
            ApplyServerSync(BountyNetClient.CachedSync, isPreview: false);
        else if (!_usingPreviewSnapshot)
            RebuildCards();
        CenterOnGameArea();
        _ = BountyNetClient.FetchListAsync();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        GameLog.D("[BountyPanel] OnClosed");
        // 关闭任何可能从本窗口打开的浮动提示
        TooltipManager.Instance?.HideTooltip();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GameLog.D("[BountyPanel] _ExitTree");
        // Each handler added in _Ready is removed here, with the same null checks on the
        // singletons.
        BountyNetClient.SyncUpdated -= OnServerSyncUpdated;
        if (TaskRegistry.Instance != null)
            TaskRegistry.Instance.TaskRegistryChanged -= OnTaskRegistryChanged;
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.BountyOperationFailed -= OnBountyOperationFailed;
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Nothing to count down until a snapshot has been applied, and hidden panels skip the
        // work.
        if (!Visible || !_hasServerSync)
            return;

        // 每 5s 刷新一次「N 分钟后刷新」显示
        double nowSec = Time.GetTicksMsec() / 1000.0;
        // Throttles repaints to one per five seconds; _lastCountdownUiTickSec is also reset when a
        // snapshot arrives, so the first repaint comes five seconds after it.
        if (nowSec - _lastCountdownUiTickSec < 5.0)
            return;
        _lastCountdownUiTickSec = nowSec;

        float live = ComputeLiveRefreshMinutes();
        string markup = BuildRefreshMarkup(live);
        foreach (var label in _refreshLabels)
        {
            // Labels may already be freed by a rebuild queued this frame, so each is checked
            // before use.
            if (GodotObject.IsInstanceValid(label))
                label.SetContent(markup);
        }

        // Fires once when the countdown drops to about zero (0.01 minutes or less); the latch
        // stays set until the next snapshot, so a failed fetch is not retried from here.
        if (live <= 0.01f && !_refreshRequestedAtZero && !_usingPreviewSnapshot)
        {
            _refreshRequestedAtZero = true;
            _ = BountyNetClient.FetchListAsync();
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        // Each mouse move, including drags, pulls the window back inside the game area.
        if (@event is InputEventMouseMotion)
            ClampToGameArea();
    }

    /// <summary>
    /// Public preview entry: a snapshot shown without driving the zero-countdown fetch; null
    /// returns the panel to its no-data state and empty hint.
    /// </summary>
    public void ApplySyncSnapshot(DailyBountySyncDto? sync)
    {
        if (sync == null)
        {
            _tasks.Clear();
            _hasServerSync = false;
            _usingPreviewSnapshot = false;
            RebuildCards();
            return;
        }

        ApplyServerSync(sync, isPreview: true);
    }

    public void SelectTierTab(int tabIdx)
    {
        // Out-of-range indices are clamped, e.g. 7 selects tab 3 and -1 selects tab 0.
        int clamped = Math.Clamp(tabIdx, 0, TAB_CONFIGS.Length - 1);
        _currentTab = clamped;
        if (_tabGroup != null)
            _tabGroup.SelectedIndex = clamped;
        RebuildCards();
    }

    // ── 构建 ─────────────────────────────────────
    private void BuildContent()
    {
        float padX = 24f;
        float padTop = 18f;
        float bodyW = PanelBodyWidth;
        float pw = bodyW + padX * 2f;

        float tabY = 39f;
        float tabGap = 6f;
        float tabH = 48f;
        // With bodyW 572 and gap 6: (572 - 18) / 4 = 138.5, floored to 138, giving a total strip
        // width of 138 * 4 + 18 = 570.
        float rawTabW = (bodyW - tabGap * (TAB_CONFIGS.Length - 1)) / TAB_CONFIGS.Length;
        float tabW = MathF.Floor(rawTabW);
        float tabTotalW = tabW * TAB_CONFIGS.Length + tabGap * (TAB_CONFIGS.Length - 1);

        float cardListY = tabY + tabH + 8f;
        float cardListH = ScrollViewHeight;
        float rewardSlot = 14f;

        // Window size: width 572 + 2 * 24 = 620; height 95 (list top, 39 + 48 + 8) + 455 + 18 =
        // 568.
        float ph = cardListY + cardListH + padTop;

        // 窗体外壳
        OfficialSkinPresets.ApplyBox(this, 0f, 0f, pw, ph);
        OfficialModalHelper.BuildWindowChrome(this, pw, ph, "三界每日悬赏", OnCloseRequested, out _, 192f);

        // Tab 按钮（水平排列）
        _tabGroup = OfficialSkinPresets.InstantiateKit<OfficialTabGroup>(
            "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn", "CategoryTabs");
        OfficialSkinPresets.StyleOfficialTabGroup(_tabGroup,
            "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
            OfficialSkinPresets.SubHorizTabPatch);
        _tabGroup.Direction = 0;
        _tabGroup.InterGap = (int)tabGap;
        _tabGroup.FontSize = 16;
        _tabGroup.ButtonSize = OfficialSkinPresets.Vec(tabW, tabH);
        _tabGroup.Captions = TAB_CONFIGS.Select(t => $"{t.Label}\n({t.BigRealm})").ToArray();
        _tabGroup.SelectedIndex = _currentTab;
        // The floored strip is centred in the body: x = 24 + (572 - 570) * 0.5 = 25.
        OfficialSkinPresets.ApplyBox(_tabGroup, padX + (bodyW - tabTotalW) * 0.5f, tabY, tabTotalW, tabH);
        _tabGroup.TabSelected += (int index) =>
        {
            // The stored tab is clamped, but the unclamped index is what gets logged and emitted.
            _currentTab = Math.Clamp(index, 0, TAB_CONFIGS.Length - 1);
            RebuildCards();
            GameLog.D($"[EventBus] BountyTabChanged args={{tabIdx={index}}}");
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BountyTabChanged, index);
        };
        AddChild(_tabGroup);

        // 任务卡片列表（带滚动条）
        var (list, _) = OfficialModalHelper.CreateScrollListWithBar(
            this, "CardList", padX, cardListY, bodyW, cardListH,
            28f, rewardSlot, true);
        _cardList = list;
        _cardInnerW = MathF.Max(280f, _cardList.Size.X - 12f);
        GameLog.I("[HuajiPanels] bounty shell=official_kit list=official_scroll typography=project");
    }

    // ── 任务数据 / 卡片刷新 ──────────────────────

    private void OnServerSyncUpdated(DailyBountySyncDto sync)
    {
        // Guards against snapshots arriving while the panel is outside the scene tree.
        if (!IsInsideTree()) return;
        ApplyServerSync(sync, isPreview: false);
    }

    private void ApplyServerSync(DailyBountySyncDto sync, bool isPreview)
    {
        _hasServerSync = true;
        _usingPreviewSnapshot = isPreview;
        // Every field touched here is overwritten on each snapshot, and the countdown restarts
        // from the new RefreshMinutes.
        _windowKey = sync.WindowKey ?? string.Empty;
        _baseRefreshMinutes = MathF.Max(0f, sync.RefreshMinutes);
        _syncReceivedTicksSec = Time.GetTicksMsec() / 1000.0;
        _lastCountdownUiTickSec = _syncReceivedTicksSec;
        _refreshRequestedAtZero = false;
        _characterLevel = sync.CharacterLevel;

        _tasks.Clear();
        if (sync.Items != null)
        {
            foreach (var item in sync.Items)
            {
                // Items without a usable TaskId are dropped, since the id keys buttons, in-flight
                // marks and node names.
                if (item == null || string.IsNullOrWhiteSpace(item.TaskId)) continue;
                var rewards = new List<BountyReward>();
                if (item.Rewards != null)
                {
                    foreach (var r in item.Rewards)
                    {
                        // Rewards with a non-positive item id are skipped; counts below 1 become
                        // 1.
                        if (r == null || r.ItemId <= 0) continue;
                        rewards.Add(new BountyReward(
                            r.ItemId.ToString(CultureInfo.InvariantCulture),
                            Math.Max(1, r.Count),
                            r.ItemName ?? string.Empty));
                    }
                }
                // Values are clamped so cards stay drawable: stars to 1..5, progress at least 0
                // and target at least 1, so progress never shows "/0". An item RefreshMinutes of
                // zero or less falls back to the snapshot's.
                _tasks.Add(new BountyTask(
                    Id: item.TaskId,
                    Title: item.Title ?? item.TaskId,
                    Stars: Math.Clamp(item.Stars, 1, 5),
                    Publisher: item.Publisher ?? string.Empty,
                    LevelTier: item.LevelTier,
                    DescBBCode: item.DescBBCode ?? string.Empty,
                    Rewards: rewards,
                    RefreshMinutes: item.RefreshMinutes > 0 ? item.RefreshMinutes : sync.RefreshMinutes,
                    CurrentProgress: Math.Max(0L, item.CurrentProgress),
                    TargetCount: Math.Max(1L, item.TargetCount),
                    Accepted: item.Accepted,
                    Submitted: item.Submitted,
                    CanSubmit: item.CanSubmit,
                    RewardSilver: Math.Max(0L, item.RewardSilver),
                    RewardExp: Math.Max(0L, item.RewardExp)));
            }
        }

        // A new snapshot drops all in-flight marks, so every button reflects the new server state
        // even if a request is still pending.
        _inFlightTaskIds.Clear();
        RebuildCards();
    }


    private void RebuildCards()
    {
        // Before BuildContent has run there is no host to draw into.
        if (_cardList?.ContentRoot == null)
            return;

        var host = _cardList.ContentRoot;
        _refreshLabels.Clear();
        foreach (Node child in host.GetChildren())
        {
            // Detaching before QueueFree empties the host at once, so the new cards are laid out
            // without the old ones that are only freed later.
            host.RemoveChild(child);
            child.QueueFree();
        }

        int tier = TAB_CONFIGS[Math.Clamp(_currentTab, 0, TAB_CONFIGS.Length - 1)].Tier;
        float padTop = 6f;
        float cardGap = 10f;
        float cy = padTop;

        // Exact match on LevelTier: a task shows only under the tab whose Tier equals it, e.g.
        // LevelTier 30 appears only on the second tab.
        var visible = _tasks.Where(t => t.LevelTier == tier).ToList();
        if (visible.Count == 0)
        {
            // The wording depends on whether any snapshot was applied: an empty tier after a sync
            // versus no data at all.
            string msg = _hasServerSync
                ? "当前等级档本轮暂无悬赏任务，请切换其他页签或等待下轮刷新。"
                : "暂无悬赏数据（每 4 小时整点刷新），请连接服务端后查看三界每日悬赏。";
            var hint = OfficialModalHelper.CreateRichLabel(
                host, "EmptyHint", padTop + 10f, padTop + 18f,
                MathF.Max(190f, _cardInnerW - 20f), 60f,
                msg, 16, 1, false, 0xF5EED8, 1);
            hint.MouseFilter = MouseFilterEnum.Ignore;
            cy += 96f;
        }
        else
        {
            foreach (var task in visible)
            {
                var card = BuildCard(host, task, padTop, cy, _cardInnerW);
                cy += card.Size.Y + cardGap;
            }
        }

        // Content height for scrolling: with two 146-tall cards, cy = 6 + 146 + 10 + 146 + 10 =
        // 318.
        _cardList.PrecomputedContentHeight = MathF.Max(padTop * 2f, cy);
        _cardList.SyncStaticChildrenVisibility();
        _cardList.RefreshScrollMetrics();
        // Every rebuild, including tab switches and button clicks, scrolls back to the top.
        _cardList.ScrollToOffset(0f);
    }

    private Control BuildCard(Control host, BountyTask task, float cardX, float cardY, float cardW)
    {
        float pad = CardPad;
        float rowW = cardW - pad * 2f;

        // Built with a placeholder height of 32; the real height is known only after the
        // description is laid out and is applied at the end.
        var card = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        card.Name = "Card_" + task.Id;
        // The task id is stored on the node as metadata alongside its name.
        card.SetMeta("bounty_id", task.Id);
        card.MouseFilter = MouseFilterEnum.Stop;
        // 初始外壳；精确高度在内容测量后被覆盖。
        OfficialSkinPresets.ApplyBox(card, cardX, cardY, cardW, 32f);
        host.AddChild(card);

        // 卡片背景
        var cardBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "CardBg");
        cardBg.MouseFilter = MouseFilterEnum.Ignore;
        cardBg.StretchFlag = 3;
        cardBg.PatchMargins = OfficialSkinPresets.LightRowCardPatch;
        cardBg.SetFrames(OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/8e668647f4158f5856b485f1207282566bff5dc9f5daa838f6ca9676a7549401.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000022C:2604"));
        OfficialSkinPresets.ApplyBox(cardBg, 0f, 0f, cardW, 32f);
        card.AddChild(cardBg);

        const float titleH = 28f;
        const float starSize = 16f;
        const float starGap = 2f;
        const int starCount = 5;
        const float starColGap = 12f;
        float titleRowH = MathF.Max(titleH, starSize);
        float starTotalW = starCount * (starSize + starGap);
        // With a 560-wide card: rowW = 540, stars take 5 * 18 = 90, title width = 540 - 90 - 12 =
        // 438, with 120 as the floor.
        float titleW = MathF.Max(
            120f,
            rowW - starTotalW - starColGap);

        float rowY = pad;
        var titleLabel = OfficialModalHelper.CreateRichLabel(
            card, "Title", pad, rowY, titleW, titleH,
            task.Title ?? "", 18, 0, true, 0x121423, 0);
        titleLabel.MouseFilter = MouseFilterEnum.Ignore;

        // 星级：点亮 / 未点亮
        float starStartX = cardW - pad - starTotalW;
        float starY = rowY + (titleRowH - starSize) * 0.5f;
        for (int i = 0; i < starCount; ++i)
        {
            var star = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"Star{i}");
            star.MouseFilter = MouseFilterEnum.Ignore;
            star.StretchFlag = 0;
            // Stars with index below task.Stars use the lit frame, e.g. 3 stars light indices 0, 1
            // and 2.
            star.SetFrames(OfficialSkinPresets.Frames(i < task.Stars
                ? "res://client/assets/官服原始/ce23d3f63952f3c69c5429bbee83bb2911b092a07e46ffa6b6c0a5ba7e0769aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000331:1444"
                : "res://client/assets/官服原始/b0b618d1a9be4fe6f2872de350ad946e3c5eb9ceefadbc09fc3230e7bfe13a36.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002B9:1416"));
            OfficialSkinPresets.ApplyBox(star, starStartX + i * (starSize + starGap), starY, starSize, starSize);
            card.AddChild(star);
        }
        rowY += titleRowH + 6f;

        string desc = RewriteDescForLightCard(task.DescBBCode);
        // Silver and experience are appended as one coloured line after the description, with the
        // publisher prefix only when set; a zero amount is omitted, e.g. silver 500 and exp 0
        // gives "赏银 500".
        if (task.RewardSilver > 0 || task.RewardExp > 0)
        {
            string publisher = string.IsNullOrWhiteSpace(task.Publisher) ? string.Empty : "发布人：" + task.Publisher + " · ";
            string reward = string.Join(" · ", new[]
            {
                task.RewardSilver > 0 ? "赏银 " + task.RewardSilver.ToString(CultureInfo.InvariantCulture) : string.Empty,
                task.RewardExp > 0 ? "经验 " + task.RewardExp.ToString(CultureInfo.InvariantCulture) : string.Empty,
            }.Where(x => !string.IsNullOrEmpty(x)));
            if (!string.IsNullOrEmpty(desc))
                desc += "\n";
            desc += OfficialSkinPresets.WrapColor(0x121423, publisher + reward, "#D");
        }
        var descLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Description");
        OfficialSkinPresets.ApplyBox(descLabel, pad, rowY, rowW, 24f);
        descLabel.SingleLine = false;
        // Height is left to the content; the measured Size.Y then drives the rows below.
        descLabel.BoundHeight = 0f;
        descLabel.Interactive = true;
        descLabel.FontSize = 16;
        descLabel.DefaultColorRgb = 0x5C3A1E;
        descLabel.EdgeLen = 0;
        card.AddChild(descLabel);
        // Scene id is passed before SetContent so the content is set up for the current scene, or
        // 0 when there is no SceneManager.
        descLabel.Display?.SetCurrentSceneId(SceneManager.Instance?.CurrentSceneId ?? 0);
        descLabel.SetContent(desc);

        // At least 24 is reserved even for an empty description, so the next row starts at 44 + 24
        // + 8 = 76 or lower.
        float descContentH = MathF.Max(24f, descLabel.Size.Y);
        rowY += descContentH + 8f;

        float reserveH = RewardSlotEdge;
        float actionW = 160f;
        // Row height reserved for rewards and actions: max(50, 60) = 60.
        float refreshW = MathF.Max(reserveH, 60f);

        // 奖励独立行
        const float rewardTitleW = 42f;
        const float rewardTitleH = 26f;
        var rewardTitle = OfficialModalHelper.CreateRichLabel(
            card, "RewardTitle", pad, rowY + (reserveH - rewardTitleH) * 0.5f,
            rewardTitleW, rewardTitleH,
            "奖励", 16, 0, true, 0x5C3A1E, 0);
        rewardTitle.MouseFilter = MouseFilterEnum.Ignore;

        float rewardX = pad + rewardTitleW + 6f;
        {
            // At most four rewards are drawn; slots start at x = 10 + 42 + 6 = 58 and step 54, so
            // the fourth ends at 58 + 162 + 50 = 270.
            int rewardCount = Math.Min(task.Rewards.Count, 4);
            for (int ri = 0; ri < rewardCount; ++ri)
            {
                var reward = task.Rewards[ri];
                float slotX = rewardX + ri * (reserveH + 4f);
                BuildRewardSlot(card, reward, slotX, rowY, reserveH);
            }
        }

        // 倒计时 + 按钮同一行
        float actionX = cardW - pad - actionW;
        // With a snapshot, every card shows the same live countdown; only without one is the
        // task's own value used.
        float refreshMinutes = _hasServerSync ? ComputeLiveRefreshMinutes() : task.RefreshMinutes;
        var refreshLabel = OfficialModalHelper.CreateRichLabel(
            card, "RefreshLabel", actionX, rowY, actionW, 26f,
            BuildRefreshMarkup(refreshMinutes), 16, 2, true, 0x5C3A1E, 0);
        refreshLabel.MouseFilter = MouseFilterEnum.Ignore;
        _refreshLabels.Add(refreshLabel);

        // 操作按钮
        bool inFlight = _inFlightTaskIds.Contains(task.Id);
        // Acceptance counts if either the snapshot or the local TaskRegistry says so.
        bool localAccepted = task.Accepted || IsAccepted(task.Id);
        string actionText;
        bool primary;
        bool disabled;
        // Four states in priority order: submitted (disabled), not accepted (accept, disabled
        // while in flight), submittable (primary submit, disabled while in flight), otherwise
        // progress text (always disabled).
        if (task.Submitted)
        {
            actionText = "本轮已完成";
            primary = false;
            disabled = true;
        }
        else if (!localAccepted)
        {
            actionText = "接受悬赏";
            primary = false;
            disabled = inFlight;
        }
        else if (task.CanSubmit)
        {
            actionText = "提交任务";
            primary = true;
            disabled = inFlight;
        }
        else
        {
            actionText = $"进行中 ({task.CurrentProgress}/{task.TargetCount})";
            primary = false;
            disabled = true;
        }

        // 按钮底部与奖励行底部对齐
        float buttonH = 28f;
        // Button bottom sits at the bottom of the 60 row: with rowY 76, y = 76 + 60 - 28 = 108.
        float buttonY = rowY + refreshW - buttonH;
        var actionBtn = OfficialModalHelper.CreatePresetButton(
            card, "ActionBtn", actionText,
            actionX, buttonY, actionW, buttonH,
            () => OnActionPressed(task), primary);
        actionBtn.FontSize = 16;
        actionBtn.IsDisabled = disabled;
        actionBtn.SetDisabledState(disabled);

        // Final height: 76 + 60 + 10 = 146 for a one-line description; card and background are
        // resized together.
        float cardHeight = rowY + refreshW + pad;
        OfficialSkinPresets.ApplyBox(card, cardX, cardY, cardW, cardHeight);
        OfficialSkinPresets.ApplyBox(cardBg, 0f, 0f, cardW, cardHeight);
        cardBg.RefreshVisual();
        return card;
    }

    private float ComputeLiveRefreshMinutes()
    {
        if (!_hasServerSync)
            return 0f;

        double nowSec = Time.GetTicksMsec() / 1000.0;
        // Elapsed time uses the engine tick clock and is never negative; with base 30 and 12
        // minutes elapsed, live is 18.
        double elapsedMin = Math.Max(0.0, (nowSec - _syncReceivedTicksSec) / 60.0);
        float live = _baseRefreshMinutes - (float)elapsedMin;
        return MathF.Max(0f, live);
    }

    private static string BuildRefreshMarkup(float minutes)
    {
        float clamped = MathF.Max(0f, minutes);
        // One decimal place, so 18 renders as "18.0"; negative inputs show 0.0.
        return OfficialSkinPresets.WrapColor(0xFF0000, $"{clamped:F1}", "#D") + " 分钟后刷新";
    }

    private static string RewriteDescForLightCard(string? raw)
    {
        // 将 #I / #R 颜色码替换为浅色卡片上的颜色标签；#Rainbow 原样保留。
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        string bright = OfficialSkinPresets.ColorTag(0x0000FF);
        string warn = OfficialSkinPresets.ColorTag(0xFF0000);
        // Every "#I" is replaced, then "#R" codes are rewritten one at a time in the loop below.
        string rewritten = raw.Replace("#I", bright);
        int idx = 0;
        // Example: "a#Rb#Rainbow" replaces the first "#R" with the warn tag and skips "#Rainbow"
        // intact; idx moves past the inserted tag so it is not rescanned.
        while ((idx = rewritten.IndexOf("#R", idx, StringComparison.Ordinal)) >= 0)
        {
            if (idx + "#Rainbow".Length <= rewritten.Length &&
                rewritten.AsSpan(idx, "#Rainbow".Length).SequenceEqual("#Rainbow".AsSpan()))
            {
                idx += "#Rainbow".Length;
                continue;
            }
            rewritten = string.Concat(
                rewritten.AsSpan(0, idx),
                warn,
                rewritten.AsSpan(idx + "#R".Length));
            idx += warn.Length;
        }
        return rewritten;
    }

    // ── 奖励展位 ────────────────────────

    private static void BuildRewardSlot(Control parent, BountyReward reward, float x, float y, float slotSz)
    {
        // A non-numeric id leaves rewardItemId at 0, which disables the GameData lookup and the
        // id-based icon.
        _ = int.TryParse(reward.ItemId, out int rewardItemId);
        ItemData item = default;
        bool hasItemData = rewardItemId > 0 &&
                           GameData.Instance != null &&
                           GameData.Instance.TryGetItemById(rewardItemId, out item);
        OfficialItemEncyclopediaSource.Entry? officialEntry = null;
        // The encyclopedia source is consulted only when GameData has no entry for the item.
        bool hasOfficialEntry = !hasItemData && OfficialItemEncyclopediaSource.TryGet(reward.ItemId, out officialEntry);
        // Name fallback: the reward's own name, then the GameData name, then the encyclopedia
        // name, then the raw id string.
        string itemName = !string.IsNullOrWhiteSpace(reward.ItemName)
            ? reward.ItemName
            : hasItemData && !string.IsNullOrWhiteSpace(item.Name)
                ? item.Name
                : hasOfficialEntry && officialEntry != null && !string.IsNullOrWhiteSpace(officialEntry.Name)
                    ? officialEntry.Name
                    : reward.ItemId;
        string tooltipDesc = hasItemData
            ? item.Desc ?? string.Empty
            : hasOfficialEntry && officialEntry != null ? officialEntry.Brief : string.Empty;

        // Icon fallback: by name, then by numeric id, then the encyclopedia's Icon50; it may stay
        // null.
        Texture2D? icon = ItemIconLoader.LoadItemIcon(itemName)
            ?? (rewardItemId > 0 ? ItemIconLoader.LoadItemIconById(rewardItemId) : null)
            ?? (hasOfficialEntry && officialEntry != null
                ? OfficialItemEncyclopediaSource.LoadIcon(officialEntry.Icon50)
                : null);

        var slot = ItemCellRenderer.CreateItemSlot(parent, "Reward_" + reward.ItemId,
            new ItemSlotConfig(Mathf.RoundToInt(slotSz), false, false, "",
                MouseFilterEnum.Stop, OfficialSkinPresets.Vec(x, y)));
        slot.SetMeta("encyclopedia_reward_id", reward.ItemId);
        EncyclopediaItem? encItem = hasOfficialEntry
            ? new EncyclopediaItem { Id = reward.ItemId, Name = itemName } : null;
        // A custom tooltip is built lazily, and only for items that resolved through the
        // encyclopedia.
        Func<object>? tooltipFactory = encItem != null
            ? () => OfficialItemEncyclopediaSource.MakeTooltip(encItem, false)
            : null;
        ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
            true,
            itemName,
            tooltipDesc,
            reward.Count > 1 ? reward.Count.ToString(CultureInfo.InvariantCulture) : null,
            null,
            null,
            null,
            0,
            0,
            false,
            0,
            false,
            ItemInstanceTooltip.Source.Market,
            "",
            icon,
            null,
            0,
            null,
            itemName,
            false,
            null,
            0u,
            false,
            null,
            0u,
            0L,
            null,
            null,
            false,
            rewardItemId,
            null,
            false,
            tooltipFactory,
            false,
            false),
            true);
    }

    // ── 按钮回调 ────────────────────────────────────
    private void OnActionPressed(BountyTask task)
    {
        // Ignored for finished tasks and while a request for this task is pending, so double
        // clicks send one request.
        if (task.Submitted || _inFlightTaskIds.Contains(task.Id))
            return;

        if (!task.Accepted && !IsAccepted(task.Id))
        {
            // Marked and redrawn before the request starts, so the button is already disabled
            // while the request runs.
            _inFlightTaskIds.Add(task.Id);
            RebuildCards();
            GameLog.D($"[EventBus] BountyAcceptRequested args={{taskId={task.Id}}}");
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BountyAcceptRequested, task.Id);
            _ = AcceptAndReleaseAsync(task.Id);
        }
        else if (task.CanSubmit)
        {
            _inFlightTaskIds.Add(task.Id);
            RebuildCards();
            GameLog.D($"[EventBus] BountySubmitRequested args={{taskId={task.Id}}}");
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BountySubmitRequested, task.Id);
            _ = SubmitAndReleaseAsync(task.Id);
        }
    }

    private async Task AcceptAndReleaseAsync(string taskId)
    {
        try
        {
            await BountyNetClient.AcceptAsync(taskId);
        }
        finally
        {
            // In finally, so the mark is cleared even if AcceptAsync throws; the exception still
            // ends the discarded task.
            _inFlightTaskIds.Remove(taskId);
            // The await may finish after the panel has left the tree, so redrawing is skipped
            // then.
            if (IsInsideTree())
                RebuildCards();
        }
    }

    private async Task SubmitAndReleaseAsync(string taskId)
    {
        try
        {
            await BountyNetClient.SubmitAsync(taskId);
        }
        finally
        {
            // Same release rule as the accept path.
            _inFlightTaskIds.Remove(taskId);
            if (IsInsideTree())
                RebuildCards();
        }
    }

    private void OnTaskRegistryChanged()
    {
        // Once a snapshot is present, registry changes do not redraw; local acceptance is picked
        // up on the next rebuild.
        if (!_hasServerSync)
            RebuildCards();
    }

    private void OnBountyOperationFailed(string taskId, int errorCode, string errorMsg)
    {
        // Releases the button immediately, even if the matching async call has not returned yet.
        _inFlightTaskIds.Remove(taskId);
        GameLog.E($"[BountyPanel] 操作失败: taskId={taskId} code={errorCode} msg={errorMsg}");
        if (IsInsideTree())
            RebuildCards();
    }

    private bool IsAccepted(string taskId)
    {
        return TaskRegistry.Instance?.IsTaskAccepted(taskId) ?? false;
    }

    public override void Relayout()
    {
        base.Relayout();
    }

    private void ClampToGameArea()
    {
        // Keeps the window inside GAME_W by GAME_H; when the window is larger than the area, the
        // max with 0 pins it to 0, e.g. x = -30 becomes 0.
        float clampedX = Mathf.Clamp(Position.X, 0f, Math.Max(0f, UIManager.GAME_W - Size.X));
        float clampedY = Mathf.Clamp(Position.Y, 0f, Math.Max(0f, UIManager.GAME_H - Size.Y));
        Position = OfficialSkinPresets.Vec(clampedX, clampedY);
    }
}
