/*
 * Shows one character's meridian state from the character service, lets the player stage node
 * picks locally, and sends changes back as named operations. OnOpened and Refresh work out which
 * character is active and call RequestStateForCurrentCharacter. A successful fetch goes through
 * ApplyMeridianState, which stores the state, records a store snapshot, warms icons, chooses the
 * stream tab and seeds _pendingNodes. RenderCurrentState then redraws the tabs, buttons, counters,
 * the seven-layer grid and the skill lists. Grid clicks change only _pendingNodes, through
 * TryLocalToggleNode. Every button goes through DispatchOpAsync, which holds _opInFlight while a
 * request is out and then applies the returned state or fetches it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 奇经八脉面板（窗口ID=80）。流派分页、七层点穴网格和特色技能列表集成在同一个官方套件外壳下。
///
/// 数据源：CharacterService.GetMeridianStateAsync / ExecuteMeridianOpAsync。本面板只做本地预览。
/// 所有可用性校验以服务端返回的 state（ActiveNodes/RefinedDan/NextDanCost）为准。本地预览只用于
/// 禁用按钮和计数标签，不会写入服务端。
///
/// 渲染策略：
///  - 七层网格（RefPanelNode{Z}_{X}）：显示节点图标、选中框、可点提示、侵蚀环和上下层连线
///  - 第 8/9 层额外能力/称谓：第七层已选或满丹时点亮，监视法同步显示
///  - 特色技能：按解锁条目数分入 4/6/9 项三套列表，只显示其中一套
///  - ⓘ说明：悬停 PanelHelp 时显示 PanelTips；点击「不再提示」后不再弹出
/// </summary>
public partial class MeridianPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to WindowId in _Ready before the base class runs.
    /// </summary>
    public const int WINDOW_ID = 80;

    /// <summary>
    /// Every bound control is looked up through this shell. Its Size drives FixedSize and the
    /// panel's own size, and _ExitTree disposes it.
    /// </summary>
    private OfficialPanelShell? _shell;
    /// <summary>
    /// Holds the three skill lists; RenderCurrentState calls its Refresh at the end of every
    /// render.
    /// </summary>
    private OfficialKitBindings? _bindings;

    // ── 头部：流派分页 + 流派简介 ──
    private OfficialTabGroup? _streamTabs;
    /// <summary>
    /// RenderCurrentState moves this marker onto the tab button of the server's active stream and
    /// hides it when no stream name matches.
    /// </summary>
    private OfficialNineSlice? _imageUsing;
    private OfficialRichText? _streamNameLabel;
    private OfficialRichText? _streamDescLabel;
    private OfficialNineSlice? _streamIcon;               // 流派图标（ImageLiupaiIcon）
    /// <summary>流派图标上的文字：把流派名首字画在图标中央。</summary>
    private OfficialRichText? _streamIconGlyph;
    /// <summary>
    /// BindShellControls fills both arrays with exactly three entries. An entry is null when its
    /// field is missing, so render checks each index. Label i and badge i are shown or hidden
    /// together.
    /// </summary>
    private OfficialRichText[] _positionLabels = System.Array.Empty<OfficialRichText>();     // RichLabelPosition0..2
    private OfficialNineSlice[] _positionBadges = System.Array.Empty<OfficialNineSlice>();   // ImagePosition0..2（未使用时整框隐藏）

    // ── 底部按钮（PanelButtom）──
    private OfficialButton? _enableStreamBtn;             // ButtonQiyong（非 using 态时可见）
    /// <summary>
    /// Shown only while the viewed stream is the active stream, which is the opposite of the enable
    /// button.
    /// </summary>
    private OfficialRichText? _enabledTipsLabel;          // RichLabelQYTips（using 态时可见）
    private OfficialButton? _forgetBtn;                   // ButtonForget
    private OfficialButton? _changeSchemeBtn;             // ButtonChange
    /// <summary>
    /// Flips _showPointInfo; its caption names the view the next click switches to.
    /// </summary>
    private OfficialButton? _lookBtn;                     // ButtonLook（操作⇆乾元丹 切换）

    // ── 方案条（PanelFangan，只用 EditFangan + ButtonEdit）──
    private OfficialTabGroup? _schemeTabs;                // GroupButtonGroup（底部方案条）
    /// <summary>
    /// RenderCurrentState writes the active scheme's name here whenever the text differs from it.
    /// </summary>
    private OfficialInput? _schemeNameInput;              // EditFangan
    private OfficialButton? _schemeRenameBtn;             // ButtonEdit

    // ── 点穴态（PanelPointInfo）──
    private Control? _pointInfoPanel;
    /// <summary>
    /// Filled from the local preview of staged nodes, not from the server's committed count.
    /// </summary>
    private OfficialRichText? _addedNumLabel;
    private OfficialRichText? _availableNumLabel;
    private OfficialRichText? _canExchangeNumLabel;
    private OfficialRichText? _selectedNumLabel;
    private OfficialButton? _cancelBtn;
    private OfficialButton? _commitBtn;
    /// <summary>
    /// Created in code inside the point-info panel rather than bound from the scene; it sends
    /// refine_dan.
    /// </summary>
    private OfficialButton? _refineDanBtn;

    // ── 环带区（法宝/神器/额外能力/称谓）──
    private OfficialItemSlot? _fabaoSlot;                 // ItemFabao
    private OfficialRichText? _fabaoNameLabel;
    private OfficialItemSlot? _shenqiSlot;                // ItemShenqi
    private OfficialRichText? _shenqiNameLabel;
    private OfficialNineSlice? _extraAbilitySlot;         // ImageImage2
    private OfficialNineSlice? _extraAbilitySelected;     // ImageImage11
    /// <summary>
    /// Created by EnsureIconPlayer on the extra-ability slot and fed by the node that
    /// FindSpecialNode returns for layer 8.
    /// </summary>
    private OfficialFramePlayer? _extraAbilityPlayer;     // 第 8 层额外能力
    private OfficialNineSlice? _titleSlot;                // ImageImage
    private OfficialNineSlice? _titleSelected;            // ImageImage8
    private OfficialFramePlayer? _titlePlayer;            // 第 9 层称谓
    private OfficialNineSlice? _extraTitleConn;           // ImageImage9
    /// <summary>
    /// Shown or hidden together with _imageYanBg, using the same "reached" flag as the layer 8/9
    /// slots.
    /// </summary>
    private OfficialNineSlice? _animateYan;               // 监视法（第七层已选或满丹时显示）
    private OfficialNineSlice? _imageYanBg;               // 监视法底衬

    // ── 技能说明（ⓘ + PanelTips）──
    private Control? _panelHelp;
    private Control? _panelTips;
    private OfficialRichText? _noRemindLabel;

    // ── 节点槽（1x1 … 7x3；槽位本身是官方样式 OfficialNineSlice，内嵌节点图标 Player）──
    private sealed class NodeCellSlot
    {
        /// <summary>
        /// Used as the key into _nodeCells and matched against MeridianNodeDto.Z/X to find the node
        /// for a cell.
        /// </summary>
        public int Z, X;                                  // 层(1..7) × 选项索引(1..3)
        public Control Root = default!;                   // RefPanelNode{Z}_{X}
        public OfficialNineSlice? ImageIcon;              // ImageIcon（槽位本体）
        public OfficialFramePlayer? IconPlayer;           // 节点图标播放器
        /// <summary>
        /// Shows the first character of the node name, only when no texture could be loaded at all.
        /// </summary>
        public OfficialRichText? FallbackGlyph;           // 图标缺图时的汉字兜底
        public OfficialNineSlice? SelectedRect;           // ImageSelectedRect（已选）
        public OfficialNineSlice? ShowAvailable;          // AnimateShowAvailable（可点）
        public OfficialNineSlice? Ultimate;               // ImageUltimate（第七层已选）
        public OfficialNineSlice? Update;                 // ImageUpdate（当前不显示）
        public OfficialNineSlice? Qinshi;                 // ImageQinshi（侵蚀）
        public Control? PanelQinshi;                      // PanelQinshi（侵蚀环）
        /// <summary>
        /// Each pair is a grey base line and a lit line; SetConnector makes at most one of the two
        /// visible.
        /// </summary>
        public OfficialNineSlice? HorizonLeft, HorizonLeftLit;   // ImageHorizonLeftConnect[1]
        public OfficialNineSlice? DownConnect, DownConnectLit;   // ImageDownConnect[1]
        public OfficialNineSlice? LeftConnect, LeftConnectLit;   // ImageLeftConnect[1]
        public OfficialNineSlice? HorizonRight, HorizonRightLit; // ImageHorizonRightConnect[1]
        public OfficialNineSlice? RightConnect, RightConnectLit; // ImageRightConnect[1]
    }

    /// <summary>
    /// One entry per cell found in the shell, at most 21 (7 layers × 3 options); cells missing from
    /// the scene have no entry.
    /// </summary>
    private readonly Dictionary<(int Z, int X), NodeCellSlot> _nodeCells = new();
    private readonly List<OfficialFramePlayer> _skillRowPlayers = new();

    // ── 巡检判据：距上次渲染后缓存是否已被其它模块刷新 ──
    private int _lastStoreLevel = -1;
    /// <summary>
    /// Initialised to -1 like the other four fields. RecordStoreSnapshot overwrites all five after
    /// each applied state, and -1 also stands for a field that was missing when read.
    /// </summary>
    private long _lastStoreExp = -1;
    private long _lastStoreSilver = -1;
    private long _lastStoreWalletVer = -1;
    private long _lastStoreWalletTicks = -1;

    /// <summary>
    /// Updated on open, when Refresh sees the character change, when a fetch starts, and when a
    /// state is applied.
    /// </summary>
    private long _expectedCharId;
    /// <summary>
    /// Raised on open, on a character switch and at the start of every fetch. A fetch applies its
    /// result only if its own number is still current, so older responses are dropped.
    /// </summary>
    private long _querySeq;
    /// <summary>
    /// Zero means none. While _loadingCharacterId is set, Refresh starts no second fetch; the
    /// fetch's finally block clears it.
    /// </summary>
    private long _loadedCharacterId;
    private long _loadingCharacterId;

    /// <summary>
    /// Null until the first successful fetch and again after a character switch. While it is null,
    /// RenderCurrentState only disables the action buttons.
    /// </summary>
    private MeridianStateDto? _state;
    /// <summary>
    /// True from just before a request is sent until its finally block. It disables the action
    /// buttons, blocks a second DispatchOpAsync, and stops Refresh from refetching.
    /// </summary>
    private bool _opInFlight;
    /// <summary>
    /// Index into _state.Streams of the tab being viewed, which may differ from the active stream;
    /// readers clamp it.
    /// </summary>
    private int _selectedStreamIdx;
    /// <summary>
    /// Node names staged locally, seeded from the committed ActiveNodes. The grid shows them only
    /// while the active stream is viewed, and commit_nodes sends them.
    /// </summary>
    private readonly List<string> _pendingNodes = new();
    /// <summary>
    /// True when _pendingNodes and _state.ActiveNodes differ as case-insensitive sets, which
    /// decides whether Commit is enabled.
    /// </summary>
    private bool _hasPendingEdit;
    /// <summary>
    /// Chooses between the point-info panel and the Forget/Switch buttons. It starts true, and
    /// every accepted node click sets it true again.
    /// </summary>
    private bool _showPointInfo = true;

    /// <summary>最近一次预热图标时对应的 school；school 未变时不重新预热。</summary>
    private string _cachedStreamIconsSchool = string.Empty;
    /// <summary>已预热图标的去重集合（IconAlias / 技能名）；同一个键不会重复预热。</summary>
    private readonly HashSet<string> _requestedIconKeys = new(StringComparer.Ordinal);
    /// <summary>最近一次显示的节点 Tooltip 键，用来避免连续 MouseEnter 重复弹出。</summary>
    private string _hoveredTooltipKey = string.Empty;
    /// <summary>
    /// Set only by clicking the no-remind label; nothing in this class sets it back, so tips stay
    /// suppressed for the life of the panel.
    /// </summary>
    private bool _tipsDismissed;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    /// <summary>巡检订阅：角色、队伍排序、队伍成员、钱包。</summary>
    protected override StoreField[] DependsOn => new[]
    {
        StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership, StoreField.Wallet,
    };

    /// <summary>
    /// Falls back to a fixed 616×509 box until the shell is mounted.
    /// </summary>
    public override Vector2 FixedSize => _shell != null ? _shell.Size : OfficialSkinPresets.Vec(616f, 509f);

    /// <summary>
    /// Window settings are assigned before base._Ready reads them. The shell is mounted afterwards,
    /// and the controls and skill lists need that shell, so their binding comes last.
    /// </summary>
    public override void _Ready()
    {
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();

        _shell = OfficialPanelShell.Mount(this, "meridian", null, null);
        // Panel size follows the shell's scene size, both as its minimum and its current size.
        CustomMinimumSize = Size = _shell.Size;
        BindShellControls();

        // 技能名单：三套列表数据化填充，按条目数只显示其中一套
        BindSkillLists();
        // 延迟一帧：按外壳尺寸定尺寸、同步背景并居中
        CallDeferred(MethodName.FitAndCenter);
    }

    /// <summary>
    /// Raising _querySeq makes any fetch still in flight from an earlier opening discard its
    /// result; the forced fetch then replaces any leftover staged edit.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();
        _expectedCharId = ResolveActiveCharacterId();
        _querySeq++;
        _hasPendingEdit = false;
        _pendingNodes.Clear();
        RequestStateForCurrentCharacter(force: true);
    }

    /// <summary>
    /// Hides any node or slot tooltip still shown, because MouseExited may not fire once the panel
    /// is closed.
    /// </summary>
    public override void OnClosed()
    {
        TooltipManager.Instance?.HideTooltip();
        base.OnClosed();
    }

    /// <summary>
    /// Bindings are disposed before the shell they were built on, and both fields are cleared.
    /// </summary>
    public override void _ExitTree()
    {
        _bindings?.Dispose();
        _bindings = null;
        _shell?.Dispose();
        _shell = null;
        base._ExitTree();
    }

    /// <summary>
    /// Keeps the panel the size of the shell and redraws the background right away after a layout
    /// pass.
    /// </summary>
    public override void Relayout()
    {
        base.Relayout();
        if (_shell != null)
        {
            CustomMinimumSize = Size = _shell.Size;
            SyncBackgroundNow();
        }
    }

    /// <summary>
    /// Runs one frame after _Ready; by then the panel may have been freed or the shell disposed,
    /// hence the guard.
    /// </summary>
    private void FitAndCenter()
    {
        if (!GodotObject.IsInstanceValid(this) || _shell == null) return;
        CustomMinimumSize = Size = _shell.Size;
        SyncBackgroundNow();
        CenterOnGameArea();
    }

    /// <summary> 在 IsVisibleInTree 时读取 ClientStore.Characters，按角色身份巡检。 </summary>
    protected override void Refresh()
    {
        // Hidden panels do no polling work at all; the next Refresh while visible catches up.
        if (!IsVisibleInTree()) return;
        long cid = ResolveActiveCharacterId();
        // Another character became active: everything tied to the old one is dropped, the empty
        // state is rendered with the actions disabled, and a new fetch starts. When cid is 0 (no
        // characters) the panel stays empty.
        if (cid != _expectedCharId)
        {
            _expectedCharId = cid;
            _state = null;
            _loadedCharacterId = 0;
            _loadingCharacterId = 0;
            _hasPendingEdit = false;
            _pendingNodes.Clear();
            _querySeq++;
            RenderCurrentState();
            if (cid > 0) RequestStateForCurrentCharacter(force: true);
            return;
        }

        // 角色 ID 未变：还没有状态时补拉一次；已有状态且缓存字段变化时，保留未提交编辑并后台重拉。
        // _opInFlight 时由 DispatchOpAsync 自己收尾；已有请求在途时不重复发起。
        if (cid > 0 && !_opInFlight && _loadingCharacterId == 0 && _state == null)
            RequestStateForCurrentCharacter(force: true);
        else if (cid > 0 && !_opInFlight && _loadingCharacterId == 0 && _state != null && HasStoreStateChanged(cid))
            RequestStateForCurrentCharacter(force: true, preservePending: true);

        // Runs on every visible Refresh, even when no fetch started, so local flags such as
        // _opInFlight are redrawn.
        RenderCurrentState();
    }

    /// <summary> 当前操盘角色：队长优先，其次一号位，再其次 IsActive 的角色，最后取 characters[0]。 </summary>
    private static long ResolveActiveCharacterId()
    {
        // Returns 0 when there is no store or no characters. Example: leader id 7 not in the list
        // and slot-1 id 3 in it gives 3; if neither is present, the first IsActive character is
        // used, otherwise Characters[0].
        var store = ClientStore.Instance;
        if (store == null || store.Characters.Count == 0) return 0;
        long? leaderId = store.PartyLayout?.LeaderCharacterId;
        if (leaderId.HasValue && leaderId.Value > 0 && store.Characters.Any(c => c.Id == leaderId.Value))
            return leaderId.Value;
        long? pos1Id = store.PartyLayout?.Position1CharacterId;
        if (pos1Id.HasValue && pos1Id.Value > 0 && store.Characters.Any(c => c.Id == pos1Id.Value))
            return pos1Id.Value;
        return (store.Characters.FirstOrDefault(c => c.IsActive) ?? store.Characters[0]).Id;
    }

    // ── 巡检判据：只取本角色的等级/经验与钱包字段 ──
    /// <summary>角色等级 + 经验 + 钱包 Silver + 钱包快照版本 + 钱包更新时间，任一变化即触发重拉。</summary>
    private static (int Level, long Exp, long Silver, long WalletVer, long WalletTicks) ReadStoreSnapshot(long characterId)
    {
        // A character that is no longer in the list reads as Level and Exp -1, which also counts
        // as a change against a recorded snapshot.
        var store = ClientStore.Instance;
        var character = store?.Characters.FirstOrDefault(c => c.Id == characterId);
        var wallet = store?.Wallet;
        return (character?.Level ?? -1, character?.Exp ?? -1, wallet?.Silver ?? -1, wallet?.SnapshotVersion ?? -1, wallet?.LastUpdatedAt.Ticks ?? -1);
    }

    private void RecordStoreSnapshot(long characterId)
    {
        // Called from ApplyMeridianState, so later comparisons measure change since the state now
        // shown was fetched.
        var snap = ReadStoreSnapshot(characterId);
        _lastStoreLevel = snap.Level;
        _lastStoreExp = snap.Exp;
        _lastStoreSilver = snap.Silver;
        _lastStoreWalletVer = snap.WalletVer;
        _lastStoreWalletTicks = snap.WalletTicks;
    }

    private bool HasStoreStateChanged(long characterId)
    {
        var snap = ReadStoreSnapshot(characterId);
        // Any one of the five values differing is enough. Example: only Silver going from 500 to
        // 450 triggers a background refetch that keeps staged edits.
        return snap.Level != _lastStoreLevel ||
               snap.Exp != _lastStoreExp ||
               snap.Silver != _lastStoreSilver ||
               snap.WalletVer != _lastStoreWalletVer ||
               snap.WalletTicks != _lastStoreWalletTicks;
    }

    // ── 拉服务端状态（force=false 时已加载或加载中就跳过；结果按 _querySeq 隔离）──
    private async void RequestStateForCurrentCharacter(bool force, bool preservePending = false)
    {
        long cid = ResolveActiveCharacterId();
        if (cid <= 0) return;
        // With force false, the call is skipped when this character is already loaded or loading.
        if (!force && (_loadingCharacterId == cid || _loadedCharacterId == cid)) return;
        var svc = ServiceLocator.Get<ICharacterService>();
        if (svc == null) return;

        long reqCid = cid;
        // Taking a fresh sequence number invalidates every earlier fetch still waiting.
        long seq = ++_querySeq;
        _expectedCharId = reqCid;
        _loadingCharacterId = reqCid;
        try
        {
            var state = await svc.GetMeridianStateAsync(reqCid);
            if (!GodotObject.IsInstanceValid(this)) return;
            // The result is dropped if the panel's character changed or a newer fetch or open
            // happened while this one was awaited.
            if (reqCid != ResolveActiveCharacterId() || seq != _querySeq) return;
            // A null or unsuccessful reply leaves the current _state and staged nodes untouched.
            if (state != null && state.Success) ApplyMeridianState(state, preservePending);
        }
        finally
        {
            // The loading mark is cleared only if it still names this character, so a fetch
            // started later for someone else keeps its mark.
            if (_loadingCharacterId == reqCid) _loadingCharacterId = 0;
        }
    }

    // ── 绑定 .tscn 内的官方套件子节点（流派/按钮/方案条/点穴/技能说明）──
    private void BindShellControls()
    {
        if (_shell == null) return;

        // Every TryField result is cast with "as", so a missing or differently typed field leaves
        // the reference null and its wiring is skipped.
        _streamTabs = _shell.TryField("GroupButtonTab") as OfficialTabGroup;
        if (_streamTabs != null) _streamTabs.TabSelected += OnStreamTabSelected;
        _imageUsing = _shell.TryField("ImageUsing") as OfficialNineSlice;
        _streamNameLabel = _shell.TryField("RichLabelLiupaiName") as OfficialRichText;
        _streamDescLabel = _shell.TryField("RichLabelLiupaiDesc") as OfficialRichText;
        _streamIcon = _shell.TryField("ImageLiupaiIcon") as OfficialNineSlice;
        // 流派图标上叠一个文字标签，显示流派名首字
        if (_streamIcon != null)
            _streamIconGlyph = OfficialModalHelper.CreateRichLabel(
                _streamIcon, "StreamGlyph", 0, 0,
                _streamIcon.Size.X, _streamIcon.Size.Y, "", 18, 1,
                colorRgb: 0xFFD966, edgeLen: 1);
        // Position labels and badges are bound by fixed index 0..2; RenderCurrentState fills them
        // from the stream's Role tokens.
        _positionLabels = new[]
        {
            _shell.TryField("RichLabelPosition0") as OfficialRichText,
            _shell.TryField("RichLabelPosition1") as OfficialRichText,
            _shell.TryField("RichLabelPosition2") as OfficialRichText,
        };
        _positionBadges = new[]
        {
            _shell.TryField("ImagePosition0") as OfficialNineSlice,
            _shell.TryField("ImagePosition1") as OfficialNineSlice,
            _shell.TryField("ImagePosition2") as OfficialNineSlice,
        };

        _enableStreamBtn = _shell.TryField("ButtonQiyong") as OfficialButton;
        if (_enableStreamBtn != null) _enableStreamBtn.Activated += OnEnableStreamClicked;
        _enabledTipsLabel = _shell.TryField("RichLabelQYTips") as OfficialRichText;
        _forgetBtn = _shell.TryField("ButtonForget") as OfficialButton;
        if (_forgetBtn != null) _forgetBtn.Activated += OnForgetClicked;
        _changeSchemeBtn = _shell.TryField("ButtonChange") as OfficialButton;
        if (_changeSchemeBtn != null) _changeSchemeBtn.Activated += OnSwitchSchemeClicked;
        _lookBtn = _shell.TryField("ButtonLook") as OfficialButton;
        if (_lookBtn != null) _lookBtn.Activated += OnTogglePointInfoClicked;

        _schemeTabs = _shell.TryField("GroupButtonGroup") as OfficialTabGroup;   // 底部方案条
        if (_schemeTabs != null) _schemeTabs.TabSelected += OnSchemeTabSelected;
        // Dotted paths reach controls nested inside a sub-panel of the shell.
        _schemeNameInput = _shell.TryField("PanelFangan.EditFangan") as OfficialInput;
        // 方案名回车即保存，「改名」按钮同样可用
        if (_schemeNameInput != null) _schemeNameInput.Submitted += _ => OnRenameSchemeClicked();
        _schemeRenameBtn = _shell.TryField("PanelFangan.ButtonEdit") as OfficialButton;
        if (_schemeRenameBtn != null) _schemeRenameBtn.Activated += OnRenameSchemeClicked;

        _fabaoSlot = _shell.TryField("ItemFabao") as OfficialItemSlot;
        _fabaoNameLabel = _shell.TryField("RichLabelFabaoName") as OfficialRichText;
        _shenqiSlot = _shell.TryField("ItemShenqi") as OfficialItemSlot;
        _shenqiNameLabel = _shell.TryField("RichLabelShenqiName") as OfficialRichText;
        _animateYan = _shell.TryField("AnimateYan") as OfficialNineSlice;
        _imageYanBg = _shell.TryField("ImageYanBg") as OfficialNineSlice;

        // Hovering the help area shows the tips panel unless it was dismissed; leaving always
        // hides it.
        _panelHelp = _shell.TryField("PanelHelp");
        if (_panelHelp != null)
        {
            _panelHelp.MouseFilter = Control.MouseFilterEnum.Stop;
            _panelHelp.MouseEntered += () =>
            {
                if (_panelTips != null && !_tipsDismissed) _panelTips.Visible = true;
            };
            _panelHelp.MouseExited += () =>
            {
                if (_panelTips != null) _panelTips.Visible = false;
            };
        }
        // Bound after the hover handlers are attached, which works because those lambdas read the
        // field when the event fires.
        _panelTips = _shell.TryField("PanelTips");
        _noRemindLabel = _shell.TryField("PanelTips.RichLabelNoRemind") as OfficialRichText;
        if (_noRemindLabel != null)
        {
            // Only a left-button press counts; it hides the tips and suppresses them from then on.
            _noRemindLabel.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    _tipsDismissed = true;
                    if (_panelTips != null) _panelTips.Visible = false;
                }
            };
        }

        _pointInfoPanel = _shell.TryField(0, 0, "PanelPointInfo");
        if (_pointInfoPanel != null)
        {
            _pointInfoPanel.MouseFilter = Control.MouseFilterEnum.Stop;  // 吸收穿透点击
            _addedNumLabel = _shell.TryField(0, 0, "PanelPointInfo.RichLabelAddedNum") as OfficialRichText;
            _availableNumLabel = _shell.TryField(0, 0, "PanelPointInfo.RichLabelAvailableNum") as OfficialRichText;
            _canExchangeNumLabel = _shell.TryField(0, 0, "PanelPointInfo.RichLabelCanExchangeNum") as OfficialRichText;
            _selectedNumLabel = _shell.TryField(0, 0, "PanelPointInfo.RichLabelSelected") as OfficialRichText;
            _cancelBtn = _shell.TryField(0, 0, "PanelPointInfo.ButtonCancel") as OfficialButton;
            if (_cancelBtn != null) _cancelBtn.Activated += OnCancelPendingClicked;   // 原版：取消点穴
            // Commit sends the staged node list; it is enabled only while viewing the active
            // stream with a pending edit.
            _commitBtn = _shell.TryField(0, 0, "PanelPointInfo.ButtonCommit") as OfficialButton;
            if (_commitBtn != null) _commitBtn.Activated += OnCommitNodesClicked;    // 原版：确认点穴（保存方案）
            // 原版 .tscn 没有独立的「炼化」按钮，这里补一个，走 refine_dan 操作
            _refineDanBtn = OfficialModalHelper.CreatePresetButton(_pointInfoPanel, "ButtonRefineDan",
                "炼化乾元丹", 7, 100, 72, 22, OnRefineDanClicked);
        }

        _extraAbilitySlot = _shell.TryField(0, 0, "ImageImage2") as OfficialNineSlice;
        _extraAbilitySelected = _shell.TryField(0, 0, "ImageImage11") as OfficialNineSlice;
        _titleSlot = _shell.TryField(0, 0, "ImageImage") as OfficialNineSlice;
        _titleSelected = _shell.TryField(0, 0, "ImageImage8") as OfficialNineSlice;
        _extraTitleConn = _shell.TryField(0, 0, "ImageImage9") as OfficialNineSlice;
        // The tooltip resolvers run on every hover, so they always describe the layer 8/9 node of
        // the stream currently displayed.
        if (_extraAbilitySlot != null)
        {
            _extraAbilitySlot.MouseFilter = Control.MouseFilterEnum.Stop;
            _extraAbilityPlayer = EnsureIconPlayer(_extraAbilitySlot, "ExtraIconPlayer", _extraAbilitySlot.Size);
            WireSpecialSlotTooltip(_extraAbilitySlot, () => FindSpecialNode(8, "额外能力"));
        }
        if (_titleSlot != null)
        {
            _titleSlot.MouseFilter = Control.MouseFilterEnum.Stop;
            _titlePlayer = EnsureIconPlayer(_titleSlot, "TitleIconPlayer", _titleSlot.Size);
            WireSpecialSlotTooltip(_titleSlot, () => FindSpecialNode(9, "称谓"));
        }

        // Walks all 7×3 grid positions; a position with no cell in the scene is skipped, and its
        // missing key is tolerated everywhere _nodeCells is read.
        for (int z = 1; z <= 7; z++)
        {
            for (int x = 1; x <= 3; x++)
            {
                string refId = $"RefPanelNode{z}_{x}";
                var cell = _shell.TryField(0, 0, "PanelTalentGrid." + refId);
                if (cell == null) continue;
                var icon = cell.GetNodeOrNull<OfficialNineSlice>("ImageIcon");
                OfficialFramePlayer? player = null;
                OfficialRichText? glyph = null;
                // Without an ImageIcon the cell has no icon player or fallback glyph, but its
                // overlays and connectors are still bound.
                if (icon != null)
                {
                    // ImageIcon 设为 Ignore，鼠标事件落到槽位根
                    icon.MouseFilter = Control.MouseFilterEnum.Ignore;
                    player = EnsureIconPlayer(icon, "NodeIconPlayer", icon.Size);
                    glyph = OfficialModalHelper.CreateRichLabel(
                        icon, "NodeGlyph", 0, 0, icon.Size.X, icon.Size.Y, "", 16, 1,
                        colorRgb: 0xFFD966, edgeLen: 1);
                }
                var node = new NodeCellSlot
                {
                    Z = z,
                    X = x,
                    Root = cell,
                    ImageIcon = icon,
                    IconPlayer = player,
                    FallbackGlyph = glyph,
                    SelectedRect = cell.GetNodeOrNull<OfficialNineSlice>("ImageSelectedRect"),
                    ShowAvailable = cell.GetNodeOrNull<OfficialNineSlice>("AnimateShowAvailable"),
                    Ultimate = cell.GetNodeOrNull<OfficialNineSlice>("ImageUltimate"),
                    Update = cell.GetNodeOrNull<OfficialNineSlice>("ImageUpdate"),
                    Qinshi = cell.GetNodeOrNull<OfficialNineSlice>("ImageQinshi"),
                    PanelQinshi = cell.GetNodeOrNull<Control>("PanelQinshi"),
                    HorizonLeft = cell.GetNodeOrNull<OfficialNineSlice>("ImageHorizonLeftConnect"),
                    HorizonLeftLit = cell.GetNodeOrNull<OfficialNineSlice>("ImageHorizonLeftConnect1"),
                    DownConnect = cell.GetNodeOrNull<OfficialNineSlice>("ImageDownConnect"),
                    DownConnectLit = cell.GetNodeOrNull<OfficialNineSlice>("ImageDownConnect1"),
                    LeftConnect = cell.GetNodeOrNull<OfficialNineSlice>("ImageLeftConnect"),
                    LeftConnectLit = cell.GetNodeOrNull<OfficialNineSlice>("ImageLeftConnect1"),
                    HorizonRight = cell.GetNodeOrNull<OfficialNineSlice>("ImageHorizonRightConnect"),
                    HorizonRightLit = cell.GetNodeOrNull<OfficialNineSlice>("ImageHorizonRightConnect1"),
                    RightConnect = cell.GetNodeOrNull<OfficialNineSlice>("ImageRightConnect"),
                    RightConnectLit = cell.GetNodeOrNull<OfficialNineSlice>("ImageRightConnect1"),
                };
                // Every cell starts out taking the mouse; RenderTalentGrid later switches empty
                // cells to Ignore.
                cell.MouseFilter = Control.MouseFilterEnum.Stop;
                // The loop variables are copied because C# lambdas capture the variable itself;
                // without copies every handler would see the values left after the loops ended.
                int cz = z;
                int cx = x;
                // 悬停和单击都订阅在槽位根上
                cell.GuiInput += ev => OnNodeCellGuiInput(cz, cx, ev);
                cell.MouseEntered += () => OnNodeCellMouseEntered(cz, cx);
                cell.MouseExited += OnNodeCellMouseExited;
                // A later entry for the same (z, x) would replace an earlier one, but each
                // position is visited once.
                _nodeCells[(z, x)] = node;
            }
        }
    }

    /// <summary>
    /// Each named list calls BuildSkillListItems with its own bucket size, so at most one of the
    /// three ever receives rows.
    /// </summary>
    private void BindSkillLists()
    {
        if (_shell == null) return;
        _bindings = new OfficialKitBindings(_shell, "meridian",
            fields: new Dictionary<string, StatField>(),
            lists: new Dictionary<string, OfficialPanelList>(StringComparer.Ordinal)
            {
                ["特色法术4"] = new OfficialPanelList(
                    Read: () => BuildSkillListItems(4),
                    Present: (root, parts, item) => PopulateSkillRow(root, parts, item)),
                ["特色法术6"] = new OfficialPanelList(
                    Read: () => BuildSkillListItems(6),
                    Present: (root, parts, item) => PopulateSkillRow(root, parts, item)),
                ["特色法术9"] = new OfficialPanelList(
                    Read: () => BuildSkillListItems(9),
                    Present: (root, parts, item) => PopulateSkillRow(root, parts, item)),
            });
    }

    /// <summary>
    /// An existing child with the same name is reused, so PopulateSkillRow can run on every list
    /// refresh without stacking players.
    /// </summary>
    private OfficialFramePlayer? EnsureIconPlayer(Control parent, string name, Vector2 boxSize)
    {
        var existing = parent.GetNodeOrNull<OfficialFramePlayer>(name);
        if (existing != null) return existing;
        var player = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(parent, name,
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        player.AnimSpec = string.Empty;
        player.Loop = false;
        player.AutoHideOnFinish = false;
        player.FitToBox = true;
        // The player is at least 16×16 even when the parent box is smaller.
        player.PlayerSize = OfficialSkinPresets.Vec(Math.Max(16, boxSize.X), Math.Max(16, boxSize.Y));
        // The player ignores the mouse so hovers and clicks reach the slot or cell underneath.
        player.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(player, 0, 0, boxSize.X, boxSize.Y);
        // Only newly created players are recorded; a reused one returns before this line.
        _skillRowPlayers.Add(player);
        return player;
    }

    /// <summary>
    /// Sets or clears the player's single frame and the fallback glyph from one texture; a null
    /// player or glyph is skipped.
    /// </summary>
    private static void ApplyIconToPlayer(OfficialFramePlayer? player, OfficialRichText? fallbackGlyph,
        Texture2D? tex, string nameForGlyph)
    {
        if (player != null)
        {
            // ImageTexture 直接作为单帧；其余 Texture 先转成 Image 再建单帧，转不出来就隐藏
            if (tex is ImageTexture it)
            {
                player.SetRuntimeFrames(new[] { it });
                player.Visible = true;
            }
            else if (tex != null)
            {
                // SetRuntimeFrames takes ImageTexture, so other texture types are read back to an
                // Image and wrapped again.
                var image = tex.GetImage();
                if (image != null && image.GetWidth() > 0)
                {
                    player.SetRuntimeFrames(new[] { ImageTexture.CreateFromImage(image) });
                    player.Visible = true;
                }
                else
                {
                    // A texture whose image is missing or zero-wide clears the frames and hides
                    // the player.
                    player.SetRuntimeFrames(System.Array.Empty<ImageTexture>());
                    player.Visible = false;
                }
            }
            else
            {
                player.SetRuntimeFrames(System.Array.Empty<ImageTexture>());
                player.Visible = false;
            }
        }

        if (fallbackGlyph != null)
        {
            // The glyph appears only when tex is null. Example: a non-null texture whose image is
            // empty hides both the player and the glyph, so the cell stays blank.
            bool showGlyph = tex == null && !string.IsNullOrEmpty(nameForGlyph);
            fallbackGlyph.Visible = showGlyph;
            // Shows only the first character of the name; the emptiness check just above makes
            // this slice valid.
            if (showGlyph) fallbackGlyph.SetContent(nameForGlyph[..1]);
        }
    }

    // ── 渲染总入口 ──
    private void ApplyMeridianState(MeridianStateDto state, bool preservePending = false)
    {
        // 只有角色、流派、方案都没换时才保留未提交编辑；否则旧节点列表指向的是错误的上下文
        bool sameCtx = preservePending && _hasPendingEdit && _state != null
            && _state.CharacterId == state.CharacterId && _state.ActiveScheme == state.ActiveScheme
            && string.Equals(_state.ActiveStream, state.ActiveStream, StringComparison.Ordinal);
        // The staged list is copied before _state is overwritten; prevPending is non-null only
        // when the refetch asked to keep edits, an edit exists, and character, scheme and active
        // stream all match.
        var prevPending = sameCtx ? _pendingNodes.ToList() : null;
        int prevIdx = _selectedStreamIdx;
        // From here on, this state is current and its character counts as loaded; the snapshot is
        // taken for the same character.
        _state = state;
        _loadedCharacterId = state.CharacterId;
        _expectedCharId = state.CharacterId;
        RecordStoreSnapshot(state.CharacterId);

        // school 变化时预热各流派的节点图标和技能图标，加载完成后重绘
        if (!string.Equals(_cachedStreamIconsSchool, state.School, StringComparison.Ordinal))
        {
            // A null school is stored as empty text. Warming is keyed on school, but
            // _requestedIconKeys keeps a key from ever being requested twice, even after switching
            // back to an earlier school.
            _cachedStreamIconsSchool = state.School ?? string.Empty;
            var toWarm = new List<string>();
            // Collects icon aliases of all nodes plus all unlock-skill names across every stream,
            // not only the displayed one.
            foreach (var s in state.Streams)
            {
                foreach (var n in s.Nodes)
                    if (!string.IsNullOrWhiteSpace(n.IconAlias) && _requestedIconKeys.Add(n.IconAlias!)) toWarm.Add(n.IconAlias!);
                foreach (var sk in s.UnlockSkills)
                    if (!string.IsNullOrWhiteSpace(sk) && _requestedIconKeys.Add(sk)) toWarm.Add(sk);
            }
            // When loading finishes, the whole panel is redrawn, but only if it still exists and
            // is visible.
            if (toWarm.Count > 0)
                OfficialSkillIconLoader.Prewarm(toWarm,
                    () => { if (GodotObject.IsInstanceValid(this) && IsVisibleInTree()) RenderCurrentState(); });
        }

        // 流派索引：同一上下文保持用户所选；否则定位到启用中的流派，越界回退 0
        if (state.Streams.Count > 0)
        {
            // Example: with the same context and the user on tab 2 of 3, tab 2 stays. Otherwise
            // the tab is the active stream's index; if ActiveStream matches nothing, an in-range
            // previous index is kept, else 0.
            if (sameCtx && prevIdx >= 0 && prevIdx < state.Streams.Count) _selectedStreamIdx = prevIdx;
            else
            {
                int activeIdx = state.Streams.FindIndex(s => string.Equals(s.StreamName, state.ActiveStream, StringComparison.OrdinalIgnoreCase));
                if (activeIdx >= 0) _selectedStreamIdx = activeIdx;
                else if (_selectedStreamIdx < 0 || _selectedStreamIdx >= state.Streams.Count) _selectedStreamIdx = 0;
            }
        }
        else
        {
            _selectedStreamIdx = 0;
        }
        // 保留的编辑沿用旧暂存节点；否则以服务端已提交节点为暂存起点
        if (prevPending != null)
        {
            // The kept edit is compared with the new committed set again, because the server may
            // now hold the same nodes, which makes it no longer pending.
            _pendingNodes.Clear();
            _pendingNodes.AddRange(prevPending);
            _hasPendingEdit = !SequenceEqualIgnoreOrder(_pendingNodes, state.ActiveNodes);
        }
        else
        {
            _hasPendingEdit = false;
            _pendingNodes.Clear();
            // With no active stream, nothing is staged, so the grid shows no selection.
            if (!string.IsNullOrEmpty(state.ActiveStream))
                _pendingNodes.AddRange(state.ActiveNodes);
        }
        RenderCurrentState();
    }

    /// <summary>当前预览/渲染的流派：用户在 TabGroup 点选的那一个，索引越界时夹到有效范围。</summary>
    private MeridianStreamDto? GetDisplayedStream()
    {
        // Clamping covers an index left over from a state that had more streams.
        if (_state == null || _state.Streams.Count == 0) return null;
        int idx = Math.Clamp(_selectedStreamIdx, 0, _state.Streams.Count - 1);
        return _state.Streams[idx];
    }

    /// <summary>刷新全部视觉控件：禁用门控 / 方案条 / 计数 / 图标与连线高亮 / 特色技能列表。</summary>
    private void RenderCurrentState()
    {
        // Without a shell nothing can be drawn. Without a state only the action buttons are
        // disabled; labels and grid keep whatever was last drawn.
        if (_shell == null) return;
        if (_state == null)
        {
            _enableStreamBtn?.SetDisabledState(true);
            _forgetBtn?.SetDisabledState(true);
            _changeSchemeBtn?.SetDisabledState(true);
            _refineDanBtn?.SetDisabledState(true);
            _commitBtn?.SetDisabledState(true);
            _cancelBtn?.SetDisabledState(true);
            return;
        }

        var streams = _state.Streams;

        // ── 流派分页 ──
        if (_streamTabs != null)
        {
            // Tab items are rebuilt only when the stream names change, because rebuilding resets
            // the group. Otherwise only the selection is synced.
            var tabCaps = streams.Select(s => s.StreamName).ToArray();
            if (!_streamTabs.Captions.SequenceEqual(tabCaps, StringComparer.Ordinal))
                _shell.SetGroupItems(_streamTabs, tabCaps, Math.Clamp(_selectedStreamIdx, 0, Math.Max(0, tabCaps.Length - 1)));
            else if (tabCaps.Length > 0 && _streamTabs.SelectedIndex != _selectedStreamIdx)
                _streamTabs.SelectTab(_selectedStreamIdx);
        }
        var displayed = GetDisplayedStream();
        // Stream names are compared without case here and in the click checks, so "usingStream"
        // matches what the grid and TryLocalToggleNode treat as active.
        bool usingStream = displayed != null
            && string.Equals(displayed.StreamName, _state.ActiveStream, StringComparison.OrdinalIgnoreCase);

        // 启用中流派指示：ImageUsing 跟随启用流派的分页按钮
        if (_imageUsing != null)
        {
            int activeIdx = streams.FindIndex(s => string.Equals(s.StreamName, _state.ActiveStream, StringComparison.OrdinalIgnoreCase));
            if (activeIdx >= 0 && _streamTabs != null && activeIdx < _streamTabs.Buttons.Count)
            {
                var btn = _streamTabs.Buttons[activeIdx];
                _imageUsing.Visible = true;
                // The marker is placed from the tab group's position plus the button's own
                // position, with a small fixed offset.
                _imageUsing.Position = OfficialSkinPresets.Vec(_streamTabs.Position.X + btn.Position.X - 2, _streamTabs.Position.Y + btn.Position.Y - 1);
            }
            else _imageUsing.Visible = false;
        }

        // 流派简介
        if (displayed != null)
        {
            if (_streamNameLabel != null)
                _shell.SetText(_streamNameLabel, displayed.StreamName);
            // An empty one-line description falls back to "School · StreamName".
            if (_streamDescLabel != null)
                _shell.SetText(_streamDescLabel, string.IsNullOrWhiteSpace(displayed.Oneliner)
                    ? (displayed.School + " · " + displayed.StreamName)
                    : displayed.Oneliner);
            if (_streamIconGlyph != null)
            {
                _streamIconGlyph.Visible = true;
                // Shows the first character of the displayed stream's name on the stream icon.
                _streamIconGlyph.SetContent((displayed.StreamName ?? string.Empty) [..1]);
            }

            // 位置标签
            var roleTokens = string.IsNullOrWhiteSpace(displayed.Role)
                ? Array.Empty<string>()
                : displayed.Role.Split(new[] { '/', '、', ' ', '·' }, StringSplitOptions.RemoveEmptyEntries);
            // Role text is split on '/', '、', space and '·'. Example: "输出/控制" fills labels 0 and 1
            // and hides label 2 with its badge; tokens beyond the third are ignored.
            for (int i = 0; i < _positionLabels.Length; i++)
            {
                string text = i < roleTokens.Length ? roleTokens[i] : string.Empty;
                bool any = !string.IsNullOrEmpty(text);
                if (_positionBadges[i] != null) _positionBadges[i].Visible = any;
                if (_positionLabels[i] != null)
                {
                    _positionLabels[i].Visible = any;
                    if (any) _shell.SetText(_positionLabels[i], text);
                }
            }

        }

        // ── 按钮组 ──
        if (_enableStreamBtn != null)
        {
            // Hidden when the viewed stream is already active. It is also disabled while an op is
            // running, when no stream is shown, or when Level is below UnlockLevel.
            _enableStreamBtn.Visible = !usingStream;
            _enableStreamBtn.SetDisabledState(_opInFlight || displayed == null || _state.Level < _state.UnlockLevel);
            // 尚未启用任何流派时显示「启用此流派」，否则显示「切换此流派」
            _enableStreamBtn.SetCaption(string.IsNullOrEmpty(_state.ActiveStream) ? "启用此流派" : "切换此流派");
        }
        if (_enabledTipsLabel != null) _enabledTipsLabel.Visible = usingStream;

        // 方案条：选中项跟随服务端的启用方案
        if (_schemeTabs != null)
        {
            // Scheme slot 2 maps to tab index 1; any other slot maps to tab 0.
            int schemeSelIdx = _state.ActiveScheme == 2 ? 1 : 0;
            if (_schemeTabs.SelectedIndex != schemeSelIdx) _schemeTabs.SelectTab(schemeSelIdx);
        }
        var activeScheme = _state.Schemes.FirstOrDefault(s => s.Slot == _state.ActiveScheme);
        if (_schemeNameInput != null && activeScheme != null && !string.Equals(_schemeNameInput.GetValue(), activeScheme.Name, StringComparison.Ordinal))
            _schemeNameInput.SetValue(activeScheme.Name);

        // ── 点穴 / 操作 ──
        if (_pointInfoPanel != null) _pointInfoPanel.Visible = _showPointInfo;
        if (_forgetBtn != null)
        {
            _forgetBtn.Visible = !_showPointInfo;
            // Forget needs at least one committed node, not staged ones, and the unlock level.
            _forgetBtn.SetDisabledState(_opInFlight || _state.ActiveNodes.Count == 0 || _state.Level < _state.UnlockLevel);
        }
        if (_changeSchemeBtn != null)
        {
            _changeSchemeBtn.Visible = !_showPointInfo;
            _changeSchemeBtn.SetDisabledState(_opInFlight || _state.Level < _state.UnlockLevel);
            // The caption names the slot a click would switch to: 1 becomes 2, and any other slot
            // becomes 1.
            int targetSlot = _state.ActiveScheme == 1 ? 2 : 1;
            _changeSchemeBtn.SetCaption($"切方案{targetSlot}");
        }
        // The caption names the other view: "操作" while point info is shown, "乾元丹" while the
        // operation buttons are shown.
        if (_lookBtn != null) _lookBtn.SetCaption(_showPointInfo ? "操作" : "乾元丹");

        // Staged nodes count only for the active stream; any other stream is previewed with an
        // empty selection and zero spend.
        IReadOnlyList<string> activeOrPending = usingStream ? _pendingNodes : Array.Empty<string>();
        // Example: staged nodes costing 1 and 2 give spent 3; with server SpentDan 1, addedSegment
        // is 2; with RefinedDan 5, available is 2 (never below 0).
        int spent = ComputePreviewSpentDan(displayed, activeOrPending);
        int addedSegment = usingStream ? Math.Max(0, spent - _state.SpentDan) : 0;
        int available = Math.Max(0, _state.RefinedDan - spent);
        if (_addedNumLabel != null)
        {
            // With new spending it shows the total plus the added part; otherwise it shows the
            // total against MaxDan.
            string added = addedSegment > 0 ? $"已用 #Y{spent}#W (+#G{addedSegment}#W)" : $"已用 #Y{spent}#W/{_state.MaxDan}";
            _shell.SetText(_addedNumLabel, added);
        }
        if (_availableNumLabel != null)
            _shell.SetText(_availableNumLabel, $"可用 #Y{available}#W");
        if (_canExchangeNumLabel != null)
        {
            // Counts the pills still refinable as MaxDan minus RefinedDan; with no NextDanCost,
            // the label shows the full state instead.
            int refinableCount = _state.MaxDan - _state.RefinedDan;
            string ex = _state.NextDanCost != null ? $"可换 #Y{refinableCount}#W (Lv.{_state.NextDanCost.RequiredLevel})" : "可换 #G已满#W";
            _shell.SetText(_canExchangeNumLabel, ex);
        }
        if (_selectedNumLabel != null)
            _shell.SetText(_selectedNumLabel, $"已选择#Y{spent}#W点");

        // 炼化按钮：已满或当前不可炼化时禁用
        if (_refineDanBtn != null)
        {
            // The server's CanRefine flag decides; nothing local re-checks level or currency.
            bool canAfford = !_opInFlight && _state.NextDanCost != null && _state.NextDanCost.CanRefine;
            _refineDanBtn.SetDisabledState(!canAfford);
            // Caption shows the server's next DanIndex over 9, or the full text when NextDanCost
            // is null.
            _refineDanBtn.SetCaption(_state.NextDanCost == null ? "已满9丹" : $"炼化({_state.NextDanCost.DanIndex}/9)");
        }
        bool dirty = usingStream && _hasPendingEdit;
        if (_commitBtn != null) _commitBtn.SetDisabledState(_opInFlight || !dirty);
        // Cancel stays enabled without edits because it then closes the point-info panel.
        if (_cancelBtn != null) _cancelBtn.SetDisabledState(_opInFlight);

        // Grid and list visibility are set before the bindings refresh, so the visible skill list
        // pulls rows for the current stream.
        RenderTalentGrid(displayed, usingStream, activeOrPending);
        RefreshSkillListVisibility(displayed);
        _bindings?.Refresh();

        // These two captions are fixed texts, not taken from the state.
        if (_fabaoNameLabel != null) _shell.SetText(_fabaoNameLabel, "门派法宝");
        if (_shenqiNameLabel != null) _shell.SetText(_shenqiNameLabel, "门派神器");
    }

    private void RefreshSkillListVisibility(MeridianStreamDto? displayed)
    {
        if (_shell == null) return;
        // Example: 5 skills shows only the 6-list, 0 shows none, and 12 still uses the 9-list; the
        // same thresholds as BuildSkillListItems.
        int n = displayed?.UnlockSkills.Count ?? 0;
        var p4 = _shell.TryField("ScrollPanelSkillList4");
        if (p4 != null) p4.Visible = n > 0 && n <= 4;
        var p6 = _shell.TryField("ScrollPanelSkillList6");
        if (p6 != null) p6.Visible = n > 4 && n <= 6;
        var p9 = _shell.TryField("ScrollPanelSkillList9");
        if (p9 != null) p9.Visible = n > 6;
    }

    /// <summary>七层网格渲染：节点图标与亮暗 → 选中/可点/侵蚀 → 连线 → 第 8/9 层额外能力/称谓 → 监视法。</summary>
    private void RenderTalentGrid(MeridianStreamDto? stream, bool isViewingActiveStream, IReadOnlyList<string> activeOrPendingNodes)
    {
        // 每层已选的选项索引：取 activeOrPending 中落在 1..7 层的节点
        var chosenXByLayer = new Dictionary<int, int>();
        // Names match without case, the same as in ComputePreviewSpentDan and TryLocalToggleNode.
        var chosenNameSet = new HashSet<string>(activeOrPendingNodes, StringComparer.OrdinalIgnoreCase);
        if (stream != null)
        {
            foreach (var n in stream.Nodes)
            {
                int z = n.Z;
                if (z < 1 || z > 7) continue;
                // If two chosen names sit on one layer, the one later in stream.Nodes order sets
                // that layer's X.
                if (chosenNameSet.Contains(n.Name)) chosenXByLayer[n.Z] = n.X;
            }
        }

        // The highest chosen layer among 1..7, or 0 when nothing is chosen; it gates which layer
        // is clickable next.
        int maxChosenZ = chosenXByLayer.Count == 0 ? 0 : chosenXByLayer.Keys.Max();
        // Tint for nodes that are neither selected nor selectable while the active stream is
        // viewed.
        var dark = OfficialKitAssets.Rgb(0x8A847C);

        foreach (var (key, cell) in _nodeCells)
        {
            (int z, int x) = key;
            // A cell whose position has no node in the stream is cleared entirely, overlays and
            // connectors included.
            var node = stream?.Nodes.FirstOrDefault(n => n.Z == z && n.X == x);

            bool occupied = node != null;
            // 有节点的槽位接收鼠标，空槽位让鼠标穿透
            cell.Root.MouseFilter = occupied ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
            if (!occupied)
            {
                if (cell.ImageIcon != null) cell.ImageIcon.Visible = false;
                if (cell.SelectedRect != null) cell.SelectedRect.Visible = false;
                if (cell.ShowAvailable != null) cell.ShowAvailable.Visible = false;
                if (cell.Ultimate != null) cell.Ultimate.Visible = false;
                if (cell.Update != null) cell.Update.Visible = false;
                if (cell.Qinshi != null) cell.Qinshi.Visible = false;
                if (cell.PanelQinshi != null) cell.PanelQinshi.Visible = false;
                SetConnector(cell.HorizonLeft, cell.HorizonLeftLit, false, false);
                SetConnector(cell.DownConnect, cell.DownConnectLit, false, false);
                SetConnector(cell.LeftConnect, cell.LeftConnectLit, false, false);
                SetConnector(cell.HorizonRight, cell.HorizonRightLit, false, false);
                SetConnector(cell.RightConnect, cell.RightConnectLit, false, false);
                continue;
            }

            // Example: layer 1 chose x=2 and layer 2 chose x=3, so maxChosenZ is 2; on layer 3 the
            // cells x=2 and x=3 are selectable and x=1 is not.
            bool isSelected = chosenNameSet.Contains(node.Name);
            // 可点 = 在 using 态下该层允许选：Z=1 时要求尚未选任何层；Z>1 时须是下一层，且与上一层 |Δx| ≤ 1
            bool selectable = isViewingActiveStream && !isSelected && z == 1 && maxChosenZ == 0
                || isViewingActiveStream && !isSelected && z == maxChosenZ + 1 && chosenXByLayer.TryGetValue(z - 1, out int px) && Math.Abs(x - px) <= 1;

            // 图标：已选、可点或非 using 态时为亮，其余为暗
            if (cell.ImageIcon != null)
            {
                cell.ImageIcon.Visible = true;
                // When another stream is previewed, every icon is drawn bright because nothing on
                // it can be picked.
                cell.ImageIcon.Modulate = isSelected || selectable || !isViewingActiveStream ? Colors.White : dark;
                // Texture lookup runs on every render, so icons appear once the prewarm finishes
                // and the panel redraws.
                var tex = LoadMeridianNodeTexture(node);
                ApplyIconToPlayer(cell.IconPlayer, cell.FallbackGlyph, tex, node.Name);
            }
            if (cell.SelectedRect != null) cell.SelectedRect.Visible = isSelected;
            if (cell.ShowAvailable != null) cell.ShowAvailable.Visible = selectable;
            if (cell.Ultimate != null) cell.Ultimate.Visible = z == 7 && isSelected;
            // 进度标记不显示；侵蚀环只在 using 态下、且节点为被侵蚀节点时显示
            if (cell.Update != null) cell.Update.Visible = false;
            // The erosion ring is shown only for the active stream and only on the node whose name
            // matches the server's ErodedNode.
            bool eroded = isViewingActiveStream && _state != null && !string.IsNullOrEmpty(_state.ErodedNode)
                && string.Equals(_state.ErodedNode, node.Name, StringComparison.OrdinalIgnoreCase);
            if (cell.Qinshi != null) cell.Qinshi.Visible = eroded;
            if (cell.PanelQinshi != null) cell.PanelQinshi.Visible = eroded;

            // 连线：灰色基线与亮线二选一；下一层存在对应节点时才显示
            bool straightDown = stream.Nodes.Any(n => n.Z == z + 1 && n.X == x);
            // Column bounds 1..3 keep the diagonal connectors off the outer edges.
            bool leftDown = x > 1 && stream.Nodes.Any(n => n.Z == z + 1 && n.X == x - 1);
            bool rightDown = x < 3 && stream.Nodes.Any(n => n.Z == z + 1 && n.X == x + 1);
            // A connector lights only from a selected node to the option chosen on the next layer;
            // otherwise the grey line shows if the target exists.
            bool lightDown = isSelected && chosenXByLayer.TryGetValue(z + 1, out int cx) && cx == x;
            bool lightLeft = isSelected && chosenXByLayer.TryGetValue(z + 1, out int cl) && cl == x - 1;
            bool lightRight = isSelected && chosenXByLayer.TryGetValue(z + 1, out int cr) && cr == x + 1;
            SetConnector(cell.DownConnect, cell.DownConnectLit, straightDown, lightDown);
            SetConnector(cell.LeftConnect, cell.LeftConnectLit, leftDown, lightLeft);
            SetConnector(cell.RightConnect, cell.RightConnectLit, rightDown, lightRight);
            // Horizontal connectors are always hidden.
            SetConnector(cell.HorizonLeft, cell.HorizonLeftLit, false, false);
            SetConnector(cell.HorizonRight, cell.HorizonRightLit, false, false);
        }

        // 第 8/9 层额外能力/称谓：第七层已选或满丹时点亮
        var extra = FindSpecialNode(8, "额外能力");
        // Both lookups use the displayed stream; a missing node hides its slot and clears nothing
        // else.
        var title = FindSpecialNode(9, "称谓");
        // Reached needs the active stream, plus either the server's FullDan flag or a chosen
        // layer-7 node, staged or committed.
        bool reached = isViewingActiveStream && ((_state?.FullDan ?? false) || chosenXByLayer.ContainsKey(7));
        if (_extraAbilitySlot != null)
        {
            // Slot visibility depends only on the node existing; the tint shows whether it is
            // reached.
            _extraAbilitySlot.Visible = extra != null;
            if (extra != null)
            {
                _extraAbilitySlot.Modulate = reached ? Colors.White : dark;
                ApplyIconToPlayer(_extraAbilityPlayer, null, LoadMeridianNodeTexture(extra), extra.Name);
            }
        }
        if (_extraAbilitySelected != null) _extraAbilitySelected.Visible = extra != null && reached;
        if (_titleSlot != null)
        {
            _titleSlot.Visible = title != null;
            if (title != null)
            {
                _titleSlot.Modulate = reached ? Colors.White : dark;
                ApplyIconToPlayer(_titlePlayer, null, LoadMeridianNodeTexture(title), title.Name);
            }
        }
        if (_titleSelected != null) _titleSelected.Visible = title != null && reached;
        // The link between the two slots shows whenever both nodes exist, reached or not.
        if (_extraTitleConn != null) _extraTitleConn.Visible = extra != null && title != null;

        // 监视法：与额外能力/称谓同时点亮
        if (_animateYan != null) _animateYan.Visible = reached;
        // The backdrop follows the same flag as the animation above it.
        if (_imageYanBg != null) _imageYanBg.Visible = reached;
    }

    /// <summary>
    /// A line that does not exist hides both variants; an existing one shows either the lit or the
    /// grey version.
    /// </summary>
    private static void SetConnector(OfficialNineSlice? baseLine, OfficialNineSlice? litLine, bool exists, bool lit)
    {
        if (baseLine != null) baseLine.Visible = exists && !lit;
        if (litLine != null) litLine.Visible = exists && lit;
    }

    /// <summary>当前预览流派中给定层固定语义节点（Z=8 额外能力 / Z=9 称谓）的词条记录。</summary>
    private MeridianNodeDto? FindSpecialNode(int z, string kind)
    {
        // Returns the first node of the displayed stream whose Z equals z or whose Kind equals
        // kind.
        var stream = GetDisplayedStream();
        if (stream == null) return null;
        return stream.Nodes.FirstOrDefault(n => n.Z == z || string.Equals(n.Kind, kind, StringComparison.Ordinal));
    }

    /// <summary>
    /// 节点图标加载：先按 IconAlias 从 OfficialSkillIconLoader 取，再退回节点自带的 IconPath；
    /// 两条路都失败时返回 null（上层显示文字兜底）。
    /// </summary>
    private static Texture2D? LoadMeridianNodeTexture(MeridianNodeDto node)
    {
        // The alias path is tried first; IconPath is the second source, and null goes on to the
        // glyph fallback.
        if (!string.IsNullOrWhiteSpace(node.IconAlias))
        {
            var t = OfficialSkillIconLoader.Load(node.IconAlias);
            if (t != null) return t;
        }
        if (!string.IsNullOrWhiteSpace(node.IconPath))
        {
            var t2 = AssetPaths.LoadTexture(node.IconPath);
            if (t2 != null) return t2;
        }
        return null;
    }

    /// <summary>本地预览：按节点 DanCost 去重累加已选节点的乾元丹消耗。</summary>
    private static int ComputePreviewSpentDan(MeridianStreamDto? stream, IReadOnlyList<string> selectedNodes)
    {
        // Each name counts once, and names with no node add nothing. Example: [A, a, B] with A=1
        // and B=2 gives 3, since A and a are the same name without case.
        if (stream == null || selectedNodes.Count == 0) return 0;
        int total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in selectedNodes)
        {
            if (!seen.Add(name)) continue;
            var n = stream.Nodes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (n != null) total += n.DanCost;
        }
        return total;
    }

    /// <summary>
    /// Resolves the node on each hover, so the tooltip follows stream changes; it shows nothing
    /// when no node is found.
    /// </summary>
    private void WireSpecialSlotTooltip(Control slot, Func<MeridianNodeDto?> resolver)
    {
        slot.MouseEntered += () =>
        {
            var node = resolver();
            if (node == null) return;
            TooltipManager.Instance?.Show(
                ItemTooltipFactory.Info(node.Name, node.Desc),
                new Rect2(slot.GlobalPosition, slot.Size));
        };
        slot.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// The key combines stream and position, so repeated enter events on the same cell show the
    /// tooltip only once; leaving clears the key.
    /// </summary>
    private void OnNodeCellMouseEntered(int z, int x)
    {
        var stream = GetDisplayedStream();
        var node = stream?.Nodes.FirstOrDefault(n => n.Z == z && n.X == x);
        if (node == null || !_nodeCells.TryGetValue((z, x), out var cell)) return;
        string key = $"{stream!.StreamName}:{z}:{x}";
        if (string.Equals(_hoveredTooltipKey, key, StringComparison.Ordinal)) return;
        _hoveredTooltipKey = key;
        string title = $"{node.Name}（第{node.Z}层 · 需{node.DanCost}丹）";
        var tipMsg = ItemTooltipFactory.Info(title, node.Desc);
        TooltipManager.Instance?.Show(tipMsg, new Rect2(cell.Root.GlobalPosition, cell.Root.Size));
    }

    private void OnNodeCellMouseExited()
    {
        _hoveredTooltipKey = string.Empty;
        TooltipManager.Instance?.HideTooltip();
    }

    /// <summary>
    /// 左键点击节点：在本地切换暂存节点，然后重新计算是否有未提交的编辑。
    /// </summary>
    private void OnNodeCellGuiInput(int z, int x, InputEvent ev)
    {
        // Only a left-button press edits; hovers and releases reach this handler too and are
        // ignored.
        if (ev is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
        if (_state == null) return;
        var stream = GetDisplayedStream();
        if (stream == null) return;
        var node = stream.Nodes.FirstOrDefault(n => n.Z == z && n.X == x);
        if (node == null) return;

        // 只能在启用中的流派上点穴，且须达到解锁等级
        if (!string.Equals(stream.StreamName, _state.ActiveStream, StringComparison.OrdinalIgnoreCase)) { Feedback.Emit(FeedbackEvent.Notify, "奇经八脉", "请先启用当前流派再进行点穴"); return; }
        // Both checks come before any local edit, so nothing is staged on a stream that cannot be
        // committed.
        if (_state.Level < _state.UnlockLevel) { Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", $"需达到 {_state.UnlockLevel} 级才可激活经脉"); return; }

        // A rejected toggle has already shown its reason and leaves staging unchanged.
        if (!TryLocalToggleNode(stream, node)) return;
        _showPointInfo = true;
        // Dirtiness is recomputed after each toggle, so toggling back to the committed set
        // disables Commit again.
        _hasPendingEdit = !SequenceEqualIgnoreOrder(_pendingNodes, _state.ActiveNodes);
        RenderCurrentState();
    }

    /// <summary>本地切换暂存节点：每层只允许一个节点；已提交的最高层及其以下不可改（须先遗忘）；
    /// 新选节点须是下一层并与上一层相连，或替换已暂存层（其后各层清掉）；总消耗不得超过已炼化丹数。
    /// </summary>
    private bool TryLocalToggleNode(MeridianStreamDto stream, MeridianNodeDto clicked)
    {
        // The watermark is the highest committed layer within 1..7. Example: committed layers 1–3
        // give watermark 3; clicking layer 2 is refused, and layer 4 goes on to the checks below.
        if (_state is { ActiveNodes.Count: > 0 } st)
        {
            int watermarkZ = 0;
            foreach (var committedName in st.ActiveNodes)
            {
                var cn = stream.Nodes.FirstOrDefault(n =>
                    n.Z is >= 1 and <= 7 && string.Equals(n.Name, committedName, StringComparison.OrdinalIgnoreCase));
                if (cn != null && cn.Z > watermarkZ) watermarkZ = cn.Z;
            }
            if (watermarkZ > 0 && clicked.Z <= watermarkZ)
            {
                Feedback.Emit(FeedbackEvent.Notify, "奇经八脉", "已激活的经脉节点不可直接取消或替换，请先使用「遗忘」重置");
                return false;
            }
        }

        // Staged names are resolved to layer 1..7 nodes of this stream and sorted by layer;
        // unknown names and Z≥8 nodes drop out here.
        var standard = _pendingNodes
            .Select(name => stream.Nodes.FirstOrDefault(n => n.Z is >= 1 and <= 7 && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
            .Where(n => n != null).Cast<MeridianNodeDto>().OrderBy(n => n.Z).ToList();
        int currentMaxZ = standard.Count == 0 ? 0 : standard[^1].Z;
        var atLayer = standard.FirstOrDefault(n => n.Z == clicked.Z);
        var next = new List<MeridianNodeDto>();

        // Clicking the node already staged on its layer unstages it together with every layer
        // above it.
        if (atLayer != null && string.Equals(atLayer.Name, clicked.Name, StringComparison.OrdinalIgnoreCase))
        {
            next.AddRange(standard.Where(n => n.Z < clicked.Z));
        }
        else if (clicked.Z == currentMaxZ + 1)
        {
            // Extending by one layer requires the new option to be within one column of the top
            // staged node.
            if (clicked.Z > 1)
            {
                var adjacent = standard[^1];
                if (Math.Abs(clicked.X - adjacent.X) > 1)
                {
                    Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", $"需选择与上一层「{adjacent.Name}」相连的经脉");
                    return false;
                }
            }
            next.AddRange(standard);
            next.Add(clicked);
        }
        else if (clicked.Z <= currentMaxZ)
        {
            // Replacing a lower staged layer must still connect to the layer below it; the
            // replacement drops everything above.
            if (clicked.Z > 1)
            {
                var prev = standard.First(n => n.Z == clicked.Z - 1);
                if (Math.Abs(clicked.X - prev.X) > 1)
                {
                    Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", $"「{clicked.Name}」与上一层「{prev.Name}」不相连");
                    return false;
                }
            }
            next.AddRange(standard.Where(n => n.Z < clicked.Z));
            next.Add(clicked);
        }
        else
        {
            // Any click two or more layers above the top staged layer is refused.
            Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", $"请先激活第 {currentMaxZ + 1} 层经脉");
            return false;
        }

        // Only layer 1..7 nodes are priced here, and the cap is RefinedDan, the total refined, not
        // the part still unspent. Example: costs 1+2+2=5 with RefinedDan 4 is refused.
        int total = next.Sum(n => n.DanCost);
        if (total > (_state?.RefinedDan ?? 0))
        {
            Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", $"可用乾元丹不足（需 {total} 颗，已炼化 {_state?.RefinedDan ?? 0} 颗）");
            return false;
        }

        _pendingNodes.Clear();
        // The staged list is rebuilt in layer order, so later steps and commit see layers
        // ascending.
        _pendingNodes.AddRange(next.Select(n => n.Name));
        // 第七层已选时，自动追加 Z≥8 的固定节点
        if (next.Count > 0 && next[^1].Z == 7)
            foreach (var sn in stream.Nodes.Where(n => n.Z >= 8))
                if (!_pendingNodes.Contains(sn.Name, StringComparer.OrdinalIgnoreCase)) _pendingNodes.Add(sn.Name);
        return true;
    }

    /// <summary>
    /// Compares counts, then checks that every entry of b is in a's name set, ignoring case.
    /// Example: [A,B] and [b,a] compare equal.
    /// </summary>
    private static bool SequenceEqualIgnoreOrder(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        var sa = new HashSet<string>(a, StringComparer.OrdinalIgnoreCase);
        return b.All(sa.Contains);
    }

    // ── 交互回调 ──

    private void OnStreamTabSelected(int index)
    {
        // Out-of-range indexes and clicks before any state arrives are ignored; switching tabs
        // keeps staged edits.
        if (_state == null || index < 0 || index >= _state.Streams.Count) return;
        _selectedStreamIdx = index;
        RenderCurrentState();
    }

    private void OnTogglePointInfoClicked()
    {
        // Only a view switch; it sends nothing and keeps staged edits.
        _showPointInfo = !_showPointInfo;
        RenderCurrentState();
    }

    /// <summary>有未提交编辑时还原为已提交节点；没有编辑时收起点穴面板。</summary>
    private void OnCancelPendingClicked()
    {
        // With an edit, staging goes back to the committed nodes; with no active stream, that
        // leaves the staged list empty.
        if (_state == null) return;
        if (_hasPendingEdit)
        {
            _hasPendingEdit = false;
            _pendingNodes.Clear();
            if (!string.IsNullOrEmpty(_state.ActiveStream))
                _pendingNodes.AddRange(_state.ActiveNodes);
        }
        else
        {
            _showPointInfo = false;
        }
        RenderCurrentState();
    }

    private async void OnRefineDanClicked()
    {
        await DispatchOpAsync("refine_dan");
    }

    private async void OnEnableStreamClicked()
    {
        var stream = GetDisplayedStream();
        if (stream == null) return;
        // Sends the displayed stream's name, whether this enables a first stream or switches away
        // from another.
        await DispatchOpAsync("switch_stream", streamName: stream.StreamName);
    }

    private async void OnCommitNodesClicked()
    {
        // Without a pending edit nothing is sent; the list is copied so later local edits cannot
        // alter the request.
        if (!_hasPendingEdit) return;
        await DispatchOpAsync("commit_nodes", nodes: _pendingNodes.ToList());
    }

    private async void OnForgetClicked()
    {
        await DispatchOpAsync("reset_nodes");
    }

    private async void OnSwitchSchemeClicked()
    {
        if (_state == null) return;
        // Always targets the other of the two slots; any slot other than 1 switches to 1.
        int targetSlot = _state.ActiveScheme == 1 ? 2 : 1;
        await DispatchOpAsync("switch_scheme", schemeSlot: targetSlot);
    }

    private async void OnSchemeTabSelected(int index)
    {
        if (_state == null) return;
        // Tab 1 means slot 2 and any other tab means slot 1; picking the slot that is already
        // active sends nothing.
        int targetSlot = index == 1 ? 2 : 1;
        if (targetSlot == _state.ActiveScheme) return;
        await DispatchOpAsync("switch_scheme", schemeSlot: targetSlot);
    }

    private async void OnRenameSchemeClicked()
    {
        if (_state == null || _schemeNameInput == null) return;
        // Leading and trailing spaces are trimmed first, so a name of only spaces is refused.
        string name = _schemeNameInput.GetValue().Trim();
        if (string.IsNullOrEmpty(name))
        {
            Feedback.Emit(FeedbackEvent.Fail, "奇经八脉", "方案名称不能为空");
            return;
        }
        // Renames only the active scheme.
        await DispatchOpAsync("rename_scheme", schemeSlot: _state.ActiveScheme, schemeName: name);
    }

    /// <summary>
    /// 向服务端提交一次奇经操作；操作期间禁用按钮。返回 state 时直接应用，只返回成功时重新拉取。
    /// 炼化时附带期望的丹序号，防止重复提交。
    /// </summary>
    private async Task DispatchOpAsync(string op, string? streamName = null, List<string>? nodes = null, int schemeSlot = 0, string? schemeName = null)
    {
        // Only one operation runs at a time; later calls return without queuing.
        if (_opInFlight || _state == null) return;
        long cid = ResolveActiveCharacterId();
        // If the active character changed since the state loaded, Refresh reloads for the new one
        // instead of sending an op for the wrong character.
        if (_state.CharacterId != cid)
        {
            Refresh();
            return;
        }
        var svc = ServiceLocator.Get<ICharacterService>();
        if (svc == null) return;

        long reqCid = _state.CharacterId;
        // A new request id is made for every dispatch.
        string requestId = Guid.NewGuid().ToString("N");
        // Only refine_dan sends the DanIndex the panel showed, so the server can refuse a refine
        // meant for an earlier index.
        int? expectedDanIndex = string.Equals(op, "refine_dan", StringComparison.Ordinal) ? _state.NextDanCost?.DanIndex : null;
        _opInFlight = true;
        // Rendering here disables the action buttons before the request is awaited.
        RenderCurrentState();
        try
        {
            var resp = await svc.ExecuteMeridianOpAsync(new MeridianOpRequestDto
            {
                CharacterId = reqCid,
                Op = op,
                StreamName = streamName,
                Nodes = nodes,
                SchemeSlot = schemeSlot,
                SchemeName = schemeName,
                RequestId = requestId,
                ExpectedDanIndex = expectedDanIndex,
            });
            // A reply that arrives after the panel is freed or the character changed is dropped.
            if (!GodotObject.IsInstanceValid(this) || reqCid != ResolveActiveCharacterId()) return;
            // A returned state is applied straight away, without keeping staged edits. A success
            // without a state triggers a fresh fetch. A failure only leads to the final re-render.
            if (resp?.State != null)
            {
                if (resp.State.CharacterId == ResolveActiveCharacterId())
                    ApplyMeridianState(resp.State);
            }
            else if (resp != null && resp.Success)
            {
                RequestStateForCurrentCharacter(force: true);
            }
        }
        finally
        {
            // Clearing the flag in finally re-enables the buttons even when the request throws.
            _opInFlight = false;
            if (GodotObject.IsInstanceValid(this)) RenderCurrentState();
        }
    }

    // ── 特色技能：按解锁条目数分入 4 / 6 / 9 项列表，只有一套列表有数据 ──

    private IReadOnlyList<OfficialListItem> BuildSkillListItems(int targetBucket)
    {
        // Reads the displayed stream at refresh time, so the lists follow tab changes.
        var stream = GetDisplayedStream();
        if (stream == null || stream.UnlockSkills.Count == 0) return Array.Empty<OfficialListItem>();
        int n = stream.UnlockSkills.Count;
        // Example: 3 skills is bucket 4, 5 is bucket 6, 7 or more is bucket 9; the two lists that
        // do not match stay empty.
        int bucket = n <= 4 ? 4 : n <= 6 ? 6 : 9;
        if (bucket != targetBucket) return Array.Empty<OfficialListItem>();

        var items = new List<OfficialListItem>(n);
        for (int i = 0; i < n; i++)
        {
            string skillName = stream.UnlockSkills[i];
            SkillDisplayRegistry.SkillDisplayInfo? info = SkillDisplayRegistry.Get(skillName);
            string desc = info?.Desc ?? "流派专属奇经八脉招式";
            // The row key joins stream name, index and skill name, so two entries with the same
            // name still get different keys.
            items.Add(new OfficialListItem($"{stream.StreamName}_{i}_{skillName}",
                new Dictionary<string, StatField>(StringComparer.Ordinal)
                {
                    ["名称"] = new("名称", () => skillName, StatFieldKind.ReadOnly, ValueWidth: 80, LabelWidth: 90),
                    ["说明"] = new("说明", () => desc, StatFieldKind.ReadOnly, ValueWidth: 80, LabelWidth: 90),
                }));
        }
        return items;
    }

    private void PopulateSkillRow(Control rowRoot, IReadOnlyDictionary<string, Control> parts, OfficialListItem item)
    {
        // Rows without an ImageSkill part get no icon.
        if (!parts.TryGetValue("ImageSkill", out var imageSkillObj) || imageSkillObj == null) return;
        var ins = imageSkillObj;
        ins.MouseFilter = Control.MouseFilterEnum.Ignore;
        // 图标按技能名异步加载，绑定到行内播放器
        var player = EnsureIconPlayer(ins, "SkillRowPlayer", ins.Size);
        if (item.Fields.TryGetValue("名称", out var nameField))
        {
            string runtimeName = nameField.Value();
            // The icon is bound by the skill's displayed name; the empty glyph name means a
            // missing icon leaves the player hidden and shows no text.
            OfficialSkillIconLoader.BindNode(player, runtimeName, tex =>
            {
                ApplyIconToPlayer(player, null, tex, string.Empty);
            });
        }
    }
}
