/*
 * Builds and runs a three-column window for editing auto-battle plans. The left column lists the
 * plans in AutoBattlePlanStore and manages them. The middle column shows ten unit avatars. The
 * right column edits one unit's action for each stage and combo step, plus its command and target.
 * Widget events go to handlers that resolve the selected member and the editing plan, write
 * through OfficialAutoBattleModel into that unit's config, save the store and redraw. Redraws set
 * _suppressUiEvents, so the handlers ignore control changes made by the code itself. Plan store
 * changes arrive through the static Changed event, which is subscribed in _Ready and removed in
 * _ExitTree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;

public partial class OfficialAutoBattlePanel : BasePanel
{
    /// <summary>
    /// Set in _Ready. _ExitTree clears it only while it still points at this panel, so a newer
    /// panel that took over is not wiped.
    /// </summary>
    public static OfficialAutoBattlePanel Instance { get; private set; }
    /// <summary>
    /// The key this panel is looked up and closed by in ClosePanel and ResolveActiveWindowManager.
    /// </summary>
    public const int WINDOW_ID = 57;
    /// <summary>
    /// Pixel layout. The columns run left 10–142, middle 148–258 and right 264–614. Each pair is
    /// ColGap 6 apart, and OuterPad leaves 10 px on both outer edges of the 624 width.
    /// </summary>
    private const float WinWidth = 624f;
    private const float WinHeight = 342f;
    private const float TitlePlateW = 196f;
    private const float BodyTopY = 34f;
    private const float OuterPad = 10f;
    private const float ColGap = 6f;
    /// <summary>
    /// BodyTopY 34 plus BodyH 298 ends the body at 332, which leaves 10 px above the 342 window
    /// bottom.
    /// </summary>
    private const float BodyH = 298f;
    private const float LeftColX = 10f;
    private const float LeftColW = 132f;
    private const float MidColX = 148f;
    private const float MidColW = 110f;
    private const float RightColX = 264f;
    private const float RightColW = 350f;
    private const float MidSlotSz = 48f;
    /// <summary>
    /// MidSlotSz 48 plus a 5 px gap, so each avatar row in the middle column starts 53 px below the
    /// previous one.
    /// </summary>
    private const float MidRowPitch = 53f;
    private const float RightInnerPad = 7f;
    /// <summary>
    /// Width shared by the category tabs and the command list. The smart-target buttons and slot
    /// grid start 6 px to its right.
    /// </summary>
    private const float LeftCmdPanelW = 176f;
    private const float EditorTextMaxW = 190f;
    private const float CmdRowH = 28f;
    private const float CmdRowGap = 3f;
    private const float CmdIconSz = 22f;
    private const float SmartBtnW = 75f;
    /// <summary>
    /// Target grid cells. The column step is GridCellW + GridGapX = 31, and the row step is 52 + 6
    /// = 58, or 51 + 3 = 54 when the member has HasLihun.
    /// </summary>
    private const float GridCellW = 28f;
    private const float GridCellH = 52f;
    private const float GridCellHLihun = 51f;
    private const float GridGapX = 3f;
    private const float GridGapY = 6f;
    private const float GridGapYLihun = 3f;

    /// <summary>
    /// Formatted as an eight-digit uppercase hex frame key in LoadOfficialProtectIcon.
    /// </summary>
    private const uint OfficialProtectCursorHash = 3008540229u;
    /// <summary>
    /// Shared by every instance. _protectIconTried lets a null result stay cached, so a failed
    /// lookup is not repeated on every row redraw.
    /// </summary>
    private static Texture2D _protectIconCache;
    private static bool _protectIconTried;

    /// <summary>
    /// Indexed by member Slot minus one and filled by RefreshMembersCache. A null entry marks an
    /// empty slot, and every reader checks for it.
    /// </summary>
    private readonly AutoBattleMember[] _members = new AutoBattleMember[10];
    /// <summary>
    /// Command rows for the selected member and category. Virtual list row i corresponds to item i,
    /// and rebuilding this list keeps that pairing.
    /// </summary>
    private readonly List<OfficialAutoCommandItem> _currentCmdItems = new List<OfficialAutoCommandItem>();
    /// <summary>
    /// Index into AutoBattlePlanStore.Plans, or -1 when there is no plan. CurrentEditingPlan
    /// range-checks it before use.
    /// </summary>
    private int _editingPlanIndex = -1;
    /// <summary>
    /// Index 0–9 into _members. It may point at an empty slot, in which case the editor shows the
    /// empty placeholder.
    /// </summary>
    private int _selectedSlotIndex = 0;
    /// <summary>前置阶段展开：1=仅常驻，2=手动+常驻，3=手动1+手动2+常驻（空白位点「+」新增）。</summary>
    private int _expandedStageSteps = 1;
    /// <summary>
    /// Real stage index: 0 and 1 are the manual stages and 2 is the constant stage. It differs from
    /// the visible tab index, so convert with the Map methods.
    /// </summary>
    private int _selectedStageIndex = 2;
    /// <summary>
    /// Combo step 0–2. It is forced back to 0 in RefreshRightEditor for members without HasLihun,
    /// because the combo tabs are hidden for them.
    /// </summary>
    private int _selectedComboIndex = 0;
    /// <summary>
    /// Category tab index 0–3, passed to BuildCommandItems and included in the list signature.
    /// </summary>
    private int _selectedCmdCategory = 0;
    /// <summary>
    /// Raised by the Refresh methods while they assign selected states and indices. Handlers that
    /// test it return early, so redraws do not write back into the plan or recurse.
    /// </summary>
    private bool _suppressUiEvents = false;
    /// <summary>
    /// Nullable, so the first LayoutRightWorkArea call always lays out. Later calls only re-layout
    /// when the flag flips.
    /// </summary>
    private bool? _lastLayoutHasLihun;
    /// <summary>
    /// Text form of the last list contents. An empty string forces the next SyncCommandRowsUI to
    /// rebuild fully.
    /// </summary>
    private string _cmdListSignature = "";
    /// <summary>
    /// Starts at -1 so the first SyncStageTabsLayout call always applies captions and width.
    /// </summary>
    private int _lastSyncedStageSteps = -1;

    private OfficialScrollList _planList;
    private OfficialScrollBar _planBar;
    private OfficialInput _planNameInput;
    private OfficialSelectButton _autoEnableCheck;
    private OfficialButton _applyPlanBtn;
    private readonly OfficialItemSlot[] _unitAvatars = new OfficialItemSlot[10];

    private OfficialItemSlot _editorUnitAvatar;
    private OfficialRichText _editorUnitTitle;
    private OfficialRichText _editorUnitSub;
    private OfficialButton _syncAllStagesBtn;
    private OfficialTabGroup _stageTabs;
    private OfficialButton _addStageBtn;
    private OfficialSelectButton _followConstantCheck;
    private OfficialTabGroup _comboTabs;
    private OfficialTabGroup _cmdCatTabs;
    private OfficialNineSlice _cmdBg;
    private OfficialScrollList _cmdList;
    private OfficialScrollBar _cmdBar;
    private readonly OfficialButton[] _smartTargetBtns = new OfficialButton[4];
    private readonly OfficialItemSlot[] _slotTargetFrames = new OfficialItemSlot[10];
    private readonly OfficialButton[] _slotTargetBtns = new OfficialButton[10];
    private readonly OfficialRichText[] _slotTargetNums = new OfficialRichText[10];
    private OfficialRichText _previewLabel;

    protected override bool ShowTierBackground => false;

    /// <summary>
    /// Same 624×342 box that FitSize applies to the node.
    /// </summary>
    public override Vector2 FixedSize => OfficialSkinPresets.Vec(WinWidth, WinHeight);

    public override void _Ready()
    {
        Instance = this;
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        HasTitleBar = false;
        IsDraggable = true;
        IsCloseable = true;
        base._Ready();
        MouseFilter = MouseFilterEnum.Stop;
        // Starts hidden. OnOpened does the first data load and centring when the window manager
        // shows it.
        Visible = false;

        BuildLayout();
        FitSize();
        // The store event is static, so it would keep this panel referenced after it is freed;
        // _ExitTree removes the subscription.
        AutoBattlePlanStore.Changed += OnPlanStoreChanged;
    }

    public override void _ExitTree()
    {
        TooltipManager.Instance?.HideTooltip();
        // Must stay paired with the subscription in _Ready.
        AutoBattlePlanStore.Changed -= OnPlanStoreChanged;
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        FitSize();
        // Size is reset before centring, so the centre is computed from the fixed 624×342 box.
        CenterOnGameArea();
        // 打开时拉一次服务端持久化配置
        AutoBattleNetClient.PullConfig();
        // The order matters: the plan index must be valid before PickInitialMember reads the unit
        // config, and RefreshAll then draws all three columns from that state.
        SyncEditingPlanIndex();
        PickInitialMember();
        RefreshAll();
    }

    public override void Relayout()
    {
        base.Relayout();
        FitSize();
    }

    /// <summary>
    /// A right mouse press anywhere on the panel is consumed and closes it. Other input passes to
    /// the base handler.
    /// </summary>
    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            AcceptEvent();
            ClosePanel();
            return;
        }
        base._GuiInput(ev);
    }

    /// <summary>
    /// Closes through the window manager when it reports this window as visible, so its bookkeeping
    /// stays in step. Otherwise it falls back to the panel's own close request.
    /// </summary>
    private void ClosePanel()
    {
        TooltipManager.Instance?.HideTooltip();
        var wm = ResolveActiveWindowManager();
        if (wm != null && wm.IsWindowVisible(WINDOW_ID))
        {
            wm.CloseWindow(WINDOW_ID);
            return;
        }
        OnCloseRequested();
    }

    /// <summary>
    /// Two managers may exist. The global one is chosen when it is a different instance and
    /// actually holds this panel under WINDOW_ID. Otherwise the UI manager's instance is used, with
    /// the global one as fallback when that is null.
    /// </summary>
    private static WindowManager ResolveActiveWindowManager()
    {
        var uiWm = UIManager.Instance?.GetWindowManager();
        var globalWm = WindowManager.Instance;
        if (globalWm != null && globalWm != uiWm && globalWm.GetPanel<OfficialAutoBattlePanel>(WINDOW_ID) != null)
        {
            return globalWm;
        }
        return uiWm ?? globalWm;
    }

    /// <summary>
    /// Keeps the current position and reapplies the fixed size, then redraws the background
    /// immediately.
    /// </summary>
    private void FitSize()
    {
        OfficialSkinPresets.ApplyBox(this, Position.X, Position.Y, WinWidth, WinHeight);
        SyncBackgroundNow();
    }

    /// <summary>
    /// Window chrome first, then the three columns. Each column places its nodes with absolute
    /// panel coordinates.
    /// </summary>
    private void BuildLayout()
    {
        OfficialModalHelper.BuildWindowChrome(
            this,
            WinWidth,
            WinHeight,
            "自动战斗配置",
            OnCloseRequested,
            out _,
            TitlePlateW);

        BuildLeftPlanColumn();
        BuildMiddleOverviewColumn();
        BuildRightEditorColumn();
    }

    private void BuildLeftPlanColumn()
    {
        OfficialModalHelper.CreateDarkInset(this, "LeftColBg", OuterPad, BodyTopY, LeftColW, BodyH);

        // Content is inset 6 px inside the dark box, so innerW is 132 − 12 = 120.
        float innerX = OuterPad + 6f;
        float innerW = LeftColW - 12f;
        float y = 34f + 6f;

        var plSb = OfficialModalHelper.CreateScrollListWithBar(
            this, "Plan", innerX, y, innerW, LeftColW, 25f, 12f, true);
        _planList = plSb.list;
        _planBar = plSb.bar;
        _planList.RowFontSize = 16;
        _planList.RowCaptionAlign = 1;
        _planList.RowClipCaption = true;
        _planList.RowActivated += OnPlanRowActivated;
        // The plan list takes LeftColW (132) of height, so the name input starts at 40 + 132 + 4 =
        // 176.
        y += LeftColW + 4f;

        _planNameInput = OfficialSkinPresets.EnsureKitChild<OfficialInput>(
            this, "PlanNameInput", "res://client/scripts/ui/official_kit/OfficialInput.tscn");
        OfficialSkinPresets.ApplyBox(_planNameInput, innerX, y, innerW, 26f);
        _planNameInput.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _planNameInput.BgStretchFlag = 3;
        _planNameInput.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        _planNameInput.PlaceholderText = "方案名称...";
        _planNameInput.MaxLength = 16;
        _planNameInput.FontSize = 16;
        _planNameInput.ColorRgb = 0xF5EED8;
        _planNameInput.RefreshVisual();
        y += 26f + 4f;

        // Two buttons per row with a 6 px gap: (120 − 6) / 2 = 57 each. Rows sit at y 206 and 234,
        // and the checkbox follows at 262.
        float halfW = (innerW - 6f) * 0.5f;
        float row1Y = y;
        float row2Y = row1Y + 24f + 4f;

        OfficialModalHelper.CreatePresetButton(this, "NewPlanBtn", "新 建",
            innerX, row1Y, halfW, 24f,
            OnNewPlanClicked);
        OfficialModalHelper.CreatePresetButton(this, "CopyPlanBtn", "复 制",
            innerX + halfW + 6f, row1Y, halfW, 24f,
            OnCopyPlanClicked);
        OfficialModalHelper.CreatePresetButton(this, "RenamePlanBtn", "改 名",
            innerX, row2Y, halfW, 24f,
            OnRenamePlanClicked);
        OfficialModalHelper.CreatePresetButton(this, "DeletePlanBtn", "删 除",
            innerX + halfW + 6f, row2Y, halfW, 24f,
            OnDeletePlanClicked);

        y = row2Y + 24f + 4f;
        _autoEnableCheck = OfficialSkinPresets.EnsureKitChild<OfficialSelectButton>(this, "AutoEnableCheck", "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn");
        OfficialSkinPresets.ApplyBox(_autoEnableCheck, innerX, y, innerW, CmdIconSz);
        _autoEnableCheck.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        _autoEnableCheck.IndicatorSize = OfficialSkinPresets.Vec(18, 18);
        _autoEnableCheck.LabelGap = 6;
        _autoEnableCheck.FontSize = 16;
        _autoEnableCheck.TextColorRgb = 0xF5EED8;
        _autoEnableCheck.EdgeColorRgb = 0x1A120B;
        _autoEnableCheck.EdgeLen = 1;
        _autoEnableCheck.CaptionText = "开启自动";
        _autoEnableCheck.RefreshAll();
        _autoEnableCheck.SelectionChanged += OnAutoEnableChanged;

        float applyBtnH = 30f;
        // Bottom-anchored: 34 + 298 − 30 − 7 = 295, so the button ends 7 px above the body bottom.
        float applyBtnY = BodyTopY + BodyH - applyBtnH - 7f;
        _applyPlanBtn = OfficialModalHelper.CreatePresetButton(this, "ApplyPlanBtn", "保存并应用",
            innerX, applyBtnY, innerW, applyBtnH, OnApplyPlanClicked);
        OfficialSkinPresets.StylePresetButton(_applyPlanBtn, OfficialSkinPresets.GoldButton, OfficialSkinPresets.GoldButtonPatch);
    }

    private void BuildMiddleOverviewColumn()
    {
        OfficialModalHelper.CreateDarkInset(this, "MidColBg", MidColX, BodyTopY, MidColW, BodyH);

        // Two columns: characters at x 153 and pets at 205, which is 153 + 48 + 4.
        float cellX1 = MidColX + 5f;
        float cellX2 = cellX1 + MidSlotSz + 4f;

        float y = 34f + 5f;
        OfficialModalHelper.CreateRichLabel(this, "MidCharColTitle", cellX1, y, MidSlotSz, CmdIconSz,
            "角色", 16, 1, true, 0xFFD966, 1);
        OfficialModalHelper.CreateRichLabel(this, "MidPetColTitle", cellX2, y, MidSlotSz, CmdIconSz,
            "召唤兽", 16, 1, true, 0xFFD966, 1);
        y += 21f;

        // Indexes 0–4 fill the left column and 5–9 the pet column, each top to bottom. For
        // example, i = 6 lands in the pet column, row 1, at y 60 + 53 = 113.
        for (int i = 0; i < 10; i++)
        {
            // The loop variable of a for loop is shared across iterations. Copying it into idx
            // gives each lambda its own slot index.
            int idx = i;
            bool isPetCol = i >= 5;
            int row = i % 5;
            float cellX = isPetCol ? cellX2 : cellX1;
            float cellY = y + row * MidRowPitch;

            var unit = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(
                this, $"MidUnitSlot{i + 1}", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
            unit.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
            unit.BkStretchFlag = 3;
            unit.BkPatchMargins = OfficialSkinPresets.AvatarSlotPatch;
            unit.HoverFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            unit.SelectedFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
            unit.OverlaySize = OfficialSkinPresets.Vec(MidSlotSz, MidSlotSz);
            unit.SlotGroup = "official_auto_mid_units";
            // Selection is drawn by RefreshMiddleOverview from _selectedSlotIndex, not by the
            // slot's own click handling.
            unit.AllowSelect = false;
            OfficialSkinPresets.ApplyBox(unit, cellX, cellY, MidSlotSz, MidSlotSz);
            unit.RefreshVisual();
            unit.SlotClicked += () => OnMidUnitSlotClicked(idx);
            unit.SlotHovered += () => OnMidUnitSlotHovered(idx);
            unit.SlotHoverExited += () => TooltipManager.Instance?.HideTooltip();
            _unitAvatars[i] = unit;
        }
    }

    private void BuildRightEditorColumn()
    {
        OfficialModalHelper.CreateDarkInset(this, "RightColBg", RightColX, BodyTopY, RightColW, BodyH);

        // 编辑器单位头：与中栏槽位同一套方形切片
        const float avatarSz = MidSlotSz - 4f;
        const float headerY = 39f;
        // The right column's content area starts at 271 and is 336 wide after 7 px padding on both
        // sides.
        float x = RightColX + RightInnerPad;
        float w = RightColW - RightInnerPad * 2f;

        _editorUnitAvatar = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(
            this, "EditorUnitAvatar", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        _editorUnitAvatar.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
        _editorUnitAvatar.BkStretchFlag = 3;
        _editorUnitAvatar.BkPatchMargins = OfficialSkinPresets.AvatarSlotPatch;
        _editorUnitAvatar.HoverFramePaths = System.Array.Empty<string>();
        _editorUnitAvatar.SelectedFramePaths = System.Array.Empty<string>();
        _editorUnitAvatar.AllowSelect = false;
        _editorUnitAvatar.SlotGroup = "";
        OfficialSkinPresets.ApplyBox(_editorUnitAvatar, x, headerY, avatarSz, avatarSz);
        _editorUnitAvatar.RefreshVisual();

        float textX = x + avatarSz + 7f;
        // Leaves room for the avatar and the 84 px sync button plus gaps: 336 − 44 − 84 − 14 =
        // 194.
        float textW = w - avatarSz - 84f - 14f;
        _editorUnitTitle = OfficialModalHelper.CreateRichLabel(this, "EditorUnitTitle", textX, headerY + 1f,
            textW, CmdIconSz, "", 16, 0, true, 0xFFD966, 1);
        _editorUnitSub = OfficialModalHelper.CreateRichLabel(this, "EditorUnitSub", textX, headerY + CmdIconSz,
            textW, CmdIconSz, "", 16, 0, true, 0xF5EED8, 1);

        // 「同步全阶」在头区右侧
        _syncAllStagesBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
            this, "SyncAllStagesBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.ApplyBox(_syncAllStagesBtn, x + w - 84f, headerY + 9f, 84f, 26f);
        OfficialSkinPresets.StylePresetButton(_syncAllStagesBtn, "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228",
            OfficialSkinPresets.GoldButtonPatch, false);
        _syncAllStagesBtn.CaptionText = "同步全阶";
        _syncAllStagesBtn.Activated += OnSyncAllStagesClicked;

        _stageTabs = OfficialSkinPresets.EnsureKitChild<OfficialTabGroup>(this, "StageTabs", "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn");
        OfficialSkinPresets.ApplyBox(_stageTabs, x, 87f, 70f, 24f);
        _stageTabs.Direction = 0;
        _stageTabs.InterGap = 3;
        _stageTabs.ButtonSize = OfficialSkinPresets.Vec(70f, 24f);
        _stageTabs.FontSize = 16;
        // Starts with only the constant tab. SyncStageTabsLayout replaces the captions and width
        // once a unit is shown.
        _stageTabs.Captions = new[] { "常驻" };
        OfficialSkinPresets.StyleOfficialTabGroup(_stageTabs, "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384", OfficialSkinPresets.SubHorizTabPatch);
        _stageTabs.SelectedIndex = 0;
        _stageTabs.TabSelected += OnStageTabSelected;

        _addStageBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "AddStageBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        OfficialSkinPresets.ApplyBox(_addStageBtn, x + 70f + 4f, 87f, 26f, 24f);
        OfficialSkinPresets.StylePresetButton(_addStageBtn, "res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228",
            OfficialSkinPresets.GoldButtonPatch, false);
        _addStageBtn.FontSize = 16;
        _addStageBtn.CaptionText = "+";
        _addStageBtn.Activated += OnAddStageClicked;
        _addStageBtn.MouseEntered += () =>
        {
            // Hover help: each click of "+" opens one more manual stage, and new stages start with
            // "同常驻" ticked.
            TooltipManager.Instance?.Show(ItemTooltipFactory.Info("新增前置阶段",
                "点击依次展开“手动 + 常驻”与“手动1 + 手动2 + 常驻”，默认勾选同常驻。"),
                new Rect2(_addStageBtn.GlobalPosition, _addStageBtn.Size));
        };
        _addStageBtn.MouseExited += () => TooltipManager.Instance?.HideTooltip();

        _followConstantCheck = OfficialSkinPresets.EnsureKitChild<OfficialSelectButton>(
            this, "FollowConstantCheck", "res://client/scripts/ui/official_kit/OfficialSelectButton.tscn");
        // Placed just right of the combo tabs, whose width is 3 × 80 + 2 × 3 = 246, plus a 6 px
        // gap.
        OfficialSkinPresets.ApplyBox(_followConstantCheck, x + 246f + 6f, 88f, w - 246f - 6f, CmdIconSz);
        _followConstantCheck.IndicatorFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/0fc846c2cd0c5df02b6459b74ffb335fc075db495ec9e99f52b8dc2bfb472b31.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000003:4048");
        _followConstantCheck.IndicatorSize = OfficialSkinPresets.Vec(18, 18);
        _followConstantCheck.LabelGap = 6;
        _followConstantCheck.FontSize = 16;
        _followConstantCheck.TextColorRgb = 0xF5EED8;
        _followConstantCheck.EdgeColorRgb = 0x1A120B;
        _followConstantCheck.EdgeLen = 1;
        _followConstantCheck.CaptionText = "同常驻";
        _followConstantCheck.RefreshAll();
        _followConstantCheck.SelectionChanged += OnFollowConstantChanged;

        const float ofCombW = 80f;
        _comboTabs = OfficialSkinPresets.EnsureKitChild<OfficialTabGroup>(this, "ComboTabs", "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn");
        OfficialSkinPresets.ApplyBox(_comboTabs, x, 114f, 246f, CmdIconSz);
        _comboTabs.Direction = 0;
        _comboTabs.InterGap = 3;
        _comboTabs.ButtonSize = OfficialSkinPresets.Vec(ofCombW, CmdIconSz);
        _comboTabs.FontSize = 16;
        _comboTabs.Captions = new[] { "第1招", "第2招", "第3招" };
        OfficialSkinPresets.StyleOfficialTabGroup(_comboTabs, "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384", OfficialSkinPresets.SubHorizTabPatch);
        _comboTabs.SelectedIndex = 0;
        _comboTabs.TabSelected += OnComboTabSelected;

        // Four tabs plus three gaps fill the panel: (176 − 6) / 4 = 42.5 each, and 4 × 42.5 + 3 ×
        // 2 = 176.
        const float ofCatW = (LeftCmdPanelW - 2f * 3f) / 4f;
        _cmdCatTabs = OfficialSkinPresets.EnsureKitChild<OfficialTabGroup>(
            this, "CmdCategoryTabs", "res://client/scripts/ui/official_kit/OfficialTabGroup.tscn");
        OfficialSkinPresets.ApplyBox(_cmdCatTabs, x, 115f, LeftCmdPanelW, 24f);
        _cmdCatTabs.Direction = 0;
        _cmdCatTabs.InterGap = 2;
        _cmdCatTabs.ButtonSize = OfficialSkinPresets.Vec(ofCatW, 24f);
        _cmdCatTabs.FontSize = 16;
        _cmdCatTabs.Captions = new[] { "全部", "基础", "法术", "特技" };
        OfficialSkinPresets.StyleOfficialTabGroup(_cmdCatTabs, "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384", OfficialSkinPresets.SubHorizTabPatch);
        _cmdCatTabs.SelectedIndex = 0;
        _cmdCatTabs.TabSelected += OnCmdCategorySelected;

        // Initial geometry only. LayoutRightWorkArea moves the list, its bar and background on the
        // first RefreshRightEditor.
        const float ofCmdTop = 142f;
        const float ofCmdSzW = LeftCmdPanelW;
        const float ofCmdSzH = 155f;
        const float ofCmdBarW = 12f;
        var cmdSb = OfficialModalHelper.CreateScrollListWithBar(
            this, "Cmd", x, ofCmdTop, ofCmdSzW, ofCmdSzH, CmdRowH, ofCmdBarW, true);
        _cmdList = cmdSb.list;
        _cmdBar = cmdSb.bar;
        // Looked up by name after the list is created. It may be null, which LayoutRightWorkArea
        // tolerates.
        _cmdBg = GetNodeOrNull<OfficialNineSlice>("CmdBg");
        _cmdList.ConfigureStandardDarkVirtualList(
            Math.Max(40f, _cmdList.Size.X),
            CmdRowH,
            CmdRowGap);
        _cmdList.RowFontSize = 17;
        _cmdList.RowCaptionOffset = OfficialSkinPresets.Vec(30f, 0f);
        _cmdList.RowActivated += OnCmdRowActivated;
        // Rows are recycled while scrolling, so icons must be reassigned from the new offset each
        // time it changes.
        _cmdList.ScrollOffsetChanged += _ => SyncVirtualCommandRowIcons();

        float selectSectionX = x + LeftCmdPanelW + 6f;
        // Four smart-target buttons in a 2×2 grid starting at x 453, stepping 79 px across and 29
        // px down.
        for (int i = 0; i < 4; i++)
        {
            int smIdx = i;
            // Each entry supplies the target code written by SelectTargetCode, the caption, and
            // the tooltip text.
            var (code, label, hint) = OfficialAutoBattleModel.SmartTargets[i];
            int cx = smIdx % 2; int cy = smIdx / 2;
            float btnX = selectSectionX + cx * 79f;
            float btnY = 115f + cy * 29f;
            var btn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
                this, $"SmartTgtBtn{smIdx}", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
            OfficialSkinPresets.ApplyBox(btn, btnX, btnY, SmartBtnW, 25f);
            OfficialSkinPresets.StylePresetButton(btn, "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384", OfficialSkinPresets.SubHorizTabPatch, false);
            btn.ColorCheckRgb = 0x121423;
            btn.EdgeLenCheck = 0;
            btn.CheckMode = 2;
            btn.FontSize = 16;
            btn.CaptionText = label;
            btn.Activated += () => SelectTargetCode(code);
            btn.MouseEntered += () => TooltipManager.Instance?.Show(
                ItemTooltipFactory.Info(label, hint),
                new Rect2(btn.GlobalPosition, btn.Size));
            btn.MouseExited += () => TooltipManager.Instance?.HideTooltip();
            _smartTargetBtns[smIdx] = btn;
        }

        float cellLeftX = selectSectionX + 1f;
        // Ten slot buttons in five columns and two rows, numbered 1–10. The number is used
        // directly as the target code, so slot n means target n.
        for (int i = 0; i < 10; i++)
        {
            int slotNum = i + 1;
            int c = i % 5; int r = i / 5;
            float frameCellX = cellLeftX + c * 31f;
            float frameCellY = 180f + r * 58f;

            var slotFrame = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(
                this, $"SlotTgtBg{slotNum}", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
            slotFrame.BkFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
            slotFrame.BkStretchFlag = 3;
            slotFrame.BkPatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
            slotFrame.HoverFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            slotFrame.SelectedFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
            slotFrame.OverlaySize = OfficialSkinPresets.Vec(GridCellW, GridCellH);
            slotFrame.AllowSelect = false;
            slotFrame.SlotGroup = "";
            OfficialSkinPresets.ApplyBox(slotFrame, frameCellX, frameCellY, GridCellW, GridCellH);
            slotFrame.RefreshVisual();

            float realBtnX = frameCellX + 1f;
            float realBtnY = frameCellY + 1f;

            var actBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
                this, $"SlotTgtBtn{slotNum}", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
            // The button is inset 1 px inside its 28×52 frame, giving 26×50.
            OfficialSkinPresets.ApplyBox(actBtn, realBtnX, realBtnY, 26f, 50f);
            actBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/bb6a3ed50ea49bc57acca7ffd6260873629d3fd85bcaa319b3705f205ae52285.sp@官服原始_20261027_bb:0x00000A1B:1968"));
            actBtn.StretchFlag = 0;
            actBtn.TileCenter = false;
            actBtn.CheckMode = 2;
            actBtn.CaptionText = "";
            actBtn.AlphaByte = 210;
            actBtn.RefreshAll();

            var numLabel = OfficialModalHelper.CreateRichLabel(actBtn, "SlotNum",
                0f, 14f, 26f, CmdIconSz,
                slotNum.ToString(), 16, 1, true, 0xF5EED8, 1);
            // Keeps the number label from taking clicks meant for the button underneath.
            numLabel.Interactive = false;

            // Clicks on the frame's border around the button select the same target. AcceptEvent
            // keeps the press from being handled again higher up.
            slotFrame.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
                {
                    slotFrame.AcceptEvent();
                    SelectTargetCode(slotNum);
                }
            };

            actBtn.Activated += () => SelectTargetCode(slotNum);
            _slotTargetFrames[i] = slotFrame;
            _slotTargetBtns[i] = actBtn;
            _slotTargetNums[i] = numLabel;
        }

        // The preview strip ends at 302 + 23 = 325, inside the body bottom at 332.
        float statY = 302f;
        OfficialModalHelper.CreateDarkInset(this, "PreviewBg", x, statY, w, 23f);
        _previewLabel = OfficialModalHelper.CreateRichLabel(this, "PreviewLabel", x + 8f, statY + 1f, w - 16f, 20f, "",
            16, 0, true, 0xF5EED8, 1);
    }

    /// <summary>
    /// Switches the command area between two layouts. With HasLihun, the category tabs move down to
    /// 139 to make room for the combo tabs. Without it, they sit at 115 with the combo tabs hidden.
    /// It runs only when the mode changes.
    /// </summary>
    private void LayoutRightWorkArea(bool hasLihun)
    {
        if (_lastLayoutHasLihun == hasLihun)
        {
            return;
        }
        _lastLayoutHasLihun = hasLihun;

        float x = RightColX + RightInnerPad;

        float tabY = hasLihun ? 139f : 115f;
        float tabH = hasLihun ? CmdIconSz : 24f;
        float ofCatW = (LeftCmdPanelW - 2f * 3f) / 4f;

        if (_cmdCatTabs != null)
        {
            _cmdCatTabs.ButtonSize = OfficialSkinPresets.Vec(ofCatW, tabH);
            OfficialSkinPresets.ApplyBox(_cmdCatTabs, x, tabY, LeftCmdPanelW, tabH);
            foreach (var btn in _cmdCatTabs.Buttons)
            {
                // Buttons are resized inside the group. y is 0 because their positions are
                // relative to the group.
                OfficialSkinPresets.ApplyBox(btn, btn.Position.X, 0f, ofCatW, tabH);
            }
        }

        float ofCmdTop = tabY + tabH + 3f;
        const float ofCmdBarW = 12f;
        const float ofHotListPad = 4f;
        const float ofHotRightGap = 12f;
        // Without HasLihun: top = 115 + 24 + 3 = 142, height = 155, inner list height = 147. With
        // it: top = 139 + 22 + 3 = 164, height = 133, inner height = 125. The list width is 176 −
        // 12 − 12 = 152 in both cases.
        float ofCmdSecondH = System.Math.Max(60f, 297f - ofCmdTop);
        float ofListPad = ofHotListPad; float ofListSecondW = System.Math.Max(40f, LeftCmdPanelW - ofHotRightGap - ofListPad * 3f);
        float ofListInnerH = System.Math.Max(28f, ofCmdSecondH - ofListPad * 2f);

        if (_cmdBg != null)
        {
            OfficialSkinPresets.ApplyBox(_cmdBg, x, ofCmdTop, LeftCmdPanelW, ofCmdSecondH);
            _cmdBg.RefreshVisual();
        }
        if (_cmdList != null)
        {
            OfficialSkinPresets.ApplyBox(_cmdList, x + ofListPad, ofCmdTop + ofListPad, ofListSecondW, ofListInnerH);
            _cmdList.ConfigureStandardDarkVirtualList(ofListSecondW, CmdRowH, CmdRowGap);
            _cmdList.RowFontSize = 17;
            _cmdList.RowCaptionOffset = OfficialSkinPresets.Vec(30f, 0f);
        }
        if (_cmdBar != null)
        {
            // The bar sits in the 12 px right gap, at x + 176 − 12 − 4.
            OfficialModalHelper.ConfigureVerticalScrollBar(_cmdBar,
                x + LeftCmdPanelW - ofHotRightGap - ofListPad, ofCmdTop + ofListPad,
                ofListInnerH, ofCmdBarW);
        }

        // Smart buttons shrink to 22 px high with a 24 px row step when HasLihun is set, otherwise
        // 25 and 29, and follow the moved tab row.
        float fsY = hasLihun ? CmdIconSz : 25f;
        float yStep = hasLihun ? (CmdIconSz + 2f) : 29f;
        float selectSecX = x + LeftCmdPanelW + 6f;
        for (int i = 0; i < 4; i++)
        {
            int cx = i % 2; int cy = i / 2;
            float btnX = selectSecX + cx * 79f;
            float btnY = tabY + cy * yStep;
            if (_smartTargetBtns[i] != null)
            {
                OfficialSkinPresets.ApplyBox(_smartTargetBtns[i], btnX, btnY, SmartBtnW, fsY);
            }
        }

        float ofCellLeftX = selectSecX + 1f;
        float ofGridYStart = hasLihun ? 189f : 180f;
        float slotH = hasLihun ? GridCellHLihun : GridCellH;
        float gridGap = hasLihun ? GridGapYLihun : GridGapY;
        // Centres the fixed 50 px button vertically in the frame: (52 − 50) / 2 = 1, or 0.5 for a
        // 51 px frame.
        float realHalfShrink = (slotH - 50f) * 0.5f;
        for (int i = 0; i < 10; i++)
        {
            int c = i % 5; int r = i / 5;
            float cellX = ofCellLeftX + c * 31f;
            float cellY = ofGridYStart + r * (slotH + gridGap);
            if (_slotTargetFrames[i] != null)
            {
                _slotTargetFrames[i].OverlaySize = OfficialSkinPresets.Vec(GridCellW, slotH);
                OfficialSkinPresets.ApplyBox(_slotTargetFrames[i], cellX, cellY, GridCellW, slotH);
                _slotTargetFrames[i].RefreshVisual();
            }
            if (_slotTargetBtns[i] != null)
            {
                OfficialSkinPresets.ApplyBox(_slotTargetBtns[i], cellX + 1f, cellY + realHalfShrink, 26f, 50f);
            }
        }
        // The list width may have changed, so the next SyncCommandRowsUI must rebuild rows instead
        // of only moving the selection.
        _cmdListSignature = "";
    }

    /// <summary>
    /// Null whenever the stored index no longer fits the plan list, for example after a delete
    /// elsewhere or before any plan exists.
    /// </summary>
    private AutoBattlePlan CurrentEditingPlan
    {
        get
        {
            if (_editingPlanIndex < 0 || _editingPlanIndex >= AutoBattlePlanStore.Plans.Count) return null;
            return AutoBattlePlanStore.Plans[_editingPlanIndex];
        }
    }

    private void OnPlanStoreChanged()
    {
        // Hidden panels skip the work; OnOpened reloads everything when shown.
        if (!Visible) return;
        SyncEditingPlanIndex();
        RefreshAll();
    }

    /// <summary>
    /// Keeps a still-valid index so the user stays on the plan being edited. Otherwise it picks the
    /// active plan, or plan 0 when none resolves. An empty or null list gives -1.
    /// </summary>
    private void SyncEditingPlanIndex()
    {
        var plans = AutoBattlePlanStore.Plans;
        if (plans == null || plans.Count == 0)
        {
            _editingPlanIndex = -1;
            return;
        }
        if (_editingPlanIndex >= 0 && _editingPlanIndex < plans.Count) return;
        int active = AutoBattlePlanStore.ResolveActiveIndex();
        _editingPlanIndex = active >= 0 ? active : 0;
    }

    /// <summary>
    /// Selects the first occupied slot by index and restores that unit's stage expansion. With no
    /// members, it falls back to slot 0 showing only the constant stage.
    /// </summary>
    private void PickInitialMember()
    {
        RefreshMembersCache();
        for (int i = 0; i < 10; i++)
        {
            if (_members[i] != null)
            {
                _selectedSlotIndex = i;
                SyncStageExpansionFromSavedUnit();
                return;
            }
        }
        _selectedSlotIndex = 0;
        _expandedStageSteps = 1;
        _selectedStageIndex = 2;
    }

    /// <summary>已配置的单位：有哪一阶的独立配置就展开对应前置阶段滑块。</summary>
    private void SyncStageExpansionFromSavedUnit()
    {
        // Expansion follows the saved config. If stage 1 has its own actions, three tabs are
        // shown. If only stage 0 does, two tabs. A missing config or one that follows the constant
        // stage throughout shows one tab.
        var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10) ? _members[_selectedSlotIndex] : null;
        var plan = CurrentEditingPlan;
        var cfg = plan != null && member != null ? OfficialAutoBattleModel.FindUnitConfig(plan, member) : null;
        cfg?.EnsureStagesNormalized();
        if (cfg != null && !cfg.Stages[1].FollowConstant)
            _expandedStageSteps = 3;
        else if (cfg != null && !cfg.Stages[0].FollowConstant)
            _expandedStageSteps = 2;
        else
            _expandedStageSteps = 1;
        // A stage hidden by the new expansion cannot stay selected, so the constant stage 2 takes
        // over.
        if (!IsStageVisibleInCurrentExpansion(_selectedStageIndex))
            _selectedStageIndex = 2;
    }

    private bool IsStageVisibleInCurrentExpansion(int stageIndex)
    {
        // Which real stages have a tab. The constant stage is always present, and stage 1 only
        // appears once all three are expanded.
        return _expandedStageSteps switch
        {
            1 => stageIndex == 2,
            2 => stageIndex is 0 or 2,
            _ => stageIndex is 0 or 1 or 2,
        };
    }

    /// <summary>可见页签下标 → 真实阶段索引（1=仅常驻时特判）。</summary>
    private int MapVisibleTabToStageIndex(int tabIndex)
    {
        // Visible tab to real stage. With one tab it is always 2. With two, tab 0 is stage 0 and
        // tab 1 is stage 2. With three, the tab index is the stage index.
        return _expandedStageSteps switch
        {
            1 => 2,
            2 => tabIndex == 0 ? 0 : 2,
            _ => Math.Clamp(tabIndex, 0, 2),
        };
    }

    private int MapStageIndexToVisibleTab(int stageIndex)
    {
        // Inverse of MapVisibleTabToStageIndex. For example, with two tabs, stage 2 shows as tab
        // 1.
        return _expandedStageSteps switch
        {
            1 => 0,
            2 => stageIndex == 0 ? 0 : 1,
            _ => Math.Clamp(stageIndex, 0, 2),
        };
    }

    private void SyncStageTabsLayout()
    {
        if (_stageTabs == null) return;
        // Captions grow as manual stages are added, and the constant tab always comes last,
        // matching the index mapping above.
        string[] captions = _expandedStageSteps switch
        {
            1 => new[] { "常驻" },
            2 => new[] { "手动", "常驻" },
            _ => new[] { "手动1", "手动2", "常驻" },
        };
        float localStageX = RightColX + RightInnerPad;
        float tabX = localStageX;
        int n = captions.Length;
        // 70 px per tab plus 3 px gaps. Three tabs give 3 × 70 + 2 × 3 = 216, and the "+" button
        // then sits at 271 + 216 + 4 = 491.
        float tabW = n * 70f + Math.Max(0, n - 1) * 3f;
        // Captions and size are reassigned only when the expansion changes, so ordinary refreshes
        // do not rebuild the tab buttons.
        if (_lastSyncedStageSteps != _expandedStageSteps)
        {
            _lastSyncedStageSteps = _expandedStageSteps;
            OfficialSkinPresets.ApplyBox(_stageTabs, tabX, 87f, tabW, 24f);
            _stageTabs.ButtonSize = OfficialSkinPresets.Vec(70f, 24f);
            _stageTabs.Captions = captions;
        }
        if (!IsStageVisibleInCurrentExpansion(_selectedStageIndex))
            _selectedStageIndex = 2;
        int shown = MapStageIndexToVisibleTab(_selectedStageIndex);
        _stageTabs.SelectedIndex = shown;
        if (_addStageBtn != null)
        {
            // "+" disappears once all three stages are shown, and moves to the end of the tab
            // strip otherwise.
            bool canAdd = _expandedStageSteps < 3;
            _addStageBtn.Visible = canAdd;
            if (canAdd)
                OfficialSkinPresets.ApplyBox(_addStageBtn, tabX + tabW + 4f, 87f, 26f, 24f);
        }
    }

    private void RefreshMembersCache()
    {
        // Rebuilt from scratch each call, so members that left the lineup vanish. Entries with
        // Slot outside 1–10 are dropped, and a later member with the same slot overwrites an
        // earlier one.
        var flat = AutoBattleMemberProvider.GetMembersBySlot();
        for (int i = 0; i < 10; i++) _members[i] = null;
        if (flat == null) return;
        foreach (var m in flat)
        {
            if (m == null) continue;
            int idx = m.Slot - 1;
            if (idx >= 0 && idx < 10) _members[idx] = m;
        }
    }

    /// <summary>
    /// The member cache must be refreshed first because all three column refreshes read _members.
    /// </summary>
    private void RefreshAll()
    {
        RefreshMembersCache();
        RefreshLeftColumn();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }

    /// <summary>
    /// The try/finally ensures the suppress flag is cleared even if drawing throws, otherwise every
    /// later user event would be ignored.
    /// </summary>
    private void RefreshLeftColumn()
    {
        _suppressUiEvents = true;
        try
        {
            var plans = AutoBattlePlanStore.Plans;
            int activeIdx = AutoBattlePlanStore.ResolveActiveIndex();
            if (plans == null || plans.Count == 0)
            {
                // Shows a placeholder row with no selection (-1) when there are no plans.
                _planList?.SetVirtualOptions(new[] { "(暂无方案)" }, null, -1);
                _planNameInput?.SetValue("");
            }
            else
            {
                var names = new string[plans.Count];
                for (int i = 0; i < plans.Count; i++)
                {
                    // Blank names display as "方案" plus the one-based position. The active plan
                    // gets a leading star.
                    string nm = string.IsNullOrWhiteSpace(plans[i]?.Name) ? $"方案{i + 1}" : plans[i].Name;
                    names[i] = i == activeIdx ? $"★ {nm}" : nm;
                }
                // Same fallback as SyncEditingPlanIndex, repeated here because the store may have
                // shrunk since.
                if (_editingPlanIndex < 0 || _editingPlanIndex >= plans.Count)
                    _editingPlanIndex = activeIdx >= 0 ? activeIdx : 0;
                _planList?.SetVirtualOptions(names, null, _editingPlanIndex);
                _planNameInput?.SetValue(plans[_editingPlanIndex]?.Name ?? "");
            }

            _autoEnableCheck?.SetSelectedState(AutoBattlePlanStore.AutoEnabled);
        }
        finally
        {
            _suppressUiEvents = false;
        }
    }

    /// <summary>
    /// Empty slots are greyed and cleared. Only an occupied slot can show as selected, so selecting
    /// an empty index highlights nothing.
    /// </summary>
    private void RefreshMiddleOverview()
    {
        for (int i = 0; i < 10; i++)
        {
            var member = _members[i];
            var avatar = _unitAvatars[i];
            if (avatar == null) continue;

            if (member == null)
            {
                avatar.Modulate = OfficialKitAssets.Rgb(0x8A847C);
                avatar.SetRuntimeTexture(null, 4f);
                avatar.SetSelectedState(false);
            }
            else
            {
                bool selected = (i == _selectedSlotIndex);
                avatar.Modulate = Colors.White;
                avatar.SetRuntimeTexture(member.Avatar, 4f);
                avatar.SetSelectedState(selected);
            }
        }
    }

    /// <summary>
    /// Tooltip text for an occupied slot: kind tag and name, then slot number and the plan's
    /// overview for that unit. Empty slots show no tooltip.
    /// </summary>
    private void OnMidUnitSlotHovered(int slotIdx)
    {
        if (slotIdx < 0 || slotIdx >= 10) return;
        var member = _members[slotIdx];
        var avatar = _unitAvatars[slotIdx];
        if (member == null || avatar == null)
        {
            return;
        }
        string kindLabel = member.IsPet ? "[宠]" : "[角]";
        var plan = CurrentEditingPlan;
        // Without a plan, it describes the default of automatic normal attack throughout.
        string overview = plan != null
            ? OfficialAutoBattleModel.BuildUnitOverviewSummary(plan, member)
            : "全程: 普攻(自动)";
        string title = $"{kindLabel} {member.Name}";
        string body = $"{member.Slot}号位 · {overview}";
        TooltipManager.Instance?.Show(
            ItemTooltipFactory.Info(title, body),
            new Rect2(avatar.GlobalPosition, avatar.Size));
    }

    /// <summary>
    /// Redraws the editor for the selected slot. It lays out the work area, fills the header, and
    /// syncs the stage tabs and follow checkbox. It then rebuilds the command rows with the current
    /// action's row selected and highlights its target.
    /// </summary>
    private void RefreshRightEditor()
    {
        _suppressUiEvents = true;
        try
        {
            var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10)
                ? _members[_selectedSlotIndex]
                : null;
            var plan = CurrentEditingPlan;

            // Empty slot: hides stage-specific controls, clears the command rows and target
            // highlights, and returns before touching any config.
            if (member == null)
            {
                LayoutRightWorkArea(hasLihun: false);
                _editorUnitAvatar?.SetRuntimeTexture(null, 4f);
                _editorUnitTitle?.SetContent($"{_selectedSlotIndex + 1}号位 (空)");
                _editorUnitSub?.SetContent("请选左侧已上阵单位");
                if (_followConstantCheck != null) _followConstantCheck.Visible = false;
                if (_comboTabs != null) _comboTabs.Visible = false;
                _currentCmdItems.Clear();
                SyncCommandRowsUI(-1);
                // Code 0 matches none of the slot buttons, which are numbered 1–10.
                UpdateTargetHighlights(targetCode: 0);
                _previewLabel?.SetContent("暂无配置");
                return;
            }

            bool hasLihun = member.HasLihun;
            // Members without HasLihun only have combo step 0.
            if (!hasLihun) _selectedComboIndex = 0;
            LayoutRightWorkArea(hasLihun);

            string rightKindTag = member.IsPet ? "[宠]" : "[角]";
            _editorUnitAvatar?.SetRuntimeTexture(member.Avatar, 4f);
            _editorUnitTitle?.SetContent(FitTextToWidth($"{rightKindTag} {member.Name}", EditorTextMaxW, 16));

            var unitCfg = plan != null ? OfficialAutoBattleModel.FindUnitConfig(plan, member) : null;
            // Normalised before Stages[...] is indexed below and in RefreshPreviewLabel.
            unitCfg?.EnsureStagesNormalized();

            if (member.IsPet)
            {
                string overviewSubPet = plan != null
                    ? OfficialAutoBattleModel.BuildUnitOverviewSummary(plan, member)
                    : "全阶: 普攻(自动)";
                _editorUnitSub?.SetContent(FitTextToWidth($"{member.Slot}号 · {overviewSubPet}", EditorTextMaxW, 16));
            }
            else
            {
                string schoolName = string.IsNullOrEmpty(member.School) ? "门派" : member.School;
                _editorUnitSub?.SetContent(FitTextToWidth($"{member.Slot}号 · {schoolName}{(hasLihun ? " · 连招" : "")}", EditorTextMaxW, 16));
            }

            if (_stageTabs != null)
            {
                SyncStageTabsLayout();
            }

            // Only manual stages can follow the constant stage. A unit with no config is treated
            // as following.
            bool showFollow = _selectedStageIndex is 0 or 1;
            if (_followConstantCheck != null) _followConstantCheck.Visible = showFollow;
            bool following = showFollow && (unitCfg == null || unitCfg.Stages[_selectedStageIndex].FollowConstant);
            _followConstantCheck?.SetSelectedState(following);

            if (_comboTabs != null)
            {
                _comboTabs.Visible = hasLihun;
                if (hasLihun) _comboTabs.SelectedIndex = _selectedComboIndex;
            }
            if (_cmdCatTabs != null)
            {
                _cmdCatTabs.SelectedIndex = _selectedCmdCategory;
            }

            // The action shown for the stage and combo step, which may come from the constant
            // stage when the manual stage follows it.
            var currentAct = OfficialAutoBattleModel.GetDisplayAction(unitCfg, _selectedStageIndex, _selectedComboIndex);
            _currentCmdItems.Clear();
            _currentCmdItems.AddRange(OfficialAutoBattleModel.BuildCommandItems(member, _selectedCmdCategory));

            // Finds the list row matching the current action. -1 means no row is selected, for
            // example when the category tab filters that command out.
            int selCmdIdx = -1;
            for (int i = 0; i < _currentCmdItems.Count; i++)
            {
                if (IsSameActionCommand(currentAct, _currentCmdItems[i]))
                {
                    selCmdIdx = i;
                    break;
                }
            }
            SyncCommandRowsUI(selCmdIdx, member);

            UpdateTargetHighlights(currentAct.Target);
            RefreshPreviewLabel(unitCfg, member);
        }
        finally
        {
            _suppressUiEvents = false;
        }
    }

    /// <summary>
    /// With at least one manual stage set separately, it shows first, second and constant
    /// summaries, writing "同常" for a stage that follows. Otherwise it shows one "全阶" summary. The
    /// text is trimmed to 318 px.
    /// </summary>
    private void RefreshPreviewLabel(AutoBattleUnitConfig unitCfg, AutoBattleMember member)
    {
        if (_previewLabel == null) return;
        if (unitCfg == null)
        {
            _previewLabel.SetContent(FitTextToWidth("全阶: 普攻(自动)", 318f, 16));
            return;
        }
        string preFirst = OfficialAutoBattleModel.FormatStageSummary(unitCfg, 0, member);
        string preSecond = OfficialAutoBattleModel.FormatStageSummary(unitCfg, 1, member);
        string constant = OfficialAutoBattleModel.FormatStageSummary(unitCfg, 2, member);
        string txt1 = unitCfg.Stages[0].FollowConstant ? "同常" : preFirst;
        string txt2 = unitCfg.Stages[1].FollowConstant ? "同常" : preSecond;
        string full = (!unitCfg.Stages[0].FollowConstant
                       || !unitCfg.Stages[1].FollowConstant)
            ? $"首:{txt1} 次:{txt2} 常:{constant}"
            : $"全阶: {constant}";
        _previewLabel.SetContent(FitTextToWidth(full, 318f, 16));
    }

    /// <summary>
    /// Measures with the panel font and returns the text unchanged if it fits. Otherwise it drops
    /// one trailing character at a time and appends "…" until it fits; a 10-character string tries
    /// 9 + "…", then 8 + "…". If even one character plus "…" is too wide, only "…" is returned.
    /// Without the font, the text is returned untrimmed.
    /// </summary>
    private static string FitTextToWidth(string text, float maxWidthPx, int fontSize)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var font = OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
        if (font == null) return text;
        var fullSize = font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize);
        float fw = fullSize.X;
        if (fw <= maxWidthPx) return text;
        for (int take = text.Length - 1; take >= 1; take--)
        {
            string candidate = text[..take] + "…";
            var sz = font.GetStringSize(candidate, HorizontalAlignment.Left, -1f, fontSize);
            float cw = sz.X;
            if (cw <= maxWidthPx) return candidate;
        }
        return "…";
    }

    private void SyncCommandRowsUI(int selCmdIdx, AutoBattleMember member = null)
    {
        if (_cmdList == null) return;

        // The signature covers the member's identity, the category, the count and each row's
        // command, param and label. For example: "C:<CharacterId>:<PetId>|1|3|cmd:param:label|…".
        var signature = new StringBuilder();
        if (member != null)
        {
            signature.Append(member.IsPet ? 'P' : 'C')
                     .Append(':').Append(member.CharacterId).Append(':').Append(member.PetId);
        }
        signature.Append('|').Append(_selectedCmdCategory).Append('|').Append(_currentCmdItems.Count);
        for (int i = 0; i < _currentCmdItems.Count; i++)
        {
            signature.Append('|')
                     .Append(_currentCmdItems[i].Cmd).Append(':')
                     .Append(_currentCmdItems[i].Param).Append(':')
                     .Append(_currentCmdItems[i].DisplayLabel);
        }
        string nextSignature = signature.ToString();
        // Rebuilds rows and icons only when the contents differ. For an identical list, only the
        // selection moves and the icons are remapped, which avoids resetting the list on every
        // refresh.
        if (!string.Equals(_cmdListSignature, nextSignature, StringComparison.Ordinal))
        {
            _cmdListSignature = nextSignature;
            var captions = new string[_currentCmdItems.Count];
            for (int i = 0; i < _currentCmdItems.Count; i++) captions[i] = _currentCmdItems[i].DisplayLabel;
            float ofListSecondW = Math.Max(40f, _cmdList.Size.X);
            _cmdList.ConfigureStandardDarkVirtualList(ofListSecondW, CmdRowH, CmdRowGap);
            _cmdList.RowFontSize = 17;
            _cmdList.RowCaptionOffset = OfficialSkinPresets.Vec(30f, 0f);
            _cmdList.SetVirtualOptions(captions,
                OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724"),
                selCmdIdx);
            RequestMissingCommandIcons();
            SyncVirtualCommandRowIcons();
        }
        else
        {
            _cmdList.SetSelectedIndex(selCmdIdx);
            SyncVirtualCommandRowIcons();
        }
    }

    /// <summary>
    /// Collects lookup keys for command icons that cannot be resolved yet and asks the loader to
    /// prewarm them. The built-in attack, defend and protect icons are skipped, along with any that
    /// already resolve. Keys are deduplicated with ordinal comparison.
    /// </summary>
    private void RequestMissingCommandIcons()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < _currentCmdItems.Count; i++)
        {
            var item = _currentCmdItems[i];
            if (item == null || item.Cmd == "attack" || item.Cmd == "defend" || item.Cmd == "protect")
            {
                continue;
            }
            if (ResolveCommandIcon(item) != null)
            {
                continue;
            }
            string itemName = string.IsNullOrEmpty(item.RawName) ? item.Param : item.RawName;
            string res = SkillEncyclopediaSource.IconKeyForId(item.Param, itemName);
            if (!string.IsNullOrWhiteSpace(res)) keys.Add(res);
            if (!string.IsNullOrWhiteSpace(itemName)) keys.Add(itemName);
            if (!string.IsNullOrWhiteSpace(item.Param)) keys.Add(item.Param);
            // A positive numeric param is also treated as an official id, adding both its mapped
            // key and the "official_id:" form that ResolveCommandIcon falls back to.
            if (int.TryParse(item.Param, out int oid) && oid > 0)
            {
                string byId = OfficialSkillIconLoader.GetIconKeyByOfficialId(oid);
                if (!string.IsNullOrWhiteSpace(byId)) keys.Add(byId);
                keys.Add($"official_id:{oid}");
            }
        }
        if (keys.Count > 0)
            OfficialSkillIconLoader.Prewarm(keys, () =>
            {
                // The callback may arrive after the panel was freed or removed. Checking validity
                // and deferring the call keeps the icon update on the node's own idle-time
                // processing.
                if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                    CallDeferred(nameof(OnCommandIconsLoaded));
            });
    }

    private void OnCommandIconsLoaded()
    {
        // Skipped while hidden. The next refresh maps icons again anyway.
        if (!Visible || _cmdList == null) return;
        SyncVirtualCommandRowIcons();
    }

    /// <summary>滚动列表的命令图标随滚动重采样（不是把图钉在当前屏幕位置）。</summary>
    private void SyncVirtualCommandRowIcons()
    {
        // Virtual rows are reused buttons, so each visible button's data row is worked out from
        // its position plus the scroll offset, and the icon is reloaded for that row. With row
        // pitch 31 and offset 31, a button at y 31 shows row 2.
        if (_cmdList == null || _cmdList.ContentRoot == null) return;
        float rowH = Math.Max(8f, CmdRowH + CmdRowGap);
        float rawOff = Mathf.Round(_cmdList.ScrollOffset);
        foreach (var node in _cmdList.ContentRoot.GetChildren(false))
        {
            if (node is not OfficialButton btn) continue;
            var iconSlot = btn.GetNodeOrNull<OfficialItemSlot>("CmdIcon");
            // Hidden buttons and buttons that map past the item count have their icon hidden, so a
            // stale icon from an earlier row never shows.
            if (!btn.Visible)
            {
                if (iconSlot != null) iconSlot.Visible = false;
                continue;
            }
            int row = Mathf.RoundToInt((btn.Position.Y + rawOff) / rowH);
            if (row < 0 || row >= _currentCmdItems.Count)
            {
                if (iconSlot != null) iconSlot.Visible = false;
                continue;
            }
            // The icon slot is created lazily, once per button, and kept as a child named
            // "CmdIcon" for reuse.
            if (iconSlot == null)
            {
                iconSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                    "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "CmdIcon");
                iconSlot.BkFramePaths = System.Array.Empty<string>();
                iconSlot.HoverFramePaths = System.Array.Empty<string>();
                iconSlot.SelectedFramePaths = System.Array.Empty<string>();
                iconSlot.AllowSelect = false;
                iconSlot.SlotGroup = "";
                // Mouse input is ignored both now and again once Ready runs, so clicks reach the
                // row button.
                iconSlot.MouseFilter = MouseFilterEnum.Ignore;
                iconSlot.Ready += () => iconSlot.MouseFilter = MouseFilterEnum.Ignore;
                btn.AddChild(iconSlot);
                OfficialSkinPresets.ApplyBox(
                    iconSlot,
                    4f,
                    3f,
                    CmdIconSz,
                    CmdIconSz);
                iconSlot.RefreshVisual();
            }
            iconSlot.Visible = true;
            Texture2D tex = ResolveCommandIcon(_currentCmdItems[row]);
            iconSlot.SetRuntimeTexture(tex, 0f);
        }
    }

    /// <summary>
    /// The three built-in commands use fixed icons. Others try, in order: the encyclopedia key from
    /// param and name, the name itself, the raw param, and then the official-id key for a positive
    /// numeric param. Each step runs only while no texture has been found and the key differs from
    /// one already tried.
    /// </summary>
    private static Texture2D ResolveCommandIcon(OfficialAutoCommandItem item)
    {
        if (item == null) return null;
        switch (item.Cmd)
        {
            case "attack":
                return OfficialSkillIconLoader.Load("普攻");
            case "defend":
                return OfficialSkillIconLoader.Load("防御");
            case "protect":
                return LoadOfficialProtectIcon();
        }
        // The raw name is preferred, with the param as fallback when the name is empty.
        string itemName = string.IsNullOrEmpty(item.RawName) ? item.Param : item.RawName;
        string skillName = itemName;
        string resolved = SkillEncyclopediaSource.IconKeyForId(item.Param, skillName);
        Texture2D tex = OfficialSkillIconLoader.Load(resolved);
        if (tex == null && !string.IsNullOrEmpty(skillName) &&
            !string.Equals(resolved, skillName, StringComparison.Ordinal))
        {
            tex = OfficialSkillIconLoader.Load(skillName);
        }
        if (tex == null && !string.IsNullOrEmpty(item.Param) &&
            !string.Equals(item.Param, skillName, StringComparison.Ordinal))
        {
            tex = OfficialSkillIconLoader.Load(item.Param);
        }
        if (tex == null && int.TryParse(item.Param, out int offId) && offId > 0)
        {
            tex = OfficialSkillIconLoader.Load(
                OfficialSkillIconLoader.GetIconKeyByOfficialId(offId) ?? $"official_id:{offId}");
        }
        return tex;
    }

    private static Texture2D LoadOfficialProtectIcon()
    {
        // Resolved once per process. The pack frame is tried first, then three named skill icons
        // in order, and whatever result comes out, null included, is cached.
        if (_protectIconTried) return _protectIconCache;
        _protectIconTried = true;
        _protectIconCache = LayeredWasStack.LoadPackFrame0("登陆资源", $"0x{OfficialProtectCursorHash:X8}").Item1
            ?? OfficialSkillIconLoader.Load("协同")
            ?? OfficialSkillIconLoader.Load("无畏布施")
            ?? OfficialSkillIconLoader.Load("盾气");
        return _protectIconCache;
    }

    /// <summary>
    /// Marks the button whose code equals targetCode: the smart buttons by their model code, the
    /// slot buttons by slot number 1–10. Alpha and number colour take three states: disabled 120
    /// with grey text, selected 255 with gold, otherwise 210 with light text.
    /// </summary>
    private void UpdateTargetHighlights(int targetCode)
    {
        for (int i = 0; i < 4; i++)
        {
            var (code, _, _) = OfficialAutoBattleModel.SmartTargets[i];
            _smartTargetBtns[i]?.SetSelectedState(code == targetCode);
        }
        for (int i = 0; i < 10; i++)
        {
            bool sel = ((i + 1) == targetCode);
            if (_slotTargetFrames[i] != null)
                _slotTargetFrames[i].IsSelected = sel;
            var btn = _slotTargetBtns[i];
            bool disabled = btn != null && btn.IsDisabled;
            btn?.SetSelectedState(sel);
            if (btn != null)
                btn.AlphaByte = disabled ? 120 : (sel ? 255 : 210);
            if (_slotTargetNums[i] != null)
                _slotTargetNums[i].DefaultColorRgb = disabled ? 0x8A847C : (sel ? 0xFFD966 : 0xF5EED8);
        }
    }

    /// <summary>
    /// Attack, defend and protect match on command alone. Every other command must also have the
    /// same param, with null treated as empty.
    /// </summary>
    private static bool IsSameActionCommand(AutoBattleAction act, OfficialAutoCommandItem item)
    {
        if (act == null || item == null) return false;
        if (!string.Equals(act.Cmd, item.Cmd, StringComparison.Ordinal)) return false;
        if (act.Cmd is "attack" or "defend" or "protect") return true;
        return string.Equals(act.Param ?? "", item.Param ?? "", StringComparison.Ordinal);
    }

    /// <summary>
    /// When no plan exists, a default one is created and selected, so edits always have a place to
    /// go.
    /// </summary>
    private AutoBattlePlan EnsureEditablePlan()
    {
        if (AutoBattlePlanStore.Plans.Count == 0)
        {
            var created = AutoBattlePlanStore.CreatePlan("日常默认");
            // The index is taken from the list rather than assumed, because the store decides
            // where the new plan goes.
            _editingPlanIndex = AutoBattlePlanStore.Plans.IndexOf(created);
        }
        return CurrentEditingPlan;
    }

    /// <summary>
    /// Switching plans changes which unit config applies, so stage expansion is recomputed before
    /// the full redraw.
    /// </summary>
    private void OnPlanRowActivated(int index)
    {
        if (_suppressUiEvents) return;
        if (index < 0 || index >= AutoBattlePlanStore.Plans.Count) return;
        _editingPlanIndex = index;
        SyncStageExpansionFromSavedUnit();
        RefreshAll();
    }

    private void OnNewPlanClicked()
    {
        // An empty name, or one already used, becomes "方案" plus count + 1. With three plans that
        // gives "方案4".
        string raw = _planNameInput?.GetValue()?.Trim() ?? "";
        string name = string.IsNullOrEmpty(raw) || AutoBattlePlanStore.Plans.Exists(p => p.Name == raw)
            ? $"方案{AutoBattlePlanStore.Plans.Count + 1}"
            : raw;
        var p = AutoBattlePlanStore.CreatePlan(name);
        _editingPlanIndex = AutoBattlePlanStore.Plans.IndexOf(p);
        RefreshAll();
    }

    private void OnCopyPlanClicked()
    {
        if (_editingPlanIndex < 0 || _editingPlanIndex >= AutoBattlePlanStore.Plans.Count) return;
        // The copy becomes the edited plan when one is returned. Otherwise the current index is
        // kept.
        var dup = AutoBattlePlanStore.DuplicatePlan(_editingPlanIndex);
        if (dup != null) _editingPlanIndex = AutoBattlePlanStore.Plans.IndexOf(dup);
        RefreshAll();
    }

    private void OnRenamePlanClicked()
    {
        // The new name comes from the input box; an empty name shows an alert and leaves the plan
        // unchanged.
        if (CurrentEditingPlan == null) return;
        string raw = _planNameInput?.GetValue()?.Trim() ?? "";
        if (string.IsNullOrEmpty(raw))
        {
            OfficialModalHelper.ShowAlert("提示", "请先在下方输入框填写新的方案名称。", null, "确 定");
            return;
        }
        AutoBattlePlanStore.RenamePlan(_editingPlanIndex, raw);
        RefreshAll();
    }

    private void OnDeletePlanClicked()
    {
        if (CurrentEditingPlan == null) return;
        // The last plan cannot be deleted.
        if (AutoBattlePlanStore.Plans.Count <= 1)
        {
            OfficialModalHelper.ShowAlert("提示", "至少保留一套自动战斗方案。", null, "确 定");
            return;
        }
        AutoBattlePlanStore.DeletePlan(_editingPlanIndex);
        // Keeps the index in range. Deleting index 2 of 3 plans leaves 2 plans, so the index
        // becomes 1.
        _editingPlanIndex = Math.Clamp(_editingPlanIndex, 0, Math.Max(0, AutoBattlePlanStore.Plans.Count - 1));
        RefreshAll();
    }

    private void OnAutoEnableChanged(bool selected)
    {
        if (_suppressUiEvents) return;
        // The setting is stored first. The battle status button and activation only run when both
        // the status panel and a battle scene exist, and auto-battle is only started when ticking,
        // not when unticking.
        AutoBattlePlanStore.SetAutoEnabled(selected);
        // 勾选即开：同步自动战斗按钮显隐并执行自动
        var status = AutoBattleStatusPanel.Instance;
        if (status != null && BattleScene.Instance != null)
        {
            status.SyncVisibilityCurrent();
            if (selected)
                BattleScene.Instance.OnAutoBattleActivated();
        }
    }

    private void OnApplyPlanClicked()
    {
        var plan = EnsureEditablePlan();
        if (plan == null) return;
        // The plan is normalised before ApplyPlan reads it, then the columns are redrawn so the
        // active star moves.
        OfficialAutoBattleModel.NormalizePlanForSave(plan);
        AutoBattlePlanStore.ApplyPlan(_editingPlanIndex);
        RefreshAll();
        // 自动战斗已开（IsActive）：同步自动战斗按钮显隐并执行自动，保存即更新
        var status = AutoBattleStatusPanel.Instance;
        // Only while auto-battle is active is the running battle updated straight away.
        if (status != null && status.IsActive)
        {
            status.SyncVisibilityCurrent();
            BattleScene.Instance?.OnAutoBattleActivated();
        }
    }

    private void OnMidUnitSlotClicked(int slotIdx)
    {
        if (slotIdx < 0 || slotIdx >= 10) return;
        var member = _members[slotIdx];
        // Clicks on empty slots are ignored, so the editor only opens for real units.
        if (member == null) return;
        SelectSlot(slotIdx);
    }

    /// <summary>
    /// Changing unit restores that unit's stage expansion and redraws only the middle and right
    /// columns; the plan list is unchanged.
    /// </summary>
    private void SelectSlot(int slotIdx)
    {
        if (slotIdx < 0 || slotIdx >= 10) return;
        _selectedSlotIndex = slotIdx;
        SyncStageExpansionFromSavedUnit();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }

    private void OnStageTabSelected(int tabIndex)
    {
        if (_suppressUiEvents) return;
        // The visible tab is translated to the real stage index before use.
        _selectedStageIndex = MapVisibleTabToStageIndex(tabIndex);
        RefreshRightEditor();
    }

    private void OnAddStageClicked()
    {
        if (_suppressUiEvents || _expandedStageSteps >= 3) return;
        _expandedStageSteps++;
        // Expanding to two tabs selects the new manual stage 0. Expanding to three selects the new
        // stage 1. Either way the stage starts out following the constant stage until edited.
        _selectedStageIndex = _expandedStageSteps == 2 ? 0 : 1;
        RefreshRightEditor();
    }

    private void OnFollowConstantChanged(bool follow)
    {
        if (_suppressUiEvents) return;
        // Only manual stages can follow. The check is repeated because the handler may fire while
        // the constant stage is selected.
        if (_selectedStageIndex != 0 && _selectedStageIndex != 1) return;
        var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10) ? _members[_selectedSlotIndex] : null;
        var plan = EnsureEditablePlan();
        if (member == null || plan == null) return;
        // The unit config is created on demand, so a unit edited for the first time gains one.
        var cfg = OfficialAutoBattleModel.EnsureUnitConfig(plan, member);
        if (follow)
        {
            cfg.Stages[_selectedStageIndex].FollowConstant = true;
        }
        else
        {
            // Unticking goes through the model, so the stage gets its own actions to edit instead
            // of a plain flag flip.
            OfficialAutoBattleModel.DetachFollowConstantForEdit(cfg, _selectedStageIndex);
        }
        // Each write path calls SyncLegacyActions before saving, keeping the config's other action
        // form consistent with the stages.
        cfg.SyncLegacyActions();
        AutoBattlePlanStore.Save();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }

    private void OnComboTabSelected(int tabIndex)
    {
        if (_suppressUiEvents) return;
        // Clamped to the three combo tabs.
        _selectedComboIndex = Math.Clamp(tabIndex, 0, 2);
        RefreshRightEditor();
    }

    private void OnCmdCategorySelected(int tabIndex)
    {
        if (_suppressUiEvents) return;
        // Clamped to the four category tabs; the new category is applied through the list
        // signature on redraw.
        _selectedCmdCategory = Math.Clamp(tabIndex, 0, 3);
        RefreshRightEditor();
    }

    private void OnSyncAllStagesClicked()
    {
        var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10) ? _members[_selectedSlotIndex] : null;
        var plan = EnsureEditablePlan();
        if (member == null || plan == null) return;
        var cfg = OfficialAutoBattleModel.EnsureUnitConfig(plan, member);
        // Copies the selected stage's effective actions, which may be inherited from the constant
        // stage, into every stage of this unit.
        var src = cfg.GetEffectiveStageActions(_selectedStageIndex);
        cfg.ApplyActionsToAllStages(src);
        AutoBattlePlanStore.Save();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }

    private void OnCmdRowActivated(int index)
    {
        if (_suppressUiEvents) return;
        // The row index must fit the current items, which were built for the same member and
        // category.
        if (index < 0 || index >= _currentCmdItems.Count) return;

        var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10) ? _members[_selectedSlotIndex] : null;
        var plan = EnsureEditablePlan();
        if (member == null || plan == null) return;

        var item = _currentCmdItems[index];
        var cfg = OfficialAutoBattleModel.EnsureUnitConfig(plan, member);
        // The model returns a writable slot for the stage and combo step, so an inherited action
        // is not edited in place.
        var act = OfficialAutoBattleModel.EnsureWritableActionSlot(cfg, _selectedStageIndex, _selectedComboIndex);
        act.Cmd = item.Cmd;
        act.Param = item.Param ?? "";
        // Defend is stored with target 0, which no slot button uses.
        if (item.Cmd == "defend")
        {
            act.Target = 0;
        }

        cfg.SyncLegacyActions();
        AutoBattlePlanStore.Save();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }

    /// <summary>
    /// Reached from smart buttons (model code) and slot buttons or frames (1–10). It writes only
    /// the target, leaving the command unchanged, and saves immediately.
    /// </summary>
    private void SelectTargetCode(int targetCode)
    {
        var member = (_selectedSlotIndex >= 0 && _selectedSlotIndex < 10) ? _members[_selectedSlotIndex] : null;
        var plan = EnsureEditablePlan();
        if (member == null || plan == null) return;

        var cfg = OfficialAutoBattleModel.EnsureUnitConfig(plan, member);
        var act = OfficialAutoBattleModel.EnsureWritableActionSlot(cfg, _selectedStageIndex, _selectedComboIndex);
        act.Target = targetCode;

        cfg.SyncLegacyActions();
        AutoBattlePlanStore.Save();
        RefreshMiddleOverview();
        RefreshRightEditor();
    }
}
