/*
 * Drives the mall window, which holds a wardrobe grid (nav page 0), a bubble-frame subpage (1) and
 * a code-built skill-effect subpage (4). `_Ready` sets the window flags and loads the first
 * character's wardrobe library, cached or an empty paged view, along with its default selection.
 * It then mounts the shell, binds every page and queues the layout and leader-character sync. The
 * search box, its Submit and the search button all store the trimmed text, reset `_page` to 0, and
 * route it to whichever page is active. `SelectPage` is the one switch between pages: it stops the
 * outgoing preview, toggles visibility, activates the new subpage for an owner id, and refits and
 * recenters the window.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 官服窗口化改造版商城。
/// </summary>
public partial class OfficialMallPanel : DataBoundPanel
{
    /// <summary>
    /// Assigned to `WindowId` in `_Ready` and echoed in the ready log line.
    /// </summary>
    public const int WINDOW_ID = 55;
    /// <summary>
    /// Used as `PageSize` when `_Ready` falls back to an empty paged library view.
    /// </summary>
    private const int GRID_SLOTS = 20;
    private const int DYE_VISIBLE_SLOTS = 5;
    private const int MountBodyDyeIndex = 4;
    private const int WeaponSkinDyeIndex = 7;
    /// <summary>
    /// Store fields this panel declares to its data-bound base; the expression body builds a new
    /// array on every read.
    /// </summary>
    protected override StoreField[] DependsOn =>
        new[] { StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership };
    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;
    /// <summary>
    /// Internal accessors that expose private subpage widgets, named for test use.
    /// </summary>
    internal OfficialButton NavSkillSkinButtonForTest => _navSkillSkinBtn;
    internal SkillSkinSubpageWidget SkillSkinSubpageForTest => _skillSkinSubpage;
    internal BubbleFrameSubpageController BubbleSubpageForTest => _bubbleSubpage;

    private OfficialPanelShell _shell;
    private OfficialNineSlice _shopBackground;
    private OfficialInput _searchInput;
    private OfficialInput _pageInput;
    private OfficialRichText _pageTotalLabel;
    private OfficialButton _btnJump, _btnPrev, _btnNext;
    private OfficialButton _btnResetSkin, _btnRotateLeft, _btnCycleAction, _btnSaveScheme;
    private Control _previewArt;
    private Control _dyeColorsContainer;
    private OfficialWardrobeLibrary _library;
    private long _wearerId;
    private long _leaderId;
    private int _loadedLibraryCharId;
    private int _pendingTargetCharacterId;
    private bool _isSwitchingCharacter;
    private bool _deferredPageReloadAfterSwitch;
    private string _savedSelectionJson;
    private string _savedSelectionCanonical; // SaveState 最近一次成功保存的 canonical 形态
    private long _saveCommitSeq;              // 诚实确认 token：仅匹配当前请求才推进快照
    private int _catalogVersion;              // Items 原地变更后自增；与 Selection 一起构成筛选单源键
    private string _filteredCacheCategory;    // 当前筛选结果缓存对应的大类
    private string _filteredCacheSearch;      // 当前筛选结果缓存对应的搜索词
    private OfficialWardrobeLibrary.Item[] _filteredCacheItems;
    // ---- 分页目录状态（server-paging 模式）。 ----
    private int _serverTotalCount;            // 当前 catalog 命中总数（server-paging 模式有效）
    private int _pageRequestSeq;              // 分页请求序号：用于丢弃过期响应
    private bool _lastPageLoadFailed;         // 上次分页请求失败（null 页或 Error 响应）
    private bool _useServerPaging;
    private int _iconsLoadSeq;                // 图标队列代次
    private bool _iconsLoading;               // 图标队列是否运行中（防并发起多条）
    private OfficialWardrobeLibrary _iconsLoadingLibrary; // 记录启动它的 library；用于判代
    private int _activeNavPage;
    private OfficialButton _navSkillSkinBtn;
    private SkillSkinSubpageWidget _skillSkinSubpage;
    private const float SkillSkinNavW = 132f;
    private const float SkillSkinNavH = 36f;
    private const float SkillSkinPageW = 646f;
    private const float SkillSkinPageH = 466f;
    private BubbleFrameSubpageController _bubbleSubpage;
    private int _page;
    private int _actionCycleIdx;
    private int _dyeScrollOffset;
    private bool _dyeDragging;
    private float _dyeDragAccumY;
    private bool _iconsLoaded;
    private int _appearanceVersion;
    private bool _isWarRide;
    private string _pendingHintSlot;

    private WasReader.ComponentPlayback _componentPlayback;
    private OfficialMapEffectPlayback.PreviewStage _mapEffectPreview;
    private Vector2 _previewOrigin;
    private static long _savePreheatGenCounter;         // SaveState 预热代次；全局 static 生成 owner 标签
    private string _cachedControlsKey;                  // TryOnControls 身份（wearer+items+partners+customPet）
    private TryOnControlsSnapshot _cachedControlsSnapshot;
    private int _switchCharSeq;                         // 角色切换代次，过期回调不刷 UI
    private System.Threading.CancellationTokenSource _dirPrewarmCts; // CharacterDirectory 后台预热取消
    private string _dirPrewarmSignature;               // 预热去重签名（字符串 Join，不用 HashCode）

    // ================== LIFECYCLE ==================

    public override void _Ready()
    {
        // These window properties are set before `base._Ready()` runs, so they are already in
        // place during the base initialization.
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false; IsDraggable = true; IsCloseable = true;
        base._Ready();

        _characters = OfficialWardrobeLibrary.Characters();
        // An empty character catalog falls back to id 1, so a library is still created for the
        // initial selection.
        int initial = _characters.Length > 0 ? _characters[0].Id : 1;
        // The already-loaded library is reused only when `TryGetLoaded` succeeds and returns
        // non-null; otherwise an empty paged view for that character with 20 slots stands in.
        _library = OfficialWardrobeLibrary.TryGetLoaded(initial, out var cachedInitialLibrary) && cachedInitialLibrary != null
            ? cachedInitialLibrary
            : OfficialWardrobeLibrary.CreatePagedView(new OfficialWardrobeLibrary.PageResult
            {
                CharacterId = initial,
                PageSize = GRID_SLOTS,
            });
        RebuildItemIndex();
        _selection = _library.DefaultSelection();
        // A new collection is built from `_selection` with ordinal key comparison and kept as
        // `_lastGoodSelection`.
        _lastGoodSelection = new(_selection, StringComparer.Ordinal);
        // Handler on a static event, so the library can reach this panel after a server reconnect.
        OfficialWardrobeLibrary.ServerReconnected += OnNetworkReconnectedMall;

        // The shell must be mounted first; every Bind method below reads `_shell` or
        // `_shell.Canvas`.
        _shell = OfficialPanelShell.Mount(this, "mall");
        BindRootControls();
        BindWardrobePage();
        // Binds auxiliary nav pages 1 through 3.
        for (int i = 1; i < 4; i++)
            BindAuxiliaryPage(i);
        BindBubbleFramePage();
        BindSkillSkinPage();
        // Rotate and action-cycle buttons start disabled; null-conditional because binding may not
        // have found them.
        _btnRotateLeft?.SetDisabledState(true);
        _btnCycleAction?.SetDisabledState(true);
        // Deferred so fitting and centering run after the first layout pass has sized the
        // controls.
        CallDeferred(nameof(CenterAfterInitialLayout));
        SyncLeaderCharacter(true);
        GameLog.I($"[OfficialMall] ready window={WINDOW_ID} characters={_characters.Length} items={_library.Data.Items.Length}");
    }

    /// <summary>确保当前 characterCatalog 已加载后再刷新；过期代次不刷 UI。</summary>
    private async Task EnsureCatalogAndSyncLeaderAsync(bool force)
    {
        // Captures the switch generation before awaiting; if a switch bumped `_switchCharSeq`
        // meanwhile, the node was freed, or no characters came back, the result is dropped.
        // Example: seq 3 captured, a switch raises it to 4, and the method returns without
        // touching `_characters`.
        var seq = _switchCharSeq;
        try
        {
            var chars = await OfficialWardrobeLibrary.GetCharactersAsync();
            if (!GodotObject.IsInstanceValid(this) || seq != _switchCharSeq || chars.Length == 0)
            {
                GameLog.W($"[OfficialMall] EnsureCatalogAndSyncLeaderAsync chars empty or stale (valid={GodotObject.IsInstanceValid(this)}, seqOk={seq == _switchCharSeq}, count={chars.Length})");
                return;
            }
            _characters = chars;
            SyncLeaderCharacter(force);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a fire-and-forget caller never sees them.
            GameLog.E($"[OfficialMall] EnsureCatalogAndSyncLeaderAsync 异常: {ex}");
        }
    }

    private void CenterAfterInitialLayout()
    {
        FitShopBackground();
        CenterOnGameArea();
    }
    // ================== 资源绑定 / 公共组件 ==================

    internal static void BindHoverTip(Control ctrl, Func<(string name, string effect)> tipProvider)
    {
        // A null control gets no handlers.
        if (ctrl is null) return;
        ctrl.MouseEntered += () =>
        {
            // The provider is called on every hover, so the tip reflects the current state; when
            // name and effect are both empty, no tooltip shows. The tip is anchored to the
            // control's global rect.
            var (tipName, tipEffect) = tipProvider();
            if (string.IsNullOrEmpty(tipName) && string.IsNullOrEmpty(tipEffect)) return;
            TooltipManager.Instance?.Show(ItemTooltipFactory.Info(tipName, tipEffect), new Rect2(ctrl.GlobalPosition, ctrl.Size));
        };
        // Hides unconditionally on exit, even when no tip was shown.
        ctrl.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    private void BindRootControls()
    {
        _shopBackground = _shell.Canvas.GetNodeOrNull<OfficialNineSlice>("ImageShopBackground");
        // Pass lets the background receive mouse events while still passing them up to its parent.
        if (_shopBackground != null)
            _shopBackground.MouseFilter = Control.MouseFilterEnum.Pass;
        // Refits on every resize; the direct call covers the current size.
        Resized += FitShopBackground;
        FitShopBackground();

        if (_shell.TryField("ButtonClose") is OfficialButton closeBtn)
            closeBtn.Activated += RequestClose;
        // The coup button is hidden outright rather than wired.
        if (_shell.TryField("ButtonCoup") is OfficialButton coupBtn)
            coupBtn.Visible = false;

        _searchInput = _shell.TryField("EditSearch") as OfficialInput;
        if (_searchInput != null)
        {
            _searchInput.CustomMinimumSize = OfficialSkinPresets.Vec(160, 26); _searchInput.BgStretchFlag = 3;
            _searchInput.BgPatchMargins = new Vector4I(10, 4, 10, 4); _searchInput.FontSize = 16;
            _searchInput.PlaceholderText = "搜索锦衣/祥瑞";
            _searchInput.EdgeLen = 0;
            _searchInput.ValueChanged += text =>
            {
                // Null text becomes "", and the page resets to 0 so a new filter starts at the
                // first page. On nav page 4 the text is only stored; `SelectPage` forwards it when
                // page 1 is opened.
                _searchText = (text ?? "").Trim(); _page = 0;
                if (_activeNavPage == 0) RequestOrRenderCurrentPage();
                else if (_activeNavPage == 1) _bubbleSubpage?.SetSearchFilter(_searchText);
            };
            _searchInput.Submitted += text =>
            {
                // Same handling as `ValueChanged`, so pressing Enter re-runs the current search.
                _searchText = (text ?? "").Trim(); _page = 0;
                if (_activeNavPage == 0) RequestOrRenderCurrentPage();
                else if (_activeNavPage == 1) _bubbleSubpage?.SetSearchFilter(_searchText);
            };
        }
        if (_shell.Canvas.GetNodeOrNull<OfficialButton>("PanelLayout/PanelHeader/CardInset/CardContent/ButtonSearch/ButtonCore") is { } searchBtn)
            searchBtn.Activated += () =>
            {
                // The button reads the editor's text directly instead of relying on the last
                // `ValueChanged` value.
                _searchText = (_searchInput?.SingleLineEditor?.Text ?? "").Trim(); _page = 0;
                if (_activeNavPage == 0) RequestOrRenderCurrentPage();
                else if (_activeNavPage == 1) _bubbleSubpage?.SetSearchFilter(_searchText);
            };

        // Only tab group 0 is handled, and `SelectPage` itself ignores indices outside 0, 1 and 4.
        _shell.TabSelected += (groupIdx, _, _, pageIdx) =>
        {
            if (groupIdx != 0)
                return;
            SelectPage(pageIdx);
        };

        // 头像框、召唤兽梦影仍为未开放入口。
        for (int i = 1; i < 4; i++)
            if (_shell.TryField($"SelectButtonNav{i}") is OfficialSelectButton btn)
            {
                // Nav buttons 1–3 are always shown; only 1 (bubble frame) is enabled, while 2 and
                // 3 are disabled and greyed.
                btn.Visible = true;
                bool disabled = i != 1;
                btn.SetDisabledState(disabled);
                if (disabled)
                {
                    if (btn.GetNodeOrNull<OfficialButton>("Indicator") is { } disabledIndicator)
                    {
                        // The indicator is drawn in its enabled state but ignores the mouse, so
                        // only the greyed button's own disabled state and tint show it is
                        // unavailable.
                        disabledIndicator.SetDisabledState(false);
                        disabledIndicator.MouseFilter = Control.MouseFilterEnum.Ignore;
                    }
                    btn.Modulate = OfficialKitAssets.Rgb(0x9AA4B2, 0xFF);
                }
                // Index 3 falls to the default arm.
                var tip = i switch
                {
                    1 => ("冒泡框", "查看、预览并穿戴官服冒泡框皮肤"),
                    2 => ("头像框", "该分页功能后续版本补充开放"),
                    _ => ("召唤兽梦影", "召唤兽梦影请在【召唤兽】界面切换，商城独立分页后续补充开放"),
                };
                // The same tip is bound to the button and its indicator, so it shows over either
                // one.
                BindHoverTip(btn, () => tip);
                if (btn.GetNodeOrNull<Control>("Indicator") is { } indicator)
                    BindHoverTip(indicator, () => tip);
            }
    }

    /// <summary>挂载正式「冒泡框」分页控制器到导航页 1。</summary>
    private void BindBubbleFramePage()
    {
        // Without this node `_bubbleSubpage` stays null; every later use is null-conditional.
        var holder = _shell.Canvas.GetNodeOrNull<Control>("PanelLayout/PanelMain/PanelPages/FlowPage_0_1");
        if (holder is null)
            return;
        _bubbleSubpage = new BubbleFrameSubpageController(holder);
        _bubbleSubpage.Initialize();
    }

    private void BindSkillSkinPage()
    {
        var nav = _shell.Canvas.GetNodeOrNull<Control>("PanelLayout/PanelMain/PanelNavigation");
        if (nav != null)
        {
            // The skill-effect nav button is created in code and appended after the existing nav
            // children.
            _navSkillSkinBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "SelectButtonNav4");
            _navSkillSkinBtn.CustomMinimumSize = OfficialSkinPresets.Vec(SkillSkinNavW, SkillSkinNavH);
            _navSkillSkinBtn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            _navSkillSkinBtn.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            OfficialSkinPresets.StylePresetButton(
                _navSkillSkinBtn,
                "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
                OfficialSkinPresets.BlueSecondaryButtonPatch,
                false);
            _navSkillSkinBtn.CheckMode = 0;
            _navSkillSkinBtn.FontSize = 16;
            _navSkillSkinBtn.ColorCheckRgb = 0xFFD966;
            _navSkillSkinBtn.CaptionText = "技能特效";
            _navSkillSkinBtn.SetSelectedState(false);
            // Clicking jumps straight to page 4, which the shell's tab loop does not cover.
            _navSkillSkinBtn.Activated += () => SelectPage(4);
            BindHoverTip(_navSkillSkinBtn, () => ("技能特效", "查看、预览并穿戴官服技能特效皮肤"));
            nav.AddChild(_navSkillSkinBtn);
        }

        var pages = _shell.Canvas.GetNodeOrNull<Control>("PanelLayout/PanelMain/PanelPages");
        if (pages != null)
        {
            // Named `FlowPage_0_4` and hidden at first; `SelectPage`'s loop stops at index 3, so
            // this page's visibility is set separately.
            _skillSkinSubpage = new SkillSkinSubpageWidget
            {
                Name = new StringName("FlowPage_0_4"),
                Visible = false,
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                CustomMinimumSize = OfficialSkinPresets.Vec(SkillSkinPageW, SkillSkinPageH),
                HoverTipBinder = BindHoverTip,
            };
            pages.AddChild(_skillSkinSubpage);
        }
    }

    public void SelectPage(int page)
    {
        // Pages 2 and 3 (disabled entries) and any other index are ignored.
        if (page is not (0 or 1 or 4))
            return;
        // The outgoing subpage's preview is stopped before `_activeNavPage` changes, because the
        // checks read the old value.
        if (_activeNavPage == 1 && page != 1)
            _bubbleSubpage?.StopPreview();
        if (_activeNavPage == 4 && page != 4)
            _skillSkinSubpage?.StopPreview("leave_tab");
        _activeNavPage = page;
        // Covers nav pages 0–3 only; when page 4 is active, all four are deselected and hidden.
        for (int i = 0; i < 4; i++)
        {
            if (_shell.TryField($"SelectButtonNav{i}") is OfficialSelectButton btn)
                btn.SetSelectedState(i == _activeNavPage);
            if (_shell.Canvas.GetNodeOrNull<Control>($"PanelLayout/PanelMain/PanelPages/FlowPage_0_{i}") is { } flowPage)
                flowPage.Visible = i == _activeNavPage;
        }
        _navSkillSkinBtn?.SetSelectedState(_activeNavPage == 4);
        if (_searchInput != null)
            _searchInput.PlaceholderText = _activeNavPage == 1
                ? "搜索冒泡框名称"
                : "搜索锦衣/祥瑞";
        if (_activeNavPage == 1)
        {
            // Owner falls back from the wearer to the first stored character, then to 0. Bubble
            // activation runs even with 0; skill activation below requires a positive id.
            long bubbleOwnerId = _wearerId > 0
                ? _wearerId
                : ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0;
            // The filter is applied before `Activate`, so the first listing already uses the
            // current search text.
            _bubbleSubpage?.SetSearchFilter(_searchText);
            _bubbleSubpage?.Activate(bubbleOwnerId);
        }
        if (_skillSkinSubpage != null)
        {
            _skillSkinSubpage.Visible = _activeNavPage == 4;
            if (_activeNavPage == 4)
            {
                // 与冒泡框保底同构：wearer<=0 时回落到已登录角色。
                long skillOwnerId = _wearerId > 0
                    ? _wearerId
                    : ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0;
                if (skillOwnerId > 0)
                    _ = _skillSkinSubpage.ActivateAsync(skillOwnerId);
            }
        }
        // Size, background and centering are redone after the visibility changes, since the active
        // page affects layout.
        RefitClassicShellSizeOnly();
        FitShopBackground();
        CenterOnGameArea();
        GameLog.I($"[OfficialMall] page={_activeNavPage}");
    }

}
