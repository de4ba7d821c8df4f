/*
 * Lists wardrobe items in a paged grid and changes outfits optimistically. FilteredItems reduces
 * each category group to one representative item, filters by search text and caches the result;
 * RenderGrid slices that list (or uses the page the server returned), marks applied items and
 * fills the paperdoll slots from _selection. Clicking an item runs SelectCatalogueItem, Wear and
 * StartWear, which cancel pending work, rewrite _selection locally through ApplyOptimisticWear and
 * redraw. WearCoreAsync then submits the change, merges the server's answer through
 * ApplySelectionChanges only while the request is still current, and restores _lastGoodSelection
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;

/// <summary>
/// 霓裳宝阁：实体试穿 / 部位换装。
/// 候选栅格支持本地或服务端分页与关键字检索；换装先在本地写入选择并重渲，再提交服务端，
/// 按回执合并，失败时回退到上次确认的选择。
/// </summary>
[ScriptPath("res://client/scripts/ui/window/OfficialMallPanel.cs")]
public partial class OfficialMallPanel : DataBoundPanel
{
    /// <summary>
    /// Returns one representative per category group, usable entries first and disabled ones after.
    /// On a cache hit every caller receives the same array instance.
    /// </summary>
    private OfficialWardrobeLibrary.Item[] FilteredItems()
    {
        if (_library == null) return Array.Empty<OfficialWardrobeLibrary.Item>();
        // Categories are stable while the same official catalog version, category, and
        // search text remain; paging and theme refreshes can reuse the sorted menu.
        if (_filteredCacheVersion == _catalogVersion
            && _filteredCacheItems != null
            && string.Equals(_filteredCacheCategory, _category, StringComparison.Ordinal)
            && string.Equals(_filteredCacheSearch, _searchText, StringComparison.Ordinal))
            return _filteredCacheItems;

        // Each element is one group's array of variants; the list is sized for the case where
        // every group survives the search.
        var baseGroups = GetCategoryGroups(_category);
        var list = new List<OfficialWardrobeLibrary.Item>(baseGroups.Length);
        var disabled = new List<OfficialWardrobeLibrary.Item>();
        // A null or empty search text turns filtering off, so every group is kept.
        bool hasSearch = !string.IsNullOrEmpty(_searchText);
        for (int i = 0; i < baseGroups.Length; i++)
        {
            OfficialWardrobeLibrary.Item[] grp = baseGroups[i];
            // 关键字检索：扫描分组内全部变体的名称、变体名与搜索名。
            if (hasSearch && !grp.Any(c =>
                    c.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                    || c.VariantName.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                    || c.SearchNames.Any(n => n.Contains(_searchText, StringComparison.OrdinalIgnoreCase)))) continue;
            // 分组内选代表变体：优先带预览图的 base，其次任意带预览图的变体，否则首项
            OfficialWardrobeLibrary.Item rep = null;
            // Example: for a group [A without preview, B base with preview, C with preview], B
            // wins; if B had no preview, C would win; if none had a preview, A is used.
            for (int i2 = 0; i2 < grp.Length; i2++)
                if (grp[i2].IsBaseVariant && !string.IsNullOrEmpty(grp[i2].PreviewSha)) { rep = grp[i2]; break; }
            if (rep == null)
                for (int i2 = 0; i2 < grp.Length; i2++)
                    if (!string.IsNullOrEmpty(grp[i2].PreviewSha)) { rep = grp[i2]; break; }
            if (rep == null) rep = grp[0];
            (rep.IsDisabled ? disabled : list).Add(rep);
        }
        // 缺资源项仍展示但不可选，排到可用区之后
        if (disabled.Count > 0) list.AddRange(disabled);
        // The cache key is stored together with the result, so the next call with the same inputs
        // returns at the top.
        var result = list.ToArray();
        _filteredCacheVersion = _catalogVersion;
        _filteredCacheCategory = _category;
        _filteredCacheSearch = _searchText;
        _filteredCacheItems = result;
        return result;
    }

    private void JumpToInputPage(string rawText)
    {
        // Page count is a ceiling division with a minimum of 1: with a page size of 12, 25 items
        // give (25 + 11) / 12 = 3 pages, and 0 items still give 1.
        int totalPages = _useServerPaging
            ? Math.Max(1, _serverTotalPages)
            : Math.Max(1, (FilteredItems().Length + GRID_SLOTS - 1) / GRID_SLOTS);
        // The typed number is 1-based: entering 0 or a negative value clamps to the first page,
        // and entering 99 with 3 pages lands on page index 2.
        if (int.TryParse((rawText ?? "").Trim(), out int page))
        {
            _page = Math.Clamp(page - 1, 0, totalPages - 1);
            RequestOrRenderCurrentPage();
        }
        else
        {
            // Text that is not a number is discarded and the box goes back to showing the current
            // page.
            _pageInput?.SetValue((_page + 1).ToString());
        }
    }

    /// <summary>
    /// 返回候选槽位中首个已穿戴的槽位键；均未穿戴时返回 null。
    /// </summary>
    private string ResolveWornSlotKey(string[] candidateSlots)
    {
        // Candidate order sets the priority; an empty id or "0" counts as not worn.
        foreach (var s in candidateSlots)
            if (_selection.TryGetValue(s, out var id) && !string.IsNullOrEmpty(id) && id != "0") return s;
        return null;
    }

    // ---------------------------------------------------------------- grid

    /// <summary>
    /// 渲染候选栅格与左侧部位看板，并同步翻页控件。
    /// </summary>
    private void RenderGrid()
    {
        // Nothing is drawn until the library is loaded and the grid slots exist.
        if (_library == null || _gridSlots[0] == null) return;

        // server-paged 模式：_currentPageItems 已是后端返回的当前页；老模式：本地切片。
        OfficialWardrobeLibrary.Item[] pageItems;
        int totalPages;
        if (_useServerPaging)
        {
            totalPages = Math.Max(1, _serverTotalPages);
            // The clamp writes back to _page, so a page index left over from a larger result set
            // is pulled into range before paging and rendering.
            _page = Math.Clamp(_page, 0, totalPages - 1);
            pageItems = _currentPageItems ?? Array.Empty<OfficialWardrobeLibrary.Item>();
        }
        else
        {
            var available = FilteredItems();
            int pageSize = GRID_SLOTS;
            totalPages = Math.Max(1, (available.Length + pageSize - 1) / pageSize);
            _page = Math.Clamp(_page, 0, totalPages - 1);
            // Example: with page index 2 and a page size of 12, items 24 to 35 are taken; a short
            // last page leaves the rest of the slots empty.
            pageItems = available.Skip(_page * pageSize).Take(pageSize).ToArray();
        }

        // 顶部/底部翻页控件同步当前页码与禁用态；底栏为「当前页 / 总页数」
        _btnPrev?.SetDisabledState(_page <= 0);
        // Next is disabled on the last page, so with a single page both buttons are disabled.
        _btnNext?.SetDisabledState(_page + 1 >= totalPages);
        _pageInput?.SetValue((_page + 1).ToString());
        _pageTotalLabel?.SetContent($"/{totalPages}");

        // 当前祥瑞：与其同组的祥瑞变体在栅格中一并标记为已应用。
        var curMountId = _selection.GetValueOrDefault("mount", "0");
        // The current mount counts only if its id is not "0" and the indexed item really belongs
        // to the mount slot.
        OfficialWardrobeLibrary.Item curMount = curMountId != "0"
            && _itemsById.TryGetValue(curMountId, out var curMountItem)
            && curMountItem.Slot == "mount" ? curMountItem : null;

        // 候选栅格渲染当前页
        for (int i = 0; i < GRID_SLOTS; i++)
        {
            OfficialItemSlot slot = _gridSlots[i];
            // Slots past the end of the page get a null item, which clears the texture, the
            // tooltip and the selected state.
            var item = i < pageItems.Length ? pageItems[i] : null;
            // Disabled items stay visible but dimmed, and they are never marked as applied.
            bool missing = item != null && item.IsDisabled;
            ImageTexture thumb = item != null ? GetThumbnail(item) : null;

            slot.SetRuntimeTexture(thumb);
            slot.SetDisabledState(missing);
            // 缺资源项悬停仍展示名称与仙玉。
            _gridSlotTips[i] = item == null ? ("", "")
                : missing ? (item.Name, item.Price > 0 ? $"资源暂缺，暂不可使用\n仙玉：{item.Price}" : "资源暂缺，暂不可使用")
                : (item.Name, item.Price > 0 ? $"仙玉：{item.Price}\n点击试穿外观" : "点击试穿外观");
            // 已应用：当前选中项，或与当前祥瑞同组的祥瑞变体
            bool applied = item != null && !missing
                && (_selection.GetValueOrDefault(item.Slot, "0") == item.Id
                    || (item.Slot == "mount" && curMount != null && GroupKey(item) == GroupKey(curMount)));
            slot.SetSelectedState(applied);
        }

        // 左侧部位看板：已穿戴部位显示缩略图，未穿戴时显示占位图标。
        foreach (var binding in _paperdollSlots)
        {
            // Each paperdoll binding may cover several selection keys; the first worn one decides
            // what it shows.
            var wornSlot = ResolveWornSlotKey(binding.Slots);
            if (wornSlot != null)
            {
                string id = _selection[wornSlot];
                // An id missing from the index leaves the slot without a texture, with a generic
                // title and with the placeholder icon visible.
                _itemsById.TryGetValue(id, out OfficialWardrobeLibrary.Item it);
                var texture = it != null ? GetThumbnail(it) : null;
                binding.ItemSlot.SetRuntimeTexture(texture);
                binding.TipTitle = it?.Name ?? "已穿戴外观";
                binding.TipBody = "左键点击卸下该部位外观";
                if (binding.PlaceholderIcon != null)
                    binding.PlaceholderIcon.Visible = texture == null;
            }
            else
            {
                binding.ItemSlot.SetRuntimeTexture(null);
                binding.TipTitle = "";
                binding.TipBody = "";
                if (binding.PlaceholderIcon != null)
                    binding.PlaceholderIcon.Visible = true;
            }
        }
    }

    /// <summary>候选条目 Id 索引：_itemsById[id]。</summary>
    private void RebuildItemIndex()
    {
        // The index is cleared first so items from a previous library disappear; a later item with
        // the same id overwrites an earlier one, and entries with empty ids are skipped.
        _itemsById.Clear();
        if (_library?.Data?.Items == null) return;
        foreach (var c in _library.Data.Items)
            if (!string.IsNullOrEmpty(c.Id)) _itemsById[c.Id] = c;
    }

    // ---------------------------------------------------------------- wear

    /// <summary>废弃进行中的预览任务：替换 _previewCts 并推进 _appearanceVersion。</summary>
    private CancellationToken CancelPendingPreview()
    {
        // Cancel errors are swallowed and the old source is disposed, so _previewCts always holds
        // a fresh source; advancing _appearanceVersion makes any value captured before this call
        // stop matching.
        try { _previewCts.Cancel(); } catch { }
        _previewCts.Dispose();
        _previewCts = new CancellationTokenSource();
        _appearanceVersion++;
        return _previewCts.Token;
    }

    /// <summary>取消进行中的换装请求并返回新的取消令牌。</summary>
    private CancellationToken CancelPendingWear()
    {
        // Same replace-and-dispose pattern as the preview source, without a version counter.
        try { _wearCts.Cancel(); } catch { }
        _wearCts.Dispose();
        _wearCts = new CancellationTokenSource();
        return _wearCts.Token;
    }

    private void SelectCatalogueItem(OfficialWardrobeLibrary.Item item)
    {
        // Null and disabled items are ignored, so the focus slot only moves to something that can
        // be worn.
        if (item == null || item.IsDisabled) return;
        _focusSlot = item.Slot;
        // 祥瑞：收集同组的全部可用变体。
        if (item.Slot == "mount" && !string.IsNullOrEmpty(item.GroupId))
        {
            if (_useServerPaging)
            {
                // server-paged 路径：按分组缓存变体；未命中时先以当前项占位，再异步拉取全量。
                if (_mountGroupVariantsCache.TryGetValue(item.GroupId, out var cachedGroup))
                    _variantItems = cachedGroup;
                else
                {
                    // Until the fetch finishes, the variant list holds only the clicked item; the
                    // task is not awaited, and the character id and switch counter are passed so a
                    // result for another character can be dropped.
                    _variantItems = new[] { item };
                    _ = LoadMountGroupVariantsAsync(_loadedLibraryCharId, item.GroupId, _switchCharSeq);
                }
            }
            else
            {
                // Locally every enabled item that shares the clicked item's GroupKey is collected,
                // including the clicked item.
                _variantItems = _library.Data.Items
                    .Where(c => !c.IsDisabled && GroupKey(c) == GroupKey(item))
                    .ToArray();
            }
        }
        else
        {
            _variantItems = Array.Empty<OfficialWardrobeLibrary.Item>();
        }
        // 优先应用已穿戴的同组变体，否则应用所点候选。
        var anchor = _variantItems.FirstOrDefault(v => v.Id == _selection.GetValueOrDefault("mount", "0")) ?? item;
        // The dye list scroll resets because the candidates changed. The anchor above prefers the
        // mount variant already worn, so clicking another variant of the current mount group wears
        // the current variant again; for other slots the variant list is empty and the clicked
        // item is worn.
        _dyeScrollOffset = 0;
        Wear(anchor);
    }

    /// <summary>异步拉取某祥瑞分组的全部可用变体，缓存并并入索引；用户仍停留在该分组时刷新染色候选。</summary>
    private async Task LoadMountGroupVariantsAsync(int charId, string groupId, int capturedSwitchSeq)
    {
        // Without a character or a group there is nothing to fetch.
        if (charId <= 0 || string.IsNullOrEmpty(groupId)) return;
        try
        {
            var page = await OfficialWardrobeLibrary.FetchPageAsync(charId, "mount", null, groupId, 0, 24);
            // The result is dropped if the panel was freed, the character was switched during the
            // request, or no items came back.
            if (!IsInstanceValid(this) || capturedSwitchSeq != _switchCharSeq || page?.Items == null) return;
            var variants = page.Items.Where(c => !c.IsDisabled).ToArray();
            // The cache keeps only enabled variants and is overwritten for this group on each
            // fetch.
            _mountGroupVariantsCache[groupId] = variants;
            MergeItemsIntoIndex(variants);
            // 为新条目套用已缓存的图标。
            if (_library != null) OfficialComponentRuntime.TryApplyCachedIcons(_library);
            // 仅当用户仍停留在该 group 上时刷新（避免覆盖其它分组的 variants）
            if (_selection.TryGetValue("mount", out var curMount)
                && _itemsById.TryGetValue(curMount, out var curItem)
                && string.Equals(curItem.GroupId, groupId, StringComparison.Ordinal))
            {
                // The check above compares the group of the mount selected now, not the one that
                // started the fetch.
                _variantItems = variants;
                if (Visible) RebuildDyeCandidates();
            }
        }
        catch (Exception e)
        {
            // Failures are only logged at debug level; the single-item placeholder list stays in
            // place.
            GameLog.D("[OfficialMall] LoadMountGroupVariantsAsync group=" + groupId + ": " + e.Message);
        }
    }

    // 换装：记录提示部位并开始试穿。
    private void Wear(OfficialWardrobeLibrary.Item item)
    {
        if (item == null || item.IsDisabled) return;
        // MaybeShowWeaponMountHint reads and clears this slot later to pick a pairing hint.
        _pendingHintSlot = item.Slot;
        // An empty remove slot marks this as putting an item on, not taking one off.
        StartWear(item, removeSlot: "");
    }

    private void StartWear(OfficialWardrobeLibrary.Item item, string removeSlot)
    {
        // The returned preview token is not needed here; only the cancellation and version bump
        // are.
        CancelPendingPreview();
        var token = CancelPendingWear();
        // before refers to the live _selection dictionary, not a copy, so ApplyOptimisticWear's
        // edits show up in it.
        var before = _selection;
        // This copy is the state before the change and is passed to ApplyOptimisticWear as its
        // before snapshot.
        var selected = new Dictionary<string, string>(before, StringComparer.Ordinal);
        // 先本地写入选择并重渲，再提交服务端。
        ApplyOptimisticWear(item, removeSlot, selected);
        // Copied from the live dictionary after the optimistic edit, so it holds the optimistic
        // state.
        var returned = new Dictionary<string, string>(before, StringComparer.Ordinal);
        RenderGrid();
        // WearCoreAsync receives the pre-change copy as before, the optimistic copy as
        // afterOptimistic and the live _selection as selected, which it checks by reference to
        // spot a replaced dictionary.
        _pendingWear = WearCoreAsync(item, removeSlot, selected, returned, before, token);
    }

    /// <summary>取部位遮罩：优先取条目 AvtMask 的低 4 位，否则按槽位回退
    /// （upper=1、lower=2、head=4、special=8、suit=1|2）。</summary>
    private int ResolveGarmentPartMask(string slot, string itemId)
    {
        // A known item's own mask wins; only its low 4 bits, the four garment part bits, are kept.
        if (!string.IsNullOrEmpty(itemId) && itemId != "0"
            && _itemsById.TryGetValue(itemId, out var it))
            return it.AvtMask & 0x0F;
        // Fallback by slot name: a suit covers upper and lower, giving 1 | 2 = 3; unknown slots
        // give 0.
        return slot switch
        {
            "upper" => 1,
            "lower" => 2,
            "head" => 4,
            "special" => 8,
            "suit" => 1 | 2,
            _ => 0,
        };
    }

    /// <summary>仅剥除部位发生变化的服饰染色条目（按部位遮罩匹配「n:」前缀），未变部位保留。</summary>
    private void PruneChangedGarmentColor(IReadOnlyDictionary<string, string> before)
    {
        // Nothing to prune when no garment dye is stored.
        var garmentCsl = _selection.GetValueOrDefault("garment_color", "0");
        if (string.IsNullOrWhiteSpace(garmentCsl) || garmentCsl == "0") return;

        // The union of the parts held by the old and the new item in every changed slot.
        int maskChanged = 0;
        foreach (var garmentSlot in GarmentDyeSlots)
        {
            var beforeId = before.GetValueOrDefault(garmentSlot, "0");
            // Empty ids are treated as "0" so that an empty id and "0" do not count as a change.
            if (string.IsNullOrEmpty(beforeId)) beforeId = "0";
            var afterId = _selection.GetValueOrDefault(garmentSlot, "0");
            if (string.IsNullOrEmpty(afterId)) afterId = "0";
            if (beforeId == afterId) continue; // 未变部位：保留其染色

            // 旧条目所占部位
            if (beforeId != "0")
                maskChanged |= ResolveGarmentPartMask(garmentSlot, beforeId);
            // 新条目所占部位
            if (afterId != "0")
                maskChanged |= ResolveGarmentPartMask(garmentSlot, afterId);
        }
        if (maskChanged == 0) return;

        var kept = new List<string>();
        // Example: with maskChanged = 1 and a stored value "1:x|3:y", the "1:" entry is dropped
        // and "3:y" is kept.
        foreach (var entry in garmentCsl.Split('|'))
        {
            if (string.IsNullOrEmpty(entry) || entry == "0") continue;
            bool colored = false;
            for (int p = 0; p < 4; p++)
            {
                if ((maskChanged & (1 << p)) == 0) continue;
                // Bit p matches the prefix p + 1, so bit 0 (upper) matches "1:" and bit 3
                // (special) matches "4:".
                if (entry.StartsWith((p + 1) + ":", StringComparison.Ordinal)) { colored = true; break; }
            }
            if (!colored) kept.Add(entry);
        }
        // When every entry is removed the key is set to "0", not deleted.
        _selection["garment_color"] = kept.Count > 0 ? string.Join('|', kept) : "0";
    }

    /// <summary>换装前先在本地写入选择：卸下或替换部位，清空遮罩冲突的部位，并清理相关染色与附属项。</summary>
    private void ApplyOptimisticWear(OfficialWardrobeLibrary.Item item, string removeSlot,
        IReadOnlyDictionary<string, string> before)
    {
        // A null item means unequip removeSlot rather than wear something.
        if (item == null)
        {
            // 卸载：清空该部位
            _selection[removeSlot] = "0";
            // 附属项随本部位一并摘下
            _selection.Remove("dunhuang_" + removeSlot);
            // Pruning runs after the slot is cleared, so the diff against before sees the removal.
            PruneChangedGarmentColor(before);
            if (removeSlot == "weapon")
            {
                _selection.Remove("weapon_color");
                _selection.Remove("weapon_style");
            }
            else if (removeSlot == "mount")
            {
                // Taking the mount off also empties its variant list and resets every mount dye
                // key that is present.
                _variantItems = Array.Empty<OfficialWardrobeLibrary.Item>();
                foreach (var k in MountDyeKeys)
                    if (_selection.ContainsKey(k)) _selection[k] = "0";
            }
            return;
        }

        // ToArray iterates a snapshot, since the loop writes into _selection.
        foreach (var kv in _selection.ToArray())
        {
            if (kv.Key == item.Slot)
            {
                _selection[kv.Key] = "0";
                continue;
            }
            _itemsById.TryGetValue(kv.Value, out var occupied);
            // Only keys that hold an item of their own slot are checked, so dye and attachment
            // keys are untouched. Example: a suit with mask 3 clears a worn upper (mask 1) and
            // lower (mask 2).
            if (occupied?.Slot == kv.Key && (occupied.AvtMask & item.AvtMask) != 0)
                _selection[kv.Key] = "0";
        }
        if (item.Slot == "mount"
            && before.GetValueOrDefault("mount", "0") != item.Id)
        {
            foreach (var k in MountDyeKeys)
                if (_selection.ContainsKey(k)) _selection[k] = "0";
        }
        // The slot is written before pruning so PruneChangedGarmentColor sees the new item.
        _selection[item.Slot] = item.Id;
        PruneChangedGarmentColor(before);
        // Weapon dye and style belong to a specific weapon and are dropped only when the weapon id
        // actually changes.
        if (item.Slot == "weapon"
            && before.GetValueOrDefault("weapon", "0") != item.Id)
        {
            _selection.Remove("weapon_color");
            _selection.Remove("weapon_style");
        }
        // 部位变更时清掉该部位的附属项
        foreach (var slot in new[] { "head", "suit", "upper", "lower", "special" })
            if (_selection.GetValueOrDefault(slot, "0") != before.GetValueOrDefault(slot, "0"))
                _selection.Remove("dunhuang_" + slot);
    }

    private async Task WearAsync(OfficialWardrobeLibrary.Item item, string removeSlot,
        Task previousWear, Dictionary<string, string> selected)
    {
        // Waits for the earlier wear; only cancellation is swallowed, other exceptions propagate.
        if (previousWear != null)
        {
            try { await previousWear; }
            catch (OperationCanceledException) { /* 更晚点击已取消旧任务 */ }
        }
        // Gives up if the panel is gone or _selection has been replaced by another dictionary.
        if (!IsInstanceValid(this) || !ReferenceEquals(_selection, selected)) return;

        var token = CancelPendingWear();
        var before = new Dictionary<string, string>(selected, StringComparer.Ordinal);
        // Here selected is the live dictionary, so before is a true pre-change copy; unlike
        // StartWear, the preview is not cancelled.
        ApplyOptimisticWear(item, removeSlot, before);
        var returned = new Dictionary<string, string>(selected, StringComparer.Ordinal);
        RenderGrid();
        await WearCoreAsync(item, removeSlot, before, returned, selected, token);
    }

    /// <summary>提交换装并合并服务端回执；过期或已取消的结果丢弃，失败时回退并提示。</summary>
    private async Task WearCoreAsync(OfficialWardrobeLibrary.Item item, string removeSlot,
        Dictionary<string, string> before, Dictionary<string, string> afterOptimistic,
        Dictionary<string, string> selected, CancellationToken token)
    {
        // The character switch counter and wearer are captured so a reply arriving after either
        // changes is dropped.
        var capturedSwitchSeq = _switchCharSeq;
        var capturedWearerId = _wearerId;

        // Checked again after each await, since cancellation, a replaced dictionary or a character
        // switch can happen during the request.
        bool IsStillCurrent() => IsInstanceValid(this)
            && !token.IsCancellationRequested
            && ReferenceEquals(_selection, selected)
            && capturedSwitchSeq == _switchCharSeq
            && capturedWearerId == _wearerId;

        if (!IsStillCurrent()) return;
        // An unequip is not sent here; the optimistic state stands and only the appearance is
        // refreshed.
        if (item == null)
        {
            RefreshAppearance();
            return;
        }
        try
        {
            // The server receives the pre-change selection plus the chosen id and returns its own
            // resulting selection.
            var returned = await OfficialComponentRuntime.ChangeSelectionAsync(_library.Data.Character, before,
                item.Id, true, token);
            if (!IsStillCurrent()) return;

            // Snapshot used below to decide whether the merge changed anything visible.
            var current = new Dictionary<string, string>(_selection, StringComparer.Ordinal);
            // Changes are measured against the optimistic copy, so keys the server left as
            // predicted stay untouched.
            ApplySelectionChanges(_selection, afterOptimistic, returned);
            // 部位变更时清掉该部位的附属项
            foreach (var slot in new[] { "head", "suit", "upper", "lower", "special" })
                if (returned.GetValueOrDefault(slot, "0") != before.GetValueOrDefault(slot, "0")
                    || _selection.GetValueOrDefault(slot, "0") != before.GetValueOrDefault(slot, "0"))
                    _selection.Remove("dunhuang_" + slot);
            // Weapon and mount dyes are cleared against the original before, covering changes the
            // server made beyond the optimistic guess.
            if (before.GetValueOrDefault("weapon", "0") != _selection.GetValueOrDefault("weapon", "0"))
            {
                _selection.Remove("weapon_color");
                _selection.Remove("weapon_style");
            }
            if (before.GetValueOrDefault("mount", "0") != _selection.GetValueOrDefault("mount", "0"))
            {
                foreach (var k in MountDyeKeys)
                    if (_selection.ContainsKey(k)) _selection[k] = "0";
            }
            // The grid is redrawn only when the merge actually changed _selection; the appearance
            // is always refreshed.
            if (!SelectionsEqual(current, _selection)) RenderGrid();
            RefreshAppearance();
        }
        catch (OperationCanceledException) { /* 已被更晚的换装取消：旧结果静默丢弃 */ }
        catch (Exception e)
        {
            // A stale request fails silently for the user, but the error is still logged below.
            if (IsStillCurrent())
            {
                // 失败：回退到上次确认的选择并提示
                if (_lastGoodSelection != null && _lastGoodSelection.Count > 0)
                {
                    // Rollback happens only when a non-empty confirmed selection exists; otherwise
                    // the optimistic state is kept.
                    RestoreSelectionInPlace(_lastGoodSelection);
                    RenderGrid();
                }
                if (Visible && ToastManager.Instance != null)
                    ToastManager.Instance.ShowToast("霓裳宝阁", "换装失败：" + e.Message, 2.0f, 0.4f, true);
            }
            GameLog.E("[OfficialMall] wear_failed " + e);
        }
    }

    // ---------------- 武器 / 祥瑞搭配提示 ----------------
    private void MaybeShowWeaponMountHint()
    {
        // The slot is cleared before any check, so each wear shows at most one hint.
        var slot = _pendingHintSlot;
        _pendingHintSlot = null;
        if (string.IsNullOrEmpty(slot) || !IsInstanceValid(this) || !Visible) return;
        var mountId = _selection.GetValueOrDefault("mount", "0");
        // War-ride weapon worn: hint that it needs a mount, or that the current mount is a leisure
        // one.
        if (slot == "war_weapon"
            && _selection.GetValueOrDefault("war_weapon", "0") != "0")
        {
            if (mountId == "0")
                ToastManager.Instance?.ShowToast("霓裳宝阁", "战骑武器需骑乘「战骑」祥瑞（如八部天龙马、深渊魔躯等）方可展示", 2.0f, 0.4f, true);
            else if (!_isWarRide)
                ToastManager.Instance?.ShowToast("霓裳宝阁", "当前祥瑞为休闲祥瑞，战骑武器仅在骑乘「战骑」祥瑞时展示", 2.0f, 0.4f, true);
        }
        else if (slot == "mount" && mountId != "0" && !_isWarRide)
        {
            if (_selection.GetValueOrDefault("war_weapon", "0") != "0"
                || _selection.GetValueOrDefault("weapon", "0") != "0"
                || _selection.GetValueOrDefault("base_weapon", "0") != "0")
                ToastManager.Instance?.ShowToast("霓裳宝阁", "当前祥瑞为休闲祥瑞，按官服规则骑乘时收起武器（切换战骑或战斗中正常展示武器）", 2.0f, 0.4f, true);
        }
        else if (slot == "weapon"
            && _selection.GetValueOrDefault("weapon", "0") != "0"
            && mountId != "0" && !_isWarRide)
            ToastManager.Instance?.ShowToast("霓裳宝阁", "当前骑乘休闲祥瑞时收起武器；卸下祥瑞、切换战骑或进入战斗即可展示该武器外观", 2.0f, 0.4f, true);
    }

    /// <summary>把回执相对乐观选择的变更合入当前选择，区分写入值与删除值；用户已再次改动的键保留。</summary>
    private static void ApplySelectionChanges(Dictionary<string, string> current,
        IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> returned)
    {
        // Keys missing on either side read as null. Example: optimistic upper "5", reply "7",
        // current "5" gives "7"; if the user has since picked "9", the "9" is kept.
        foreach (var key in before.Keys.Union(returned.Keys))
        {
            var beforeValue = before.GetValueOrDefault(key);
            var returnedValue = returned.GetValueOrDefault(key);
            if (beforeValue == returnedValue) continue;
            // A key present in the optimistic copy but missing from the reply is removed from
            // current.
            if (current.GetValueOrDefault(key) != beforeValue) continue; // 用户继续选择：保留更新点击
            if (returned.ContainsKey(key)) current[key] = returnedValue;
            else current.Remove(key);
        }
    }
}
