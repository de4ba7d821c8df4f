/*
 * Runs the battle summon panel: it lists the pets the server says can be summoned, shows details
 * for the selected one, and hands that pet's AuthCode to BattleCommandPanel. SetPets stores the
 * list and RenderRows rebuilds the rows and picks a selection. RefreshDetailSummary then fills the
 * stat fields, equipment slots, skill grid, remaining-summon hint and button state. Open
 * re-renders, shows the panel and starts an async fetch of fuller pet records keyed by Id, which
 * re-runs RefreshDetailSummary when it returns. The skill grid's scroll bar appears only on user
 * scrolling and fades out in _Process. Escape, right-click or the close button hide the panel and
 * return BattleCommandPanel to its waiting-command state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Data;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 战斗召唤面板（战斗专属壳子）。
/// 背景完全复用官服整窗 sp：whole-ui-437b9608fecea1693d4ffe005da45bdf.tscn
/// 左侧官服召唤宠名单 OfficialScrollList / OfficialButton 行；
/// 右侧上下银白滚动条复用官服底图 + OfficialScrollBar；
/// 详情字段读取官服 whole 图对应的 EditName、EditHP、EditMP、EditLife、EditLoyal 等输入壳。
/// 点“召唤上场”后只负责选择宠认证码，再交给 BattleCommandPanel 提交给服务器。
/// </summary>
public partial class BattleSummonBar : BasePanel
{
    /// <summary>
    /// Scene mounted by OfficialWholeUiHost in _Ready; every Field and SetInputText lookup by node
    /// name depends on this scene's node names.
    /// </summary>
    private const string SUMMON_SCENE_PATH =
        "res://client/scenes/ui/official_compiled/whole-ui-437b9608fecea1693d4ffe005da45bdf.tscn";

    /// <summary>
    /// Box of the code-built pet list in dialog coordinates; with ROW_PITCH 42, a 226-high viewport
    /// shows about five rows before scrolling is needed.
    /// </summary>
    private const float LIST_X = 21f, LIST_Y = 36f, LIST_W = 156f, LIST_H = 226f;
    /// <summary>
    /// Each row is 38 high with a 4-pixel gap, giving the 42 pitch that also serves as the wheel
    /// scroll step for both lists.
    /// </summary>
    private const float ROW_W = 152f, ROW_H = 38f, ROW_PITCH = 42f;
    private const float AVATAR_FRAME_SZ = 38f;
    private const int AVATAR_TEX_SZ     = 32;
    private const float ROW_TEXT_X = 42f, ROW_TEXT_W = 106f;
    /// <summary>
    /// Upper bound for summons per battle; CountRemainingSummons subtracts pets marked as having
    /// left the battle, so 2 such pets leave 4.
    /// </summary>
    private const int MAX_SUMMONS_PER_BATTLE = 6;

    /// <summary>
    /// Fallback titles for the three equipment slots by index, shown in the hover card when a slot
    /// has nothing equipped.
    /// </summary>
    private static readonly string[] PET_EQUIP_NAMES = { "护腕", "项圈", "铠甲" };
    /// <summary>
    /// One silhouette frame path per equipment slot index, drawn faintly inside a slot only while
    /// that slot is empty.
    /// </summary>
    private static readonly string[] PET_EQUIP_SILHOUETTES =
    {
        "res://client/assets/官服原始/0b1e6a38535a2bd69b754ac4e688980a82f8d71fdefca8c003090d89a2f90fd1.sp@官服原始_20261027_0b:0x000002D3:2111",
        "res://client/assets/官服原始/32fb047c6a2746bbed35359a46c1cb9e0a182883a67140846331a900ef904329.sp@官服原始_20261027_32:0x000017ED:2303",
        "res://client/assets/官服原始/d4f578cf01d1b691f6ce3e1f60f32e682f20ac1d40136d64ae2062e386ee3013.tp@官服原始_client0_UI_277b7009e790d4b3de1858aade2110b8863940a40904b021f24075884cbc2348:0x000000AF:1972",
    };

    /// <summary>
    /// Side length of each equipment cell; the 32-pixel silhouette is centred inside it with a
    /// 9-pixel offset.
    /// </summary>
    private const float EQUIP_SLOT_SZ = 50f;

    /// <summary>
    /// Skill cells are 40 square; x = 1 + col * 44, so four columns end at 1 + 3*44 + 40 = 173, the
    /// default viewport width.
    /// </summary>
    private const float SKILL_CELL_SZ = 40f;
    private const float SKILL_GAP_X = 4f;
    /// <summary>
    /// Vertical gap of 2 makes the row step 42, equal to ROW_PITCH, so one wheel notch on a skill
    /// cell moves exactly one skill row.
    /// </summary>
    private const float SKILL_GAP_Y = 2f;
    private const float SKILL_START_X = 1f;
    /// <summary>
    /// Width of the skill scroll bar, placed flush against the right edge of the skill viewport.
    /// </summary>
    private const float SKILL_BAR_W = 8f;
    private const float SKILL_BAR_PAD_Y = 2f;
    /// <summary>
    /// The bar stays fully opaque for 0.45 s after the last scroll, then fades out over 0.22 s.
    /// </summary>
    private const float SKILL_BAR_HOLD_SEC = 0.45f;
    private const float SKILL_BAR_FADE_SEC = 0.22f;
    private const int SKILL_COLS = 4;
    /// <summary>
    /// At least three rows of four are always laid out, so the grid never shows fewer than 12
    /// cells; three rows take 3*40 + 2*2 = 124, the default viewport height.
    /// </summary>
    private const int SKILL_MIN_ROWS = 3;
    private const int SKILL_MIN_SLOTS = SKILL_MIN_ROWS * SKILL_COLS;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points at this instance.
    /// </summary>
    public static BattleSummonBar? Instance { get; internal set; }

    private OfficialWholeUiHost? _host;
    private OfficialScrollList? _petList;
    private OfficialRichText? _emptyHint;
    private OfficialNineSlice? _advanceIcon;
    private OfficialRichText? _advanceName;
    private OfficialRichText? _hintLabel;
    private OfficialButton? _summonBtn;
    private OfficialTooltipCard? _hoverCard;

    /// <summary>
    /// Index 0..2 corresponds to the JSON slot keys "1".."3" read in PaintDetailEquipment.
    /// </summary>
    private readonly OfficialItemSlot?[] _equipSlots = new OfficialItemSlot?[3];
    private readonly OfficialNineSlice?[] _equipSilhouettes = new OfficialNineSlice?[3];

    private OfficialScrollList? _skillScroll;
    private OfficialScrollBar?  _skillBar;
    private readonly List<SkillSlotUi> _skillSlots = new();

    /// <summary>
    /// Defaults used until BuildSkillGrid reads the real anchor size; they match three rows of four
    /// cells.
    /// </summary>
    private float _skillViewportW = 173f;
    private float _skillViewportH = 124f;
    /// <summary>
    /// Set by RefreshSkillScrollLayout; when false, user scrolling never reveals the bar and
    /// _Process hides it at once.
    /// </summary>
    private bool  _skillCanScroll;
    /// <summary>
    /// True only inside ResetSkillScrollSilent, so the ScrollOffsetChanged fired by a programmatic
    /// scroll to the top does not flash the bar.
    /// </summary>
    private bool  _suppressSkillBarReveal;
    private float _skillBarHoldTimer;
    private float _skillBarFadeTimer;

    /// <summary>
    /// Per-row visual state; UpdateRowBg gives Selected priority over Hovered when choosing the
    /// background.
    /// </summary>
    private sealed class PetRowUi
    {
        public OfficialButton? Button;
        public OfficialNineSlice? RowBg;
        public bool Selected;
        public bool Hovered;
    }

    /// <summary>
    /// Filled by PaintDetailSkills; an empty SkillName means the cell is blank and ShowPetSkillTip
    /// shows nothing for it.
    /// </summary>
    private sealed class SkillSlotUi
    {
        public OfficialItemSlot? Slot;
        public string SkillName = "";
        public string TooltipBody = "";
    }

    /// <summary>
    /// Tooltip text prepared when equipment is painted, so hovering does not have to re-read the
    /// JSON.
    /// </summary>
    private sealed class EquipTipData
    {
        public string? Name;
        public string? Brief;
        public string? Extended;
        public string? Quality;
    }

    /// <summary>
    /// Null for an empty equipment slot, which makes OnEquipSlotHovered show the fallback name and
    /// placeholder instead.
    /// </summary>
    private readonly EquipTipData?[] _equipTipData = new EquipTipData?[3];
    /// <summary>
    /// -1 means no equipment slot is hovered; HideHoverTip resets it, and OnEquipSlotMouseMotion
    /// uses that to re-trigger the hover.
    /// </summary>
    private int _hoveredEquipSlot = -1;
    private Vector2 _lastEquipMousePos;

    private readonly List<PetRowUi> _rows = new();
    /// <summary>
    /// Fuller pet records from RefreshPetDetailsAsync, keyed by PetListItemDto.Id and looked up by
    /// SummonablePetDto.PetId; entries are only added or overwritten here, so data from earlier
    /// fetches persists.
    /// </summary>
    private readonly Dictionary<long, PetListItemDto> _petDetailsById = new();
    /// <summary>
    /// Private copy of the list given to SetPets, so later changes to the caller's list do not
    /// affect the rows.
    /// </summary>
    private List<SummonablePetDto> _pets = new();
    /// <summary>
    /// Index into _pets, or -1 when nothing is selected; it survives SetPets calls while it stays
    /// in range.
    /// </summary>
    private int _selectedIdx = -1;
    /// <summary>
    /// Last clicked row and its tick time; two clicks on the same row within 360 ms count as a
    /// double click.
    /// </summary>
    private int _lastClickIdx = -1;
    private ulong _lastClickMs;
    /// <summary>
    /// Tracked separately from Visible so CloseAndReturn still runs its return step when either
    /// flag says the panel is open.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Prevents a second detail fetch from starting while one is still awaiting.
    /// </summary>
    private bool _fetchingDetails;

    /// <summary>
    /// Once the panel has been dragged, Relayout keeps the dragged position, clamped again, instead
    /// of recentering it.
    /// </summary>
    private bool _hasCustomPos;
    private Vector2 _customPos;

    /// <summary>
    /// Both tier visuals are off because the mounted scene supplies the frame and background.
    /// </summary>
    protected override bool ShowTierBackground => false;
    protected override bool ShowTierBorder => false;

    public override void _Ready()
    {
        // The tier and the drag and close flags are assigned before base._Ready runs.
        Instance = this;
        Tier = ContainerTier.T2_Functional;
        IsDraggable = true;
        IsCloseable = true;

        base._Ready();
        // The base panel may still create a TierBackground node; it is hidden so it does not draw
        // behind the mounted scene.
        GetNodeOrNull<Control>("TierBackground")?.Hide();
        // Input processing feeds _Input, which closes the panel on Escape or right-click anywhere
        // while it is visible.
        SetProcessInput(true);

        // All following Field lookups read nodes from this mounted scene, so it has to be mounted
        // first.
        _host = OfficialWholeUiHost.Mount(this, SUMMON_SCENE_PATH);
        _host.BindButton("OfficialCloseButton", CloseAndReturn);

        _advanceIcon = _host.Field<OfficialNineSlice?>("ImageBgAdvance");
        _advanceName = _host.Field<OfficialRichText?>("RichLabelAdvanceName");
        // PreText is cleared so the labels show only what SetContent writes later.
        if (_advanceName != null) _advanceName.PreText = "";
        _hintLabel = _host.Field<OfficialRichText?>("RichLabelHint");
        if (_hintLabel != null) _hintLabel.PreText = "";
        _summonBtn = _host.Field<OfficialButton?>("ButtonZhaohuan");
        // The scene's summon button goes through the same checks as a double click on a row.
        if (_summonBtn != null) _summonBtn.Activated += ConfirmSelectedSummon;

        // Order matters: the pet list must exist before RenderRows, the equipment slots and skill
        // grid before RefreshDetailSummary paints them, and the hover card before any tooltip can
        // fall back to it.
        BuildPetScrollList();
        BuildEquipSlots();
        BuildSkillGrid();
        BuildTooltipFallback();
        Relayout();

        // 战斗 UI 初次不显示：只有玩家点战斗面板的“召唤”按钮才打开。
        _isOpen = false;
        // The panel starts hidden with processing off; _Process is re-enabled only by scroll
        // activity in the skill grid.
        Visible = false;
        SetProcess(false);

        GameLog.D("[BattleSummonBar] 官服战斗召唤界面重建 · whole-ui-437b9608fecea1693d4ffe005da45bdf");
        // With _pets still empty, this shows the empty hint and clears the detail fields, leaving
        // the summon button disabled.
        RenderRows();
    }

    private void BuildPetScrollList()
    {
        if (_host?.Dialog == null) return;

        // The scene's own list anchor is hidden, and a code-built scroll list is placed at the
        // fixed LIST_* box in its place.
        Control? anchor = _host.Field<Control?>("PanelAnchorSumList");
        if (anchor != null) anchor.Visible = false;

        _petList = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "SummonPetScrollList");
        _petList.ClipViewport = true;
        _petList.ScrollStep = ROW_PITCH;
        // The path is relative to the new list, so the scroll bar must be a sibling node named
        // VScrollSingleBar in the dialog.
        _petList.ScrollBarPath = "../VScrollSingleBar";
        OfficialSkinPresets.ApplyBox(_petList, LIST_X, LIST_Y, LIST_W, LIST_H);
        _host.Dialog.AddChild(_petList);

        // Placeholder text placed near the middle of the list box; RenderRows shows it only when
        // _pets is empty.
        _emptyHint = OfficialModalHelper.CreateRichLabel(_host.Dialog, "EmptySummonHint",
            LIST_X, 135f, LIST_W, 28f, "暂无可召唤的召唤兽",
            16, 1, true, 0xB8C6E0, 1);
        _emptyHint.Visible = false;
    }

    private void BuildEquipSlots()
    {
        if (_host?.Dialog == null) return;

        for (int i = 0; i < 3; i++)
        {
            int slotIdx = i;

            // Each cell is placed 1 pixel inside the scene's ImageBgItem{i} frame; without that
            // anchor it falls back to x = 207 + i*60, y = 73, so slot 2 lands at x = 327.
            OfficialNineSlice? anchor = _host.Field<OfficialNineSlice?>($"ImageBgItem{i}");
            float cellX = anchor != null ? anchor.Position.X + 1f : 207f + i * 60f;
            float cellY = anchor != null ? anchor.Position.Y + 1f : 73f;

            var slot = ItemCellRenderer.CreateItemSlot(_host.Dialog, $"BattlePetEquipSlot_{i}",
                new ItemSlotConfig(
                    Size: Mathf.RoundToInt(EQUIP_SLOT_SZ),
                    AllowSelect: false,
                    Position: OfficialSkinPresets.Vec(cellX, cellY)));

            // EnsureKitChild is used so the silhouette becomes a child of the slot and moves with
            // it.
            OfficialNineSlice silhouette = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                slot, "EquipSilhouette", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            silhouette.FramePaths = OfficialSkinPresets.Frames(PET_EQUIP_SILHOUETTES[i]);
            silhouette.StretchFlag = 0;
            silhouette.AlphaByte = 155;
            silhouette.BlockInput = false;
            // Ignoring the mouse lets hover and clicks reach the slot underneath, which drives the
            // equipment tooltip.
            silhouette.MouseFilter = Control.MouseFilterEnum.Ignore;
            const float sz = 32f;
            // With a 50-pixel slot and 32-pixel silhouette, the offset is (50 - 32) / 2 = 9 on
            // both axes.
            float offset = (EQUIP_SLOT_SZ - sz) * 0.5f;
            OfficialSkinPresets.ApplyBox(silhouette, offset, offset, sz, sz);
            silhouette.RefreshVisual();

            // slotIdx is a per-iteration copy, so each lambda refers to its own slot and not to
            // the final loop value.
            slot.SlotHovered += () => OnEquipSlotHovered(slot, slotIdx);
            slot.SlotHoverExited += () => OnEquipSlotExited(slotIdx);
            slot.GuiInput += ev =>
            {
                // Mouse motion is forwarded so the tooltip follows the cursor; a right-click on a
                // slot closes the panel like a right-click elsewhere.
                if (ev is InputEventMouseMotion motion)
                    OnEquipSlotMouseMotion(slotIdx, motion.GlobalPosition);
                else if (ev is InputEventMouseButton mb &&
                         mb.Pressed && mb.ButtonIndex == MouseButton.Right)
                {
                    CloseAndReturn();
                    slot.AcceptEvent();
                }
            };

            _equipSlots[i] = slot;
            _equipSilhouettes[i] = silhouette;
        }
    }

    private void BuildSkillGrid()
    {
        // Without the skill anchor the method returns with _skillScroll still null, and every
        // later skill-grid method then does nothing.
        Control? viewportAnchor = _host?.Field<Control?>("PanelAnchorSumSkill");
        if (viewportAnchor == null) return;
        // A size of 1 or less means the anchor has no usable layout size yet, so the defaults of
        // 173 by 124 are kept.
        _skillViewportW = viewportAnchor.Size.X > 1f ? viewportAnchor.Size.X : 173f;
        _skillViewportH = viewportAnchor.Size.Y > 1f ? viewportAnchor.Size.Y : 124f;

        _skillScroll = OfficialSkinPresets.InstantiateKit<OfficialScrollList>(
            "res://client/scripts/ui/official_kit/OfficialScrollList.tscn", "SkillScrollList");
        _skillScroll.ClipViewport = true;
        // The scroll list holds real slot nodes rather than virtual rows, so the virtual count and
        // captions are emptied.
        _skillScroll.VirtualItemCount = 0;
        _skillScroll.VirtualRowCaptions = Array.Empty<string>();
        _skillScroll.ScrollStep = ROW_PITCH;
        OfficialSkinPresets.ApplyBox(_skillScroll, 0f, 0f, _skillViewportW, _skillViewportH);
        viewportAnchor.AddChild(_skillScroll);

        _skillBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>(
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "SkillScrollBar");
        viewportAnchor.AddChild(_skillBar);
        // The bar sits at x = width - 8 with 2 pixels of padding top and bottom; with the default
        // height 124 it is 120 tall, and never shorter than 24.
        OfficialModalHelper.ConfigureVerticalScrollBar(_skillBar,
            _skillViewportW - SKILL_BAR_W, SKILL_BAR_PAD_Y,
            Math.Max(24f, _skillViewportH - SKILL_BAR_PAD_Y * 2f), SKILL_BAR_W);
        // The bar is hidden before it is bound, so it starts invisible until the user scrolls.
        HideSkillScrollBarImmediate();
        _skillScroll.BindScrollBar(_skillBar);
        // Any scroll change, from the list or from dragging the bar, hides tooltips, whose anchors
        // have moved, and re-shows the bar through OnSkillScrollUserActivity.
        _skillScroll.ScrollOffsetChanged += _ =>
        {
            HideHoverTip();
            OnSkillScrollUserActivity();
        };
        _skillBar.RatioChanged += _ =>
        {
            HideHoverTip();
            OnSkillScrollUserActivity();
        };

        // Wheel presses over the list's empty area also count as activity, so the bar shows even
        // when the cursor is not on a cell.
        _skillScroll.GuiInput += ev =>
        {
            if (ev is not InputEventMouseButton mbe || !mbe.Pressed) return;
            if (mbe.ButtonIndex == MouseButton.WheelUp
                || mbe.ButtonIndex == MouseButton.WheelDown)
                OnSkillScrollUserActivity();
        };

        // The initial 12 empty cells make the grid look complete before any pet is selected.
        EnsureSkillSlotCount(SKILL_MIN_SLOTS);
        RefreshSkillScrollLayout(SKILL_MIN_SLOTS, resetScroll: true);
    }

    /// <summary>
    /// Only grows the pool: slots from _skillSlots.Count up to targetCount are created, existing
    /// ones are kept, and none are removed.
    /// </summary>
    private void EnsureSkillSlotCount(int targetCount)
    {
        if (_skillScroll?.ContentRoot == null) return;

        for (int i = _skillSlots.Count; i < targetCount; i++)
        {
            // Cells fill row by row; for i = 5, col = 1 and row = 1, giving x = 1 + 44 = 45 and y
            // = 42.
            int col = i % SKILL_COLS;
            int row = i / SKILL_COLS;
            float x = SKILL_START_X + col * (SKILL_CELL_SZ + SKILL_GAP_X);
            float y = row * (SKILL_CELL_SZ + SKILL_GAP_Y);

            var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", $"PetSkillSlot_{i}");
            slot.AllowSelect = false;
            slot.BkFramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
            slot.BkStretchFlag = 3;
            slot.BkPatchMargins = OfficialSkinPresets.BattleSkillSlotDeepPatch;
            slot.BkSize = OfficialSkinPresets.Vec(SKILL_CELL_SZ, SKILL_CELL_SZ);
            slot.HoverFramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
            slot.OverlaySize = OfficialSkinPresets.Vec(SKILL_CELL_SZ, SKILL_CELL_SZ);
            OfficialSkinPresets.ApplyBox(slot, x, y, SKILL_CELL_SZ, SKILL_CELL_SZ);
            _skillScroll.ContentRoot.AddChild(slot);

            var entry = new SkillSlotUi { Slot = slot };
            slot.SlotHovered += () => ShowPetSkillTip(slot, entry);
            slot.SlotHoverExited += HideHoverTip;
            // Wheel over a cell scrolls the list one row by hand and accepts the event, so the
            // cell handles the wheel itself; right-click closes the panel.
            slot.GuiInput += ev =>
            {
                if (ev is not InputEventMouseButton mbe || !mbe.Pressed) return;
                if (mbe.ButtonIndex == MouseButton.WheelUp)
                {
                    if (_skillScroll != null)
                    {
                        _skillScroll.ScrollToOffset(_skillScroll.ScrollOffset - ROW_PITCH);
                        HideHoverTip();
                        OnSkillScrollUserActivity();
                        slot.AcceptEvent();
                    }
                }
                else if (mbe.ButtonIndex == MouseButton.WheelDown)
                {
                    if (_skillScroll != null)
                    {
                        _skillScroll.ScrollToOffset(_skillScroll.ScrollOffset + ROW_PITCH);
                        HideHoverTip();
                        OnSkillScrollUserActivity();
                        slot.AcceptEvent();
                    }
                }
                else if (mbe.ButtonIndex == MouseButton.Right)
                {
                    CloseAndReturn();
                    slot.AcceptEvent();
                }
            };
            // The entry is captured by the hover lambda above, so later name changes in
            // PaintDetailSkills show up in the tooltip without rebinding.
            _skillSlots.Add(entry);
        }
    }

    private void RefreshSkillScrollLayout(int totalCells, bool resetScroll)
    {
        if (_skillScroll == null) return;

        // Row count rounds up and is at least three; for 16 cells that is 4 rows, and for 5 cells
        // the minimum of 12 cells in 3 rows applies.
        int cellsToShow = Math.Max(SKILL_MIN_SLOTS, totalCells);
        int rowCount = Math.Max(SKILL_MIN_ROWS, (cellsToShow + SKILL_COLS - 1) / SKILL_COLS);

        for (int i = 0; i < _skillSlots.Count; i++)
        {
            // Slots beyond the cells to show stay in the pool but are hidden, so a pet with fewer
            // rows does not show leftover cells.
            if (_skillSlots[i]?.Slot != null)
                _skillSlots[i].Slot!.Visible = i < cellsToShow;
        }

        // Content height is rows times 40 plus gaps; 4 rows give 166, which exceeds 124 + 0.5, so
        // scrolling is enabled, while 3 rows give exactly 124 and do not scroll.
        float contentH = rowCount * SKILL_CELL_SZ + Math.Max(0, rowCount - 1) * SKILL_GAP_Y;
        bool canScroll = cellsToShow > SKILL_MIN_SLOTS && rowCount > SKILL_MIN_ROWS
                         && contentH > _skillViewportH + 0.5f;
        _skillCanScroll = canScroll;

        // When scrolling is off, the content height equals the viewport height, so the list
        // reports no scroll range.
        _skillScroll.PrecomputedContentHeight = canScroll ? contentH : _skillViewportH;

        // The list goes back to the top when asked or when it can no longer scroll, so it never
        // stays at an offset a shorter grid cannot reach.
        if (resetScroll || !canScroll)
            ResetSkillScrollSilent();

        _skillScroll.SyncStaticChildrenVisibility();
        _skillScroll.RefreshScrollMetrics();

        if (!canScroll)
            HideSkillScrollBarImmediate();
    }

    private void ResetSkillScrollSilent()
    {
        // The flag is cleared in finally, so an exception from ScrollToOffset cannot leave later
        // user scrolls unable to show the bar.
        _suppressSkillBarReveal = true;
        try
        {
            _skillScroll?.ScrollToOffset(0f);
        }
        finally
        {
            _suppressSkillBarReveal = false;
        }
        // Even a silent reset ends with the bar hidden and timers cleared, which also turns
        // processing off.
        HideSkillScrollBarImmediate();
    }

    private void OnSkillScrollUserActivity()
    {
        // Nothing is shown while a silent reset is running, when the grid cannot scroll, or when
        // the panel is not visible in the tree.
        if (_suppressSkillBarReveal || !_skillCanScroll
            || !IsVisibleInTree() || _skillBar == null)
            return;

        _skillBar.Visible = true;
        // The bar stays mouse-transparent even while shown, so it only displays the position and
        // does not take clicks.
        _skillBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        _skillBar.Modulate = Colors.White;
        // Each activity restarts the full hold and fade, so continuous scrolling keeps the bar
        // opaque.
        _skillBarHoldTimer = SKILL_BAR_HOLD_SEC;
        _skillBarFadeTimer = SKILL_BAR_FADE_SEC;
        SetProcess(true);
    }

    private void HideSkillScrollBarImmediate()
    {
        _skillBarHoldTimer = 0f;
        _skillBarFadeTimer = 0f;
        if (_skillBar != null)
        {
            _skillBar.MouseFilter = Control.MouseFilterEnum.Ignore;
            // Alpha is set to 0 as well as hiding the bar, so the next reveal starts from a known
            // state before Modulate is set to white.
            _skillBar.Modulate = OfficialKitAssets.Rgb(0xFFFFFF, 0);
            _skillBar.Visible = false;
        }
        // Turning processing off here means _Process runs only between a reveal and the end of the
        // fade.
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Any state where the bar should not be visible ends processing at once instead of running
        // the timers.
        if (_skillBar == null || !_skillBar.Visible || !_skillCanScroll)
        {
            HideSkillScrollBarImmediate();
            return;
        }

        float dt = (float)delta;
        // Hold phase: the bar stays fully opaque until the hold timer reaches zero; that frame's
        // delta is not applied to the fade.
        if (_skillBarHoldTimer > 0f)
        {
            _skillBarHoldTimer = Math.Max(0f, _skillBarHoldTimer - dt);
            return;
        }

        if (_skillBarFadeTimer > 0f)
        {
            _skillBarFadeTimer = Math.Max(0f, _skillBarFadeTimer - dt);
            // Alpha follows the remaining fade fraction; with 0.11 s left of 0.22, alpha is 0.5,
            // about half opacity.
            float alpha = Mathf.Clamp(_skillBarFadeTimer / SKILL_BAR_FADE_SEC, 0f, 1f);
            _skillBar.Modulate = OfficialKitAssets.Rgb(0xFFFFFF,
                Mathf.RoundToInt(alpha * 255f));
            if (_skillBarFadeTimer <= 0f) HideSkillScrollBarImmediate();
            return;
        }

        // Reached only when both timers are already zero, and it ends processing.
        HideSkillScrollBarImmediate();
    }

    private void BuildTooltipFallback()
    {
        _hoverCard = OfficialSkinPresets.EnsureKitChild<OfficialTooltipCard>(
            this, "SummonHoverCard", "res://client/scripts/ui/official_kit/OfficialTooltipCard.tscn");
        // TopLevel lets the card be placed in global coordinates and draw outside the panel's own
        // rectangle.
        _hoverCard.TopLevel = true;
        // The 360 width matches the fallback width in ClampTooltipTopLeft and the left offset used
        // by ShowTipCard.
        _hoverCard.CardWidth = 360f;
        _hoverCard.ShowCloseButton = false;
        _hoverCard.ShowDivider = true;
        _hoverCard.Visible = false;
    }

    public override void Relayout()
    {
        // A dragged position is clamped again and stored back, so it stays inside the game area if
        // the panel size has changed since the drag.
        Position = _hasCustomPos ? ClampToGameArea(_customPos) : CalcDefaultDockPos();
        if (_hasCustomPos) _customPos = Position;
    }

    protected override void OnDragMove(Vector2 delta)
    {
        // Every drag step is clamped, and the result becomes the custom position that Relayout
        // keeps from then on.
        Position = ClampToGameArea(Position + delta);
        _hasCustomPos = true;
        _customPos = Position;
    }

    private Vector2 ClampToGameArea(Vector2 pos)
    {
        const float margin = 8f;
        // Before layout, Size can be 1 or less, so 398 by 449 is used; if the panel is larger than
        // the game area, the maximum collapses to the margin and the panel pins at 8, 8.
        float w = Size.X > 1f ? Size.X : 398f;
        float h = Size.Y > 1f ? Size.Y : 449f;
        float maxX = MathF.Max(margin, UIManager.GAME_W - w - margin);
        float maxY = MathF.Max(margin, UIManager.GAME_H - h - margin);
        return OfficialSkinPresets.Vec(
            Math.Clamp(pos.X, margin, maxX),
            Math.Clamp(pos.Y, margin, maxY));
    }

    private Vector2 CalcDefaultDockPos()
    {
        // Prefers the panel size, then the mounted scene bounds, then 398 by 449, and centres that
        // box in the game area before clamping.
        float w = Size.X > 1f ? Size.X : (_host?.Bounds.X > 1f ? _host.Bounds.X : 398f);
        float h = Size.Y > 1f ? Size.Y : (_host?.Bounds.Y > 1f ? _host.Bounds.Y : 449f);
        return ClampToGameArea(OfficialSkinPresets.Vec(
            (UIManager.GAME_W - w) * 0.5f,
            (UIManager.GAME_H - h) * 0.5f));
    }

    protected void OnCloseRequested() => CloseAndReturn();

    public override void _ExitTree()
    {
        // Tooltips are hidden and the host disposed before Instance is cleared, so callers cannot
        // reach a panel that is leaving the tree.
        HideHoverTip();
        _host?.Dispose();
        if (Instance == this) Instance = null;
        base._ExitTree();
    }

    public void SetPets(IReadOnlyList<SummonablePetDto>? pets)
    {
        // A null list becomes an empty one, which RenderRows shows with the empty hint and cleared
        // details.
        _pets = pets != null ? new List<SummonablePetDto>(pets) : new List<SummonablePetDto>();
        // A new list always starts the skill grid at the top; the selected index is kept unless
        // RenderRows finds it out of range.
        ResetSkillScrollSilent();
        RenderRows();
        GameLog.D($"[BattleSummonBar] SetPets · 注入 {_pets.Count} 可召宠");
    }

    private HashSet<string> CollectDeployedPetNames()
    {
        // Ordinal comparison, so names must match exactly to count as deployed.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Collects names of living units whose owner number is the current actor's unit number;
        // with no snapshot or no current actor the set is empty and only reject reasons can mark a
        // pet as deployed.
        BattleSessionSnapshotDto? snap = ServiceLocator.Get<IBattleService>()?.GetSnapshot();
        BattleUnitEntity? ownerUnit = BattleScene.Instance?.CurrentActor;
        if (snap?.Units == null || ownerUnit == null) return names;

        foreach (BattleSessionUnitDto u in snap.Units)
        {
            if (u.OwnerUnitNumber != ownerUnit.UnitNumber || !u.IsAlive) continue;
            if (!string.IsNullOrEmpty(u.Name)) names.Add(u.Name!);
        }
        return names;
    }

    private static bool IsPetDeployed(SummonablePetDto p,
        HashSet<string> deployedNames)
    {
        // Either of two marker substrings in any reject reason counts as deployed, even when the
        // pet's name is not found among the units on the field.
        if (p.RejectReasons != null)
        {
            foreach (string rr in p.RejectReasons)
            {
                if (string.IsNullOrEmpty(rr)) continue;
                if (rr.Contains("出战") || rr.Contains("在场")) return true;
            }
        }

        // Otherwise a pet counts as deployed when its name matches a living unit owned by the
        // current actor; a pet without a name never matches.
        if (!string.IsNullOrEmpty(p.Name))
            return deployedNames.Contains(p.Name);
        return false;
    }

    private void RenderRows()
    {
        if (_petList?.ContentRoot == null) return;

        // Old rows are removed from the tree before being freed, so the new rows are not added
        // next to nodes still waiting for deletion.
        foreach (Node child in _petList.ContentRoot.GetChildren())
        {
            _petList.ContentRoot.RemoveChild(child);
            child.QueueFree();
        }
        _rows.Clear();

        // Collected once per render and shared by every row, so all rows are judged against the
        // same snapshot.
        HashSet<string> deployedNames = CollectDeployedPetNames();

        int prevSelectedIdx = _selectedIdx;
        // An out-of-range selection is dropped; an empty selection then moves to the first
        // summonable pet, or to index 0 if none can be summoned, so [blocked, ok, ok] selects 1.
        if (_selectedIdx >= _pets.Count) _selectedIdx = -1;

        if (_selectedIdx < 0 && _pets.Count > 0)
        {
            int firstCanSummon = _pets.FindIndex(x => x.CanSummon);
            _selectedIdx = firstCanSummon >= 0 ? firstCanSummon : 0;
        }

        // Changing which pet is selected restarts the skill grid at the top, because the new pet's
        // grid may be shorter.
        if (_selectedIdx != prevSelectedIdx)
            ResetSkillScrollSilent();

        // Rows start at y = 2 and step by 42; six pets end at y = 254, above the 226 list height,
        // so the list scrolls.
        float y = 2f;
        for (int i = 0; i < _pets.Count; i++)
        {
            int idx = i;
            SummonablePetDto p = _pets[i];
            bool deployed = IsPetDeployed(p, deployedNames);
            bool selected = idx == _selectedIdx;

            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>(
                "res://client/scripts/ui/official_kit/OfficialButton.tscn", $"PetRow_{i}");
            btn.FramePaths = Array.Empty<string>();
            // The row button is used only for its selected state and click events; the row image
            // comes from the RowBg child.
            btn.CheckMode = 2;
            btn.CaptionText = "";
            btn.SetSelectedState(selected);
            OfficialSkinPresets.ApplyBox(btn, 2f, y, ROW_W, ROW_H);
            _petList.ContentRoot.AddChild(btn);

            OfficialNineSlice rowBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                btn, "RowBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            rowBg.StretchFlag = 3;
            rowBg.PatchMargins = OfficialSkinPresets.BattleListRowBgPatch;
            rowBg.BlockInput = false;
            rowBg.MouseFilter = Control.MouseFilterEnum.Ignore;
            OfficialSkinPresets.ApplyBox(rowBg, 0f, 0f, ROW_W, ROW_H);

            var avatarSlot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "AvatarSlot");
            avatarSlot.AllowSelect = false;
            // The avatar ignores the mouse so hover and clicks fall through to the row button.
            avatarSlot.MouseFilter = Control.MouseFilterEnum.Ignore;
            avatarSlot.BkFramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
            avatarSlot.BkStretchFlag = 3;
            avatarSlot.BkSize = OfficialSkinPresets.Vec(AVATAR_FRAME_SZ, AVATAR_FRAME_SZ);
            OfficialSkinPresets.ApplyBox(avatarSlot, 0f, 0f, AVATAR_FRAME_SZ, AVATAR_FRAME_SZ);
            btn.AddChild(avatarSlot);

            Texture2D? avatarTex = null;
            // Without a model name the slot is given a null texture and shows only its frame.
            if (!string.IsNullOrEmpty(p.Model))
            {
                avatarTex = OfficialAvatarLoader.LoadPetAvatar(p.Model!, AVATAR_TEX_SZ, false,
                    p.IsMutated, p.AuthCode, p.VariantColorIndex, p.MengyingThemeId,
                    p.ChildJinyiShapeId, p.IsAdvanced);
            }
            avatarSlot.SetRuntimeTexture(avatarTex, 3f);

            // Name and level share one colour: green for deployed, dark for summonable, grey for
            // blocked.
            int nameColor = deployed ? 0x008000
                : (p.CanSummon ? 0x121423 : 0x55586E);
            OfficialModalHelper.CreateRichLabel(btn, "PetName",
                ROW_TEXT_X, 0f, ROW_TEXT_W, 22f,
                OfficialSkinPresets.WrapColor(nameColor, p.Name ?? ""),
                16, 0, true, nameColor, 0);

            // Deployed pets show a battle-status suffix instead of their type; an advanced pet
            // shows the advanced tag even when it is also mutated.
            string levelText = deployed
                ? $"{p.Level}级(战斗中)"
                : $"{p.Level}级{(p.IsAdvanced ? " 进阶" : p.IsMutated ? " 变异" : "")}";
            OfficialModalHelper.CreateRichLabel(btn, "PetLevel",
                ROW_TEXT_X, 19f, ROW_TEXT_W, 22f,
                OfficialSkinPresets.WrapColor(nameColor, levelText),
                16, 0, true, nameColor, 0);

            var rowUi = new PetRowUi { Button = btn, RowBg = rowBg, Selected = selected, Hovered = false };
            UpdateRowBg(rowUi);
            _rows.Add(rowUi);

            // idx and p are per-iteration copies, so each row's handlers act on its own pet.
            btn.Activated += () => OnPetRowClicked(idx);
            btn.MouseEntered += () =>
            {
                rowUi.Hovered = true;
                UpdateRowBg(rowUi);
                // The hover tip uses the deployed flag computed at render time, not a fresh check.
                ShowPetHoverTip(btn, p, deployed);
            };
            btn.MouseExited += () =>
            {
                rowUi.Hovered = false;
                UpdateRowBg(rowUi);
                HideHoverTip();
            };
            btn.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
                {
                    CloseAndReturn();
                    btn.AcceptEvent();
                }
            };
            y += ROW_PITCH;
        }

        // Content height is at least the list height, so short lists report no scroll range.
        _petList.PrecomputedContentHeight = MathF.Max(LIST_H, y);
        _petList.SyncStaticChildrenVisibility();
        _petList.RefreshScrollMetrics();
        // Every render scrolls the list back to the top, including re-renders from Open and
        // SetPets.
        _petList.ScrollToOffset(0f);

        bool isEmpty = _pets.Count == 0;
        if (_emptyHint != null) _emptyHint.Visible = isEmpty;

        // Counts blocked pets only for the log line; the row state above uses CanSummon directly.
        int disabled = _pets.Count(x => !x.CanSummon);
        GameLog.D($"[BattleSummonBar] RenderRows · 服务端下发 {_pets.Count} 只(可召 {_pets.Count - disabled}·禁用 {disabled})");

        // The detail area is always rebuilt last, after the selection has been settled.
        RefreshDetailSummary();
    }

    private static void UpdateRowBg(PetRowUi row)
    {
        if (row?.RowBg == null) return;
        // Selected wins over hovered; a row with neither state has its background hidden.
        if (row.Selected)
        {
            row.RowBg.Visible = true;
            row.RowBg.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/03653dcc256c64c14a22e6639e93d6fc772b32bbbc185189201643870969a6e1.tp@官服原始_20261027_03:0x0000097F:1292");
            row.RowBg.RefreshVisual();
        }
        else if (row.Hovered)
        {
            row.RowBg.Visible = true;
            row.RowBg.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/1971747218282ff88809a66cf13c0cc9205fbb8c2319bcca0566869fca756312.tp@官服原始_20261027_19:0x00000AA6:1292");
            row.RowBg.RefreshVisual();
        }
        else
        {
            row.RowBg.Visible = false;
        }
    }

    private void OnPetRowClicked(int idx)
    {
        // The index comes from a row lambda and can be stale if _pets shrank without a re-render,
        // hence the range check.
        if (idx < 0 || idx >= _pets.Count) return;

        ulong now = Time.GetTicksMsec();
        // Timestamps are updated on every click, so a third quick click pairs with the second one;
        // for example clicks at 0, 300 and 600 ms give double clicks at 300 and 600.
        bool isDoubleClick = idx == _lastClickIdx && now - _lastClickMs <= 360;
        _lastClickIdx = idx;
        _lastClickMs = now;

        if (idx != _selectedIdx)
            ResetSkillScrollSilent();
        _selectedIdx = idx;
        // Selection is updated on the existing rows rather than by re-rendering, so the list keeps
        // its scroll position.
        for (int i = 0; i < _rows.Count; i++)
        {
            _rows[i].Selected = i == _selectedIdx;
            _rows[i].Button!.SetSelectedState(i == _selectedIdx);
            UpdateRowBg(_rows[i]);
        }

        // Blocked pets can still be selected and viewed; only the submit step below is skipped for
        // them.
        RefreshDetailSummary();

        SummonablePetDto p = _pets[idx];
        int remaining = CountRemainingSummons();
        if (!p.CanSummon || remaining <= 0)
        {
            GameLog.D($"[BattleSummonBar] 不可召宠 '{p.Name}' 被点 · 原因={string.Join("/", p.RejectReasons ?? Enumerable.Empty<string>())} · rem={remaining}");
            return;
        }

        // Only a double click on a summonable pet with summons left submits straight away; a
        // single click just selects.
        if (isDoubleClick) ConfirmSelectedSummon();
    }

    private void RefreshDetailSummary()
    {
        if (_host == null) return;

        if (_selectedIdx < 0 || _selectedIdx >= _pets.Count)
        {
            ClearDetailFields();
            return;
        }

        SummonablePetDto p = _pets[_selectedIdx];
        // detail stays null until RefreshPetDetailsAsync has filled the dictionary, and fields
        // that need it show "-".
        _petDetailsById.TryGetValue(p.PetId, out PetListItemDto? detail);

        HashSet<string> deployedNames = CollectDeployedPetNames();
        bool deployed = IsPetDeployed(p, deployedNames);

        // Maximum HP uses the pet's own value, then the detail value, and is at least 1; with both
        // 0, HP shows as 0/1 or 1/1 after clamping.
        int hpMax = Math.Max(1, p.MaxHp > 0 ? p.MaxHp : (detail?.MaxHp ?? 0));
        int hpCur = Math.Clamp(p.Hp, 0, hpMax);

        _host.SetInputText("EditName", p.Name ?? "");
        _host.SetInputText("EditHP", $"{hpCur}/{hpMax}");
        _host.SetInputText("EditMP", detail != null ? $"{detail.CurrentMp}/{Math.Max(0, detail.MaxMp)}" : "-");
        _host.SetInputText("EditLife", p.Lifespan.ToString());
        _host.SetInputText("EditLoyal", detail != null ? detail.Loyalty.ToString() : "-");
        _host.SetInputText("EditAttack", detail != null ? detail.Damage.ToString() : "-");
        _host.SetInputText("EditDefence", detail != null ? detail.Defense.ToString() : "-");
        _host.SetInputText("EditSpeed", detail != null ? detail.Speed.ToString() : "-");
        // Magic damage is shown directly unless it is 0 while magic power is not, in which case
        // 70% of power rounded down is shown; power 123 gives 86.
        _host.SetInputText("EditMagDmg", detail != null
            ? (detail.MagicDamage != 0 || detail.MagicPower == 0
                ? detail.MagicDamage
                : (int)Math.Floor(detail.MagicPower * 0.7)).ToString()
            : "-");
        _host.SetInputText("EditMagDef", detail != null ? detail.MagicDefense.ToString() : "-");

        if (_advanceIcon != null)
        {
            _advanceIcon.Visible = p.IsAdvanced;
            if (p.IsAdvanced)
            {
                _advanceIcon.FramePaths = OfficialSkinPresets.Frames(
                    "res://client/assets/官服原始/7675a9b3fac692103f7d384adb6a76741c701da79979161b6d9a3532bdd1fd73.sp@官服原始_20261027_76:0x00000B42:2416");
                _advanceIcon.RefreshVisual();
            }
        }
        if (_advanceName != null)
        {
            _advanceName.Visible = p.IsAdvanced;
            _advanceName.SetContent(p.IsAdvanced
                ? OfficialSkinPresets.WrapColor(0xFFD966, "进阶")
                : "");
        }

        PaintDetailEquipment(detail);
        PaintDetailSkills(detail);

        // The remaining count is recomputed from the current snapshot and reject reasons each time
        // the details are painted.
        int remaining = CountRemainingSummons();
        _hintLabel?.SetContent(FormatRemainingSummonHint(remaining));
        if (_summonBtn != null)
        {
            _summonBtn.CaptionText = ResolveSummonButtonCaption(p, deployed, remaining);
            // The button is disabled under the same two conditions that ConfirmSelectedSummon and
            // OnPetRowClicked check.
            _summonBtn.SetDisabledState(!p.CanSummon || remaining <= 0);
        }
    }

    private void ClearDetailFields()
    {
        if (_host == null) return;
        _host.SetInputText("EditName", "-");
        _host.SetInputText("EditHP", "-");
        _host.SetInputText("EditMP", "-");
        _host.SetInputText("EditLife", "-");
        _host.SetInputText("EditLoyal", "-");
        _host.SetInputText("EditAttack", "-");
        _host.SetInputText("EditDefence", "-");
        _host.SetInputText("EditSpeed", "-");
        _host.SetInputText("EditMagDmg", "-");
        _host.SetInputText("EditMagDef", "-");

        if (_advanceIcon != null) _advanceIcon.Visible = false;
        if (_advanceName != null)
        {
            _advanceName.Visible = false;
            _advanceName.SetContent("");
        }

        PaintDetailEquipment(null);
        // The skill grid is reset to the top before being repainted with its 12 empty cells.
        ResetSkillScrollSilent();
        PaintDetailSkills(null);

        _hintLabel?.SetContent(FormatRemainingSummonHint(CountRemainingSummons()));
        if (_summonBtn != null)
        {
            _summonBtn.CaptionText = "召唤上场";
            // With no pet selected, the default caption is shown but the button stays disabled.
            _summonBtn.SetDisabledState(true);
        }
    }

    private void PaintDetailEquipment(PetListItemDto? detail)
    {
        System.Text.Json.Nodes.JsonObject? slots = null;
        System.Text.Json.Nodes.JsonObject? items = null;
        if (detail != null)
        {
            // Missing JSON is treated as "{}", and a parse failure leaves slots or items null, so
            // every slot is painted as empty.
            try
            {
                slots = System.Text.Json.Nodes.JsonNode.Parse(
                    string.IsNullOrEmpty(detail.EquipSlotsJson) ? "{}" : detail.EquipSlotsJson)
                        as System.Text.Json.Nodes.JsonObject;
                items = System.Text.Json.Nodes.JsonNode.Parse(
                    string.IsNullOrEmpty(detail.EquipItemsJson) ? "{}" : detail.EquipItemsJson)
                        as System.Text.Json.Nodes.JsonObject;
            }
            catch { }
        }

        for (int i = 0; i < 3; i++)
        {
            var slot = _equipSlots[i];
            if (slot == null) continue;

            string? eqName = null;
            System.Text.Json.JsonElement? eqAttrs = null;
            // Slots maps the keys "1".."3" to item ids, and items maps each id, as a string, to an
            // object whose Name property marks the slot as filled.
            if (slots != null && slots.TryGetPropertyValue((i + 1).ToString(), out System.Text.Json.Nodes.JsonNode? iNode)
                && iNode != null)
            {
                long itemId = iNode.GetValue<long>();
                System.Text.Json.Nodes.JsonNode? item = items?[itemId.ToString()];
                eqName = item?["Name"]?.GetValue<string>();

                if (item != null)
                {
                    try
                    {
                        // The node is serialised and re-parsed so the item can be passed on as a
                        // JsonElement for quality and tooltip lookups.
                        string jstr = item.ToJsonString();
                        System.Text.Json.JsonDocument jdoc = System.Text.Json.JsonDocument.Parse(jstr);
                        eqAttrs = jdoc.RootElement;
                    }
                    catch { }
                }
            }

            // A slot counts as filled only when a non-empty name is found; an id with no matching
            // item shows as empty with its silhouette.
            bool hasEquip = !string.IsNullOrEmpty(eqName);
            if (_equipSilhouettes[i] != null) _equipSilhouettes[i]!.Visible = !hasEquip;

            if (hasEquip)
            {
                string? eqQuality = ItemBadgeKit.ResolveQuality(eqAttrs);
                _equipTipData[i] = new EquipTipData
                {
                    Name = eqName,
                    Brief = ItemInstanceTooltip.Compose(eqName, eqAttrs),
                    Extended = ItemInstanceTooltip.ComposeExtended(eqName),
                    Quality = eqQuality,
                };

                ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                    Filled: true,
                    Name: eqName ?? "",
                    QualityText: eqQuality,
                    Slot: i + 1,
                    TooltipSource: ItemInstanceTooltip.Source.Template));
            }
            else
            {
                _equipTipData[i] = null;
                ItemCellRenderer.PaintOfficialSlot(slot, new ItemCellInfo(
                    Filled: false,
                    Slot: i + 1,
                    TooltipSource: ItemInstanceTooltip.Source.None));
            }
        }

        // If the pointer is already over a slot, its tooltip is shown again so it reflects the
        // newly painted equipment.
        if (_hoveredEquipSlot >= 0 && _hoveredEquipSlot < 3 && _equipSlots[_hoveredEquipSlot] != null)
            OnEquipSlotHovered(_equipSlots[_hoveredEquipSlot]!, _hoveredEquipSlot);
    }

    private void PaintDetailSkills(PetListItemDto? detail)
    {
        List<string>? skills = detail?.Skills;
        int skillCount = skills?.Count ?? 0;
        // Cells shown are the larger of the skill count and unlocked slots, rounded up to whole
        // rows of four with at least three rows: 5 skills and 7 unlocked give 12, and 14 unlocked
        // give 16.
        int unlocked = detail?.UnlockedSlots ?? 0;
        int cellsToShow = Math.Max(skillCount, unlocked);
        int totalCells = Math.Max(SKILL_MIN_ROWS,
            (cellsToShow + SKILL_COLS - 1) / SKILL_COLS) * SKILL_COLS;

        // The pool is grown before the loop so every needed cell exists; cells beyond a pet's
        // skills get an empty name and no icon.
        EnsureSkillSlotCount(totalCells);

        for (int i = 0; i < _skillSlots.Count; i++)
        {
            if (_skillSlots[i]?.Slot is not OfficialItemSlot slot) continue;
            string skillName = (i < totalCells && skills != null && i < skillCount)
                ? skills[i]
                : "";
            _skillSlots[i].SkillName = skillName ?? "";
            _skillSlots[i].TooltipBody = string.IsNullOrEmpty(skillName)
                ? ""
                : SkillEncyclopediaSource.PetTooltipBody(skillName);

            string? artKey = string.IsNullOrEmpty(skillName)
                ? null
                : SkillEncyclopediaSource.PetIconKey(skillName);
            // Slot and key are copied into locals for the icon callback; a null key reaches
            // RebindSkillHoverIcon, which then only removes the old driver.
            OfficialItemSlot capturedSlot = slot;
            string? capturedIconKey = artKey;
            OfficialSkillIconLoader.BindNode(slot, artKey, iconTex =>
            {
                capturedSlot.SetRuntimeTexture(iconTex, 3f);
                RebindSkillHoverIcon(capturedSlot, capturedIconKey!, iconTex);
            });
        }

        // resetScroll is false here; callers that change pets reset the scroll themselves
        // beforehand.
        RefreshSkillScrollLayout(totalCells, resetScroll: false);
    }

    private static void RebindSkillHoverIcon(OfficialItemSlot slot, string artKey, Texture2D iconTex)
    {
        var iconRect = slot?.GetNodeOrNull<TextureRect>("Icon");
        if (iconRect == null) return;
        // Any driver from a previous skill is removed first, so a reused cell does not keep the
        // previous icon's hover behaviour.
        var stale = iconRect.GetNodeOrNull<Godot.Node>("_动态图标驱动");
        if (stale != null)
        {
            iconRect.RemoveChild(stale);
            stale.QueueFree();
        }

        // A new hover driver is attached only when there is both an icon key and a loaded texture.
        if (string.IsNullOrEmpty(artKey) || iconTex == null) return;
        SkillHoverIcon.Attach(slot!, iconRect, artKey);
    }

    private void OnEquipSlotHovered(Control slot, int slotIdx)
    {
        // The recorded index and mouse position are what motion handling and the deferred
        // placement check later.
        if (slot == null || slotIdx < 0 || slotIdx >= 3) return;
        _hoveredEquipSlot = slotIdx;
        _lastEquipMousePos = slot.GetGlobalMousePosition();

        EquipTipData? tip = _equipTipData[slotIdx];
        if (tip != null && !string.IsNullOrEmpty(tip.Name))
        {
            // With the shared tooltip manager present, its item tooltip is used and the local card
            // is hidden so only one tooltip shows.
            if (TooltipManager.Instance != null)
            {
                _hoverCard?.HideCard();
                TooltipManager.Instance.ShowItemTooltip(
                    name: tip.Name!,
                    brief: tip.Brief ?? "",
                    footer: "",
                    extended: tip.Extended ?? "",
                    rect: new Rect2(_lastEquipMousePos, Vector2.One),
                    quality: tip.Quality);
                // Placement is deferred one call so the manager's tooltip control exists and has a
                // size before it is moved next to the cursor; the slot check drops it if the
                // pointer has moved on.
                Callable.From(() => PositionActiveEquipTooltip(slotIdx)).CallDeferred();
                return;
            }

            ShowHoverCardAtMouse(tip.Name!, "", tip.Brief ?? "", _lastEquipMousePos);
        }
        else
        {
            TooltipManager.Instance?.HideTooltip();
            // Empty slots show the slot-type name with a placeholder body; any shared tooltip
            // still up is hidden first.
            string fb = slotIdx < PET_EQUIP_NAMES.Length ? PET_EQUIP_NAMES[slotIdx] : "装备";
            ShowHoverCardAtMouse(fb, "", "（未装备）", _lastEquipMousePos);
        }
    }

    private void OnEquipSlotMouseMotion(int slotIdx, Vector2 mouseGlobalPos)
    {
        if (slotIdx < 0 || slotIdx >= 3) return;

        // Motion over a slot that is not the recorded one, including after a scroll reset it to
        // -1, runs the hover again instead of moving a stale tooltip.
        if (_hoveredEquipSlot != slotIdx)
        {
            OfficialItemSlot? slot = _equipSlots[slotIdx];
            if (slot != null)
                OnEquipSlotHovered(slot, slotIdx);
            return;
        }

        _lastEquipMousePos = mouseGlobalPos;
        // Tooltips sit 4 pixels right of and below the cursor, then are clamped to stay inside the
        // game area.
        Vector2 desired = _lastEquipMousePos + OfficialSkinPresets.Vec(4f, 4f);

        if (_hoverCard != null && _hoverCard.Visible)
        {
            _hoverCard.Position = ClampTooltipTopLeft(desired, _hoverCard.Size);
            _hoverCard.MoveToFront();
            return;
        }

        Control? tip = FindActiveTooltipControl();
        if (tip != null)
            tip.Position = ClampTooltipTopLeft(desired, tip.Size);
    }

    private void OnEquipSlotExited(int slotIdx)
    {
        if (_hoveredEquipSlot == slotIdx) HideHoverTip();
    }

    private void PositionActiveEquipTooltip(int expectedSlotIdx)
    {
        if (_hoveredEquipSlot != expectedSlotIdx || !IsVisibleInTree()) return;
        Control? tip = FindActiveTooltipControl();
        if (tip == null) return;
        tip.Position = ClampTooltipTopLeft(
            _lastEquipMousePos + OfficialSkinPresets.Vec(4f, 4f),
            tip.Size);
    }

    private static Control? FindActiveTooltipControl()
    {
        var mgr = TooltipManager.Instance;
        if (mgr == null) return null;
        // Scans from the last child down, so the most recently added visible control that is not
        // being freed is taken as the active tooltip.
        for (int i = mgr.GetChildCount() - 1; i >= 0; i--)
        {
            if (mgr.GetChild(i) is Control ctrl
                && GodotObject.IsInstanceValid(ctrl)
                && !ctrl.IsQueuedForDeletion()
                && ctrl.Visible)
                return ctrl;
        }
        return null;
    }

    private static Vector2 ClampTooltipTopLeft(Vector2 desiredTopLeft, Vector2 tipSize)
    {
        const float gameMargin = 8f;
        // Unsized tooltips use 360 by 80; for example a desired x of 1000 in a game area 1280 wide
        // is clamped to 1280 - 360 - 8 = 912.
        float tipW = tipSize.X > 1f ? tipSize.X : 360f;
        float tipH = tipSize.Y > 1f ? tipSize.Y : 80f;
        float maxX = MathF.Max(gameMargin, UIManager.GAME_W - tipW - gameMargin);
        float maxY = MathF.Max(gameMargin, UIManager.GAME_H - tipH - gameMargin);
        return OfficialSkinPresets.Vec(
            Math.Clamp(desiredTopLeft.X, gameMargin, maxX),
            Math.Clamp(desiredTopLeft.Y, gameMargin, maxY));
    }

    private void ShowHoverCardAtMouse(string title, string warn, string body, Vector2 mouseGlobalPos)
    {
        if (_hoverCard == null) return;
        _hoverCard.TitleMarkup = OfficialSkinPresets.WrapColor(0xFFD966, title ?? "");
        _hoverCard.SubtitleMarkup = string.IsNullOrEmpty(warn)
            ? ""
            : OfficialSkinPresets.WrapColor(0xF81D1D, warn);
        _hoverCard.BodyMarkup = body ?? "";
        // The card is passed the full game area, within which it is placed near the cursor.
        _hoverCard.ShowAtPosition(mouseGlobalPos + OfficialSkinPresets.Vec(4f, 4f),
            OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H));
    }

    private int CountRemainingSummons()
    {
        // Deployed pets are skipped, and each remaining pet counts once at most, through the
        // break, even when several of its reasons match.
        HashSet<string> deployedNames = CollectDeployedPetNames();
        int fledCount = 0;
        foreach (SummonablePetDto p in _pets)
        {
            if (IsPetDeployed(p, deployedNames)) continue;
            if (p.RejectReasons == null) continue;
            foreach (string rr in p.RejectReasons)
            {
                if (string.IsNullOrEmpty(rr)) continue;
                if (!rr.Contains("离开战斗") && !rr.Contains("逃离战斗")) continue;
                fledCount++;
                break;
            }
        }
        // Clamped so the hint and button checks never see a negative count.
        return Math.Max(0, MAX_SUMMONS_PER_BATTLE - fledCount);
    }

    private static string FormatRemainingSummonHint(int remaining)
    {
        const int bodyCol = 0xFFFF01;
        const int accentCol = 0xFF0101;
        // At zero, a single warning line is shown; otherwise the number is coloured differently
        // from the surrounding text.
        if (remaining <= 0)
            return OfficialSkinPresets.WrapColor(accentCol, "本场战斗你已无法继续召唤召唤兽参战。");
        return OfficialSkinPresets.WrapColor(bodyCol, "本场战斗还能召唤")
             + OfficialSkinPresets.WrapColor(accentCol, remaining.ToString())
             + OfficialSkinPresets.WrapColor(bodyCol, "只召唤兽参战");
    }

    private static string ResolveSummonButtonCaption(SummonablePetDto p, bool deployed, int remaining)
    {
        // Checks run in priority order: deployed, then the first reason in list order that matches
        // a known marker, then the summon limit, then CanSummon; a pet whose reasons list a
        // lifespan match before a level match gets the lifespan caption.
        if (deployed) return "战斗中";
        if (p.RejectReasons != null)
        {
            foreach (string rr in p.RejectReasons)
            {
                if (string.IsNullOrEmpty(rr)) continue;
                if (rr.Contains("离开战斗") || rr.Contains("逃离战斗") || rr.Contains("再次召唤")) return "已出战";
                if (rr.Contains("寿命")) return "寿命不足";
                if (rr.Contains("等级") || rr.Contains("驾驭")) return "等级限制";
            }
        }
        if (remaining <= 0) return "数量限制";
        if (!p.CanSummon) return "无法出战";
        return "召唤上场";
    }

    private void ShowPetSkillTip(Control anchor, SkillSlotUi ui)
    {
        // Cells with no skill show no tooltip at all.
        if (ui == null || string.IsNullOrEmpty(ui.SkillName)) return;
        if (TooltipManager.Instance != null)
        {
            TooltipManager.Instance.Show(
                ItemTooltipFactory.SkillContent(ui.SkillName, ui.TooltipBody),
                new Rect2(anchor.GlobalPosition, anchor.Size));
            return;
        }
        ShowTipCard(anchor, ui.SkillName, "", ui.TooltipBody);
    }

    private void ShowPetHoverTip(Control anchor, SummonablePetDto p, bool deployed)
    {
        string traitText = BuildPetTraitText(p);
        // Reject reasons go in the warning line only when the pet cannot be summoned.
        string actionText = deployed ? "状态：已出战（不可重复召唤）"
            : (p.CanSummon ? "状态：可出战" : "状态：当前不可出战");

        // This tooltip uses only the summary list's maximum HP, with a floor of 1, not the fuller
        // detail record.
        string bodyBuilder = $"类型：{traitText}\n"
                           + $"气血：{p.Hp}/{Math.Max(1, p.MaxHp)}\n"
                           + $"寿命：{p.Lifespan}\n"
                           + $"{actionText}";

        string warnBuilder = (!p.CanSummon && p.RejectReasons != null && p.RejectReasons.Count > 0)
            ? string.Join("\n", p.RejectReasons) : "";

        string headerText = $"{p.Name}  Lv.{p.Level}";

        if (TooltipManager.Instance != null)
        {
            TooltipManager.Instance.Show(
                ItemTooltipFactory.Info(headerText, bodyBuilder, warnBuilder),
                new Rect2(anchor.GlobalPosition, anchor.Size));
            return;
        }

        ShowTipCard(anchor, headerText, warnBuilder, bodyBuilder);
    }

    private void ShowTipCard(Control anchor, string title, string warn, string body)
    {
        if (_hoverCard == null || anchor == null) return;
        _hoverCard.TitleMarkup = OfficialSkinPresets.WrapColor(0xFFD966, title ?? "");
        _hoverCard.SubtitleMarkup = string.IsNullOrEmpty(warn)
            ? ""
            : OfficialSkinPresets.WrapColor(0xF81D1D, warn);
        _hoverCard.BodyMarkup = body ?? "";
        // The fallback card is placed 366 pixels left of the panel's left edge, level with the
        // hovered control.
        _hoverCard.ShowAtPosition(
            OfficialSkinPresets.Vec(GlobalPosition.X - 360f - 6f, anchor.GlobalPosition.Y));
    }

    private void HideHoverTip()
    {
        // Clearing the hovered slot here also makes the next mouse motion over an equipment slot
        // run a fresh hover.
        _hoveredEquipSlot = -1;
        TooltipManager.Instance?.HideTooltip();
        _hoverCard?.HideCard();
    }

    private static string BuildPetTraitText(SummonablePetDto p)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(p.Kind)) parts.Add(p.Kind!);
        if (p.IsMutated) parts.Add("变异");
        if (p.IsAdvanced) parts.Add("进阶");
        // Joins kind, mutated and advanced tags; a pet with none of them is shown with a plain
        // label.
        return parts.Count > 0 ? string.Join("·", parts) : "普通";
    }

    private static long ResolveCurrentOwnerCharacterId()
    {
        // Uses the acting unit's character id; otherwise finds the same unit in the snapshot and,
        // if it has no id either, uses its owner unit's id, so a pet acting in battle resolves to
        // its owner; 0 means none was found.
        BattleUnitEntity? ownerUnit = BattleScene.Instance?.CurrentActor;
        if (ownerUnit == null) return 0L;
        if (ownerUnit.CharacterId > 0) return ownerUnit.CharacterId;
        BattleSessionSnapshotDto? snap = ServiceLocator.Get<IBattleService>()?.GetSnapshot();
        if (snap?.Units != null)
        {
            int ownerNum = 0;
            foreach (BattleSessionUnitDto u in snap.Units)
            {
                if (u.Number != ownerUnit.UnitNumber) continue;
                if (u.CharacterId > 0) return u.CharacterId;
                ownerNum = u.OwnerUnitNumber;
                break;
            }
            if (ownerNum > 0)
                foreach (BattleSessionUnitDto parent in snap.Units)
                    if (parent.Number == ownerNum && parent.CharacterId > 0) return parent.CharacterId;
        }
        return 0L;
    }

    private async void RefreshPetDetailsAsync()
    {
        // Only one fetch runs at a time, and none starts without a network instance or a resolved
        // owner.
        if (_fetchingDetails || NetworkAutoload.Instance == null) return;
        long ownerCharacterId = ResolveCurrentOwnerCharacterId();
        if (ownerCharacterId <= 0) return;

        _fetchingDetails = true;
        try
        {
            List<PetListItemDto>? pets = await PetOpsClient.ListPetsAsync(ownerCharacterId);
            // The node may have left the tree during the await, so nothing is touched after that.
            if (!IsInsideTree()) return;
            if (pets != null)
            {
                // Records are merged by Id; pets absent from this reply keep any earlier data.
                foreach (PetListItemDto pet in pets)
                    _petDetailsById[pet.Id] = pet;
                // Details are repainted only while the panel is visible; Open repaints them anyway
                // when it shows the panel again.
                if (Visible) RefreshDetailSummary();
            }
        }
        catch (Exception ex)
        {
            // Fetch failures are only logged; the detail fields keep their "-" placeholders.
            GameLog.D("[BattleSummonBar] 拉取召唤兽详情忽略: " + ex.Message);
        }
        finally
        {
            // Reset in finally so a failed or aborted fetch does not block later Open calls from
            // fetching.
            _fetchingDetails = false;
        }
    }

    private void ConfirmSelectedSummon()
    {
        if (_selectedIdx < 0 || _selectedIdx >= _pets.Count) return;
        SummonablePetDto p = _pets[_selectedIdx];

        // Re-checked here because the summon button and double click both route through this
        // method.
        if (!p.CanSummon || CountRemainingSummons() <= 0)
        {
            GameLog.D($"[BattleSummonBar] 不可召宠 '{p.Name}' 拦截提交");
            return;
        }

        GameLog.D($"[BattleSummonBar] 选中召唤宠 idx={_selectedIdx} 名='{p.Name}' 认证码='{p.AuthCode}' → 提交召唤指令");
        // Unlike CloseAndReturn, this path hides the panel without returning to the
        // waiting-command state, because the summon choice is submitted next.
        _isOpen = false;
        HideHoverTip();
        Visible = false;
        BattleCommandPanel.Instance?.SubmitSummonChoice(p.AuthCode);
    }

    public void Open()
    {
        // Calling Open while already visible closes the panel, so the same battle button toggles
        // it.
        if (Visible)
        {
            CloseAndReturn();
            return;
        }
        // Clearing the last click prevents a click from a previous opening from pairing into a
        // double click.
        _lastClickIdx = -1;
        _isOpen = true;
        ResetSkillScrollSilent();
        // Rows are rebuilt from the current snapshot before the panel is shown, then positioned,
        // then the detail fetch starts.
        RenderRows();
        Relayout();
        Visible = true;
        RefreshPetDetailsAsync();
    }

    public void CloseAndReturn()
    {
        // The guard stops repeated close requests from calling ReturnToWaitingCmd more than once.
        if (!Visible && !_isOpen) return;
        _isOpen = false;
        HideHoverTip();
        // Stopping the scroll bar also turns processing off while the panel is hidden.
        HideSkillScrollBarImmediate();
        Visible = false;
        BattleCommandPanel.Instance?.ReturnToWaitingCmd();
    }

    public override void _Input(InputEvent ev)
    {
        base._Input(ev);
        // Escape and right-click are handled here only while the panel is visible in the tree.
        if (!IsVisibleInTree()) return;

        if (ev is InputEventKey key && key.Pressed && !key.Echo &&
            key.Keycode == Key.Escape)
        {
            CloseAndReturn();
            // The event is marked handled so other nodes do not also react to the same Escape or
            // right-click.
            GetViewport().SetInputAsHandled();
            return;
        }

        if (ev is InputEventMouseButton mbe && mbe.Pressed &&
            mbe.ButtonIndex == MouseButton.Right)
        {
            CloseAndReturn();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _GuiInput(InputEvent ev)
    {
        // Right-clicks that reach the panel's own GUI input also close it and are accepted here;
        // other input goes to the base panel, which handles dragging.
        if (ev is InputEventMouseButton mb &&
            mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            CloseAndReturn();
            AcceptEvent();
            return;
        }
        base._GuiInput(ev);
    }
}
