/*
 * Builds the encyclopedia panel's left category list, its right-hand content grid and the search
 * box suggestions. RefreshCatList filters a tab's categories and hands them to
 * PopulateCategoryScrollList, which flattens groups into _catVirtualRows for the virtual list.
 * OnCatListRowActivated maps a clicked row back to its id and calls the stored callback; for tabs
 * that callback is OnCategoryClicked. OnCategoryClicked stores _categoryId and calls
 * RefreshItemGrid, which clears _itemGrid and picks a renderer by tab source type or category id.
 * Sect categories build a meridian view whose stream tabs write _jingmaiLp and rebuild the grid;
 * _skillState and _petSearch filter every view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Data;
using Godot;
using DORSAREN;

/// <summary>
/// 百科窗口 — 左侧分类列表 + 右侧物品/技能网格
/// </summary>
public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>
    /// Gathers category names and then item names in tab order. Null or whitespace names and
    /// duplicates are dropped, and at most 116 suggestions are kept. Does nothing when the search
    /// box or the tab data is null.
    /// </summary>
    private void UpdateSuggestionsForTab(EncyclopediaTabData? tabData)
    {
        if (_searchBox == null || tabData == null)
        {
            return;
        }

        var suggestions = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void TryAdd(string? name)
        {
            // After 116 names, later ones are ignored, so earlier groups fill the list first.
            // seen.Add returns false for a repeat, so a name keeps the position of its first
            // occurrence.
            if (string.IsNullOrWhiteSpace(name) || suggestions.Count >= 116)
            {
                return;
            }

            if (seen.Add(name))
            {
                suggestions.Add(name);
            }
        }

        foreach (var group in tabData.Groups)
        {
            foreach (var category in group.Categories)
            {
                TryAdd(category.Name);
                foreach (var item in category.Items)
                {
                    // Uses the same status filter as the grid, so suggestions only offer items
                    // that can be shown. A category's own name is still added when all its items
                    // are filtered out.
                    if (_skillStateBar != null && _skillStateBar.Visible
                        && _skillState != "全部"
                        && item.DevelopmentStatus != _skillState)
                    {
                        continue;
                    }

                    TryAdd(item.Name);
                }
            }
        }

        _searchBox.SetSuggestions(suggestions);
    }

    /// <summary>
    /// Pet categories in PET_CATS come first, then each entry's DisplayName, or its Name when
    /// DisplayName is null or empty. The list shares the same 116 cap and ordinal de-duplication.
    /// </summary>
    private void UpdateSuggestionsForPets(List<PetCodexEntry>? all)
    {
        if (_searchBox == null || all == null)
        {
            return;
        }

        var suggestions = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void TryAdd(string? name)
        {
            if (string.IsNullOrWhiteSpace(name) || suggestions.Count >= 116)
            {
                return;
            }

            if (seen.Add(name))
            {
                suggestions.Add(name);
            }
        }

        foreach (var cat in PET_CATS)
        {
            TryAdd(cat);
        }

        foreach (var entry in all)
        {
            TryAdd(string.IsNullOrEmpty(entry.DisplayName) ? entry.Name : entry.DisplayName);
        }

        _searchBox.SetSuggestions(suggestions);
    }

    // ── 左侧分类列表（分组标题 + 分类行）────

    private void RefreshCatList(EncyclopediaTabData tabData)
    {
        // Categories that fail CatHasMatch are dropped, and a group left with no children is
        // skipped entirely, so no empty header appears. Group titles are wrapped in 【】 before
        // display.
        var groups = new List<(string title, List<(string id, string name)> children)>();
        foreach (var grp in tabData.Groups)
        {
            var children = new List<(string, string)>();
            foreach (var cat in grp.Categories)
            {
                if (!CatHasMatch(cat))
                {
                    continue;
                }

                children.Add((cat.Id, cat.Name));
            }

            if (children.Count > 0)
            {
                groups.Add(($"【{grp.GroupName}】", children));
            }
        }

        PopulateCategoryScrollList(groups, _categoryId, OnCategoryClicked);
    }

    /// <summary>
    /// In status codex mode the rows come from _statusVirtualRows instead. Group header rows get
    /// 0xFFD966; category rows and out-of-range indices get 0.
    /// </summary>
    private int ResolveCatListRowColor(int index)
    {
        if (_statusCodexActive)
        {
            if (index < 0 || index >= _statusVirtualRows.Count || !_statusVirtualRows[index].IsGroup)
            {
                return 0;
            }
            return 0xFFD966;
        }

        if (index < 0 || index >= _catVirtualRows.Count || !_catVirtualRows[index].IsGroup)
        {
            return 0;
        }

        return 0xFFD966;
    }

    /// <summary>
    /// Linear scan that skips group rows, which carry a null id. Returns -1 for a null or empty id
    /// or when nothing matches, and SetSelectedIndex receives that -1 unchanged.
    /// </summary>
    private int FindCatVirtualSelectedIndex(string? selectedId)
    {
        if (string.IsNullOrEmpty(selectedId))
        {
            return -1;
        }

        for (int i = 0; i < _catVirtualRows.Count; i++)
        {
            var row = _catVirtualRows[i];
            if (!row.IsGroup && string.Equals(row.Id, selectedId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private void OnCatListRowActivated(int index)
    {
        // In status codex mode the list rows belong to _statusVirtualRows, so indices here would
        // not match _catVirtualRows.
        if (_statusCodexActive || index < 0 || index >= _catVirtualRows.Count)
        {
            return;
        }

        var row = _catVirtualRows[index];
        // A click on a group header puts the selection back on the previously selected category,
        // so the header never stays selected and no callback fires.
        if (row.IsGroup)
        {
            _catList?.SetSelectedIndex(FindCatVirtualSelectedIndex(_catVirtualSelectedId));
            return;
        }

        // The id is stored before the callback runs, so the callback and any later
        // HighlightCategoryRow see the new selection.
        _catVirtualSelectedId = row.Id;
        _catVirtualOnSelect?.Invoke(row.Id);
    }

    private void PopulateCategoryScrollList(
        List<(string title, List<(string id, string name)> children)> groups,
        string? selectedId,
        Action<string> onSelect)
    {
        if (_catList == null)
        {
            return;
        }

        // Rebuilds the flat row list and stores the callback and selection for
        // OnCatListRowActivated. For example, groups [("【A】", [("x","X"), ("y","Y")])] produce the
        // header at 0, "  X" at 1 and "  Y" at 2; a selectedId of "y" then gives selectedIndex 2.
        _catVirtualRows.Clear();
        _catVirtualOnSelect = onSelect;
        _catVirtualSelectedId = selectedId;

        foreach (var (title, children) in groups)
        {
            _catVirtualRows.Add((true, null, title));
            foreach (var (id, name) in children)
            {
                _catVirtualRows.Add((false, id, $"  {name}"));
            }
        }

        var lines = new string[_catVirtualRows.Count];
        int selectedIndex = -1;
        for (int i = 0; i < _catVirtualRows.Count; i++)
        {
            lines[i] = _catVirtualRows[i].Label;
            if (!_catVirtualRows[i].IsGroup
                && string.Equals(_catVirtualRows[i].Id, selectedId, StringComparison.Ordinal))
            {
                selectedIndex = i;
            }
        }

        // The list may not be laid out yet and report a width of 0, so rows are at least 120 wide.
        float rowWidth = Mathf.Max(120f, _catList.Size.X);
        _catList.ConfigureStandardDarkVirtualList(rowWidth, 30f, 2f, 1);
        _catList.RowCaptionOffset = OfficialSkinPresets.Vec(6f, 0f);
        _catList.SetVirtualOptions(
            lines,
            OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"),
            selectedIndex);
    }

    /// <summary>
    /// Moves the visible selection without calling the select callback, so the grid is not rebuilt
    /// twice.
    /// </summary>
    private void HighlightCategoryRow(string? selectedId)
    {
        _catVirtualSelectedId = selectedId;
        _catList?.SetSelectedIndex(FindCatVirtualSelectedIndex(selectedId));
    }

    // ── 分类点击：切换物品网格 ─────────────────────────

    private void OnCategoryClicked(string categoryId)
    {
        // Clicking the current category again does nothing: no rebuild, no log and no signal.
        if (categoryId == _categoryId)
        {
            return;
        }

        _categoryId = categoryId;
        // Resets the stream tab index so a newly chosen sect opens on its first stream.
        _jingmaiLp = 0;
        HighlightCategoryRow(categoryId);
        RefreshItemGrid();

        // The signal is sent only after the grid has been rebuilt for the new category.
        GameLog.D($"[EventBus] EncyclopediaCategorySelected args={{categoryId={categoryId}}}");
        UIEventBus.Instance?.EmitSignal(
            UIEventBus.SignalName.EncyclopediaCategorySelected,
            categoryId);
    }

    // ── 右栏滚动模式复位 ─────────

    private void RestoreRightScrollMode()
    {
        // Leaves the attribute-table layout: shows the scroll area and its bar again, frees the
        // fill host and drops the list reference. RefreshItemGrid calls this first, before
        // choosing any renderer.
        if (_rightScroll != null)
        {
            _rightScroll.Visible = true;
        }

        if (_rightBar != null)
        {
            _rightBar.Visible = true;
        }

        if (_attrFillHost != null)
        {
            _attrFillHost.QueueFree();
            _attrFillHost = null;
        }

        _attrScrollList = null;
    }

    private void RefreshItemGrid()
    {
        // QueueFree removes the old cells at the end of the frame, so they still count as children
        // until then.
        foreach (var child in _itemGrid!.GetChildren())
        {
            child.QueueFree();
        }
        RestoreRightScrollMode();

        if (_categoryId == null)
        {
            // Each exit path defers SyncRightScrollBar, so the bar is measured after the new
            // content has been laid out.
            CallDeferred(nameof(SyncRightScrollBar));
            return;
        }

        // 装备页「属性说明」：单独的属性表
        if (_categoryId == "equip_属性说明")
        {
            RenderAttrTable();
            return;
        }

        var tab = EncyclopediaData.Tabs[_tabIdx];

        // 找到对应的 items 列表
        List<EncyclopediaItem>? items = null;
        // break leaves only the inner loop, so if the same id appears in a later group, that later
        // category's items are used.
        foreach (var group in tab.Groups)
        {
            foreach (var cat in group.Categories)
            {
                if (cat.Id == _categoryId)
                {
                    items = cat.Items;
                    break;
                }
            }
        }

        bool skillStateVisible = _skillStateBar != null && _skillStateBar.Visible;
        // Filtering runs when there is search text or when the status bar is visible with a state
        // other than "全部"; each item is tested with ItemMatchesSearch.
        bool applyFilter = _petSearch.Length > 0
            || (skillStateVisible && _skillState != "全部");
        // A category with no items stops here before any filtering, whatever its kind.
        if (items == null || items.Count == 0)
        {
            CallDeferred(nameof(SyncRightScrollBar));
            return;
        }

        if (applyFilter)
        {
            var filtered = new List<EncyclopediaItem>();
            foreach (var item in items)
            {
                if (ItemMatchesSearch(item))
                {
                    filtered.Add(item);
                }
            }

            items = filtered;
            // After filtering, an empty result ends the refresh except for sect categories, whose
            // meridian view is still built.
            if (items.Count == 0 && !IsSchoolCategory(_categoryId))
            {
                CallDeferred(nameof(SyncRightScrollBar));
                return;
            }
        }

        // 官服右栏网格间距（左右 4px，上下 4px）
        ApplyGridGap(_itemGrid!, 4, 4);

        // 官服物品数据源：交由官服物品绘制
        if (tab.SourceType == "item_official")
        {
            // The tab's item_official source is checked before any category id, so it wins over
            // every category-specific layout below.
            RenderOfficialItems(items);
            return;
        }

        // 门派技能：流派标签 + 经脉命格
        if (_categoryId != null && _categoryId.StartsWith("skill_师门_"))
        {
            // The school is the text after the prefix; "skill_师门_X" gives "X".
            var school = _categoryId.Substring("skill_师门_".Length);
            RenderMenpaiTab(items, school);
            return;
        }

        // 装备页特效：表格
        if (_categoryId == "equip_特效")
        {
            RenderTexiaoTable(items);
            return;
        }

        // 装备页变身术：分组显示
        if (_categoryId == "equip_套装变化术")
        {
            RenderBianshenGrouped(items);
            return;
        }

        // 装备页追加/附加：每项一个独立格子。
        if (_categoryId == "equip_套装追加" || _categoryId == "equip_套装附加")
        {
            _itemGrid!.Columns = AUTO_COLS;
            foreach (var item in items)
            {
                _itemGrid.AddChild(MakeTaozhuangCell(item));
            }
            _rightScroll!.ScrollVertical = 0;
            CallDeferred(nameof(SyncRightScrollBar));
            return;
        }

        _itemGrid!.Columns = AUTO_COLS;

        // 神器技能 / 召唤兽特性是图文段落长条，不是官服 50×50 图标格。
        bool paragraphCodex = items.Any(i =>
            i.SourceType == "神器技能" || i.SourceType == "召唤兽特性");

        // Paragraph-style entries are wider than standard cells, so the column count comes from
        // the widest icon. Unverified icons are ignored, and ITEM_SIZE is used when none are
        // verified or an icon fails to load. For a 144-wide icon, 596 / 148 ≈ 4.03, which gives 4
        // columns; Math.Max keeps at least one column.
        if (paragraphCodex)
        {
            // 图文段落长条：按最宽图标计算列数
            float cellW = items.Where(i => i.IconVerified)
                .Select(i => OfficialSkillIconLoader.Load(i.IconKey)?.GetWidth() ?? ITEM_SIZE)
                .DefaultIfEmpty(ITEM_SIZE)
                .Max();
            _itemGrid.Columns = Math.Max(1, (int)(596f / (cellW + 4f)));
        }

        // 技能页用技能格，其余用物品格。
        bool isSkillGrid = _tabIdx >= 0 && _tabIdx < EncyclopediaData.Tabs.Count
                           && EncyclopediaData.Tabs[_tabIdx].SourceType == "skill";
        foreach (var item in items)
        {
            _itemGrid.AddChild(isSkillGrid ? MakeSkillCell(item) : MakeItemSlot(item));
        }
        _rightScroll!.ScrollVertical = 0;
        CallDeferred(nameof(SyncRightScrollBar));
    }

    // 门派技能页：右栏单列承载经脉界面

    private void RenderMenpaiTab(List<EncyclopediaItem> items, string school)
    {
        // A single column holds the whole meridian view built for the school.
        _itemGrid!.Columns = 1;
        _itemGrid.AddChild(BuildJingmai(school));
        _rightScroll!.ScrollVertical = 0;
        CallDeferred(nameof(SyncRightScrollBar));
        GameLog.D($"[百科·门派技能] 门派={school} 结构=主子技能/流派特色/经脉效果 流派idx={_jingmaiLp}");
    }

    /// <summary>
    /// Stacks the stream tabs, lead line, basic skills, stream feature skills, unlock notes,
    /// meridian grid and legacy nodes for the chosen stream. Returns early with a note when the
    /// school has no streams.
    /// </summary>
    private Control BuildJingmai(string school)
    {
        var v = CreateVBox(4);
        var streams = DORSAREN.Data.JingmaiEncyclopediaSource.GetStreams(school);
        if (streams.Count == 0) { v.AddChild(MakeJingmaiSubtitle("（暂无经脉数据）")); return v; }
        // Clamps a stale index, for example 2 left over from a sect with three streams when the
        // current one has only one.
        if (_jingmaiLp < 0 || _jingmaiLp >= streams.Count) { _jingmaiLp = 0; }
        var names = streams.Select(s => s.Name).ToArray();
        int streamCount = Math.Max(1, names.Length);
        // Tab width is capped at 120; otherwise the width minus the gaps is shared evenly. With 3
        // streams, 4 × 2 = 8 is subtracted before dividing by 3.
        float streamTabW = Math.Min(120f, (GRID_INNER_W - 4 * (streamCount - 1)) / (float)streamCount);
        // Picking a stream tab stores the index and rebuilds the whole grid, including this
        // container.
        var (lpTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(names, false, i => { _jingmaiLp = i; RefreshItemGrid(); }, _jingmaiLp, streamTabW, 24f, 4);
        v.AddChild(lpTabs); // 横向流派标签

        var stream = streams[_jingmaiLp];

        if (!string.IsNullOrEmpty(stream.Oneliner) || !string.IsNullOrEmpty(stream.Role))
        {
            // With both texts the line is 「Oneliner」· Role; with only one, that one is shown
            // alone.
            var lead = string.IsNullOrEmpty(stream.Oneliner)
                ? stream.Role
                : string.IsNullOrEmpty(stream.Role) ? stream.Oneliner : $"「{stream.Oneliner}」· {stream.Role}";
            v.AddChild(MakeJingmaiSubtitle(lead));
        }

        v.AddChild(MakeJingmaiSubtitle("基础技能"));
        v.AddChild(BuildMasterSkillGrid(stream));

        v.AddChild(MakeJingmaiSubtitle("流派特色技能"));
        var skillGrid = CreateGrid(AUTO_COLS, 4, 4);
        // Feature skill ids come from the catalog layer; ids that ItemById cannot resolve are
        // dropped, and a missing layer gives an empty list. The search and status filter is
        // applied afterwards.
        var layerSource = stream.CatalogLayers.TryGetValue("流派特色技能", out var layerRows)
            ? layerRows.Select(DORSAREN.Data.SkillEncyclopediaSource.ItemById).Where(i => i != null).ToList()
            : new List<EncyclopediaItem>();
        var forgeSkills = layerSource.Where(ItemMatchesSearch).ToList();
        foreach (var item in forgeSkills) skillGrid.AddChild(MakeSkillCell(item));
        v.AddChild(skillGrid);
        if (forgeSkills.Count == 0) v.AddChild(MakeJingmaiNote("无符合条件的技能"));
        GameLog.D($"[百科·门派归属] 门派={school} 流派={stream.Name} 主技能={stream.MasterGroups.Count} 子技能={stream.MasterGroups.Sum(g => g.Children.Count)}");

        var unlock = stream.UnlockInfo;
        if (unlock != null && unlock.HasContent)
        {
            // Unlock skill lines are listed only for streams without catalog layers; the note is
            // shown whenever it is non-empty.
            if (stream.CatalogLayers.Count == 0)
            {
                v.AddChild(MakeJingmaiSubtitle("流派经脉主动技 · 奇经特效"));
                foreach (var sk in unlock.Skills) v.AddChild(MakeJingmaiUnlockLine($"· {StripTicks(sk)}"));
            }
            if (!string.IsNullOrEmpty(unlock.Note)) v.AddChild(MakeJingmaiUnlockLine(StripTicks(unlock.Note)));
        }

        // 经脉效果：每行 3 格，第 7 行为额外能力 / 终极技 / 称谓
        var jgrid = CreateGrid(3, 4, 4);
        jgrid.Name = "MeridianGrid";
        v.AddChild(MakeJingmaiSubtitle("经脉效果"));
        var regularNodes = stream.Nodes.Where(n => n.Kind != "额外能力" && n.Kind != "终极技" && n.Kind != "称谓").ToList();
        // Any special node forces seven rows; otherwise the row count is the highest Z among
        // regular nodes, or 0 when there are none, which leaves the grid empty.
        int maxZ = stream.Nodes.Any(n => n.Kind == "终极技" || n.Kind == "额外能力" || n.Kind == "称谓")
            ? 7
            : (regularNodes.Count == 0 ? 0 : regularNodes.Max(n => n.Z));
        // Rows run by Z and columns by X. Row 7 holds the first node of each special kind in the
        // fixed order 额外能力, 终极技, 称谓. Missing or filtered positions get an empty slot so the cells
        // stay aligned.
        for (int z = 1; z <= maxZ; z++) { for (int x = 1; x <= 3; x++)
        {
            var n = z == 7
                ? stream.Nodes.FirstOrDefault(q => q.Kind == (x == 1 ? "额外能力" : x == 2 ? "终极技" : "称谓"))
                : regularNodes.FirstOrDefault(q => q.Z == z && q.X == x);
            // The node must pass the status filter and, when there is search text, contain it in
            // its Name or Desc; string.Contains here compares ordinally.
            bool show = n != null
                && (_skillState == "全部" || n.DevelopmentStatus == _skillState)
                && (_petSearch.Length == 0 || n.Name.Contains(_petSearch) || n.Desc.Contains(_petSearch));
            jgrid.AddChild(show ? MakeJingmaiCell(school, n!) : CreateSlotBox(JM_CELL));
        } }
        v.AddChild(jgrid);
        var extraAbilities = stream.Nodes.Where(n => n.Kind == "额外能力" || n.Kind == "终极技" || n.Kind == "称谓")
            .OrderBy(n => n.Z).ToList();
        if (extraAbilities.Count > 0 && maxZ < 7)
        {
            v.AddChild(MakeJingmaiSubtitle("终极 · 额外能力 · 称谓"));
            var abilityRow = CreateHBox(4);
            foreach (var n in extraAbilities.Where(n =>
                (_skillState == "全部" || n.DevelopmentStatus == _skillState)
                && (_petSearch.Length == 0 || n.Name.Contains(_petSearch) || n.Desc.Contains(_petSearch))))
            {
                abilityRow.AddChild(MakeJingmaiCell(school, n));
            }
            v.AddChild(abilityRow);
        }

        // Legacy nodes go in an 8-column grid and are not filtered.
        if (stream.LegacyNodes.Count > 0)
        {
            v.AddChild(MakeJingmaiSubtitle("旧版经脉资料"));
            var legacyGrid = CreateGrid(8, 4, 4);
            foreach (var n in stream.LegacyNodes) legacyGrid.AddChild(MakeJingmaiCell(school, n));
            v.AddChild(legacyGrid);
        }
        return v;
    }

    /// <summary>
    /// The grid has one column per master group and fills row by row. The first pass adds one
    /// header cell per group and the second pass adds a column of its child skills, so each child
    /// list sits under its master.
    /// </summary>
    private Control BuildMasterSkillGrid(DORSAREN.Data.JingmaiEncyclopediaSource.Stream stream)
    {
        // Math.Max keeps at least one column, so a stream without groups returns an empty grid.
        var grid = CreateGrid(Math.Max(1, stream.MasterGroups.Count), 4, 4);
        if (stream.MasterGroups.Count == 0) return grid;
        grid.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        foreach (var group in stream.MasterGroups)
        {
            var master = DORSAREN.Data.SkillEncyclopediaSource.ItemById(group.MasterId);
            var column = CreateVBox(4);
            // The header keeps its minimum size even when the master skill is filtered out, so the
            // child columns stay aligned.
            column.CustomMinimumSize = OfficialSkinPresets.Vec(ITEM_SIZE, ITEM_SIZE);
            column.Name = $"MasterHeader_{group.OfficialId}";
            if (ItemMatchesSearch(master))
                column.AddChild(MakeSkillCell(master!, group.Layer == "特殊基础" ? "经脉" : ""));
            grid.AddChild(column);
        }
        foreach (var group in stream.MasterGroups)
        {
            var column = CreateVBox(4);
            column.Name = $"MasterChildren_{group.OfficialId}";
            column.CustomMinimumSize = OfficialSkinPresets.Vec(ITEM_SIZE, 0);
            column.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            foreach (var child in group.Children)
            {
                var skill = DORSAREN.Data.SkillEncyclopediaSource.ItemById(child.SkillId);
                if (ItemMatchesSearch(skill)) column.AddChild(MakeSkillCell(skill!, child.Badge));
            }
            grid.AddChild(column);
        }
        return grid;
    }

    private Control MakeJingmaiCell(string school, DORSAREN.Data.JingmaiEncyclopediaSource.Node node)
    {
        var cell = CreateJingmaiSlotBox(JM_CELL);
        // The icon path falls back to one built from school and node name. A verified node with an
        // alias loads from the skill icon loader; a verified node without an alias loads the path;
        // an unverified node gets no texture.
        var path = string.IsNullOrEmpty(node.IconPath) ? DORSAREN.Data.JingmaiEncyclopediaSource.IconPath(school, node.Name) : node.IconPath;
        var tex = node.IconVerified && !string.IsNullOrEmpty(node.IconAlias)
            ? OfficialSkillIconLoader.Load(node.IconAlias)
            : (node.IconVerified ? AssetPaths.LoadTexture(path) : null);
        if (tex != null)
        {
            var tr = new TextureRect();
            tr.Texture = tex;
            tr.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            tr.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            tr.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Insets the icon by 4 pixels on each side inside the slot frame.
            tr.OffsetLeft = tr.OffsetTop = 4; tr.OffsetRight = tr.OffsetBottom = -4;
            tr.MouseFilter = Control.MouseFilterEnum.Ignore;
            cell.AddChild(tr);
        }
        else if (!string.IsNullOrEmpty(node.Name))
        {
            // Without a texture, the first character of the name is drawn as a placeholder.
            OfficialModalHelper.CreateRichLabel(cell, "FallbackChar", 0, 0, 44, 44,
                node.Name[..1], 16, 1, true, 0xF5EED8, 1);
        }
        var body = CleanJingmaiDesc(node.Desc);
        var title = $"{(string.IsNullOrEmpty(node.DisplayName)?node.Name:node.DisplayName)}（{node.Kind}）";
        bool isTitle = node.Kind == "称谓";
        // 称谓 nodes get no cast label. 主动 nodes are labelled as active; 终极技 nodes use the resolved
        // label, or the passive label when it is empty or null; all other kinds are passive.
        string? castLabel = isTitle ? null : (node.Kind switch {
            "主动" => "主动技能",
            "终极技" => DORSAREN.Data.SkillEncyclopediaSource.ResolveCastTypeLabel(0, node.Name) is {Length:>0} ct ? ct : "被动技能",
            _ => "被动技能",
        });
        // The tooltip rectangle is read from the cell when the mouse enters, so it follows the
        // cell's current position.
        cell.MouseEntered += () => TooltipManager.Instance?.Show(ItemTooltipFactory.Info(title, body, null, castLabel), new Rect2(cell.GlobalPosition, cell.Size));
        cell.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        if (!isTitle)
        {
            BindAdminQuickGrant(cell, node.Name, 0, "经脉");
        }

        return cell;
    }

    /// <summary>
    /// Section headings span the full inner grid width at size 16, in the same 0xFFD966 colour as
    /// category group headers.
    /// </summary>
    private static OfficialRichText MakeJingmaiSubtitle(string text)
    {
        return MakeRichGridCell(text, GRID_INNER_W, false, 16, 0xFFD966);
    }
}
