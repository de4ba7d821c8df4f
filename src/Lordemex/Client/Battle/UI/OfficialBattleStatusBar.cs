/*
 * Lists one camp's battle units at a time in a docked panel, showing each unit's action count,
 * face image and up to eleven status cells, with hover cards for statuses and unit names.
 * RefreshFromLiveState reads either OfficialBattleAssetResolver's live units or a local mock list,
 * then filters and sorts the chosen camp. It builds a text signature from what the rows would show
 * and calls RebuildMatrix only when that signature changes or a rebuild is forced. Polling in
 * _Process, static battle and icon events, and per-unit 状态变化 events all feed that one refresh.
 * Each rebuild recreates every row node, resizes and re-docks the panel, and reports the chat
 * height it claims through ExclusiveChatHeightChanged.
 */
using System.Collections.Generic;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle;
using Lordemex.Client.Battle.Visual;
using Lordemex.Client.Battle.Data;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.UI;

/// <summary>
/// 战斗状态栏: 按阵营列出参战单位的行动次数、头像与状态格，并提供悬浮说明。
/// </summary>
public partial class OfficialBattleStatusBar : BasePanel
{
    public const int WINDOW_ID = 58;
    /// <summary>
    /// Caps the units listed per camp; units past the tenth in sort order are dropped, not
    /// scrolled.
    /// </summary>
    private const int MAX_ROWS = 10;
    /// <summary>
    /// Caps the cells per row and so bounds the panel width: eleven cells give 84 + 11 * 31 + 10 =
    /// 435 px.
    /// </summary>
    private const int MAX_STATUS_SLOTS = 11;
    private const float CAMP_BTN_PAD_X = 8f;
    private const float FOOTER_GAP = 6f;
    private const float BTN_H = 26f;
    private const float TOP_DIVIDER_H = 2f;
    private const string CHAT_BG_WAS_PATH = "res://client/assets/经典风格/9宫格背景/聊天框底图.was";

    /// <summary>
    /// Built in BuildHeader and resized by every RebuildMatrix; the null-forgiving initializers
    /// rely on _Ready building them before any refresh runs.
    /// </summary>
    private OfficialNineSlice _exclusiveBg = null!;
    private OfficialNineSlice _topDivider = null!;
    private OfficialButton _campSwitchBtn = null!;
    private OfficialRichText _emptyHintLabel = null!;
    private Control _rowsRoot = null!;
    private OfficialNineSlice _avatarTipRoot = null!;
    private OfficialRichText _avatarTipLabel = null!;
    /// <summary>
    /// Avatar frame that opened the name card, so that an exit event from a different frame does
    /// not hide it.
    /// </summary>
    private OfficialNineSlice? _hoveredAvatarNode;
    /// <summary>
    /// Copy of the name currently shown, read by GetAvatarTooltipText and cleared whenever the name
    /// card hides.
    /// </summary>
    private string _avatarTooltipText = string.Empty;
    private Control _tooltipRoot = null!;
    private OfficialNineSlice _tipBg = null!;
    private OfficialRichText _tipTitle = null!;
    private OfficialRichText _tipKind = null!;
    private OfficialRichText _tipTurn = null!;
    private OfficialRichText _tipBody = null!;
    /// <summary>
    /// Cell that currently owns the status card; HideTooltipFor compares against it before hiding.
    /// </summary>
    private OfficialItemSlot? _hoveredSlot;

    /// <summary>
    /// When true, refreshes read _mockUnits, _mockActionCounts and _mockRound instead of the
    /// resolver; the start of a live battle turns it off.
    /// </summary>
    private bool _mockActive;
    /// <summary>
    /// Set only by NotifyEnteredBattle and NotifyExitedBattle; together with _mockActive it decides
    /// whether the panel claims any chat height.
    /// </summary>
    private bool _inBattle;
    /// <summary>
    /// False shows allies and true shows enemies; it is part of the signature, so a change makes
    /// the next refresh rebuild.
    /// </summary>
    private bool _showEnemy;
    private int _mockRound = 1;

    /// <summary>
    /// Units whose 状态变化 event currently points at OnUnitStatusChanged, kept so that each can be
    /// detached before resubscribing and no handler is added twice.
    /// </summary>
    private readonly List<BattleUnitEntity> _subscribedUnits = new();
    private readonly List<BattleUnitEntity> _mockUnits = new();
    /// <summary>
    /// Keyed by UnitNumber rather than by unit, so mock units that share a number also share a
    /// count.
    /// </summary>
    private readonly Dictionary<int, int> _mockActionCounts = new();

    /// <summary>
    /// Starts at -1 so the first report is sent, even a height of 0, because it differs by at least
    /// 0.5.
    /// </summary>
    private float _lastNotifiedExclusiveHeight = -1f;
    /// <summary>
    /// Seconds since the last poll; it is reset to 0 rather than reduced, so time past 0.25 s is
    /// dropped.
    /// </summary>
    private float _syncAccum;
    /// <summary>
    /// Signature of the last build; emptying it guarantees that the next comparison differs.
    /// </summary>
    private string _lastRenderSignature = string.Empty;
    private int _visibleRowCount;
    private readonly List<int> _rowSlotCounts = new();

    /// <summary>
    /// Row geometry in pixels inside _rowsRoot: row i starts at ROW_START_Y + i * ROW_H, so the
    /// third row (i = 2) sits at 6 + 88 = 94.
    /// </summary>
    private const float ROW_START_Y = 6f;
    private const float ROW_H = 44f;
    private const float ACT_COUNT_X = 8f;
    private const float ACT_COUNT_W = 32f;
    private const float AVATAR_X = 40f;
    private const float AVATAR_FRAME_SZ = 44f;
    private const float AVATAR_INNER_PAD = 6f;
    private const float AVATAR_INNER_SZ = 30f;
    /// <summary>
    /// Cells begin right of the 44 px avatar frame at x 40; cell s sits at 84 + s * 31.
    /// </summary>
    private const float SLOT_START_X = 84f;
    private const float SLOT_W = 31f;
    private const float SLOT_H = 44f;
    private const float ICON_OFFSET_X = 3f;
    private const float ICON_OFFSET_Y = 4f;
    private const float ICON_SZ = 24f;
    private const float TURN_LABEL_Y = 30f;
    private const float TURN_LABEL_H = 13f;
    private const float STACK_BADGE_X = 8f;
    private const float STACK_BADGE_Y = 0f;
    private const float STACK_BADGE_W = 21f;
    private const float STACK_BADGE_H = 12f;
    private const float BOTTOM_PAD = 8f;
    private const float RIGHT_PAD = 10f;
    private const float MIN_PANEL_W = 350f;
    private const float MIN_DOCK_TOP_Y = 180f;

    /// <summary>
    /// Status card geometry: 256 px wide, text inset 10 px, body at y 56; with the 20 px minimum
    /// body the card is 56 + 20 + 10 = 86 px tall.
    /// </summary>
    private const float TIP_W = 256f;
    private const float TIP_PAD = 10f;
    private const float TIP_GAP_X = 8f;
    private const float TIP_OFFSET_Y = 24f;
    private const float TIP_LINE1_Y = 8f;
    private const float TIP_TITLE_W = 152f;
    private const float TIP_KIND_W = 84f;
    private const float TIP_LINE_H = 22f;
    private const float TIP_LINE2_Y = 32f;
    private const float TIP_BODY_Y = 56f;
    private const float TIP_BODY_W = 236f;
    private const float TIP_MIN_BODY_H = 20f;

    private const float SYNC_INTERVAL_SEC = 0.25f;
    /// <summary>
    /// Meta key on each buff icon slot holding "unitNumber|statusName|source skill id", compared by
    /// the async icon callback.
    /// </summary>
    private const string BuffSlotBindMetaKey = "_m9b_buff_slot_sig";

    /// <summary>
    /// A fixed docked panel: no close button, Esc is ignored and it cannot be dragged.
    /// </summary>
    public OfficialBattleStatusBar()
    {
        IsCloseable = false;
        CloseOnEsc = false;
        IsDraggable = false;
    }


    /// <summary>
    /// Each property looks its SHA up on every access; TrySpecFromSha turns it into a frame spec
    /// that can be null or empty, which callers treat as no texture.
    /// </summary>
    private static string SHA_STATUS_DIVIDER => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBaseEmpty);
    private static string SHA_NAME_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBaseAllyMe);
    private static string SHA_AVATAR_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBaseAllyOther);
    private static string SHA_BUFF_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBaseEnemy);
    private static string SHA_ALLIED_NAME_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBarHp);
    private static string SHA_ALLIED_AVATAR_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBarSp);
    private static string SHA_ALLIED_BUFF_BK => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleBarMp);
    private static string SHA_LEVEL_BG => OfficialStaticUiAssets.GetSha(OfficialStaticUiAssets.UiTex.BattleStatusBuffAtlas);

    /// <summary>
    /// 供外部面板读取状态栏独占的对话区高度: 仅战斗中（或预览中）且本面板可见时返回面板高度。
    /// </summary>
    public float CurrentExclusiveChatHeight =>
        ((_inBattle || _mockActive) && Visible) ? Size.Y : 0f;

    /// <summary>
    /// 本面板不绘制阶梯底图。
    /// </summary>
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// 本面板不绘制阶梯边框。
    /// </summary>
    protected override bool ShowTierBorder => false;

    /// <summary>
    /// 通知外部当前独占对话区高度。
    /// </summary>
    public event System.Action<float>? ExclusiveChatHeightChanged;

    public override void _Ready()
    {
        base._Ready();

        // Hides any TierBackground node under the panel so that only the chat-style background
        // built here shows.
        GetNodeOrNull<Control>("TierBackground")?.Hide();
        // Stop keeps clicks on the panel from falling through to controls beneath it.
        MouseFilter = MouseFilterEnum.Stop;

        // The header has to exist before the refresh below, which needs _rowsRoot and the hint
        // label; the two cards are added later and so draw above the header.
        BuildHeader();
        BuildTooltipCard();
        BuildAvatarTooltipCard();

        // Removing before adding leaves a single handler even if _Ready runs again for a node that
        // is added once more.
        OfficialBattleAssetResolver.BattleStateChanged -= OnBattleStateChanged;
        OfficialBattleAssetResolver.BattleStateChanged += OnBattleStateChanged;
        OfficialBuffIconLoader.BuffVisualsUpdated -= OnBuffVisualsUpdated;
        OfficialBuffIconLoader.BuffVisualsUpdated += OnBuffVisualsUpdated;

        // First forced build; a hidden panel does not poll, so after this only events or the
        // battle hooks repopulate it.
        RefreshFromLiveState(forceRebuild: true);
        // Deferred so that the dock is recomputed after this frame's setup, from the size the
        // rebuild just set.
        CallDeferred(MethodName.MoveToInitial);
        NotifyExclusiveChatHeightChanged();
    }

    /// <summary>
    /// Detaches the static handlers so the resolver and icon loader stop calling into this node,
    /// then drops unit subscriptions and frees mock units before base teardown.
    /// </summary>
    public override void _ExitTree()
    {
        OfficialBattleAssetResolver.BattleStateChanged -= OnBattleStateChanged;
        OfficialBuffIconLoader.BuffVisualsUpdated -= OnBuffVisualsUpdated;

        UnsubscribeAllUnits();
        ClearMockUnits();
        base._ExitTree();
    }

    private void OnBuffVisualsUpdated()
    {
        // Buff 图标数据更新后重建
        RefreshFromLiveState(forceRebuild: true);
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Visibility and size both feed CurrentExclusiveChatHeight, so either change re-reports
        // it; the 0.5 px threshold filters unchanged values.
        if (what == NotificationVisibilityChanged || what == NotificationResized)
        {
            NotifyExclusiveChatHeightChanged();
        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Polls at most every 0.25 s while visible, roughly every 15 frames at 60 fps. Polls are
        // not forced, so an unchanged signature costs only building the signature.
        if (!Visible)
        {
            return;
        }

        _syncAccum += (float)delta;
        if (_syncAccum < SYNC_INTERVAL_SEC)
        {
            return;
        }
        _syncAccum = 0f;
        RefreshFromLiveState(forceRebuild: false);
    }

    /// <summary>
    /// 布局变化时的重排钩子。
    /// </summary>
    public override void Relayout()
    {
        MoveToInitial();
    }

    /// <summary>
    /// 停靠在游戏区右侧，底边对齐游戏区底边，顶边不高于 MIN_DOCK_TOP_Y。
    /// </summary>
    public void MoveToInitial()
    {
        // Docks 10 px right of the game area and treats the height as at least 90, the smallest
        // panel RebuildMatrix produces (one empty row: 56 + 26 + 8). For a game height of 600, a
        // 178 px panel gets dockY 422, while a 500 px panel stops at 180 and reaches below.
        float dockX = UIManager.GAME_W + 10f;
        float panelH = System.Math.Max(90f, Size.Y);
        float dockY = System.Math.Max(MIN_DOCK_TOP_Y, UIManager.GAME_H - panelH);

        Position = OfficialSkinPresets.Vec(dockX, dockY);
        NotifyExclusiveChatHeightChanged();
    }

    public void ResetDockPosition() => MoveToInitial();

    // ================================================================
    //  外部事件钩子
    // ================================================================

    /// <summary>
    /// 进入战斗时的外部钩子。
    /// </summary>
    public void NotifyEnteredBattle()
    {
        // Drops any preview, resets to the ally camp and forces a build from live data before
        // docking.
        _inBattle = true;
        _mockActive = false;
        ClearMockUnits();
        _showEnemy = false;
        UpdateCampButtonCaption();
        HideTooltip();

        Visible = true;
        RefreshFromLiveState(forceRebuild: true);
        MoveToInitial();
        NotifyExclusiveChatHeightChanged();
    }

    /// <summary>
    /// 退出战斗时的外部钩子。
    /// </summary>
    public void NotifyExitedBattle()
    {
        // With both flags false the claimed height becomes 0. Clearing the signature means a later
        // non-forced poll cannot skip a rebuild by matching this battle's last render, and hiding
        // the panel stops polling.
        _inBattle = false;
        _mockActive = false;
        ClearMockUnits();
        HideTooltip();
        UnsubscribeAllUnits();
        _lastRenderSignature = string.Empty;
        Visible = false;
        NotifyExclusiveChatHeightChanged();
    }

    private void NotifyExclusiveChatHeightChanged()
    {
        // Only reports a move of 0.5 px or more: 178 to 178.3 stays silent, while 178 to 222 is
        // sent.
        float next = CurrentExclusiveChatHeight;
        if (Mathf.Abs(_lastNotifiedExclusiveHeight - next) < 0.5f)
        {
            return;
        }
        _lastNotifiedExclusiveHeight = next;
        ExclusiveChatHeightChanged?.Invoke(next);
    }

    /// <summary>
    /// 切换我方/敌方显示。
    /// </summary>
    public void SetShowEnemy(bool showEnemy)
    {
        // Asking for the current camp does nothing, which avoids a needless rebuild and flicker of
        // the tooltip.
        if (_showEnemy == showEnemy)
        {
            return;
        }
        _showEnemy = showEnemy;
        UpdateCampButtonCaption();
        HideTooltip();
        RefreshFromLiveState(forceRebuild: true);
    }

    /// <summary>
    /// 若选中目标不在当前显示阵营, 自动切换到其所在阵营。
    /// </summary>
    public void HighlightOrFollowUnit(BattleUnitEntity? unit)
    {
        if (unit == null)
        {
            return;
        }
        // Only switches camps; rows are not marked in any way.
        if (unit.IsEnemy != _showEnemy)
        {
            SetShowEnemy(unit.IsEnemy);
        }
    }

    /// <summary>验证入口: 可见单位行数。</summary>
    public int GetVisibleRowCount() => _visibleRowCount;

    /// <summary>验证入口: 某一行状态格数量。</summary>
    public int GetSlotCountForRow(int rowIndex) =>
        rowIndex >= 0 && rowIndex < _rowSlotCounts.Count ? _rowSlotCounts[rowIndex] : 0;

    /// <summary>验证入口: 悬浮说明是否显示。</summary>
    public bool IsTooltipVisible() => _tooltipRoot != null && _tooltipRoot.Visible;

    /// <summary>验证入口: 说明标题文本。</summary>
    public string GetTooltipTitleText()
    {
        // The title keeps its last content after the card hides, so this can return a title while
        // IsTooltipVisible is false.
        return _tipTitle?.ContentText ?? string.Empty;
    }

    /// <summary>验证入口: 头像名牌说明文本。</summary>
    public string GetAvatarTooltipText()
    {
        return _avatarTipRoot is { Visible: true } ? _avatarTooltipText : string.Empty;
    }

    /// <summary>验证入口: 当前阵营是否敌方。</summary>
    public bool IsShowingEnemyCamp() => _showEnemy;

    /// <summary>
    /// 开发预览: 用示例单位填充状态栏。
    /// </summary>
    public void DevPreviewMock(int round = 5, bool showEnemy = false)
    {
        // Frees earlier mock units first so that repeated previews do not pile up; a round below 1
        // becomes 1.
        ClearMockUnits();
        _mockRound = System.Math.Max(1, round);
        _showEnemy = showEnemy;
        _mockActive = true;

        // Tuples are (key, turns, stack, shield, permanent); CreateMockUnit forwards them to 增加状态
        // in the order key, turns, shield, stack, permanent.
        var a = CreateMockUnit("剑侠客", 1, false, "剑侠客", new[]
        {
            ("怨怖之泣", 5, 2, 0, false),
            ("金刚护法", 4, 1, 0, false),
            ("灵动九天", 6, 1, 0, false),
            ("护盾", 3, 1, 680, false)
        });
        var b = CreateMockUnit("超级泡泡", 2, false, "超级泡泡", new[]
        {
            ("中毒", 3, 1, 0, false),
            ("死亡禁锢", 10, 1, 0, false),
            ("睡眠(五龙丹)", 2, 1, 0, false)
        });
        // No statuses, so this row shows only its action count and face, with no cells.
        var c = CreateMockUnit("骨精灵", 3, false, "骨精灵", System.Array.Empty<(string, int, int, int, bool)>());
        // An enemy that shares UnitNumber 1 with the first ally; because mock counts are keyed by
        // number, it also shows 2 actions.
        var d = CreateMockUnit("混沌兽", 1, true, "混沌兽", new[]
        {
            ("失心符", 3, 1, 0, false),
            ("魂狩", 99, 1, 0, true)
        });

        _mockUnits.Add(a);
        _mockUnits.Add(b);
        _mockUnits.Add(c);
        _mockUnits.Add(d);
        // Numbers not in this map read as 0 through GetUnitActionCount.
        _mockActionCounts[1] = 2;
        _mockActionCounts[2] = 1;
        _mockActionCounts[3] = 0;

        UpdateCampButtonCaption();
        HideTooltip();
        RefreshFromLiveState(forceRebuild: true);
    }

    /// <summary>
    /// FormationSlot mirrors the number, so the sort in CollectCampUnits orders mock units by
    /// number.
    /// </summary>
    private static BattleUnitEntity CreateMockUnit(
        string name,
        int number,
        bool isEnemy,
        string modelKey,
        (string key, int turns, int stack, int shield, bool permanent)[] statuses)
    {
        var unit = new BattleUnitEntity
        {
            UnitName = name,
            UnitNumber = number,
            FormationSlot = number,
            IsEnemy = isEnemy,
            ModelKey = modelKey
        };
        foreach (var status in statuses)
        {
            unit.增加状态(status.key, status.turns, status.shield, status.stack, status.permanent);
        }
        return unit;
    }

    /// <summary>
    /// Units inside the tree are freed at the end of the frame and units never added are freed at
    /// once; null or already invalid entries are skipped.
    /// </summary>
    private void ClearMockUnits()
    {
        foreach (var u in _mockUnits)
        {
            if (u != null && GodotObject.IsInstanceValid(u))
            {
                if (u.IsInsideTree())
                {
                    u.QueueFree();
                }
                else
                {
                    u.Free();
                }
            }
        }
        _mockUnits.Clear();
        _mockActionCounts.Clear();
    }

    // ================================================================
    //  静态骨架
    // ================================================================

    private void BuildHeader()
    {
        // The button starts at y 56 and the background is 56 + 26 + 8 = 90 tall, the same height a
        // one-row rebuild gives; RebuildMatrix then moves the button under the rows.
        const float headerBtnY = TIP_BODY_Y;
        float exclusiveH = headerBtnY + BTN_H + 8f;

        _exclusiveBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "StatusExclusiveBg");
        _exclusiveBg.FramePaths = OfficialSkinPresets.Frames(CHAT_BG_WAS_PATH);
        _exclusiveBg.StretchFlag = 1;
        _exclusiveBg.PatchMargins = Vector4I.Zero;
        _exclusiveBg.TileCenter = true;
        _exclusiveBg.AlphaByte = 255;
        _exclusiveBg.BlockInput = true;
        _exclusiveBg.MouseFilter = MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(_exclusiveBg, 0f, 0f, MIN_PANEL_W, exclusiveH);
        AddChild(_exclusiveBg);
        // Index 0 draws the background behind every other child.
        MoveChild(_exclusiveBg, 0);

        string topDividerSpec = TrySpecFromSha(SHA_STATUS_DIVIDER);
        _topDivider = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "StatusTopDivider");
        // Without a spec the divider gets no frames at all.
        _topDivider.FramePaths = string.IsNullOrEmpty(topDividerSpec)
            ? System.Array.Empty<string>()
            : new[] { topDividerSpec };
        _topDivider.StretchFlag = 3;
        _topDivider.PatchMargins = new Vector4I(50, 0, 50, 0);
        _topDivider.TileCenter = false;
        _topDivider.AlphaByte = 255;
        _topDivider.BlockInput = false;
        _topDivider.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_topDivider, 0f, 0f, MIN_PANEL_W, TOP_DIVIDER_H);
        // Child of the background so that it moves with it; RebuildMatrix sets its width to the
        // panel's width.
        _exclusiveBg.AddChild(_topDivider);

        _campSwitchBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn",
            "CampSwitchBtn");
        OfficialSkinPresets.StylePresetButton(_campSwitchBtn,
            "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            OfficialSkinPresets.BlueSecondaryButtonPatch,
            false);
        _campSwitchBtn.FontSize = 16;
        OfficialSkinPresets.ApplyBox(_campSwitchBtn, 8f, headerBtnY, MIN_PANEL_W - 16f, BTN_H);
        _campSwitchBtn.Activated += OnCampSwitchClicked;
        AddChild(_campSwitchBtn);
        UpdateCampButtonCaption();

        // Plain container holding only row nodes, so RebuildMatrix can free every row by clearing
        // its children without touching the header or cards. It ignores the mouse itself, while
        // its children still get hover.
        _rowsRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _rowsRoot.Name = "RowsRoot";
        _rowsRoot.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_rowsRoot, 0f, 0f, MIN_PANEL_W, exclusiveH);
        AddChild(_rowsRoot);

        _emptyHintLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "EmptyHintLabel");
        // Placed where the first row would be and shown by RebuildMatrix only when the camp has no
        // units.
        ConfigureRichText(_emptyHintLabel, 16, 0xFFD966, 1, 0, 1, true, ROW_H);
        OfficialSkinPresets.ApplyBox(_emptyHintLabel, 8f, ROW_START_Y, 332f, ROW_H);
        _emptyHintLabel.SetContent("当前阵营暂无参战单位");
        _emptyHintLabel.Visible = false;
        AddChild(_emptyHintLabel);
    }

    private void BuildAvatarTooltipCard()
    {
        // Starts 96 by 26 and hidden; ShowAvatarTooltip resizes it per name. Ignore lets the
        // pointer keep reaching the avatar frame beneath.
        _avatarTipRoot = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "AvatarNameTipRoot");
        _avatarTipRoot.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _avatarTipRoot.StretchFlag = 3;
        _avatarTipRoot.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _avatarTipRoot.AlphaByte = 255;
        _avatarTipRoot.BlockInput = false;
        _avatarTipRoot.MouseFilter = MouseFilterEnum.Ignore;
        _avatarTipRoot.Visible = false;
        OfficialSkinPresets.ApplyBox(_avatarTipRoot, 0f, 0f, 96f, BTN_H);
        AddChild(_avatarTipRoot);

        _avatarTipLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "AvatarNameTipLabel");
        ConfigureRichText(_avatarTipLabel, 16, 0xFFD966, 1, 1, 1, true, TIP_LINE_H);
        OfficialSkinPresets.ApplyBox(_avatarTipLabel, 8f, 2f, 80f, TIP_LINE_H);
        _avatarTipRoot.AddChild(_avatarTipLabel);
    }

    private void BuildTooltipCard()
    {
        // Root of the status card: background plus title, kind, turn and body lines, all set to
        // Ignore so the pointer keeps reaching the cell beneath.
        _tooltipRoot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _tooltipRoot.Name = "StatusTooltipCard";
        _tooltipRoot.MouseFilter = MouseFilterEnum.Ignore;
        _tooltipRoot.Visible = false;
        OfficialSkinPresets.ApplyBox(_tooltipRoot, 0f, 0f, TIP_W, 86f);
        AddChild(_tooltipRoot);

        _tipBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "TipBg");
        _tipBg.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _tipBg.StretchFlag = 3;
        _tipBg.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _tipBg.AlphaByte = 255;
        _tipBg.BlockInput = false;
        _tipBg.MouseFilter = MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(_tipBg, 0f, 0f, TIP_W, 86f);
        _tooltipRoot.AddChild(_tipBg);

        _tipTitle = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "TipTitle");
        ConfigureRichText(_tipTitle, 16, 0xFFFFFF, 1, 0, 1, true, TIP_LINE_H);
        OfficialSkinPresets.ApplyBox(_tipTitle, TIP_PAD, TIP_LINE1_Y, TIP_TITLE_W, TIP_LINE_H);
        _tooltipRoot.AddChild(_tipTitle);

        _tipKind = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "TipKind");
        // Right-aligned at x 162 and red by default; ShowTooltipFor replaces the colour per
        // status.
        ConfigureRichText(_tipKind, 16, 0xF81D1D, 1, 2, 1, true, TIP_LINE_H);
        OfficialSkinPresets.ApplyBox(_tipKind, 162f, TIP_LINE1_Y, TIP_KIND_W, TIP_LINE_H);
        _tooltipRoot.AddChild(_tipKind);

        _tipTurn = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "TipTurn");
        ConfigureRichText(_tipTurn, 16, 0xFFFFFF, 1, 0, 1, true, TIP_LINE_H);
        OfficialSkinPresets.ApplyBox(_tipTurn, TIP_PAD, TIP_LINE2_Y, TIP_BODY_W, TIP_LINE_H);
        _tooltipRoot.AddChild(_tipTurn);

        _tipBody = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "TipBody");
        // Multi-line with no bound height, so its measured content height decides the card height
        // in ShowTooltipFor.
        ConfigureRichText(_tipBody, 16, 0xFFFFFF, 1, 0, 0, false, 0f);
        _tipBody.LineSpace = 3;
        OfficialSkinPresets.ApplyBox(_tipBody, TIP_PAD, TIP_BODY_Y, TIP_BODY_W, TIP_MIN_BODY_H);
        _tooltipRoot.AddChild(_tipBody);
    }

    private void OnCampSwitchClicked()
    {
        // Toggles unconditionally, unlike SetShowEnemy, then forces a rebuild.
        _showEnemy = !_showEnemy;
        UpdateCampButtonCaption();
        HideTooltip();
        RefreshFromLiveState(forceRebuild: true);
    }

    private void UpdateCampButtonCaption()
    {
        if (_campSwitchBtn != null)
        {
            _campSwitchBtn.CaptionText = _showEnemy ? "查看:敌方" : "查看:我方";
        }
    }

    private void OnBattleStateChanged()
    {
        // The start of a live battle discards preview data; the refresh is forced either way.
        if (OfficialBattleAssetResolver.InBattle)
        {
            _mockActive = false;
            ClearMockUnits();
        }
        RefreshFromLiveState(forceRebuild: true);
    }

    private void OnUnitStatusChanged()
    {
        // Forced so that a status change shows at once instead of waiting for the next poll.
        RefreshFromLiveState(forceRebuild: true);
    }

    // ================================================================
    //  实时数据刷新
    // ================================================================

    private void RefreshFromLiveState(bool forceRebuild)
    {
        // A live round below 1 is treated as 1, so the signature never holds 0 or a negative
        // round.
        int round = _mockActive ? _mockRound : System.Math.Max(1, OfficialBattleAssetResolver.CurrentRound);
        IReadOnlyList<BattleUnitEntity> source = _mockActive ? _mockUnits : OfficialBattleAssetResolver.CurrentUnits;
        var campUnits = CollectCampUnits(source, _showEnemy);
        string signature = BuildSignature(round, _showEnemy, campUnits);

        // The signature comparison is ordinal, so any character change, including a changed name,
        // counts as different.
        if (!forceRebuild && string.Equals(signature, _lastRenderSignature, System.StringComparison.Ordinal))
        {
            return;
        }
        _lastRenderSignature = signature;

        // Subscriptions are resynced only when rebuilding and cover the whole source list of both
        // camps, so a status change on the hidden camp also forces a rebuild.
        SyncUnitSubscriptions(source);
        RebuildMatrix(campUnits);
    }

    /// <summary>
    /// 单位当前行动次数，缺省为 0。
    /// </summary>
    private int GetUnitActionCount(int unitNumber)
    {
        // Reads the mock or live map by unit number; a missing entry or a negative value gives 0,
        // so -1 shows as 0.
        if (_mockActive)
        {
            return _mockActionCounts.TryGetValue(unitNumber, out int mockVal) ? System.Math.Max(0, mockVal) : 0;
        }
        return OfficialBattleAssetResolver.CurrentUnitActionCounts.TryGetValue(unitNumber, out int liveVal)
            ? System.Math.Max(0, liveVal)
            : 0;
    }

    private static List<BattleUnitEntity> CollectCampUnits(IReadOnlyList<BattleUnitEntity> source, bool wantEnemy)
    {
        // Sort key: UnitNumber if positive, else FormationSlot if positive, else 900 plus the
        // source index. Numbers 3 and 1 plus an unnumbered, unslotted unit at index 4 give keys 3,
        // 1 and 904, shown as 1, 3, 904.
        var buffer = new List<(int rowKey, int index, BattleUnitEntity unit)>(source.Count);
        for (int i = 0; i < source.Count; i++)
        {
            var u = source[i];
            if (u == null || u.IsEnemy != wantEnemy)
            {
                continue;
            }
            int rowKey = u.UnitNumber > 0 ? u.UnitNumber : (u.FormationSlot > 0 ? u.FormationSlot : 900 + i);
            buffer.Add((rowKey, i, u));
        }

        // Ties fall back to the source index because List.Sort is not stable, so two units keyed 2
        // keep their source order.
        buffer.Sort((a, b) =>
        {
            int cmp = a.rowKey.CompareTo(b.rowKey);
            return cmp != 0 ? cmp : a.index.CompareTo(b.index);
        });

        // Only the first MAX_ROWS after sorting are kept.
        int take = System.Math.Min(MAX_ROWS, buffer.Count);
        var result = new List<BattleUnitEntity>(take);
        for (int i = 0; i < take; i++)
        {
            result.Add(buffer[i].unit);
        }
        return result;
    }

    private string BuildSignature(
        int round,
        bool showEnemy,
        List<BattleUnitEntity> units)
    {
        // Layout: round|camp|count, then per unit "#number:name:model:actions:战意" followed by
        // ",key@回合x层数P/T/护盾值" for each displayed status, e.g. "5|A|1#1:n:m:2:0,k@3x1T/0". Status
        // Fields and source skill ids are not included, so a change only there shows on a forced
        // refresh.
        var sb = new System.Text.StringBuilder(256);
        sb.Append(round).Append('|').Append(showEnemy ? 'E' : 'A').Append('|').Append(units.Count);
        for (int i = 0; i < units.Count; i++)
        {
            var u = units[i];
            sb.Append('#')
              .Append(u.UnitNumber).Append(':')
              .Append(u.UnitName).Append(':')
              .Append(u.ModelKey).Append(':')
              .Append(GetUnitActionCount(u.UnitNumber)).Append(':')
              .Append(u.战意);
            // Uses the same filter as the rows, so statuses that are never shown do not cause
            // rebuilds.
            var statuses = FilterDisplayStatuses(u);
            foreach (var kv in statuses)
            {
                sb.Append(',')
                  .Append(kv.Key).Append('@')
                  .Append(kv.Value.回合).Append('x')
                  .Append(kv.Value.层数)
                  .Append(kv.Value.永久 ? 'P' : 'T')
                  .Append('/')
                  .Append(kv.Value.护盾值);
            }
        }
        return sb.ToString();
    }

    private void SyncUnitSubscriptions(IReadOnlyList<BattleUnitEntity> allUnits)
    {
        // Every handler is detached before the list is rebuilt, so a unit present before and after
        // ends up with exactly one handler; null entries are skipped.
        for (int i = 0; i < _subscribedUnits.Count; i++)
        {
            _subscribedUnits[i].状态变化 -= OnUnitStatusChanged;
        }
        _subscribedUnits.Clear();
        for (int i = 0; i < allUnits.Count; i++)
        {
            var u = allUnits[i];
            if (u == null)
            {
                continue;
            }
            u.状态变化 += OnUnitStatusChanged;
            _subscribedUnits.Add(u);
        }
    }

    private void UnsubscribeAllUnits()
    {
        // Used on exit from the tree and from battle, leaving no unit pointing back at this panel.
        for (int i = 0; i < _subscribedUnits.Count; i++)
        {
            _subscribedUnits[i].状态变化 -= OnUnitStatusChanged;
        }
        _subscribedUnits.Clear();
    }

    // ================================================================
    //  矩阵重建
    // ================================================================

    private void RebuildMatrix(List<BattleUnitEntity> campUnits)
    {
        // The cards are hidden first because the cells and frames that own them are about to be
        // freed.
        HideTooltip();

        if (_rowsRoot == null)
        {
            return;
        }

        // Removing before QueueFree takes the old rows out of the tree at once, so they do not sit
        // beside the new ones for the rest of this frame.
        foreach (Node child in _rowsRoot.GetChildren())
        {
            _rowsRoot.RemoveChild(child);
            child.QueueFree();
        }

        _visibleRowCount = campUnits.Count;
        _rowSlotCounts.Clear();

        int maxSlotCount = 0;
        for (int i = 0; i < campUnits.Count; i++)
        {
            var unit = campUnits[i];
            float rowY = ROW_START_Y + i * ROW_H;

            var statuses = FilterDisplayStatuses(unit);
            // Cells past the eleventh are dropped; the recorded count is the number actually
            // built.
            int slotCount = System.Math.Min(MAX_STATUS_SLOTS, statuses.Count);
            _rowSlotCounts.Add(slotCount);
            if (slotCount > maxSlotCount)
            {
                maxSlotCount = slotCount;
            }

            BuildUnitRow(unit, rowY, statuses, slotCount);
        }

        if (_emptyHintLabel != null)
        {
            _emptyHintLabel.Visible = campUnits.Count == 0;
        }

        // An empty camp is still sized as one row so the hint label has room.
        int renderRowCount = System.Math.Max(1, campUnits.Count);
        // Width grows only past 350: eight cells give 84 + 248 + 10 = 342, so 350; eleven give
        // 435.
        float panelW = System.Math.Max(MIN_PANEL_W, 84f + maxSlotCount * SLOT_W + RIGHT_PAD);
        float panelWRecalc = System.Math.Max(MIN_PANEL_W, panelW);

        // Height is 6 px top, 44 per row and 6 px bottom, then the 26 px button and 8 px gap;
        // three rows give 144 and 178.
        float exclusiveH = 6f + renderRowCount * 44f + 6f;
        float panelH = exclusiveH + BTN_H + 8f;

        Size = OfficialSkinPresets.Vec(panelW, panelH);
        OfficialSkinPresets.ApplyBox(_rowsRoot, 0f, 0f, panelW, panelH);

        if (_campSwitchBtn != null)
        {
            // The button stays 334 px wide at x 8 even when the panel is wider.
            OfficialSkinPresets.ApplyBox(_campSwitchBtn, 8f, exclusiveH, MIN_PANEL_W - 16f, BTN_H);
        }
        if (_exclusiveBg != null)
        {
            OfficialSkinPresets.ApplyBox(_exclusiveBg, 0f, 0f, panelWRecalc, panelH);
        }
        if (_topDivider != null)
        {
            OfficialSkinPresets.ApplyBox(_topDivider, 0f, 0f, panelWRecalc, TOP_DIVIDER_H);
        }

        // Re-docks because the height may have changed, which keeps the bottom edge aligned to the
        // game area.
        MoveToInitial();
        NotifyExclusiveChatHeightChanged();
    }

    private void BuildUnitRow(
        BattleUnitEntity unit,
        float rowY,
        List<System.Collections.Generic.KeyValuePair<string, Lordemex.Client.Battle.Visual.StatusVisualState>> statuses,
        int slotCount)
    {
        if (_rowsRoot == null)
        {
            return;
        }

        // Each background spec falls back to a second SHA when the first yields null; if both
        // fail, the piece gets no frames.
        string nameBkSpec = TrySpecFromSha(SHA_NAME_BK) ?? TrySpecFromSha(SHA_ALLIED_NAME_BK);
        var actionBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            $"ActionCountBg_{unit.UnitNumber}");
        SetNineSlicePatch(actionBg, nameBkSpec, new Vector4I(10, 16, 10, 16));
        OfficialSkinPresets.ApplyBox(actionBg, ACT_COUNT_X, rowY, ACT_COUNT_W, 44f);
        _rowsRoot.AddChild(actionBg);

        var actionLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "ActionCountLabel");
        ConfigureRichText(actionLabel, 16, 0x121423, 0, 1, 1, true, 24f);
        OfficialSkinPresets.ApplyBox(actionLabel, 2f, 10f, ACT_COUNT_W - 4f, 24f);
        // The count comes from the mock or live map, clamped to 0 or more.
        actionLabel.SetContent($"{GetUnitActionCount(unit.UnitNumber)}");
        actionBg.AddChild(actionLabel);

        string avatarBkSpec = TrySpecFromSha(SHA_AVATAR_BK) ?? TrySpecFromSha(SHA_ALLIED_AVATAR_BK);
        var avatarBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            $"AvatarBg_{unit.UnitNumber}");
        SetNineSliceExact(avatarBg, avatarBkSpec);

        // These must come after SetNineSliceExact, which set Ignore; the avatar frame is the only
        // row element set to Stop, so it owns the hover for the name card.
        avatarBg.BlockInput = true;
        avatarBg.MouseFilter = MouseFilterEnum.Stop;

        // A non-null copy captured for the hover handlers, so the card shows the name from this
        // build.
        string unitNameCopy = unit.UnitName ?? string.Empty;
        avatarBg.MouseEntered += () =>
        {
            ShowAvatarTooltip(avatarBg, unitNameCopy);
        };
        avatarBg.MouseExited += () =>
        {
            HideAvatarTooltip(avatarBg);
        };

        OfficialSkinPresets.ApplyBox(avatarBg, AVATAR_X, rowY, AVATAR_FRAME_SZ, AVATAR_FRAME_SZ);
        _rowsRoot.AddChild(avatarBg);

        // Tries the resolver's face first, then the avatar loader; if both return null there is no
        // face slot and the frame shows empty.
        var face32 = OfficialBattleAssetResolver.LoadUnitFace32(
            unit.ModelKey,
            unit.UnitName,
            false) ?? OfficialAvatarLoader.LoadUnitAvatar(unit.UnitName);
        if (face32 != null)
        {
            var faceSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn",
                "AvatarFaceSlot");
            faceSlot.BkFramePaths = System.Array.Empty<string>();
            faceSlot.IconFramePaths = System.Array.Empty<string>();
            faceSlot.AllowSelect = false;
            faceSlot.MouseFilter = MouseFilterEnum.Ignore;
            // Mouse filters are applied again on Ready, after the slot's own setup, so neither the
            // slot nor its Icon child takes hover from the avatar frame.
            faceSlot.Ready += () =>
            {
                faceSlot.MouseFilter = MouseFilterEnum.Ignore;
                var icon = faceSlot.GetNodeOrNull<Control>("Icon");
                if (icon != null)
                {
                    icon.MouseFilter = MouseFilterEnum.Ignore;
                }
            };
            OfficialSkinPresets.ApplyBox(faceSlot,
                AVATAR_INNER_PAD, AVATAR_INNER_PAD, AVATAR_INNER_SZ, AVATAR_INNER_SZ);
            avatarBg.AddChild(faceSlot);
            faceSlot.SetRuntimeTexture(face32, 0f);
        }

        string buffBkSpec = TrySpecFromSha(SHA_BUFF_BK) ?? TrySpecFromSha(SHA_ALLIED_BUFF_BK);
        string legacyBuffFrameSpec = TrySpecFromSha(SHA_LEVEL_BG);

        for (int s = 0; s < slotCount; s++)
        {
            var kv = statuses[s];
            var statusName = kv.Key;
            var state = kv.Value;
            // The entry may be null; it feeds the kind label, the permanence rule and the
            // description.
            var entry = OfficialBuffIconLoader.LookupOrRequestBuffVisual(statusName);

            float slotX = SLOT_START_X + s * SLOT_W;
            var cell = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn",
                $"BuffSlot_{unit.UnitNumber}_{s}");
            // Cells are 31 by 44 with the background drawn unstretched; with no spec they get no
            // background frames.
            cell.BkFramePaths = buffBkSpec != null ? new[] { buffBkSpec } : System.Array.Empty<string>();
            cell.BkStretchFlag = 0;
            cell.BkPatchMargins = Vector4I.Zero;
            cell.BkOffset = Vector2.Zero;
            cell.BkSize = OfficialSkinPresets.Vec(31f, 44f);
            cell.IconFramePaths = System.Array.Empty<string>();
            cell.AllowSelect = false;
            // Pass lets the cell raise SlotHovered while the event still goes on to its parent.
            cell.Ready += () =>
            {
                cell.MouseFilter = MouseFilterEnum.Pass;
            };
            OfficialSkinPresets.ApplyBox(cell, slotX, rowY, SLOT_W, SLOT_H);
            _rowsRoot.AddChild(cell);

            var iconSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn",
                "BuffIcon");
            iconSlot.BkFramePaths = System.Array.Empty<string>();
            iconSlot.IconFramePaths = System.Array.Empty<string>();
            iconSlot.AllowSelect = false;
            iconSlot.Ready += () =>
            {
                iconSlot.MouseFilter = MouseFilterEnum.Ignore;
            };
            OfficialSkinPresets.ApplyBox(iconSlot, ICON_OFFSET_X, ICON_OFFSET_Y, ICON_SZ, ICON_SZ);
            // Binding of this icon slot to one unit, status and source skill; stored as meta for
            // the async callback to check.
            string bindSig = $"{unit.UnitNumber}|{statusName}|{state.来源技能Id}";
            // Cache version captured at request time; a later version means this request is stale.
            int capturedCacheVersion = OfficialBuffIconLoader.CacheVersion;
            iconSlot.SetMeta(BuffSlotBindMetaKey, bindSig);
            cell.AddChild(iconSlot);

            var tex = OfficialBuffIconLoader.LoadOrRequest(
                statusName,
                state.来源技能Id,
                true,
                asyncTex =>
                {
                    // Skips if the panel, cell or icon was freed or left the tree, for example
                    // through a rebuild, before the texture arrived.
                    if (!GodotObject.IsInstanceValid(this)
                        || !GodotObject.IsInstanceValid(cell)
                        || !GodotObject.IsInstanceValid(iconSlot)
                        || !cell.IsInsideTree()
                        || !iconSlot.IsInsideTree())
                    {
                        return;
                    }
                    if (OfficialBuffIconLoader.CacheVersion != capturedCacheVersion)
                    {
                        return;
                    }
                    // Skips if the slot's meta no longer matches this request's binding.
                    if (!string.Equals(iconSlot.GetMeta(BuffSlotBindMetaKey, "").AsString(), bindSig, System.StringComparison.Ordinal))
                    {
                        return;
                    }
                    iconSlot.SetRuntimeTexture(asyncTex, 0f);
                    iconSlot.Visible = true;
                });
            // A texture returned at once is shown now; otherwise the icon stays hidden until the
            // callback fills it.
            if (tex != null)
            {
                iconSlot.SetRuntimeTexture(tex, 0f);
                iconSlot.Visible = true;
            }
            else
            {
                iconSlot.Visible = false;
            }

            // Permanent statuses show "-", others their 回合 clamped to 0: 3 shows "3" and -2 shows
            // "0".
            string turnText = IsPermanentStatus(state, entry)
                ? "-"
                : System.Math.Max(0, state.回合).ToString();
            var turnLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                "TurnNum");
            ConfigureRichText(turnLabel, 11, 0x121423, 0, 1, 1, true, TURN_LABEL_H);
            OfficialSkinPresets.ApplyBox(turnLabel, 0f, TURN_LABEL_Y, SLOT_W, TURN_LABEL_H);
            turnLabel.SetContent(turnText);
            cell.AddChild(turnLabel);

            // A badge appears for 层数 above 1 on any status, and for 战意 from 层数 1: 层数 2 shows "2",
            // 战意 with 1 shows "1", and another status with 1 shows none.
            bool showStack = state.层数 > 1 || (string.Equals(statusName, "战意", System.StringComparison.Ordinal) && state.层数 >= 1);
            if (showStack)
            {
                var badgeBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
                    "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
                    "StackBadgeBg");
                SetNineSliceExact(badgeBg, legacyBuffFrameSpec);
                OfficialSkinPresets.ApplyBox(badgeBg, STACK_BADGE_X, STACK_BADGE_Y, STACK_BADGE_W, STACK_BADGE_H);
                cell.AddChild(badgeBg);

                var stackLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
                    "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
                    "StackNum");
                ConfigureRichText(stackLabel, 11, 0xFFFFFF, 0, 1, 1, true, STACK_BADGE_H);
                OfficialSkinPresets.ApplyBox(stackLabel, 0f, 0f, STACK_BADGE_W, STACK_BADGE_H);
                stackLabel.SetContent(state.层数.ToString());
                badgeBg.AddChild(stackLabel);
            }

            // The card content is computed once here, so hovering shows this build's values until
            // the next rebuild.
            var tipInfo = BuildTooltipInfo(statusName, state, entry);
            cell.SlotHovered += () => ShowTooltipFor(cell, tipInfo);
            cell.SlotHoverExited += () => HideTooltipFor(cell);
        }
    }

    // ================================================================
    //  悬浮提示卡
    // ================================================================

    private void ShowTooltipFor(OfficialItemSlot slot, SlotTipInfo info)
    {
        // Does nothing until BuildTooltipCard has created every part of the card.
        if (_tooltipRoot == null || _tipBg == null || _tipTitle == null || _tipKind == null || _tipTurn == null || _tipBody == null)
        {
            return;
        }

        _hoveredSlot = slot;

        _tipTitle.SetContent(info.Title);
        _tipKind.DefaultColorRgb = info.KindColorRgb;
        _tipKind.SetContent(info.KindLabel);
        _tipTurn.SetContent(info.TurnLine);
        _tipBody.SetContent(info.Desc);

        // Body height is the label's content height when it reports a positive one, else its size,
        // and at least 20; content of 60 gives a card of 56 + 60 + 10 = 126.
        float bodyH = System.Math.Max(TIP_MIN_BODY_H, _tipBody.Size.Y);
        if (_tipBody.Display != null && _tipBody.Display.ContentHeight > 0f)
        {
            bodyH = System.Math.Max(TIP_MIN_BODY_H, _tipBody.Display.ContentHeight);
        }
        float cardH = TIP_BODY_Y + bodyH + 10f;

        OfficialSkinPresets.ApplyBox(_tipBg, 0f, 0f, TIP_W, cardH);
        OfficialSkinPresets.ApplyBox(_tooltipRoot, 0f, 0f, TIP_W, cardH);

        // The card is placed 8 px right of the 24 px icon and 20 px above the slot top: a slot at
        // (900, 300) gives an anchor of (935, 280).
        float statusX = slot.GlobalPosition.X + ICON_OFFSET_X;
        float statusY = slot.GlobalPosition.Y + ICON_OFFSET_Y;
        float anchorX = statusX + ICON_SZ + TIP_GAP_X;
        float anchorY = statusY - TIP_OFFSET_Y;

        Vector2 viewport = GetViewportRect().Size;
        // A viewport dimension of 100 px or less falls back to the game area plus the dock gap and
        // panel width, or the game height.
        float vw = viewport.X > 100f ? viewport.X : UIManager.GAME_W + 10f + MIN_PANEL_W;
        float vh = viewport.Y > 100f ? viewport.Y : UIManager.GAME_H;

        // If the card would pass the right margin it flips to the slot's left; with a width of
        // 1000 and slot x 900, 935 + 256 exceeds 994, so x becomes 900 - 262 = 638. If that is
        // under 6, it is pinned as far right as fits.
        if (anchorX + TIP_W > vw - 6f)
        {
            float leftX = slot.GlobalPosition.X - TIP_W - 6f;
            anchorX = leftX >= 6f ? leftX : System.Math.Max(6f, vw - TIP_W - 6f);
        }
        if (anchorX < 6f)
        {
            anchorX = 6f;
        }

        // When flipped left, the card is not allowed above the panel's top edge plus 6 px.
        if (anchorX < slot.GlobalPosition.X)
        {
            // 卡片翻到格子左侧时，不高于面板顶边内缩 6 像素
            float aboveH = GlobalPosition.Y;
            if (anchorY < aboveH + 6f)
            {
                anchorY = aboveH + 6f;
            }
        }

        // Keeps a 6 px bottom margin: with height 600, a 126 px card and anchor y 500, y becomes
        // 468; a card taller than the screen is pinned at 6.
        if (anchorY + cardH > vh - 6f)
        {
            anchorY = System.Math.Max(6f, vh - cardH - 6f);
        }
        if (anchorY < 6f)
        {
            anchorY = 6f;
        }

        // Global anchors are turned into positions relative to this panel.
        _tooltipRoot.Position = OfficialSkinPresets.Vec(
            anchorX - GlobalPosition.X,
            anchorY - GlobalPosition.Y);
        _tooltipRoot.Visible = true;
        // Moved to the last child so it draws above the rows.
        MoveChild(_tooltipRoot, GetChildCount() - 1);
    }

    private void HideTooltipFor(OfficialItemSlot slot)
    {
        // Only the owning cell may hide the card, so an exit from the previous cell arriving after
        // entry into the next one does not hide it.
        if (_hoveredSlot == slot)
        {
            HideTooltip();
        }
    }

    private void ShowAvatarTooltip(OfficialNineSlice avatarBg, string unitName)
    {
        if (_avatarTipRoot == null || _avatarTipLabel == null)
        {
            return;
        }

        // HideTooltip also clears the name card's state, so it has to run before that state is set
        // below.
        HideTooltip();
        // A blank name shows a fixed fallback label; other names are trimmed.
        string line = string.IsNullOrWhiteSpace(unitName) ? "单位" : unitName.Trim();

        _hoveredAvatarNode = avatarBg;
        _avatarTooltipText = line;

        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        // Measures at 16 px with the UI font; without a font it assumes 16 px per character.
        float measured = font?.GetStringSize(line, HorizontalAlignment.Left, -1f, 16,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction.Auto, TextServer.Orientation.Horizontal).X
            ?? line.Length * 16f;
        // Width is text plus 20, kept between 64 and 180: a measured 48 gives 68 and 200 gives
        // 180.
        float cardW = System.Math.Clamp(measured + 20f, 64f, 180f);

        OfficialSkinPresets.ApplyBox(_avatarTipRoot, 0f, 0f, cardW, BTN_H);
        OfficialSkinPresets.ApplyBox(_avatarTipLabel, 8f, 2f, cardW - 16f, TIP_LINE_H);
        _avatarTipLabel.SetContent(line);

        Vector2 viewport = GetViewportRect().Size;
        float vw = viewport.X > 100f ? viewport.X : UIManager.GAME_W + 10f + MIN_PANEL_W;
        // Centred over the 44 px frame and kept 6 px inside the viewport; a 68 px card over a
        // frame at x 40 starts at 28.
        float anchorX = avatarBg.GlobalPosition.X + (AVATAR_FRAME_SZ - cardW) * 0.5f;
        anchorX = System.Math.Clamp(anchorX, 6f, System.Math.Max(6f, vw - cardW - 6f));
        // Sits 30 px above the frame, or at 6 px when that would leave the screen.
        float anchorY = avatarBg.GlobalPosition.Y - BTN_H - 4f;
        if (anchorY < 6f)
        {
            anchorY = 6f;
        }

        _avatarTipRoot.Position = OfficialSkinPresets.Vec(
            anchorX - GlobalPosition.X,
            anchorY - GlobalPosition.Y);
        _avatarTipRoot.Visible = true;
        MoveChild(_avatarTipRoot, GetChildCount() - 1);
    }

    private void HideAvatarTooltip(OfficialNineSlice avatarBg)
    {
        // Same ownership check as HideTooltipFor, for the avatar frames.
        if (_hoveredAvatarNode == avatarBg)
        {
            HideAvatarTooltip();
        }
    }

    private void HideAvatarTooltip()
    {
        _hoveredAvatarNode = null;
        _avatarTooltipText = string.Empty;
        if (_avatarTipRoot != null)
        {
            _avatarTipRoot.Visible = false;
        }
    }

    private void HideTooltip()
    {
        // Clears both cards and their owners.
        _hoveredSlot = null;
        if (_tooltipRoot != null)
        {
            _tooltipRoot.Visible = false;
        }
        HideAvatarTooltip();
    }

    // ================================================================
    //  布局辅助
    // ================================================================

    private static readonly HashSet<string> InternalHiddenStatusNames = new(System.StringComparer.Ordinal)
    {
        "受伤视觉",
        "死亡视觉"
    };

    /// <summary>
    /// Keys folded into a single synthetic 战意 cell instead of being shown on their own;
    /// FilterDisplayStatuses maps each to a level.
    /// </summary>
    private static readonly HashSet<string> WillVisualOverlayKeys = new(System.StringComparer.Ordinal)
    {
        "战意",
        "战意1",
        "战意2",
        "战意3",
        "official:9560",
        "official:9592",
        "official:9593",
        "official:1564_ad1",
        "official:1565_ad1",
        "official:1565_ad2",
        "official:1566_ad1",
        "official:1566_ad2",
        "official:1566_ad3"
    };

    /// <summary>
    /// Keeps displayable statuses in dictionary order, drops blanks, internal names, catalog-hidden
    /// entries and the visual_receipt or command_state categories, and merges the 战意 keys into one
    /// level placed first.
    /// </summary>
    private static List<System.Collections.Generic.KeyValuePair<string, Lordemex.Client.Battle.Visual.StatusVisualState>> FilterDisplayStatuses(BattleUnitEntity unit)
    {
        var list = new List<System.Collections.Generic.KeyValuePair<string, Lordemex.Client.Battle.Visual.StatusVisualState>>();
        // The level starts from the unit's own 战意, with negatives treated as 0.
        int willLv = System.Math.Max(0, unit.战意);

        if (unit.状态特效字典 != null && unit.状态特效字典.Count > 0)
        {
            foreach (var kv in unit.状态特效字典)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                {
                    continue;
                }
                if (InternalHiddenStatusNames.Contains(kv.Key))
                {
                    continue;
                }

                if (WillVisualOverlayKeys.Contains(kv.Key))
                {
                    // Numbered keys map to fixed levels; a plain 战意 key uses its 层数. With unit 战意
                    // 1 and a 战意2 key present the level becomes 2.
                    int lv = kv.Key switch
                    {
                        "战意3" or "official:9593" or "official:1566_ad1" or "official:1566_ad2" or "official:1566_ad3" => 3,
                        "战意2" or "official:9592" or "official:1565_ad1" or "official:1565_ad2" => 2,
                        "战意1" or "official:9560" or "official:1564_ad1" => 1,
                        _ => System.Math.Max(0, kv.Value.层数)
                    };
                    if (lv > willLv)
                    {
                        willLv = lv;
                    }
                    continue;
                }

                var def = ClientStatusCatalog.Get(kv.Key);
                if (def != null)
                {
                    // Statuses missing from the catalog are kept; only a catalog entry can hide
                    // one.
                    if (def.Hidden)
                    {
                        continue;
                    }
                    var cat = def.Category ?? string.Empty;
                    if (string.Equals(cat, "visual_receipt", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cat, "command_state", System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                list.Add(kv);
            }
        }

        if (willLv > 0)
        {
            // The synthetic entry is permanent with 回合 0, so its cell shows "-", a level badge and
            // "(N点)" on the card.
            var willState = new StatusVisualState
            {
                永久 = true,
                回合 = 0,
                层数 = willLv
            };
            list.Insert(0, new System.Collections.Generic.KeyValuePair<string, StatusVisualState>("战意", willState));
        }

        return list;
    }

    /// <summary>
    /// Snapshot of one status card, built when the row is built.
    /// </summary>
    private sealed class SlotTipInfo
    {
        public string Title { get; init; } = string.Empty;
        public string KindLabel { get; init; } = string.Empty;
        public int KindColorRgb { get; init; }
        public string TurnLine { get; init; } = string.Empty;
        public string Desc { get; init; } = string.Empty;
    }

    private static SlotTipInfo BuildTooltipInfo(string statusName, StatusVisualState state, BuffVisualViewDto? entry)
    {
        // Title is the catalog display name when present, else the raw status key.
        var def = ClientStatusCatalog.Get(statusName);
        string title = !string.IsNullOrWhiteSpace(def?.DisplayName)
            ? def.DisplayName
            : statusName;

        string kindLabel = ResolveKindLabel(def, entry);
        // Buff labels get green, the two abnormal labels red, and any other label gold.
        int kindColor = kindLabel switch
        {
            "增益状态" => 0x50F810,
            "普通异常" or "封印异常" => 0xF81D1D,
            _ => 0xFFD966
        };

        // Permanent statuses read as forever, others their 回合 clamped to 0; 战意 adds "(N点)" from 1,
        // others "(N层)" from 2.
        string turnLine = IsPermanentStatus(state, entry)
            ? "持续回合:永久"
            : $"持续回合:{System.Math.Max(0, state.回合)}";
        if (string.Equals(statusName, "战意", System.StringComparison.Ordinal) && state.层数 >= 1)
        {
            turnLine = $"{turnLine} ({state.层数}点)";
        }
        else if (state.层数 > 1)
        {
            turnLine = $"{turnLine} ({state.层数}层)";
        }

        // Dispellable entries add a green marker after the turn line.
        if (entry != null && entry.Dispellable)
        {
            turnLine += "  " + OfficialSkinPresets.WrapColor(0x50F810, "可驱散", "#D");
        }

        string desc = BuildEffectDescription(statusName, state, def, entry);

        return new SlotTipInfo
        {
            Title = title,
            KindLabel = kindLabel,
            KindColorRgb = kindColor,
            TurnLine = turnLine,
            Desc = desc
        };
    }

    private static string ResolveKindLabel(StatusDisplayMetaDto? def, BuffVisualViewDto? entry)
    {
        // The entry's label wins when it has one, except that a control status labelled "特殊状态" is
        // relabelled as a seal abnormality.
        if (entry != null && !string.IsNullOrWhiteSpace(entry.KindLabel))
        {
            if (def != null && def.IsControl && string.Equals(entry.KindLabel, "特殊状态", System.StringComparison.Ordinal))
            {
                return "封印异常";
            }
            return entry.KindLabel;
        }
        // Without an entry label: control, then buff markers, then debuff markers, else "特殊状态".
        // Kind and category compare case-insensitively, the sign text exactly.
        if (def != null)
        {
            if (def.IsControl)
            {
                return "封印异常";
            }
            var category = def.Category ?? string.Empty;
            var sign = def.BuffDebuff ?? string.Empty;
            if (string.Equals(def.Kind, "buff", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "buff", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(sign, "增益", System.StringComparison.Ordinal))
            {
                return "增益状态";
            }
            if (string.Equals(def.Kind, "debuff", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "debuff", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(sign, "减益", System.StringComparison.Ordinal))
            {
                return "普通异常";
            }
        }
        return "特殊状态";
    }

    private static string BuildEffectDescription(string statusName, StatusVisualState state, StatusDisplayMetaDto? def, BuffVisualViewDto? entry)
    {
        // Joins lines from the catalog value, shield, rendered tooltip template and entry
        // description, falling back to the status key when all are empty.
        var sb = new System.Text.StringBuilder();

        if (def != null)
        {
            string template = def.EffectText ?? string.Empty;
            string valueField = def.ValueField ?? string.Empty;
            string unit = def.ValueUnit ?? "点";
            // The catalog value line appears only when the named field has a non-blank value; it
            // uses the template, else the field name, followed by the unit text, which defaults to
            // 点.
            if (!string.IsNullOrWhiteSpace(valueField)
                && state.Fields != null
                && state.Fields.TryGetValue(valueField, out var v)
                && !string.IsNullOrWhiteSpace(v))
            {
                if (!string.IsNullOrWhiteSpace(template))
                {
                    sb.Append(template).Append(' ').Append(v).Append(unit);
                }
                else
                {
                    sb.Append(valueField).Append(": ").Append(v).Append(unit);
                }
            }

            if (state.护盾值 > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append("剩余护盾值 ").Append(state.护盾值).Append('点');
            }

            if (!string.IsNullOrWhiteSpace(def.Tooltip))
            {
                // Template variables are 回合, 层数 and 护盾值, and any Fields entry with the same key
                // overrides them.
                var vars = new System.Collections.Generic.Dictionary<string, System.Object?>
                {
                    ["回合"] = state.回合,
                    ["层数"] = state.层数,
                    ["护盾值"] = state.护盾值
                };
                if (state.Fields != null)
                {
                    foreach (var kv in state.Fields)
                    {
                        vars[kv.Key] = kv.Value;
                    }
                }
                string rendered = TemplateInterpolator.Render(def.Tooltip, null, vars);
                if (!string.IsNullOrWhiteSpace(rendered))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('\n');
                    }
                    sb.Append(rendered);
                }
            }
            else if (sb.Length == 0 && !string.IsNullOrWhiteSpace(template))
            {
                sb.Append(template);
            }
        }
        else if (state.护盾值 > 0)
        {
            sb.Append("剩余护盾值 ").Append(state.护盾值).Append('点');
        }

        // The entry text is used when nothing else was written; otherwise it is appended only when
        // it is new text and the catalog has no tooltip template.
        if (entry != null && !string.IsNullOrWhiteSpace(entry.Desc))
        {
            string formattedDesc = FormatOfficialDesc(entry.Desc, state);
            if (sb.Length == 0)
            {
                sb.Append(formattedDesc);
            }
            else if (!sb.ToString().Contains(formattedDesc, System.StringComparison.Ordinal)
                && formattedDesc.Length > 0
                && !(def?.Tooltip?.Length > 0))
            {
                sb.Append('\n').Append(formattedDesc);
            }
        }

        // A tooltip template that rendered blank is used raw as the last resort before the key.
        if (sb.Length == 0)
        {
            if (!string.IsNullOrWhiteSpace(def?.Tooltip))
            {
                sb.Append(def.Tooltip);
            }
        }

        return sb.Length > 0 ? sb.ToString() : statusName;
    }

    private static string FormatOfficialDesc(string rawDesc, StatusVisualState state)
    {
        if (string.IsNullOrEmpty(rawDesc))
        {
            return string.Empty;
        }
        // Rounds fall back to 层数 (at least 1) when 回合 is 0 or less; replacement order matters, so
        // "%d回合" takes the rounds before the bare "%d" gets the stack count. With 回合 4 and 层数 0,
        // "%d回合, %d" becomes "4回合, 1".
        string rounds = state.回合 > 0 ? state.回合.ToString() : System.Math.Max(1, state.层数).ToString();
        return rawDesc
            .Replace("d%回合", rounds + "回合", System.StringComparison.Ordinal)
            .Replace("%d回合", rounds + "回合", System.StringComparison.Ordinal)
            .Replace("%d次", $"{System.Math.Max(1, state.层数)}次", System.StringComparison.Ordinal)
            .Replace("%d层", $"{System.Math.Max(1, state.层数)}层", System.StringComparison.Ordinal)
            .Replace("%d", System.Math.Max(1, state.层数).ToString(), System.StringComparison.Ordinal);
    }

    private static bool IsPermanentStatus(StatusVisualState state, BuffVisualViewDto? entry)
    {
        // Permanent if flagged or 回合 is 50 or more, e.g. 99, or if the entry says permanent while
        // 回合 is 0 or less.
        if (state.永久 || state.回合 >= 50)
        {
            return true;
        }
        return entry != null && entry.IsPermanent && state.回合 <= 0;
    }

    // ================================================================
    //  工具
    // ================================================================

    private static string? TrySpecFromSha(string sha256)
    {
        return OfficialUiTextureLoader.TryBuildSpecFromSha(sha256);
    }

    private static void SetNineSliceExact(OfficialNineSlice slice, string? spec)
    {
        // Unstretched frame with no margins and no input, so the pointer passes through to the
        // parent.
        slice.FramePaths = string.IsNullOrEmpty(spec) ? System.Array.Empty<string>() : new[] { spec };
        slice.StretchFlag = 0;
        slice.PatchMargins = Vector4I.Zero;
        slice.BlockInput = false;
        slice.MouseFilter = MouseFilterEnum.Ignore;
    }

    private static void SetNineSlicePatch(OfficialNineSlice slice, string? spec, Vector4I patchMargins)
    {
        // Same as SetNineSliceExact but with stretch mode 3 and the given margins.
        slice.FramePaths = string.IsNullOrEmpty(spec) ? System.Array.Empty<string>() : new[] { spec };
        slice.StretchFlag = 3;
        slice.PatchMargins = patchMargins;
        slice.BlockInput = false;
        slice.MouseFilter = MouseFilterEnum.Ignore;
    }

    private static void ConfigureRichText(
        OfficialRichText rt,
        int fontSize,
        int defaultColorRgb,
        int edgeLen,
        int alignMode,
        int verticalBoundAlign,
        bool singleLine,
        float boundHeight)
    {
        // Every label made here has fixed width and ignores the mouse, so text never takes hover
        // from the cells or frames beneath it.
        rt.FontSize = fontSize;
        rt.DefaultColorRgb = defaultColorRgb;
        rt.EdgeLen = edgeLen;
        rt.AlignMode = alignMode;
        rt.VerticalBoundAlign = verticalBoundAlign;
        rt.SingleLine = singleLine;
        rt.AutoWidth = false;
        rt.BoundHeight = boundHeight;
        rt.MouseFilter = MouseFilterEnum.Ignore;
    }
}
