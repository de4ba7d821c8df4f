/*
 * Builds a single row of eight skill slots anchored near the bottom of the screen, on top of a
 * scene-loaded dialog whose extra panels and buttons are hidden. _Ready instantiates the scene and
 * looks up each slot's nodes by numbered name. It adds a hidden tint mask to every slot it finds
 * and wires hover, exit and left-click handlers. RefreshSlots, TriggerSlot and OnSlotHover each
 * read slot names and states from TEST_SLOTS with the same page check. Left clicks and the number
 * keys both go through TriggerSlot, and Relayout fixes the panel's offsets from the bottom-left
 * anchor.
 */
using Godot;

using OfficialKit = DORSAREN.UI.OfficialKit;

/// <summary>
/// A3 技能栏 — 复刻 A3SkillBar panel.png 布局
/// 面板尺寸: 263 × 34（官服 panel.png）
/// 布局（从左到右）:
///   按钮标记 [停用/禁用] — ImageBanSkill{n}
///   技能槽 × 8 — 每格默认 32×32
/// </summary>
public partial class A3SkillBar : BasePanel
{
	public const int WINDOW_ID = 3;
	private const string ScenePath =
		"res://client/scenes/ui/official_compiled/whole-ui-be3b45a85f60acda298e44949ea1e2d8.tscn";

	/// <summary>
	/// Relayout negates this for OffsetBottom, so the panel's bottom edge sits 50 px above the
	/// bottom edge and its top sits at -50 - 34 = -84.
	/// </summary>
	public const int BOTTOM_CLEARANCE_ABOVE_A2 = 50;

	public enum SlotState
	{
		Normal = 0,
		Unusable = 1,
		Disabled = 2,
	}

	/// <summary>
	/// Page 1 content has one named slot per state and five empty names; an empty name counts as an
	/// empty slot whatever its state.
	/// </summary>
	private static readonly (string Name, SlotState State)[] TEST_SLOTS =
	{
		("攻击", SlotState.Normal),
		("治愈", SlotState.Unusable),
		("防御", SlotState.Disabled),
		("", SlotState.Normal),
		("", SlotState.Normal),
		("", SlotState.Normal),
		("", SlotState.Normal),
		("", SlotState.Normal),
	};

	protected override bool ShowTierBackground => false;
	protected override bool ShowTierBorder => false;
	protected override Control.MouseFilterEnum RootMouseFilter => Control.MouseFilterEnum.Ignore;

	// 官服技能栏 panel.png 尺寸：263 × 34
	public static int PANEL_WIDTH => 263;
	public static int PANEL_HEIGHT => 34;

	public override void Relayout()
	{
		// 按官服 panel.png 尺寸：263 × 34
		AnchorLeft = 0f; AnchorRight = 0f;
		AnchorTop = 1f; AnchorBottom = 1f;
		// With left anchors at 0 and top/bottom anchors at 1, the offsets count from the left and
		// bottom edges. For example, if GAME_W were 1280, left would be 896 and right 896 + 263 =
		// 1159.
		int left = UIManager.GAME_W - 384;
		int right = left + PANEL_WIDTH;
		OffsetLeft = left;
		OffsetRight = right;
		OffsetBottom = -BOTTOM_CLEARANCE_ABOVE_A2;
		OffsetTop = OffsetBottom - PANEL_HEIGHT;
	}

	/// <summary>
	/// These arrays are indexed 0–7 by slot. An entry stays null when its scene node is missing,
	/// and every user checks for null before use.
	/// </summary>
	private readonly Control[] _slotPanels = new Control[8];
	private readonly CanvasItem[] _addMarks = new CanvasItem[8];
	private readonly CanvasItem[] _banMarks = new CanvasItem[8];
	private readonly OfficialKit.OfficialNineSlice[] _stateMasks = new OfficialKit.OfficialNineSlice[8];
	/// <summary>
	/// Only page 1 maps to TEST_SLOTS; any other value makes every slot read as empty in refresh,
	/// trigger and tooltip.
	/// </summary>
	private int _currentPage = 1;

	private const int SLOTS_PER_PAGE = 8;
	private const float SCENE_LEFT_TRIM = 137f;

	// 单行按官服从左到右：按钮标记 + 技能槽 ×8

	// 第二排展开按钮和第二排 HUD 不显示。

	private OfficialKit.OfficialDialog _dialog;
	private Control _panelTips;
	private Control _panelSkill1;
	private Control _panelSkill2;
	private OfficialKit.OfficialButton _btnNum;
	private bool _twoRowExpanded;

	public override void _Ready()
	{
		WindowId = WINDOW_ID;
		Tier = ContainerTier.T2_Functional; IsDraggable = false; IsCloseable = false; CloseOnEsc = false;
		base._Ready();
		if (GetNodeOrNull<Control>("TierBackground") is { } bg) bg.Hide();  // 不显示层级背景色

		var scene = GD.Load<PackedScene>(ScenePath);
		_dialog = scene.Instantiate<OfficialKit.OfficialDialog>();
		_dialog.Name = "OfficialSkillBarRoot";
		// Moving the dialog 137 px left pushes scene content with x below 137 past the panel's
		// left edge.
		_dialog.Position = OfficialKit.OfficialSkinPresets.Vec(-SCENE_LEFT_TRIM, 0f);  // 官服 panel.png 左侧序列帧余量
		_dialog.BindHudSurface(this, Control.MouseFilterEnum.Ignore);
		AddChild(_dialog);

		_panelTips = _dialog.GetNodeOrNull<Control>("PanelSkillTips");
		_panelSkill1 = _dialog.GetNodeOrNull<Control>("PanelSkill1");
		_panelSkill2 = _dialog.GetNodeOrNull<Control>("PanelSkill2");
		_btnNum = _dialog.GetNodeOrNull<OfficialKit.OfficialButton>("PanelSkill1/ButtonNum");

		// 官服 panel.png：按钮标记 + 技能槽 ×8，无侧展开按钮 / 无额外功能条
		if (_panelTips != null) _panelTips.Visible = false;
		if (_panelSkill2 != null) _panelSkill2.Visible = false;
		if (_dialog.GetNodeOrNull<CanvasItem>("PanelFuncBtns") is { } funcBtns) funcBtns.Visible = false;

		// Panel1: fill entire dialog
		if (_panelSkill1 != null)
		{
			_panelSkill1.Position = Vector2.Zero;
		}

		// Hide the dialog's template ImageNumBg
		if (_panelSkill1?.GetNodeOrNull<CanvasItem>("ImageNumBg") is { } badBg)
		{
			badBg.Visible = false;
			if (badBg is Control badCtrl) badCtrl.MouseFilter = Control.MouseFilterEnum.Ignore;
		}

		// Hide original ButtonNum (plus / minus sign button)
		if (_btnNum != null)
		{
			_btnNum.Visible = false;
			_btnNum.MouseFilter = Control.MouseFilterEnum.Ignore;
			// The button is hidden, ignores the mouse and is disabled, so it neither draws nor
			// reacts.
			_btnNum.SetDisabledState(true);
		}

		// Skill slots — add click handling + tooltips
		for (int i = 0; i < SLOTS_PER_PAGE; i++)
		{
			// Copying the index per iteration lets each handler keep its own slot; n is the
			// 1-based suffix used in node names.
			int idx = i;
			int n = i + 1;
			var slot = _panelSkill1?.GetNodeOrNull<Control>($"ImageSkillBg{n}");

			_addMarks[i] = _panelSkill1?.GetNodeOrNull<CanvasItem>($"ImageSkillAdd{n}");
			_banMarks[i] = _panelSkill1?.GetNodeOrNull<CanvasItem>($"ImageBanSkill{n}");
			// The marks ignore the mouse so pointer events reach the slot's own handlers.
			if (_addMarks[i] is Control addCtrl) addCtrl.MouseFilter = Control.MouseFilterEnum.Ignore;
			if (_banMarks[i] is Control banCtrl) banCtrl.MouseFilter = Control.MouseFilterEnum.Ignore;

			if (slot != null)
			{
				slot.MouseFilter = Control.MouseFilterEnum.Stop;

				// Permanent StateMask sprite sheet, invisible in Normal.
				var mask = OfficialKit.OfficialSkinPresets.InstantiateKit<OfficialKit.OfficialNineSlice>(
					"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", $"StateMask{n}");
				mask.FramePaths = OfficialKit.OfficialSkinPresets.Frames(
					"res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
				mask.StretchFlag = 3;
				mask.PatchMargins = OfficialKit.OfficialSkinPresets.ItemSlotLockMaskPatch;
				mask.BlockInput = false;
				mask.MouseFilter = Control.MouseFilterEnum.Ignore;
				// Each axis falls back to 32 px when the slot has no size yet, such as before
				// layout.
				float w = slot.Size.X > 0 ? slot.Size.X : 32f;
				float h = slot.Size.Y > 0 ? slot.Size.Y : 32f;
				OfficialKit.OfficialSkinPresets.ApplyBox(mask, 0f, 0f, w, h);
				// The mask starts hidden until ApplySlotState shows it for a non-Normal state;
				// BlockInput false and Ignore keep it from taking the slot's clicks.
				mask.Hide();
				slot.AddChild(mask);

				_slotPanels[i] = slot;
				_stateMasks[i] = mask;

				slot.MouseEntered += () =>
				{
					// Multiplying a Color by 1.15 also scales its alpha, so alpha is reset to 1
					// afterwards.
					var bright = OfficialKit.OfficialKitAssets.Rgb(0xFFFFFF, 255) * 1.15f;
					bright.A = 1f;
					slot.Modulate = bright;
					OnSlotHover(slot, idx);
				};
				slot.MouseExited += () =>
				{
					// Leaving the slot restores plain white and removes the tooltip that
					// OnSlotHover showed.
					slot.Modulate = OfficialKit.OfficialKitAssets.Rgb(0xFFFFFF, 255);
					TooltipManager.Instance?.HideTooltip();
				};
				slot.GuiInput += (@event) =>
				{
					if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
					{
						TriggerSlot(idx);
						// The event is consumed even when TriggerSlot fails, unlike the number-key
						// path, which passes failed keys on.
						slot.AcceptEvent();
					}
				};
			}
		}

		RefreshSlots();

		Relayout();
		GameLog.I("[OfficialHud] A3SkillBar mounted single-row left of A2BottomBar");
	}

	private void RefreshSlots()
	{
		for (int i = 0; i < SLOTS_PER_PAGE; i++)
		{
			if (_slotPanels[i] != null)
			{
				// Hide/show add icon based on slot state
				string skillName = (_currentPage == 1 && i < TEST_SLOTS.Length)
					? TEST_SLOTS[i].Name
					: "";
				SlotState state = (_currentPage == 1 && i < TEST_SLOTS.Length)
					? TEST_SLOTS[i].State
					: SlotState.Normal;
				bool isEmpty = string.IsNullOrEmpty(skillName);
				if (_addMarks[i] != null) _addMarks[i].Visible = isEmpty;
				// An empty slot is forced to Normal, so it never shows the mask or the ban mark.
				ApplySlotState(i, isEmpty ? SlotState.Normal : state);
			}
		}
	}

	private void ApplySlotState(int i, SlotState state)
	{
		var mask = _stateMasks[i];
		var ban = _banMarks[i];

		// ImageBanSkill 与 StateMask 无关（官服为 ImageBanSkill{n}，非 BgBan{n}）
		if (ban != null) ban.Visible = state == SlotState.Disabled;

		if (mask == null) return;
		if (state == SlotState.Normal) { mask.Visible = false; return; }

		mask.Visible = true;
		// Unusable gets a blue tint at alpha 140; Disabled falls to the red default at alpha 175.
		// RefreshVisual then applies both values.
		mask.TintRgb = state switch
		{
			SlotState.Unusable => 0x4DA6FF,
			_ => 0xD92B2B,
		};
		// Semi-transparent so the underlying skill icon still shows through the mask.
		mask.AlphaByte = state == SlotState.Unusable
			? 140
			: 175;
		mask.RefreshVisual();
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Only fresh key presses count; echo events are dropped so a held key does not fire again.
		if (e is not InputEventKey key || !key.Pressed || key.Echo) return;
		// PhysicalKeycode matches key position rather than layout. Keypad digits have their own
		// keycodes and map to -1.
		int slot = key.PhysicalKeycode switch
		{
			Key.Key1 => 0,
			Key.Key2 => 1,
			Key.Key3 => 2,
			Key.Key4 => 3,
			Key.Key5 => 4,
			Key.Key6 => 5,
			Key.Key7 => 6,
			Key.Key8 => 7,
			_ => -1
		};
		if (slot < 0) return;
		// 有可用技能则占用数字键，否则放行
		if (TriggerSlot(slot)) GetViewport().SetInputAsHandled();
	}

	/// <summary>按槽位状态尝试使用技能；可以使用时返回 true。</summary>
	private bool TriggerSlot(int slotIdx)
	{
		var skillName = (_currentPage == 1 && slotIdx < TEST_SLOTS.Length)
			? TEST_SLOTS[slotIdx].Name
			: "";
		var state = (_currentPage == 1 && slotIdx < TEST_SLOTS.Length)
			? TEST_SLOTS[slotIdx].State
			: SlotState.Normal;

		// The checks run in order: empty, then Disabled, then Unusable. On page 1 only slot 0
		// (Normal, named) reaches the success path.
		if (string.IsNullOrEmpty(skillName))
		{
			GameLog.D($"[A3] Slot {slotIdx + 1}: 空槽");
			return false;
		}
		if (state == SlotState.Disabled)
		{
			GameLog.D($"[A3] Slot {slotIdx + 1}: {skillName} 禁用");
			return false;
		}
		if (state == SlotState.Unusable)
		{
			GameLog.D($"[A3] Slot {slotIdx + 1}: {skillName} 不可使用");
			return false;
		}
		GameLog.D($"[A3] Slot {slotIdx + 1}: 使用技能 {skillName}");
		return true;
	}

	private void OnSlotHover(Control slot, int idx)
	{
		// Out-of-range or non-page-1 lookups fall back to an empty Normal slot, the same default
		// the other readers use.
		var (skillName, state) = (_currentPage == 1 && idx < TEST_SLOTS.Length)
			? TEST_SLOTS[idx]
			: ("", SlotState.Normal);
		var title = string.IsNullOrEmpty(skillName) ? "空槽" : skillName;
		string desc;
		if (state == SlotState.Unusable) desc = "资源不足，无法使用";
		else if (state == SlotState.Disabled) desc = "当前禁止使用";
		else desc = string.IsNullOrEmpty(skillName) ? "拖拽技能到此格" : $"按 [{idx + 1}] 或左键快速使用";
		// The tooltip is placed against the slot's on-screen rectangle. Empty slots get the Info
		// layout and named slots get SkillContent.
		var globalRect = new Rect2(slot.GlobalPosition, slot.Size);
		TooltipManager.Instance?.Show(
			string.IsNullOrEmpty(skillName)
				? ItemTooltipFactory.Info(title, desc)
				: ItemTooltipFactory.SkillContent(title, desc), globalRect);
	}
}
