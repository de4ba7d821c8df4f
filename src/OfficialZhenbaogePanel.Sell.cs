/*
 * Runs the consignment (sell) page of the market panel. It checks the unit price and quantity
 * entered for a selected bag item or pet, asks the server for a fee preview after a short
 * debounce, and submits the listing. A sequence counter (_feePreviewSeq) and a cancellation source
 * make sure that only the latest preview request updates the four fee labels. Replies to older
 * requests are dropped. The player's own listings are gathered by paging through the item and pet
 * categories and keeping entries flagged IsMine, guarded by a second counter, and are then drawn
 * as cards in a scroll list. Static helpers format names, levels, summaries, prices and pet
 * avatars for those cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 珍宝阁「寄售」子页：上架道具/召唤兽、费率预览。
/// </summary>
public partial class OfficialZhenbaogePanel
{

    // ---------------- 输入格式化 ----------------

    /// <summary>更新寄售位占用文本（"道具位: X/Y"等）。</summary>
    private void UpdateSellQuotaText()
    {
        if (_sellQuotaLabel == null) return;
        // Pet mode applies when a pet is selected, or when no bag slot is selected and the pet
        // sub-tab is active. A selected bag slot therefore overrides the sub-tab.
        bool petSub = _selectedSellPet != null || (_selectedBagSlot == null && _sellSubTab == SellSubTab.Pet);
        int used = petSub ? _myPetListings.Count : _myItemListings.Count;
        // With no catalog the cap is 0, and the text falls back to the "--" form. For example, 3
        // item listings with no catalog show "道具位: 3/--".
        int cap = _sellCatalog == null ? 0 : (petSub ? _sellCatalog.PetListingCap : _sellCatalog.ItemListingCap);
        string label = petSub ? "召唤兽位" : "道具位";
        _sellQuotaLabel.SetContent(cap > 0 ? $"{label}: {used}/{cap}" : $"{label}: {used}/--");
    }

    /// <summary>按售价数值着色输入框文字（源游戏 colorMoneyPrice 规则）。</summary>
    private void SyncSellPriceInputColor()
    {
        if (_sellPriceInput == null) return;
        string text = _sellPriceInput.GetText() ?? "";
        long price;
        // Empty, non-numeric, zero or negative text gets the fixed fallback color. Positive prices
        // get the tiered money color.
        int color = long.TryParse(text.Trim(), out price) && price > 0
            ? OfficialSkinPresets.ResolveMoneyColorRgb(price, false)
            : 0xF5D6D8;
        // Returns early when the color is unchanged, because rewriting the value below would
        // disturb the caret while the user types.
        if (_sellPriceInput.ColorRgb == color) return;
        LineEdit le = _sellPriceInput.SingleLineEditor;
        // The caret column is saved before SetValue rewrites the text. It is then restored,
        // clamped to the text length.
        int caret = le != null ? le.CaretColumn : text.Length;
        _sellPriceInput.SetValue(text);
        _sellPriceInput.ColorRgb = color;
        if (le != null && GodotObject.IsInstanceValid(le))
            le.CaretColumn = Math.Clamp(caret, 0, text.Length);
    }

    /// <summary>上架数量：数量框可见时取其值，否则取背包选中格的 ItemCount；未选格为 1。</summary>
    private int ResolveSelectedSellQty()
    {
        // 批量模式下用 stepper 的值；单条模式下用背包格的 ItemCount
        if (_sellQtyStepper != null && _sellQtyStepper.Visible) return (int)Math.Max(1L, _sellQtyStepper.Value);
        // An ItemCount of 0 or less is raised to 1, so the quantity never drops below one.
        return _selectedBagSlot != null ? Math.Max(1, _selectedBagSlot.ItemCount) : 1;
    }

    /// <summary>取消在途预览请求 + 清掉旧预览结果（防止展示已失效行）。</summary>
    private void CancelFeePreview()
    {
        // Cancelling before disposing lets a pending Task.Delay in
        // RequestSellFeePreviewDebouncedAsync see the cancellation. Clearing _feePreviewResp stops
        // the submit check from using an outdated affordability result.
        _feePreviewCts?.Cancel();
        _feePreviewCts?.Dispose();
        _feePreviewCts = null;
        _feePreviewResp = null;
    }

    // ---------------- 费率预览（实时） ----------------

    /// <summary>
    /// 触发费率预览。前置依赖不全时展示字面；齐全时：
    ///  1. 展示查询中占位文本；
    ///  2. 取消上一个请求，新起 220ms 防抖任务、解析服务端 MarketFeePreview，与 <see cref="_feePreviewSeq"/> 对账后刷新。
    /// </summary>
    private void UpdateSellFeePreview()
    {
        // Runs first so the price color follows the input, even when the preview stops at one of
        // the early returns below.
        SyncSellPriceInputColor();
        CancelFeePreview();
        if (_sellFeeTotalLabel == null) return;

        // With nothing selected, no request is made and the labels show placeholder guidance.
        if (_selectedBagSlot == null && _selectedSellPet == null)
        {
            _sellFeeTotalLabel.SetContent("总价: 输入单价后向服务端查询费用");
            _sellFeeListingLabel?.SetContent("上架手续费: 等待选择并报价后由服务端计算");
            _sellFeeTaxLabel?.SetContent("成交税率: 成交结算时按服务端费率计算");
            _sellFeeNetLabel?.SetContent("预计实得: —");
            return;
        }

        // Uses the same parse rule as submit. Inputs such as "abc", "0" or "-5" show this message
        // without a server call.
        if (!long.TryParse(_sellPriceInput?.GetText()?.Trim() ?? "", out long unitPrice) || unitPrice <= 0)
        {
            _sellFeeTotalLabel.SetContent("总价: 请输入大于 0 的整数单价");
            _sellFeeListingLabel?.SetContent("上架手续费: —");
            _sellFeeTaxLabel?.SetContent("成交税: —");
            _sellFeeNetLabel?.SetContent("预计实得: —");
            return;
        }

        // A cap of zero or less is treated as no limit.
        long maxCap = CurrentCoinMaxPrice();
        if (maxCap > 0 && unitPrice > maxCap)
        {
            string capStr = OfficialSkinPresets.FormatXyqCurrency(maxCap, true, false, false);
            _sellFeeTotalLabel.SetContent(OfficialSkinPresets.WrapColor(0xFF0000, $"单价超出上限（最高 {capStr}）"));
            _sellFeeListingLabel?.SetContent("上架手续费: —");
            _sellFeeTaxLabel?.SetContent("成交税: —");
            _sellFeeNetLabel?.SetContent("预计实得: —");
            return;
        }

        int qty = ResolveSelectedSellQty();

        // 防抖 + 在途取消
        long seq = ++_feePreviewSeq;
        // Each trigger takes a fresh sequence number and its own cancellation source. The previous
        // source was already cancelled by CancelFeePreview above, so at most one debounce timer is
        // live.
        System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        _feePreviewCts = cts;
        _sellFeeTotalLabel.SetContent("总价: 费用预览计算中...");
        _sellFeeListingLabel?.SetContent("上架手续费: 向服务端查询中...");
        _sellFeeTaxLabel?.SetContent("成交税: 向服务端查询中...");
        _sellFeeNetLabel?.SetContent("预计实得: ...");
        // Fire-and-forget. Coin, price and quantity are captured now, but the selection is read
        // again after the debounce.
        _ = RequestSellFeePreviewDebouncedAsync(_sellCoin, unitPrice, qty, seq, cts.Token);
    }

    /// <summary>
    /// Waits out the debounce, then queues the rest onto the main thread, sends the preview
    /// request, and queues its result back onto the main thread for rendering. Each hop re-checks
    /// the sequence number.
    /// </summary>
    private async System.Threading.Tasks.Task RequestSellFeePreviewDebouncedAsync(int coin, long unitPrice, int qty, long seq, System.Threading.CancellationToken ct)
    {
        // A new trigger within 220 ms cancels the token and this call returns quietly.
        // TaskCanceledException derives from OperationCanceledException, so both catches end the
        // same way.
        try
        {
            // 防抖 220ms；期间若再有新请求触发，cts 被取消 → Task.Delay 抛 OperationCanceledException
            await System.Threading.Tasks.Task.Delay(220, ct).ConfigureAwait(false);
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // 防抖后派发到 UI 线程，检查 seq 仍是同一次触发
        Callable.From(() =>
        {
            // The delay resumes off the main thread (ConfigureAwait(false)), so this block runs
            // through CallDeferred. A newer trigger changes _feePreviewSeq and this one is
            // dropped.
            if (seq != _feePreviewSeq) return;

            string itemKind;
            int itemQty;
            // A bag slot takes precedence over a pet. Pets are always previewed with quantity 1.
            if (_selectedBagSlot != null)
            {
                itemKind = "item";
                itemQty = qty;
            }
            else if (_selectedSellPet != null)
            {
                itemKind = "pet";
                itemQty = 1;
            }
            else
            {
                // The selection was cleared during the debounce. The labels keep the loading text
                // and no request is sent.
                _sellFeeTotalLabel?.SetContent("总价: 费用预览计算中...");
                _sellFeeListingLabel?.SetContent("上架手续费: 向服务端查询中...");
                _sellFeeTaxLabel?.SetContent("成交税: 向服务端查询中...");
                _sellFeeNetLabel?.SetContent("预计实得: ...");
                return;
            }

            // 与服务端口径一致：总价 = unitPrice * 数量
            Task<MarketFeePreviewResponseDto> previewTask = MarketClient.PreviewFeeAsync(coin, unitPrice, Math.Max(1, itemQty), seq);
            _ = previewTask.ContinueWith(task =>
            {
                // A faulted or cancelled task yields null, which renders as "总价: —".
                MarketFeePreviewResponseDto resp = task.IsCompletedSuccessfully ? task.Result : null;
                Callable.From(() =>
                {
                    // Checked again because a newer trigger may have started while the network
                    // call was running.
                    if (seq != _feePreviewSeq) return;

                    // Disposes the finished cancellation source and clears the old response. An
                    // unsuccessful response is stored as null, so it renders as the empty "—"
                    // state rather than a failure message.
                    CancelFeePreview();
                    _feePreviewResp = resp != null && resp.Success ? resp : null;
                    RenderFeePreview();
                }).CallDeferred();
            }, TaskScheduler.Default);
        }).CallDeferred();
    }

    // ---------------- 提交 ----------------

    private async void OnSubmitListingPressed()
    {
        // Validation runs in this order: selection, price parse, price cap, then affordability
        // from the last preview. Each failure shows a toast and stops.
        if (_selectedBagSlot == null && _selectedSellPet == null) { BankFormShell.SetFooterStatus("请先在背包/召唤兽列表中选择一项"); return; }
        if (!long.TryParse(_sellPriceInput?.GetText()?.Trim() ?? "", out long price) || price <= 0)
        { BankFormShell.SetFooterStatus("请输入大于 0 的整数单价"); return; }
        long priceMax = CurrentCoinMaxPrice();
        if (priceMax > 0 && price > priceMax)
        {
            // Caps of 100,000,000 or more are shown divided by 1e8 with two decimals, so
            // 250,000,000 shows as 2.50. Smaller caps use thousands separators.
            string capStr = priceMax >= 100000000L ? $"{priceMax / 1e8:F2}亿** 两" : $"{priceMax:N0} 两";
            BankFormShell.SetFooterStatus($"单价超过上限（{capStr}），请设置较低的售价");
            return;
        }
        // Only a successful preview that reports CanAfford false blocks submission. With no
        // preview at all, the server decides.
        if (_feePreviewResp != null && _feePreviewResp.Success && !_feePreviewResp.CanAfford)
        {
            BankFormShell.SetFooterStatus(_feePreviewResp.Message ?? "上架手续费余额不足");
            return;
        }

        MarketOpResultDto result = null;
        int qty = ResolveSelectedSellQty();
        // Items are listed by bag page and slot index with a quantity of at least 1. Pets are
        // listed by Id with no quantity.
        if (_selectedBagSlot != null)
            result = await MarketClient.ListItemAsync(_selectedBagSlot.PageIndex, _selectedBagSlot.SlotIndex, _sellCoin, price, Math.Max(1, qty));
        else if (_selectedSellPet != null)
            result = await MarketClient.ListPetAsync(_selectedSellPet.Id, _sellCoin, price);

        // A null result is treated as a network failure.
        if (result == null)
        {
            BankFormShell.SetFooterStatus("网络异常, 上架失败");
            return;
        }
        // On failure, the fee preview attached to the server result replaces the current one, so
        // the labels show the server's figures and reason.
        if (!result.Success)
        {
            CancelFeePreview();
            _feePreviewResp = result.FeePreview;
            RenderFeePreview();
        }
        BankFormShell.SetFooterStatus(result.Message ?? "");
        if (!result.Success)
        {
            // 费率不足属前端可改正错误，写明别再点上架
            return;
        }

        // The selection is cleared before the inputs are reset. This lets the UpdateSellFeePreview
        // call inside ApplyCatalogDefaultsToSellInputs show the nothing-selected placeholder.
        _selectedBagSlot = null;
        _selectedSellPet = null;
        _feePreviewResp = null;
        ApplyCatalogDefaultsToSellInputs();
        // 本版「我的挂单」常驻右栏：刷新售卖页（子页签、背包、目录、召唤兽与挂单）。
        RefreshSellTabData();
    }

    /// <summary>上架后复位输入：清空单价、数量回到 1，费用预览回到待报价状态。</summary>
    private void ApplyCatalogDefaultsToSellInputs()
    {
        _sellPriceInput?.SetText("");
        _sellQtyStepper?.SetValue(1, false);
        // Recomputes the labels for the reset inputs and cancels any preview still in flight.
        UpdateSellFeePreview();
    }

    /// <summary>把 _feePreviewResp 写进四行费用标签；无结果时显示占位。</summary>
    private void RenderFeePreview()
    {
        if (_sellFeeTotalLabel == null) return;
        var resp = _feePreviewResp;
        // Three empty states: no response, a failed request, or a price the server marked invalid.
        // Only the invalid-price case shows the reason in the color-wrapped form.
        if (resp == null || !resp.Success || !resp.PriceValid)
        {
            _sellFeeTotalLabel.SetContent(resp == null ? "总价: —"
                : !resp.Success ? $"总价: 预览请求失败（{resp.Reason ?? "网络异常"}）"
                : OfficialSkinPresets.WrapColor(0xFF0000, resp.Reason ?? "单价不合规", "#D"));
            _sellFeeListingLabel?.SetContent("上架手续费: —");
            _sellFeeTaxLabel?.SetContent("成交税: —");
            _sellFeeNetLabel?.SetContent("预计实得: —");
            return;
        }
        // Quantity and unit price are read again from the inputs at render time. Only Total, fees,
        // tax, net and duration come from the response.
        int qty = ResolveSelectedSellQty();
        long unitPrice = long.TryParse(_sellPriceInput?.GetText()?.Trim() ?? "", out long p) ? p : 0;
        // The multiplication prefix appears only when the quantity is above 1 and the price
        // parses. For example, unit 500 and quantity 3 give "500 两 × 3 = " followed by the
        // formatted server total.
        string qtyPrefix = qty > 1 && unitPrice > 0 ? $"{FormatSellAmount(unitPrice, _sellCoin)} × {qty} = " : "";
        _sellFeeTotalLabel.SetContent($"总价: {qtyPrefix}{FormatSellAmount(resp.Total, _sellCoin)}");
        _sellFeeListingLabel?.SetContent($"上架手续费: {FormatSellAmount(resp.ListingFee, _sellCoin)}");
        _sellFeeTaxLabel?.SetContent($"预计成交税: {FormatSellAmount(resp.Tax, _sellCoin)}");
        _sellFeeNetLabel?.SetContent($"预计实得: {FormatSellAmount(resp.SellerNet, _sellCoin)}（{resp.DurationDays}天）");
    }

    /// <summary>上架表单的状态提示（以提示条显示，空文本不提示）。</summary>
    private static class BankFormShell
    {
        public static void SetFooterStatus(string text)
        {
            // Null or empty text is dropped. As a result, SetFooterStatus(result.Message ?? "")
            // shows nothing when the server sends no message.
            if (!string.IsNullOrEmpty(text))
                ToastManager.Instance?.ShowToast("珍宝阁", text, 2f, 0.4f, true);
        }
    }

    // ---------------- 我的上架列表 ----------------

    private async Task RefreshMyListingsAsync()
    {
        // A newer refresh increments _myListingsSeq, and this run then returns before touching any
        // fields.
        int seq = ++_myListingsSeq;

        // 分别从道具/召唤兽分类中筛出自己的挂单
        List<MarketListingDto> items = new List<MarketListingDto>();
        List<MarketListingDto> pets = new List<MarketListingDto>();
        // Category 0 fills the item list and category 1 fills the pet list. They are fetched one
        // after the other, with a staleness check after each.
        await CollectMineFromCategoryAsync(0, items, seq);
        if (seq != _myListingsSeq) return;
        await CollectMineFromCategoryAsync(1, pets, seq);
        if (seq != _myListingsSeq) return;

        // Both lists are replaced together, only after both categories have finished.
        _myItemListings = items;
        _myPetListings = pets;
        UpdateSellQuotaText();
        RenderMyListingsList();
    }

    private async Task CollectMineFromCategoryAsync(int category, List<MarketListingDto> target, int seq)
    {
        MarketSearchFilter filter = MarketSearchFilter.Empty;
        // The first page supplies TotalPages and is also passed to UpdateRulesAndWallet.
        MarketBrowseResponseDto first = await MarketClient.BrowseAsync(category, 0, filter);
        if (seq != _myListingsSeq || first == null || !first.Success) return;
        UpdateRulesAndWallet(first);
        foreach (MarketListingDto l in first.Listings) if (l.IsMine) target.Add(l);
        // With TotalPages 0 or 1, only page 0 is read. Otherwise pages 0 to min(TotalPages,
        // MaxFilterPages) − 1 are read.
        int maxPage = Math.Min(Math.Max(1, first.TotalPages), MaxFilterPages);
        for (int p = 1; p < maxPage; p++)
        {
            MarketBrowseResponseDto next = await MarketClient.BrowseAsync(category, p, filter);
            // A failed page stops paging but keeps the listings already collected. The caller
            // still uses them if its sequence number is current.
            if (seq != _myListingsSeq || next == null || !next.Success) break;
            foreach (MarketListingDto l in next.Listings) if (l.IsMine) target.Add(l);
        }
    }

    private void RenderMyListingsList()
    {
        if (_myListingsScroll?.ContentRoot == null) return;
        ClearScrollChildren(_myListingsScroll);
        // Merged listings are sorted newest first by descending Id and filtered case-insensitively
        // by _keyword.
        Control content = _myListingsScroll.ContentRoot;
        // 新→旧排序（按 Id 降序  不额外依赖服务端字段），过滤本地 keyword
        List<MarketListingDto> merged = _myItemListings.Concat(_myPetListings)
            .OrderByDescending(l => l.Id)
            .Where(l => string.IsNullOrEmpty(_keyword) || l.DisplayName.Contains(_keyword, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The header counts all of the player's listings, before the keyword filter.
        if (_myListingsHeader != null) _myListingsHeader.SetContent($"我的当前挂单 ({_myItemListings.Count + _myPetListings.Count})");
        if (merged.Count == 0)
        {
            OfficialModalHelper.CreateRichLabel(content, "MyListEmpty", 10f, 60f, 390f, 28f, "暂无在售挂单", 16, 1, true, 0xF5D6D8, 1);
            // This list uses static children rather than virtual rows, so the item count is zero
            // and the content height is set explicitly.
            _myListingsScroll.VirtualItemCount = 0;
            _myListingsScroll.VirtualRowCaptions = Array.Empty<string>();
            _myListingsScroll.PrecomputedContentHeight = 120f;
            _myListingsScroll.SyncStaticChildrenVisibility();
            _myListingsScroll.RefreshScrollMetrics();
            return;
        }
        // Each card takes 96 px after a 2 px top margin. Three listings give a content height of 2
        // + 3 × 96 = 290.
        const float cardH = 96f;
        float y = 2f;
        for (int i = 0; i < merged.Count; i++)
        {
            BuildBrowseCard(content, merged[i], i, 2f, y, MyListingCardW, true);
            y += cardH;
        }
        _myListingsScroll.VirtualItemCount = 0;
        _myListingsScroll.VirtualRowCaptions = Array.Empty<string>();
        _myListingsScroll.PrecomputedContentHeight = Math.Max(1f, y);
        _myListingsScroll.SyncStaticChildrenVisibility();
        _myListingsScroll.RefreshScrollMetrics();
    }

    private void SetSubpageIgnore(params string[] paths)
    {
        if (_subpage == null) return;
        foreach (string p in paths)
        {
            // The path "." stands for the subpage itself. Paths that are not found are skipped.
            Control c = p == "." ? _subpage : _subpage.GetNodeOrNull<Control>(p);
            if (c != null) c.MouseFilter = Control.MouseFilterEnum.Ignore;
        }
    }

    private void HideSubpageNodes(params string[] paths)
    {
        if (_subpage == null) return;
        foreach (string p in paths)
        {
            CanvasItem n = _subpage.GetNodeOrNull<CanvasItem>(p);
            if (n != null) n.Visible = false;
        }
    }

    /// <summary>
    /// Returns null when the subpage or the button is missing. Each call attaches another Activated
    /// handler.
    /// </summary>
    private OfficialButton BindSubButton(string path, Action onActivated, string captionOverride = null)
    {
        if (_subpage == null) return null;
        OfficialButton b = _subpage.GetNodeOrNull<OfficialButton>(path);
        if (b == null) return null;
        if (!string.IsNullOrEmpty(captionOverride)) b.SetCaption(captionOverride);
        b.Activated += () => onActivated();
        return b;
    }

    private static void NudgeScroll(OfficialScrollList list, float delta)
    {
        if (list == null) return;
        // The offset is clamped at 0 from below. The upper bound is left to ScrollToOffset.
        list.ScrollToOffset(Math.Max(0f, list.ScrollOffset + delta));
    }

    private static void ClearScrollChildren(OfficialScrollList list)
    {
        Control content = list?.ContentRoot;
        if (content == null) return;
        foreach (Node child in content.GetChildren())
        {
            // RemoveChild detaches each child from the tree at once. QueueFree then deletes it at
            // the end of the frame, so the rebuilt cards never sit beside the old ones.
            content.RemoveChild(child);
            child.QueueFree();
        }
    }

    private static string ResolveTemplateName(int itemId, string fallback)
    {
        // Falls back when the id is 0 or less, GameData is absent, the id is unknown, or the
        // template name is empty.
        if (itemId > 0 && GameData.Instance != null && GameData.Instance.TryGetItemById(itemId, out Lordemex.SharedLogic.Character.Data.ItemData tpl) && !string.IsNullOrEmpty(tpl.Name))
            return tpl.Name;
        return fallback;
    }

    private static string ResolveSlotDisplayName(Lordemex.SharedLogic.Network.Dto.Save.InventorySlotDto slot, Lordemex.SharedLogic.Character.Data.ItemData tpl, string tplName)
    {
        // Name priority: a non-empty "Name" string in the instance JSON, then ShownName, then
        // DisplayName, then the template name passed in.
        if (slot.InstanceData is System.Text.Json.JsonElement inst
            && inst.ValueKind == System.Text.Json.JsonValueKind.Object
            && inst.TryGetProperty("Name", out System.Text.Json.JsonElement n)
            && n.ValueKind == System.Text.Json.JsonValueKind.String
            && !string.IsNullOrEmpty(n.GetString()))
            return n.GetString();
        if (!string.IsNullOrEmpty(tpl.ShownName)) return tpl.ShownName;
        if (!string.IsNullOrEmpty(tpl.DisplayName)) return tpl.DisplayName;
        return tplName;
    }

    private static int ResolveItemLevel(Lordemex.SharedLogic.Character.Data.ItemData tpl)
    {
        // LevelLimit may be a JSON number or a numeric string, so "80" gives 80. Anything else
        // gives 0.
        if (tpl.LevelLimit.ValueKind == System.Text.Json.JsonValueKind.Number && tpl.LevelLimit.TryGetInt32(out int n)) return n;
        if (tpl.LevelLimit.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(tpl.LevelLimit.GetString(), out int n2)) return n2;
        return 0;
    }

    private static int? ResolveItemGrade(Lordemex.SharedLogic.Character.Data.ItemData tpl)
    {
        // Same parsing as the level, but returns null when absent, so callers can tell "no grade"
        // apart from grade 0.
        if (tpl.Grade.ValueKind == System.Text.Json.JsonValueKind.Number && tpl.Grade.TryGetInt32(out int n)) return n;
        if (tpl.Grade.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(tpl.Grade.GetString(), out int n2)) return n2;
        return null;
    }

    /// <summary>InstanceData 内的"随机附加效果"列表（词条等）。</summary>
    private static IEnumerable<string> ExtractInstanceEffects(System.Text.Json.JsonElement? inst)
    {
        // Returns null rather than an empty list when there are no usable entries. Entries that
        // are not strings, or are empty, are skipped.
        if (inst == null || inst.Value.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        List<string> outList = new List<string>();
        if (inst.Value.TryGetProperty("Effects", out System.Text.Json.JsonElement eff) && eff.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement x in eff.EnumerateArray())
                if (x.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(x.GetString())) outList.Add(x.GetString());
        }
        return outList.Count > 0 ? outList : null;
    }

    /// <summary>折叠卡片第二行摘要：等级 + 前两项属性/词条。</summary>
    private static string BuildCardHighlightSummary(MarketListingDto l)
    {
        // A mutated pet of level 45 with 4 skills and growth 1.2 gives "变异·45级 · 4技 · 成长1.20". The
        // mutated tag wins over 炼妖.
        if (l.Category == 1 && l.PetDetail != null)
        {
            PetListItemDto pd = l.PetDetail;
            string sem = pd.IsMutated ? "变异·" : pd.IsLianYao ? "炼妖·" : "";
            return $"{sem}{pd.Level}级 · {(pd.Skills?.Count ?? 0)}技 · 成长{pd.Growth:F2}";
        }
        // A pet listing without detail shows only its level, with negative levels shown as 0.
        if (l.Category == 1 && l.PetDetail == null) return $"{Math.Max(0, l.Level)}级召唤兽";

        int level = ResolveListingLevel(l);
        string lvPart = level <= 0 ? "" : $"{level}级 ";
        System.Text.Json.JsonElement? inst = ItemInstanceTooltip.ParseInstJson(l.InstanceData);
        if (inst is { ValueKind: System.Text.Json.JsonValueKind.Object })
        {
            // Only an explicit JSON false for "已鉴定" marks the item unidentified. A missing key
            // falls through to the attributes.
            if (inst.Value.TryGetProperty("已鉴定", out System.Text.Json.JsonElement identOk) && identOk.ValueKind == System.Text.Json.JsonValueKind.False)
                return lvPart + "未鉴定装备";
            // Attributes are collected in a fixed order, followed by at most one special skill and
            // one effect. Only the first two are shown, so Damage 120, Hit 0 and Defense 35 give
            // "伤+120 防+35".
            List<string> mats = new List<string>(3);
            AppendAttrShort(inst.Value, "Damage", "伤", mats);
            AppendAttrShort(inst.Value, "Hit", "命", mats);
            AppendAttrShort(inst.Value, "Defense", "防", mats);
            AppendAttrShort(inst.Value, "LingPower", "灵", mats);
            AppendAttrShort(inst.Value, "Hp", "血", mats);
            AppendAttrShort(inst.Value, "Speed", "速", mats);
            // 特技/词条
            if (inst.Value.TryGetProperty("SpecialSkills", out System.Text.Json.JsonElement ss) && ss.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (System.Text.Json.JsonElement e in ss.EnumerateArray())
                    if (e.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(e.GetString()))
                    { mats.Add(e.GetString()); break; }
            if (inst.Value.TryGetProperty("Effects", out System.Text.Json.JsonElement eff) && eff.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (System.Text.Json.JsonElement e in eff.EnumerateArray())
                    if (e.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(e.GetString()))
                    { mats.Add(e.GetString()); break; }
            if (mats.Count > 0) return lvPart + string.Join(" ", mats.Take(2));
        }
        // ItemKind 0 and 1 have their own labels. Any other value uses the general material label.
        string kindTag = l.ItemKind == 0 ? "装备" : l.ItemKind == 1 ? "消耗品" : "材料道具";
        return lvPart.Length == 0 ? kindTag : lvPart + kindTag;
    }

    private static void AppendAttrShort(System.Text.Json.JsonElement obj, string prop, string label, List<string> target)
    {
        if (!obj.TryGetProperty(prop, out System.Text.Json.JsonElement v)) return;
        if (v.ValueKind != System.Text.Json.JsonValueKind.Number) return;
        int n = v.GetInt32();
        // Zero-valued attributes are left out, as are missing or non-numeric ones.
        if (n != 0) target.Add($"{label}+{n}");
    }

    /// <summary>像素宽度约束下的字符末尾收尾。</summary>
    private static string TruncateTextToWidth(string text, float maxWidthPx, int fontSize = 16)
    {
        // Empty text, or a width of 8 px or less, returns the text unchanged, and null becomes "".
        if (string.IsNullOrEmpty(text) || maxWidthPx <= 8f) return text ?? "";
        Font font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (font == null) return text;
        // Text that already fits is returned as is, without an ellipsis.
        if (font.GetStringSize(text, HorizontalAlignment.Left, width: -1f, fontSize: fontSize).X <= maxWidthPx) return text;
        float ellipsisW = font.GetStringSize("…", HorizontalAlignment.Left, width: -1f, fontSize: fontSize).X;
        float target = Math.Max(0f, maxWidthPx - ellipsisW);
        // Characters are dropped from the end one at a time until the prefix fits the width minus
        // the ellipsis. At least one character is kept, even if it is still too wide.
        int end = text.Length;
        while (end > 1 && font.GetStringSize(text.Substring(0, end), HorizontalAlignment.Left, width: -1f, fontSize: fontSize).X > target) end--;
        return text.Substring(0, end) + "…";
    }

    /// <summary>卡片售价文本（避免溢出）。</summary>
    private static string FormatListingCardPrice(MarketListingDto listing, float maxWidthPx)
    {
        string plain = listing.Price.ToString("N0", CultureInfo.InvariantCulture);
        Font font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        // The 亿 form is used only when the plain digits overflow the width and the price is at
        // least 1e8. For example, 1,234,567,890 becomes "12.35亿".
        if (font != null && font.GetStringSize(plain, HorizontalAlignment.Left, width: -1f, fontSize: 16).X > maxWidthPx && listing.Price >= 100_000_000L)
        {
            double y = listing.Price / 100_000_000.0;
            return OfficialSkinPresets.WrapColor(OfficialSkinPresets.ResolveMoneyColorRgb(listing.Price, true), $"{y:F2}亿");
        }
        // Otherwise the standard currency formatter is used, even if its output overflows.
        return OfficialSkinPresets.FormatXyqCurrency(listing.Price, true, true, true);
    }

    private static string FormatSellAmount(long amt, int coin)
    {
        string core = OfficialSkinPresets.FormatXyqCurrency(amt, useThousandsSeparator: true, tieredColor: true, lightSlotBackground: false);
        // Coin 1 is labeled 仙玉, and every other coin value is labeled 两.
        return coin == 1 ? core + " 仙玉" : core + " 两";
    }

    private static Texture2D ResolvePetAvatarTexture(string model, int pixelSize, PetListItemDto petDetail)
    {
        // A blank model yields no texture.
        if (string.IsNullOrWhiteSpace(model)) return null;
        // Without pet detail, the loader gets neutral defaults: not mutated or advanced, an empty
        // auth code, color index -1, and zero theme and shape ids.
        bool mut = petDetail?.IsMutated ?? false;
        bool adv = petDetail?.IsAdvanced ?? false;
        string auth = petDetail?.AuthCode ?? "";
        int vArm = petDetail?.VariantColorIndex ?? -1;
        int themeId = petDetail?.MengyingThemeId ?? 0;
        int childShape = petDetail?.ChildJinyiShapeId ?? 0;
        // Fallback chain: the full pet avatar, then a shape id from the model view (raw name or
        // "pet_codex:"-prefixed), then a shape resolved by the loader, and finally the unit
        // avatar.
        ImageTexture sub = OfficialAvatarLoader.LoadPetAvatar(model, pixelSize, false, mut, auth, vArm, themeId, childShape, adv);
        if (sub != null) return sub;

        if ((BaseModelHd.TryGetView(model, out ModelEntityViewDto mv) || BaseModelHd.TryGetView("pet_codex:" + model, out mv))
            && mv.ShapeId > 0)
        {
            ImageTexture byShape = OfficialAvatarLoader.LoadSummonAvatarByShape(mv.ShapeId, pixelSize);
            if (byShape != null) return byShape;
        }

        if (OfficialAvatarLoader.TryResolveShape(model, adv, out int s) && s > 0)
        {
            ImageTexture byShape = OfficialAvatarLoader.LoadSummonAvatarByShape(s, pixelSize);
            if (byShape != null) return byShape;
        }
        return OfficialAvatarLoader.LoadUnitAvatar(model);
    }
}
