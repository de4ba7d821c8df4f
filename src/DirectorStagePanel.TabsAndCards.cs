/*
 * Rebuilds the director stage panel's left sub-category tab column, the optional grid of
 * third-level group buttons and the right-hand scrolling card list. Picking a sub tab updates
 * _currentSubIdx and calls RebuildCards. RebuildCards first rebuilds the level-3 bar, which
 * settles _currentLevel3Key and moves the list below the bar, then clears the list and fills it
 * for the current module. The Populate and Append methods take a running y offset and return the
 * offset after their last card plus one gap, so cards stack top to bottom and the final y becomes
 * the list's content height. Old nodes are detached and queued for freeing before new ones are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class DirectorStagePanel : BasePanel
{
    // ═════════════════════════════════════════════════════════════════════════════════════════════
    //  动态重建二级分类 Tab 区域（宽度对齐左侧一级分类列）
    // ═════════════════════════════════════════════════════════════════════════════════════════════
    private void RebuildSubCategories()
    {
        // With no live inset the method returns at once, so neither the old tabs nor _subTabs are
        // touched.
        if (_subCategoryInset == null || !GodotObject.IsInstanceValid(_subCategoryInset))
        {
            return;
        }

        // 卸载上一层二级分类分区
        if (_subTabs != null && GodotObject.IsInstanceValid(_subTabs))
        {
            // RemoveChild detaches the old group at once, whereas QueueFree only deletes it later;
            // nulling the field keeps later code from using a node that is about to be freed.
            _subCategoryInset.RemoveChild(_subTabs);
            _subTabs.QueueFree();
            _subTabs = null;
        }

        SubCategoryDef[] defs = GetSubCategoriesForCurrentModule();
        // The old group has already been removed, so a module without sub-categories leaves the
        // column empty; _currentSubIdx is kept for later.
        if (defs.Length == 0)
        {
            return;
        }

        // Keeps the saved index valid when the module has fewer entries than before: index 5 with
        // 3 defs becomes 2. defs is non-empty here, so the upper bound is at least 0.
        _currentSubIdx = Math.Clamp(_currentSubIdx, 0, defs.Length - 1);
        string[] captions = defs.Select(d => d.Caption).ToArray();

        // 左侧二级分类按钮组尺寸（宽度贴合左侧一级分类宽度 LeftPanelW）
        float groupW = LeftPanelW - 12.0f;
        // Lists longer than six entries get shorter buttons and tighter gaps, so seven entries use
        // 28 px buttons with 4 px gaps instead of 32 px and 6 px.
        float itemH = defs.Length > 6 ? 28f : 32f;
        int itemGap = defs.Length > 6 ? 4 : 6;

        (OfficialTabGroup group, _) = OfficialSkinPresets.MakeOfficialTabBar(captions, true, (int idx) =>
        {
            // Ignores indexes outside the captions built for this rebuild.
            if (idx < 0 || idx >= defs.Length)
            {
                return;
            }

            // Only a switch to another sub tab clears the level-3 key; clicking the active tab
            // keeps the chosen group. An empty key is replaced with the first group when
            // RebuildLevel3GroupBar runs.
            if (idx != _currentSubIdx)
            {
                _currentLevel3Key = string.Empty;
            }

            _currentSubIdx = idx;
            RebuildCards();
        }, _currentSubIdx, btnW: groupW, btnH: itemH, gap: itemGap);

        _subTabs = group;
        _subTabs.Name = "SubCategoryTabs";

        // The height is n buttons plus n−1 gaps, so seven captions give 7×28 + 6×4 = 220 px.
        float totalH = captions.Length * itemH + Math.Max(0, captions.Length - 1) * itemGap;
        OfficialSkinPresets.ApplyBox(_subTabs, 6, 10, groupW, totalH);
        _subCategoryInset.AddChild(_subTabs);
        // The buttons are rebuilt after the group has its box and parent.
        _subTabs.RebuildButtons();
    }

    // ═════════════════════════════════════════════════════════════════════════════════════════════
    //  动态收集官服单原子的三级分组
    // ═════════════════════════════════════════════════════════════════════════════════════════════
    private List<(string Key, int Count)> GetLevel3GroupsForCurrentSubTab()
    {
        // Only the official module's atoms sub tab has level-3 groups; every other tab gets an
        // empty list, which hides the bar.
        if (!string.Equals(CurrentModuleKey, ModuleOfficial, StringComparison.Ordinal) ||
            !string.Equals(CurrentSubTabKey, SubOfficialAtoms, StringComparison.Ordinal))
        {
            return new List<(string Key, int Count)>();
        }

        // Passes false as the last argument, while PopulateOfficialModuleCards passes true for the
        // same module.
        List<DirectorF2NarrativeSceneOptionDto> baseOpts = FilterNarratives(ModuleOfficial, SubOfficialAtoms, false);
        if (baseOpts.Count == 0)
        {
            return new List<(string Key, int Count)>();
        }

        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (DirectorF2NarrativeSceneOptionDto opt in baseOpts)
        {
            string subGroupKey = ResolveOfficialAtomSubGroup(opt);
            // Counts items per group key, starting a key at 1 the first time it is seen.
            counts[subGroupKey] = counts.TryGetValue(subGroupKey, out int c) ? c + 1 : 1;
        }

        List<(string Key, int Count)> ordered = new();
        // Known keys come first, in the order of OrderedKeys, and only if at least one item maps
        // to them.
        foreach (string orderedKey in DirectorF2OfficialAtomSubGroups.OrderedKeys)
        {
            if (counts.TryGetValue(orderedKey, out int count) && count > 0)
            {
                ordered.Add((orderedKey, count));
            }
        }

        // Keys that are not in OrderedKeys come after the known ones, in the dictionary's
        // enumeration order, so no counted group is dropped.
        foreach (KeyValuePair<string, int> remaining in counts)
        {
            if (!DirectorF2OfficialAtomSubGroups.OrderedKeys.Contains(remaining.Key, StringComparer.Ordinal) && remaining.Value > 0)
            {
                ordered.Add((remaining.Key, remaining.Value));
            }
        }

        return ordered;
    }

    // ═════════════════════════════════════════════════════════════════════════════════════════════
    //  应用右侧列表区域的安全外边距与滚动条对齐复位
    // ═════════════════════════════════════════════════════════════════════════════════════════════
    private void ApplyRightListGeometry(float topY, float totalH)
    {
        // The list is inset by 4 px on each side and leaves room for a 14 px scroll bar. With
        // RightPanelW 600 and totalH 500, the inner width is 600 − 14 − 12 = 574 and the height is
        // 492. The floors of 40 and 28 stop tiny panels from going negative.
        float rightMargin = 4.0f;
        float scrollBarW = 14.0f;
        float scrollBarMargin = 28.0f;

        float listInnerW = Math.Max(40.0f, RightPanelW - scrollBarW - rightMargin * 3.0f);
        float listH = Math.Max(scrollBarMargin, totalH - rightMargin * 2.0f);

        // Each of the three parts is placed only if it is still valid, so a missing part is
        // skipped without stopping the others.
        if (_cardListBg != null && GodotObject.IsInstanceValid(_cardListBg))
        {
            OfficialSkinPresets.ApplyBox(_cardListBg, RightPanelX, topY, RightPanelW, totalH);
            _cardListBg.RefreshVisual();
        }

        if (_cardScrollBar != null && GodotObject.IsInstanceValid(_cardScrollBar))
        {
            // The scroll bar sits against the panel's right edge, 4 px in, and has the same top
            // and height as the list.
            OfficialModalHelper.ConfigureVerticalScrollBar(_cardScrollBar, RightPanelX + RightPanelW - scrollBarW - rightMargin, topY + rightMargin, listH, scrollBarW);
        }

        if (_cardList != null && GodotObject.IsInstanceValid(_cardList))
        {
            OfficialSkinPresets.ApplyBox(_cardList, RightPanelX + rightMargin, topY + rightMargin, listInnerW, listH);
            // Scroll metrics are refreshed after the resize so the scroll range matches the new
            // height.
            _cardList.RefreshScrollMetrics();
        }
    }

    // ═════════════════════════════════════════════════════════════════════════════════════════════
    //  三级分类标签面板构建与响应
    // ═════════════════════════════════════════════════════════════════════════════════════════════
    private void RebuildLevel3GroupBar()
    {
        // Without both level-3 nodes, the list takes the full body area.
        if (_level3GroupInset == null || !GodotObject.IsInstanceValid(_level3GroupInset) ||
            _level3GroupBar == null || !GodotObject.IsInstanceValid(_level3GroupBar))
        {
            ApplyRightListGeometry(BodyY, BodyH);
            return;
        }

        // Old group buttons are detached and queued for freeing before new ones are made.
        foreach (Node child in _level3GroupBar.GetChildren())
        {
            _level3GroupBar.RemoveChild(child);
            child.QueueFree();
        }

        List<(string Key, int Count)> groups = GetLevel3GroupsForCurrentSubTab();
        // Normalises the selection: no groups gives an empty key, and a key that is blank or no
        // longer present falls back to the first group.
        if (groups.Count == 0)
        {
            _currentLevel3Key = string.Empty;
        }
        else if (string.IsNullOrWhiteSpace(_currentLevel3Key) ||
                 !groups.Any(g => string.Equals(g.Key, _currentLevel3Key, StringComparison.Ordinal)))
        {
            _currentLevel3Key = groups[0].Key;
        }

        // With one group or none the bar is hidden and the list takes the full body. A single
        // group's key is still selected, so the atoms title shows it.
        if (groups.Count <= 1)
        {
            _level3GroupInset.Visible = false;
            ApplyRightListGeometry(BodyY, BodyH);
            return;
        }

        float inset = 6.0f;
        float gapX = 6.0f;
        float lineGap = 4.0f;
        float buttonH = 28.0f;
        // Five columns fit the panel width minus a 6 px inset on each side and four 6 px gaps.
        // With RightPanelW 600: floor((588 − 24) / 5) = 112, so innerW = 112×5 + 24 = 584.
        float itemW = (float)Math.Floor((Math.Max(100.0f, RightPanelW - inset * 2.0f) - gapX * 4.0f) / 5.0f);
        float innerW = itemW * 5.0f + gapX * 4.0f;

        // Ceiling division into rows of five: seven groups give 2 rows, contentH = 2×28 + 4 = 60
        // and insetH = 72.
        int rows = (groups.Count + 5 - 1) / 5;
        float contentH = rows * buttonH + Math.Max(0, rows - 1) * lineGap;
        float insetH = contentH + inset * 2.0f;

        OfficialSkinPresets.ApplyBox(_level3GroupInset, RightPanelX, BodyY, RightPanelW, insetH);
        _level3GroupInset.RefreshVisual();
        _level3GroupInset.Visible = true;

        OfficialSkinPresets.ApplyBox(_level3GroupBar, inset, inset, innerW, contentH);

        for (int idx = 0; idx < groups.Count; idx++)
        {
            (string key, int count) = groups[idx];
            int col = idx % 5;
            int row = idx / 5;
            // Each button's handler keeps its own key, so clicking selects that button's group.
            string capturedKey = key;

            OfficialButton btn = CreateMatrixSelectButton($"Level3Btn_{idx}", $"{key}({count})", itemW, buttonH, "DirectorStageLevel3Atoms");
            OfficialSkinPresets.ApplyBox(btn, col * (itemW + gapX), row * (buttonH + lineGap), itemW, buttonH);
            // Only the button whose key equals the normalised current key is shown as selected.
            btn.SetSelectedState(string.Equals(key, _currentLevel3Key, StringComparison.Ordinal));

            btn.Activated += () =>
            {
                SelectLevel3Group(capturedKey);
            };

            _level3GroupBar.AddChild(btn);
        }

        // The list starts 6 px below the bar and gets the rest of the body, with at least 56 px.
        // With BodyY 0, BodyH 500 and insetH 72, it starts at 78 with height 422.
        float listTopY = BodyY + insetH + 6.0f;
        float listHDyn = Math.Max(56.0f, BodyY + BodyH - listTopY);
        ApplyRightListGeometry(listTopY, listHDyn);
    }

    private void RebuildCards()
    {
        // This runs before the cards so that _currentLevel3Key and the list geometry are settled
        // for the card titles.
        RebuildLevel3GroupBar();

        // With no content root the cards are left as they were, but the level-3 bar has still been
        // rebuilt.
        if (_cardList?.ContentRoot == null)
        {
            return;
        }

        Control host = _cardList.ContentRoot;
        foreach (Node child in host.GetChildren())
        {
            host.RemoveChild(child);
            child.QueueFree();
        }

        SubCategoryDef[] subs = GetSubCategoriesForCurrentModule();
        // An out-of-range index yields an empty sub key, which matches no named case and so falls
        // to the default titles and filters.
        string activeSubKey = (_currentSubIdx >= 0 && _currentSubIdx < subs.Length) ? subs[_currentSubIdx].Key : string.Empty;

        float pad = 6.0f;
        float gap = 8.0f;
        float y = pad;

        // Module indexes 0 to 2 have their own builders; any other value shows the tool cards.
        switch (_currentModule)
        {
            case 0:
                y = PopulateOfficialModuleCards(host, activeSubKey, pad, y, gap);
                break;
            case 1:
                y = PopulateHuajiModuleCards(host, activeSubKey, pad, y, gap);
                break;
            case 2:
                y = PopulateProjectModuleCards(host, activeSubKey, pad, y, gap);
                break;
            default:
                y = PopulateToolCards(host, activeSubKey, pad, y, gap);
                break;
        }

        // The returned y includes the trailing gap; the content height never drops below the two
        // paddings.
        _cardList.PrecomputedContentHeight = Math.Max(pad * 2.0f, y);
        _cardList.SyncStaticChildrenVisibility();
        _cardList.RefreshScrollMetrics();
        // After each rebuild the list scrolls back to the top.
        _cardList.ScrollToOffset(0.0f);
    }

    private float PopulateOfficialModuleCards(Control host, string subKey, float pad, float y, float gap)
    {
        // The movies sub tab lists movie scripts, not narrative options.
        if (string.Equals(subKey, SubOfficialMovies, StringComparison.Ordinal))
        {
            return PopulateOfficialMovieScriptCards(host, pad, y, gap);
        }

        List<DirectorF2NarrativeSceneOptionDto> opts = FilterNarratives(ModuleOfficial, subKey, true);
        // When no level-3 group is chosen, the atoms title shows the fallback label.
        string activeLevel3Title = string.IsNullOrWhiteSpace(_currentLevel3Key) ? "合集速览" : _currentLevel3Key;

        string title;
        switch (subKey)
        {
            case SubOfficialAtoms:
                title = $"官服单原子 · {activeLevel3Title}（共 {opts.Count} 项 · 覆盖官服全量电影与交互原子）";
                break;
            case SubOfficialCombos:
                title = $"官服常用组合（共 {opts.Count} 组 · 高频官服连贯镜头编排）";
                break;
            case SubOfficialNewDemos:
                title = $"官服新剧目连播（共 {opts.Count} 组 · 原汁原味串播体验）";
                break;
            default:
                title = $"官服剧情剧目（共 {opts.Count} 项 · 桃源村与金羽曳）";
                break;
        }

        // The new-demos tab gets its own description; every other official tab shares the second
        // text.
        string badgeDesc = subKey == SubOfficialNewDemos
            ? "点击任意连播剧组「实景体验」将自动收起试演台并按官服剧目顺序串播；跳过单幕自动衔接下幕，随时可由右上角浮条重播或返回本页。"
            : "严格仅展示官服原生来源内容，点击「实景体验」即刻开演并在右上角挂出快捷浮条（从起点重播 / 精准返回本页）。";

        // The action buttons are highlighted red only on the new-demos and story-demos tabs.
        return PopulateNarrativeListWithHeader(
            host, "OfficialControlCard", title, "[官服原生]", 0x187930, badgeDesc,
            opts, ModuleOfficial, subKey, (subKey == SubOfficialNewDemos || subKey == SubOfficialStoryDemos), pad, y, gap);
    }

    private float PopulateHuajiModuleCards(Control host, string subKey, float pad, float y, float gap)
    {
        List<DirectorF2NarrativeSceneOptionDto> opts = FilterNarratives(ModuleHuaji, subKey, true);
        string title = subKey == SubHuajiStoryDemos
            ? $"画迹迁移剧情剧目（共 {opts.Count} 项）"
            : $"画迹迁移基础原子（共 {opts.Count} 项 · 对白/镜头/八向调度）";

        string badgeDesc = "严格仅展示画迹迁移来源内容，与官服原生与项目自建物理隔离，点击「实景体验」即刻实机开演。";
        return PopulateNarrativeListWithHeader(
            host, "HuajiControlCard", title, "[画迹迁移]", 0xA65200, badgeDesc,
            opts, ModuleHuaji, subKey, (subKey == SubHuajiStoryDemos), pad, y, gap);
    }

    private float PopulateProjectModuleCards(Control host, string subKey, float pad, float y, float gap)
    {
        List<DirectorF2NarrativeSceneOptionDto> projectOpts = FilterNarratives(ModuleProject, subKey, true);
        // Only the micro-scripts tab adds movie scripts, filtered by IsProjectMovieScript; other
        // tabs get an empty list.
        List<DirectorF2NetClient.F2MovieScriptSummaryDto> movieScripts = string.Equals(subKey, SubProjectMicroScripts, StringComparison.Ordinal)
            ? _movieScripts.Where(IsProjectMovieScript).ToList()
            : new List<DirectorF2NetClient.F2MovieScriptSummaryDto>();

        // The combined count appears only in the default title; the named tabs count narrative
        // options alone.
        int totalCount = projectOpts.Count + movieScripts.Count;
        string title;
        switch (subKey)
        {
            case SubProjectDark8:
                title = $"★ 2D 暗黑视听 8 招体验台（共 {projectOpts.Count} 项）";
                break;
            case SubProjectInvestigation:
                title = $"原创探案与阴阳双册（共 {projectOpts.Count} 项）";
                break;
            case SubProjectRuleBattle:
                title = $"原创非木桩规则战与转盘（共 {projectOpts.Count} 项）";
                break;
            default:
                title = $"自研微剧本与原创剧场（共 {totalCount} 项）";
                break;
        }

        string badgeDesc = "严格仅展示项目自建原创内容（含自研桃源群像剧场），绝不与官服剧本库混装；点击即刻实景体验。";
        // When movie scripts follow, the empty placeholder is suppressed, so no "no entries" card
        // appears above real script cards.
        y = PopulateNarrativeListWithHeader(
            host, "ProjectControlCard", title, "[项目自建]", 0xFF0000, badgeDesc,
            projectOpts, ModuleProject, subKey, (subKey == SubProjectDark8 || subKey == SubProjectMicroScripts), pad, y, gap,
            movieScripts.Count > 0);

        // Script cards are stacked after the narrative cards, continuing from the returned y.
        foreach (DirectorF2NetClient.F2MovieScriptSummaryDto capturedScript in movieScripts)
        {
            y = AppendMovieScriptCard(host, capturedScript, ModuleProject, subKey, pad, y, gap);
        }

        return y;
    }

    private float PopulateNarrativeListWithHeader(
        Control host,
        string controlCardName,
        string headerTitle,
        string headerBadge,
        int headerBadgeRgb,
        string headerDesc,
        IReadOnlyList<DirectorF2NarrativeSceneOptionDto> items,
        string moduleKey,
        string subKey,
        bool highlightPrimaryRed,
        float pad,
        float y,
        float gap,
        bool suppressEmptyCard = false)
    {
        // The header card is always built first. Its connection text is chosen once, when the list
        // is rebuilt, and its buttons start an abort or a catalog refresh.
        Control header = BuildStandardCard(
            host, controlCardName, pad, y, _cardInnerW,
            headerTitle, headerBadge, headerBadgeRgb, headerDesc,
            DirectorF2NetClient.IsConnected ? "已连接服务端 · 可实景启动" : "离线预览模式 · 登录后可实景开播",
            "中断当前演播", true, () =>
            {
                // The task is discarded, so the click handler returns without waiting for the
                // abort to finish.
                _ = ForceAbortMovieOrNarrativeAsync();
            },
            "刷新目录", () =>
            {
                _ = SyncAllCatalogsAsync(announce: true);
            });
        y += header.Size.Y + gap;

        // An empty list produces a single placeholder card with a refresh button and returns
        // straight after it.
        if (items.Count == 0 && !suppressEmptyCard)
        {
            Control empty = BuildStandardCard(
                host, "Empty_" + moduleKey + "_" + subKey, pad, y, _cardInnerW,
                "当前分页暂无对应来源演武条目",
                "[待同步]",
                0xA65200,
                "严格三源分治已开启，绝不跨源填充其他来源条目；可点击右侧「刷新目录」同步服务端最新目录。",
                "点击刷新目录同步最新清单", "刷新目录", false, () =>
                {
                    _ = SyncAllCatalogsAsync(announce: true);
                });
            return y + empty.Size.Y + gap;
        }

        foreach (DirectorF2NarrativeSceneOptionDto capturedOpt in items)
        {
            (string badgeText, int badgeColorRgb) = ResolveNarrativeCategoryBadge(capturedOpt.Category, capturedOpt.Origin);
            // A positive MapId shows the map's name and the X,Y position; otherwise the card says
            // it plays on the current map.
            string metaText = capturedOpt.MapId > 0
                ? $"实景片场：{ResolveStageMapNameZh(capturedOpt.MapId)} ({capturedOpt.X},{capturedOpt.Y}) · 一键直达开演"
                : "当前实景直接开演 · 支持按 Esc 安全中断";

            string abstractText = string.IsNullOrWhiteSpace(capturedOpt.DescZh)
                ? "点击立即切入独立实景交互体验，随时按 Esc 中断。"
                : capturedOpt.DescZh;

            // These locals, with the loop variable, are what each card's launch handler uses when
            // it is clicked.
            string capturedMod = moduleKey;
            string capturedSub = subKey;
            Control card = BuildStandardCard(
                host, "Cap_" + capturedOpt.SceneKey, pad, y, _cardInnerW,
                SanitizeDisplayText(capturedOpt.TitleZh),
                "[" + badgeText + "]",
                badgeColorRgb,
                SanitizeDisplayText(abstractText),
                metaText,
                "实景体验", highlightPrimaryRed, () =>
                {
                    _ = LaunchNarrativeCapabilityAsync(capturedOpt, capturedMod, capturedSub);
                });

            y += card.Size.Y + gap;
        }

        return y;
    }

    private float PopulateOfficialMovieScriptCards(Control host, float pad, float y, float gap)
    {
        // Only scripts accepted by IsOfficialMovieScript are listed, in the order of
        // _movieScripts.
        List<DirectorF2NetClient.F2MovieScriptSummaryDto> officialMovies = _movieScripts.Where(IsOfficialMovieScript).ToList();

        Control header = BuildStandardCard(
            host, "OfficialMovieControlCard", pad, y, _cardInnerW,
            $"官服大地图电影剧本库（共 {officialMovies.Count} 份官服原生剧本）",
            "[官服剧本库]",
            0x0000FF,
            "严格仅展示官服原生大地图剧本（项目自研剧场已移入「项目自建 → 自研微剧本」）。点击「实景播放」即刻按 60 FPS 原速起演，退场百分百复归原地图坐标。",
            DirectorF2NetClient.IsConnected ? "已连接服务端 · 点击即可 60 FPS 原速实景播放" : "离线预览模式 · 登录后可向服务端签名拉取并实景开播",
            "中断当前演播", true, () => { _ = ForceAbortMovieOrNarrativeAsync(); },
            "刷新目录", () => { _ = SyncMovieScriptsAsync(announce: true); });
        y += header.Size.Y + gap;

        // With no official scripts, a refresh placeholder follows the header and the method
        // returns.
        if (officialMovies.Count == 0)
        {
            Control empty = BuildStandardCard(
                host, "OfficialMovieEmptyCard", pad, y, _cardInnerW,
                "暂无已同步的官服电影剧本",
                "[待同步]", 0xA65200,
                "点击右侧「刷新目录」向服务端拉取最新官服原生电影剧本清单。",
                "严格过滤仅展示官服原生来源剧本", "刷新目录", false, () => { _ = SyncMovieScriptsAsync(announce: true); });
            return y + empty.Size.Y + gap;
        }

        foreach (DirectorF2NetClient.F2MovieScriptSummaryDto capturedScript in officialMovies)
        {
            y = AppendMovieScriptCard(host, capturedScript, ModuleOfficial, SubOfficialMovies, pad, y, gap);
        }

        return y;
    }

    private float AppendMovieScriptCard(Control host, DirectorF2NetClient.F2MovieScriptSummaryDto item, string moduleKey, string subKey, float pad, float y, float gap)
    {
        // The title falls back from the name, to "官服剧本 #id", to a generic label. A script with no
        // name and OfficialId 12 shows "#12 · 官服剧本 #12", because the id is prefixed once more
        // below.
        string title = !string.IsNullOrWhiteSpace(item.Name)
            ? SanitizeDisplayText(item.Name)
            : (item.OfficialId != null ? $"官服剧本 #{item.OfficialId}" : "剧场演示剧本");
        string displayTitle = item.OfficialId != null ? $"#{item.OfficialId} · {title}" : title;

        (string formatBadge, int formatColorRgb) = ResolveMovieFormatBadge(item.SourceFormat, item.SourceOrigin);
        string abstractText = string.IsNullOrWhiteSpace(item.Description)
            ? $"大地图电影演出剧本，含 {item.EventCount} 条物理时间轴指令。"
            : SanitizeDisplayText(item.Description);

        string scenes = item.InitialSceneId > 0 ? ResolveStageMapNameZh(item.InitialSceneId) : "当前地图";
        // The scene count is appended only when more than one scene is listed.
        if (item.Scenes != null && item.Scenes.Length > 1) scenes += $" 等{item.Scenes.Length}图";
        // Milliseconds are shown as seconds to one decimal place: 12345 gives "12.3秒", and zero or
        // negative gives the instant label.
        string durStr = item.TotalDurationMs <= 0 ? "即时" : $"{item.TotalDurationMs / 1000f:F1}秒";
        string eventsStr = item.EventCount > 0 ? $" · {item.EventCount}条事件" : "";
        string metaLine = $"场景：{scenes} · 时长：{durStr}{eventsStr}";

        DirectorF2NetClient.F2MovieScriptSummaryDto capturedItem = item;
        string capturedMod = moduleKey;
        string capturedSub = subKey;
        Control card = BuildStandardCard(
            host, "Movie_" + capturedItem.ScriptId, pad, y, _cardInnerW,
            displayTitle, formatBadge, formatColorRgb, abstractText, metaLine,
            "实景播放", false, () =>
            {
                _ = LaunchMovieScriptAsync(capturedItem, capturedMod, capturedSub);
            });

        return y + card.Size.Y + gap;
    }

    /// <summary>
    /// A project origin takes precedence over any format. Both comparisons ignore case, and unknown
    /// or null values get the generic blue badge.
    /// </summary>
    private static (string Text, int ColorInt) ResolveMovieFormatBadge(string? sourceFormat, string? sourceOrigin)
    {
        if (string.Equals(sourceOrigin, ModuleProject, StringComparison.OrdinalIgnoreCase))
        {
            return ("[项目自建]", 0xFF0000);
        }
        if (string.Equals(sourceFormat, "official_v1", StringComparison.OrdinalIgnoreCase))
        {
            return ("[官服旧版]", 0xA65200);
        }
        if (string.Equals(sourceFormat, "official_v2", StringComparison.OrdinalIgnoreCase))
        {
            return ("[官服新版]", 0x187930);
        }
        return ("[电影剧本]", 0x0000FF);
    }
}
