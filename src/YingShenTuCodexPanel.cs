/*
 * Shows a codex window. Catalog entries are sorted into six volume tabs and listed on the left,
 * and the selected entry's page is shown on the right with a yang face and a yin face the player
 * can flip between. Data arrives through ApplyViewState, which replaces the whole view state.
 * RefreshAllViews then resolves any pending focus request, RefreshEntryList filters the active
 * volume into _visibleEntries, and RefreshDetailFolio restyles and fills the page for the selected
 * row. Selection is carried across refreshes by entry id rather than row index. The panel raises
 * RefreshRequested and EntryInspected for its owner, and for admins offers a story run that closes
 * the window, teleports and plays a scene through two server requests.
 */
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN;

/// <summary>
/// 影神图 — 官服式窗口，「影 神 图」标题、分卷页签与阴阳双册翻阅；本文件只绑定逻辑。
/// </summary>
public partial class YingShenTuCodexPanel : BasePanel
{
	public const int WINDOW_ID = 63;

	/// <summary>
	/// Array order is the tab index used by _selectedVolumeIndex and the tab bar. Each Id is
	/// compared case-insensitively with an entry's VolumeKey, so an entry whose key matches no tab
	/// appears in no list.
	/// </summary>
	private static readonly (string Id, string Label)[] VOLUME_TABS =
	{
		("mortal", "红尘卷"),
		("companion", "同行卷"),
		("sect", "宗门卷"),
		("world", "世事卷"),
		("demon", "百妖卷"),
		("anecdote", "趣闻卷"),
	};

	private OfficialRichText _windowTitle;
	private OfficialTabGroup _volumeTabs;
	private OfficialScrollList _entryList;
	private OfficialNineSlice _folioCard;
	private OfficialSectionHeader _folioHeader;
	private OfficialRichText _folioMetaLabel;
	private OfficialButton _flipButton;
	private OfficialScrollList _folioBodyScroll;
	private OfficialScrollBar _folioBodyScrollBar;
	private OfficialRichText _folioBodyRich;
	private OfficialButton _experienceButton;

	/// <summary>
	/// Layout numbers saved by BuildLayout so that UpdateFolioBodyLayout can recompute the body
	/// area on every page refresh without rebuilding widgets.
	/// </summary>
	private float _folioPad;
	private float _folioMetaY;
	private float _folioCardH;

	/// <summary>
	/// Replaced wholesale by ApplyViewState, which substitutes an empty state for null, so this
	/// field is never null.
	/// </summary>
	private YingShenTuCodexViewState _state = new();
	/// <summary>
	/// Entries of the active volume sorted by SortOrder; row i of the entry list is
	/// _visibleEntries[i], so row indices from the list index straight into it.
	/// </summary>
	private readonly List<YingShenTuEntryViewItem> _visibleEntries = new();
	private int _selectedVolumeIndex;
	/// <summary>
	/// -1 means no row is selected, which makes RefreshDetailFolio show the empty-volume or syncing
	/// text.
	/// </summary>
	private int _selectedEntryIndex = -1;
	private bool _showingYinFace;
	private bool _experiencingStory;
	/// <summary>
	/// _selectedEntryId survives catalog refreshes and is matched back to a row by id.
	/// _pendingFocusEntryId holds a FocusEntry request until an entry with that id shows up in
	/// _state, and is cleared only then.
	/// </summary>
	private string _selectedEntryId = string.Empty;
	private string _pendingFocusEntryId = string.Empty;

	/// <summary>
	/// Set in _Ready and cleared in _ExitTree only while it still points at this panel, so a panel
	/// leaving the tree after another has registered does not clear the other's reference.
	/// </summary>
	public static YingShenTuCodexPanel Instance { get; private set; }

	/// <summary>窗口尺寸：858×589</summary>
	private static float PanelW => 858f;
	private static float PanelH => 589f;

	protected override bool ShowTierBorder => false;
	protected override bool ShowTierBackground => false;
	public Action RefreshRequested { get; set; }
	public Action<string, bool> EntryInspected { get; set; }

	public override void _Ready()
	{
		// Flags are assigned before base._Ready is called. BuildLayout must run before
		// ApplyViewState, because the refreshes write into widgets it creates; they null-check
		// those widgets, so without it the page would simply stay blank.
		Instance = this;
		Tier = ContainerTier.T1_Core;
		HasTitleBar = false;
		IsDraggable = true;
		IsCloseable = true;
		base._Ready();
		MouseFilter = MouseFilterEnum.Stop;

		BuildLayout();
		YingShenTuNetClient.EnsurePushHandlersRegistered();
		// The default refresh is a fire-and-forget catalog fetch, installed only when nothing has
		// assigned RefreshRequested before the panel became ready.
		RefreshRequested ??= () => { _ = YingShenTuNetClient.FetchCatalogAsync(null); };
		ApplyViewState(_state);
		CenterOnGameArea();
		GameLog.D("[YingShenTuCodexPanel] _Ready complete");
	}

	public override void _ExitTree()
	{
		if (Instance == this)
		{
			Instance = null;
		}
		base._ExitTree();
	}

	public override void _Input(InputEvent @event)
	{
		base._Input(@event);
		if (!Visible)
		{
			return;
		}

		// F5 refreshes only while the panel is visible and the pointer is over it. Key repeats are
		// ignored, and the event is marked handled so other nodes do not also react.
		if (@event is InputEventKey key
			&& key.Pressed
			&& !key.Echo
			&& key.Keycode == Key.F5
			&& UiInputGuard.IsHoverWithin(this))
		{
			RequestRefresh();
			GetViewport().SetInputAsHandled();
		}
	}

	public override void _GuiInput(InputEvent @event)
	{
		base._GuiInput(@event);
		// Re-clamped on every mouse motion over the panel, so dragging cannot push it outside the
		// game area.
		if (@event is InputEventMouseMotion)
		{
			ClampToGameArea();
		}
	}

	private void ClampToGameArea()
	{
		// Example: with the 858-wide panel, X may range from 0 to GAME_W − 858. If the game area
		// is narrower than the panel, Math.Max makes the upper bound 0 and the panel is pinned to
		// the left edge.
		float x = Mathf.Clamp(Position.X, 0f, Math.Max(0f, UIManager.GAME_W - Size.X));
		float y = Mathf.Clamp(Position.Y, 0f, Math.Max(0f, UIManager.GAME_H - Size.Y));
		Position = OfficialSkinPresets.Vec(x, y);
	}

	public override void OnOpened()
	{
		base.OnOpened();
		// The cached state is drawn at once, then a fresh catalog is requested; any result comes
		// back through ApplyViewState.
		CenterOnGameArea();
		RefreshAllViews();
		RequestRefresh();
	}

	public override void OnClosed()
	{
		base.OnClosed();
		TooltipManager.Instance?.HideTooltip();
	}

	public void ApplyViewState(YingShenTuCodexViewState state)
	{
		// Before the node is ready only the state is stored; _Ready later passes _state back
		// through here and draws it.
		_state = state ?? new YingShenTuCodexViewState();
		if (IsNodeReady())
		{
			RefreshAllViews();
		}
	}

	public void SelectVolume(string volumeKey)
	{
		// An unknown key leaves the current volume unchanged.
		for (int i = 0; i < VOLUME_TABS.Length; i++)
		{
			if (string.Equals(VOLUME_TABS[i].Id, volumeKey, StringComparison.OrdinalIgnoreCase))
			{
				SelectVolumeIndex(i);
				return;
			}
		}
	}

	public static bool OpenToEntry(string entryId)
	{
		if (string.IsNullOrWhiteSpace(entryId))
		{
			return false;
		}

		var wm = UIManager.Instance?.GetWindowManager();
		// Falls back to the existing Instance when there is no window manager; with neither,
		// nothing can be opened and false is returned.
		var panel = wm?.GetOrCreatePanel<YingShenTuCodexPanel>(WINDOW_ID) ?? Instance;
		if (panel == null)
		{
			return false;
		}

		wm?.ShowWindow(WINDOW_ID);
		// A true result only means a panel was found, not that the entry exists in the catalog.
		panel.FocusEntry(entryId.Trim());
		return true;
	}

	public void FocusEntry(string entryId)
	{
		if (string.IsNullOrWhiteSpace(entryId))
		{
			return;
		}
		// The id also becomes the current selection, so it is kept if the entry is already listed.
		// The pending copy is what switches the volume, and it waits for a later ApplyViewState if
		// the entry is not yet known.
		_pendingFocusEntryId = entryId.Trim();
		_selectedEntryId = _pendingFocusEntryId;
		if (IsNodeReady())
		{
			RefreshAllViews();
		}
	}

	private void BuildLayout()
	{
		// Worked sizes: innerW = 858 − 48 = 810, and each tab cell is floor((810 − 30) / 6) = 130
		// wide. Content starts at 39 + 28 + 6 + 8 = 81 below the gold divider, so both columns are
		// 589 − 81 − 18 = 490 tall. The right card starts at x 316 and is 810 − 280 − 12 = 518
		// wide.
		float w = PanelW;
		float h = PanelH;
		float docLeft = 24f;
		float contentTop = 39f;
		float innerW = w - docLeft * 2f;

		OfficialSkinPresets.ApplyBox(this, 0, 0, w, h);
		OfficialModalHelper.BuildWindowChrome(
			this,
			w,
			h,
			"影 神 图",
			OnCloseRequested,
			out _windowTitle,
			192f);

		float tabTop = contentTop;
		const float tabGap = 6f;
		const float tabH = 28f;
		float tabW = innerW;
		float cellW = Mathf.Floor((tabW - tabGap * (VOLUME_TABS.Length - 1)) / VOLUME_TABS.Length);
		// Tab changes go straight to SelectVolumeIndex, which also writes SelectedIndex back to
		// the tab group.
		var (volTabs, _) = OfficialSkinPresets.MakeOfficialTabBar(
			VOLUME_TABS.Select(t => t.Label).ToArray(),
			vertical: false,
			onChange: SelectVolumeIndex,
			initialIndex: 0,
			btnW: cellW,
			btnH: tabH,
			gap: (int)tabGap);
		_volumeTabs = volTabs;
		OfficialSkinPresets.ApplyBox(volTabs, docLeft, tabTop, tabW, tabH);
		AddChild(volTabs);

		float docTop = tabTop + tabH + 6f;
		CreateGoldDivider(this, "CodexTopGoldDivider", docLeft, docTop, innerW);
		docTop += 8f;

		float bottomInset = 18f;
		float bodyH = h - docTop - bottomInset;
		float leftW = 280f;
		float leftX = docLeft;
		float rightX = leftX + leftW + 12f;
		float rightW = innerW - leftW - 12f;
		const float scrollBarW = 14f;
		// Rows are 32 tall; activation reports a row index that OnEntryRowActivated checks against
		// _visibleEntries.
		var (entryList, _) = OfficialModalHelper.CreateScrollListWithBar(
			this,
			"VolumeEntryList",
			leftX,
			docTop,
			leftW,
			bodyH,
			32f,
			scrollBarW,
			true);
		_entryList = entryList;
		_entryList.RowCaptionAlign = 1;
		_entryList.RowActivated += OnEntryRowActivated;

		_folioCard = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "FolioPageCard", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		_folioCard.BlockInput = true;
		OfficialSkinPresets.ApplyBox(_folioCard, rightX, docTop, rightW, bodyH);

		const float padX = 10f;
		float cardInnerW = rightW - padX * 2f;
		const float flipSectionGap = 6f;
		const float flipBtnW = 120f;
		const float folioHeaderH = 28f;
		const float flipBtnH = 28f;
		// Inside the card the inner width is 518 − 20 = 498, leaving 498 − 120 − 6 = 372 for the
		// header beside the flip button.
		float headerW = cardInnerW - flipBtnW - flipSectionGap;

		_folioPad = padX;
		_folioCardH = bodyH;

		_folioHeader = OfficialSkinPresets.InstantiateKit<OfficialSectionHeader>("res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn", "FolioHeader");
		_folioHeader.ShowWings = false;
		_folioHeader.CenterTitle = false;
		_folioHeader.ShowBottomDivider = true;
		OfficialSkinPresets.ApplyBox(_folioHeader, padX, padX, headerW, folioHeaderH);
		_folioCard.AddChild(_folioHeader);

		_flipButton = OfficialModalHelper.CreatePresetButton(_folioCard, "FlipLedgerFaceBtn", "翻看阴册", padX + headerW + flipSectionGap, padX, flipBtnW, flipBtnH, ToggleLedgerFace, true);

		// _folioMetaY = 10 + 28 + 4 = 42. The body starts at 42 + 26 + 6 = 74 and is 490 − 74 − 10
		// = 406 tall at build time, but UpdateFolioBodyLayout moves and resizes it on every page
		// refresh.
		_folioMetaY = padX + folioHeaderH + 4f;
		_folioMetaLabel = OfficialModalHelper.CreateRichLabel(_folioCard, "FolioMetaLabel", padX, _folioMetaY, cardInnerW, 26f, string.Empty, 16, 0, true, 0x121423, 0);
		_folioMetaLabel.MouseFilter = MouseFilterEnum.Ignore;

		float folioBodyTop = _folioMetaY + 26f + 6f;
		float folioBodyH = Mathf.Max(60f, bodyH - folioBodyTop - padX);
		var (folioBodyScroll, folioBodyBar) = OfficialModalHelper.CreateScrollListWithBar(
			_folioCard,
			"FolioBody",
			padX,
			folioBodyTop,
			cardInnerW,
			folioBodyH,
			28f,
			scrollBarW,
			false);
		_folioBodyScroll = folioBodyScroll;
		_folioBodyScrollBar = folioBodyBar;
		if (_folioBodyScroll?.ContentRoot != null)
		{
			// The rich label is at least 280 wide and otherwise 12 narrower than the scroll area.
			float richW = Mathf.Max(280f, _folioBodyScroll.Size.X - 12f);
			const float folioInnerPad = 4f;
			_folioBodyRich = OfficialModalHelper.CreateRichLabel(
				_folioBodyScroll.ContentRoot,
				"FolioBodyRichText",
				folioInnerPad,
				folioInnerPad,
				richW,
				folioBodyH - 6f,
				string.Empty,
				16,
				0,
				false,
				0x121423,
				0);
			_folioBodyRich.MouseFilter = MouseFilterEnum.Ignore;
		}

		// 翻阅区底部：体验剧情按钮（仅管理员可见）。
		const float expBtnW = 120f;
		const float expBtnH = 28f;
		// Centered at x = 10 + round((498 − 120) / 2) = 199, and placed 10 above the card bottom
		// at y = 490 − 10 − 28 = 452.
		float expBtnX = padX + Mathf.Round((cardInnerW - expBtnW) * 0.5f);
		float expBtnY = bodyH - padX - expBtnH;
		_experienceButton = OfficialModalHelper.CreatePresetButton(
			_folioCard,
			"ExperienceStoryBtn",
			"体验剧情",
			expBtnX,
			expBtnY,
			expBtnW,
			expBtnH,
			() => _ = ExperienceStoryAsync(),
			true);
		// RefreshDetailFolio sets this again on every redraw, so a later change in admin status is
		// picked up there.
		_experienceButton.Visible = ClientStore.Instance?.IsAdmin ?? false;
	}

	private void SelectVolumeIndex(int index)
	{
		if (index < 0 || index >= VOLUME_TABS.Length)
		{
			return;
		}
		_selectedVolumeIndex = index;
		if (_volumeTabs != null)
		{
			_volumeTabs.SelectedIndex = index;
		}
		// Changing volume resets the face to yang and drops the selection; RefreshEntryList then
		// selects the first row of the new volume.
		_showingYinFace = false;
		_selectedEntryId = string.Empty;
		_selectedEntryIndex = -1;
		RefreshEntryList();
		RefreshDetailFolio();
	}

	private void OnEntryRowActivated(int index)
	{
		// Out-of-range indices are ignored. This includes the placeholder row shown for an empty
		// volume, because _visibleEntries is then empty.
		if (index < 0 || index >= _visibleEntries.Count)
		{
			return;
		}
		_selectedEntryIndex = index;
		_selectedEntryId = _visibleEntries[index].EntryId;
		var entry = _visibleEntries[index];
		// From stage 2, the face jumps to whichever side is the only one unlocked; if both or
		// neither side is unlocked, the current face is kept. Example: yang locked and yin
		// unlocked gives the yin face.
		if (entry.UnlockStage >= 2)
		{
			if (!entry.YangUnlocked && entry.YinUnlocked)
			{
				_showingYinFace = true;
			}
			else if (entry.YangUnlocked && !entry.YinUnlocked)
			{
				_showingYinFace = false;
			}
		}
		RefreshDetailFolio();
		// EntryInspected fires here only for unlocked entries still marked new, and reports the
		// face now shown.
		if (entry.IsUnlocked && entry.IsNew)
		{
			EntryInspected?.Invoke(entry.EntryId, _showingYinFace);
		}
	}

	private void ToggleLedgerFace()
	{
		_showingYinFace = !_showingYinFace;
		RefreshDetailFolio();
		// Flipping works on any entry, but EntryInspected is raised only for an unlocked
		// selection; unlike row activation, IsNew is not checked.
		if (_selectedEntryIndex >= 0 && _selectedEntryIndex < _visibleEntries.Count)
		{
			var selected = _visibleEntries[_selectedEntryIndex];
			if (selected.IsUnlocked)
			{
				EntryInspected?.Invoke(selected.EntryId, _showingYinFace);
			}
		}
	}

	private void RequestRefresh()
	{
		RefreshRequested?.Invoke();
	}

	private void RefreshAllViews()
	{
		// A pending focus is applied once the entry exists in the state. The tab switches to its
		// volume, and the yin face is chosen only when yang is locked and yin is open. If the
		// VolumeKey matches no tab, the volume stays as it was and RefreshEntryList falls back to
		// the first row.
		if (!string.IsNullOrEmpty(_pendingFocusEntryId) && _state.Entries != null)
		{
			var focused = _state.Entries.FirstOrDefault(e =>
				string.Equals(e.EntryId, _pendingFocusEntryId, StringComparison.OrdinalIgnoreCase));
			if (focused != null)
			{
				for (int i = 0; i < VOLUME_TABS.Length; i++)
				{
					if (string.Equals(VOLUME_TABS[i].Id, focused.VolumeKey, StringComparison.OrdinalIgnoreCase))
					{
						_selectedVolumeIndex = i;
						if (_volumeTabs != null)
						{
							_volumeTabs.SelectedIndex = i;
						}
						break;
					}
				}
				_selectedEntryId = focused.EntryId;
				_showingYinFace = !focused.YangUnlocked && focused.YinUnlocked;
				_pendingFocusEntryId = string.Empty;
			}
		}

		RefreshEntryList();
		RefreshDetailFolio();
	}

	private void RefreshEntryList()
	{
		// Rebuilt from scratch on every call. LINQ OrderBy is stable, so entries with equal
		// SortOrder keep their catalog order.
		_visibleEntries.Clear();
		string activeVolume = VOLUME_TABS[_selectedVolumeIndex].Id;
		if (_state.Entries != null)
		{
			_visibleEntries.AddRange(_state.Entries
				.Where(e => string.Equals(e.VolumeKey, activeVolume, StringComparison.OrdinalIgnoreCase))
				.OrderBy(e => e.SortOrder));
		}

		// An empty volume shows one placeholder row with no selection.
		if (_visibleEntries.Count == 0)
		{
			_selectedEntryIndex = -1;
			_selectedEntryId = string.Empty;
			_entryList?.SetVirtualOptions(new[] { "本卷尚无收录条目" }, null, -1);
			return;
		}

		// The stored id is matched case-sensitively here. If it is empty or not in this volume,
		// the first row is selected and its id becomes the stored one.
		int idx = -1;
		if (!string.IsNullOrEmpty(_selectedEntryId))
		{
			idx = _visibleEntries.FindIndex(e => string.Equals(e.EntryId, _selectedEntryId, StringComparison.Ordinal));
		}
		if (idx < 0)
		{
			idx = 0;
		}
		_selectedEntryIndex = idx;
		_selectedEntryId = _visibleEntries[idx].EntryId;
		var cells = new string[_visibleEntries.Count];
		for (int i = 0; i < _visibleEntries.Count; i++)
		{
			var entry = _visibleEntries[i];
			// Stage 0 or below hides the title behind question marks.
			cells[i] = entry.UnlockStage <= 0 ? "？？？？" : entry.TitleZh;
		}

		_entryList?.SetVirtualOptions(cells, null, _selectedEntryIndex);
	}

	private void RefreshDetailFolio()
	{
		// The yin face swaps the card frame and patch margins, the flip-button skin and caption,
		// and all text colors. Each branch below then picks one page text for the selected row's
		// state.
		bool useLedgerFrame = _showingYinFace;
		bool isAdmin = ClientStore.Instance?.IsAdmin ?? false;

		if (_folioCard != null)
		{
			_folioCard.FramePaths = OfficialSkinPresets.Frames(
				useLedgerFrame
					? "res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"
					: "res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
			_folioCard.StretchFlag = 3;
			_folioCard.PatchMargins = useLedgerFrame ? OfficialSkinPresets.DarkInsetPanelPatch : OfficialSkinPresets.LightPanelPatch;
			_folioCard.RefreshVisual();
		}

		if (_flipButton != null)
		{
			OfficialSkinPresets.StylePresetButton(
				_flipButton,
				useLedgerFrame
					? "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040"
					: "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
				useLedgerFrame ? OfficialSkinPresets.BlueSecondaryButtonPatch : OfficialSkinPresets.RedButtonPatch,
				false);
			_flipButton.CaptionText = useLedgerFrame ? "翻回阳册" : "翻看阴册";
		}

		string sectionTitle = VOLUME_TABS[_selectedVolumeIndex].Label;
		int bodyColorRgb = useLedgerFrame ? 0x00F5EED8 : 0x00121423;
		int metaColorRgb = useLedgerFrame ? 0x00FFD966 : 0x00A65200;
		int accentRgb = useLedgerFrame ? 0x00F81D1D : 0x005C3A1E;
		int bodyEdgeLen = useLedgerFrame ? 1 : 0;

		// Null when nothing is selected or the index falls outside the current list.
		YingShenTuEntryViewItem selectedItem =
			_selectedEntryIndex >= 0 && _selectedEntryIndex < _visibleEntries.Count
				? _visibleEntries[_selectedEntryIndex]
				: null;

		if (_experienceButton != null)
		{
			_experienceButton.Visible = isAdmin;
			// Disabled while a story run is in flight or when there is no entry id to send.
			_experienceButton.IsDisabled = _experiencingStory || selectedItem == null
				|| string.IsNullOrWhiteSpace(selectedItem.EntryId);
		}

		if (selectedItem == null)
		{
			if (_folioHeader != null)
			{
				_folioHeader.TitleMarkup = sectionTitle;
			}
			if (_folioMetaLabel != null)
			{
				_folioMetaLabel.Visible = false;
			}
			UpdateFolioBodyLayout(hasSubtitle: false, isAdmin);
			// With nothing selected, a synced catalog means the volume is empty. Otherwise a
			// syncing message is shown, with the status note in brackets when there is one.
			string empty = _state.IsSynced
				? $"【{sectionTitle}】暂未收录条目。"
				: $"正在同步影神图目录{(!string.IsNullOrEmpty(_state.StatusNoteZh) ? $"（{_state.StatusNoteZh}）" : "...")}";
			UpdateFolioBody(OfficialSkinPresets.WrapColor(bodyColorRgb, empty, "#D"), bodyColorRgb, bodyEdgeLen);
			return;
		}

		// Order of checks: stage 0 hides everything, and stage 1 shows the in-progress hint on
		// either face. Only stage 2 or above shows a face's text or that face's own unlock hint.
		if (selectedItem.UnlockStage <= 0)
		{
			if (_folioHeader != null)
			{
				_folioHeader.TitleMarkup = "？？？？";
			}
			if (_folioMetaLabel != null)
			{
				_folioMetaLabel.Visible = false;
			}
			UpdateFolioBodyLayout(hasSubtitle: false, isAdmin);
			string lockedBody =
				OfficialSkinPresets.WrapColor(accentRgb, "【尚未解锁】", "#D") + "\n\n" +
				OfficialSkinPresets.WrapColor(bodyColorRgb, "机缘未至，游历三界触发相关事件后可显露名讳。", "#D");
			UpdateFolioBody(lockedBody, bodyColorRgb, bodyEdgeLen);
			return;
		}

		if (_folioHeader != null)
		{
			_folioHeader.TitleMarkup = selectedItem.TitleZh;
		}

		// The subtitle falls back to ChapterHintZh. When both are blank the meta line is hidden
		// and the body moves up to take its place.
		string subtitle = !string.IsNullOrWhiteSpace(selectedItem.SubtitleZh)
			? selectedItem.SubtitleZh
			: selectedItem.ChapterHintZh;
		bool hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);
		if (_folioMetaLabel != null)
		{
			_folioMetaLabel.Visible = hasSubtitle;
			if (hasSubtitle)
			{
				_folioMetaLabel.SetContent(OfficialSkinPresets.WrapColor(metaColorRgb, subtitle, "#D"));
			}
		}

		UpdateFolioBodyLayout(hasSubtitle, isAdmin);

		string body;
		if (selectedItem.UnlockStage == 1)
		{
			string hint = string.IsNullOrWhiteSpace(selectedItem.UnlockHintZh)
				? "已触发此段因果，完结事件后方可展阅详文。"
				: selectedItem.UnlockHintZh;
			body =
				OfficialSkinPresets.WrapColor(accentRgb, "【事件进行中】", "#D") + "\n\n" +
				OfficialSkinPresets.WrapColor(bodyColorRgb, hint, "#D");
		}
		else if (!useLedgerFrame)
		{
			if (!selectedItem.YangUnlocked)
			{
				string yangHint = string.IsNullOrWhiteSpace(selectedItem.UnlockHintZh)
					? "完成阳册官文实录线后方可展阅此页。"
					: selectedItem.UnlockHintZh;
				body =
					OfficialSkinPresets.WrapColor(accentRgb, "【阳册暂未收录】", "#D") + "\n\n" +
					OfficialSkinPresets.WrapColor(bodyColorRgb, yangHint, "#D");
			}
			else
			{
				// Blank body text on an unlocked face shows a placeholder rather than an empty
				// page.
				string content = string.IsNullOrWhiteSpace(selectedItem.YangBodyZh) ? "（暂无正文）" : selectedItem.YangBodyZh;
				body = OfficialSkinPresets.WrapColor(bodyColorRgb, content, "#D");
			}
		}
		else if (!selectedItem.YinUnlocked)
		{
			string yinHint = string.IsNullOrWhiteSpace(selectedItem.UnlockHintZh)
				? "揭破隐情或达成关联奇遇后显影。"
				: selectedItem.UnlockHintZh;
			body =
				OfficialSkinPresets.WrapColor(accentRgb, "【阴册暂未显影】", "#D") + "\n\n" +
				OfficialSkinPresets.WrapColor(bodyColorRgb, yinHint, "#D");
		}
		else
		{
			string content = string.IsNullOrWhiteSpace(selectedItem.YinBodyZh) ? "（暂无朱批）" : selectedItem.YinBodyZh;
			body = OfficialSkinPresets.WrapColor(bodyColorRgb, content, "#D");
		}

		UpdateFolioBody(body, bodyColorRgb, bodyEdgeLen);
	}

	private void UpdateFolioBodyLayout(bool hasSubtitle, bool isAdmin)
	{
		// Worked example: with a subtitle metaBottom = 42 + 24 + 6 = 72, and for an admin 10 + 28
		// + 6 = 44 is kept free at the bottom for the story button. So bodyH = 490 − 72 − 44 =
		// 374, and the scroll area is 366 tall from y 76. With neither subtitle nor admin: 490 −
		// 42 − 10 = 438, so 430 tall from y 46.
		float metaBottom = hasSubtitle ? _folioMetaY + 24f + 6f : _folioMetaY;
		float flipGap = isAdmin ? _folioPad + 28f + 6f : _folioPad;
		float bodyH = Mathf.Max(60f, _folioCardH - metaBottom - flipGap);
		const float bodyGap = 4f;
		// Both heights have floors (60 and 28), so a very short card still gets a body area.
		float clipH = Mathf.Max(28f, bodyH - bodyGap * 2f);

		if (_folioBodyScroll != null)
		{
			// Only Y and height change; X and width stay as BuildLayout set them, and the bar gets
			// the same top and height as the list.
			OfficialSkinPresets.ApplyBox(
				_folioBodyScroll,
				_folioBodyScroll.Position.X,
				metaBottom + bodyGap,
				_folioBodyScroll.Size.X,
				clipH);
			_folioBodyScroll.RefreshScrollMetrics();
		}

		if (_folioBodyScrollBar != null)
		{
			OfficialSkinPresets.ApplyBox(
				_folioBodyScrollBar,
				_folioBodyScrollBar.Position.X,
				metaBottom + bodyGap,
				_folioBodyScrollBar.Size.X,
				clipH);
			_folioBodyScrollBar.RefreshVisual();
		}
	}

	/// <summary>体验剧情：两步拉取（sceneKey → 地图），再加载服务端插入的脚本并播放。</summary>
	private async Task ExperienceStoryAsync()
	{
		// The flag blocks a second run until the finally block clears it. Admin status is checked
		// again here rather than relying on the button being hidden.
		if (_experiencingStory || ClientStore.Instance?.IsAdmin != true)
		{
			return;
		}
		if (_selectedEntryIndex < 0 || _selectedEntryIndex >= _visibleEntries.Count)
		{
			return;
		}

		var entry = _visibleEntries[_selectedEntryIndex];
		if (string.IsNullOrWhiteSpace(entry.EntryId))
		{
			return;
		}

		_experiencingStory = true;
		if (_experienceButton != null)
		{
			_experienceButton.IsDisabled = true;
		}

		// Id and title are copied into locals that the code after the awaits uses, instead of
		// reading _visibleEntries again.
		string entryId = entry.EntryId;
		string entryTitle = entry.TitleZh;
		// 立即收起图鉴窗口，让出场景对话空间（脚本播放不为此等待）。
		OnCloseRequested();
		try
		{
			// The first request sends an empty scene key and gets back the entry's scene key and
			// target map position. A null response shows err, a failed one shows its own message,
			// and either ends the run with a toast.
			var (resp, err) = await DirectorF2NetClient.NarrativeJumpSceneAsync(
				string.Empty, false, true, entryId);
			if (resp == null)
			{
				ToastManager.Instance?.ShowToast("体验剧情", err ?? "未收到服务端响应", 3.5f, 0.4f, true);
				return;
			}
			if (!resp.Success)
			{
				string reason = string.IsNullOrWhiteSpace(resp.MessageZh)
					? $"该条目暂无可体验剧情：{entryTitle}"
					: resp.MessageZh;
				ToastManager.Instance?.ShowToast("体验剧情", reason, 3.5f, 0.4f, true);
				return;
			}

			// 先把玩家带到事件所在地图（管理员未在目标地图时）。
			var scene = SceneManager.Instance;
			// The teleport is skipped when the map id is not positive or the map is unknown, or
			// when the player is already on that map and no positive coordinates are given.
			// Otherwise a test teleport is requested, and if granted, any navigation plan is
			// cancelled before the teleport plays.
			if (scene != null
				&& resp.MapId > 0
				&& AssetPaths.MapExists(resp.MapId)
				&& !(scene.CurrentSceneId == resp.MapId && resp.X <= 0 && resp.Y <= 0))
			{
				var tp = await ServiceLocator.Get<ICharacterService>()
					.RequestTestTeleportAsync(resp.MapId, resp.X, resp.Y);
				var teleport = tp?.Teleport;
				if (teleport != null)
				{
					NavPlanExecutor.Cancel();
					await scene.PlayTeleportAsync(teleport, true);
				}
			}

			// 再加载服务端已插入的体验剧情并播放。
			var (scriptResp, scriptErr) = await DirectorF2NetClient.NarrativeJumpSceneAsync(
				resp.SceneKey, true, true, entryId);
			if (scriptResp == null || !scriptResp.Success)
			{
				string reason = string.IsNullOrWhiteSpace(scriptResp?.MessageZh)
					? scriptErr ?? $"拉起剧情失败：{entryTitle}"
					: scriptResp.MessageZh;
				ToastManager.Instance?.ShowToast("体验剧情", reason, 3.5f, 0.4f, true);
			}
		}
		catch (Exception ex)
		{
			GameLog.E($"[YingShenTuCodexPanel] 体验剧情异常 entry={entryId}: {ex.Message}");
			ToastManager.Instance?.ShowToast("体验剧情", ex.Message, 3.5f, 0.4f, true);
		}
		finally
		{
			// Always runs: clears the flag and, if the panel still exists, redraws the page so the
			// button is re-enabled.
			_experiencingStory = false;
			if (GodotObject.IsInstanceValid(this))
			{
				RefreshDetailFolio();
			}
		}
	}

	private void UpdateFolioBody(string markup, int defaultColorRgb, int edgeLen)
	{
		if (_folioBodyRich == null)
		{
			return;
		}
		_folioBodyRich.DefaultColorRgb = defaultColorRgb;
		_folioBodyRich.EdgeLen = edgeLen;
		_folioBodyRich.SetContent(markup);
		if (_folioBodyScroll != null)
		{
			// The scroll is reset to the top and its cached content height cleared. The metric
			// sync is deferred to the end of the frame, so it measures the label after it has
			// taken the new markup.
			_folioBodyScroll.PrecomputedContentHeight = 0f;
			_folioBodyScroll.ScrollToOffset(0f);
			Callable.From(SyncFolioBodyScrollMetrics).CallDeferred();
		}
	}

	private void SyncFolioBodyScrollMetrics()
	{
		// The panel may be freed before the deferred call runs, hence the validity check.
		if (_folioBodyScroll == null || !GodotObject.IsInstanceValid(_folioBodyScroll))
		{
			return;
		}
		_folioBodyScroll.SyncStaticChildrenVisibility();
		_folioBodyScroll.RefreshScrollMetrics();
	}

	private void OnCloseRequested()
	{
		// Without a window manager the panel just hides itself.
		var wm = UIManager.Instance?.GetWindowManager();
		if (wm != null)
		{
			wm.CloseWindow(WINDOW_ID);
			return;
		}
		Visible = false;
	}

	private static void CreateGoldDivider(Node parent, string name, float x, float y, float w)
	{
		// A 2-pixel-high gold strip that ignores the mouse, so clicks pass through it.
		var nine = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		nine.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
		nine.StretchFlag = 1;
		nine.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
		nine.MouseFilter = MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(nine, x, y, w, 2f);
		nine.RefreshVisual();
	}
}
