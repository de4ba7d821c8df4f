/*
 * Fetches marketplace listings for the active category leaf, then turns them into a two-column
 * grid of cards with a pager below. RefreshBrowseAsync chooses between two modes. In one it pulls
 * every server page up to MaxFilterPages, then filters, sorts and slices them on the client. In
 * the other it fetches only the server pages that overlap the current client page. Both modes
 * write _visibleListings, _totalPages, _totalMatchingCount and _currentPage, which
 * RenderBrowseCards, UpdatePagerUi and UpdateBrowseStatusText then read in that order. Pager
 * buttons, buying and retrieving all re-enter RefreshBrowseAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN;
using DORSAREN.Autoload;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Character.Data;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;


public partial class OfficialZhenbaogePanel : DataBoundPanel
{
	// ================================================================== 数据拉取

	private async Task RefreshBrowseAsync(bool resetPage)
	{
		if (resetPage)
		{
			_currentPage = 0;
		}

		// Each call takes a new sequence number. After every await, a call whose number is no
		// longer current returns without touching panel state, so a slow older request cannot
		// overwrite the results of a newer one.
		int seq = ++_browseSeq;
		var meta = ActiveLeafMeta();
		var filter = new MarketSearchFilter
		{
			NameLike = _keyword,
			ItemKind = meta.ItemKind,
			CoinFilter = _coinFilter,
		};

		if (_browseStatusLabel != null)
		{
			_browseStatusLabel.SetContent("正在拉取珍宝阁商品...");
		}

		bool needFullFilter = NeedsClientSubFilterOrSort();
		var collected = new List<MarketListingDto>();
		int serverTotalPages = 1;
		bool truncated = false;

		var first = await MarketClient.BrowseAsync(meta.Category, 0, filter);
		if (seq != _browseSeq)
		{
			return;
		}
		// Only a failed first page clears the list. A failure on a later page just stops the loop
		// and keeps what was already collected.
		if (first == null || !first.Success)
		{
			_visibleListings = new List<MarketListingDto>();
			_totalPages = 1;
			_totalMatchingCount = 0;
			RenderBrowseCards();
			UpdatePagerUi();
			if (_browseStatusLabel != null)
			{
				_browseStatusLabel.SetContent(first?.Reason ?? "拉取失败，请检查网络连接");
			}
			return;
		}

		// The first successful response also carries wallet balances, which are pushed into the
		// client store before any listings are processed.
		UpdateRulesAndWallet(first);
		serverTotalPages = Math.Max(1, first.TotalPages);

		// Client mode runs whenever client-side filtering or sorting is needed, or when all server
		// pages fit under the cap. Otherwise the server's own paging is trusted.
		if (needFullFilter || serverTotalPages <= MaxFilterPages)
		{
			// 拉齐服务端全部页（或至上限）后本地筛/排/分页。
			collected.AddRange(first.Listings);
			int capPages = Math.Min(serverTotalPages, MaxFilterPages);
			for (int p = 1; p < capPages; p++)
			{
				var resp = await MarketClient.BrowseAsync(meta.Category, p, filter);
				if (seq != _browseSeq)
				{
					return;
				}
				if (resp == null || !resp.Success)
				{
					break;
				}
				collected.AddRange(resp.Listings);
			}
			// Truncation is flagged only when the server reports more pages than were allowed to
			// be fetched.
			truncated = serverTotalPages > MaxFilterPages;

			var filtered = collected.Where(l => MatchesClientFilter(l, meta));
			filtered = ApplyClientSort(filtered);
			var all = filtered.ToList();
			_totalMatchingCount = all.Count;
			// The page count is computed from the filtered list, not from the server. For example,
			// 17 matches with a client page size of 8 gives ceil(2.125) = 3 pages.
			_totalPages = Math.Max(1, (int)Math.Ceiling(all.Count / (double)ClientPageSize));
			// The page is clamped after the count changes, because a stale _currentPage may point
			// past the end of a smaller result set.
			if (_currentPage >= _totalPages)
			{
				_currentPage = _totalPages - 1;
			}
			if (_currentPage < 0)
			{
				_currentPage = 0;
			}
			var pageSlice = all
				.Skip(_currentPage * ClientPageSize)
				.Take(ClientPageSize)
				.ToList();
			_visibleListings = pageSlice;
			_truncatedByMaxFetch = truncated;
		}
		else
		{
			// 💡 纯净模式：服务端已按满筛选与排序并分页。
			int capPages = serverTotalPages * ServerPageSize;
			_totalPages = Math.Max(1, (int)Math.Ceiling(capPages / (double)ClientPageSize));
			if (_currentPage >= _totalPages)
			{
				_currentPage = _totalPages - 1;
			}
			if (_currentPage < 0)
			{
				_currentPage = 0;
			}
			int fetchStart = _currentPage * ClientPageSize;
			int fetchEnd = fetchStart + ClientPageSize - 1;
			// This maps the client page onto server pages. For example, with server page size 20
			// and client page size 8, client page 3 covers items 24..31, both in server page 1,
			// starting at offset 4.
			int spStart = fetchStart / ServerPageSize;
			int spEnd = Math.Min(serverTotalPages - 1, fetchEnd / ServerPageSize);

			var windowItems = new List<MarketListingDto>();
			int offsetInStart = fetchStart % ServerPageSize;
			for (int sp = spStart; sp <= spEnd; sp++)
			{
				MarketBrowseResponseDto resp;
				// Server page 0 was already fetched as the first response, so it is reused rather
				// than requested again.
				if (sp == 0)
				{
					resp = first;
				}
				else
				{
					resp = await MarketClient.BrowseAsync(meta.Category, sp, filter);
				}
				if (seq != _browseSeq)
				{
					return;
				}
				if (resp == null || !resp.Success)
				{
					break;
				}
				windowItems.AddRange(resp.Listings);
			}

			var pageSlice = windowItems
				.Skip(offsetInStart)
				.Take(ClientPageSize)
				.ToList();
			_visibleListings = pageSlice;
			// In this mode the match count shown is the same page-based estimate used for
			// _totalPages.
			_totalMatchingCount = capPages;
			_truncatedByMaxFetch = false;
		}

		RenderBrowseCards();
		UpdatePagerUi();
		UpdateBrowseStatusText();
	}

	private void UpdateRulesAndWallet(MarketBrowseResponseDto resp)
	{
		// Only silver and xianyu come from the browse response; the other wallet fields are left
		// to SyncWalletIfChanged.
		SyncWalletIfChanged(resp.Silver, resp.Xianyu);
	}

	private static void SyncWalletIfChanged(long silver, long xianyu)
	{
		// When both balances already match the stored wallet, nothing is applied. Otherwise a full
		// wallet is rebuilt that carries the other fields over from the current wallet, or uses 0
		// when there is none, and stamps the time in UTC.
		var cur = ClientStore.Instance?.Wallet;
		if (cur != null && cur.Silver == silver && cur.Xianyu == xianyu)
		{
			return;
		}
		StateApplier.ApplyWallet(new WalletDto
		{
			Id = cur?.Id ?? 0,
			AccountId = cur?.AccountId ?? 0,
			Silver = silver,
			Xianyu = xianyu,
			Yuanbao = cur?.Yuanbao ?? 0,
			HunYu = cur?.HunYu ?? 0,
			ActivityPoints = cur?.ActivityPoints ?? 0,
			Stamina = cur?.Stamina ?? 0,
			Vitality = cur?.Vitality ?? 0,
			MaxStamina = cur?.MaxStamina ?? 0,
			MaxVitality = cur?.MaxVitality ?? 0,
			Contribution = cur?.Contribution ?? 0,
			LastUpdatedAt = DateTime.UtcNow,
		});
	}

	private bool MatchesClientFilter(MarketListingDto l, TreeNodeMeta meta)
	{
		// A negative _coinFilter means any currency is accepted.
		if (_coinFilter >= 0 && l.Coin != _coinFilter)
		{
			return false;
		}
		// The keyword match is a case-insensitive substring test on the display name.
		if (!string.IsNullOrEmpty(_keyword) &&
			!l.DisplayName.Contains(_keyword, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		if (meta.Category == (int)ListingCategory.Pet)
		{
			if (l.Category != (int)ListingCategory.Pet)
			{
				return false;
			}
			// A pet counts as special when it is mutated or has a non-empty ShenShouRarity. Any
			// other pet leaf accepts both kinds.
			bool special = l.PetDetail != null
				&& (l.PetDetail.IsMutated || !string.IsNullOrEmpty(l.PetDetail.ShenShouRarity));
			bool ok = meta.Leaf switch
			{
				TreeLeafId.PetNormal => !special,
				TreeLeafId.PetSpecial => special,
				_ => true,
			};
			return ok;
		}
		// Every leaf outside the pet branch requires an item listing, so pets never appear under
		// item leaves.
		if (l.Category != (int)ListingCategory.Item)
		{
			return false;
		}
		if (meta.Leaf == TreeLeafId.AllItems)
		{
			return true;
		}
		if (meta.Leaf == TreeLeafId.PropAll)
		{
			return l.ItemKind == (int)ItemKind.Consumable || l.ItemKind == (int)ItemKind.Material;
		}
		if (meta.Leaf == TreeLeafId.PropConsumable)
		{
			return l.ItemKind == (int)ItemKind.Consumable;
		}
		if (meta.Leaf == TreeLeafId.PropMaterial)
		{
			return l.ItemKind == (int)ItemKind.Material;
		}
		// Leaves that reach this point are equipment sub-leaves, so non-equipment items are
		// rejected.
		if (l.ItemKind != (int)ItemKind.Equipment)
		{
			return false;
		}
		if (meta.Leaf == TreeLeafId.EquipAll)
		{
			return true;
		}
		// 装备细分：服务端 ItemKind 仅 "equipment"，需靠模板解析
		if (GameData.Instance != null
			&& GameData.Instance.TryGetItemById(l.ItemId, out ItemData t))
		{
			// Items flagged by isGodEquip count as weapons and never as armour.
			bool isGodEquip = t.SubSubCategory == 26u;
			bool isWeapon = t.Category == 2u && (t.SubCategory == 3u || isGodEquip);
			bool isArmor = t.Category == 2u
				&& !isGodEquip
				&& (t.SubCategory == 1u || t.SubCategory == 2u
					|| t.SubCategory == 4u || t.SubCategory == 5u || t.SubCategory == 6u);
			bool isPetEquip = t.Category == 2u && t.SubCategory >= 7u && t.SubCategory <= 9u;
			bool isAccessory = t.Category == 2u && t.SubCategory >= 10u && t.SubCategory <= 15u;
			bool ok = meta.Leaf switch
			{
				TreeLeafId.EquipWeapon => isWeapon,
				TreeLeafId.EquipArmor => isArmor,
				TreeLeafId.EquipAccessory => isAccessory,
				TreeLeafId.EquipPet => isPetEquip,
				_ => true,
			};
			return ok;
		}
		return true;
	}

	private IEnumerable<MarketListingDto> ApplyClientSort(IEnumerable<MarketListingDto> src)
	{
		// Every sort breaks ties by listing Id, descending. Any other mode keeps the incoming
		// order unchanged.
		return _sortMode switch
		{
			SortMode.LevelDesc => src.OrderByDescending(ResolveListingLevel).ThenByDescending(l => l.Id),
			SortMode.LevelAsc => src.OrderBy(ResolveListingLevel).ThenByDescending(l => l.Id),
			SortMode.PriceAsc => src.OrderBy(l => l.Price).ThenByDescending(l => l.Id),
			SortMode.PriceDesc => src.OrderByDescending(l => l.Price).ThenByDescending(l => l.Id),
			_ => src,
		};
	}

	private static int ResolveListingLevel(MarketListingDto l)
	{
		// The level is taken from the first source that gives one: the listing's own positive
		// Level, then the pet detail's level, then the item template. If none applies, the result
		// is 0.
		if (l.Level > 0)
		{
			return l.Level;
		}
		if (l.Category == (int)ListingCategory.Pet && l.PetDetail != null)
		{
			return l.PetDetail.Level;
		}
		if (l.ItemId > 0 && GameData.Instance != null
			&& GameData.Instance.TryGetItemById(l.ItemId, out ItemData tpl))
		{
			return ResolveItemLevel(tpl);
		}
		return 0;
	}

	private void UpdateBrowseStatusText()
	{
		if (_browseStatusLabel == null)
		{
			return;
		}
		var meta = ActiveLeafMeta();
		// The suffix states the largest number of listings client filtering could have seen,
		// MaxFilterPages times ServerPageSize.
		string trunc = _truncatedByMaxFetch
			? $"（已筛前 {MaxFilterPages * ServerPageSize} 件）"
			: "";
		_browseStatusLabel.SetContent(
			$"分类: {meta.Label} · 共 {_totalMatchingCount} 件{trunc}");
	}

	// ================================================================== 翻页栏 UI

	private void UpdatePagerUi()
	{
		// The page shown to the user is 1-based while _currentPage is 0-based, and the total is
		// shown as at least 1.
		if (_pagerTotalText != null)
		{
			_pagerTotalText.SetContent($"/ {Math.Max(1, _totalPages)}");
		}
		if (_pagerInput != null)
		{
			_pagerInput.SetText((_currentPage + 1).ToString());
		}
		if (_pagerSummaryLabel != null)
		{
			_pagerSummaryLabel.SetContent($"第 {_currentPage + 1}/{Math.Max(1, _totalPages)} 页");
		}
		// _btnPageLast is disabled on the first page and _btnPageNext on the last one.
		_btnPageLast?.SetDisabledState(_currentPage <= 0);
		_btnPageNext?.SetDisabledState(_currentPage + 1 >= _totalPages);
	}

	private void ChangeBrowsePage(int delta)
	{
		// The target page is clamped into [0, _totalPages - 1]. A move that stays on the same page
		// triggers no fetch.
		int next = Math.Clamp(_currentPage + delta, 0, Math.Max(0, _totalPages - 1));
		if (next == _currentPage)
		{
			return;
		}
		_ = _currentPage = next;
		// The refresh is started without being awaited. Overlapping refreshes are resolved by the
		// sequence check inside RefreshBrowseAsync.
		_ = RefreshBrowseAsync(false);
	}

	private void OnJumpPagePressed()
	{
		string t = _pagerInput?.GetText()?.Trim() ?? "";
		// Non-numeric input shows a toast and rewrites the box with the current page.
		if (!int.TryParse(t, out int p))
		{
			ToastManager.Instance?.ShowToast("提示", "请输入有效页码", 2.0f, 0.4f);
			UpdatePagerUi();
			return;
		}
		// Out-of-range numbers are clamped instead of rejected. For example, typing 99 with 5
		// pages jumps to page 5.
		int next = Math.Clamp(p - 1, 0, Math.Max(0, _totalPages - 1));
		if (next != _currentPage)
		{
			_ = _currentPage = next;
			_ = RefreshBrowseAsync(false);
		}
		else
		{
			// When the target equals the current page, the input box is still rewritten, so a
			// clamped or padded entry shows the real page.
			UpdatePagerUi();
		}
	}

	// ================================================================== 珍宝阁浏览界面渲染

	private void RenderBrowseCards()
	{
		// Every render clears and rebuilds all cards. Selecting a card calls this again to swap
		// frame styles.
		if (_browseScroll?.ContentRoot == null)
		{
			return;
		}

		ClearScrollChildren(_browseScroll);
		var host = _browseScroll.ContentRoot;
		int lc = _visibleListings.Count;

		// An empty result shows a single centred message and resets the scroll height to the full
		// list height.
		if (lc == 0)
		{
			OfficialModalHelper.CreateRichLabel(host, "BrowseEmptyLabel", 16f, 90f, 576f, 32f,
				"暂无符合条件的珍宝阁挂单", 16,
				(int)HorizontalAlignment.Center, true, 0x5C3A1E, 1);
			_browseScroll.VirtualItemCount = 0;
			_browseScroll.VirtualRowCaptions = Array.Empty<string>();
			_browseScroll.PrecomputedContentHeight = BrowseListH;
			_browseScroll.SyncStaticChildrenVisibility();
			_browseScroll.RefreshScrollMetrics();
			_browseScroll.ScrollToOffset(0);
			return;
		}

		for (int vi = 0; vi < _visibleListings.Count; vi++)
		{
			var l = _visibleListings[vi];
			// Cards fill two columns, 307 px apart horizontally and 96 px apart vertically, in
			// row-major order.
			int col = vi % 2;
			int row = vi / 2;
			float x = 1f + col * 307f;
			float y = 2f + row * 96f;
			BuildBrowseCard(host, l, vi, x, y);
		}

		// The row count rounds up for an odd card count. For example, 5 cards give 3 rows and a
		// content height of 4 + 3 × 96 = 292.
		int totalRows = (lc + 1) / 2;
		float scrollH = Math.Max(1f, 4f + totalRows * 96f);
		_browseScroll.VirtualItemCount = 0;
		_browseScroll.VirtualRowCaptions = Array.Empty<string>();
		_browseScroll.PrecomputedContentHeight = scrollH;
		_browseScroll.SyncStaticChildrenVisibility();
		_browseScroll.RefreshScrollMetrics();
		_browseScroll.ScrollToOffset(0);
	}

	private void BuildBrowseCard(Control parent, MarketListingDto listing, int idx, float x, float y,
		float cardW = CardW,
		bool isMyListingCard = false)
	{
		// Cards built with isMyListingCard are never selectable and ignore the mouse. Extra width
		// beyond CardW shifts the price, coin and button to the right by rightPad.
		bool isSelected = !isMyListingCard && listing.Id == _selectedListingId;
		float rightPad = Math.Max(0f, cardW - CardW);
		var card = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
			parent, $"BrowseCard_{idx}", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		card.FramePaths = OfficialSkinPresets.Frames(isSelected ? CardSelectedSpec : CardBgSpec);
		card.StretchFlag = 3;
		card.PatchMargins = isSelected ? CardSelPatch : CardPatch;
		card.MouseFilter = isMyListingCard ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
		OfficialSkinPresets.ApplyBox(card, x, y, cardW, 90f);

		if (!isMyListingCard)
		{
			// A left click accepts the event and only re-renders when the selection actually
			// changes.
			card.GuiInput += (InputEvent ev) =>
			{
				if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
				{
					card.AcceptEvent();
					if (_selectedListingId != listing.Id)
					{
						_selectedListingId = listing.Id;
						RenderBrowseCards();
					}
				}
			};
		}

		// 图标/头像
		if (listing.Category == (int)ListingCategory.Pet)
		{
			var headBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
				card, "HeadBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			headBg.FramePaths = OfficialSkinPresets.Frames(HeadBgSpec);
			headBg.StretchFlag = 0;
			headBg.MouseFilter = MouseFilterEnum.Ignore;
			OfficialSkinPresets.ApplyBox(headBg, 8f, 17f, 56f, 56f);

			var avatar = ClassicPanelTemplate.TexRect();
			avatar.Name = "PetAvatar";
			avatar.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
			avatar.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
			avatar.MouseFilter = MouseFilterEnum.Stop;
			OfficialSkinPresets.ApplyBox(avatar, 11f, 20f, 50f, 50f);
			// The avatar model falls back in this order: listing Model, pet Model, pet Name,
			// display name.
			string model = string.IsNullOrEmpty(listing.Model)
				? (listing.PetDetail?.Model ?? listing.PetDetail?.Name ?? listing.DisplayName)
				: listing.Model;
			avatar.Texture = ResolvePetAvatarTexture(model, 50, listing.PetDetail);

			// LMB 仅在头像自身 Control 上触发，不向上冒泡给 card
			avatar.GuiInput += (InputEvent ev) =>
			{
				if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
				{
					avatar.AcceptEvent();
					OpenPetDetailPreview(listing.PetDetail);
				}
			};
			card.AddChild(avatar);
		}
		else
		{
			int iconSize = 54;
			var slot = ItemCellRenderer.CreateItemSlot(card, "ItemSlot", new ItemSlotConfig(
				Size: iconSize,
				TransparentBackdrop: false,
				AllowSelect: false,
				MouseFilter: MouseFilterEnum.Stop,
				Position: OfficialSkinPresets.Vec(10f, 18f)));
			string iconName = ResolveTemplateName(listing.ItemId, listing.DisplayName);
			// Bound and locked flags come from the parsed instance data, and the same data feeds
			// the hover tooltip.
			var instJson = ItemInstanceTooltip.ParseInstJson(listing.InstanceData);
			(bool bound, bool locked) = ItemInstanceTooltip.ResolveLockFlags(instJson);
			int listingLevel = ResolveListingLevel(listing);
			var cell = new ItemCellInfo(
				true, iconName, "",
				listing.ItemCount > 1 ? listing.ItemCount.ToString() : null,
				null,
				listingLevel > 0 ? listingLevel.ToString() : null, null,
				0, 0, false, 0, false, ItemInstanceTooltip.Source.Market, "",
				null, null, 0,
				TooltipInstance: instJson,
				DisplayName: listing.DisplayName,
				Locked: locked,
				Uid: listing.Uid,
				ItemId: listing.ItemId,
				Bound: bound);
			ItemCellRenderer.PaintOfficialSlot(slot, cell, true);
			// Clicking the item slot opens the item tooltip anchored to the slot rather than
			// selecting the card.
			slot.SlotClicked += () => ShowMarketItemTooltip(slot, listing);
		}

		// 文字区：名字 / 摘要 / 卖家(或 我的挂单) —— 随 cardW 加宽
		float titleW = 94f + rightPad;
		float textW = 196f + rightPad;
		float nameX = 68f;
		string displayNameText = listing.ItemCount > 1
			? $"{listing.DisplayName} ×{listing.ItemCount}"
			: listing.DisplayName;
		OfficialModalHelper.CreateRichLabel(card, "CardTitle", nameX, 8f, titleW, 24f,
			TruncateTextToWidth(displayNameText, titleW, 16),
			16, (int)HorizontalAlignment.Left, true, 0x121423, 1);
		OfficialModalHelper.CreateRichLabel(card, "CardSummary", nameX, 34f, textW, 24f,
			TruncateTextToWidth(BuildCardHighlightSummary(listing), textW, 16),
			16, (int)HorizontalAlignment.Left, true, 0x5C3A1E, 1);
		string meta;
		if (isMyListingCard)
		{
			// Remaining time is the expiry Unix timestamp minus the current UTC time.
			var expireAt = System.DateTimeOffset.FromUnixTimeSeconds(listing.ExpireAtUnix).UtcDateTime;
			var remaining = expireAt - System.DateTime.UtcNow;
			meta = "剩余 " + MarketDisplayHelper.FormatTimeRemaining(remaining);
		}
		else
		{
			// Listings with an empty seller name show the fixed label 侠士.
			meta = listing.IsMine ? "我的挂单" : "卖家:" + (string.IsNullOrEmpty(listing.SellerName) ? "侠士" : listing.SellerName);
		}
		OfficialModalHelper.CreateRichLabel(card, "CardMeta", nameX, 60f, textW, 24f, TruncateTextToWidth(meta, textW, 16),
			16, (int)HorizontalAlignment.Left, true, 0x5C3A1E, 1);

		// 右上角价格小卡
		var pricePill = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
			card, "PricePill", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		pricePill.FramePaths = OfficialSkinPresets.Frames(CardPriceBoxSpec);
		pricePill.StretchFlag = 3;
		pricePill.PatchMargins = PricePillPatch;
		pricePill.MouseFilter = MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(pricePill, 166f + rightPad, 8f, 125f, 26f);
		var coinIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
			card, "CoinIcon", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		coinIcon.FramePaths = OfficialSkinPresets.Frames(
			listing.Coin == (int)CoinType.Jade
				? IconJadeSpec
				: "res://client/assets/官服原始/ee41f84b132b5d0029e1cde90d0915e67dc914b04b13807f177f2f74b5a29aff.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000027A:1528");
		coinIcon.StretchFlag = 0;
		coinIcon.MouseFilter = MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(coinIcon, 170f + rightPad, 11f, 18f, 18f);
		string priceText = FormatListingCardPrice(listing, 97f);
		OfficialModalHelper.CreateRichLabel(card, "PriceText", 190f + rightPad, 9f, 97f, 24f, priceText,
			16, (int)HorizontalAlignment.Right, true, 0x121423, 1);

		// 按钮：右下角 91×28，购买 / 下架
		bool showRetrieve = listing.IsMine | isMyListingCard;
		OfficialModalHelper.CreatePresetButton(card, "BtnCardAction", showRetrieve ? "下架" : "购买",
			200f + rightPad, 52f, 91f, 28f, () =>
			{
				if (showRetrieve)
				{
					OnRetrieveListingClicked(listing);
				}
				else
				{
					OnBuyCardClicked(listing);
				}
			}, !showRetrieve);
	}

	private void OnBuyCardClicked(MarketListingDto listing)
	{
		// After the purchase modal reports completion, both the browse page and the user's own
		// listings are refreshed, without waiting for either.
		OfficialBuyingConfirmModal.Show(this, listing, 1, (_, _) =>
		{
			_ = RefreshBrowseAsync(false);
			_ = RefreshMyListingsAsync();
		});
	}

	private void OnRetrieveListingClicked(MarketListingDto listing)
	{
		OfficialModalHelper.ShowConfirm(
			"确认下架",
			"确定要从珍宝阁下架并取回 [" + listing.DisplayName + "] 吗？",
			async () =>
			{
				var resp = await MarketClient.RetrieveAsync(listing.Id);
				// A failed or null retrieve response changes nothing on screen.
				if (resp != null && resp.Success)
				{
					// On the sale tab, the user's listings and the active sell source, bag grid or
					// pet list, are reloaded. Elsewhere, the browse page and the user's listings
					// are refreshed in sequence.
					if (_mainTab == MainTab.Sale)
					{
						await RefreshMyListingsAsync();
						if (_sellSubTab == SellSubTab.Bag)
						{
							RenderSellBagGrid();
						}
						else
						{
							await LoadSellPetsAsync();
						}
					}
					else
					{
						await RefreshBrowseAsync(false);
						await RefreshMyListingsAsync();
					}
				}
			});
	}

	private void ShowMarketItemTooltip(Control anchor, MarketListingDto listing)
	{
		// The title falls back to the template name when the listing has no display name.
		string templateName = ResolveTemplateName(listing.ItemId, listing.DisplayName);
		var instanceJson = ItemInstanceTooltip.ParseInstJson(listing.InstanceData);
		(bool bound, bool locked) = ItemInstanceTooltip.ResolveLockFlags(instanceJson);
		string content = ItemInstanceTooltip.Compose(templateName, instanceJson);
		string title = string.IsNullOrEmpty(listing.DisplayName) ? templateName : listing.DisplayName;
		TooltipManager.Instance?.Show(ItemTooltipFactory.ItemContent(title, content, null,
			iconKey: templateName, uid: listing.Uid, brokenIcon: false,
			isBound: bound, isLocked: locked), anchor.GetGlobalRect());
	}

	/// <summary>
	/// 浏览卡点击召唤兽头像：打开通用召唤兽详情（只读）。
	/// </summary>
	private static void OpenPetDetailPreview(PetListItemDto pet)
	{
		// A listing without pet detail shows a toast instead of opening the panel. The pet panel
		// opens in view mode with the leader id from MarketClient.
		if (pet == null)
		{
			ToastManager.Instance?.ShowToast("提示", "该召唤兽暂无完整资质档案可预览", 2.0f, 0.4f);
			return;
		}
		var panel = WindowManager.Instance?.GetOrCreatePanel<PetPanel>((int)PanelRegistry.PanelId.Pet);
		panel?.OpenForView(pet, MarketClient.LeaderId());
	}
}
