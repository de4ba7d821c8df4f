/*
 * Builds the right-hand views of the encyclopedia panel: the sectioned attribute table, the
 * four-column special-effect grid, the grouped portrait cells, skill and set cells, and the pet
 * codex category list. RenderAttrTable creates the host box, tab bar, header labels and scroll
 * list, keeps them in fields, and then fills rows through RenderAttrTableFor; a tab change
 * re-enters RenderAttrTableFor with the same fields. MakeSkillCell, MakeTaozhuangCell and
 * MakeBianshenCell each pass their cell to BindAdminQuickGrant. For an admin, a Ctrl+click release
 * on such a cell starts one of two async grant methods, and both refuse certain source types.
 * Multi-line rich text cells resize only in their Ready handler, so their final height is known
 * once they enter the tree.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;
using DORSAREN;

public partial class EncyclopediaPanel : BasePanel
{
	/// <summary>
	/// The note is a single-line cell with a fixed height of 28, while the unlock line is
	/// multi-line and grows to its content. Both use the 592 width of the grouped column.
	/// </summary>
	private static OfficialRichText MakeJingmaiNote(string text) => MakeRichGridCell(text, 592, false, 16, 0xF5EED8);
	private static OfficialRichText MakeJingmaiUnlockLine(string text)
		=> MakeRichGridCell(text, 592, true, 16, 0xF5EED8);
	/** <summary>去掉反引号。</summary> */
	private static string StripTicks(string s)
	{
		// Null and empty both return "", so callers never receive null.
		if (string.IsNullOrEmpty(s))
		{
			return "";
		}

		return s.Replace("`", "");
	}

	/** <summary>经脉说明清洗·#r 转换行·去掉颜色码。</summary> */
	private static string CleanJingmaiDesc(string d)
	{
		if (string.IsNullOrEmpty(d))
		{
			return "";
		}

		// String.Replace is ordinal, so "#r" (newline) and "#R" (stripped) are told apart. For
		// example, "#Y火#r攻击" becomes "火\n攻击". Trim then drops newlines left by a leading or
		// trailing #r.
		d = d.Replace("#r", "\n");
		foreach (var code in new[] { "#Y", "#c", "#W", "#G", "#S", "#L", "#l", "#R" })
		{
			d = d.Replace(code, "");
		}

		return d.Trim();
	}

	/** <summary>属性说明=表格模式·顶部分区页栏+表头+可滚行列表。</summary> */
	private void RenderAttrTable()
	{
		// The table scrolls inside its own list, so the shared scroll view and its bar are hidden.
		// Any earlier host is queued for deletion and the field is cleared, so repeated calls do
		// not stack hosts.
		if (_rightScroll != null) { _rightScroll.Visible = false; }
		if (_rightBar != null) { _rightBar.Visible = false; }
		if (_attrFillHost != null)
		{
			_attrFillHost.QueueFree();
			_attrFillHost = null;
		}

		// 同 modal 盒尺寸(622 宽)
		(var boxY, var boxH) = GetRightInsetBounds(
			_skillStateBar?.Visible == true || _statusStateBar?.Visible == true);
		const float w = 622f;
		_attrFillHost = CreateFlexBox("AttrFillHost", w, boxH);
		// The host sits at x=204 with the 622 width. Its top and height come from
		// GetRightInsetBounds, which is told whether either state bar is visible.
		OfficialSkinPresets.ApplyBox(_attrFillHost, 204f, boxY, w, boxH);
		AddChild(_attrFillHost);

		// 顶部「属性说明」页栏·OfficialTabGroup 直置
		const float barH = 24f;
		const float barX = 8f;
		var barW = w - (barX * 2);
		var tabParts = EquipEncyclopediaSource.AttrTableTabs;
		const int tabGap = 4;
		// Max(1, …) keeps the division defined when there are no tabs. With four tabs, barW = 622
		// − 16 = 606 and tabW = (606 − 12) / 4 = 148.5.
		var tabCount = System.Math.Max(1, tabParts.Length);
		var tabW = (float)(barW - (tabGap * (tabCount - 1))) / tabCount;
		var bar = OfficialSkinPresets.MakeOfficialTabBar(
			tabParts, false, OnAttrPartChanged, 0, tabW, barH,
			tabGap).Item1; // index0 默认
		OfficialSkinPresets.ApplyBox(bar, barX, barX, barW, barH);
		_attrFillHost.AddChild(bar);

		const float attrHeaderGap = 6f;
		// hy = 8 + 24 + 6 = 38, which places the header just under the tab bar.
		var hy = barX + barH + attrHeaderGap; // 表头行内@(8,38)
		const float attrScrollbarW = 14f;
		const float attrScrollbarGap = 12f;
		// The row width leaves room for the 14px scrollbar and its 12px gap: 606 − 26 = 580.
		var rowW = barW - attrScrollbarW - attrScrollbarGap;
		(var c0, var cW1, var x1, var cW2, var x2, var cW3, var x3, var cW4) = GetAttrColumnRects(rowW);
		const float gap = 4f;
		const float headerH = 28f;
		var headerSlot = OfficialModalHelper.CreateLightSlotBar(
			_attrFillHost, "AttrTableHeader", barX, hy, barW, headerH);
		// The header labels are kept in fields so that RenderAttrTableFor can relabel them for
		// each section without rebuilding the header. Each label is shifted right by the 4px gap.
		_attrH0 = OfficialModalHelper.CreateRichLabel(
			headerSlot, "H0", gap + c0, 0, cW1, headerH, "等级", 16, 0, true, 0x121423, 0);
		_attrH1 = OfficialModalHelper.CreateRichLabel(
			headerSlot, "H1", gap + x1, 0, cW2, headerH, "掉落", 16, 0, true, 0x121423, 0);
		_attrH2 = OfficialModalHelper.CreateRichLabel(
			headerSlot, "H2", gap + x2, 0, cW3, headerH, "普通打造", 16, 0, true, 0x121423, 0);
		_attrH3 = OfficialModalHelper.CreateRichLabel(
			headerSlot, "H3", gap + x3, 0, cW4, headerH, "强化打造", 16, 0, true, 0x121423, 0);

		const float listYGap = 4f;
		var scrollY = hy + headerH + listYGap;
		// The list fills the rest of the box, minus an 8px bottom margin, and is never shorter
		// than 104.
		var scrollH = System.Math.Max(104f, boxH - scrollY - barX);
		_attrScrollList = OfficialModalHelper.CreateScrollListWithBar(
			_attrFillHost, "Attr", barX, scrollY, barW, scrollH, 30f, attrScrollbarW, false).Item1; // 右凹槽×14
		// The first section is drawn directly, which matches index 0 being preselected on the tab
		// bar.
		RenderAttrTableFor(tabParts[0]);
	}

	private void OnAttrPartChanged(int idx)
	{
		var parts = EquipEncyclopediaSource.AttrTableTabs;
		// An index outside the tab list is ignored, and the current rows stay.
		if (idx < 0 || idx >= parts.Length)
		{
			return;
		}

		RenderAttrTableFor(parts[idx]);
	}

	/// <summary>属性说明表列矩形:左缘 +6·列间 gap=4·等级列 60·三数据列等宽。
	/// header/list 同吃本函数。</summary>
	private static (float c0, float cW1, float x1, float cW2, float x2, float cW3, float x3, float cW4)
		GetAttrColumnRects(float rowW)
	{
		const float gap = 4f;
		const float edgeGap = 6f;
		const float levelColW = 60f;
		// The data width has a floor of 280 before dividing by three. For rowW = 580: 580 − 6 − 60
		// − 16 = 498, so each column is 166, x1 = 70, x2 = 240 and x3 = 410.
		var dataCellW = System.Math.Max(280f, rowW - edgeGap - levelColW - (gap * 4f)) / 3f;
		var x1 = edgeGap + levelColW + gap;
		var x2 = x1 + dataCellW + gap;
		var x3 = x2 + dataCellW + gap;
		return (edgeGap, levelColW, x1, dataCellW, x2, dataCellW, x3, dataCellW);
	}

	/// <summary>分区表行数据源=EquipEncyclopediaSource·按分区分发·偶数行加淡色条。</summary>
	private void RenderAttrTableFor(string part)
	{
		// This does nothing until RenderAttrTable has built the scroll list.
		if (_attrScrollList?.ContentRoot == null)
		{
			return;
		}

		var container = _attrScrollList.ContentRoot;
		// Old rows are removed first, because every call rebuilds the full row set.
		ClearNodeChildren(container);
		(var table0, var table1, var table2, var table3) = EquipEncyclopediaSource.GetAttrTableHeaders(part);
		_attrH0?.SetContent(table0);
		_attrH1?.SetContent(table1);
		_attrH2?.SetContent(table2);
		_attrH3?.SetContent(table3);

		const float attrRowH = 30f;
		// The columns are derived from the list's own width through the same helper the header
		// uses, with a floor of 280.
		var rowW = System.Math.Max(280f, _attrScrollList.Size.X);
		(var c0, var cW1, var x1, var cW2, var x2, var cW3, var x3, var cW4) = GetAttrColumnRects(rowW);
		var py = 0f;
		var row = 0;
		// 权威分发
		List<EquipEncyclopediaSource.AttrTableRow> tableRows;
		// Four sections have dedicated row builders. Any other section builds one row per level
		// from AttrTableLevels, for example level 60 becomes "60级", with the drop, normal and
		// enhanced cell lines.
		switch (part)
		{
			case "160战魄":
				tableRows = EquipEncyclopediaSource.Build160ZhanPoTableRows();
				break;
			case "灵饰":
				tableRows = EquipEncyclopediaSource.BuildLingShiTableRows();
				break;
			case "玉魄":
				tableRows = EquipEncyclopediaSource.BuildYuPoTableRows();
				break;
			case "宠装":
				tableRows = EquipEncyclopediaSource.BuildPetEquipTableRows();
				break;
			default:
				tableRows = EquipEncyclopediaSource.AttrTableLevels()
					.Select(L => new EquipEncyclopediaSource.AttrTableRow(
						$"{L}级",
						EquipEncyclopediaSource.AttrTableCellLine(part, L, "掉落"),
						EquipEncyclopediaSource.AttrTableCellLine(part, L, "普通"),
						EquipEncyclopediaSource.AttrTableCellLine(part, L, "强化")))
					.ToList();
				break;
		}

		foreach (var tableRow in tableRows)
		{
			var tr = CreateFlexBox($"AttrRow{row}", rowW, attrRowH);
			tr.Position = OfficialSkinPresets.Vec(0, py);
			// Rows 0, 2, 4 and so on get a faint strip at alpha 24, so the stripes alternate.
			if (row % 2 == 0)
			{
				var zebra = OfficialModalHelper.CreateLightSlotBar(tr, "Zebra", 0, 0, rowW, attrRowH);
				zebra.AlphaByte = 24; // 极淡底色
				zebra.RefreshVisual();
			}

			// 无表框·列间 gap=4
			OfficialModalHelper.CreateRichLabel(tr, "C0", c0, 0, cW1, attrRowH, tableRow.Col0, 16, 0, true, 0xFFD966, 1);
			OfficialModalHelper.CreateRichLabel(tr, "C1", x1, 0, cW2, attrRowH, tableRow.Col1, 16, 0, true, 0xF5EED8, 1);
			OfficialModalHelper.CreateRichLabel(tr, "C2", x2, 0, cW3, attrRowH, tableRow.Col2, 16, 0, true, 0xF5EED8, 1);
			OfficialModalHelper.CreateRichLabel(tr, "C3", x3, 0, cW4, attrRowH, tableRow.Col3, 16, 0, true, 0xF5EED8, 1);
			container.AddChild(tr);
			// Each row advances 32 (a 30 row plus a 2 gap). Ten rows give py = 320, which becomes
			// the content height.
			py += attrRowH + 2;
			row++;
		}

		// The content height must be set before the metrics refresh. The offset is reset so a new
		// section starts at its top.
		_attrScrollList.PrecomputedContentHeight = py;
		_attrScrollList.ScrollToOffset(0);
		_attrScrollList.SyncStaticChildrenVisibility();
		_attrScrollList.RefreshScrollMetrics();
		GameLog.D($"[Ency·属性说明] 渲染 {part} · {row}行 OfficialScrollList");
	}
	private void RenderTexiaoTable(List<EncyclopediaItem> items)
	{
		// 特效表 4 列 RichText 网格
		_itemGrid.Columns = 4; ApplyGridGap(_itemGrid, 16, 8);
		// The grid fills row-major, so the header and every item must each add exactly four cells
		// to keep the columns aligned.
		var wName = 90f; var wLv = 60f; var wPart = 66f; var wDesc = 300f;
		_itemGrid.AddChild(MakeRichGridCell("特效", wName, false, 16, 0xFFD966)); _itemGrid.AddChild(MakeRichGridCell("等级", wLv, false, 16, 0xFFD966));
		_itemGrid.AddChild(MakeRichGridCell("部位", wPart, false, 16, 0xFFD966)); _itemGrid.AddChild(MakeRichGridCell("描述", wDesc, false, 16, 0xFFD966));
		foreach (var it in items)
		{
			_itemGrid.AddChild(MakeRichGridCell(it.Name ?? "", wName, false, 16, 0xF5EED8));
			_itemGrid.AddChild(MakeRichGridCell(it.LevelLabel ?? "", wLv, false, 16, 0xF5EED8));
			_itemGrid.AddChild(MakeRichGridCell(it.Part ?? "", wPart, false, 16, 0xF5EED8));
			// Only the description cell is multi-line and grows with its text. The other three
			// stay at 28 high.
			_itemGrid.AddChild(MakeRichGridCell(TexiaoDesc(it), wDesc, true, 16, 0xF5EED8));
		}

		// The scrollbar sync is deferred so that it runs after the newly added cells have been
		// processed.
		_rightScroll.ScrollVertical = 0;
		CallDeferred(MethodName.SyncRightScrollBar);
		GameLog.D($"[Ency·特效表] 渲染 {items.Count} 行(4列 OfficialRichText)");
	}

	/// <summary>表格 cell·OfficialRichText·多行格按内容撑高。</summary>
	private static OfficialRichText MakeRichGridCell(string text, float w, bool multiline, int fontSize,
		int colorRgb)
	{
		// Each call instantiates a fresh cell from the scene.
		var rt = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn", "TexiaoCell");
		rt.FontSize = fontSize;
		rt.SingleLine = !multiline;
		rt.AlignMode = 0;
		rt.DefaultColorRgb = colorRgb;
		rt.EdgeColorRgb = 0x1A120B;
		rt.EdgeLen = 1; // 1px 描边
		// Single-line cells are bounded at 28 and centred vertically. Multi-line cells are
		// unbounded (0) and aligned to the top.
		rt.BoundHeight = multiline ? 0 : 28;
		rt.VerticalBoundAlign = multiline ? 0 : 1; // multi 顶齐·single 垂直居中
		rt.MouseFilter = MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(rt, 0, 0, w, 28);
		rt.ContentText = text ?? "";
		// 多行格撑高=内容高度
		rt.Ready += () =>
		{
			// Only multi-line cells resize, to their content height with a minimum of 28. A
			// content height of 75 gives a w×75 cell, and 12 stays at w×28.
			if (multiline && rt.Display != null)
			{
				var dh = System.Math.Max(28f, rt.Display.ContentHeight);
				rt.CustomMinimumSize = OfficialSkinPresets.Vec(w, dh);
				rt.Size = OfficialSkinPresets.Vec(w, dh);
			}
		};
		return rt;
	}

	/// <summary>Tooltip 第 2 行起=特效描述。</summary>
	private static string TexiaoDesc(EncyclopediaItem item)
	{
		var tip = item.Tooltip ?? "";
		var nl = tip.IndexOf('\n');
		// The first tooltip line is the name. Without a newline the description is empty, and
		// "名\n描述" yields "描述".
		var d = nl >= 0 ? tip.Substring(nl + 1) : "";
		return d.Replace("#R★开发ing★", "").Trim();
	}

	/**
	 * <summary>技能格异步加载图标；召唤兽特性/神器技能按贴图高度调整格子尺寸(最小 50)。</summary>
	 */
	private static void BindAsyncSkillIcon(ClassicSkillCell cell, string iconKey, string sourceType = null)
	{
		// Nothing is bound when there is no key or when the cell already has a static icon.
		if (string.IsNullOrEmpty(iconKey) || cell.StaticIcon != null)
		{
			return;
		}

		OfficialSkillIconLoader.BindSkillCell(cell, iconKey, false, (Texture2D asyncIcon) =>
		{
			// The callback may run after the cell is freed, so validity is checked first. For the
			// two source types the cell becomes square at the icon height, with a minimum of 50: a
			// 72-high icon gives 72×72, and a 40-high icon gives 50×50.
			if (sourceType is "召唤兽特性" or "神器技能" && GodotObject.IsInstanceValid(cell) && asyncIcon != null)
			{
				var native = asyncIcon.GetSize();
				var cs = (int)System.Math.Max(50, native.Y);
				cell.CellSize = cs;
				var ms = OfficialSkinPresets.Vec(cs, cs);
				cell.CustomMinimumSize = ms;
				cell.Size = ms;
			}
		});
	}

	private Control MakeTaozhuangCell(EncyclopediaItem item)
	{
		// tooltip=套装效果文本
		_ = int.TryParse(item.Id, out var tzId);
		// A non-numeric Id leaves tzId at 0. An empty TooltipBody passes null, so the factory's
		// default tooltip is used.
		var cell = SkillCellFactory.Make(item.IconKey, ITEM_SIZE, tzId, tooltipOverride: string.IsNullOrEmpty(item.TooltipBody) ? null : item.TooltipBody);
		BindAsyncSkillIcon(cell, item.IconKey);
		if (!string.IsNullOrEmpty(item.Name))
		{
			// The first character of the name becomes the fallback glyph.
			cell.SkillName = item.Name; cell.FallbackChar = item.Name.Substring(0, 1);
		}
		// SourceName is preferred over Name as the grant key.
		BindAdminQuickGrant(cell, item.SourceName ?? item.Name, tzId, item.SourceType);
		return cell;
	}

	/**
	 * <summary>美化图标按 SubGroup 分组:每组标题「X套」+金色分隔线+图标格。</summary>
	 */
	private void RenderBianshenGrouped(List<EncyclopediaItem> items)
	{
		_itemGrid.Columns = 1;
		var col = CreateVBox(4);
		string cur = null;
		GridContainer grid = null;
		var divIdx = 0;
		// Sorting by SubGroup and then SourceName places each group's items next to one another,
		// so a single pass can open a new section whenever the group changes.
		foreach (var it in items.OrderBy(i => i.SubGroup).ThenBy(i => i.SourceName))
		{
			// The grid == null test makes the first item open a section even when its SubGroup is
			// null and equals the initial cur.
			if (grid == null || it.SubGroup != cur)
			{
				cur = it.SubGroup;
				col.AddChild(MakeRichGridCell(cur + "套", 592, false, 16, 0xFFD966));
				// A running index gives every divider a distinct node name.
				CreateGoldDivider(col, $"BianshenDiv{divIdx++}", 0, 0, 592)
					.CustomMinimumSize = OfficialSkinPresets.Vec(592, 2); // 套装名下 2px 分隔线
				grid = CreateGrid(AUTO_COLS, 4, 4);
				col.AddChild(grid);
			}

			grid.AddChild(MakeBianshenCell(it));
		}

		_itemGrid.AddChild(col);
		_rightScroll.ScrollVertical = 0;
		CallDeferred(MethodName.SyncRightScrollBar);
	}

	/** <summary>44px 格·中心=头像图标。
	 * <para>悬浮用统一 Tip。</para></summary>
	 */
	private Control MakeBianshenCell(EncyclopediaItem it)
	{
		var cellp = CreateSlotBox(JM_CELL, true);
		var portrait = OfficialAvatarLoader.BuildPetPortraitControl(it.IconKey, JM_CELL);
		portrait.SetAnchorsPreset(LayoutPreset.FullRect);
		cellp.AddChild(portrait);
		// Unlike TexiaoDesc, a tooltip without a newline is kept whole here.
		var tipBody = it.Tooltip ?? ""; // 去掉首行名称后的主体
		var nl = tipBody.IndexOf('\n');
		if (nl >= 0)
		{
			tipBody = tipBody.Substring(nl + 1);
		}

		// A non-numeric Id gives skill id 0.
		var tipSid = int.TryParse(it.Id, out var tt) ? tt : 0;
		// The "主动" and "被动" cast types map directly to labels. Anything else is resolved from the
		// id and name.
		var tipCast = it.CastType == "主动" ? "主动技能" : it.CastType == "被动" ? "被动技能" : SkillEncyclopediaSource.ResolveCastTypeLabel(tipSid, it.SourceName ?? it.Name);
		// The tooltip is anchored to the cell's global rectangle.
		cellp.MouseEntered += () =>
			TooltipManager.Instance?.Show(
				ItemTooltipFactory.Info(it.Name ?? "", tipBody, null, tipCast),
				new Rect2(cellp.GlobalPosition, cellp.Size));
		cellp.MouseExited += () => TooltipManager.Instance?.HideTooltip();
		BindAdminQuickGrant(cellp, it.SourceName ?? it.Name, tipSid, it.SourceType);
		return cellp;
	}

	// 技能统一 50px 格(SkillCellFactory.Make)
	// badge = 左下角分类牌
	private Control MakeSkillCell(EncyclopediaItem item, string badge = null)
	{
		// A non-numeric Id leaves sid at 0.
		_ = int.TryParse(item.Id, out var sid);
		// The display name falls back to IconKey, and the icon key falls back to the display name,
		// so each can stand in for the other.
		var displayName = string.IsNullOrEmpty(item.Name) ? item.IconKey : item.Name;
		var bookIconKey = string.IsNullOrEmpty(item.IconKey) ? displayName : item.IconKey;
		// The icon is loaded only for entries whose IconVerified flag is set.
		var cell = SkillCellFactory.Make(displayName, ITEM_SIZE, sid, tooltipOverride: string.IsNullOrEmpty(item.TooltipBody) ? null : item.TooltipBody, loadIcon: item.IconVerified, iconKey: bookIconKey);
		if (item.IconVerified)
		{
			BindAsyncSkillIcon(cell, bookIconKey, item.SourceType);
		}

		if (item.SourceType == "师门")
		{
			cell.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin; // 师门格居左
		}

		if (!string.IsNullOrEmpty(item.Name))
		{
			cell.SkillName = item.Name; cell.FallbackChar = item.Name.Substring(0, 1);
		}

		// The height is the icon height with a minimum of 50, and in Ready the width is the larger
		// of that and the icon width. A 120×64 icon gives a 120×64 cell.
		if (item.SourceType is "召唤兽特性" or "神器技能" && cell.StaticIcon != null)
		{
			// 格高取贴图高(最小 50)·格宽取贴图宽
			var native = cell.StaticIcon.GetSize();
			cell.CellSize = (int)System.Math.Max(50, native.Y);
			cell.Ready += () =>
			{
				var cw = System.Math.Max(cell.CellSize, native.X);
				var ch = cell.CellSize;
				cell.CustomMinimumSize = cell.Size = OfficialSkinPresets.Vec(cw, ch);
				if (item.SourceType == "召唤兽特性") // 召唤兽特性叠加名称字
				{
					OfficialModalHelper.CreateRichLabel(cell, "TraitCaption", 0, 0, cw, ch, item.SourceName ?? "", 16, 1, true, 0xF5EED8, 1);
				}
			};
		}

		// An explicit badge takes precedence over UnlockTier.
		if (!string.IsNullOrEmpty(badge ?? item.UnlockTier))
		{
			var tier = badge ?? item.UnlockTier;
			// badge=左下角分类牌
			cell.Ready += () => cell.AddChild(ItemBadgeKit.MakeBadge(tier, ItemBadgeKit.Corner.BottomLeft,
				OfficialKitAssets.Rgb(0xFFD966, 255), 0));
		}

		// 召唤兽技能右键查出身(百科中的技能,可以查看怪物技能)
		if (_categoryId?.StartsWith("skill_召唤兽技能_") == true)
		{
			// An admin holding Ctrl skips the query, leaving the click to the quick-grant handler.
			cell.OnRightClick += () =>
			{
				if (ClientStore.Instance?.IsAdmin == true && Input.IsKeyPressed(Key.Ctrl))
				{
					return;
				}

				OpenSummonQuery(item.SourceName ?? item.Name, true);
			};
		}

		BindAdminQuickGrant(cell, item.SourceName ?? item.Name, sid, item.SourceType);
		return cell;
	}

	/// <summary>管理员技能/状态格:Ctrl+右键=赋予主角·Ctrl+左键=赋予出征宝宝。
	/// <para>师门技能/召唤兽特性/神器技能 禁止赋予。</para></summary>
	private void BindAdminQuickGrant(Control cell, string rawSkillName, int skillId = 0, string sourceType = null)
	{
		if (cell == null)
		{
			return;
		}

		// 技能名去掉标题标记
		var cleanName = SkillEncyclopediaSource.StripSkillTitleTags(rawSkillName);
		// If nothing remains after the title tags are stripped, no handler is attached.
		if (string.IsNullOrEmpty(cleanName))
		{
			return;
		}
		cell.GuiInput += ev =>
		{
			// Only mouse buttons from an admin are handled.
			if (ev is not InputEventMouseButton mb || ClientStore.Instance?.IsAdmin != true)
			{
				return;
			}

			// Ctrl counts when it is set on the event or when it is currently held down.
			if (!mb.CtrlPressed && !Input.IsKeyPressed(Key.Ctrl))
			{
				return;
			}

			if (mb.ButtonIndex is not MouseButton.Right and not MouseButton.Left)
			{
				return;
			}

			// Both press and release are consumed, but only the release acts, so one click sends
			// one request.
			cell.AcceptEvent(); // 不冒泡·释放时才发送
			if (mb.Pressed)
			{
				return;
			}

			if (mb.ButtonIndex == MouseButton.Right)
			{
				// The task is started without awaiting it. Each grant method catches and logs its
				// own exceptions.
				_ = AdminQuickGrantLeaderSkillAsync(cleanName, skillId, sourceType);
			}
			else
			{
				_ = AdminQuickGrantActivePetSkillAsync(cleanName, skillId, sourceType);
			}
		};
	}

	private static async Task AdminQuickGrantLeaderSkillAsync(string skillName, int skillId, string sourceType)
	{
		try
		{
			// Skills of these source types are never granted; the grant itself goes through
			// GrantLeaderSkillAsync (char_skill_request "add").
			if (sourceType is "师门祖技" or "召唤兽特性" or "神器技能")
			{
				GameLog.W($"[百科·快点·禁] 系分 sourceType={sourceType ?? "(目录)"}·师门/特性技能禁止领取赋能· {skillName} · {(string.IsNullOrEmpty(sourceType) ? "目录 id_path 匹配" : "『手·召唤兽特性/神器技能 禁止自增·公版强制执行题奆师门同纲」")}");
				return;
			}

			GameLog.I($"[百科·快点] 右键·请求.send char_skill_request(skillName={skillName}|op=add) · {skillName}#{skillId}");
			await GrantLeaderSkillAsync(skillName, skillId, sourceType);
		}
		catch (Exception ex)
		{
			GameLog.W($"[百科·快点] 右键赋能群 [ {skillName}#{skillId} ] 失败: {ex.Message}");
		}
	}

	/// <summary>召唤兽技能=赋能当前出征宝宝;师门/召唤兽特性/神器技能 禁止。</summary>
	private static async Task AdminQuickGrantActivePetSkillAsync(string skillName, int skillId, string sourceType)
	{
		try
		{
			// These source types are logged and refused before any request is sent.
			if (sourceType is "师门祖技" or "召唤兽特性" or "神器技能")
			{
				GameLog.W($"[百科·赋能·禁] 系分 sourceType={sourceType ?? "(目录)"}·师门/特性技能禁止自给赋能· {skillName} · {(string.IsNullOrEmpty(sourceType) ? "目录 id_path 匹配" : "『手·召唤兽特性/神器技能 禁止自增」")}");
				return;
			}

			GameLog.I($"[百科·赋能] 右键·请求.send pet_skill_request(skillName={skillName}|add=true) · {skillName}#{skillId}");
			await GrantActivePetSkillAsync(skillName, skillId, sourceType);
		}
		catch (Exception ex)
		{
			GameLog.W($"[百科·赋能] 右键赋能 [ {skillName}#{skillId} ] 失败: {ex.Message}");
		}
	}

	private bool PetMatchesSearch(PetCodexEntry e, string kwLower)
	{
		// An empty keyword matches every entry.
		if (kwLower.Length == 0) return true;
		// 「技能：X」前缀模式·精确匹配技能名(大小写不敏感)
		if (kwLower.StartsWith("技能："))
		{
			// Substring(3) drops the three-character prefix "技能：", so "技能：必杀" leaves "必杀". That
			// remainder must equal a whole skill name.
			var sk = kwLower.Substring(3);
			return e.Skills.Any(s => string.Equals(s, sk, StringComparison.OrdinalIgnoreCase))
				   || e.SkillsMagic.Any(s => string.Equals(s, sk, StringComparison.OrdinalIgnoreCase));
		}

		// 默认模糊匹配 名称/显示名/描述
		return (e.Name != null && e.Name.ToLowerInvariant().Contains(kwLower))
			   || (e.DisplayName != null && e.DisplayName.ToLowerInvariant().Contains(kwLower))
			   || (e.Desc != null && e.Desc.ToLowerInvariant().Contains(kwLower));
	}

	private void RenderPetCodex()
	{
		RestoreRightScrollMode();
		// The keyword is trimmed and lower-cased once here, because PetMatchesSearch expects
		// lower-case input.
		var kw = (_petSearch ?? "").Trim().ToLowerInvariant();
		var searching = kw.Length > 0;
		var all = PetCodexSource.CodexList("全部", true);
		// 建议词按当前目录更新
		UpdateSuggestionsForPets(all);
		// 搜索态下隐藏无命中的分类
		var present = new HashSet<string>();
		// While searching, the categories with at least one hit are collected, and a null category
		// counts as "其他".
		if (searching)
		{
			foreach (var e in all)
			{
				if (PetMatchesSearch(e, kw))
				{
					present.Add(e.Category ?? "其他");
				}
			}

			// A selected category with no hits falls back to "全部" so the grid is not left empty.
			if (_petFilter != "全部" && !present.Contains(_petFilter))
			{
				_petFilter = "全部";
			}
		}

		// 召唤兽分类=左列表
		var items = new List<(string Display, string Value)> { ("全部", "全部") };
		// The PET_CATS order is kept. While searching, only categories with hits are listed, with
		// "全部" first.
		foreach (var c in PET_CATS)
		{
			if (!searching || present.Contains(c))
			{
				items.Add((c, c));
			}
		}

		PopulateCategoryScrollList(new List<(string, List<(string, string)>)> { ("【分类】", items) }, _petFilter,
			OnPetFilterSelected);
		// The grid is refreshed after the category list, using the filter that may have been reset
		// above.
		RefreshPetCodexGrid();
	}
}
