/*
 * Builds a fixed-size, draggable skill window with three tab pages that share one dark inset: an
 * auxiliary-skill icon grid with a detail block, a cultivation virtual list with a cost area and
 * two buttons, and a life-skill icon grid with a detail block. Two server snapshots drive the
 * pages. The life-forge DTO feeds both the auxiliary and life pages and the cultivation DTO feeds
 * the cultivation page. Each arrives either by the panel's own async fetch or by the public Apply
 * methods. Grids rebuild their cells only when the unlocked list changes, while the cultivation
 * list is rebuilt on every snapshot. After either kind of rebuild, the selection is re-resolved by
 * skill name or by source and index. Refresh methods return early while their widgets are still
 * null.
 */
using System;
using System.Collections.Generic;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network.Dto.Game;
using CultivationClient = DORSAREN.Net.CultivationClient;
using LifeSyncDto = Lordemex.SharedLogic.Network.Dto.Game.LifeForgeDto;
using CultSyncDto = Lordemex.SharedLogic.Network.Dto.Game.CultivationSyncDto;
using CultEntryDto = Lordemex.SharedLogic.Network.Dto.Game.CultivationEntryDto;

/// <summary>
/// 技能界面（3 标签）：
/// - 辅助：已解锁辅助技能网格 + 详情 + 学习按钮
/// - 修炼：虚拟列表行"名称 | 修炼: a/b | 修炼经验: x/y"（角色 / 召唤兽两组）+ 费用区 + 选定 / 学习
/// - 生活：已解锁生活技能网格 + 详情 + 学习按钮
/// </summary>
public partial class SkillPanel : DataBoundPanel
{
	public const int WINDOW_ID = 15;
	public const int PANEL_W = 580;
	private const int PANEL_H = 564;

	/// <summary>
	/// The 2×10 grid gives 20 slots. Ten 50 px columns span exactly GRID_W (500) and two rows span
	/// GRID_H (100), so slots sit edge to edge with no spacing.
	/// </summary>
	private const int COLS = 10;
	private const int ROWS = 2;
	private const int SLOT_SZ = 50;		// 格子为 50×50 图标，无底衬
	private const int DETAIL_ICO_SZ = 56;	// 详情区图标尺寸

	/// <summary>
	/// Tab indices follow this order, and OnTabChanged relies on it: index 0 and index 2 both read
	/// the life-forge snapshot, and index 1 reads the cultivation snapshot.
	/// </summary>
	private static readonly string[] TAB_LABELS = { "辅助", "修炼", "生活" };

	// ── 容器几何常量 ──
	private const int TOP_CHROME_H = 38;		  // 标签栏（Y38-70）
	private const int TAB_BTN_H	= 32;
	private const int TAB_GAP	= 4;
	private const int CONTENT_X	= 24;			 // 内容容器起始
	private const int CONTENT_W	= 532;			// 24→556
	private const int GRID_X	= 16;			 // 网格起始
	private const int GRID_Y	= 10;			 // 容器内垂直起始
	private const int GRID_W	= 500;			// 16→516
	private const int GRID_H	= 100;			// 10→110
	private const int DIVIDER_Y1	= 74;
	private const int INSET_Y	= 80;
	private const int INSET_H	= 466;			// 80→546
	private const int INFO_ROW_H	= 28;
	private const int INFO_LABEL_W	= 90;
	private const int BTN_W		= 116;
	private const int CULT_ROW_H	= 32;		  // 虚拟列表行高
	private const int CULT_ROW_GAP	= 2;		  // 行间距
	private const int SCROLL_BAR_W	= 14;		  // 修炼列表滚动条宽
	private const int CULT_LIST_H	= 280;		// 修炼列表高度

	// ========== 3 个页签容器 ==========
	private Control[] _tabPages;
	private Action<int>	_setTabSelected;  // 标签栏返回的外部选中同步委托

	protected override bool ShowTierBorder => false;
	protected override bool ShowTierBackground => false;
	public override Vector2 FixedSize => OfficialSkinPresets.Vec(PANEL_W, PANEL_H);

	protected override StoreField[] DependsOn => new[]
	{
		StoreField.Characters, StoreField.PartyOrder, StoreField.PartyMembership, StoreField.Wallet,
	};

	public override void _Ready()
	{
		// These window settings are assigned before base._Ready() runs and before any layout is
		// built.
		WindowId = WINDOW_ID;
		Tier = ContainerTier.T1_Core;
		HasTitleBar = false;
		IsDraggable = true;
		IsCloseable = true;
		base._Ready();
		BuildLayout();
		// The deferred call makes FitSize run during idle time after _Ready, so the fixed box is
		// applied once the node has finished entering the tree.
		CallDeferred(MethodName.FitSize);
	}

	public override void OnOpened()
	{
		base.OnOpened();
		// Reapplies the fixed box at the current position each time the window opens.
		FitSize();
	}

	protected override void Refresh()
	{
		// A hidden panel skips both fetches. The two async void calls are not awaited and run
		// concurrently, and each one writes only its own snapshot field.
		if (!IsVisibleInTree()) return;
		SyncLifeForge();
		SyncCultivation();
	}

	private void FitSize()
	{
		// Keeps the current Position but forces the size back to PANEL_W × PANEL_H, then redraws
		// the background to match.
		OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, PANEL_W, PANEL_H);
		SyncBackgroundNow();
	}

	public override void OnClosed()
	{
		base.OnClosed();
		GameLog.D("[UI] SkillPanel Closed");
	}

	private void BuildLayout()
	{
		GameLog.D($"[UI] SkillPanel OfficialKit 3页签布局（辅助/修炼/生活） · {COLS}列×{ROWS}行={COLS * ROWS}格");
		// Window chrome is added first, and everything created afterwards is a later child of this
		// node, so it draws over the chrome.
		OfficialModalHelper.BuildWindowChrome(this, PANEL_W, PANEL_H, "技 能", OnCloseRequested, out _, 192f);

		int tabCount = TAB_LABELS.Length;
		float meridianBtnW = INFO_LABEL_W;
		float tabBarW = CONTENT_W - meridianBtnW - 12f;
		// The meridian button takes INFO_LABEL_W plus a 12 px gap on the right. Example: tabBarW =
		// 532 − 90 − 12 = 430, and each of the three tabs is (430 − 2·4) / 3 ≈ 140.67 px wide.
		float tabW = (tabBarW - TAB_GAP * (tabCount - 1)) / tabCount;
		// The tab bar starts with index 0 selected, matching the page visibility set in the loop
		// below.
		var (tabBar, setSelected) = OfficialSkinPresets.MakeOfficialTabBar(TAB_LABELS, false, OnTabChanged, 0, tabW, TAB_BTN_H, TAB_GAP);
		_setTabSelected = setSelected;
		OfficialSkinPresets.ApplyBox(tabBar, CONTENT_X, TOP_CHROME_H, tabBarW, TAB_BTN_H);
		AddChild(tabBar);

		// 奇经八脉入口（标签栏右侧）
		OfficialModalHelper.CreatePresetButton(this, "MeridianEntryBtn", "奇经八脉",
			CONTENT_X + CONTENT_W - meridianBtnW, TOP_CHROME_H, meridianBtnW, TAB_BTN_H,
			() => WindowManager.Instance?.ShowWindow(80), false);

		// The 2 px line sits at y 74, between the tab bar bottom (38 + 32 = 70) and the inset top
		// at 80.
		CreateGoldDivider(this, "TopGoldDivider", CONTENT_X, DIVIDER_Y1, CONTENT_W);
		OfficialModalHelper.CreateDarkInset(this, "ContentInset", CONTENT_X, INSET_Y, CONTENT_W, INSET_H);

		_tabPages = new Control[tabCount];
		for (int i = 0; i < tabCount; i++)
		{
			// Every page uses the same box as the inset, so the widgets built into a page are
			// positioned relative to the inset's top-left corner.
			var page = CreateContainer($"TabPage{i}", CONTENT_X, INSET_Y, CONTENT_W, INSET_H);
			// Only page 0 starts visible, matching the tab bar's initial selection.
			page.Visible = i == 0;
			AddChild(page);
			_tabPages[i] = page;
		}

		// The page builders must run after _tabPages is filled, because each one adds its widgets
		// to the page passed in.
		BuildAuxTab(_tabPages[0]);
		BuildCultivationTab(_tabPages[1]);
		BuildLifeTab(_tabPages[2]);
	}

	private void OnTabChanged(int idx)
	{
		// The tab bar is created with this callback before _tabPages exists, so this check covers
		// any call that arrives in between.
		if (_tabPages == null) return;
		for (int i = 0; i < _tabPages.Length; i++)
			_tabPages[i].Visible = i == idx;

		// Switching to the auxiliary or life page re-fetches the life-forge snapshot, and
		// switching to cultivation re-fetches that snapshot; the new page is shown before the data
		// returns.
		if (idx == 0 || idx == 2)
			SyncLifeForge();
		if (idx == 1)
			SyncCultivation();

		// The signal carries the new tab index and is emitted after the visibility change and the
		// fetch requests.
		UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.SkillTabChanged, idx);
	}

	private static Control CreateContainer(string name, float x, float y, float w, float h)
	{
		// Creates a plain Control through ClassDB. MouseFilter Ignore lets clicks on empty areas
		// pass through while child widgets still receive input.
		var container = (Control)ClassDB.Instantiate("Control").AsGodotObject();
		container.Name = name;
		container.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(container, x, y, w, h);
		return container;
	}

	/// <summary>
	/// Makes a 2 px high horizontal line of width w. Callers add 2 to their y offsets to step past
	/// it before adding their own margin.
	/// </summary>
	private static OfficialNineSlice CreateGoldDivider(Node parent, string name, float x, float y, float w)
	{
		var divider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		divider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
		divider.StretchFlag = 1;
		divider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
		divider.TileCenter = true;
		divider.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(divider, x, y, w, 2f);
		divider.RefreshVisual();
		return divider;
	}

	/// <summary>
	/// Makes a square sz × sz slot frame. It ignores the mouse so that clicks reach the skill cell
	/// added inside it.
	/// </summary>
	private static OfficialNineSlice CreateSkillSlotFrame(Node parent, string name, float x, float y, float sz)
	{
		var frame = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		frame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
		frame.StretchFlag = 3;
		frame.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
		frame.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(frame, x, y, sz, sz);
		frame.RefreshVisual();
		return frame;
	}

	/// <summary>标签 + 浅色数值底框 + 数值文本（可选右侧提示）；返回数值文本。</summary>
	private static OfficialRichText CreateInfoSlotRow(Node parent, string nameKey, string labelText, float x, float y, float totalW, string hintText = null)
	{
		// Layout: the label takes 90 px, then a 4 px gap, then the value bar, then an optional 136
		// px hint. Example with totalW 500 and no hint: slotX = x + 94, slotW = 406, and the value
		// text is inset 6 px per side, giving 394 px. With a hint, slotW = 500 − 94 − 140 = 266.
		OfficialModalHelper.CreateRichLabel(parent, nameKey + "Lbl", x, y, INFO_LABEL_W, INFO_ROW_H, labelText, 16, 0, true, 16117464, 1);
		float hintW = string.IsNullOrEmpty(hintText) ? 0f : 136f;
		const float gap = 4f;
		float slotX = x + INFO_LABEL_W + gap;
		// The 60 px floor keeps the bar usable when totalW is too small to fit the label and hint.
		float slotW = Math.Max(60f, totalW - INFO_LABEL_W - gap - (hintW > 0f ? hintW + gap : 0f));
		OfficialModalHelper.CreateLightSlotBar(parent, nameKey + "Slot", slotX, y, slotW, INFO_ROW_H);
		var value = OfficialModalHelper.CreateRichLabel(parent, nameKey + "Val", slotX + 6f, y, Math.Max(1f, slotW - 12f), INFO_ROW_H, "", 16, 0, true, 1184803, 0);
		if (hintW > 0f)
			OfficialModalHelper.CreateRichLabel(parent, nameKey + "Hint", slotX + slotW + gap, y, hintW, INFO_ROW_H, hintText, 16, 0, true, 16117464, 1);
		return value;
	}

	/// <summary>
	/// A null parent is ignored. GetChildren returns an array, so removing children inside the loop
	/// is safe.
	/// </summary>
	private static void ClearChildren(Node parent)
	{
		if (parent == null) return;
		foreach (Node child in parent.GetChildren())
		{
			// RemoveChild detaches each node at once, because QueueFree only frees it at frame
			// end. Without the detach, old and new cells would both sit in the frame until then.
			parent.RemoveChild(child);
			child.QueueFree();
		}
	}

	// ---- 辅助技能页：固定 20 槽（2 行 × 10 列），已解锁辅助技能依次填入，其余为空槽 ----
	private readonly List<OfficialNineSlice> _auxSlotFrames = new();
	/// <summary>
	/// _visibleAuxSkills lists the unlocked entries in AUX_SKILLS_META order, so list index i is
	/// grid slot i. _auxCells has one entry per slot, with null for empty slots. _auxSel indexes
	/// _visibleAuxSkills, and _auxSelectedName carries the selection across rebuilds.
	/// </summary>
	private readonly List<AuxSkillMeta> _visibleAuxSkills = new();
	private readonly List<ClassicSkillCell> _auxCells = new();
	private int	_auxSel = -1;					// 默认未选中
	private string	_auxSelectedName = "";

	private OfficialNineSlice _auxIconFrame;
	private OfficialRichText _auxName;
	private OfficialRichText _auxDesc;
	private OfficialRichText _auxLevelVal;
	private OfficialRichText _auxEffectVal;
	private OfficialRichText _auxCostGold;
	private OfficialRichText _auxCostContrib;
	private OfficialButton _auxLearnBtn;

	private void BuildAuxTab(Control page)
	{
		// Clearing first keeps repeated builds from piling up stale frames or cells.
		_auxSlotFrames.Clear();
		_visibleAuxSkills.Clear();
		_auxCells.Clear();

		var grid = CreateContainer("AuxSkillGrid", GRID_X, GRID_Y, GRID_W, GRID_H);
		page.AddChild(grid);
		for (int i = 0; i < COLS * ROWS; i++)
		{
			int col = i % COLS;
			int row = i / COLS;
			var frame = CreateSkillSlotFrame(grid, $"AuxSlot{i}", col * SLOT_SZ, row * SLOT_SZ, SLOT_SZ);
			_auxSlotFrames.Add(frame);
		}

		float dividerY = GRID_Y + GRID_H + 8; // 分隔线距网格底部 8px
		CreateGoldDivider(page, "AuxDivider", GRID_X, dividerY, GRID_W);

		// Worked layout: dividerY = 10 + 100 + 8 = 118, so the icon and name start at 128 and the
		// description at 156. The text column starts at x 84 and is 432 px wide. Info rows fall at
		// 192, 226, 260 and 294, and the centered button sits at x 208, y 336.
		float detailY = dividerY + 2 + 8;
		_auxIconFrame = CreateSkillSlotFrame(page, "AuxDetailIcon", GRID_X, detailY, DETAIL_ICO_SZ);
		float textX = GRID_X + DETAIL_ICO_SZ + 12;
		float textW = GRID_W - DETAIL_ICO_SZ - 12;
		_auxName = OfficialModalHelper.CreateRichLabel(page, "AuxDetailName", textX, detailY, textW, 28, "", 16, 0, true, 16767334, 1);
		_auxDesc = OfficialModalHelper.CreateRichLabel(page, "AuxDetailDesc", textX, detailY + 28, textW, 28, "", 16, 0, true, 16117464, 1);

		const int rowStep = 34;  // 信息行步进
		detailY += 64;           // 图标 / 名称描述块下方
		_auxLevelVal = CreateInfoSlotRow(page, "AuxLevel", "技能等级:", GRID_X, detailY, GRID_W);
		detailY += rowStep;
		_auxEffectVal = CreateInfoSlotRow(page, "AuxEffect", "当前效果:", GRID_X, detailY, GRID_W);
		detailY += rowStep;
		_auxCostGold = CreateInfoSlotRow(page, "AuxGold", "消耗金钱:", GRID_X, detailY, GRID_W);
		detailY += rowStep;
		_auxCostContrib = CreateInfoSlotRow(page, "AuxContrib", "消耗帮贡:", GRID_X, detailY, GRID_W);
		detailY += rowStep;

		_auxLearnBtn = OfficialModalHelper.CreatePresetButton(page, "AuxLearnBtn",
			"学 习", GRID_X + (GRID_W - BTN_W) / 2, detailY + 8, BTN_W, 32, LearnAuxSkill, true);

		// Until a life-forge snapshot marks skills unlocked, this shows the empty-state detail
		// with a disabled button.
		RefreshAuxUI();
	}

	// 辅助技能等级、上限与费用均来自服务器返回的数据。
	private async void LearnAuxSkill()
	{
		// Only acts when the selection points into the visible list and the skill is still
		// unlocked in the current snapshot.
		if (_auxSel < 0 || _auxSel >= _visibleAuxSkills.Count) return;
		AuxSkillMeta meta = _visibleAuxSkills[_auxSel];
		if (!IsLifeSkillUnlocked(meta.Name)) return;
		int cur = LifeLevel(meta.Name);
		int max = AuxMaxLevel(meta);
		// The level check uses the snapshot's max when it is positive and the table default
		// otherwise. A maxed skill only gets a toast and sends no request.
		if (cur >= max)
		{
			ToastManager.Instance?.ShowToast("已满级", $"{meta.Name} 已达到上限 {max} 级", 2.0f, 0.4f);
			return;
		}
		var charSvc = ServiceLocator.Get<ICharacterService>();
		if (charSvc == null) return;
		// Sends the name and the level shown now. The displayed values change only when a new
		// life-forge snapshot arrives.
		await charSvc.LearnLifeSkillAsync(meta.Name, cur);
	}

	/// <summary>
	/// DefaultMaxLv is used only when the life-forge snapshot has no positive max level for this
	/// name.
	/// </summary>
	private record AuxSkillMeta(string Name, int DefaultMaxLv, string Desc);

	/// <summary>
	/// Table order fixes the grid order, and only unlocked entries are shown. The 13 entries fit
	/// within the 20 slots. The last four names also appear in LIFE_SKILLS, so once unlocked they
	/// show on both the auxiliary and life pages.
	/// </summary>
	private static readonly AuxSkillMeta[] AUX_SKILLS_META =
	{
		new("强身术",	140, "按比例提高角色气血上限（+1%/级）"),
		new("冥想",	140, "按比例提高角色魔法上限（+1%/级）"),
		new("强壮",	60, "提高角色基础气血上限（+15点/级）"),
		new("神速",	60,	"提高角色战斗速度（+1.5点/级）"),
		new("养生之道",	140,	"提高角色活力上限与在线回复效率"),
		new("健身术",	140,	"提高角色体力上限与在线回复效率"),
		new("烹饪技巧",	140,	"消耗活力制作各类恢复与属性烹饪"),
		new("中药医理",	140,	"消耗活力炼制各类三级战斗药品"),
		new("暗器技巧",	100,	"提高暗器类技能伤害与命中能力"),
		new("打造技巧",	140, "打造武器并提高打造熟练度上限"),
		new("裁缝技巧",	140, "制作头盔与衣甲并提高熟练度上限"),
		new("炼金术",	140, "制作项链、腰带与鞋靴并提高熟练度上限"),
		new("淬灵之术",	140, "制作灵饰并提高淬灵熟练度上限"),
	};

	/// <summary>
	/// The server value wins when it is present and positive. Example: with no entry, or with 0,
	/// 强身术 falls back to 140.
	/// </summary>
	private int AuxMaxLevel(AuxSkillMeta meta)
		=> _lifeForge?.MaxLevels?.TryGetValue(meta.Name, out var maxLevel) is true && maxLevel > 0 ? maxLevel : meta.DefaultMaxLv;

	/// <summary>
	/// A missing snapshot or a missing key yields 0. The same rule applies to the contribution
	/// lookup below.
	/// </summary>
	private int AuxNextSilver(string name)
		=> _lifeForge?.NextCostSilver?.TryGetValue(name, out var value) is true ? value : 0;

	private int AuxNextContrib(string name)
		=> _lifeForge?.NextCostContribution?.TryGetValue(name, out var value) is true ? value : 0;

	/// <summary>
	/// Effect text is computed from the level only. Example: 神速 at level 7 gives floor(10.5) = 10.
	/// 强身术 at level 140 shows its next level capped at 140. The crafting skills show proficiency
	/// and cap instead, with the cap defaulting to 1000.
	/// </summary>
	private string FormatAuxEffect(string name, int lv)
	{
		return name switch
		{
			"强身术" => $"气血上限 +{lv}%（下级 +{Math.Min(lv + 1, 140)}%）",
			"冥想" => $"魔法上限 +{lv}%（下级 +{Math.Min(lv + 1, 140)}%）",
			"强壮" => $"基础气血 +{lv * 15}（+15/级 · 上限60）",
			"神速" => $"战斗速度 +{(int)Math.Floor(lv * 1.5)}（+1.5/级 · 上限60）",
			"养生之道" => $"活力上限加成 +{lv * 4}（+4/级）",
			"健身术" => $"体力上限加成 +{lv * 4}（+4/级）",
			"炼金术" or "打造技巧" or "裁缝技巧" or "淬灵之术" => $"熟练度上限 {LifeCap(name)}（当前 {LifeProf(name)}）",
			_ => $"当前技艺等级 {lv} 级",
		};
	}

	private bool HasAuxListChanged(List<AuxSkillMeta> nextVisible)
	{
		// Any first run (no cells yet) counts as changed. Otherwise the lists must match name by
		// name, in order and case-sensitively. When they match, the cells are kept and only the
		// highlight and details are refreshed.
		if (_auxCells.Count == 0 || nextVisible.Count != _visibleAuxSkills.Count) return true;
		for (int i = 0; i < nextVisible.Count; i++)
		{
			if (!string.Equals(nextVisible[i].Name, _visibleAuxSkills[i].Name, StringComparison.Ordinal))
				return true;
		}
		return false;
	}

	private void RefreshAuxUI()
	{
		var nextVisible = new List<AuxSkillMeta>();
		foreach (var meta in AUX_SKILLS_META)
		{
			if (!IsLifeSkillUnlocked(meta.Name)) continue;
			nextVisible.Add(meta);
		}

		// On a rebuild, every slot is emptied and refilled: unlocked skills get bound, clickable
		// cells and the remaining slots get blank cells. This keeps _auxCells aligned one to one
		// with the slots.
		if (HasAuxListChanged(nextVisible))
		{
			_visibleAuxSkills.Clear();
			_visibleAuxSkills.AddRange(nextVisible);
			_auxCells.Clear();
			for (int i = 0; i < _auxSlotFrames.Count; i++)
			{
				var frame = _auxSlotFrames[i];
				ClearChildren(frame);

				if (i < _visibleAuxSkills.Count)
				{
					var meta = _visibleAuxSkills[i];
					var cell = OfficialSkillIconLoader.BindSkillCell(SkillCellFactory.Make(meta.Name, SLOT_SZ), null, false, null);
					cell.ShowBackgroundFrame = false;
					// The copies are needed because the for-loop variable i is shared across
					// iterations; a lambda capturing i directly would read its final value.
					int capturedIdx = i;
					string capturedName = meta.Name;
					cell.OnLeftClick += () =>
					{
						_auxSel = capturedIdx;
						_auxSelectedName = capturedName;
						RefreshAuxSelectionAndDetail();
					};
					frame.AddChild(cell);
					_auxCells.Add(cell);
				}
				else
				{
					var empty = SkillCellFactory.Make("", SLOT_SZ);
					empty.ShowBackgroundFrame = false;
					frame.AddChild(empty);
					_auxCells.Add(null);
				}
			}
		}

		if (_visibleAuxSkills.Count == 0)
		{
			_auxSel = -1;
			_auxSelectedName = "";
		}
		else
		{
			// The selection follows the skill name, not the slot. Example: with [强身术, 强壮] and 强壮
			// selected at 1, unlocking 冥想 gives [强身术, 冥想, 强壮] and the selection moves to index 2.
			// A name that is no longer visible falls back to index 0.
			int keptIdx = _visibleAuxSkills.FindIndex(m => string.Equals(m.Name, _auxSelectedName, StringComparison.Ordinal));
			_auxSel = keptIdx >= 0 ? keptIdx : 0;
			_auxSelectedName = _visibleAuxSkills[_auxSel].Name;
		}

		RefreshAuxSelectionAndDetail();
	}

	private void RefreshAuxSelectionAndDetail()
	{
		// Null entries are empty slots and are skipped, so only bound cells get the highlight.
		for (int i = 0; i < _auxCells.Count; i++)
			if (_auxCells[i] != null)
			{
				_auxCells[i].Selected = (i == _auxSel);
				_auxCells[i].Modulate = ClassicColorRules.WHITE;
			}
		if (_auxName == null) return;	// 详情区未构建
		// The detail icon is recreated on every call, so the old cell is removed first.
		ClearChildren(_auxIconFrame);
		if (_visibleAuxSkills.Count == 0 || _auxSel < 0 || _auxSel >= _visibleAuxSkills.Count)
		{
			_auxName.SetContent("暂无已解锁辅助技能");
			_auxDesc.SetContent("当前尚未解锁任何辅助技能");
			_auxLevelVal.SetContent("--");
			_auxEffectVal.SetContent("--");
			_auxCostGold.SetContent("--");
			_auxCostContrib.SetContent("--");
			if (_auxLearnBtn != null)
			{
				_auxLearnBtn.CaptionText = "学 习";
				_auxLearnBtn.SetDisabledState(true);
				_auxLearnBtn.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f);
			}
			return;
		}
		var meta = _visibleAuxSkills[_auxSel];
		int cur = LifeLevel(meta.Name);
		int max = AuxMaxLevel(meta);
		bool maxed = cur >= max;

		_auxName.SetContent(meta.Name);
		_auxDesc.SetContent(meta.Desc);
		_auxLevelVal.SetContent($"{cur} / {max}");
		_auxEffectVal.SetContent(FormatAuxEffect(meta.Name, cur));
		// A maxed skill shows placeholder cost texts instead of next-level prices.
		_auxCostGold.SetContent(maxed
			? "已达上限"
			: OfficialSkinPresets.FormatXyqCurrency(AuxNextSilver(meta.Name)));
		_auxCostContrib.SetContent(maxed
			? "---"
			: $"{AuxNextContrib(meta.Name)}（拥有 {_lifeForge?.Contribution ?? 0}）");
		if (_auxLearnBtn != null)
		{
			_auxLearnBtn.CaptionText = "学 习";
			// The button stays enabled even at max level and is only dimmed. A click still reaches
			// LearnAuxSkill, which shows the full-level toast.
			_auxLearnBtn.SetDisabledState(false);
			_auxLearnBtn.Modulate = maxed ? ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f) : ClassicColorRules.WHITE;
		}

		// 详情区图标：外框由详情槽底板提供，单元格自身不画底框
		var detailCell = OfficialSkillIconLoader.BindSkillCell(SkillCellFactory.Make(meta.Name, DETAIL_ICO_SZ), null, false, null);
		detailCell.ShowBackgroundFrame = false;
		detailCell.Modulate = ClassicColorRules.WHITE;
		_auxIconFrame.AddChild(detailCell);
	}

	// ==================== 修炼页 ====================
	//   上方虚拟列表（角色 / 召唤兽两组，组标题 + 已解锁行："名称 | 修炼 a/b | 修炼经验 x/y"）
	//   下方费用区（金钱 / 经验 / 贡献）与「选定」「学习」按钮
	//   点击行 = 选中并刷新费用区；「学习」= 发送修炼学习请求
	// ====================

	/// <summary>虚拟列表行 → (来源, 条目索引)；来源 -1 = 组标题，-2 = 空提示行。</summary>
	private readonly List<(int Source, int Idx)> _cultRowMap = new();
	/// <summary>
	/// The selection is stored as a source (0 = character, 1 = summon, −1 = none) plus an index
	/// into the full Items or PetItems list, not into the unlocked subset.
	/// </summary>
	private int _cultSelSource = -1;
	private int _cultSelIdx = -1;

	/// <summary>
	/// Stays null until the first sync or push, and the list treats null as empty.
	/// </summary>
	private CultSyncDto _cultSync;
	private OfficialScrollList _cultList;
	private OfficialRichText _cultCostGold;
	private OfficialRichText _cultCostExp;
	private OfficialRichText _cultCostContrib;
	private OfficialButton _cultLearnBtn;
	private OfficialButton _cultSelectBtn;

	private void BuildCultivationTab(Control page)
	{
		GameLog.D("[UI] SkillPanel BuildCultivationTab · 深色虚拟列表 角色5+召唤兽4");
		// Only the scroll list is kept from the returned tuple. The list spans y 10 to 290.
		_cultList = OfficialModalHelper.CreateScrollListWithBar(page, "Cult", GRID_X, GRID_Y, GRID_W, CULT_LIST_H, CULT_ROW_H, SCROLL_BAR_W, true).Item1;
		// The list calls these back per row index to get text color and disabled state, and raises
		// RowActivated when a row is clicked.
		_cultList.RowColorRgbResolver = ResolveCultRowColor;
		_cultList.RowDisabledResolver = ResolveCultRowDisabled;
		_cultList.RowActivated += SelectCultRow;

		const float RULE_Y = 296f;
		CreateGoldDivider(page, "CultDivider1", GRID_X, RULE_Y, GRID_W);

		// Worked layout: the divider sits at 296, costs at 306, the second divider at 306 + 62 =
		// 368, and the buttons at 382. 选定 is at x 76 and 学习 at x 16 + 500 − 60 − 116 = 340, with
		// the hint line at y 422.
		float costY = RULE_Y + 2f + 8f;
		BuildCultCostSection(page, costY);

		float divider2Y = costY + 60f + 2f;  // 费用区高 60（标题 24 + 间距 2 + 数值框 28 + 余量）
		CreateGoldDivider(page, "CultDivider2", GRID_X, divider2Y, GRID_W);

		float btnY = divider2Y + 2f + 8f + 4f;
		const float btnInset = 60f;
			_cultSelectBtn = OfficialModalHelper.CreatePresetButton(page, "CultSelectBtn",
				"选 定", GRID_X + btnInset, btnY, BTN_W, 32, OnCultSelectClicked, false);
			_cultLearnBtn = OfficialModalHelper.CreatePresetButton(page, "CultLearnBtn",
				"学 习", GRID_X + GRID_W - btnInset - BTN_W, btnY, BTN_W, 32, OnCultLearnClicked, true);
			// 操作提示
			OfficialModalHelper.CreateRichLabel(page, "CultHint",
				6, btnY + 32 + 8, 520, 24,
			"(左击=单次 · Ctrl=50次 · Shift=循环至升级或资源不足)", 16, 1, true, 16117464, 1);
		// With no snapshot yet, this shows a single empty-hint row and "--" costs with disabled
		// buttons.
		BuildCultRows();
		RefreshCultCost();
	}

	private void BuildCultCostSection(Control page, float y)
	{
		const float gap = 12f;
		// Three equal columns with 12 px gaps: (500 − 24) / 3 ≈ 158.67 px each, starting at x 16,
		// about 186.67 and about 357.33.
		float labelW = (GRID_W - gap * 2f) / 3f;
		_cultCostGold = CreateCultCostSlot(page, "CultCostGold", "金钱", GRID_X, y, labelW);
		_cultCostExp = CreateCultCostSlot(page, "CultCostExp", "经验", GRID_X + labelW + gap, y, labelW);
		_cultCostContrib = CreateCultCostSlot(page, "CultCostContrib", "贡献", GRID_X + (labelW + gap) * 2f, y, labelW);
	}

	private static OfficialRichText CreateCultCostSlot(Control page, string nameKey, string title, float x, float y, float w)
	{
		OfficialModalHelper.CreateRichLabel(page, nameKey + "Lbl", x, y, w, 24f, title, 16, 1, true, 16117464, 1);
		float valueY = y + 24f + 2f;
		// 数值底框宽度随费用列宽
		OfficialModalHelper.CreateLightSlotBar(page, nameKey + "Slot", x, valueY, w, INFO_ROW_H);
		return OfficialModalHelper.CreateRichLabel(page, nameKey + "Val",
			x + 4f, valueY, System.Math.Max(1f, w - 8f), INFO_ROW_H, "--", 16, 1, true, 1184803, 0);
	}

	private async void SyncCultivation()
	{
		CultSyncDto r = await CultivationClient.SyncAsync();
		// The panel may have been freed while awaiting, so nothing is touched unless the instance
		// is still valid.
		if (!IsInstanceValid(this)) return;
		// A null reply becomes an empty DTO, so the list falls back to the empty-hint row.
		_cultSync = r ?? new CultSyncDto();
		BuildCultRows();
		RefreshCultCost();
	}

	/// <summary>外部推送的修炼同步数据直接灌入 UI。</summary>
	public void ApplyCultivationSync(CultSyncDto dto)
	{
		// Unlike SyncCultivation, a null push is ignored and the current display is kept.
		if (dto == null) return;
		_cultSync = dto;
		BuildCultRows();
		RefreshCultCost();
	}

	/// <summary>重建虚拟列表（角色 / 召唤兽两组，仅已解锁项）。</summary>
	private void BuildCultRows()
	{
		// _cultRowMap is rebuilt in step with the captions, so row i of the list always maps to
		// entry i of the map.
		if (_cultList == null) return;
		_cultRowMap.Clear();
		var charItems = _cultSync?.Items ?? new List<CultEntryDto>();
		var petItems = _cultSync?.PetItems ?? new List<CultEntryDto>();
		var charUnlocked = new List<(int Idx, CultEntryDto Dto)>();
		for (int i = 0; i < charItems.Count; i++)
			if (charItems[i].Unlocked) charUnlocked.Add((i, charItems[i]));
		var petUnlocked = new List<(int Idx, CultEntryDto Dto)>();
		for (int i = 0; i < petItems.Count; i++)
			if (petItems[i].Unlocked) petUnlocked.Add((i, petItems[i]));

		// 当前选中无效时回落首个已解锁项（角色优先）。
		bool currentValid = false;
		// A selection is still valid only if the same source and original index is unlocked in the
		// new snapshot. Otherwise it falls back to the first unlocked character entry, then the
		// first pet entry, then none.
		if (_cultSelSource == 0) currentValid = charUnlocked.Exists(x => x.Idx == _cultSelIdx);
		else if (_cultSelSource == 1) currentValid = petUnlocked.Exists(x => x.Idx == _cultSelIdx);
		if (!currentValid)
		{
			if (charUnlocked.Count > 0) { _cultSelSource = 0; _cultSelIdx = charUnlocked[0].Idx; }
			else if (petUnlocked.Count > 0) { _cultSelSource = 1; _cultSelIdx = petUnlocked[0].Idx; }
			else { _cultSelSource = -1; _cultSelIdx = -1; }
		}

		var captions = new List<string>();
		int selectedRowIdx = -1;
		if (charUnlocked.Count == 0 && petUnlocked.Count == 0)
		{
			_cultRowMap.Add((-2, -1));
			captions.Add("暂无已解锁修炼技能");
		}
		else
		{
			if (charUnlocked.Count > 0)
				AppendCultGroup("角色修炼技能", charUnlocked, 0, captions, ref selectedRowIdx);
			if (petUnlocked.Count > 0)
				AppendCultGroup("召唤兽修炼技能", petUnlocked, 1, captions, ref selectedRowIdx);
		}

		// Example: unlocked character entries at indices 0 and 3 and a pet entry at 1 give rows 0
		// = title, 1 = (0,0), 2 = (0,3), 3 = title, 4 = (1,1). A selection of (0,3) passes row 2,
		// and an empty selection passes −1.
		_cultList.SetVirtualOptions(captions.ToArray(), OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"), selectedRowIdx);
	}

	private void AppendCultGroup(string title, List<(int Idx, CultEntryDto Dto)> items, int source, List<string> captions, ref int selectedRowIdx)
	{
		// A group title row stores −1 as its source and the group's source in the Idx slot.
		_cultRowMap.Add((-1, source));
		captions.Add("【" + title + "】");
		// 组内按当前 source/idx 定位选中行。
		for (int i = 0; i < items.Count; i++)
		{
			var (idx, dto) = items[i];
			// The row index is read before the entry is added, so it equals the position of the
			// row being appended.
			int rowIdx = _cultRowMap.Count;
			if (_cultSelSource == source && _cultSelIdx == idx) selectedRowIdx = rowIdx;
			string nameText = dto.IsCurrent ? dto.Name + " [选定]" : dto.Name;
			string levelText = $"修炼: {dto.Level}/{dto.Cap}";
			// An entry with CanLearn false shows the full text instead of the experience numbers.
			string expText = dto.CanLearn ? $"修炼经验: {dto.Exp}/{dto.ExpToNext}" : "修炼经验: 已满";
			_cultRowMap.Add((source, idx));
			captions.Add($"  {nameText}   |   {levelText}   |   {expText}");
		}
	}

	// 行文字色：组标题 #FFD966 / 空提示 #9AA4B2 / 当前选定项 #6DF33A / 其余 0（默认色）。
	private int ResolveCultRowColor(int rowIdx)
	{
		// Out-of-range rows and ordinary rows return 0. After the −1 check, the only remaining
		// negative source is −2, the empty hint. The current marker is read from the live
		// snapshot, not from the caption.
		if (rowIdx < 0 || rowIdx >= _cultRowMap.Count) return 0; // 默认色
		var (source, itemIdx) = _cultRowMap[rowIdx];
		if (source == -1) return 16767334;   // 组标题 #FFD966
		if (source < 0) return 10134706;   // 空提示行 #9AA4B2
		var list = source == 1 ? _cultSync?.PetItems : _cultSync?.Items;
		if (list != null && itemIdx >= 0 && itemIdx < list.Count && list[itemIdx].IsCurrent)
			return 7205690;	// 当前选定项 #6DF33A
		return 0; // 默认样式
	}

	/// <summary>
	/// Only the empty-hint row and out-of-range indices are disabled. Group titles stay clickable,
	/// and SelectCultRow restores the previous selection when one is clicked.
	/// </summary>
	private bool ResolveCultRowDisabled(int rowIdx) => rowIdx < 0 || rowIdx >= _cultRowMap.Count || _cultRowMap[rowIdx].Source == -2;

	private int FindSelectedCultRowIndex()
	{
		// Returns −1 when nothing matches, for example when no entry is selected, because no row
		// is keyed (−1, −1).
		for (int i = 0; i < _cultRowMap.Count; i++)
			if (_cultRowMap[i].Source == _cultSelSource && _cultRowMap[i].Idx == _cultSelIdx)
				return i;
		return -1;
	}

	// 当前选中项（修炼同步数据里按来源与索引对应的那一项）
	private CultEntryDto SelectedCultEntry(out bool isPet)
	{
		// isPet is set before the early returns, so callers get it even when the result is null.
		// An index past the end of the list, for example after the snapshot shrank, yields null.
		isPet = _cultSelSource == 1;
		if (_cultSync == null || _cultSelSource < 0 || _cultSelIdx < 0) return null;
		var list = isPet ? _cultSync.PetItems : _cultSync.Items;
		if (list == null || _cultSelIdx >= list.Count) return null;
		return list[_cultSelIdx];
	}

	// 点修炼虚拟行 = 选中（刷新费用区）；点组标题 / 空提示则恢复原选中行
	private void SelectCultRow(int rowIdx)
	{
			if (rowIdx < 0 || rowIdx >= _cultRowMap.Count) return;
			var (source, itemIdx) = _cultRowMap[rowIdx];
			// Clicking a title or hint row would move the list highlight, so the highlight is put
			// back on the stored selection, or cleared when there is none.
			if (source < 0)
		{
			_cultList?.SetSelectedIndex(FindSelectedCultRowIndex());
			return;
		}
		_cultSelSource = source;
		_cultSelIdx = itemIdx;
		_cultList?.SetSelectedIndex(rowIdx);
		RefreshCultCost();
		GameLog.D($"[UI] SkillPanel 修炼选中 source={source} idx={itemIdx}(row={rowIdx})");
	}

	// 刷新修炼费用区文本 + 按钮禁用态（容器未建好时静默跳过）
	private void RefreshCultCost()
	{
		// There are three states. With no usable entry, both buttons are disabled. At the cap, the
		// costs show "--" and both buttons stay enabled, with 学习 dimmed. Otherwise the next-level
		// costs are shown with both buttons active.
		if (_cultCostGold == null) return;
		var entry = SelectedCultEntry(out _);
		if (entry == null || !entry.Unlocked)
		{
			_cultCostGold.SetContent("--");
			_cultCostExp.SetContent("--");
			_cultCostContrib.SetContent("--");
			if (_cultLearnBtn != null) { _cultLearnBtn.CaptionText = "学 习"; _cultLearnBtn.SetDisabledState(true); _cultLearnBtn.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f); }
			if (_cultSelectBtn != null) { _cultSelectBtn.SetDisabledState(true); _cultSelectBtn.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f); }
			return;
		}

		// 修炼已满（CanLearn=false）时「学习」仍可点击（点击提示已到上限），仅置灰显示。
		if (_cultLearnBtn != null) _cultLearnBtn.CaptionText = "学 习";
		if (!entry.CanLearn)
		{
			_cultCostGold.SetContent("--");
			_cultCostExp.SetContent("--");
			_cultCostContrib.SetContent("--");
			if (_cultLearnBtn != null) { _cultLearnBtn.SetDisabledState(false); _cultLearnBtn.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f); }
			if (_cultSelectBtn != null) { _cultSelectBtn.SetDisabledState(false); _cultSelectBtn.Modulate = ClassicColorRules.WHITE; }
			return;
		}
		_cultCostGold.SetContent(OfficialSkinPresets.FormatXyqCurrency(entry.NextCostSilver));
		// "N0" formats with no decimals and with the current culture's group separators.
		_cultCostExp.SetContent(entry.NextCostExp.ToString("N0"));
		_cultCostContrib.SetContent(entry.NextCostContribution.ToString());
		if (_cultLearnBtn != null)
		{
			_cultLearnBtn.SetDisabledState(false);
			_cultLearnBtn.Modulate = ClassicColorRules.WHITE;
		}
		if (_cultSelectBtn != null)
		{
			_cultSelectBtn.SetDisabledState(false);
			_cultSelectBtn.Modulate = ClassicColorRules.WHITE;
		}
	}

	private async void OnCultLearnClicked()
	{
		var entry = SelectedCultEntry(out bool isPet);
		if (entry == null)
		{
			ToastManager.Instance?.ShowToast("修炼", "暂无已解锁修炼项", 2.0f, 0.4f);
			return;
		}
		// A locked entry is ignored without a toast.
		if (!entry.Unlocked) return;  // 未解锁不应走到这里（按钮已禁用）
		if (!entry.CanLearn)
		{
			ToastManager.Instance?.ShowToast("修炼", $"{entry.Name} 已到上限 {entry.Cap}", 2.0f, 0.4f);
			return;
		}
		// Shift takes precedence over Ctrl when both are held. The mode is read at click time from
		// the live keyboard state.
		int mode = Input.IsKeyPressed(Key.Shift) ? 2 : (Input.IsKeyPressed(Key.Ctrl) ? 1 : 0);
		GameLog.D($"[Skill] 修炼学习请求 → {entry.Key} isPet={isPet} mode={mode}");
		CultSyncDto dto = await CultivationClient.LearnAsync(entry.Key, isPet, mode);
		if (!IsInstanceValid(this)) return;
		// A non-null reply replaces the whole snapshot and rebuilds the rows and costs. A null
		// reply leaves the display unchanged.
		if (dto != null) { _cultSync = dto; BuildCultRows(); RefreshCultCost(); }
	}

	/// <summary>点「选定」= 把当前选中修炼项设为当前修炼项。</summary>
	private async void OnCultSelectClicked()
	{
		var entry = SelectedCultEntry(out bool isPet);
		if (entry == null)
		{
			ToastManager.Instance?.ShowToast("选定修炼", "暂无已解锁修炼项", 2.0f, 0.4f);
			return;
		}
		// Sends the entry's key and pet flag. The returned snapshot is applied the same way as a
		// learn reply, so the [选定] marker and green color move to the new entry.
		if (!entry.Unlocked) return;
		GameLog.D($"[Skill] 选定修炼项 → {entry.Key} isPet={isPet}");
		CultSyncDto dto = await CultivationClient.SetCurrentAsync(entry.Key, isPet);
		if (!IsInstanceValid(this)) return;
		if (dto != null) { _cultSync = dto; BuildCultRows(); RefreshCultCost(); }
	}

	// ==================== 生活页（20 槽网格 + 详情）====================

	private readonly List<OfficialNineSlice> _lifeSlotFrames = new();  // 20 槽底板
	/// <summary>
	/// _visibleLifeSkills follows LIFE_SKILLS order, so list index i is grid slot i. _lifeCells
	/// holds one entry per slot, with null for empty slots.
	/// </summary>
	private readonly List<(string Name, string Source)> _visibleLifeSkills = new();
	private readonly List<ClassicSkillCell> _lifeCells = new();
	private int _lifeSel = -1;
	private string _lifeSelectedName = "";

	/// <summary>
	/// The same snapshot is read by the auxiliary page, so replacing it must be followed by
	/// refreshing both pages.
	/// </summary>
	private LifeSyncDto _lifeForge;
	private OfficialRichText _lifeName;
	private OfficialRichText _lifeLevelVal;
	private OfficialRichText _lifeProfVal;
	private OfficialRichText _lifeContribVal;
	private OfficialButton _lifeLearnBtn;

	/// <summary>
	/// Returns false while no snapshot is loaded, so both grids start empty.
	/// </summary>
	private bool IsLifeSkillUnlocked(string name)
		=> _lifeForge?.UnlockedSkills != null &&
			AccountSkillUnlockHelper.IsUnlocked(
				_lifeForge.UnlockedSkills, name);

	/// <summary>
	/// At most four of the 20 life slots can ever be filled.
	/// </summary>
	private static readonly (string Name, string Source)[] LIFE_SKILLS = new[]
	{
		("打造技巧",  "武器"),
		("裁缝技巧",  "头盔/项链/腰带/鞋"),
		("炼金术",    "衣服(及召唤兽装备)"),
		("淬灵之术",  "灵饰"),
	};

	private void BuildLifeTab(Control page)
	{
		_lifeSlotFrames.Clear();
		_visibleLifeSkills.Clear();
		_lifeCells.Clear();

		var grid = CreateContainer("LifeSkillGrid", GRID_X, GRID_Y, GRID_W, GRID_H);
		page.AddChild(grid);
		for (int i = 0; i < COLS * ROWS; i++)
		{
			int col = i % COLS;
			int row = i / COLS;
			var frame = CreateSkillSlotFrame(grid, $"LifeSlot{i}", col * SLOT_SZ, row * SLOT_SZ, SLOT_SZ);
			_lifeSlotFrames.Add(frame);
		}

		// Worked layout: the divider is at 118, the name at 128, the rows at 162, 196 and 230, and
		// the centered button at y 272.
		int dividerY = GRID_Y + GRID_H + 8; // 分隔线距网格底部 8px
		CreateGoldDivider(page, "LifeDivider", GRID_X, dividerY, GRID_W);

		int detailY = dividerY + 2 + 8;
		_lifeName = OfficialModalHelper.CreateRichLabel(page, "LifeSkillName",
			GRID_X, detailY, GRID_W, 28, "",
			16, 0, true, 16767334, 1);

		const int INFO_ROW_H2 = 34;  // 信息行步进
		detailY += 34;  // 名称行下方第一行
		_lifeLevelVal = CreateInfoSlotRow(page, "LifeLevel",
			"技能等级:", GRID_X, detailY, GRID_W, hintText: null);
		detailY += INFO_ROW_H2;
		_lifeProfVal = CreateInfoSlotRow(page, "LifeProf",
			"熟练度:", GRID_X, detailY, GRID_W, hintText: null);
		detailY += INFO_ROW_H2;
		_lifeContribVal = CreateInfoSlotRow(page, "LifeContrib",
			"帮贡:", GRID_X, detailY, GRID_W, hintText: null);
		detailY += INFO_ROW_H2;

		_lifeLearnBtn = OfficialModalHelper.CreatePresetButton(page, "LifeLearnBtn",
			"学 习", GRID_X + (GRID_W - BTN_W) / 2, detailY + 8, BTN_W, 32, LearnLife, true);

		RefreshLifeUI();
	}

	// 生活技能值来自服务器返回的数据；客户端只展示进度，学习请求交给服务器校验。

	private int LifeLevel(string n) => _lifeForge?.SkillLevels?.TryGetValue(n, out var v) == true ? v : 0;
	/// <summary>
	/// Missing data gives level 0 and proficiency 0, and the proficiency cap falls back to 1000.
	/// </summary>
	private int LifeProf(string n)  => _lifeForge?.Proficiency?.TryGetValue(n, out var v) == true ? v : 0;
	private int LifeCap(string n)   => _lifeForge?.ProficiencyCap?.TryGetValue(n, out var v) == true ? v : 1000;

	/// <summary>已解锁生活技能列表（按 LIFE_SKILLS 顺序）是否与当前显示不同。</summary>
	private bool HasLifeListChanged(List<(string Name, string Source)> nextVisible)
	{
		// Uses the same rule as HasAuxListChanged: the first run, a length change or a name
		// mismatch at any position forces a rebuild of the slot cells.
		if (_lifeCells.Count == 0 || nextVisible.Count != _visibleLifeSkills.Count) return true;
		for (int i = 0; i < nextVisible.Count; i++)
		{
			if (!string.Equals(nextVisible[i].Name, _visibleLifeSkills[i].Name, StringComparison.Ordinal))
				return true;
		}
		return false;
	}

	private void RefreshLifeUI()
	{
		var nextVisible = new List<(string Name, string Source)>();
		for (int i = 0; i < LIFE_SKILLS.Length; i++)
		{
			if (IsLifeSkillUnlocked(LIFE_SKILLS[i].Name))
				nextVisible.Add(LIFE_SKILLS[i]);
		}

		// On a rebuild, every slot is cleared and refilled so _lifeCells stays aligned with
		// _lifeSlotFrames. Click closures use per-iteration copies of the index and name.
		if (HasLifeListChanged(nextVisible))
		{
			_visibleLifeSkills.Clear();
			_visibleLifeSkills.AddRange(nextVisible);
			_lifeCells.Clear();
			for (int i = 0; i < _lifeSlotFrames.Count; i++)
			{
				var frame = _lifeSlotFrames[i];
				ClearChildren(frame);
				if (i < _visibleLifeSkills.Count)
				{
					string cachedName = _visibleLifeSkills[i].Name;
					var cell = OfficialSkillIconLoader.BindSkillCell(SkillCellFactory.Make(cachedName, SLOT_SZ), null, false, null);
					cell.ShowBackgroundFrame = false;
					int capturedIdx = i;
					string capturedName = cachedName;
					cell.OnLeftClick += () =>
					{
						_lifeSel = capturedIdx;
						_lifeSelectedName = capturedName;
						RefreshLifeSelectionAndDetail();
					};
					frame.AddChild(cell);
					_lifeCells.Add(cell);
				}
				else
				{
					var empty = SkillCellFactory.Make("", SLOT_SZ);
					empty.ShowBackgroundFrame = false;
					frame.AddChild(empty);
					_lifeCells.Add(null);
				}
			}
		}

		if (_visibleLifeSkills.Count == 0)
		{
			_lifeSel = -1;
			_lifeSelectedName = "";
		}
		else
		{
			// The selection is kept by name across rebuilds. A name that is no longer visible
			// falls back to slot 0, and an empty list clears the selection.
			int keptIdx = _visibleLifeSkills.FindIndex(x => string.Equals(x.Name, _lifeSelectedName, StringComparison.Ordinal));
			_lifeSel = keptIdx >= 0 ? keptIdx : 0;
			_lifeSelectedName = _visibleLifeSkills[_lifeSel].Name;
		}

		RefreshLifeSelectionAndDetail();
	}

	private void RefreshLifeSelectionAndDetail()
	{
		for (int i = 0; i < _lifeCells.Count; i++)
			if (_lifeCells[i] != null)
			{
				_lifeCells[i].Selected = (i == _lifeSel);
				_lifeCells[i].Modulate = ClassicColorRules.WHITE;
			}
		if (_lifeName == null) return;
		if (_visibleLifeSkills.Count == 0 || _lifeSel < 0 || _lifeSel >= _visibleLifeSkills.Count)
		{
			_lifeName.SetContent("暂无已解锁生活技能");
			_lifeLevelVal.SetContent("--");
			_lifeProfVal.SetContent("--");
			// The contribution value still shows in the empty state, and reads "0" when no
			// snapshot is loaded.
			_lifeContribVal.SetContent(_lifeForge?.Contribution.ToString() ?? "0");
			if (_lifeLearnBtn != null)
			{
				_lifeLearnBtn.CaptionText = "学 习";
				_lifeLearnBtn.SetDisabledState(true);
				_lifeLearnBtn.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f);
			}
			return;
		}

		string n = _visibleLifeSkills[_lifeSel].Name;
		// The max level comes from the snapshot when it is positive, and is 140 otherwise.
		int maxLv = (_lifeForge?.MaxLevels != null && _lifeForge.MaxLevels.TryGetValue(n, out var ml) && ml > 0) ? ml : 140;
		_lifeName.SetContent(n);
		_lifeLevelVal.SetContent($"{LifeLevel(n)} / {maxLv}");
		_lifeProfVal.SetContent($"{LifeProf(n)} / {LifeCap(n)}");
		_lifeContribVal.SetContent(_lifeForge?.Contribution.ToString() ?? "0");
		if (_lifeLearnBtn != null)
		{
				_lifeLearnBtn.CaptionText = "学 习";
				_lifeLearnBtn.SetDisabledState(false);
				// The button stays enabled at max level and is only dimmed. LearnLife sends the
				// request without a level check of its own.
				_lifeLearnBtn.Modulate = LifeLevel(n) >= maxLv ? ClassicColorRules.With(ClassicColorRules.WHITE, 0.45f) : ClassicColorRules.WHITE;
		}
	}

	private async void SyncLifeForge()
	{
		var charSvc = ServiceLocator.Get<DORSAREN.Client.Services.ICharacterService>();
		if (charSvc == null) return;
		// This fetch uses the character service, not CultivationClient.
		var dto = await charSvc.LifeForgeSyncAsync();
		if (!IsInstanceValid(this)) return;
		// A null reply keeps the previous snapshot. Otherwise both the auxiliary and life pages
		// are refreshed, because both read _lifeForge.
		if (dto != null) { _lifeForge = dto; RefreshAuxUI(); RefreshLifeUI(); }
	}

	/// <summary>外部灌入的生活技艺同步数据。</summary>
	public void ApplyLifeForge(LifeSyncDto dto)
	{
		// A null push is ignored. A non-null one refreshes both pages exactly as a successful
		// SyncLifeForge does.
		if (dto != null)
		{
			_lifeForge = dto;
			RefreshAuxUI();
			RefreshLifeUI();
		}
	}

	private async void LearnLife()
	{
		// The selection must point into the visible list, and the skill must still be unlocked in
		// the current snapshot.
		if (_lifeSel < 0 || _lifeSel >= _visibleLifeSkills.Count) return;
		string name = _visibleLifeSkills[_lifeSel].Name;
		if (!IsLifeSkillUnlocked(name)) return;  // 未解锁不应走到这里
		var charSvc = ServiceLocator.Get<ICharacterService>();
		if (charSvc == null) return;
		int cur = LifeLevel(name);
		// 当前等级随请求发送，上限与费用由服务器校验。
		await charSvc.LearnLifeSkillAsync(name, cur);
	}
}
