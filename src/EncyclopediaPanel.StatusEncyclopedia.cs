/*
 * Renders two right-hand views of the encyclopedia panel: a paged grid of official items with a
 * per-item detail view, and a status codex made of a grouped virtual list, a header, an animation
 * preview stage and a scrollable detail text. The item view pages the list by OfficialPageSize,
 * asks OfficialItemEncyclopediaSource to load the current category page in the background, and
 * swaps the grid for a tooltip-based detail when a slot is clicked. The status codex creates its
 * host controls once and subscribes once to catalog and preview-token events, then rebuilds the
 * list and the detail on each render. Preview loads are async, and _statusPreviewSeq is bumped on
 * every stop or new request so that a result arriving after a newer request is dropped.
 * CleanupStatusEncyclopedia unhooks the events and frees the host, nulling the control fields so
 * the next render rebuilds them.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Data;
using DORSAREN.Network;
using DORSAREN.UI.OfficialKit;
using System.Threading;
using Lordemex.SharedLogic.Encyclopedia;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN;

public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>
    /// Appends a pager bar and a grid for the current page to _itemGrid. It does not remove the
    /// grid's existing children itself.
    /// </summary>
    private void RenderOfficialItems(List<EncyclopediaItem> items)
    {
        EnsureOfficialCatalogHook();
        _showingOfficialDetailItem = null;
        // The key joins category and search text with a newline, so a change to either resets
        // paging to the first page. The separator keeps "ab"+"c" distinct from "a"+"bc".
        string queryKey = (_categoryId ?? "") + "\n" + (_petSearch ?? "");
        if (_officialQuery != queryKey) { _officialPage = 0; _officialQuery = queryKey; }
        // Ceiling division with a floor of one page. For example, 41 items at a page size of 20
        // give (41+19)/20 = 3 pages, and an empty list still gives 1.
        int pageCount = Math.Max(1, (items.Count + OfficialPageSize - 1) / OfficialPageSize);
        // Pulls a stale page index back into range when the list has shrunk, for example after a
        // narrower search.
        _officialPage = Math.Clamp(_officialPage, 0, pageCount - 1);
        // Only a concrete category has per-page data to fetch. The load runs fire-and-forget, and
        // its task is discarded.
        if (!string.IsNullOrEmpty(_categoryId)
            && !OfficialItemEncyclopediaSource.HasCategoryPageLoaded(_categoryId, _officialPage))
        {
            _ = OfficialItemEncyclopediaSource.EnsureCategoryPageAsync(_categoryId, _officialPage, OfficialPageSize);
        }
        // One column makes the pager bar and the nested item grid stack vertically.
        _itemGrid.Columns = 1;
        var pagerBar = CreateFlexBox("OfficialPagerBar", 592, 28);
        _itemGrid.AddChild(pagerBar);
        var pager = OfficialSkinPresets.EnsureKitChild<OfficialPageTurner>(
            pagerBar, "OfficialPager", "res://client/scripts/ui/official_kit/OfficialPageTurner.tscn");
        pager.CenterWidth = 82;
        pager.ComponentHeight = 26;
        OfficialSkinPresets.ApplyBox(pager, 0, 0, 144, 28);
        pager.SetPage(_officialPage + 1, pageCount, false);
        // The pager reports 1-based pages while _officialPage is 0-based. Max guards against a
        // page value of 0. RefreshItemGrid then rebuilds the view on the new page.
        pager.PageChanged += page =>
        {
            _officialPage = Math.Max(0, page - 1);
            RefreshItemGrid();
        };
        // The text starts 10 px right of the 144-px pager. Its width is 592-154 = 438, with 120 as
        // a minimum.
        float pageTextX = 154;
        OfficialModalHelper.CreateRichLabel(pagerBar, "OfficialPageInfo",
            pageTextX, 0, Math.Max(120, 592 - pageTextX), 28,
            $"{items.Count} 件 · 第 {_officialPage + 1}/{pageCount} 页 · 点击物品查看完整资料",
            16, 0, true, 0xF5EED8, 1);

        var grid = CreateGrid(AUTO_COLS, 4, 4);
        _itemGrid.AddChild(grid);
        // Shows only the current page's slice. For example, page index 1 at size 20 shows items 20
        // to 39.
        foreach (var item in items.Skip(_officialPage * OfficialPageSize).Take(OfficialPageSize))
        {
            var slot = CreateOfficialItemSlot("encyc_official_items", item.Id);
            // The TryGet result is not checked. The name falls back to the list item's own name
            // unless the catalog entry has a positive Id.
            OfficialItemEncyclopediaSource.TryGet(item.Id, out var entry);
            var tex = OfficialItemEncyclopediaSource.LoadIcon(entry.Icon50);
            // A non-numeric id leaves itemNumeric at 0.
            int.TryParse(item.Id, out int itemNumeric);
            string displayName = entry.Id > 0 ? entry.Name : item.Name;
            // A slot counts as filled only when an icon texture was loaded. The tooltip is built
            // lazily through the factory each time it is needed.
            ItemCellRenderer.PaintOfficialSlot(
                slot,
                new ItemCellInfo(
                    Filled: tex != null,
                    Name: displayName,
                    FallbackDesc: "",
                    LevelText: item.Level > 0 ? item.Level.ToString() : null,
                    TooltipSource: ItemInstanceTooltip.Source.Template,
                    IconOverride: tex,
                    ItemId: itemNumeric,
                    DisplayName: displayName,
                    IsStockBadge: false,
                    CustomTooltipFactory: () => OfficialItemEncyclopediaSource.MakeTooltip(item),
                    Bound: false),
                attachTooltip: true);
            // A left-button press toggles the slot's selection, hides any open tooltip and
            // switches to the detail view. AcceptEvent stops the click from propagating further.
            slot.GuiInput += input =>
            {
                if (input is InputEventMouseButton mb
                    && mb.ButtonIndex == MouseButton.Left
                    && mb.Pressed)
                {
                    slot.SetSelectedState(!slot.IsSelected);
                    TooltipManager.Instance?.HideTooltip();
                    ShowOfficialItem(item);
                    slot.AcceptEvent();
                }
            };
            grid.AddChild(slot);
        }
        // Scrolls back to the top. The scrollbar sync is deferred so it reads sizes after the new
        // children are laid out.
        _rightScroll.ScrollVertical = 0;
        CallDeferred(nameof(SyncRightScrollBar));
        GameLog.I($"[OfficialItems.PAGE] category={_categoryId} query={_petSearch} count={items.Count} page={_officialPage+1}/{pageCount}");
    }
    /// <summary>
    /// Replaces the grid contents with a back button and a detail-mode tooltip.
    /// _showingOfficialDetailItem records which item is open, and RenderOfficialItems clears it
    /// again.
    /// </summary>
    private void ShowOfficialItem(EncyclopediaItem item)
    {
        EnsureOfficialCatalogHook();
        _showingOfficialDetailItem = item;
        // Fuller detail data is requested only when the item has a detail token. The load is
        // fire-and-forget.
        if (OfficialItemEncyclopediaSource.TryGetDetailToken(item.Id, out string detailToken))
            _ = OfficialItemEncyclopediaSource.EnsureItemsLoadedAsync(new[] { detailToken });
        // RemoveChild takes each old child out of the grid at once, before QueueFree frees it at
        // the end of the frame. Without it, the old list would be laid out alongside the new
        // detail for that frame.
        foreach (Node child in _itemGrid.GetChildren()) { _itemGrid.RemoveChild(child); child.QueueFree(); }
        _itemGrid.Columns = 1;
        var detailBackBar = CreateFlexBox("OfficialBackBar", 592, 28);
        _itemGrid.AddChild(detailBackBar);
        OfficialModalHelper.CreatePresetButton(
            detailBackBar, "BackToListBtn", "返回物品列表",
            0, 0, 120, 28,
            () => { _showingOfficialDetailItem = null; RefreshItemGrid(); });
        _itemGrid.AddChild(OfficialItemEncyclopediaSource.MakeTooltip(item, detailMode: true));
        _rightScroll.ScrollVertical = 0;
        CallDeferred(nameof(SyncRightScrollBar));
        GameLog.I("[OfficialItems.DETAIL] id=" + item.Id + " name=" + item.Name);
    }

    /// <summary>
    /// Idempotent through _statusHooksBound. If _catList is null on the first call, RowActivated is
    /// not subscribed until cleanup resets the flag.
    /// </summary>
    private void EnsureStatusHooks()
    {
        if (_statusHooksBound) return;
        _statusHooksBound = true;
        if (_catList != null)
        {
            _catList.RowActivated += OnStatusVirtualRowActivated;
        }
        StatusEncyclopediaSource.CatalogUpdated += OnStatusCatalogOrTokensUpdated;
        StatusEncyclopediaSource.PreviewTokensUpdated += OnStatusCatalogOrTokensUpdated;
    }

    /// <summary>
    /// Unsubscribes only when hooks were bound. Removing the static event handlers stops the source
    /// from keeping a reference to this panel and calling into it after it is freed.
    /// </summary>
    private void CleanupStatusEncyclopedia()
    {
        if (_statusHooksBound)
        {
            _statusHooksBound = false;
            // _catList may already have been freed by the time cleanup runs.
            if (_catList != null && GodotObject.IsInstanceValid(_catList))
            {
                _catList.RowActivated -= OnStatusVirtualRowActivated;
            }
            StatusEncyclopediaSource.CatalogUpdated -= OnStatusCatalogOrTokensUpdated;
            StatusEncyclopediaSource.PreviewTokensUpdated -= OnStatusCatalogOrTokensUpdated;
        }
        // Stopping the preview first bumps the sequence, so any in-flight load is ignored once the
        // host is gone.
        StopStatusPreviewAnimation();
        if (_statusHost != null && GodotObject.IsInstanceValid(_statusHost))
        {
            _statusHost.QueueFree();
            _statusHost = null;
        }
        // Clearing these fields makes EnsureStatusHost build a fresh set of controls on the next
        // render.
        _statusHeaderTitle = null;
        _statusHeaderHint = null;
        _statusStage = null;
        _statusLoadingLabel = null;
        _statusDetailList = null;
        _statusDetailText = null;
    }

    /// <summary>
    /// Bumping the sequence invalidates every pending LoadAndShowStatusPreviewAsync, because each
    /// compares its own seq with the current value. It also hides the loading text and empties the
    /// stage.
    /// </summary>
    private void StopStatusPreviewAnimation()
    {
        Interlocked.Increment(ref _statusPreviewSeq);
        if (_statusLoadingLabel != null && GodotObject.IsInstanceValid(_statusLoadingLabel))
        {
            _statusLoadingLabel.Visible = false;
        }
        if (_statusStage != null && GodotObject.IsInstanceValid(_statusStage))
        {
            _statusStage.ClearStage();
        }
    }

    /// <summary>
    /// Hides the host without freeing it, so it can be shown again cheaply. It also empties the
    /// shared category list by zeroing its options, row count and content height.
    /// </summary>
    private void HideStatusEncyclopedia()
    {
        StopStatusPreviewAnimation();
        if (_statusHost != null && GodotObject.IsInstanceValid(_statusHost))
        {
            _statusHost.Visible = false;
        }
        if (_catList != null && GodotObject.IsInstanceValid(_catList))
        {
            _catList.SetVirtualOptions(Array.Empty<string>());
            _catList.VirtualItemCount = 0;
            _catList.PrecomputedContentHeight = 0;
        }
        RestoreRightScrollMode();
    }

    private void UpdateStatusHostBounds(float x, float y, float w, float h)
    {
        if (_statusHost != null && GodotObject.IsInstanceValid(_statusHost))
        {
            OfficialSkinPresets.ApplyBox(_statusHost, x, y, w, h);
        }
    }

    /// <summary>
    /// The work is deferred to idle time on the main loop. It rechecks that the panel is still
    /// valid and the codex still active, since either may have changed before the event is handled.
    /// </summary>
    private void OnStatusCatalogOrTokensUpdated()
    {
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !_statusCodexActive)
            {
                return;
            }
            RenderStatusEncyclopedia();
        }).CallDeferred();
    }

    private void RefreshStatusEncyclopediaOnFilterChange()
    {
        if (!_statusCodexActive)
        {
            return;
        }
        RenderStatusEncyclopedia();
    }

    /// <summary>
    /// The order matters. Hooks and host must exist first, then the item scroll and bar are hidden
    /// and the attribute host freed. The list is rebuilt before the detail because the rebuild may
    /// change _selectedStatusId.
    /// </summary>
    private void RenderStatusEncyclopedia()
    {
        EnsureStatusHooks();
        EnsureStatusHost();
        if (_rightScroll != null)
        {
            _rightScroll.Visible = false;
        }
        if (_rightBar != null)
        {
            _rightBar.Visible = false;
        }
        if (_attrFillHost != null)
        {
            _attrFillHost.QueueFree();
            _attrFillHost = null;
        }
        if (_statusHost != null)
        {
            _statusHost.Visible = true;
        }

        _searchBox?.SetSuggestions(StatusEncyclopediaSource.BuildSuggestions(_statusState));
        RebuildStatusVirtualList(false);
        RenderSelectedStatusDetail();
    }

    /// <summary>
    /// When the host exists, it is only repositioned to the current inset bounds at x=204.
    /// Otherwise the full control tree is built.
    /// </summary>
    private void EnsureStatusHost()
    {
        var insets = GetRightInsetBounds(true);
        float hostY = insets.Item1;
        float hostH = insets.Item2;
        const float hostW = 622;

        if (_statusHost != null && GodotObject.IsInstanceValid(_statusHost))
        {
            OfficialSkinPresets.ApplyBox(_statusHost, 204, hostY, hostW, hostH);
            return;
        }

        _statusHost = CreateFlexBox("StatusEncyclopediaHost", hostW, hostH);
        OfficialSkinPresets.ApplyBox(_statusHost, 204, hostY, hostW, hostH);
        AddChild(_statusHost);

        const float pad = 8;
        // innerW is 622-16 = 606.
        float innerW = hostW - pad * 2;
        var headerBar = OfficialModalHelper.CreateLightSlotBar(
            _statusHost, "StatusHeaderBar", pad, pad, innerW, 26);
        // The title spans 606-190 = 416 px. The hint starts at x=416 with width 184, which leaves
        // a 6-px right margin.
        const float animHintW = 184;
        _statusHeaderTitle = OfficialModalHelper.CreateRichLabel(
            headerBar, "StatusTitle",
            6, 0, innerW - 190, 26, string.Empty, 16, 0, true, 0x121423, 0);
        _statusHeaderHint = OfficialModalHelper.CreateRichLabel(
            headerBar, "StatusAnimHint",
            innerW - 190, 0, animHintW, 26, string.Empty, 16, 2, true, 0x45496C, 0);

        // The stage starts below the header: 8+26+6 = 40.
        float stageY = pad + 26 + 6;
        const float stageH = 190f;
        _statusStage = new StatusAnimStage
        {
            Name = "StatusPreviewStage",
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        OfficialSkinPresets.ApplyBox(_statusStage, pad, stageY, innerW, stageH);
        _statusHost.AddChild(_statusStage);
        // The loading text is vertically centred in the stage: 40 + (190-26)/2 = 122.
        _statusLoadingLabel = OfficialModalHelper.CreateRichLabel(
            _statusHost, "StatusPreviewLoading",
            pad, stageY + (stageH - 26f) * 0.5f, innerW, 26,
            "正在加载状态动画预览…", 16, 1, true, 0xC3BFDB, 1);
        _statusLoadingLabel.Visible = false;

        float dividerY = stageY + stageH + 6;
        CreateGoldDivider(_statusHost, "StatusStageDivider", pad, dividerY, innerW);

        // The divider sits at 40+190+6 = 236, and the detail list starts at 236+2+6 = 244. Its
        // height is what remains above the bottom pad, with a minimum of 60.
        float detailY = dividerY + 2 + 6;
        float detailH = Math.Max(60, hostH - detailY - pad);
        (_statusDetailList, _) = OfficialModalHelper.CreateScrollListWithBar(
            _statusHost, "StatusDetail", pad, detailY, innerW, detailH, 26, 14, false);
        // Subtracts the 14-px scrollbar and a 6-px gap, giving 586 px with the default host width.
        // The minimum is 280.
        float detailContentW = Math.Max(280, innerW - 14 - 6);
        _statusDetailText = OfficialModalHelper.CreateRichLabel(
            _statusDetailList.ContentRoot, "StatusDetailText", 0, 0,
            detailContentW, detailH, string.Empty, 16, 0, false, 0xF5EED8, 1);
        _statusDetailText.BoundHeight = 0;
    }

    /// <summary>
    /// Fills _catVirtualRows and _statusVirtualRows in the same order, so a row index reported by
    /// the list maps directly to a StatusVirtualRow. It then chooses the selection and pushes the
    /// captions to _catList.
    /// </summary>
    private void RebuildStatusVirtualList(bool preserveScroll)
    {
        if (_catList == null)
        {
            return;
        }

        // The old offset is captured before the rows are cleared, and only when the caller asks to
        // keep the scroll position.
        float savedScroll = preserveScroll ? _catList.ScrollOffset : 0f;
        _catVirtualRows.Clear();
        _statusVirtualRows.Clear();

        var entries = StatusEncyclopediaSource.FilterEntries(_statusState, _petSearch);
        var byGroup = new Dictionary<string, List<StatusEncyclopediaEntry>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries with no group name are grouped under their category instead.
            string group = string.IsNullOrWhiteSpace(entry.Group) ? entry.Category : entry.Group;
            if (!byGroup.TryGetValue(group, out var list))
            {
                list = new List<StatusEncyclopediaEntry>();
                byGroup[group] = list;
            }
            list.Add(entry);
        }

        // Any search text, or any state filter other than the catch-all value, expands every group
        // so that matches are not hidden inside collapsed groups.
        bool autoExpandAll = !string.IsNullOrWhiteSpace(_petSearch)
                             || !string.Equals(_statusState, "全部", StringComparison.Ordinal);

        bool selectedStillVisible = false;
        StatusEncyclopediaEntry firstEntry = null;
        // Emits one group header and, when expanded, its members. firstEntry is the first member
        // of the first emitted group, even if that group is collapsed. The selection counts as
        // visible only when it appears in an expanded group.
        void addGroupTrackSelection(string groupName)
        {
            if (!byGroup.TryGetValue(groupName, out var members) || members.Count == 0)
            {
                return;
            }
            firstEntry ??= members[0];
            bool expanded = autoExpandAll || _expandedStatusGroups.Contains(groupName);
            string arrow = expanded ? "▼" : "▷";
            // For example, a collapsed group "X" with 3 members gets the caption "  ▷ X（3）".
            _catVirtualRows.Add((true, groupName, $"  {arrow} {groupName}（{members.Count}）"));
            _statusVirtualRows.Add(new StatusVirtualRow { IsGroup = true, GroupName = groupName, Caption = _catVirtualRows[^1].Label });
            if (!expanded)
            {
                return;
            }
            foreach (var member in members)
            {
                _catVirtualRows.Add((false, groupName, "  ·   " + member.Name));
                _statusVirtualRows.Add(new StatusVirtualRow { IsGroup = false, GroupName = groupName, Entry = member, Caption = _catVirtualRows[^1].Label });
                if (string.Equals(_selectedStatusId, member.Id, StringComparison.Ordinal))
                {
                    selectedStillVisible = true;
                }
            }
        }

        // Groups named in GroupOrder come first, in that order. Each is removed from byGroup, so
        // the second loop adds only the remaining groups, in the dictionary's enumeration order.
        foreach (string groupName in StatusEncyclopediaCatalog.GroupOrder)
        {
            if (byGroup.TryGetValue(groupName, out var members) && members.Count > 0)
            {
                addGroupTrackSelection(groupName);
                byGroup.Remove(groupName);
            }
        }

        foreach (var kv in byGroup)
        {
            if (kv.Value.Count > 0)
            {
                addGroupTrackSelection(kv.Key);
            }
        }

        // With no entries, the selection is cleared. If the selected entry was filtered out or
        // sits in a collapsed group, the selection moves to firstEntry. Collapsing the selected
        // entry's group therefore selects the first entry of the first group.
        if (entries.Count == 0)
        {
            _selectedStatusId = string.Empty;
        }
        else if (!selectedStillVisible)
        {
            _selectedStatusId = (firstEntry ?? entries[0]).Id;
        }

        // Stays -1 when the chosen entry lies in a collapsed group, so the list shows no
        // highlighted row.
        int selectedIndex = -1;
        string[] captions = new string[_statusVirtualRows.Count];
        for (int i = 0; i < _statusVirtualRows.Count; i++)
        {
            captions[i] = _statusVirtualRows[i].Caption;
            if (!_statusVirtualRows[i].IsGroup
                && string.Equals(_statusVirtualRows[i].Entry?.Id, _selectedStatusId, StringComparison.Ordinal))
            {
                selectedIndex = i;
            }
        }

        // Falls back to 120 px while the list has not been laid out and its width is still 0.
        float contentWidth = Math.Max(120, _catList.Size.X);
        _catList.ConfigureStandardDarkVirtualList(
            contentWidth,
            30,
            2,
            1);
        _catList.RowCaptionOffset = OfficialSkinPresets.Vec(6, 0);
        _catList.SetVirtualOptions(captions, OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"), selectedIndex);
        // The saved offset is reapplied after the options are replaced, and only when a non-zero
        // offset was kept.
        if (preserveScroll && savedScroll > 0)
        {
            _catList.ScrollToOffset(savedScroll);
        }
    }

    /// <summary>
    /// The index is checked against the current rows because the list may report an index from
    /// before a rebuild.
    /// </summary>
    private void OnStatusVirtualRowActivated(int itemIndex)
    {
        if (!_statusCodexActive || itemIndex < 0 || itemIndex >= _statusVirtualRows.Count)
        {
            return;
        }
        var row = _statusVirtualRows[itemIndex];
        if (row.IsGroup)
        {
            // HashSet.Add returns false when the group is already present, so the group is removed
            // instead, which toggles it. While autoExpandAll is on, the toggle is recorded but
            // every group stays expanded.
            if (!_expandedStatusGroups.Add(row.GroupName))
            {
                _expandedStatusGroups.Remove(row.GroupName);
            }
            RebuildStatusVirtualList(true);
            RenderSelectedStatusDetail();
            return;
        }
        // Selecting an entry re-renders only the detail. The list keeps its rows and just moves
        // the highlight.
        if (row.Entry != null)
        {
            _selectedStatusId = row.Entry.Id;
            _catList?.SetSelectedIndex(itemIndex);
            RenderSelectedStatusDetail();
        }
    }

    private void RenderSelectedStatusDetail()
    {
        // With no matching entry, the preview stops and the header and body show placeholder text.
        var selected = StatusEncyclopediaSource.GetEntry(_selectedStatusId);
        if (selected == null)
        {
            StopStatusPreviewAnimation();
            _statusHeaderTitle?.SetContent("状态百科");
            _statusHeaderHint?.SetContent(string.Empty);
            SetStatusDetailText(
                OfficialSkinPresets.WrapColor(
                    0xC3BFDB,
                    "未找到匹配的状态条目，请调整顶部开发状态筛选或左侧搜索词。",
                    "#D"));
            return;
        }

        // Header colours are chosen for the light header bar. The detail line below uses the
        // dark-background variant.
        int statusColor = ResolveDevStatusColor(selected.DevelopmentStatus, onLightBg: true);
        string statusMarkup = OfficialSkinPresets.WrapColor(
            statusColor,
            "[" + selected.DevelopmentStatus + "]",
            "#D");

        _statusHeaderTitle?.SetContent(
            selected.Name + " " + statusMarkup);
        string stageHint = selected.HasAnimation ? "预览：" + selected.VisualSource : string.Empty;
        _statusHeaderHint?.SetContent(stageHint);

        var sb = new System.Text.StringBuilder();
        // Shows one classification line when category and group match, and a combined "category ·
        // group" line otherwise.
        if (string.Equals(selected.Category, selected.Group, StringComparison.Ordinal))
        {
            AppendDetailLine(sb, "状态分类", selected.Category);
        }
        else
        {
            AppendDetailLine(sb, "状态大类 / 分组",
                selected.Category + " · " + selected.Group);
        }
        AppendDetailLine(sb, "开发状态", selected.DevelopmentStatus,
            ResolveDevStatusColor(selected.DevelopmentStatus, onLightBg: false));
        AppendDetailLine(sb, "可驱散", selected.Dispellable ? "是" : "否");
        // Numeric ids are listed only when positive. They are formatted with the invariant culture
        // so no locale-specific digits or separators appear.
        if (selected.OfficialPid > 0)
        {
            AppendDetailLine(sb, "官服 PID",
                selected.OfficialPid.ToString(CultureInfo.InvariantCulture));
        }
        if (selected.ProjectStatusId > 0)
        {
            AppendDetailLine(sb, "项目 StatusId",
                selected.ProjectStatusId.ToString(CultureInfo.InvariantCulture));
        }
        if (selected.LinkedSkillId > 0)
        {
            AppendDetailLine(sb, "关联技能 ID",
                selected.LinkedSkillId.ToString(CultureInfo.InvariantCulture));
        }
        if (selected.Sources.Length > 0)
        {
            AppendDetailLine(sb, "数据来源", string.Join("、", selected.Sources));
        }
        if (selected.Aliases.Length > 0)
        {
            AppendDetailLine(sb, "关联别名", string.Join("、", selected.Aliases));
        }
        if (!string.IsNullOrWhiteSpace(selected.RawStateLabel))
        {
            AppendDetailLine(sb, "原生状态标签", selected.RawStateLabel);
        }
        AppendDetailLine(sb, "说明文本来源",
            string.IsNullOrWhiteSpace(selected.DescSource) ? "暂缺" : selected.DescSource);
        AppendDetailLine(sb, "动画表现来源",
            selected.HasAnimation ? selected.VisualSource : "无动画（预览区留空）");

        // A blank line separates the field list from the description heading.
        sb.Append('\n');
        sb.Append(
            OfficialSkinPresets.WrapColor(
                0xFFD966,
                "效果与规则说明：",
                "#D"));
        sb.Append('\n');
        sb.Append(
            string.IsNullOrWhiteSpace(selected.Desc)
                ? OfficialSkinPresets.WrapColor(
                    0xC3BFDB,
                    "暂缺说明文本（可参考状态分类、原生标签与来源信息）。",
                    "#D")
                : OfficialSkinPresets.WrapColor(0xFFFFFF, selected.Desc, "#D"));
        // A blank line separates the reference lines from the description. The second reference
        // adds only a line break of its own.
        if (!string.IsNullOrWhiteSpace(selected.DugulangRef))
        {
            sb.Append('\n');
            sb.Append('\n');
            AppendDetailLine(sb, "独孤狼参考",
                selected.DugulangRef, 0xC3BFDB);
        }
        if (!string.IsNullOrWhiteSpace(selected.Huaji2Ref))
        {
            sb.Append('\n');
            AppendDetailLine(sb, "画迹2参考",
                selected.Huaji2Ref, 0xC3BFDB);
        }

        SetStatusDetailText(sb.ToString());

        // For entries without animation, stopping clears the stage and invalidates any load still
        // in flight.
        if (!selected.HasAnimation)
        {
            StopStatusPreviewAnimation();
            return;
        }

        // Takes a fresh sequence number for this selection. A cached preview is shown at once.
        // Otherwise the stage is cleared, the loading text is shown, and an async load is started
        // with this seq.
        long seq = Interlocked.Increment(ref _statusPreviewSeq);
        if (StatusEncyclopediaSource.TryGetCachedPreview(selected.Id, out var cachedPreview)
            && cachedPreview != null)
        {
            // did is false when the cached preview has no animation, the stage is missing, or
            // ShowPreview returns false.
            bool did = cachedPreview.HasAnimation && (_statusStage?.ShowPreview(cachedPreview) ?? false);
            if (did)
            {
                if (_statusLoadingLabel != null && GodotObject.IsInstanceValid(_statusLoadingLabel))
                {
                    _statusLoadingLabel.Visible = false;
                }
            }
            else
            {
                GameLog.W("[EncyclopediaPanel] 缓存状态动画预览不可用 id=" + selected.Id);
                _statusStage?.ClearStage();
                ShowStatusLoadingMessage("预览资源暂不可用，请重试");
            }
        }
        else
        {
            _statusStage?.ClearStage();
            ShowStatusLoadingMessage("正在加载状态动画预览…");
            _ = LoadAndShowStatusPreviewAsync(selected.Id, seq);
        }
    }

    private void ShowStatusLoadingMessage(string message)
    {
        if (_statusLoadingLabel != null && GodotObject.IsInstanceValid(_statusLoadingLabel))
        {
            _statusLoadingLabel.SetContent(message);
            _statusLoadingLabel.Visible = true;
        }
    }

    /// <summary>
    /// The await uses ConfigureAwait(false), so the continuation may run off the main thread. The
    /// UI work is therefore marshalled back through CallDeferred.
    /// </summary>
    private async Task LoadAndShowStatusPreviewAsync(string statusId, long seq)
    {
        var preview = await StatusEncyclopediaSource.GetPreviewAsync(statusId).ConfigureAwait(false);
        Callable.From(() =>
        {
            // Drops the result if the panel is gone, the codex is inactive, or a newer request or
            // stop has changed the sequence.
            if (!GodotObject.IsInstanceValid(this) || !_statusCodexActive || seq != _statusPreviewSeq)
            {
                return;
            }
            // Also drops it if the selection changed to another status in the meantime.
            if (!string.Equals(_selectedStatusId, statusId, StringComparison.Ordinal))
            {
                return;
            }
            if (_statusStage == null || !GodotObject.IsInstanceValid(_statusStage))
            {
                return;
            }
            // A loading label that is still visible has its text reset to the loading message
            // before playback is attempted.
            bool staleLoadingMessageShown = _statusLoadingLabel != null
                                            && GodotObject.IsInstanceValid(_statusLoadingLabel)
                                            && _statusLoadingLabel.Visible;
            if (staleLoadingMessageShown)
            {
                ShowStatusLoadingMessage("正在加载状态动画预览…");
            }
            bool ok = _statusStage.ShowPreview(preview);
            if (ok)
            {
                if (_statusLoadingLabel != null && GodotObject.IsInstanceValid(_statusLoadingLabel))
                {
                    _statusLoadingLabel.Visible = false;
                }
            }
            else
            {
                // On failure the stage is cleared and the label text changed. The label's
                // visibility is left as it was.
                GameLog.W(
                    "[EncyclopediaPanel] 状态动画预览播放失败 id=" + statusId
                    + " source=" + (preview?.VisualSource ?? "?"));
                _statusStage.ClearStage();
                _statusLoadingLabel?.SetContent(
                    "状态动画加载失败，请重试或选择其他状态。");
            }
        }).CallDeferred();
    }

    /// <summary>
    /// Skips the update until EnsureStatusHost has created the controls. The scroll metrics are
    /// synced now and again at idle time, once layout has updated the label's size.
    /// </summary>
    private void SetStatusDetailText(string content)
    {
        if (_statusDetailText == null || _statusDetailList == null)
        {
            return;
        }
        _statusDetailText.SetContent(content);
        _statusDetailText.RefreshText();
        SyncStatusDetailScrollMetrics();
        CallDeferred(nameof(SyncStatusDetailScrollMetrics));
    }

    private void SyncStatusDetailScrollMetrics()
    {
        if (_statusDetailList == null
            || !GodotObject.IsInstanceValid(_statusDetailList)
            || _statusDetailText == null
            || !GodotObject.IsInstanceValid(_statusDetailText))
        {
            return;
        }
        // The content height is at least the viewport height, or the text height plus 8 px of
        // padding. The view then scrolls back to the top.
        float viewportHeight = Math.Max(_statusDetailList.Size.Y, _statusDetailText.Size.Y + 8);
        _statusDetailList.PrecomputedContentHeight = viewportHeight;
        _statusDetailList.ScrollToOffset(0);
        _statusDetailList.SyncStaticChildrenVisibility();
        _statusDetailList.RefreshScrollMetrics();
    }

    /// <summary>
    /// Maps a development-status string to a colour. onLightBg picks the variant for the light
    /// header bar, and false picks the dark detail text. Unknown values get the default text
    /// colours.
    /// </summary>
    private static int ResolveDevStatusColor(string devStatus, bool onLightBg)
    {
        return devStatus switch
        {
            "已开发" => onLightBg ? 0x008100 : 0x6DF33A,
            "待更新" => onLightBg ? 0x0000FF : 0xFFFF01,
            "不开发" => onLightBg ? 0x45496C : 0x8E8E8E,
            _ => onLightBg ? 0x121423 : 0xF5EED8,
        };
    }
}
