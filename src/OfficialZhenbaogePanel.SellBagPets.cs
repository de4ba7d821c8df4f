/*
 * Drives the sell tab of the market panel, where the player chooses a bag item or a pet to list
 * and sees a preview of the listing form. RefreshSellTabData repaints the bag grid from local
 * inventory right away, then starts the server loads without awaiting them.
 * RefreshSellCatalogAsync stores the catalog and its per-slot and per-pet rule maps, which the
 * listability checks and hint texts read later. The selected bag slot and the selected pet are
 * kept mutually exclusive, so UpdateSellFormPreview shows one of three states: item, pet or
 * nothing selected. Most render methods end by calling UpdateSellFormPreview so the form keeps up
 * with the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

public partial class OfficialZhenbaogePanel : DataBoundPanel
{
    private void RefreshSellTabData()
    {
        // Syncs the tab control and host visibility first, so the right host is shown before any
        // render or load finishes.
        _setSellSubTab?.Invoke((int)_sellSubTab);
        if (_sellBagHost is not null)
            _sellBagHost.Visible = _sellSubTab == SellSubTab.Bag;
        if (_sellPetHost is not null)
            _sellPetHost.Visible = _sellSubTab == SellSubTab.Pet;
        RenderSellBagGrid();
        // These tasks are discarded, not awaited, so they finish in any order; each one re-renders
        // its own part when its response arrives.
        _ = RefreshSellCatalogAsync();
        _ = LoadSellPetsAsync();
        _ = RefreshMyListingsAsync();
    }

    private async Task RefreshSellCatalogAsync()
    {
        // Each call takes a new sequence number. A response whose number is no longer the latest
        // is dropped, so an older, slower reply cannot overwrite a newer catalog.
        int seq = ++_sellCatalogSeq;
        var data = await MarketClient.GetSellCatalogAsync(MarketClient.LeaderId());
        // A failed or null reply keeps the previous catalog and rules as they were, and nothing is
        // re-rendered.
        if (seq != _sellCatalogSeq || !IsVisibleInTree() || data is null || !data.Success)
            return;

        _sellCatalog = data;
        // The rule maps are rebuilt from scratch on every reply. If a key repeats, the later rule
        // wins, and slots or pets with no rule count as not listable.
        _slotRules.Clear();
        if (data.SlotRules is not null)
        {
            foreach (var r in data.SlotRules)
                _slotRules[(r.PageIndex, r.SlotIndex)] = r;
        }

        _petRules.Clear();
        if (data.PetRules is not null)
        {
            foreach (var r in data.PetRules)
                _petRules[r.PetId] = r;
        }

        // The hints, grid, pet list and form all read the rule maps, so they are refreshed only
        // after both maps are filled.
        UpdateSellRuleHint();
        UpdateSellQuotaText();
        RenderSellBagGrid();
        RenderSellPetsList();
        UpdateSellFormPreview();
    }

    /// <summary>
    /// Blocks listing only when a catalog has arrived and says the level check failed; before the
    /// first catalog nothing is blocked here. Returns true with a reason to show, or false with an
    /// empty reason.
    /// </summary>
    private bool IsListingBlockedByPartyLevel(out string reason)
    {
        if (_sellCatalog is not null && !_sellCatalog.CanListByLevel)
        {
            // A gate of zero or less falls back to 30. For example, MinPartyAvgLevel 0 and
            // PartyAvgLevel 27.46 give a message with 30 and 27.5, used only when the server sent
            // no reason text.
            int gate = _sellCatalog.MinPartyAvgLevel > 0 ? _sellCatalog.MinPartyAvgLevel : 30;
            reason = !string.IsNullOrEmpty(_sellCatalog.LevelGateReason)
                ? _sellCatalog.LevelGateReason
                : $"队伍平均等级需达到 {gate} 级方可上架（当前均级 {_sellCatalog.PartyAvgLevel:F1}）";
            return true;
        }

        reason = "";
        return false;
    }

    private long CurrentCoinMaxPrice()
    {
        if (_sellCatalog is null) return 0;
        // Only coin value 1 selects the Xianyu limits; any other value selects the silver limits.
        return _sellCoin == 1 ? _sellCatalog.XianyuMaxPrice : _sellCatalog.SilverMaxPrice;
    }

    private long CurrentCoinMinPrice()
    {
        // Without a catalog the minimum is 1 while the maximum is 0, so callers should not treat
        // this pair as a usable range before the catalog loads.
        if (_sellCatalog is null) return 1;
        return _sellCoin == 1 ? _sellCatalog.XianyuMinPrice : _sellCatalog.SilverMinPrice;
    }

    private void UpdateSellRuleHint()
    {
        if (_sellRuleHintLabel is null) return;
        if (_sellCatalog is null)
        {
            _sellRuleHintLabel.SetContent("限价与上架时长等待服务端同步");
            return;
        }

        string gateReason;
        // When the level gate blocks listing, its reason replaces the price hint completely.
        if (IsListingBlockedByPartyLevel(out gateReason))
        {
            _sellRuleHintLabel.SetContent(OfficialSkinPresets.WrapColor(0xFF0000, gateReason));
            return;
        }

        long min = CurrentCoinMinPrice();
        long max = CurrentCoinMaxPrice();
        int days = _sellCoin == 1 ? _sellCatalog.XianyuDurationDays : _sellCatalog.SilverDurationDays;
        // Values of one hundred million or more are shown in 亿 with at most one decimal:
        // 250,000,000 becomes 2.5亿. Smaller values get group separators, so 99,999,999 is shown in
        // full.
        string maxText = max >= 100_000_000 ? $"{max / 100_000_000.0:0.#}亿" : max.ToString("N0");
        _sellRuleHintLabel.SetContent($"限价 {min:N0}~{maxText} · 上架 {days} 天 · 均级 {_sellCatalog.PartyAvgLevel:F1}");
    }

    private void SwitchSellSubTab(SellSubTab subTab)
    {
        // Selecting the tab that is already active does nothing, which avoids a needless re-render
        // or pet reload.
        if (_sellSubTab == subTab)
            return;

        _sellSubTab = subTab;
        _setSellSubTab?.Invoke((int)_sellSubTab);
        if (_sellBagHost is not null)
            _sellBagHost.Visible = _sellSubTab == SellSubTab.Bag;
        if (_sellPetHost is not null)
            _sellPetHost.Visible = _sellSubTab == SellSubTab.Pet;
        // Only the tab being shown is refreshed. The pet tab reloads from the server each time,
        // while the bag tab repaints from local inventory.
        if (_sellSubTab == SellSubTab.Bag)
            RenderSellBagGrid();
        else
            _ = LoadSellPetsAsync();
    }

    private void SelectSellBagPage(int pageIdx)
    {
        // Out-of-range page indexes are clamped to the first or last page instead of being
        // rejected.
        _sellBagPage = Math.Clamp(pageIdx, 0, BagTotalPages - 1);
        RenderSellBagGrid();
    }

    /// <summary>
    /// Slots whose ItemId is zero or less count as empty and give null, the same as slots that are
    /// missing.
    /// </summary>
    private InventorySlotDto? FindBagSlot(int pageIndex, int slotIndex)
        => ClientStore.Instance?.Inventory?.FirstOrDefault(s =>
            s.PageIndex == pageIndex && s.SlotIndex == slotIndex && s.ItemId > 0);

    /// <summary>
    /// Client-side checks run first (quest item, bound, locked), so their reasons win over the
    /// server rule. After them the slot needs a rule keyed by page and slot that is marked
    /// Listable.
    /// </summary>
    private bool IsBagSlotListable(InventorySlotDto slot, ItemData tpl, out string blockReason)
    {
        if (tpl.IsQuestItem)
        {
            blockReason = "任务关键信物，不可上架交易";
            return false;
        }
        if (slot.Bound)
        {
            blockReason = "已绑定道具不可上架";
            return false;
        }
        if (slot.Locked)
        {
            blockReason = "已锁定道具无法上架，请先在背包解锁";
            return false;
        }

        if (!_slotRules.TryGetValue((slot.PageIndex, slot.SlotIndex), out var rule))
        {
            // The same missing rule gives a "still querying" message before the catalog arrives
            // and a "not on the whitelist" message after it.
            blockReason = _sellCatalog is null ? "正在向服务器查询可上架权限" : "该道具不在珍宝阁可上架白名单内";
            return false;
        }

        if (!rule.Listable)
        {
            blockReason = string.IsNullOrEmpty(rule.Reason) ? "该道具不在珍宝阁可上架白名单内" : rule.Reason;
            return false;
        }

        blockReason = "";
        return true;
    }

    private void RenderSellBagGrid()
    {
        // The page indicator is 1-based, while _sellBagPage is 0-based.
        _setSellBagPage?.Invoke(_sellBagPage + 1);

        var slotsInPage = new List<InventorySlotDto>();
        int listableCount = 0;
        // The button's position in _bagSlots is used as the slot index on the current page, so the
        // grid has as many cells as there are slot buttons.
        for (int i = 0; i < _bagSlots.Count; i++)
        {
            var slotBtn = _bagSlots[i];
            var slotInfo = FindBagSlot(_sellBagPage, i);
            if (slotInfo is null)
            {
                // 空格子
                ItemCellRenderer.PaintOfficialSlot(slotBtn, new ItemCellInfo(
                    false, "", "", "", "", "", "",
                    _sellBagPage, i, false, 0, false,
                    ItemInstanceTooltip.Source.Template, "", null, null, 0,
                    null, null, false, null, 0u, false, null, 0u, 0L,
                    null, null, false, 0, null, false, null, false, false), false);
                continue;
            }

            slotsInPage.Add(slotInfo);
            ItemData tplData = default;
            bool foundTpl = GameData.Instance is not null && GameData.Instance.TryGetItemById(slotInfo.ItemId, out tplData);
            // Without a template the item is never listable. The cell is still drawn with a
            // fallback name and a disabled look.
            bool listable = foundTpl && IsBagSlotListable(slotInfo, tplData, out string reason);
            if (listable) listableCount++;
            string itemName = foundTpl && !string.IsNullOrEmpty(tplData.Name) ? tplData.Name : $"道具#{slotInfo.ItemId}";
            string instanceDisplay = ResolveSlotDisplayName(slotInfo, tplData, itemName);
            // Selection is matched by page and slot index, not by object reference, so the
            // highlight survives a refresh of the inventory list.
            bool isSelected = _selectedBagSlot is not null && _selectedBagSlot.PageIndex == slotInfo.PageIndex && _selectedBagSlot.SlotIndex == slotInfo.SlotIndex;

            ItemCellRenderer.PaintOfficialSlot(slotBtn, new ItemCellInfo(
                true,
                itemName,
                foundTpl ? tplData.Desc ?? "" : "",
                slotInfo.ItemCount > 1 ? slotInfo.ItemCount.ToString() : null,
                null, null, null,
                slotInfo.PageIndex,
                slotInfo.SlotIndex,
                !listable,
                isSelected ? 1 : 0,
                false,
                ItemInstanceTooltip.Source.Template,
                "", null, null, 0,
                slotInfo.InstanceData,
                instanceDisplay,
                slotInfo.Locked,
                null, 0u, false, null, 0u,
                slotInfo.Uid,
                null, null,
                foundTpl && tplData.IsQuestItem,
                slotInfo.ItemId,
                null, false, null,
                slotInfo.Bound,
                false
            ), true);
        }

        if (_sellBagEmptyHint is not null)
        {
            // The counts cover only the current page: filled slots and those that pass
            // IsBagSlotListable.
            _sellBagEmptyHint.SetContent($"第 {_sellBagPage + 1} 页: 共有 {slotsInPage.Count} 件物品 · 可上架 {listableCount} 件\n支持单件或拆分堆叠数量定价上架");
        }
    }

    private void OnSellBagSlotClicked(int slotIdx)
    {
        var slot = FindBagSlot(_sellBagPage, slotIdx);
        if (slot is null) return;

        ItemData tplData = default;
        if (GameData.Instance is null || !GameData.Instance.TryGetItemById(slot.ItemId, out tplData))
        {
            ToastManager.Instance?.ShowToast("提示", "未找到道具模板数据", 2f);
            return;
        }

        // An item that is not listable shows a toast with the block reason and leaves the current
        // selection unchanged.
        if (!IsBagSlotListable(slot, tplData, out string reason))
        {
            ToastManager.Instance?.ShowToast("不可上架", reason, 2f);
            return;
        }

        _selectedBagSlot = slot;
        // Choosing an item clears any pet selection, so the preview never holds both.
        _selectedSellPet = null;
        RenderSellBagGrid();
        UpdateSellFormPreview();
    }

    private async Task LoadSellPetsAsync()
    {
        long leaderId = MarketClient.LeaderId();
        // Without a valid leader id no request is made, and the list is cleared.
        if (leaderId <= 0)
        {
            _sellPets = new List<PetListItemDto>();
            RenderSellPetsList();
            return;
        }

        var resp = await MarketClient.ListLeaderPetsAsync();
        // Unlike the catalog load there is no sequence check, so only the panel's visibility
        // decides whether this reply is applied.
        if (!IsVisibleInTree())
            return;

        // A failed reply empties the list, so it is never left holding stale pets.
        _sellPets = resp is not null && resp.Success ? resp.Pets : new List<PetListItemDto>();
        if (_selectedSellPet is not null)
            _selectedSellPet = _sellPets.FirstOrDefault(p => p.Id == _selectedSellPet.Id);
        RenderSellPetsList();
        UpdateSellFormPreview();
    }

    private bool IsPetListable(PetListItemDto pet, out string reason)
    {
        // A pet that is active for a character, or whose equipment JSON holds anything other than
        // an empty object, is blocked before the server rule is checked.
        if (pet.ActiveByCharacterId.HasValue && pet.ActiveByCharacterId.Value > 0)
        {
            reason = "参战中";
            return false;
        }
        if (!string.IsNullOrEmpty(pet.EquipSlotsJson) && pet.EquipSlotsJson.Trim() != "{}")
        {
            reason = "已穿装备";
            return false;
        }

        if (!_petRules.TryGetValue(pet.Id, out var rule))
        {
            reason = _sellCatalog is null ? "正在查询上架权限" : "不可交易类型";
            return false;
        }

        if (!rule.Listable)
        {
            reason = string.IsNullOrEmpty(rule.Reason) ? "不可交易类型" : rule.Reason;
            return false;
        }

        reason = "";
        return true;
    }

    private void RenderSellPetsList()
    {
        if (_sellPetScroll?.ContentRoot is null)
            return;

        ClearScrollChildren(_sellPetScroll);
        var root = _sellPetScroll.ContentRoot;

        // The name filter is case-insensitive. With no keyword the unfiltered list itself is used.
        var filtered = string.IsNullOrEmpty(_keyword)
            ? _sellPets
            : _sellPets.Where(p => p.Name.Contains(_keyword, StringComparison.OrdinalIgnoreCase)).ToList();

        if (filtered.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(root, "SellPetEmpty", 6, 80, 242, 28, "暂无可上架的随身召唤兽", fontSize: 16, alignMode: 1, singleLine: true, colorRgb: 0xF5EED8);
            _sellPetScroll.VirtualItemCount = 0;
            _sellPetScroll.VirtualRowCaptions = Array.Empty<string>();
            // The empty state gives a fixed content height of 120 so the scroll area still has
            // room for the message label.
            _sellPetScroll.PrecomputedContentHeight = 120f;
            _sellPetScroll.SyncStaticChildrenVisibility();
            _sellPetScroll.RefreshScrollMetrics();
            return;
        }

        // Each row is 70 high and rows are 74 apart. For example, three pets give a content height
        // of 2 + 3 × 74 = 224.
        float currentY = 2f;
        for (int i = 0; i < filtered.Count; i++)
        {
            var pet = filtered[i];
            bool ok = IsPetListable(pet, out string blockReason);
            bool selected = _selectedSellPet?.Id == pet.Id;

            var rowCard = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(root, $"SellPetRow_{i}", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            rowCard.FramePaths = OfficialSkinPresets.Frames(selected ? CardSelectedSpec : "res://client/assets/官服原始/f8c2a7656a94db7f7ec48a9929780fa665161ec8756f45461c5561146387abd2.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000D0:1328");
            rowCard.StretchFlag = 3;
            rowCard.PatchMargins = selected ? CardSelPatch : OfficialSkinPresets.LightSilverSlotBarPatch;
            rowCard.MouseFilter = Control.MouseFilterEnum.Stop;
            OfficialSkinPresets.ApplyBox(rowCard, 2, currentY, 250, 70);

            // The handler captures this render's pet and listability, so a click acts on the state
            // at the time the list was drawn, until the next render.
            rowCard.GuiInput += (ev) =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    rowCard.AcceptEvent();
                    if (!ok)
                    {
                        ToastManager.Instance?.ShowToast("不可上架", "该召唤兽当前不可上架: " + blockReason, 2f);
                        return;
                    }
                    // Choosing a pet clears the bag selection, which is the opposite of
                    // OnSellBagSlotClicked.
                    _selectedSellPet = pet;
                    _selectedBagSlot = null;
                    RenderSellPetsList();
                    UpdateSellFormPreview();
                }
            };

            // Logo背景
            var logoButton = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(rowCard, "HeadBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            logoButton.FramePaths = OfficialSkinPresets.Frames(HeadBgSpec);
            logoButton.StretchFlag = 3;
            logoButton.PatchMargins = new Vector4I(10, 10, 10, 10);
            logoButton.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(logoButton, 8, 13, 44, 44);

            // Logo
            var logo = ClassicPanelTemplate.TexRect();
            logo.Name = "Avatar";
            logo.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            logo.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            logo.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(logo, 10, 15, 40, 40);
            string model = string.IsNullOrEmpty(pet.Model) ? pet.Name ?? "" : pet.Model;
            logo.Texture = ResolvePetAvatarTexture(model, 40, pet);
            rowCard.AddChild(logo);

            // 左侧标题
            OfficialModalHelper.CreateRichLabel(rowCard, "Name", 58, 10, 136, 24,
                TruncateTextToWidth($"{pet.Name} ({pet.Level}级)", 136, fontSize: 16), fontSize: 16, singleLine: true, colorRgb: 0x121423);
            // 左侧次级文字
            string detail = blockReason == "不可交易类型" ? "不可交易" : blockReason;
            string subLine = ok
                ? $"{pet.Skills?.Count ?? 0}技能 · 成长{pet.Growth:F2}"
                : $"[不可上架: {detail}]";
            OfficialModalHelper.CreateRichLabel(rowCard, "Sub", 58, TreeParentH, 136, 24,
                TruncateTextToWidth(subLine, 136, fontSize: 16), fontSize: 16, singleLine: true, colorRgb: ok ? 0x5C3A1E : 0xFF0000);

            var btnQuickSelect = OfficialModalHelper.CreatePresetButton(rowCard, "BtnDetail", "详情", 198, 22, 44, 26, () =>
            {
                OpenPetDetailPreview(pet);
            }, false);
            OfficialSkinPresets.StylePresetButton(btnQuickSelect, "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916", OfficialSkinPresets.BlueSquareButtonPatch);

            currentY += 74f;
        }

        _sellPetScroll.VirtualItemCount = 0;
        _sellPetScroll.VirtualRowCaptions = Array.Empty<string>();
        // The scroll height is set to at least 1, even though at least one row is always drawn
        // here.
        _sellPetScroll.PrecomputedContentHeight = Math.Max(1f, currentY);
        _sellPetScroll.SyncStaticChildrenVisibility();
        _sellPetScroll.RefreshScrollMetrics();
    }

    /// <summary>
    /// Changing the coin refreshes only the coin tab, the limit hint and the fee preview. The
    /// selection and the form stay as they are.
    /// </summary>
    private void SetSellCoin(int coin)
    {
        _sellCoin = coin;
        UpdateSellCoinButtonsVisual();
        UpdateSellRuleHint();
        UpdateSellFeePreview();
    }

    private void UpdateSellCoinButtonsVisual()
    {
        _setSellCoinTab?.Invoke(_sellCoin);
    }

    /// <summary>
    /// Does nothing for a null button. Otherwise it swaps skin, patch and selected state together,
    /// so the look and the state always agree.
    /// </summary>
    private static void StyleToggleButton(OfficialButton btn, bool selected)
    {
        if (btn == null) return;
        OfficialSkinPresets.StylePresetButton(
            btn,
            selected
                ? "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228"
                : "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040",
            selected ? OfficialSkinPresets.GoldButtonPatch : OfficialSkinPresets.BlueSecondaryButtonPatch,
            selected);
        btn.SetSelectedState(selected);
    }

    private void UpdateSellFormPreview()
    {
        // All three preview nodes must exist; before they are built this method does nothing, not
        // even the quota and fee refresh at the end.
        if (_previewItemSlot is null || _previewPetBg is null || _previewPetAvatar is null)
            return;

        bool hasSelection = _selectedBagSlot is not null;
        bool hasPetSelection = _selectedSellPet is not null;

        // The item cell stays visible whenever no pet is selected, which also covers the empty
        // state drawn below.
        _previewItemSlot.Visible = !hasPetSelection;
        _previewPetBg.Visible = hasPetSelection;
        _previewPetAvatar.Visible = hasPetSelection;

        if (hasSelection && _selectedBagSlot is not null)
        {
            ItemData tplData = default;
            bool foundTpl = GameData.Instance is not null && GameData.Instance.TryGetItemById(_selectedBagSlot.ItemId, out tplData);
            string itemName = foundTpl && !string.IsNullOrEmpty(tplData.Name) ? tplData.Name : $"道具#{_selectedBagSlot.ItemId}";
            string instanceDisplay = ResolveSlotDisplayName(_selectedBagSlot, tplData, itemName);

            ItemCellRenderer.PaintOfficialSlot(_previewItemSlot, new ItemCellInfo(
                true,
                itemName,
                foundTpl ? tplData.Desc ?? "" : "",
                _selectedBagSlot.ItemCount > 1 ? _selectedBagSlot.ItemCount.ToString() : null,
                null, null, null,
                _selectedBagSlot.PageIndex,
                _selectedBagSlot.SlotIndex,
                false,
                0,
                false,
                ItemInstanceTooltip.Source.Template,
                "", null, null, 0,
                _selectedBagSlot.InstanceData,
                instanceDisplay,
                _selectedBagSlot.Locked,
                null, 0u, false, null, 0u,
                _selectedBagSlot.Uid,
                null, null,
                foundTpl && tplData.IsQuestItem,
                _selectedBagSlot.ItemId,
                null, false, null,
                _selectedBagSlot.Bound,
                false
            ), true);

            _sellSelectedTitle?.SetContent(TruncateTextToWidth(instanceDisplay, 230f));
            bool listable = foundTpl && IsBagSlotListable(_selectedBagSlot, tplData, out string blockReason);
            // The quantity can be split if the template is stackable or the slot holds more than
            // one. Examples: count 5 gives 5, while a stackable item with count 1 gives 1 and is
            // treated as one whole piece.
            int available = (foundTpl && tplData.Stackable) || _selectedBagSlot.ItemCount > 1
                ? Math.Max(1, _selectedBagSlot.ItemCount)
                : 1;
            _sellSelectedMeta?.SetContent(available > 1 ? $"背包库存: {available} 件（可拆分数量）" : "整件上架（不可拆分）");
            _sellPriceLabel?.SetContent(available > 1 ? "单价:" : "售价:");

            if (_sellQtyLabel is not null) _sellQtyLabel.Visible = true;
            if (_sellQtyStepper is not null)
            {
                _sellQtyStepper.Visible = available > 1;
                _sellQtyStepper.SetRange(1, available, 1, available);
            }
            if (_sellQtyHint is not null)
            {
                if (available > 1)
                {
                    // With the stepper shown, the hint sits to its right. Otherwise the hint is
                    // widened to fill the stepper's space.
                    OfficialSkinPresets.ApplyBox(_sellQtyHint, 244, 102, 202, 24);
                    _sellQtyHint.SetContent($"最多可上架 {available} 件");
                }
                else
                {
                    OfficialSkinPresets.ApplyBox(_sellQtyHint, 64, 102, 382, 24);
                    _sellQtyHint.SetContent("1（整件不可拆分）");
                }
            }

            bool blockedByLevel = IsListingBlockedByPartyLevel(out string levelReason);
            // The button is disabled while a submit is in progress or the level gate blocks
            // listing.
            _btnSubmitList?.SetDisabledState(_sellSubmitting || blockedByLevel);
            _btnSubmitList?.SetCaption(blockedByLevel ? "均级不足30" : (_sellSubmitting ? "上架中..." : "立即上架"));
        }
        else if (hasPetSelection && _selectedSellPet is not null)
        {
            string model = string.IsNullOrEmpty(_selectedSellPet.Model) ? _selectedSellPet.Name ?? "" : _selectedSellPet.Model;
            _previewPetAvatar.Texture = ResolvePetAvatarTexture(model, 50, _selectedSellPet);

            _sellSelectedTitle?.SetContent(TruncateTextToWidth($"{_selectedSellPet.Name} ({_selectedSellPet.Level}级)", 230f));
            _sellSelectedMeta?.SetContent(TruncateTextToWidth($"{_selectedSellPet.Skills?.Count ?? 0}技能 · 成长{_selectedSellPet.Growth:F2}", 370f));
            _sellPriceLabel?.SetContent("售价:");

            if (_sellQtyLabel is not null) _sellQtyLabel.Visible = true;
            if (_sellQtyStepper is not null)
            {
                _sellQtyStepper.Visible = false;
                // Pets are always listed one at a time, so the stepper is hidden and pinned to 1.
                _sellQtyStepper.SetRange(1, 1, 1, 1);
            }
            if (_sellQtyHint is not null)
            {
                OfficialSkinPresets.ApplyBox(_sellQtyHint, 64, 102, 382, 24);
                _sellQtyHint.SetContent("1（整只不可拆分）");
            }

            bool blockedByLevel = IsListingBlockedByPartyLevel(out string levelReason);
            _btnSubmitList?.SetDisabledState(_sellSubmitting || blockedByLevel);
            _btnSubmitList?.SetCaption(blockedByLevel ? "均级不足30" : (_sellSubmitting ? "上架中..." : "立即上架"));
        }
        else
        {
            // Clears the preview cell with an empty slot, the same way RenderSellBagGrid draws
            // empty slots.
            ItemCellRenderer.PaintOfficialSlot(_previewItemSlot, new ItemCellInfo(
                false, "", "", "", "", "", "",
                0, 0, false, 0, false,
                ItemInstanceTooltip.Source.Template, "", null, null, 0,
                null, null, false, null, 0u, false, null, 0u, 0L,
                null, null, false, 0, null, false, null, false, false
            ), false);

            bool blockedByLevel = IsListingBlockedByPartyLevel(out string levelReason);
            _sellSelectedTitle?.SetContent(blockedByLevel ? "暂不可上架（队伍均级不足 30 级）" : "请从左侧选择要上架的商品");
            _sellSelectedMeta?.SetContent(blockedByLevel ? OfficialSkinPresets.WrapColor(0xFF0000, levelReason) : "支持白名单装备、消耗品、材料与召唤兽");
            _sellPriceLabel?.SetContent("单价:");

            if (_sellQtyLabel is not null) _sellQtyLabel.Visible = true;
            if (_sellQtyStepper is not null) _sellQtyStepper.Visible = false;
            if (_sellQtyHint is not null) OfficialSkinPresets.ApplyBox(_sellQtyHint, 64, 102, 382, 24);
            _sellQtyHint?.SetContent(blockedByLevel ? "需队伍平均等级达到 30 级" : "请先选择左侧道具或召唤兽");

            // With nothing selected the submit button is always disabled, whatever the level gate
            // says.
            _btnSubmitList?.SetDisabledState(true);
            _btnSubmitList?.SetCaption(blockedByLevel ? "均级不足30" : "立即上架");
        }

        // Quota and fee are refreshed in all three states so they match the current selection and
        // coin.
        UpdateSellQuotaText();
        UpdateSellFeePreview();
    }
}
