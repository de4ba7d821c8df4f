/*
 * Shows achievement records in a draggable two-column Godot window: a category tree on the left
 * and a filtered, sorted column of achievement cards on the right, with a points summary and four
 * filter tabs above them. Data arrives as sync snapshots from AchievementNetClient, either cached
 * or pushed. ApplyServerSync merges each snapshot into _entriesById, RebuildDerivedLists flattens
 * that map into _entries, and RefreshAllSections redraws both columns from it. Tree clicks, filter
 * tabs and card toggles change selection, filter or expansion state and then redraw. Claim clicks
 * mark an id as pending and send the request; OnClaimResult clears the mark and, on success, flags
 * the entry as claimed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using static DORSAREN.UI.OfficialKit.OfficialSkinPresets;
using static DORSAREN.UI.OfficialKit.OfficialModalHelper;

public partial class AchievementPanel : BasePanel
{
    public const int WINDOW_ID = 22;
    /// <summary>
    /// Fallback for _maxPoints until a sync supplies a positive MaxPoints; OnSessionReset restores
    /// it as well.
    /// </summary>
    private const int DefaultMaxPoints = 15;
    /// <summary>
    /// Category skeleton shown before any sync, and whenever a sync carries no categories; each
    /// tuple is id, display name and sort order.
    /// </summary>
    private static readonly (string id, string name, int order)[] DefaultCategories =
    {
        ("story", "主线剧情", 1),
        ("combat", "副本挑战", 2),
        ("growth", "养成探索", 3),
    };
    /// <summary>
    /// FilterValues and FilterLabels are parallel: tab index i selects FilterValues[i], which
    /// MatchFilter interprets, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] FilterValues = { "all", "claimable", "completed", "incomplete" };
    private static readonly string[] FilterLabels = { "全部", "可领", "已完成", "未完成" };
    /// <summary>
    /// Reward preview copied from the DTO. BuildRewardCellInfo picks the icon and tooltip by ItemId
    /// first, then by ResourceKey.
    /// </summary>
    private sealed record AchRewardItem(
        string ResourceKey,
        string Label,
        long Amount,
        int ItemId);

    /// <summary>
    /// Panel-local view of one achievement, built by ConvertDtoToEntry. Completed mirrors the DTO's
    /// IsUnlocked, ClaimStatus is derived from unlocked and claimed, and SubcategoryId is never
    /// null.
    /// </summary>
    private sealed record AchEntry(
        string Id,
        string CategoryId,
        string SubcategoryId,
        string Title,
        string ShortDesc,
        int Stars,
        int Points,
        AchievementProgress Progress,
        bool Completed,
        ClaimStatus ClaimStatus,
        bool IsHidden,
        List<AchRewardItem> Rewards);

    /// <summary>
    /// One row of the left tree. Kind is "overview", "category" or "subcategory", and
    /// IsTreeRowSelected and OnTreeRowActivated branch on it. ClaimableCount drives the row
    /// highlight and the "[+n]" label suffix.
    /// </summary>
    private sealed record TreeRowSpec(
        string Kind,
        string CategoryId,
        string? SubcategoryId,
        string Label,
        int ClaimableCount);
    private readonly List<AchievementCategory> _categories = new();
    private readonly List<AchievementSubcategoryDto> _subcategories = new();
    /// <summary>
    /// _entries is a flat copy of _entriesById.Values that RebuildDerivedLists recreates. Edit the
    /// dictionary, not this list, or the next rebuild discards the change.
    /// </summary>
    private readonly List<AchEntry> _entries = new();
    /// <summary>
    /// Source of truth for entry data, keyed case-insensitively by achievement id. Full snapshots
    /// replace it, and filtered slices and claim results update it in place.
    /// </summary>
    private readonly Dictionary<string, AchEntry> _entriesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Achievement> _achievements = new();
    /// <summary>
    /// Index i here matches row i of _catList, so the row colour resolver and the activation
    /// handler look specs up by row index. It is refilled on every RebuildCategoryList.
    /// </summary>
    private readonly List<TreeRowSpec> _treeRows = new();
    /// <summary>
    /// Category ids whose subcategory rows are listed. It is case-insensitive, and a sync prunes
    /// ids that no longer exist.
    /// </summary>
    private readonly HashSet<string> _expandedCatIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Achievement ids whose cards show the description and rewards. It uses the default ordinal
    /// comparer, unlike the case-insensitive _entriesById.
    /// </summary>
    private readonly HashSet<string> _expandedSet = new();
    /// <summary>
    /// Ids with a claim request in flight. HashSet.Add returning false for an id already here
    /// blocks a second submit until OnClaimResult removes it.
    /// </summary>
    private readonly HashSet<string> _claimingIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Both selection ids null means the overview row. A subcategory selection is always set
    /// together with its parent category id.
    /// </summary>
    private string? _selectedCategoryId;
    private string? _selectedSubcategoryId;
    private string _filter = "all";
    /// <summary>
    /// The points, unlocked, total and claimable counters come straight from the last sync and are
    /// zeroed by OnSessionReset.
    /// </summary>
    private int _totalPoints;
    private int _maxPoints = DefaultMaxPoints;
    private int _unlockedCount;
    private int _totalCount;
    private int _claimableCount;
    /// <summary>
    /// ReincarnationSeq of the last applied sync. A different value on a later sync makes
    /// ApplyServerSync discard all cached entries first.
    /// </summary>
    private int _reincSeq;
    private bool _hasSynced;
    /// <summary>
    /// True once an unfiltered snapshot held at least _totalCount items. While it is false, tree
    /// clicks request the slice for the chosen node, and category counts only show where entries
    /// are loaded.
    /// </summary>
    private bool _hasFullCatalog;

    private static float IconSlotSize => 50f;
    /// <summary>
    /// Card width, fixed once in BuildContent from the right list's width.
    /// </summary>
    private float _achCardW;
    /// <summary>
    /// Marked non-null because BuildContent assigns both lists, and _Ready runs it before any
    /// refresh reads them.
    /// </summary>
    private OfficialScrollList _catList = null!;
    private OfficialScrollList _achList = null!;
    private OfficialRichText? _pointsLabel;
    private OfficialTabGroup? _filterTabs;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    // ====================================================================
    // 生命周期钩子
    // ====================================================================

    public override void _Ready()
    {
        // The window flags are assigned before base._Ready() runs, so they are already in place
        // when the base panel sets itself up.
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();

        // Stop makes the panel consume mouse events over its area instead of letting them reach
        // controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        GameLog.D("[AchievementPanel] _Ready begin");

        // BuildContent must come first because every refresh path draws into _catList and
        // _achList. The skeleton then gives the tree its default category rows before any data
        // arrives.
        BuildContent();
        SeedDefaultCatalogSkeleton();

        // 先确保已设置推送处理器
        AchievementNetClient.EnsurePushHandlersRegistered();

        // 订阅模块网关 - 这些是 C# 事件，不能用 Connect 字符串方式
        AchievementNetClient.SyncUpdated += OnServerSyncUpdated;
        // These are static events that outlive the panel, so _ExitTree removes exactly these
        // handlers to avoid calls into a freed node.
        AchievementNetClient.SessionReset += OnSessionReset;

        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.AchievementClaimResult += OnClaimResult;
        }

        // If the net client already holds a snapshot, it is applied at once. Otherwise the
        // skeleton is drawn, and the card column shows the still-syncing hint because _hasSynced
        // is false.
        if (AchievementNetClient.CachedSync is { } cached)
        {
            ApplyServerSync(cached);
        }
        else
        {
            RefreshAllSections(false);
        }

        CenterOnGameArea();

        // 预加载首屏（总览）
        AchievementNetClient.FetchListAsync(null, null, false);
        // The fetch above asks for the unfiltered list (null category and subcategory); its reply
        // arrives later through SyncUpdated.
        GameLog.D("[AchievementPanel] _Ready complete");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[AchievementPanel] OnOpened");

        // OnServerSyncUpdated drops pushes while the panel is outside the tree, so each reopen
        // re-applies the cached snapshot before asking for the current selection's slice.
        if (AchievementNetClient.CachedSync is { } cached)
        {
            ApplyServerSync(cached);
        }
        else
        {
            RefreshAllSections(false);
        }

        CenterOnGameArea();

        // 懒拉取当前筛选上下文
        AchievementNetClient.FetchListAsync(_selectedCategoryId, _selectedSubcategoryId, false);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        GameLog.D("[AchievementPanel] OnClosed");
        // Reward cells can open tooltips, so closing hides any tooltip still showing.
        TooltipManager.Instance?.HideTooltip();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GameLog.D("[AchievementPanel] _ExitTree");

        // 取消静态网关订阅 - 这是 C# 事件，不能用 Disconnect 字符串方式
        AchievementNetClient.SyncUpdated -= OnServerSyncUpdated;
        AchievementNetClient.SessionReset -= OnSessionReset;

        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.AchievementClaimResult -= OnClaimResult;
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        base._GuiInput(@event);
        // Dragging moves the panel under mouse motion, so each motion event re-clamps the position
        // to keep the window inside the game area.
        if (@event is InputEventMouseMotion)
        {
            ClampToGameArea();
        }
    }

    // ====================================================================
    // 构造（极简主面板）
    // ====================================================================

    private void BuildContent()
    {
        const float innerLeft = 24f;
        const float innerTop = 18f;
        const float columnGap = 12f;

        // 规范最小窗：920×640（左右双栏）
        const float winW = 920f;
        const float winH = 640f;
        // Column widths: innerW = 920 - 2×24 = 872, so the right column gets achW = 872 - 236 - 12
        // = 624.
        const float innerW = winW - innerLeft * 2f;
        float catW = 236f;
        float achW = innerW - catW - columnGap;
        const float headerH = 41f;
        const float headerRowH = 28f;
        // contentTop = 41 + 28 + 6 = 75 and contentH = 640 - 18 - 75 = 547, so both lists sit
        // below the header row.
        float contentTop = headerH + headerRowH + 6f;
        float contentH = winH - innerTop - contentTop;
        const float colScrollBarW = 14f;

        ApplyBox(this, 0f, 0f, winW, winH);
        OfficialModalHelper.BuildWindowChrome(this, winW, winH, "三界功名簿", OnCloseRequested, out _, 192f);

        CreateRichLabel(this, "CategoryHeader", innerLeft, headerH, catW, headerRowH,
            "成就目录", 16, 1, true, 0xFFD966, 1);

        var (catList, _) = CreateScrollListWithBar(this, "Category", innerLeft, contentTop, catW, contentH,
            headerRowH, colScrollBarW, true);
        _catList = catList;
        _catList.RowColorRgbResolver = ResolveCatTreeRowColor;
        _catList.RowActivated += OnTreeRowActivated;

        // pointsX = 24 + 236 + 12 = 272, the left edge of the right column; it repeats catW and
        // columnGap as literals, so change them together.
        const float pointsX = innerLeft + 236f + columnGap;
        const float tabW = 82f;
        const float tabH = 28f;
        const int tabGap = 4;
        // Four 82-wide tabs with three 4-pixel gaps give tabsW = 340, right-aligned at tabsX = 272
        // + 624 - 340 = 556. The points label then gets max(244, 556 - 272 - 24) = 260.
        float tabsW = tabW * FilterLabels.Length + tabGap * (FilterLabels.Length - 1);
        float tabsX = pointsX + achW - tabsW;
        float pointsW = Math.Max(244f, tabsX - pointsX - 24f);

        _pointsLabel = CreateRichLabel(
            this,
            "PointsLabel",
            pointsX,
            headerH,
            pointsW,
            headerRowH,
            string.Empty,
            16,
            0,
            true,
            0xF5EED8,
            1);

        // IndexOf returns -1 for an unknown filter value, which is clamped to the first tab,
        // "all".
        int filterIdx = Math.Max(0, Array.IndexOf(FilterValues, _filter));
        var (filterTabs, _) = MakeOfficialTabBar(
            FilterLabels,
            false,
            idx =>
            {
                // Guards the tab callback against an index outside FilterValues before mapping it
                // to a filter value.
                if (idx >= 0 && idx < FilterValues.Length)
                    OnFilterSelected(FilterValues[idx]);
            },
            filterIdx,
            tabW,
            tabH,
            tabGap);
        _filterTabs = filterTabs;
        _filterTabs.Name = "FilterTabs";
        ApplyBox(_filterTabs, tabsX, headerH, tabsW, tabH);
        AddChild(_filterTabs);

        // Framed background behind the card list at the same box as the list. It ignores the mouse
        // so clicks reach the cards on top.
        var achieveBg = EnsureKitChild<OfficialNineSlice>(
            this,
            "AchieveBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        // P39-S1-TIER：默认 9 宫格框图。
        achieveBg.FramePaths = Frames("res://client/assets/官服原始/489b58ebee7ba28960bf80f539dbf48d2703e478f8661d82569d2f076e758e42.tp@官服原始_20261027_48:0x00000ED6:1596");
        achieveBg.StretchFlag = 3;
        achieveBg.PatchMargins = DialogContentPatch;
        achieveBg.TileCenter = false;
        achieveBg.AlphaByte = 255;
        achieveBg.BlockInput = false;
        achieveBg.MouseFilter = MouseFilterEnum.Ignore;
        ApplyBox(achieveBg, pointsX, contentTop, achW, contentH);
        achieveBg.RefreshVisual();

        var (achieveList, _) = CreateScrollListWithBar(this, "Achieve", pointsX, contentTop,
            achW, contentH, headerRowH, colScrollBarW, false);
        _achList = achieveList;

        // The list width minus 12 leaves room beside the cards, floored at 280. It is read only
        // once, so later list resizes do not change card width.
        _achCardW = Math.Max(280f, _achList.Size.X - 12f);

        GameLog.I("[AchievementPanel] 极简主面板构建完成（920×640 左右双栏 + 四页签 + 折叠/展开图标奖励）");
    }

    private void SeedDefaultCatalogSkeleton()
    {
        // Replaces the category list with the three defaults. The first category is expanded only
        // when nothing is expanded yet, so an existing expansion choice survives.
        _categories.Clear();
        foreach (var (id, name, order) in DefaultCategories)
            _categories.Add(new AchievementCategory(id, name, order));
        if (_expandedCatIds.Count == 0 && _categories.Count > 0)
            _expandedCatIds.Add(_categories[0].Id);
    }

    // ====================================================================
    // 数据事件
    // ====================================================================

    private void OnSessionReset()
    {
        // Returns data, counters and selection to their pre-sync state and reseeds the default
        // categories; the active filter tab is kept. Redrawing is skipped while the panel is
        // detached, and OnOpened redraws later.
        _hasSynced = false;
        _hasFullCatalog = false;
        _entriesById.Clear();
        _entries.Clear();
        _achievements.Clear();
        _expandedCatIds.Clear();
        _expandedSet.Clear();
        _claimingIds.Clear();
        _totalPoints = 0;
        _maxPoints = DefaultMaxPoints;
        _unlockedCount = 0;
        _totalCount = 0;
        _claimableCount = 0;
        _reincSeq = 0;
        _selectedCategoryId = null;
        _selectedSubcategoryId = null;
        SeedDefaultCatalogSkeleton();

        if (IsInsideTree())
            RefreshAllSections(false);
    }

    private void OnServerSyncUpdated(AchievementSyncDto sync)
    {
        // Pushes arriving while the panel is detached are ignored; OnOpened re-applies
        // AchievementNetClient.CachedSync when the panel is shown again.
        if (!IsInsideTree()) return;
        ApplyServerSync(sync);
    }

    private void ApplyServerSync(AchievementSyncDto sync)
    {
        if (sync == null) return;

        // A changed ReincarnationSeq after the first sync clears every cached entry so entries
        // from the two sequences never mix. The first sync skips this because _hasSynced is still
        // false.
        if (_hasSynced && _reincSeq != sync.ReincarnationSeq)
        {
            _entriesById.Clear();
            _entries.Clear();
            _achievements.Clear();
            _hasFullCatalog = false;
        }

        _hasSynced = true;
        _totalPoints = sync.TotalPoints;
        // A non-positive MaxPoints falls back to 15 so the "points/max" label never shows 0 as the
        // maximum.
        _maxPoints = sync.MaxPoints > 0 ? sync.MaxPoints : DefaultMaxPoints;
        _unlockedCount = sync.UnlockedCount;
        // Without a server TotalCount, the larger of the previous total and this snapshot's item
        // count is kept. For example, a previous 40 with 12 items keeps 40.
        _totalCount = sync.TotalCount > 0 ? sync.TotalCount : Math.Max(_totalCount, sync.Items?.Count ?? 0);
        _claimableCount = sync.ClaimableCount;
        _reincSeq = sync.ReincarnationSeq;

        _categories.Clear();
        // Server categories are ordered by SortOrder; a sync without categories falls back to the
        // three defaults.
        if (sync.Categories is { Count: > 0 })
        {
            foreach (var dto in sync.Categories.OrderBy(c => c.SortOrder))
                _categories.Add(new AchievementCategory(dto.Id, dto.Name, dto.SortOrder));
        }
        else
        {
            foreach (var (id, name, order) in DefaultCategories)
                _categories.Add(new AchievementCategory(id, name, order));
        }

        _subcategories.Clear();
        // Subcategories are cleared on every sync, so a snapshot without them leaves the tree with
        // category rows only.
        if (sync.Subcategories is { Count: > 0 })
            _subcategories.AddRange(sync.Subcategories.OrderBy(s => s.SortOrder));

        // Expanded ids whose category vanished are dropped. If none remain, the first category is
        // expanded again, as in the skeleton.
        _expandedCatIds.RemoveWhere(cid => !_categories.Any(c => string.Equals(c.Id, cid, StringComparison.OrdinalIgnoreCase)));
        if (_expandedCatIds.Count == 0 && _categories.Count > 0)
            _expandedCatIds.Add(_categories[0].Id);

        // A selected category that no longer exists resets the selection to the overview, clearing
        // the subcategory with it.
        if (!string.IsNullOrEmpty(_selectedCategoryId)
            && !_categories.Any(c => string.Equals(c.Id, _selectedCategoryId, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedCategoryId = null;
            _selectedSubcategoryId = null;
        }

        if (!string.IsNullOrEmpty(_selectedSubcategoryId)
            && !_subcategories.Any(s => string.Equals(s.Id, _selectedSubcategoryId, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedSubcategoryId = null;
        }

        // A missing or empty Items list leaves cached entries untouched. An unfiltered snapshot
        // replaces the whole map, while a filtered slice only overwrites matching ids.
        if (sync.Items is { Count: > 0 } items)
        {
            if (!sync.IsFilteredSlice)
            {
                _entriesById.Clear();
                // Completeness check: with TotalCount 40, 40 items sets it true, while 25 items
                // leaves it false, so tree clicks keep requesting slices.
                _hasFullCatalog = _totalCount <= 0 || items.Count >= _totalCount;
            }

            foreach (var dto in items)
            {
                // Items with blank ids are skipped. Because keys are case-insensitive, ids
                // differing only in letter case overwrite one another.
                if (string.IsNullOrWhiteSpace(dto.AchievementId))
                    continue;
                _entriesById[dto.AchievementId] = ConvertDtoToEntry(dto);
            }
        }

        // Derived lists are rebuilt before the redraw, and the card scroll position is kept across
        // server updates.
        RebuildDerivedLists();
        RefreshAllSections(preserveOffset: true);
    }

    private static AchEntry ConvertDtoToEntry(AchievementItemDto dto)
    {
        // An item that is not unlocked is NotAchieved even if its DTO says claimed; an unlocked
        // item is Claimed or Claimable by IsClaimed.
        var st = dto.IsUnlocked
            ? (dto.IsClaimed ? ClaimStatus.Claimed : ClaimStatus.Claimable)
            : ClaimStatus.NotAchieved;
        var rewards = new List<AchRewardItem>();
        if (dto.RewardPreviews != null)
        {
            foreach (var rp in dto.RewardPreviews)
                rewards.Add(new AchRewardItem(rp.ResourceKey, rp.Label, rp.Amount, rp.ItemId));
        }
        // Stars use StarDifficulty when positive, clamped to 1–5. Otherwise they are the ceiling
        // of Points/5: 7 points gives (7+4)/5 = 2 stars, 0 points gives 0 clamped up to 1, and 30
        // points gives 6 clamped to 5.
        int stars = dto.StarDifficulty > 0
            ? Math.Clamp(dto.StarDifficulty, 1, 5)
            : Math.Clamp((dto.Points + 4) / 5, 1, 5);
        // The target is raised to at least 1, so progress always has a positive denominator.
        return new AchEntry(
            dto.AchievementId,
            dto.CategoryId,
            dto.SubcategoryId ?? string.Empty,
            dto.Title,
            dto.Description,
            stars,
            dto.Points,
            new AchievementProgress(dto.CurrentValue, Math.Max(1L, dto.TargetValue)),
            dto.IsUnlocked,
            st,
            dto.IsHidden,
            rewards);
    }

    private void RebuildDerivedLists()
    {
        // Both lists are rebuilt in dictionary enumeration order; FilterEntries re-sorts before
        // display, so card order does not depend on it.
        _entries.Clear();
        _achievements.Clear();
        foreach (var e in _entriesById.Values)
        {
            _entries.Add(e);
            // The shared Achievement copy carries rewards without ItemId, since AchievementReward
            // is built from key, label and amount only.
            var rewardItems = e.Rewards.Select(r => new AchievementReward(r.ResourceKey, r.Label, r.Amount)).ToList();
            _achievements.Add(new Achievement(
                e.Id,
                e.CategoryId,
                e.Title,
                e.ShortDesc,
                e.Stars,
                e.Points,
                e.Progress,
                e.Completed,
                null,
                e.ClaimStatus,
                e.IsHidden,
                null,
                rewardItems));
        }
    }

    // ====================================================================
    // 刷新逻辑
    // ====================================================================

    private void RefreshAllSections(bool preserveOffset)
    {
        // The tree is rebuilt before the cards; both read the same selection and entry state.
        RebuildCategoryList();
        RebuildAchievementList(preserveOffset);
    }

    private int ResolveCatTreeRowColor(int rowIdx)
    {
        // Out-of-range rows return 0. Rows with claimable rewards get the gold highlight colour,
        // and all other rows return 0.
        if (rowIdx < 0 || rowIdx >= _treeRows.Count)
        {
            return 0;
        }

        return _treeRows[rowIdx].ClaimableCount > 0 ? 0xFFD966 : 0;
    }

    private void RebuildCategoryList()
    {
        // Guards against a call before BuildContent has created the list.
        if (_catList == null) return;
        // The scroll offset is captured before rebuilding and restored at the end so redraws do
        // not jump the tree back to the top.
        float scrollStash = _catList.ScrollOffset;
        _treeRows.Clear();

        // Once any sync has arrived the server's unlocked count is used, even if 0. Before that,
        // completed local entries are counted.
        int totalDone = _unlockedCount > 0 || _hasSynced ? _unlockedCount : _entries.Count(e => e.Completed);
        int totalCount = _totalCount > 0 ? _totalCount : _entries.Count;
        // Takes the larger of the server and local claimable counts; for example, server 3 and
        // local 1 shows "[+3]" on the overview row.
        int claimable = Math.Max(_claimableCount, _entries.Count(e => e.ClaimStatus == ClaimStatus.Claimable));

        _treeRows.Add(new TreeRowSpec("overview", string.Empty, null, $"全部成就 ({totalDone}/{totalCount})", claimable));

        foreach (var cat in _categories)
        {
            var subs = _subcategories
                .Where(s => string.Equals(s.ParentCategoryId, cat.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.SortOrder)
                .ToList();
            bool expanded = _expandedCatIds.Contains(cat.Id);
            var catEntries = _entries
                .Where(e => string.Equals(e.CategoryId, cat.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            int catDone = catEntries.Count(e => e.Completed);
            int catClaimable = catEntries.Count(e => e.ClaimStatus == ClaimStatus.Claimable);

            // The folder glyph shows expansion state only for categories that have subcategories;
            // categories without them get a bullet.
            var folderGlyph = subs.Count > 0 ? (expanded ? "▾ " : "▸ ") : "• ";
            // The "(done/total)" suffix appears only when the catalog is complete or the category
            // has loaded entries, so an unfetched category shows no "(0/0)".
            string catLabel = folderGlyph + cat.Name + (_hasFullCatalog || catEntries.Count > 0
                ? $" ({catDone}/{catEntries.Count})"
                : string.Empty);
            _treeRows.Add(new TreeRowSpec("category", cat.Id, null, catLabel, catClaimable));

            // A collapsed category contributes only its own row.
            if (!expanded)
                continue;

            foreach (var sub in subs)
            {
                // Subcategory counts come from the category's entries, so an entry whose
                // subcategory belongs to another category is not counted here.
                var subEntries = catEntries.Where(e => string.Equals(e.SubcategoryId, sub.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                int subDone = subEntries.Count(e => e.Completed);
                int subClaimable = subEntries.Count(e => e.ClaimStatus == ClaimStatus.Claimable);
                string subLabel = "  └ " + sub.Name + (_hasFullCatalog || subEntries.Count > 0
                    ? $" ({subDone}/{subEntries.Count})"
                    : string.Empty);
                _treeRows.Add(new TreeRowSpec("subcategory", cat.Id, sub.Id, subLabel, subClaimable));
            }
        }

        // Labels are built from the specs, and the first row matching the current selection is
        // highlighted; -1 means no row matched.
        var labels = new string[_treeRows.Count];
        int selected = -1;
        for (int i = 0; i < _treeRows.Count; i++)
        {
            var spec = _treeRows[i];
            if (selected < 0 && IsTreeRowSelected(spec))
                selected = i;
            labels[i] = spec.ClaimableCount > 0 ? $"{spec.Label} [+{spec.ClaimableCount}]" : spec.Label;
        }

        _catList.SetVirtualOptions(labels, Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"), selected);
        // Only a positive stored offset is restored, so a list scrolled to the top is left alone.
        if (scrollStash > 0f)
            _catList.ScrollToOffset(scrollStash);
    }

    private bool IsTreeRowSelected(TreeRowSpec spec)
    {
        // The overview row is selected only when both selection ids are empty.
        if (spec.Kind == "overview")
            return string.IsNullOrEmpty(_selectedCategoryId) && string.IsNullOrEmpty(_selectedSubcategoryId);
        if (spec.Kind == "category")
            return string.Equals(spec.CategoryId, _selectedCategoryId, StringComparison.OrdinalIgnoreCase)
                   && string.IsNullOrEmpty(_selectedSubcategoryId);
        // A subcategory row needs both its category and subcategory ids to match the selection.
        return string.Equals(spec.CategoryId, _selectedCategoryId, StringComparison.OrdinalIgnoreCase)
               && string.Equals(spec.SubcategoryId, _selectedSubcategoryId, StringComparison.OrdinalIgnoreCase);
    }

    private void OnTreeRowActivated(int rowIdx)
    {
        // Activation indices outside the current row set are ignored.
        if (rowIdx < 0 || rowIdx >= _treeRows.Count)
            return;
        var spec = _treeRows[rowIdx];

        if (spec.Kind == "overview")
        {
            _selectedCategoryId = null;
            _selectedSubcategoryId = null;
            // Each branch sets the selection and requests that slice only while the catalog is
            // incomplete; a complete catalog is filtered locally by FilterEntries.
            if (!_hasFullCatalog)
                AchievementNetClient.FetchListAsync(null, null, false);
        }
        else if (spec.Kind == "category")
        {
            bool wasExpanded = _expandedCatIds.Contains(spec.CategoryId);
            // Clicking the already selected, expanded category collapses it; any other click
            // expands it. For example, with "combat" collapsed, the first click expands and
            // selects it, the second collapses it while keeping it selected, and a third expands
            // it again.
            bool sameSelection = string.Equals(_selectedCategoryId, spec.CategoryId, StringComparison.OrdinalIgnoreCase)
                                 && string.IsNullOrEmpty(_selectedSubcategoryId);
            if (sameSelection && wasExpanded)
                _expandedCatIds.Remove(spec.CategoryId);
            else
                _expandedCatIds.Add(spec.CategoryId);

            _selectedCategoryId = spec.CategoryId;
            _selectedSubcategoryId = null;
            if (!_hasFullCatalog)
                AchievementNetClient.FetchListAsync(spec.CategoryId, null, false);

            // The signal carries the category's position in _categories, not its id; categories
            // missing from the list emit nothing.
            var catIdx = _categories.FindIndex(c => string.Equals(c.Id, spec.CategoryId, StringComparison.OrdinalIgnoreCase));
            if (catIdx >= 0)
                UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.AchievementCategorySelected, catIdx);
        }
        else
        {
            _selectedCategoryId = spec.CategoryId;
            _selectedSubcategoryId = spec.SubcategoryId;
            if (!_hasFullCatalog)
                AchievementNetClient.FetchListAsync(spec.CategoryId, spec.SubcategoryId, false);
        }

        // Both columns are redrawn, and the card list returns to the top because the content
        // changed.
        RebuildCategoryList();
        RebuildAchievementList(false);
    }

    private void RebuildAchievementList(bool preserveOffset = true)
    {
        // The points summary is refreshed even when the card list is not ready yet.
        _pointsLabel?.SetContent("成就点: " +
            OfficialSkinPresets.WrapColor(0xFFD966, $"{_totalPoints}/{_maxPoints}", "#D"));

        // Nothing is drawn until BuildContent has created the list and its content root.
        if (_achList?.ContentRoot == null) return;

        float scrollStash = preserveOffset ? _achList.ScrollOffset : 0f;
        var root = _achList.ContentRoot;
        // Children are copied to an array first because RemoveChild changes the collection.
        // Detaching before QueueFree keeps old cards from overlapping the new ones during this
        // frame.
        foreach (var child in root.GetChildren(false).ToArray())
        {
            root.RemoveChild(child);
            child.QueueFree();
        }

        var list = FilterEntries();

        const float pad = 6f;
        const float spacing = 8f;

        if (list.Count == 0)
        {
            // An empty list before any sync shows the syncing hint; after a sync it means no entry
            // matches the selection and filter.
            string hint = !_hasSynced
                ? "正在向服务端同步三界功名簿记录..."
                : "当前分类或筛选条件下暂无匹配成就";
            CreateRichLabel(root, "EmptyHint", pad, pad, _achCardW, 32f, hint,
                            16, 1, true, 0xF5EED8, 1)
                .MouseFilter = MouseFilterEnum.Ignore;

            // The hint height is 32 + 2×6 = 44, and the offset resets to 0 because there is
            // nothing to scroll.
            _achList.PrecomputedContentHeight = 32f + pad * 2f;
            _achList.SyncStaticChildrenVisibility();
            _achList.RefreshScrollMetrics();
            _achList.ScrollToOffset(0f);
            return;
        }

        // Cards stack from y = 6 with an 8-pixel gap. For example, cards of 60 and 90 high end
        // with cursor = 6 + 68 + 98 = 172.
        float cursor = pad;
        for (int i = 0; i < list.Count; i++)
        {
            var card = BuildCard(root, list[i], pad, cursor, _achCardW);
            cursor += card.Size.Y + spacing;
        }

        // The list's content height is the final cursor, but at least 12, and the stored offset is
        // restored after the metrics refresh.
        _achList.PrecomputedContentHeight = Math.Max(pad * 2f, cursor);
        _achList.SyncStaticChildrenVisibility();
        _achList.RefreshScrollMetrics();
        _achList.ScrollToOffset(scrollStash);
    }

    private Control BuildCard(Control host, AchEntry ach, float cardX, float cardY, float cardW)
    {
        // A hidden achievement stays concealed until completed, which masks its title, progress,
        // description and rewards below.
        bool expanded = _expandedSet.Contains(ach.Id);
        bool concealed = ach.IsHidden && !ach.Completed;

        const float innerPad = 10f;

        var card = new Control();
        card.Name = $"Card_{ach.Id}";
        card.SetMeta("achievement_id", ach.Id);
        card.MouseFilter = MouseFilterEnum.Stop;
        // The card starts 32 high and is resized at the end once its content height is known.
        ApplyBox(card, cardX, cardY, cardW, 32f);
        host.AddChild(card);

        var cardFrame = InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn",
            "CardBg");
        cardFrame.MouseFilter = MouseFilterEnum.Ignore;
        // P39-S1-TIER：成就卡片方形浅底。
        cardFrame.StretchFlag = 3;
        cardFrame.PatchMargins = ConfirmContentLightPatch;
        cardFrame.SetFrames(Frames("res://client/assets/官服原始/3e5d5283f1a111f9ac460a35c675071325865a3a92daa7e08072a45faedc0c91.sp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x00000036:7060"));
        ApplyBox(cardFrame, 0f, 0f, cardW, 32f);
        card.AddChild(cardFrame);

        const float toggleW = 23f;
        const float toggleH = 14f;
        const float stampW = 43f;
        const float stampH = 42f;
        const float claimWBase = 72f;
        // The right column holds the 72-wide claim button, a 6 gap and the 23-wide toggle, so
        // rightColW = 101 and the info area ends at cardW - 10 - 101.
        const float rightColW = claimWBase + 6f + toggleW;
        float infoRight = cardW - innerPad - rightColW;
        const float toggleBtnH = 28.0f;
        float rightSlotX = cardW - innerPad - toggleW;
        float headerBottom = innerPad + toggleBtnH;

        var btnDetails = InstantiateKit<OfficialButton>(
            "res://client/scripts/ui/official_kit/OfficialButton.tscn",
            "ToggleDetails");
        btnDetails.SetMeta("achievement_toggle", true);
        btnDetails.StretchFlag = 0;
        btnDetails.CaptionText = string.Empty;
        btnDetails.SetFrames(Frames(expanded
            ? "res://client/assets/官服原始/54c236d9b0391f5cb25f7a15f28944dd46ca678ed804d0e740e032e0112a527a.sp@官服原始_20261027_54:0x00001240:1836"
            : "res://client/assets/官服原始/1cf999792a77fae345e23982a453cd3b130e53510ce34d0ee91b2e5c6e10c306.sp@官服原始_20261027_1c:0x000017C4:1828"));
        // The toggle is centred vertically in the 28-high header band: y = 10 + (28 - 14)/2 = 17.
        ApplyBox(btnDetails, rightSlotX, innerPad + (toggleBtnH - toggleH) * 0.5f, toggleW, toggleH);
        card.AddChild(btnDetails);

        // Claimed entries show a stamp instead of a claim button. Its 42 height from y = 8 pushes
        // headerBottom from 38 to 50.
        if (ach.ClaimStatus == ClaimStatus.Claimed && !concealed)
        {
            // 已领奖：在展开按钮左侧盖章
            float xStamp = rightSlotX - 6f - stampW;
            float yStamp = innerPad - 2f;
            var completedStamp = EnsureKitChild<OfficialNineSlice>(
                card,
                "CompletedStamp",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            completedStamp.FramePaths = Frames("res://client/assets/官服原始/c91434862dd03a76a9900636038df0a92de4a8c72c65fd368105e25c023cf310.sp@官服原始_20261027_c9:0x000001DB:2580");
            completedStamp.StretchFlag = 0;
            completedStamp.PatchMargins = Vector4I.Zero;
            completedStamp.AlphaByte = 255;
            completedStamp.BlockInput = false;
            completedStamp.MouseFilter = MouseFilterEnum.Ignore;
            ApplyBox(completedStamp, xStamp, yStamp, stampW, stampH);
            completedStamp.RefreshVisual();
            // 更新底部
            headerBottom = Math.Max(headerBottom, yStamp + stampH);
        }
        else
        {
            bool isClaiming = _claimingIds.Contains(ach.Id);
            // The caption reflects the claim state, and the in-progress caption appears while the
            // id is in _claimingIds.
            string cap = ach.ClaimStatus switch
            {
                ClaimStatus.Claimable => isClaiming ? "领取中" : "领 取",
                ClaimStatus.Claimed   => "已领取",
                _                      => "未达成",
            };
            // The button is enabled, and given a callback, only for a claimable entry with no
            // request in flight.
            bool cap_enabled = ach.ClaimStatus == ClaimStatus.Claimable && !isClaiming;
            float claimX = rightSlotX - 6f - claimWBase;
            var btn = CreatePresetButton(card, "ClaimBtn", cap, claimX, innerPad, claimWBase, toggleBtnH,
                cap_enabled ? () => OnClaimPressed(ach.Id) : null, cap_enabled);
            btn.SetDisabledState(!cap_enabled);
        }

// --------------------------------------------------------------------
// 信息区：成就点 - 标题 - 星级 - 进度条
// --------------------------------------------------------------------
        float x_inner = innerPad;
        // w_eff is the info area width, floored at 120. For example, a 600-wide card gives
        // infoRight = 489 and w_eff = 489 - 10 - 16 = 463.
        float w_eff = Math.Max(120f, infoRight - x_inner - 16f);

        const float pointChipW = 21f;
        // The point chip is 24 high for entries worth points and 20 for zero-point entries.
        int chipClaimWEff = ach.Points > 0 ? 24 : 20;
        var pointPeach = EnsureKitChild<OfficialNineSlice>(card, "PointPeach",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        pointPeach.FramePaths = Frames(ResolvePointPeachSpec(ach.Points));
        pointPeach.StretchFlag = 0;
        pointPeach.PatchMargins = Vector4I.Zero;
        pointPeach.AlphaByte = 255;
        pointPeach.BlockInput = false;
        pointPeach.MouseFilter = MouseFilterEnum.Ignore;
        ApplyBox(pointPeach, x_inner, innerPad + 2, pointChipW, chipClaimWEff);
        pointPeach.RefreshVisual();
        float xTitle = x_inner + pointChipW + 4;
        float titleW = 48f;
        string pointsLabel = ach.Points > 0 ? $"+{ach.Points}点" : "0点";
        CreateRichLabel(card, "PointsValue", xTitle, innerPad, titleW, 24f, pointsLabel,
            16, 0, true, 0xA65200, 0)
            .MouseFilter = MouseFilterEnum.Ignore;

        // 标题
        float titleX = xTitle + titleW + 6;
        // The title starts after the chip and the 48-wide points text (x = 10 + 21 + 4 + 48 + 6 =
        // 89). It wraps, so titleBottom uses the label's height after SetContent, at least 24,
        // plus 4.
        float titleRich = Math.Max(60f, x_inner + w_eff - titleX);
        string displayTitle = concealed ? "？？？" : ach.Title;
        var titleCap = InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "Title");
        ApplyBox(titleCap, titleX, innerPad, titleRich, 24f);
        titleCap.SingleLine = false;
        titleCap.BoundHeight = 0f;
        titleCap.Interactive = false;
        titleCap.MouseFilter = MouseFilterEnum.Ignore;
        titleCap.FontSize = 18;
        titleCap.DefaultColorRgb = 0x202336;
        titleCap.EdgeLen = 0;
        card.AddChild(titleCap);
        titleCap.SetContent(displayTitle);
        float titleBottom = innerPad + Math.Max(24f, titleCap.Size.Y) + 4;

        // 星级
        var stars = EnsureKitChild<OfficialStarBar>(card, "CardStars",
            "res://client/scripts/ui/official_kit/OfficialStarBar.tscn");
        stars.StarDimension = 16;
        stars.StarGap = 2;
        stars.MaxStars = 5;
        stars.CurrentStars = Math.Clamp(ach.Stars, 1, 5);
        stars.MouseFilter = MouseFilterEnum.Ignore;
        float xStars = x_inner;
        float wStars = 88f;
        ApplyBox(stars, xStars, titleBottom + 2, wStars, 16);

        // 进度条
        float xProg = xStars + wStars + 6f;
        const float progInlineW = 76f;
        // The progress bar fills what is left after the stars and the 76-wide count text; with
        // w_eff 463 that is 463 - 88 - 76 - 12 = 287.
        float wProg = Math.Max(60f, w_eff - wStars - progInlineW - 12f);
        var progress = EnsureKitChild<OfficialProgressBar>(card, "CardProgress",
            "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        progress.BgFramePaths = Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        progress.BgStretchFlag = 3;
        progress.BgPatchMargins = BattleProgressTrackPatch;
        progress.FillFramePaths = Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        progress.FillStretchFlag = 3;
        progress.FillPatchMargins = BattleProgressFillPatch;
        ApplyBox(progress, xProg, titleBottom + 4, wProg, 10);
        progress.RefreshVisual();
        // The fill ratio is clamped to 0–1, so over-complete progress shows a full bar.
        float ratio = ach.Progress.Target > 0
            ? Math.Clamp(ach.Progress.Current / (float)ach.Progress.Target, 0f, 1f)
            : 0f;
        progress.SetRatio(ratio);
        string progText = concealed ? "?/?" : $"{ach.Progress.Current}/{ach.Progress.Target}";
        CreateRichLabel(card, "ProgInline", xProg + wProg + 2, titleBottom, progInlineW, 20, progText,
            16, 0, true, ach.Completed ? 0x187930 : 0x5C3A1E, 0)
            .MouseFilter = MouseFilterEnum.Ignore;

        // 卡片底部高度 = 信息区底 + 展开详情区（若已展开）
        float pBottom = Math.Max(headerBottom, titleBottom + 16 + 4);

        // HashSet.Add returns false when the id is already expanded, so one call toggles either
        // way. The whole list is then rebuilt with its scroll offset kept, because card heights
        // shift.
        void toggleDetailHooks() {
            if (!_expandedSet.Add(ach.Id))
                _expandedSet.Remove(ach.Id);
            RebuildAchievementList();
        }

        btnDetails.Activated += toggleDetailHooks;
        // A left click anywhere on the card also toggles details. AcceptEvent stops the click from
        // propagating further.
        card.GuiInput += (input) =>
        {
            if (input is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                toggleDetailHooks();
                card.AcceptEvent();
            }
        };

        if (expanded)
        {
            pBottom += 6;

            float xDesc = innerPad;
            float wDesc = Math.Max(120f, cardW - innerPad * 2f);
            // Concealed entries show a placeholder description instead of the real text.
            string descBody = concealed ? "神秘隐藏成就：达成后揭晓详情与奖励。" : (ach.ShortDesc ?? string.Empty);

            var descCap = InstantiateKit<OfficialRichText>(
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "DescDetail");
            ApplyBox(descCap, xDesc, pBottom, wDesc, 24);
            descCap.SingleLine = false;
            descCap.BoundHeight = 0f;
            descCap.Interactive = false;
            descCap.MouseFilter = MouseFilterEnum.Ignore;
            descCap.FontSize = 16;
            descCap.DefaultColorRgb = 0x5C3A1E;
            descCap.EdgeLen = 0;
            card.AddChild(descCap);
            descCap.SetContent(descBody);
            pBottom += Math.Max(24, descCap.Size.Y) + 6;

            // Reward cells are 50-wide slots on a 56-pixel step and wrap when the next cell would
            // pass the right edge. The first cell never wraps, and one cell height is added after
            // the last row.
            if (!concealed && ach.Rewards is { Count: > 0 })
            {
                int rewardW = Mathf.RoundToInt(IconSlotSize);
                const float rewardGap = 6f;
                float rewardStep = rewardW + rewardGap;
                float cursor = xDesc;
                for (int ri = 0; ri < ach.Rewards.Count; ri++)
                {
                    // With wDesc 580, cells start at x = 10, 66, and so on; the eleventh would end
                    // at 570 + 50 = 620 > 590, so ten fit per row.
                    if (ri > 0 && cursor + rewardW > xDesc + wDesc)
                    {
                        cursor = xDesc;
                        pBottom += rewardStep;
                    }

                    var rewardCell = ItemCellRenderer.CreateItemSlot(
                        card,
                        $"RewardSlot_{ri}",
                        new ItemSlotConfig(rewardW, Position: Vec(cursor, pBottom)));
                    ItemCellRenderer.PaintOfficialSlot(rewardCell, BuildRewardCellInfo(ach.Rewards[ri], ri), true);
                    cursor += rewardStep;
                }
                pBottom += rewardW;
            }
            else if (concealed)
            {
                CreateRichLabel(card, "HiddenRewardHint", xDesc, pBottom, wDesc, 24f,
                    "奖励：达成隐藏条件后自动揭晓",
                    16, 0, true, 0x5C3A1E, 0).MouseFilter = MouseFilterEnum.Ignore;
                pBottom += 24f;
            }
        }

        // The final height adds bottom padding, and the frame is resized to match so the
        // background covers expanded details.
        float cardH = pBottom + innerPad;
        ApplyBox(card, cardX, cardY, cardW, cardH);
        ApplyBox(cardFrame, 0f, 0f, cardW, cardH);
        cardFrame.RefreshVisual();
        return card;
    }

    private static ItemCellInfo BuildRewardCellInfo(AchRewardItem reward, int slotIndex)
    {
        // Resource keys are trimmed and lower-cased before matching, so " Silver " is treated as
        // "silver".
        var resourceKey = (reward.ResourceKey ?? string.Empty).Trim().ToLowerInvariant();
        var rewardLabel = (reward.Label ?? string.Empty).Trim();
        string compactAmount = FormatCompactCount(reward.Amount);

        // Item branch: a positive ItemId or the "item" key. The name prefers game data, then the
        // reward label, then a placeholder built from the id.
        if (reward.ItemId > 0 || resourceKey == "item")
        {
            string itemName = rewardLabel;
            string itemDesc = string.Empty;
            if (reward.ItemId > 0 && GameData.Instance != null
                && GameData.Instance.TryGetItemById(reward.ItemId, out ItemData item))
            {
                if (!string.IsNullOrWhiteSpace(item.Name))
                    itemName = item.Name;
                itemDesc = item.Desc ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(itemName))
                itemName = reward.ItemId > 0 ? $"道具#{reward.ItemId}" : "道具奖励";
            string itemLookupName = !string.IsNullOrWhiteSpace(rewardLabel) ? rewardLabel : itemName;
            // Icon lookup falls back in order: by id, by resolved name, by label or lookup name,
            // and finally a fixed generic texture.
            Texture2D? itemIcon = reward.ItemId > 0
                ? ItemIconLoader.LoadItemIconById(reward.ItemId, false)
                : null;
            itemIcon ??= ItemIconLoader.LoadItemIcon(itemName, false)
                         ?? ItemIconLoader.LoadItemIcon(itemLookupName, false)
                         ?? OfficialKitAssets.GetTexture("res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528");

            return new ItemCellInfo(
                true,
                itemName,
                itemDesc,
                compactAmount,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                slotIndex,
                false,
                0,
                false,
                ItemInstanceTooltip.Source.Template,
                "",
                itemIcon,
                null,
                0,
                null,
                itemLookupName,
                ItemId: reward.ItemId,
                IsStackableOverride: true);
        }

        // Silver and reserve silver share a layout and differ only in title, icon and tooltip
        // body; a non-blank label overrides the default title.
        if (resourceKey is "silver" or "reserve_silver")
        {
            bool isReserve = resourceKey == "reserve_silver";
            string title = isReserve ? "储备金" : "银两";
            string silverName = !string.IsNullOrWhiteSpace(rewardLabel) ? rewardLabel : title;
            Texture2D silverIcon = OfficialKitAssets.GetTexture(isReserve
                ? "res://client/assets/官服原始/cd368459bd2ce65b9cbd2245cd23d02164428d7c753f75b4a705f0ae36efe85e.sp@官服原始_20261027_cd:0x00000545:1404"
                : "res://client/assets/官服原始/3ddf016020a3773510befa54790ec75c38c37291290374fc1d202e039fe1cf63.sp@官服原始_20261027_3d:0x0000157B:1495")!;
            string numText = FormatXyqCurrency(reward.Amount, true, false, false);
            string tipBody = isReserve ? $"货币奖励 · 可获得 {numText} 两储备金（用于技能与修炼等绑定消耗）"
                : $"货币奖励 · 可获得 {numText} 两通用货币（领奖后直接入账）";
            return new ItemCellInfo(
                true,
                silverName,
                tipBody,
                compactAmount,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                slotIndex,
                false,
                0,
                false,
                ItemInstanceTooltip.Source.Template,
                "",
                silverIcon,
                null,
                0,
                null,
                silverName,
                IsStackableOverride: true,
                CustomTooltipFactory: () => new ItemTooltipFactory.TooltipContent
                {
                    Title = title,
                    Body = tipBody,
                    Footer = "成就达成领奖后发放",
                });
        }

        // "exp", "exp_character" and "exp_pet" share one branch; only "exp_pet" gets the pet title
        // and text. The amount is formatted with grouping, so 12345 reads "12,345".
        if (resourceKey is "exp_character" or "exp_pet" or "exp")
        {
            string title = resourceKey == "exp_pet" ? "召唤兽经验" : "人物经验";
            string expName = !string.IsNullOrWhiteSpace(rewardLabel) ? rewardLabel : title;
            Texture2D expIcon = OfficialKitAssets.GetTexture("res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528")!;
            string numExp = reward.Amount.ToString("N0", CultureInfo.InvariantCulture);
            string tipBody = resourceKey == "exp_pet"
                ? $"经验奖励 · 可获得 {numExp} 点召唤兽经验"
                : $"经验奖励 · 可获得 {numExp} 点人物经验";
            return new ItemCellInfo(
                true,
                expName,
                tipBody,
                compactAmount,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                slotIndex,
                false,
                0,
                false,
                ItemInstanceTooltip.Source.Template,
                "",
                expIcon,
                null,
                0,
                null,
                expName,
                IsStackableOverride: true,
                CustomTooltipFactory: () => new ItemTooltipFactory.TooltipContent
                {
                    Title = title,
                    Body = tipBody,
                    Footer = "成就达成领奖后发放",
                });
        }

        // Any other key becomes a generic reward titled by its label. The "xianyu" and "bind_jade"
        // keys get their own icon, and all others use the generic texture.
        bool isVipJade = resourceKey is "xianyu" or "bind_jade";
        string otherTitle = !string.IsNullOrWhiteSpace(rewardLabel) ? rewardLabel : "成就奖励";
        Texture2D? otherIcon = OfficialKitAssets.GetTexture(isVipJade
            ? "res://client/assets/官服原始/d9abf8daedfc17ef6c3e9a1d892ba55f7cbc80ceb75bf6255f0ceda5c307c115.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000B2:1500"
            : "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528");
        string numOther = FormatXyqCurrency(reward.Amount, true, false, false);
        string otherTipBody = $"成就奖励 · {otherTitle} ×{numOther}";
        return new ItemCellInfo(
            true,
            otherTitle,
            otherTipBody,
            compactAmount,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            slotIndex,
            false,
            0,
            false,
            ItemInstanceTooltip.Source.Template,
            "",
            otherIcon,
            null,
            0,
            null,
            otherTitle,
            IsStackableOverride: true,
            CustomTooltipFactory: () => new ItemTooltipFactory.TooltipContent
            {
                Title = otherTitle,
                Body = otherTipBody,
                Footer = "成就达成领奖后发放",
            });
    }

    private static string FormatCompactCount(long amount)
    {
        // Large amounts are shortened: 150,000,000 gives "1.5亿", 25,000 gives "2.5万" and 10,000
        // gives "1万". The decimal parts use the current culture's format.
        if (amount >= 100_000_000)
        {
            return $"{amount / 100_000_000.0:0.#}亿";
        }

        if (amount >= 10_000)
        {
            return $"{amount / 10_000.0:0.#}万";
        }

        // Zero or negative amounts return an empty string, so the slot shows no count; smaller
        // positive amounts print in full.
        return amount <= 0 ? string.Empty : amount.ToString(CultureInfo.InvariantCulture);
    }

    private List<AchEntry> FilterEntries()
    {
        // Applies the category and subcategory selection first, then the tab filter, keeping
        // matches in a new list.
        var pool = new List<AchEntry>(_entries.Count);
        foreach (AchEntry e in _entries)
        {
            if (!string.IsNullOrEmpty(_selectedCategoryId)
                && !string.Equals(e.CategoryId, _selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrEmpty(_selectedSubcategoryId)
                && !string.Equals(e.SubcategoryId, _selectedSubcategoryId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!MatchFilter(e)) continue;
            pool.Add(e);
        }
        pool.Sort((a, b) =>
        {
            // Rank orders claimable first, then completed (including claimed), then incomplete,
            // with ties broken by ordinal id. For example, claimable "b" precedes completed "a".
            int Rank(AchEntry x)
            {
                if (x.ClaimStatus == ClaimStatus.Claimable) return 0;
                return x.Completed ? 1 : 2;
            }
            int cmp = Rank(a).CompareTo(Rank(b));
            if (cmp != 0) return cmp;
            return string.Compare(a.Id, b.Id, StringComparison.Ordinal);
        });
        return pool;
    }

    private void OnFilterSelected(string val)
    {
        // Reselecting the active filter is ignored, so no signal or redraw happens.
        if (_filter == val) return;
        _filter = val;
        if (_filterTabs != null)
        {
            // The tab index is synced from the value so calls not coming from the tab bar still
            // move the highlight.
            int idx = Array.IndexOf(FilterValues, val);
            if (idx >= 0) _filterTabs.SelectedIndex = idx;
        }
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.AchievementFilterChanged, val);
        RebuildAchievementList(false);
    }

    private void OnClaimPressed(string id)
    {
        // During battle the request is dropped without marking it pending, so the button stays
        // enabled.
        if (UIManager.Instance?.IsInBattleForUi() == true)
        {
            GameLog.D("[AchievementPanel] 领取 " + id + " · 战斗只读跳过");
            return;
        }

        // A second press for an id already pending is ignored.
        if (!_claimingIds.Add(id)) return;
        UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.AchievementClaimRequested, id);

        // The list is redrawn before the request is sent, so the button shows the in-progress
        // caption and disables at once.
        RebuildAchievementList(preserveOffset: true);
        AchievementNetClient.ClaimAsync(id);
    }

    private void OnClaimResult(string id, bool success, string errorMsg)
    {
        // The pending mark is cleared on every result, so a failed claim re-enables the button on
        // the next redraw.
        _claimingIds.Remove(id);
        if (success && _entriesById.TryGetValue(id, out AchEntry? prev))
        {
            // On success the entry is copied with ClaimStatus set to Claimed and the derived lists
            // are rebuilt. This happens even when the panel is detached, and only the redraw waits
            // for the tree.
            _entriesById[id] = prev with { ClaimStatus = ClaimStatus.Claimed };
            RebuildDerivedLists();
        }

        if (IsInsideTree())
        {
            RefreshAllSections(preserveOffset: true);
        }
    }

    // ====================================================================
    // 布局
    // ====================================================================

    public override void Relayout()
    {
        base.Relayout();
    }

    private void ClampToGameArea()
    {
        // Keeps the panel inside UIManager.GAME_W × GAME_H. If the panel is wider than the area,
        // the upper bound becomes 0, so a 920-wide panel in an 800-wide area sits at x = 0.
        float x = Mathf.Clamp(Position.X, 0f, Math.Max(0f, UIManager.GAME_W - Size.X));
        float y = Mathf.Clamp(Position.Y, 0f, Math.Max(0f, UIManager.GAME_H - Size.Y));
        Position = Vec(x, y);
    }

    /// <summary>
    /// "all" and any unrecognised value match every entry; "claimable" checks ClaimStatus, while
    /// the other two check Completed.
    /// </summary>
    private bool MatchFilter(AchEntry a) => _filter switch
    {
        "completed" => a.Completed,
        "incomplete" => !a.Completed,
        "claimable" => a.ClaimStatus == ClaimStatus.Claimable,
        _ => true
    };

    // ====================================================================
    // 成就点挂件自动匹配逻辑
    // ====================================================================
    private static string ResolvePointPeachSpec(int points)
    {
        // Picks the point chip art by points: one image for zero or less, separate ones for 1 to
        // 4, and one shared by 5 and above.
        return points switch
        {
            <= 0 => "res://client/assets/官服原始/7fbc8c1af4bbace77b8ca544c6fd4a44e978e3e5310583c2d840a93e94781db4.sp@官服原始_20261027_7f:0x0000117D:1128",
            1 => "res://client/assets/官服原始/b6530de3e5cb88e77333bfc278d01e8c365db82d90cf734261f9a7ed379b07d5.sp@官服原始_20261027_b6:0x000007CB:1200",
            2 => "res://client/assets/官服原始/f4d5abc61e179ed513eec1cde94e8913022fd148a75033e4ed46c2774cf497ab.sp@官服原始_20261027_f4:0x0000141D:1204",
            3 => "res://client/assets/官服原始/eb573cefac5df6020026672e6ca637ecba6857a81c1f954a0e733d74186ba270.sp@官服原始_20261027_eb:0x00000829:1200",
            4 => "res://client/assets/官服原始/10a15368a7f9ee4fad5d641d66c523c4ae101e2b2e5e8925f0401b4a5d9ea21a.sp@官服原始_20261027_10:0x00000F2C:1200",
            _ => "res://client/assets/官服原始/01aa1bb458ca7b0c2ecf01d8f921f755be6271f9117ba20108f031b3666b8b20.sp@官服原始_20261027_01:0x00001019:1200"
        };
    }
}
