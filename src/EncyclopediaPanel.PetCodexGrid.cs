/*
 * Builds the pet codex grid of the encyclopedia panel: it filters entries by category and search,
 * pages them when they exceed the page size, and renders each one as a portrait cell with a hover
 * tooltip and a right-click detail view. After each render it records the visible model keys. It
 * then requests, in chunks sized by the server, views for those keys that are not cached, not
 * known to lack an avatar and not already in flight. Results go into the shared view cache, and a
 * deferred redraw follows when they touch the visible page or report the daily limit. The
 * remaining methods are Godot layout helpers, item slot creation and a catalog hook that redraws
 * the item grid on updates.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;
using DORSAREN;

// ============================================================================
//  图鉴面板
// ============================================================================

public partial class EncyclopediaPanel : BasePanel
{
    /// <summary>按「当前分类 + 唤兽搜索」重绘唤兽众生网格（每次全量重建）。</summary>
    private void RefreshPetCodexGrid()
    {
        RestoreRightScrollMode();
        // Null becomes empty, then the text is trimmed and lower-cased, so PetMatchesSearch always
        // receives a normalized string.
        string searchNorm = (_petSearch ?? "").Trim().ToLowerInvariant();
        // This is true for the other-model categories or whenever any search text is present, and
        // it is passed to CodexList as its second argument.
        bool respectLevel = PetCodexSource.IsOtherModelCategory(_petFilter) || _petFilter == "其他" || !string.IsNullOrEmpty(searchNorm);
        // Each child is detached before QueueFree, because queued frees only happen later; without
        // the detach, old cells would still sit in the grid beside the new ones this frame.
        foreach (var n in _itemGrid.GetChildren()) { _itemGrid.RemoveChild(n); n.QueueFree(); }
        List<PetCodexEntry> all = new List<PetCodexEntry>();
        foreach (var e in PetCodexSource.CodexList(_petFilter, respectLevel))
        {
            if (PetMatchesSearch(e, searchNorm)) all.Add(e);
        }
        // A change of either filter or search resets to the first page. A redraw from a page turn
        // or a finished fetch keeps the same key, so it stays on the current page.
        string query = _petFilter + "\n" + searchNorm;
        if (_petQuery != query) { _petPage = 0; _petQuery = query; }
        // This is ceiling division with a floor of 1. With a page size of 40, 81 entries give
        // (81+39)/40 = 3 pages, and 0 entries still give 1, so the clamp below has a valid upper
        // bound.
        int pageCount = Math.Max(1, (all.Count + PetPageSize - 1) / PetPageSize);
        // Keeps the page in range when a narrower filter shrinks the list below the stored page.
        _petPage = Math.Clamp(_petPage, 0, pageCount - 1);

        var visible = new List<PetCodexEntry>();
        GameLog.D($"[唤兽众生] RenderPetCodex · filter={_petFilter} · 搜索='{searchNorm}' · 渲染 {all.Count} 模型 · page={_petPage + 1}/{pageCount}");
        // There are three layouts: a pager row plus a nested grid when there is more than one
        // page, a notice row plus a nested grid when a notice exists, and otherwise cells placed
        // straight into _itemGrid.
        if (all.Count > PetPageSize)
        {
            // The outer grid drops to one column so the pager bar and the nested cell grid stack
            // vertically.
            _itemGrid.Columns = 1;
            var pagerCell = CreateFlexBox("PetPagerBar", 592f, 28f);
            _itemGrid.AddChild(pagerCell);
            var pager = OfficialSkinPresets.EnsureKitChild<OfficialPageTurner>(
                pagerCell,
                "PetPager",
                "res://client/scripts/ui/official_kit/OfficialPageTurner.tscn");
            pager.CenterWidth = 82f;
            pager.ComponentHeight = 26f;
            OfficialSkinPresets.ApplyBox(pager, 0f, 0f, 144f, 28f);
            pager.SetPage(_petPage + 1, pageCount, false);
            // The page arrives 1-based and is stored 0-based. The whole grid, including this
            // pager, is rebuilt, so each handler lives only until the next redraw.
            pager.PageChanged += page =>
            {
                _petPage = Math.Max(0, page - 1);
                RefreshPetCodexGrid();
            };
            // The label starts 10 px right of the 144 px pager box, giving 592 − 154 = 438 px of
            // width, never less than 120.
            float infoX = 154f;
            float infoW = Math.Max(120f, 592f - infoX);
            // When a notice is set it replaces the right-click hint and the label switches to the
            // yellow colour.
            string paginationText = string.IsNullOrEmpty(_petCodexNotice)
                ? $"{all.Count} 模型 · 第 {_petPage + 1}/{pageCount} 页 · 右键头像查看资料"
                : $"{all.Count} 模型 · 第 {_petPage + 1}/{pageCount} 页 · {_petCodexNotice}";
            var pageInfo = OfficialModalHelper.CreateRichLabel(pagerCell, "PetPageInfo",
                infoX, 0f, infoW, 28f,
                paginationText,
                16, 0, true,
                string.IsNullOrEmpty(_petCodexNotice) ? 0xF5EED8 : 0xFFD966);

            var grid = CreateGrid(PET_COLS, 4, 4);
            _itemGrid.AddChild(grid);
            // For example, page index 1 with a page size of 40 covers entries 40 to 79, and end is
            // capped at the count for a short last page.
            int start = _petPage * PetPageSize;
            int end = Math.Min(all.Count, start + PetPageSize);
            for (int i = start; i < end; i++)
            {
                visible.Add(all[i]);
                grid.AddChild(MakePetCell(all[i]));
            }
        }
        else if (!string.IsNullOrEmpty(_petCodexNotice))
        {
            // The notice needs its own full-width row, so this branch uses the same single-column
            // outer layout as the paged one.
            _itemGrid.Columns = 1;
            var noticeCell = CreateFlexBox("PetNoticeBar", 592f, 28f);
            _itemGrid.AddChild(noticeCell);
            OfficialModalHelper.CreateRichLabel(noticeCell, "PetNoticeLabel",
                0f, 0f, 592f, 28f, _petCodexNotice, 16, 0, true, 0xFFD966);
            var grid = CreateGrid(PET_COLS, 4, 4);
            _itemGrid.AddChild(grid);
            foreach (var e in all)
            {
                visible.Add(e);
                grid.AddChild(MakePetCell(e));
            }
        }
        else
        {
            // Cells go straight into _itemGrid here, so its column count and gaps must be reset
            // after a paged or notice render left it at one column.
            _itemGrid.Columns = PET_COLS;
            ApplyGridGap(_itemGrid, 4, 4);
            foreach (var e in all)
            {
                visible.Add(e);
                _itemGrid.AddChild(MakePetCell(e));
            }
        }
        // Only the cells actually shown are passed on, so fetching stays limited to the current
        // page.
        QueueFetchVisiblePetCodexPage(visible);
        // SyncRightScrollBar is deferred so it runs after the container has laid out the newly
        // added children.
        _rightScroll.ScrollVertical = 0;
        CallDeferred(MethodName.SyncRightScrollBar);
    }

    /// <summary>
    /// The key is tried as given and with half-width and full-width parentheses. It counts as
    /// cached when a "pet_codex:"-prefixed view exists or the plain view carries at least one
    /// avatar reference; a blank key is never cached.
    /// </summary>
    private static bool HasCachedPetCodexView(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey)) return false;
        string trimmed = modelKey.Trim();
        string half = BaseModelHd.ToHalfWidthParen(trimmed);
        string full = BaseModelHd.ToFullWidthParen(trimmed);
        foreach (string m in new[] { trimmed, half, full })
        {
            if (BaseModelHd.TryGetView("pet_codex:" + m, out var pair) && pair != null)
                return true;
            if (BaseModelHd.TryGetView(m, out var portrait) && portrait != null
                && (portrait.AvatarSmallRef != null || portrait.AvatarMediumRef != null || portrait.AvatarLargeRef != null))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Candidates are tried in order: primary key, entry name, then the parenthesis variants of
    /// each. The first non-blank one that yields a token wins, and on failure the out value is
    /// empty.
    /// </summary>
    private static bool TryResolveCodexTokenForEntry(PetCodexEntry e, string primaryKey, out string codexToken)
    {
        foreach (string c in new[]
        {
            primaryKey,
            e.Name,
            BaseModelHd.ToHalfWidthParen(primaryKey),
            BaseModelHd.ToFullWidthParen(primaryKey),
            BaseModelHd.ToHalfWidthParen(e.Name ?? ""),
            BaseModelHd.ToFullWidthParen(e.Name ?? ""),
        })
        {
            if (!string.IsNullOrWhiteSpace(c) && PetCodexSource.TryGetCodexEntryToken(c, out codexToken)) return true;
        }
        codexToken = string.Empty;
        return false;
    }

    private void SchedulePetCodexRefresh(bool hitDailyLimit, string limitMsg,
        IReadOnlyCollection<string> loadedModels, int reqVer)
    {
        // The outer deferred call moves this work onto the main loop, because the fetch continues
        // after ConfigureAwait(false) and may be off the main thread.
        Callable.From(() =>
        {
            if (!IsInstanceValid(this)) return;
            // The limit is recorded even when the codex view is inactive, so every later
            // QueueFetchVisiblePetCodexPage call skips fetching.
            if (hitDailyLimit)
            {
                _petCodexDailyLimited = true;
                _petCodexNotice = limitMsg ?? "今日图鉴浏览已达上限";
                TooltipManager.Instance?.Show(
                    ItemTooltipFactory.Info("图鉴浏览提示", _petCodexNotice), GetGlobalRect());
            }

            if (!_petCodexActive) return;
            // A response for the latest request version, or any limit hit, always redraws. Older
            // responses redraw only if one of their models is visible under any parenthesis form.
            bool refreshVisible = _petCodexPageVersion == reqVer || hitDailyLimit;
            if (!refreshVisible && loadedModels != null)
            {
                foreach (string m in loadedModels)
                {
                    if (_petCodexVisibleKeys.Contains(m)
                        || _petCodexVisibleKeys.Contains(BaseModelHd.ToHalfWidthParen(m))
                        || _petCodexVisibleKeys.Contains(BaseModelHd.ToFullWidthParen(m)))
                    {
                        refreshVisible = true;
                        break;
                    }
                }
            }
            // The flag stays set until the inner deferred call runs, so several chunks finishing
            // close together collapse into a single redraw.
            if (!refreshVisible || _petCodexRefreshQueued) return;
            _petCodexRefreshQueued = true;
            Callable.From(() =>
            {
                _petCodexRefreshQueued = false;
                if (IsInstanceValid(this) && _petCodexActive)
                    RefreshPetCodexGrid();
            }).CallDeferred();
        }).CallDeferred();
    }

    /// <summary>仅在图鉴链路已连通且未达每日上限时，拉取当前页尚未缓存的视图。</summary>
    private void QueueFetchVisiblePetCodexPage(IReadOnlyList<PetCodexEntry> visibleEntries)
    {
        // The set is rebuilt on every render with all three parenthesis forms, so
        // SchedulePetCodexRefresh can match a loaded model written either way.
        _petCodexVisibleKeys.Clear();
        foreach (var e in visibleEntries)
        {
            string primaryKey = !string.IsNullOrEmpty(e.Model) ? e.Model : e.Name;
            if (!string.IsNullOrWhiteSpace(primaryKey))
            {
                _petCodexVisibleKeys.Add(primaryKey);
                _petCodexVisibleKeys.Add(BaseModelHd.ToHalfWidthParen(primaryKey));
                _petCodexVisibleKeys.Add(BaseModelHd.ToFullWidthParen(primaryKey));
            }
        }

        // Visible keys are recorded before this check, so late results can still trigger a redraw
        // even when no new fetch is sent.
        if (!ModelBindingClient.IsTransportOpen || _petCodexDailyLimited) return;

        // 仅拉「内存缓存里没有头像」的条目，避免重复请求。
        var needModels = new List<string>();
        var needTokens = new List<string>();
        // Case-insensitive dedupe means two entries whose models differ only in letter case
        // produce one request.
        var seenModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in visibleEntries)
        {
            string primaryKey = !string.IsNullOrEmpty(e.Model) ? e.Model : e.Name;
            if (string.IsNullOrWhiteSpace(primaryKey)) continue;
            if (!seenModels.Add(primaryKey)) continue;
            if (HasCachedPetCodexView(primaryKey)) continue;
            if (_petCodexNoAvatar.Contains(primaryKey)) continue;
            if (_petCodexInFlight.Contains(primaryKey)) continue;
            // Entries with no resolvable codex token are never requested.
            if (!TryResolveCodexTokenForEntry(e, primaryKey, out string codexToken)) continue;
            needModels.Add(primaryKey);
            needTokens.Add(codexToken);
        }

        if (needModels.Count == 0) return;

        // The version rises only when a request is actually sent. Responses to earlier versions
        // then count as stale unless their models are visible.
        int reqVer = ++_petCodexPageVersion;
        // Keys are marked in flight before the async call starts, so a redraw in the meantime does
        // not request them again.
        foreach (var m in needModels) _petCodexInFlight.Add(m);
        // The task is not awaited; failures are caught and logged inside.
        _ = FetchPetCodexPageChunksAsync(needModels, needTokens, reqVer);
    }

    private async System.Threading.Tasks.Task FetchPetCodexPageChunksAsync(
        List<string> modelKeys, List<string> tokenKeys, int reqVer)
    {
        // Chunk size follows the server's key limit for this kind and is at least 1. For example,
        // 25 tokens with a limit of 10 go out as 10, 10 and 5.
        int chunkSize = Math.Max(1, ModelBindingClient.GetMaxKeysForKind("pet_codex_page"));
        try
        {
            for (int offset = 0; offset < tokenKeys.Count; offset += chunkSize)
            {
                // Tokens and models are parallel lists, so slicing both at the same offset keeps
                // each model paired with its token.
                var tokenChunk = tokenKeys.Skip(offset).Take(chunkSize).ToList();
                var modelChunk = modelKeys.Skip(offset).Take(chunkSize).ToList();
                var resp = await ModelBindingClient.ResolveRuntimeVisualAsync(
                    new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto
                    {
                        Kind = "pet_codex_page",
                        Keys = tokenChunk,
                    }, 8000).ConfigureAwait(false);

                bool loaded = false;
                bool limitHit = false;
                string limitMsg = null;
                if (resp != null && resp.Success)
                {
                    if (resp.Portraits != null && resp.Portraits.Count > 0)
                    {
                        // Views go into the shared cache first. Then the avatar loader entries for
                        // this chunk are invalidated so rebuilt cells pick up the new views.
                        BaseModelHd.IngestViews(resp.Portraits, null);
                        OfficialAvatarLoader.InvalidatePetModels(modelChunk);
                        loaded = true;
                    }
                    // After a successful reply, any model still without a cached view is marked as
                    // having no avatar and is not requested again.
                    foreach (string m in modelChunk)
                    {
                        if (!HasCachedPetCodexView(m)) _petCodexNoAvatar.Add(m);
                    }
                }
                else if (resp != null && string.Equals(resp.ErrorCode, "pet_codex_daily_limit",
                             StringComparison.OrdinalIgnoreCase))
                {
                    limitHit = true;
                    limitMsg = string.IsNullOrWhiteSpace(resp.Message) ? "今日图鉴浏览已达上限" : resp.Message;
                }

                // Keys are released per chunk; models of chunks not yet sent stay marked until
                // their turn or the finally block.
                foreach (string m in modelChunk) _petCodexInFlight.Remove(m);

                if (loaded || limitHit)
                    SchedulePetCodexRefresh(limitHit, limitMsg, modelChunk, reqVer);
                // After a limit hit no further chunks are sent; their keys are released in
                // finally.
                if (limitHit) break;
            }
        }
        catch (Exception ex)
        {
            GameLog.W("[唤兽众生] 分页拉取图鉴视图异常: " + ex.Message);
        }
        finally
        {
            // Releases every key, including those of chunks skipped by a limit or cut short by an
            // exception.
            foreach (string m in modelKeys) _petCodexInFlight.Remove(m);
        }
    }

    private void OnPetSearchChanged(string text)
    {
        // The flag lets code set the search text without triggering a redraw.
        if (_suppressSearch) return;
        _petSearch = (text ?? "").Trim();
        // The redraw goes through SelectTab for the current tab rather than calling
        // RefreshPetCodexGrid directly.
        SelectTab(_tabIdx);
    }

    private void OnPetFilterSelected(string filter)
    {
        // Reselecting the same filter does nothing, so the current page is kept.
        if (_petFilter == filter) return;
        _petFilter = filter;
        HighlightCategoryRow(filter);
        RefreshPetCodexGrid();
    }

    private static string SanitizePetCellNodeName(string name)
    {
        // Characters that Godot does not allow in node names become underscores, so "A.B" becomes
        // "PetCell_A_B"; a blank name gives "PetCell".
        if (string.IsNullOrWhiteSpace(name)) return "PetCell";
        var safe = name.Trim().Select(ch => ch is '.' or ':' or '%' or '@' or '/' or '"' ? '_' : ch).ToArray();
        return "PetCell_" + new string(safe);
    }

    private Control MakePetCell(PetCodexEntry e)
    {
        var cell = CreateSlotBox(JM_CELL, stopMouse: true);
        cell.Name = SanitizePetCellNodeName(e.Name);
        // The exact name is kept as metadata because the node name may have been altered.
        cell.SetMeta("codex_name", e.Name);
        var img = OfficialAvatarLoader.BuildPetPortraitControl(e.Model ?? e.Name, JM_CELL, mutated: false);
        img.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        cell.AddChild(img);
        string displayTitle = string.IsNullOrEmpty(e.DisplayName) ? (e.Name ?? "") : e.DisplayName;
        // Other-model entries get a preview-only tooltip with no level line.
        bool isOtherCat = PetCodexSource.IsNonSummonCatalogEntry(e) || PetCodexSource.IsOtherModelCategory(e.Category);
        string tipBody = isOtherCat
            ? "类别：其他模型（仅图鉴预览）\n右键头像查看资料"
            : $"类别：{e.Category} · 参战等级：{e.ReqLevel}\n右键头像查看资料";
        cell.MouseEntered += () => TooltipManager.Instance?.Show(
            ItemTooltipFactory.Info(displayTitle, tipBody), new Rect2(cell.GlobalPosition, cell.Size));
        cell.MouseExited += () => TooltipManager.Instance?.HideTooltip();
        cell.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
            {
                GameLog.D($"[唤兽众生] 右击 {e.Name}(神兽={e.IsShenshou})· 打开资料面板");
                ShowPetDetail(e);
                // AcceptEvent keeps the right-click from reaching parent controls.
                cell.AcceptEvent();
            }
        };
        return cell;
    }

    private void ShowPetDetail(PetCodexEntry e)
    {
        _ = OpenPetCodexDetailAsync(e);
    }

    // ===== 统一物品格子创建 =====
    internal static DORSAREN.UI.OfficialKit.OfficialItemSlot CreateOfficialItemSlot(string slotGroup, string slotName = null)
    {
        // AllowSelect is off in the config; MakeItemSlot toggles selection itself on left click.
        return ItemCellRenderer.CreateItemSlot(null, slotName, new ItemSlotConfig(
            Size: ITEM_SIZE,
            TransparentBackdrop: false,
            AllowSelect: false,
            SlotGroup: slotGroup));
    }

    private Control MakeItemSlot(EncyclopediaItem item)
    {
        var slot = CreateOfficialItemSlot("encyc_items");

        // The bounds check keeps an out-of-range tab index from throwing and simply treats the tab
        // as non-skill.
        bool isSkillTab = _tabIdx >= 0 && _tabIdx < EncyclopediaData.Tabs.Count
                          && EncyclopediaData.Tabs[_tabIdx].SourceType == "skill";
        Texture2D skillIconTex = null;
        if (isSkillTab && !string.IsNullOrEmpty(item.IconKey))
            skillIconTex = OfficialSkillIconLoader.Load(item.IconKey);

        // 解析物品id
        int.TryParse(item.Id, out int itemId);
        ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
            true,
            string.IsNullOrEmpty(item.IconKey) ? item.Name : item.IconKey,
            item.Tooltip ?? "",
            QualityText: null,
            LevelText: item.Level > 0 ? item.Level.ToString() : null,
            TooltipSource: ItemInstanceTooltip.Source.Template,
            IconOverride: skillIconTex,
            HoverSkillName: isSkillTab ? item.IconKey : null,
            DisplayName: item.Name,
            ItemId: itemId,
            PreferFallbackDesc: !string.IsNullOrEmpty(item.Tooltip)), attachTooltip: true);

        slot.GuiInput += input =>
        {
            if (input is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
            {
                slot.SetSelectedState(!slot.IsSelected);
                slot.AcceptEvent();
            }
        };
        return slot;
    }

    // ================================================================
    //  布局工具
    // ================================================================

    private static ScrollContainer CreateScroll()
    {
        // Each call builds its own Theme whose empty panel style removes the default scroll
        // background without touching other controls.
        var sc = (ScrollContainer)ClassDB.Instantiate("ScrollContainer").AsGodotObject();
        var emptyStyle = (StyleBoxEmpty)ClassDB.Instantiate("StyleBoxEmpty").AsGodotObject();
        var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
        theme.SetStylebox("panel", "ScrollContainer", emptyStyle);
        sc.Theme = theme;
        return sc;
    }

    private static MarginContainer CreateMargin(int left, int right, int top, int bottom)
    {
        var m = (MarginContainer)ClassDB.Instantiate("MarginContainer").AsGodotObject();
        var t = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
        t.SetConstant("margin_left", "MarginContainer", left);
        t.SetConstant("margin_right", "MarginContainer", right);
        t.SetConstant("margin_top", "MarginContainer", top);
        t.SetConstant("margin_bottom", "MarginContainer", bottom);
        m.Theme = t;
        return m;
    }

    private static GridContainer CreateGrid(int cols, int hGap, int vGap)
    {
        var g = (GridContainer)ClassDB.Instantiate("GridContainer").AsGodotObject();
        g.Columns = cols;
        ApplyGridGap(g, hGap, vGap);
        return g;
    }

    /// <summary>
    /// A negative gap leaves that constant unset. Any theme the grid already had is replaced.
    /// </summary>
    private static void ApplyGridGap(GridContainer grid, int hGap, int vGap)
    {
        var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
        if (hGap >= 0) theme.SetConstant("h_separation", "GridContainer", hGap);
        if (vGap >= 0) theme.SetConstant("v_separation", "GridContainer", vGap);
        grid.Theme = theme;
    }

    private static VBoxContainer CreateVBox(int gap = -1)
    {
        // With the default gap of -1, no theme is attached and the inherited separation applies.
        var vb = (VBoxContainer)ClassDB.Instantiate("VBoxContainer").AsGodotObject();
        if (gap >= 0)
        {
            var t = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
            t.SetConstant("separation", "VBoxContainer", gap);
            vb.Theme = t;
        }
        return vb;
    }

    private static HBoxContainer CreateHBox(int gap = -1)
    {
        var hb = (HBoxContainer)ClassDB.Instantiate("HBoxContainer").AsGodotObject();
        if (gap >= 0)
        {
            var t = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
            t.SetConstant("separation", "HBoxContainer", gap);
            hb.Theme = t;
        }
        return hb;
    }
    // 固定尺寸的空白槽位容器。
    private static Control CreateSlotBox(int size, bool stopMouse = false)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        // With Ignore, clicks pass through the empty box; Stop is used when the box must receive
        // mouse events itself.
        c.MouseFilter = stopMouse ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(c, 0, 0, size, size);
        return c;
    }

    private static OfficialNineSlice CreateJingmaiSlotBox(int size)
    {
        var cell = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "JingmaiCell");
        cell.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
        cell.StretchFlag = 3;
        cell.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
        cell.BlockInput = true;
        cell.MouseFilter = Control.MouseFilterEnum.Stop;
        OfficialSkinPresets.ApplyBox(cell, 0, 0, size, size);
        // RefreshVisual is called after frames, stretch and patch margins are set, so the first
        // draw uses them.
        cell.RefreshVisual();
        return cell;
    }

    private static Control CreateFlexBox(string name, float w, float h)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        c.Name = name;
        c.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(c, 0, 0, w, h);
        return c;
    }

    private static OfficialNineSlice CreateGoldDivider(Node parent, string name, float x, float y, float w)
    {
        var line = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        line.FramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        line.StretchFlag = 1;
        line.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        line.TileCenter = true;
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The divider is always 2 px tall; only position and width vary.
        OfficialSkinPresets.ApplyBox(line, x, y, w, 2f);
        line.RefreshVisual();
        return line;
    }

    private static void ClearNodeChildren(Node parent)
    {
        // A null parent is ignored; children are detached before QueueFree, as in
        // RefreshPetCodexGrid.
        if (parent == null) return;
        foreach (var child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// The server limit is clamped to 1..22, so a limit of 50 yields 22 and 0 yields 1.
    /// </summary>
    private static int OfficialPageSize =>
        Math.Max(1, Math.Min(22, ModelBindingClient.GetMaxKeysForKind("item_category")));

    private void EnsureOfficialCatalogHook()
    {
        // The flag prevents double subscription, which would run the handler twice per update;
        // UnhookOfficialCatalog clears it.
        if (_officialCatalogHooked) return;
        _officialCatalogHooked = true;
        OfficialItemEncyclopediaSource.CatalogUpdated += OnOfficialCatalogUpdated;
    }

    private void UnhookOfficialCatalog()
    {
        if (!_officialCatalogHooked) return;
        _officialCatalogHooked = false;
        OfficialItemEncyclopediaSource.CatalogUpdated -= OnOfficialCatalogUpdated;
    }

    private void OnOfficialCatalogUpdated()
    {
        Callable.From(() =>
        {
            // Validity and the current tab are re-checked because the panel may have been freed or
            // switched tabs before the deferred call runs.
            if (!IsInstanceValid(this) || _tabIdx < 0 || _tabIdx >= EncyclopediaData.Tabs.Count) return;
            var tab = EncyclopediaData.Tabs[_tabIdx];
            if (tab.SourceType != "item_official") return;
            // With no category chosen yet, groups are rebuilt from the catalog and the first
            // visible category is selected.
            if (string.IsNullOrEmpty(_categoryId))
            {
                tab.Groups = OfficialItemEncyclopediaSource.BuildGroups();
                _categoryId = FirstVisibleCatId(tab);
                UpdateSuggestionsForTab(tab);
                RefreshCatList(tab);
            }
            // An open item detail is redrawn instead of the grid, and the return skips the grid
            // refresh.
            if (_showingOfficialDetailItem != null)
            {
                var detailItem = _showingOfficialDetailItem;
                ShowOfficialItem(detailItem);
                return;
            }
            RefreshItemGrid();
        }).CallDeferred();
    }
}
