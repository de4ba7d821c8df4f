/*
 * Runs a modal 16-slot prize wheel: a ring of item slots on the border of a 5x5 grid, with a
 * center stage that previews whichever slot the cursor is on. The constructor builds the whole
 * node tree once, hidden, under the given layer. Present loads one round of view data, paints
 * every ring slot (mystery slots as themed boxes, the rest as prizes with resolved icons), resets
 * the stage machine to Ready and shows the overlay. The host then drives Tick each frame, while
 * the action button or the space key (through an input relay) moves the stage from Ready to
 * Spinning to Stopping. Stopping eases the cursor over a full lap plus the distance to the winning
 * index; landing reveals a mystery winner if needed and sets texts, buttons and a toast, and
 * CloseModal hides everything, clears the round and then invokes its callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Frontend.RevealSequence;

public sealed class GameplayWheel16ModalPresenter
{
    /// <summary>
    /// IsInstanceValid is checked before Visible, so a freed overlay counts as hidden; Tick and
    /// HandleKeyInput both return early on this.
    /// </summary>
    public bool IsVisible => GodotObject.IsInstanceValid(_overlay) && _overlay.Visible;

    /// <summary>
    /// Ring size; every per-slot array below is sized 16 to match, and ApplyRingLayout always sets
    /// the active slot count to this value.
    /// </summary>
    private const int MaxRingSlots = 16;
    /// <summary>
    /// Side length of the square grid; its border holds 5*4-4 = 16 cells, exactly MaxRingSlots.
    /// </summary>
    private const int GridDim16 = 5;
    
    /// <summary>
    /// Seconds per cursor step while spinning, about 13.3 slots per second; Tick converts
    /// accumulated time into whole steps with it.
    /// </summary>
    private const double SpinStepIntervalSec = 0.075;
    /// <summary>
    /// Fixed length of the eased stop in seconds, however many steps it has to cover.
    /// </summary>
    private const double StopDurationSec = 2.5;
    private const float GlowLoopFps = 14f;
    /// <summary>
    /// Grid cell of each ring index, going clockwise from the top-left corner: top row left to
    /// right (0-4), right column down (5-8), bottom row right to left (9-12), left column up
    /// (13-15). Advancing the index by one always moves the cursor to an adjacent border cell.
    /// </summary>
    private static readonly (int col, int row)[] RingCoords16 = {
        (0, 0), (1, 0), (2, 0), (3, 0), (4, 0),
        (4, 1), (4, 2), (4, 3), (4, 4),
        (3, 4), (2, 4), (1, 4), (0, 4),
        (0, 3), (0, 2), (0, 1)
    };

    // “浮动奖池”各格的视觉主题：图标关键词与显示标题，按神秘格出现顺序循环使用
    private static readonly (string searchKeyword, string displayLabel)[] MysteryVisualCycle = {
        ("神秘宝箱", "神秘机缘匣"), ("抽奖盲盒", "天命盲盒"), ("机缘宝箱", "浮动秘宝"), ("祈愿宝箱", "祈愿灵匣")
    };

    // 关键词到 WDF 图标名称的映射表
    private static readonly (string keyword, string wdfIconName)[] VerifiedKeywordIcons = {
        // 高级/超级魔兽要诀
        ("高级魔兽要诀", "高级魔兽要诀"), ("高兽诀", "高级魔兽要诀"), ("超级魔兽要诀", "超级魔兽要诀"),
        ("魔兽要诀", "魔兽要诀"), ("兽诀", "魔兽要诀"),
        // 神兜兜礼包/定魂珠/金刚石等
        ("神兜兜", "神兜兜礼包"), ("定魂珠", "定魂珠"), ("金刚石", "金刚石"), ("五宝", "五宝礼盒"),
        ("修炼果", "修炼果"), ("九转金丹", "九转金丹"),
        // 160 随机灵饰箱 / 灵饰指南书
        ("160随机灵饰", "160随机灵饰箱"), ("灵饰箱", "160随机灵饰箱"), ("灵饰指南书", "灵饰指南书"), ("灵饰", "160随机灵饰箱"),
        // 精魄灵石/星辉石
        ("精魄灵石", "精魄灵石袋"), ("星辉石", "星辉石袋"), ("宝石袋", "宝石袋"),
        // 玲珑宝图/藏宝图
        ("玲珑宝图", "玲珑宝图"), ("藏宝图", "藏宝图"), ("宝图", "藏宝图"),
        // 银票
        ("1亿银票", "1亿银票"), ("帮派银票", "帮派银票"), ("银票", "帮派银票"),
        // 乾坤袋 & 消耗品
        ("乾坤袋", "乾坤袋"), ("超级金柳露", "超级金柳露"), ("金柳露", "金柳露"),
        ("天眼通符", "天眼通符"), ("光芒石", "光芒石"), ("太阳石", "太阳石"), ("月亮石", "月亮石"),
        ("黑宝石", "黑宝石"), ("舍利子", "舍利子"), ("红玛瑙", "红玛瑙"), ("神秘石", "神秘石"),
        ("强化石", "强化石"), ("百炼精铁", "百炼精铁"), ("精铁", "百炼精铁"),
        ("制造指南书", "制造指南书"), ("指南书", "制造指南书"), ("鬼谷子", "鬼谷子"),
        ("附魔宝珠", "附魔宝珠"), ("摇钱树苗", "摇钱树苗"), ("九眼天珠", "九眼天珠"),
        ("三眼天珠", "三眼天珠"), ("储备金", "100W储备金"),
        ("银两", "帮派银票"), ("修为", "修为符"), ("经验", "经验"), ("门派贡献", "双龙积分礼包"), ("积分", "双龙积分礼包")
    };

    /// <summary>
    /// Present sets Ready, the action button moves Ready to Spinning to Stopping, Tick moves
    /// Stopping to Landed, and only in Landed can any button close the modal.
    /// </summary>
    private enum WheelStage { Ready = 0, Spinning = 1, Stopping = 2, Landed = 3 }

    private readonly Control _overlay;
    private readonly Control _win;
    private OfficialRichText _titleLabel;
    
    private readonly OfficialNineSlice _gridInset;
    /// <summary>
    /// Ring slot controls indexed like RingCoords16; created once in the constructor and only
    /// repositioned and repainted afterwards.
    /// </summary>
    private readonly OfficialItemSlot[] _ringSlots = new OfficialItemSlot[16];
    /// <summary>
    /// Top-left of each ring tile in window coordinates, filled by ApplyRingLayout and read by
    /// HighlightCursorSlot to place the cursor frame and glow.
    /// </summary>
    private readonly Vector2[] _slotPositions = new Vector2[16];

    private readonly OfficialNineSlice _centerStageBg;
    private readonly OfficialNineSlice _stageBannerBg;
    private readonly OfficialRichText _stageBannerTitle;
    private readonly OfficialItemSlot _centerPreviewSlot;
    private readonly OfficialRichText _stagePrimaryLabel;
    private readonly OfficialRichText _stageSecondaryLabel;
    private readonly OfficialNineSlice _cursorFrame;
    private readonly OfficialFramePlayer _cursorGlowVfx;

    private readonly OfficialNineSlice _bottomDivider;
    private readonly OfficialButton _actionBtn;
    private readonly OfficialButton _claimOnlyBtn;
    private readonly OfficialButton _remoteContinueBtn;

    /// <summary>
    /// Offset and size of the item overlay box resolved for a 50-pixel slot; the cursor frame and
    /// glow are placed at a tile's top-left plus this offset and sized to this size.
    /// </summary>
    private readonly Vector2 _overlayOffset;
    private readonly Vector2 _overlaySize;

    /// <summary>
    /// The round being shown; null when closed, which makes Tick, HandleKeyInput and
    /// HighlightCursorSlot do nothing.
    /// </summary>
    private GameplayWheel16ViewData _current;
    /// <summary>
    /// Callbacks for the current round; CloseModal clears both before invoking them, so each fires
    /// at most once per Present.
    /// </summary>
    private Action _onClosed;
    private Action<GameplayWheel16ViewData> _onRemoteContinue;

    /// <summary>
    /// Parallel per-slot arrays indexed by ring index: source data, painted cell info, the name
    /// shown on the stage, and whether the slot is a mystery. Present fills all four;
    /// RevealMysterySlot overwrites the cell info and name of the winning slot.
    /// </summary>
    private readonly GameplayWheel16SlotViewData[] _slotData = new GameplayWheel16SlotViewData[16];
    private readonly ItemCellInfo[] _slotCellInfos = new ItemCellInfo[16];
    private readonly string[] _slotDisplayNames = new string[16];
    private readonly bool[] _slotIsMystery = new bool[16];

    /// <summary>
    /// This and the timing fields below are all reset by Present; Tick and the button handlers read
    /// and advance them.
    /// </summary>
    private WheelStage _stage = WheelStage.Ready;
    private int _activeSlotCount = 16;
    /// <summary>
    /// Ring index the cursor is on, or -1 before any highlight; spinning and stopping both continue
    /// from it.
    /// </summary>
    private int _lastHighlightedSlot = -1;
    /// <summary>
    /// Seconds accumulated toward the next spin step; only the remainder below one step interval is
    /// kept.
    /// </summary>
    private double _spinAccumulator = 0.0;
    
    /// <summary>
    /// Time spent in Stopping; divided by StopDurationSec it gives the easing progress.
    /// </summary>
    private double _stopElapsed = 0.0;
    /// <summary>
    /// Slot where Stopping began and how many steps it must travel; the cursor ends at
    /// (_stopStartSlot + _stoppingSteps) % 16, which equals the clamped winning index.
    /// </summary>
    private int _stopStartSlot = 0;
    private int _stoppingSteps = 0;

    /// <summary>
    /// Builds the entire modal once, hidden, under parentLayer; Present reuses these nodes for
    /// every round. Sizes and positions set here are provisional, since the ApplyRingLayout call at
    /// the end recomputes the window, grid, stage and button geometry.
    /// </summary>
    public GameplayWheel16ModalPresenter(Node parentLayer)
    {
        float slotSz = 50f;
        var box = OfficialSkinPresets.ResolveItemOverlayBox(OfficialSkinPresets.Vec(slotSz, slotSz));
        _overlayOffset = box.Offset;
        _overlaySize = box.Size;

        // The root covers the full game area, stops mouse input and starts hidden.
        _overlay = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _overlay.Name = "Wheel16ModalOverlay"; _overlay.MouseFilter = Control.MouseFilterEnum.Stop; _overlay.Visible = false;
        OfficialSkinPresets.ApplyBox(_overlay, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        parentLayer.AddChild(_overlay);

        // The presenter is a plain class, not a node, so key events reach HandleKeyInput through
        // this relay child added under the overlay.
        var relay = new Wheel16InputRelay(HandleKeyInput) { Name = "Wheel16InputRelay" };
        _overlay.AddChild(relay);

        // Semi-transparent scrim over the whole game area that also blocks input to anything
        // beneath the window.
        var mask = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "Scrim");
        mask.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
        mask.StretchFlag = 3; mask.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch; mask.AlphaByte = 150; mask.BlockInput = true;
        OfficialSkinPresets.ApplyBox(mask, 0, 0, UIManager.GAME_W, UIManager.GAME_H); mask.RefreshVisual();

        _win = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        _win.Name = "Wheel16Window"; _win.MouseFilter = Control.MouseFilterEnum.Stop;
        _overlay.AddChild(_win);

        // Provisional 40% x 50% window size for the first chrome build; ApplyRingLayout replaces
        // it with a size derived from the grid.
        float winW = UIManager.GAME_W * 0.40f;
        float winH = UIManager.GAME_H * 0.50f;
        OfficialModalHelper.BuildWindowChrome(_win, winW, winH, "16格天命大转盘", null, out _titleLabel);

        _gridInset = OfficialModalHelper.CreateDarkInset(_win, "GridInset", 0, 0, slotSz, slotSz);

        _centerStageBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_win, "CenterStageBg");
        _centerStageBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/f0ae16992ddcb6405dcd18e2fe585373e314a18b570629f554deb39202176505.tp@官服原始_20261027_f0:0x00001025:2084");
        _centerStageBg.StretchFlag = 3; _centerStageBg.PatchMargins = OfficialSkinPresets.LightPanelPatch;
        _centerStageBg.MouseFilter = Control.MouseFilterEnum.Ignore;

        _stageBannerBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_centerStageBg, "StageBannerBg");
        _stageBannerBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140");
        _stageBannerBg.StretchFlag = 2; _stageBannerBg.PatchMargins = OfficialSkinPresets.SectionHeaderBannerPatch;
        _stageBannerBg.MouseFilter = Control.MouseFilterEnum.Ignore;

        _stageBannerTitle = OfficialModalHelper.CreateRichLabel(_centerStageBg, "StageBannerTitle", 0, 0, slotSz, 24, "天命轮转", 16, 1, true, 0xFFD966, 1);
        _stageBannerTitle.EdgeColorRgb = 0x4A1808; 

        _centerPreviewSlot = CreateOfficialWheelSlot(_centerStageBg, "CenterPreviewSlot", slotSz);
        _stagePrimaryLabel = OfficialModalHelper.CreateRichLabel(_centerStageBg, "StagePrimaryLabel", 0, 0, slotSz, 24, "天命待启", 16, 1, true, 0x121423, 0);
        _stageSecondaryLabel = OfficialModalHelper.CreateRichLabel(_centerStageBg, "StageSecondaryLabel", 0, 0, slotSz, 28, "请少侠点击下方按钮转动天命轮盘", 16, 1, false, 0x5C3A1E, 0);

        // Creates all 16 ring slots with placeholder cell info and numbered display names, which
        // stay until Present paints real data.
        for (int i = 0; i < 16; i++)
        {
            _ringSlots[i] = CreateOfficialWheelSlot(_win, $"RingSlot{i}", slotSz);
            _slotCellInfos[i] = EmptyCellInfo(i);
            _slotDisplayNames[i] = $"天命格 #{i + 1}";
        }

        // Cursor frame and glow start hidden at the overlay size and are moved onto a ring tile by
        // HighlightCursorSlot.
        _cursorFrame = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_win, "RingCursorFrame");
        _cursorFrame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
        _cursorFrame.StretchFlag = 3; _cursorFrame.PatchMargins = Vector4I.Zero; _cursorFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
        _cursorFrame.Visible = false;
        OfficialSkinPresets.ApplyBox(_cursorFrame, 0, 0, _overlaySize.X, _overlaySize.Y);

        // Looping additive glow at GlowLoopFps that follows the cursor; in this class only
        // CloseModal stops it.
        _cursorGlowVfx = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_win, "RingCursorGlowVfx");
        _cursorGlowVfx.AnimSpec = "res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716";
        _cursorGlowVfx.Fps = GlowLoopFps; _cursorGlowVfx.Loop = true; _cursorGlowVfx.AutoHideOnFinish = false; 
        _cursorGlowVfx.AdditiveBlend = true; _cursorGlowVfx.FitToBox = true; _cursorGlowVfx.PlayerSize = _overlaySize;
        _cursorGlowVfx.MouseFilter = Control.MouseFilterEnum.Ignore;
        _cursorGlowVfx.Visible = false;
        OfficialSkinPresets.ApplyBox(_cursorGlowVfx, 0, 0, _overlaySize.X, _overlaySize.Y);

        _bottomDivider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_win, "BottomDivider");
        _bottomDivider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        _bottomDivider.StretchFlag = 1; _bottomDivider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch; _bottomDivider.MouseFilter = Control.MouseFilterEnum.Ignore;

        // The action button serves start, stop and, after landing, claim. The claim-only and
        // remote-continue buttons start hidden and are shown together only when a landed round is
        // eligible for remote continue.
        _actionBtn = OfficialModalHelper.CreatePresetButton(_win, "ActionBtn", "开始转动", 0, 0, 190, 32, OnActionButtonPressed, true);
        _claimOnlyBtn = OfficialModalHelper.CreatePresetButton(_win, "ClaimOnlyBtn", "收下奖励", 0, 0, 120, 32, OnClaimOnlyPressed, false);
        _claimOnlyBtn.Visible = false;
        _remoteContinueBtn = OfficialModalHelper.CreatePresetButton(_win, "RemoteContinueBtn", "收下并传音续接下一轮", 0, 0, 190, 32, OnRemoteContinuePressed, true);
        _remoteContinueBtn.Visible = false;

        ApplyRingLayout("16格天命大转盘");
    }

    private OfficialItemSlot CreateOfficialWheelSlot(Node parent, string name, float slotSz)
    {
        return ItemCellRenderer.CreateItemSlot(parent as Control, name, new ItemSlotConfig(
            Mathf.RoundToInt(slotSz), false, false, "", Control.MouseFilterEnum.Stop
        ));
    }

    /// <summary>
    /// Lays out the ring, center stage, divider and buttons from fixed metrics and centers the
    /// window on the game area. With 50-pixel slots, 16-pixel gaps and 16 padding: grid inset
    /// 5*50+4*16+32 = 346, window width 346+48 = 394, divider at 39+346+8 = 393, buttons at 393+10
    /// = 403, window height 403+32+18 = 453. Called by the constructor and by every Present, which
    /// passes the round's title into the rebuilt chrome.
    /// </summary>
    private void ApplyRingLayout(string windowTitle)
    {
        _activeSlotCount = MaxRingSlots;
        var coords = RingCoords16;
        float slotSz = 50f; float cellGap = 16f; float gridPadding = 16f;
        float gridInnerWidth = GridDim16 * slotSz + (GridDim16 - 1) * cellGap + gridPadding * 2;
        float windowHorizontalPad = 24f;
        float winW = gridInnerWidth + windowHorizontalPad * 2;
        float gridInsetY = 39f; 
        float dividerY = gridInsetY + gridInnerWidth + 8f;
        float buttonY = dividerY + 2f + 8f;
        float winH = buttonY + 32f + 18f;

        // Centering is rounded to whole pixels; for a 394x453 window the left edge is
        // (GAME_W-394)/2 rounded.
        _win.Position = OfficialSkinPresets.Vec(
            Mathf.Round((UIManager.GAME_W - winW) * 0.5f),
            Mathf.Round((UIManager.GAME_H - winH) * 0.5f));

        OfficialModalHelper.BuildWindowChrome(_win, winW, winH, windowTitle, null, out _titleLabel);

        OfficialSkinPresets.ApplyBox(_gridInset, windowHorizontalPad, gridInsetY, gridInnerWidth, gridInnerWidth);
        _gridInset.RefreshVisual();

        float cellX0 = windowHorizontalPad + gridPadding;
        float cellY0 = gridInsetY + gridPadding;

        // Places each ring index on its border cell; a cell's left edge is cellX0 + col*66, so
        // column 4 starts 264 pixels right of column 0.
        for (int i = 0; i < MaxRingSlots; i++)
        {
            var slot = _ringSlots[i];
            var coord = coords[i];
            int col = coord.col;
            int row = coord.row;

            float tileX = cellX0 + col * (slotSz + cellGap);
            float tileY = cellY0 + row * (slotSz + cellGap);
            _slotPositions[i] = OfficialSkinPresets.Vec(tileX, tileY);

            OfficialSkinPresets.ApplyBox(slot, tileX, tileY, slotSz, slotSz); 
            slot.Visible = true;
        }

        // Width of the 3x3 interior plus the gaps on both its sides: 3*50 + 4*16 = 214. The stage
        // starts 6 pixels past the first slot's edge and is 214-12 = 202 square, leaving a 6-pixel
        // margin to the ring on every side.
        float innerGridPhysicalSize = 3 * slotSz + (GridDim16 - 1) * cellGap;
        float previewPadding = 6f;
        float stageX = cellX0 + slotSz + previewPadding;
        float stageY = cellY0 + slotSz + previewPadding;
        float stageSize = innerGridPhysicalSize - previewPadding * 2;

        OfficialSkinPresets.ApplyBox(_centerStageBg, stageX, stageY, stageSize, stageSize);
        _centerStageBg.RefreshVisual();

        float insetPad = 6f;
        float bannerW = stageSize - insetPad * 2;
        float bannerH = 26f;
        OfficialSkinPresets.ApplyBox(_stageBannerBg, insetPad, insetPad, bannerW, bannerH);
        _stageBannerBg.RefreshVisual();

        _stageBannerTitle.FontSize = 16; _stageBannerTitle.BoundHeight = bannerH - 2;
        OfficialSkinPresets.ApplyBox(_stageBannerTitle, insetPad, insetPad + 1f, bannerW, bannerH - 2);
        _stageBannerTitle.SetContent("天命轮转");

        float previewSize = 50f;
        // The preview slot is centered horizontally in the 202-pixel stage: round((202-50)/2) =
        // 76.
        float previewX = Mathf.Round((stageSize - previewSize) * 0.5f);
        float previewY = insetPad + bannerH + 6f;
        OfficialSkinPresets.ApplyBox(_centerPreviewSlot, previewX, previewY, previewSize, previewSize);

        float textX = insetPad; float textW = stageSize - insetPad * 2;
        float primaryY = previewY + previewSize + 6f; float primaryH = 24f;
        _stagePrimaryLabel.FontSize = 16; _stagePrimaryLabel.BoundHeight = primaryH;
        OfficialSkinPresets.ApplyBox(_stagePrimaryLabel, textX, primaryY, textW, primaryH);

        float secondaryY = primaryY + primaryH + 2f;
        // The secondary label fills what remains of the stage down to the bottom inset, with 28 as
        // a floor: preview at 38, primary at 94, secondary at 120, height 202-120-6 = 76.
        float secondaryH = Mathf.Max(28f, stageSize - secondaryY - insetPad);
        _stageSecondaryLabel.FontSize = 16; _stageSecondaryLabel.BoundHeight = secondaryH;
        OfficialSkinPresets.ApplyBox(_stageSecondaryLabel, textX, secondaryY, textW, secondaryH);

        OfficialSkinPresets.ApplyBox(_bottomDivider, windowHorizontalPad, dividerY, gridInnerWidth, 2f);
        _bottomDivider.RefreshVisual();

        float innerAvailableW = winW - windowHorizontalPad * 2;
        // The single action button is at most 190 wide and centered; innerAvailableW here is
        // 394-48 = 346.
        float actionW = Mathf.Min(190, innerAvailableW);
        OfficialSkinPresets.ApplyBox(_actionBtn, Mathf.Round((winW - actionW) * 0.5f), buttonY, actionW, 32);

        float btnGap = 12f;
        // The two landed buttons split the width after the gap 36/64: round(334*0.36) = 120 for
        // claim-only and 334-120 = 214 for remote continue.
        float leftBtnW = Mathf.Round((innerAvailableW - btnGap) * 0.36f);
        float rightBtnW = innerAvailableW - btnGap - leftBtnW;
        OfficialSkinPresets.ApplyBox(_claimOnlyBtn, windowHorizontalPad, buttonY, leftBtnW, 32);
        OfficialSkinPresets.ApplyBox(_remoteContinueBtn, windowHorizontalPad + leftBtnW + btnGap, buttonY, rightBtnW, 32);
    }

    /// <summary>
    /// Starts a new round: stores the data and callbacks, rebuilds the layout with the round's
    /// title, paints every ring slot, resets the stage machine to Ready and shows the overlay.
    /// onRemoteContinue is optional; without it a landed round offers only plain claiming. data
    /// must not be null, since its title and slots are read directly.
    /// </summary>
    public void Present(GameplayWheel16ViewData data, Action onClosed, Action<GameplayWheel16ViewData> onRemoteContinue = null)
    {
        _current = data;
        _onClosed = onClosed;
        _onRemoteContinue = onRemoteContinue;

        // A blank title falls back to the default wheel title.
        string winTitle = string.IsNullOrWhiteSpace(data.TitleZh) ? "16格天命大转盘" : data.TitleZh;
        ApplyRingLayout(winTitle);

        // Counts mystery slots in ring order so each one takes the next theme from
        // MysteryVisualCycle.
        int mysteryOrdinalCounter = 0;
        for (int i = 0; i < MaxRingSlots; i++)
        {
            // May be null when the round has no entry for this index; both branches below accept a
            // null slot.
            var sData = FindSlotViewData(data.Slots, i);
            _slotData[i] = sData;

            // A slot is a mystery either by its fixed index (3, 7, 11, 15) or by a mystery-style
            // label, so those four indices always paint as mystery boxes; only the winning one is
            // ever revealed.
            bool isMystery = IsMysterySlotIndex(i) || IsMysteryLabel(sData?.Label);
            _slotIsMystery[i] = isMystery;

            if (isMystery)
            {
                var (cellInfo, displayName) = BuildMysteryCellInfo(i, mysteryOrdinalCounter);
                mysteryOrdinalCounter++;
                _slotCellInfos[i] = cellInfo;
                _slotDisplayNames[i] = displayName;
            }
            else
            {
                // Regular slots use their own label, template id and amount; no fallback name is
                // passed and rarity comes only from the slot.
                var (cellInfo, displayName) = BuildPrizeCellInfo(i, sData, null, false, false);
                _slotCellInfos[i] = cellInfo;
                _slotDisplayNames[i] = displayName;
            }

            ItemCellRenderer.PaintOfficialSlot(_ringSlots[i], _slotCellInfos[i], true);
        }

        // Resets every timing field so a wheel reopened after a previous round starts from slot 0
        // with no leftover spin time.
        _stage = WheelStage.Ready;
        _spinAccumulator = 0.0;
        _stopElapsed = 0.0;
        _stopStartSlot = 0;
        _stoppingSteps = 0;
        _lastHighlightedSlot = -1;

        _centerPreviewSlot.IsSelected = false;

        _actionBtn.Visible = true; _actionBtn.IsDisabled = false; _actionBtn.CaptionText = "开始转动 (空格)";
        _claimOnlyBtn.Visible = false;
        _remoteContinueBtn.Visible = false;

        // The glow starts and the cursor goes to slot 0 before the overlay is shown; since the
        // stage is already Ready, HighlightCursorSlot also writes the Ready prompt texts.
        _cursorGlowVfx.Visible = true;
        _cursorGlowVfx.PlayLoop("res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716");
        HighlightCursorSlot(0, false);

        SfxManager.Instance?.Play("打开页面"); 
        // Shown last, so Tick and key input, which require IsVisible, start only after the round
        // is fully set up.
        _overlay.Visible = true;
    }

    /// <summary>
    /// Advances the animation; the host must call it every frame with the frame's delta in seconds.
    /// Only Spinning and Stopping do work; Ready and Landed wait for input.
    /// </summary>
    public void Tick(double delta)
    {
        if (!IsVisible || _current == null || _activeSlotCount <= 0) return;

        switch (_stage)
        {
            case WheelStage.Spinning:
                _spinAccumulator += delta;
                // Converts accumulated time into whole steps, so a long frame skips slots instead
                // of slowing the spin: a 0.2 s delta gives 2 steps and leaves 0.05 s.
                int steps = (int)(_spinAccumulator / SpinStepIntervalSec);
                if (steps <= 0) break;
                _spinAccumulator -= steps * SpinStepIntervalSec;

                // Continues from the last highlighted slot; -1 means nothing highlighted yet and
                // counts as slot 0.
                int currentSlot = _lastHighlightedSlot < 0 ? 0 : _lastHighlightedSlot % _activeSlotCount;
                int nextSlot = (currentSlot + steps) % _activeSlotCount;
                // A step count that is a multiple of 16 lands on the same slot, so nothing is
                // repainted.
                if (nextSlot != _lastHighlightedSlot) HighlightCursorSlot(nextSlot, false);
                break;

            case WheelStage.Stopping:
                _stopElapsed += delta;
                // Normalized stop progress in 0..1; reaching 1 hands over to FinishSpinLanded,
                // which puts the cursor on the winning index itself.
                double t = System.Math.Clamp(_stopElapsed / StopDurationSec, 0.0, 1.0);
                if (t >= 1.0)
                {
                    FinishSpinLanded();
                    break;
                }

                // Cubic ease-out: fast at first, slowing toward the end. With start slot 5 and 29
                // steps, at t = 0.5 eased is 0.875, floor(0.875*29) = 25 steps, and the cursor
                // shows slot (5+25)%16 = 14.
                double eased = 1.0 - System.Math.Pow(1.0 - t, 3.0);
                int completedSteps = (int)System.Math.Floor(eased * _stoppingSteps);
                // Completed steps only rise with time, so the cursor never moves backward; early
                // frames may skip several slots.
                int screenSlot = (_stopStartSlot + completedSteps) % _activeSlotCount;
                if (screenSlot != _lastHighlightedSlot)
                {
                    HighlightCursorSlot(screenSlot, false);
                }
                break;
        }
    }

    /// <summary>
    /// Space acts like the action button, starting from Ready and stopping from Spinning. In
    /// Stopping or Landed it is consumed but does nothing, so space cannot close the modal. Key
    /// releases and repeats are ignored.
    /// </summary>
    public void HandleKeyInput(InputEvent e)
    {
        if (!IsVisible || _current == null) return;

        if (e is InputEventKey ek && ek.Pressed && !ek.Echo && ek.Keycode == Key.Space)
        {
            var viewport = _overlay.GetViewport();
            var focus = viewport?.GuiGetFocusOwner();
            // A space typed into a focused text field must not spin the wheel, so the event is
            // left unhandled for that field.
            if (focus is LineEdit || focus is TextEdit) return;

            if (_stage == WheelStage.Ready || _stage == WheelStage.Spinning)
            {
                OnActionButtonPressed();
            }
            // Once past the text-field check the space is marked handled in every stage, so it
            // does not propagate further.
            viewport?.SetInputAsHandled();
        }
    }

    private void OnActionButtonPressed()
    {
        switch (_stage)
        {
            // Starting only switches the stage; Tick produces the motion from the next frame on,
            // beginning at the slot the cursor was left on.
            case WheelStage.Ready:
                if (_current == null) break;
                _stage = WheelStage.Spinning;
                _spinAccumulator = 0.0;
                _actionBtn.IsDisabled = false;
                _actionBtn.CaptionText = "停止 (空格)";
                // UpdateStageTexts now sees Spinning, so it shows the spinning headline with the
                // current slot's name.
                UpdateStageTexts(_lastHighlightedSlot >= 0 ? _lastHighlightedSlot : 0, false, false, string.Empty);
                break;

            case WheelStage.Spinning:
                if (_current == null) break;

                // The winning index is clamped to the ring, so an out-of-range index from the data
                // lands on slot 0 or 15.
                int targetSlot = Math.Clamp(_current.WinningSlotIndex, 0, _activeSlotCount - 1);
                int currentSlotPos = _lastHighlightedSlot < 0 ? 0 : _lastHighlightedSlot % _activeSlotCount;

                _stopStartSlot = currentSlotPos;
                // Always one full lap plus the forward distance to the target. From slot 5 to
                // target 2: 16 + (2-5+16)%16 = 16+13 = 29 steps, and (5+29)%16 = 2. When already
                // on the target the distance is 0 and the stop is exactly one lap.
                _stoppingSteps = _activeSlotCount + ((targetSlot - currentSlotPos + _activeSlotCount) % _activeSlotCount);
                _stopElapsed = 0.0;
                _stage = WheelStage.Stopping;

                // Disabled during the stop so a second press cannot restart it; landing re-enables
                // or swaps the buttons.
                _actionBtn.IsDisabled = true;
                _actionBtn.CaptionText = "定格中...";
                UpdateStageTexts(currentSlotPos, false, false, string.Empty);
                break;

            case WheelStage.Stopping:
                break;

            // After landing the action button acts as claim and closes without remote continue.
            case WheelStage.Landed:
                CloseModal(false);
                break;
        }
    }

    /// <summary>
    /// Both landed-only buttons ignore presses in any other stage.
    /// </summary>
    private void OnClaimOnlyPressed()
    {
        if (_stage != WheelStage.Landed) return;
        CloseModal(false);
    }

    private void OnRemoteContinuePressed()
    {
        if (_stage != WheelStage.Landed) return;
        CloseModal(true);
    }

    /// <summary>
    /// Hides the modal and ends the round. Callbacks and data are copied to locals and the fields
    /// cleared before any callback runs, so a callback that calls Present again keeps the new round
    /// intact. onClosed always runs first; remote continue runs after it only when requested and
    /// both the callback and the round's data were present.
    /// </summary>
    private void CloseModal(bool triggerRemoteContinue)
    {
        SfxManager.Instance?.Play("关闭背包");

        _cursorGlowVfx.Stop();
        _cursorFrame.Visible = false;
        _overlay.Visible = false;

        var onClosedCb = _onClosed;
        var onRemoteContinueCb = triggerRemoteContinue ? _onRemoteContinue : null;
        var currentData = _current;

        _onClosed = null;
        _onRemoteContinue = null;
        _current = null;

        onClosedCb?.Invoke();
        if (onRemoteContinueCb != null && currentData != null)
        {
            onRemoteContinueCb(currentData);
        }
    }

    /// <summary>
    /// An explicit CanRemoteContinue value decides either way; otherwise a specific gameplay id, or
    /// a wheel id containing the same substring, makes the round eligible, both compared ignoring
    /// case. FinishSpinLanded additionally requires a remote-continue callback.
    /// </summary>
    public static bool IsRemoteContinueEligible(GameplayWheel16ViewData data)
    {
        if (data == null) return false;
        if (data.CanRemoteContinue.HasValue) return data.CanRemoteContinue.Value;
        if (string.Equals(data.GameplayId, "gp.daily.zhuagui", StringComparison.OrdinalIgnoreCase)) return true;
        return !string.IsNullOrWhiteSpace(data.WheelId) && data.WheelId.Contains("zhuagui", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a local preview round with 16 fixed prizes and a random winning index. Both the demo
    /// ticket prefix and IsDemoPreview make IsCurrentDemoPreview true, so landed texts say no
    /// reward is granted. Slots 3, 7, 11 and 15 still paint as mystery boxes because of their
    /// indices, and the winning label names the revealed prize.
    /// </summary>
    public static GameplayWheel16ViewData BuildDemoWheelData(int ringSlotCount = 16)
    {
        var slots = new List<GameplayWheel16SlotViewData>(MaxRingSlots)
        {
            new() { SlotIndex = 0, Label = "修炼果", ItemTemplateId = 20213, Amount = 2 },
            new() { SlotIndex = 1, Label = "藏宝图", ItemTemplateId = 21190, Amount = 3 },
            new() { SlotIndex = 2, Label = "定魂珠", ItemTemplateId = 20462, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 3, Label = "神兜兜礼包", ItemTemplateId = 21015, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 4, Label = "宝石袋", ItemTemplateId = 20468, Amount = 2 },
            new() { SlotIndex = 5, Label = "九转金丹", ItemTemplateId = 20136, Amount = 3 },
            new() { SlotIndex = 6, Label = "精魄灵石袋", ItemTemplateId = 21070, Amount = 1 },
            new() { SlotIndex = 7, Label = "五宝礼盒", ItemTemplateId = 20164, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 8, Label = "星辉石袋", ItemTemplateId = 20651, Amount = 1 },
            new() { SlotIndex = 9, Label = "金刚石", ItemTemplateId = 21322, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 10, Label = "玲珑宝图", ItemTemplateId = 20933, Amount = 1 },
            new() { SlotIndex = 11, Label = "1亿银票", ItemTemplateId = 20044, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 12, Label = "帮派银票", ItemTemplateId = 20509, Amount = 2 },
            new() { SlotIndex = 13, Label = "乾坤袋", ItemTemplateId = 20150, Amount = 1 },
            new() { SlotIndex = 14, Label = "160随机灵饰箱", ItemTemplateId = 20038, Amount = 1, IsRareBroadcast = true },
            new() { SlotIndex = 15, Label = "高级魔兽要诀", ItemTemplateId = 11006, Amount = 1, IsRareBroadcast = true }
        };

        // 在本地用 System.Random.Shared 动态随机出一个中奖落点
        int winningSlot = System.Random.Shared.Next(0, MaxRingSlots);
        // Next's upper bound is exclusive, so winningSlot is 0..15 and always indexes the 16-entry
        // list.
        var winningSlotData = slots[winningSlot];

        // 拼接中奖名称与数量（例如“乾坤袋 ×2”）
        string winLabel = winningSlotData.Amount > 1
            ? $"{winningSlotData.Label} ×{winningSlotData.Amount}"
            : winningSlotData.Label;

        // CanRemoteContinue is false, so the preview never offers remote continue.
        return new GameplayWheel16ViewData
        {
            TicketId = "demo:" + Guid.NewGuid().ToString("N"),
            WheelId = "demo_wheel_16",
            GameplayId = "director.demo_wheel",
            CanRemoteContinue = false,
            TitleZh = "16格天命大转盘（试演）",
            WinningSlotIndex = winningSlot,
            WinningLabel = winLabel,
            IsRareBroadcast = winningSlotData.IsRareBroadcast,
            IsDemoPreview = true,
            Slots = slots
        };
    }

    // ================= 落定翻开与联动 =================

    private void FinishSpinLanded()
    {
        // Called by Tick when the stop progress reaches 1; after this only the landed buttons can
        // end the round.
        if (_current == null) return;
        _stage = WheelStage.Landed;

        // Clamped the same way as the stop target, so it matches the slot the stop was aimed at.
        int winIdx = Math.Clamp(_current.WinningSlotIndex, 0, _activeSlotCount - 1);

        bool isMystery = _slotIsMystery[winIdx];
        // The reveal runs before the highlight, so the center preview repaints with the revealed
        // prize rather than the mystery box.
        if (isMystery)
        {
            RevealMysterySlot(winIdx);
        }

        // The announced name prefers the round's winning label unless it is blank or
        // mystery-style; otherwise it is the slot's display name, which after a reveal already
        // holds the revealed prize.
        string finalWinningPrizeName = !string.IsNullOrWhiteSpace(_current.WinningLabel) && !IsMysteryLabel(_current.WinningLabel)
            ? _current.WinningLabel
            : _slotDisplayNames[winIdx];

        HighlightCursorSlot(winIdx, true);
        UpdateStageTexts(winIdx, true, isMystery, finalWinningPrizeName);

        // Both landed buttons appear only with a callback and an eligible round; otherwise the
        // action button becomes the claim button.
        bool canRemote = _onRemoteContinue != null && IsRemoteContinueEligible(_current);
        if (canRemote)
        {
            _actionBtn.Visible = false;
            _claimOnlyBtn.Visible = true;
            _claimOnlyBtn.IsDisabled = false;
            _remoteContinueBtn.Visible = true;
            _remoteContinueBtn.IsDisabled = false;
        }
        else
        {
            _actionBtn.Visible = true;
            _actionBtn.IsDisabled = false;
            _actionBtn.CaptionText = "收入囊中";
            _claimOnlyBtn.Visible = false;
            _remoteContinueBtn.Visible = false;
        }

        SfxManager.Instance?.Play("提示");

        // Demo rounds get a preview toast saying no real reward is granted, whatever the slot
        // kind.
        bool isDemo = IsCurrentDemoPreview();
        string popTitle = isDemo ? "16格天命转盘（本地试演预览）" : "16格天命转盘开奖";
        string popMsg = isDemo
            ? $"本地试演预览落定【{finalWinningPrizeName}】（预览模式不发放真实奖励）"
            : isMystery ? $"神秘灵匣开启，抽中【{finalWinningPrizeName}】，已自动入账！" : $"抽中【{finalWinningPrizeName}】，已自动入账！";

        ToastManager.Instance?.ShowToast(popTitle, popMsg, 4.0f, 0.4f, false);
    }

    /// <summary>
    /// Turns the landed mystery slot into a prize cell. The name comes from the round's winning
    /// label if usable, else from the slot's own label if it is not mystery-style, else from a
    /// fixed default prize name. Rarity comes from the round, and the repainted ring slot keeps
    /// this look until the next Present.
    /// </summary>
    private void RevealMysterySlot(int winIdx)
    {
        if (_current == null || winIdx < 0 || winIdx >= _activeSlotCount) return;

        var originalMysterySlot = _slotData[winIdx];

        string actualPrizeNameToDisplay = !string.IsNullOrWhiteSpace(_current.WinningLabel) && !IsMysteryLabel(_current.WinningLabel)
            ? _current.WinningLabel
            : null;

        if (originalMysterySlot != null && !IsMysteryLabel(originalMysterySlot.Label) && !string.IsNullOrWhiteSpace(originalMysterySlot.Label) && actualPrizeNameToDisplay == null)
        {
            actualPrizeNameToDisplay = originalMysterySlot.Label;
        }

        if (actualPrizeNameToDisplay == null)
        {
            actualPrizeNameToDisplay = "高级魔兽要诀";
        }

        // With isMysteryReveal true the chosen name always wins; the slot's amount and template id
        // are used only if that name equals the slot label.
        var (revealedCellInfo, revealedDisplayName) = BuildPrizeCellInfo(winIdx, originalMysterySlot, actualPrizeNameToDisplay, _current.IsRareBroadcast, true);
        _slotCellInfos[winIdx] = revealedCellInfo;
        _slotDisplayNames[winIdx] = revealedDisplayName;

        ItemCellRenderer.PaintOfficialSlot(_ringSlots[winIdx], revealedCellInfo, true);
    }

    /// <summary>
    /// Moves the cursor frame and glow onto a ring slot and mirrors that slot in the center
    /// preview. The index is clamped and stored as _lastHighlightedSlot, which the next spin or
    /// stop step starts from. Landed turns the frame gold and marks the preview selected; stage
    /// texts are refreshed only when not landed, since FinishSpinLanded writes its result texts
    /// right after.
    /// </summary>
    private void HighlightCursorSlot(int activeSlot, bool landed)
    {
        if (_current == null || _activeSlotCount <= 0) return;
        int safeSlot = System.Math.Clamp(activeSlot, 0, _activeSlotCount - 1);
        _lastHighlightedSlot = safeSlot;

        Vector2 center = _slotPositions[safeSlot] + _overlayOffset;
        OfficialSkinPresets.ApplyBox(_cursorFrame, center.X, center.Y, _overlaySize.X, _overlaySize.Y);
        _cursorFrame.TintRgb = landed ? 0xFFD966 : 0xFFFFFF;
        _cursorFrame.AlphaByte = 255;
        _cursorFrame.Visible = true;

        OfficialSkinPresets.ApplyBox(_cursorGlowVfx, center.X, center.Y, _overlaySize.X, _overlaySize.Y);
        _cursorGlowVfx.Visible = true;
        // Restarts the glow loop whenever it is not playing.
        if (!_cursorGlowVfx.IsPlaying) _cursorGlowVfx.PlayLoop("res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716");

        ItemCellRenderer.PaintOfficialSlot(_centerPreviewSlot, _slotCellInfos[safeSlot], true);
        _centerPreviewSlot.IsSelected = landed;

        if (!landed)
        {
            UpdateStageTexts(safeSlot, false, false, string.Empty);
        }
    }

    /// <summary>
    /// Landed texts depend first on demo, then on mystery reveal, then on the round's rarity;
    /// otherwise the text follows the current stage, with an out-of-range index shown as a generic
    /// name. Landed has no case in the switch, so a non-landed call in that stage leaves the labels
    /// unchanged.
    /// </summary>
    private void UpdateStageTexts(int activeIdx, bool landed, bool revealedMystery, string prizeName)
    {
        string activeNameStr = activeIdx >= 0 && activeIdx < _activeSlotCount ? _slotDisplayNames[activeIdx] : "天命秘宝";

        if (landed)
        {
            bool isRare = _current?.IsRareBroadcast ?? false;
            if (IsCurrentDemoPreview())
            {
                _stagePrimaryLabel.SetContent(revealedMystery ? "试演灵匣揭晓" : "试演落定预览");
                _stageSecondaryLabel.SetContent($"本地试演预览【{prizeName}】（不入账）");
                return;
            }

            if (revealedMystery)
            {
                _stagePrimaryLabel.SetContent(isRare ? "鸿运灵匣开启" : "神秘灵匣开启");
                _stageSecondaryLabel.SetContent($"神秘灵匣开启 · 获赐【{prizeName}】");
            }
            else
            {
                _stagePrimaryLabel.SetContent(isRare ? "鸿运传音头奖" : "天命入袋");
                _stageSecondaryLabel.SetContent($"获赐【{prizeName}】，已自动入账");
            }
            return;
        }

        switch (_stage)
        {
            case WheelStage.Ready:
                _stagePrimaryLabel.SetContent("天命轮盘待启");
                _stageSecondaryLabel.SetContent("请少侠点击按钮或按【空格】开始转动");
                break;
            case WheelStage.Spinning:
                _stagePrimaryLabel.SetContent("天命流转飞旋");
                _stageSecondaryLabel.SetContent($"掠过：{activeNameStr}");
                break;
            case WheelStage.Stopping:
                _stagePrimaryLabel.SetContent("阴阳定格中");
                _stageSecondaryLabel.SetContent($"减速：{activeNameStr}");
                break;
        }
    }

    /// <summary>
    /// A round counts as a preview when flagged or when its ticket id starts with the demo prefix,
    /// ignoring case.
    /// </summary>
    private bool IsCurrentDemoPreview()
    {
        return _current != null && (_current.IsDemoPreview || (!string.IsNullOrWhiteSpace(_current.TicketId) && _current.TicketId.StartsWith("demo:", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Tries the entry at the same position if its SlotIndex matches, then any entry with that
    /// SlotIndex, then whatever sits at that position. Returns null for a null or empty list, or
    /// for an index past the end with no match: a 10-entry list with no SlotIndex 12 gives null for
    /// index 12.
    /// </summary>
    private static GameplayWheel16SlotViewData FindSlotViewData(List<GameplayWheel16SlotViewData> slots, int index)
    {
        if (slots == null || slots.Count == 0) return null;
        if (index < slots.Count && slots[index].SlotIndex == index) return slots[index];
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i].SlotIndex == index) return slots[i];
        }
        return index < slots.Count ? slots[index] : null;
    }

    /// <summary>
    /// 神秘格位定义：索引 3/7/11/15 的格位固定作为浮动秘宝格位。
    /// 这些格位不显示配置名称，实际奖励在指针定格时才揭晓。
    /// </summary>
    private static bool IsMysterySlotIndex(int slotIndex)
    {
        return slotIndex == 3 || slotIndex == 7 || slotIndex == 11 || slotIndex == 15;
    }

    /// <summary>
    /// Mystery-style labels contain the mystery, blind-box or floating keyword; labels naming the
    /// 神秘石 item are excluded even though they contain the mystery keyword, and that item has its
    /// own entry in VerifiedKeywordIcons.
    /// </summary>
    private static bool IsMysteryLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return false;
        return (label.Contains("神秘", StringComparison.Ordinal) && !label.Contains("神秘石", StringComparison.Ordinal)) ||
               label.Contains("盲盒", StringComparison.Ordinal) ||
               label.Contains("浮动", StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks the theme at mysteryOrdinal modulo the cycle length; with only the four fixed mystery
    /// indices, slots 3, 7, 11 and 15 get themes 0 to 3. The icon is looked up by the theme
    /// keyword, with a preset texture when the loader finds none, and the theme's display label is
    /// both the cell's last argument and the returned name.
    /// </summary>
    private static (ItemCellInfo, string) BuildMysteryCellInfo(int slotIndex, int mysteryOrdinal)
    {
        var (themeSearchKeyword, themeDisplayLabel) = MysteryVisualCycle[mysteryOrdinal % MysteryVisualCycle.Length];
        
        var icon = ItemIconLoader.LoadItemIcon(themeSearchKeyword, false) ?? OfficialKitAssets.GetTexture("res://client/assets/官服原始/69cff0cadb8aa290102668976d7304a7454739caf996a70cf87677bdef6f4b62.sp@官服原始_20261027_69:0x0000139B:3904");
        var cellInfo = new ItemCellInfo(
            true, themeSearchKeyword, "【后台浮动奖池】每轮转盘开启时由服务端在珍稀秘宝池中动态随机填充，指针定格此格时方揭晓真容。",
            "神秘", "", "", "", 0, slotIndex, false, 0, false, ItemInstanceTooltip.Source.Template,
            "#Y【浮动奖池规则】停稳落定此格时，将立即揭晓本轮实际获赐的珍稀秘宝！#W", icon, null, 0, null, themeDisplayLabel
        );
        return (cellInfo, themeDisplayLabel);
    }

    /// <summary>
    /// Returns a regular or revealed prize cell and its display name with any amount suffix; a
    /// numbered placeholder name is used when neither the slot nor the fallback gives one.
    /// </summary>
    private static (ItemCellInfo, string) BuildPrizeCellInfo(int slotIndex, GameplayWheel16SlotViewData slot, string fallbackLabel, bool forceRare, bool isMysteryReveal)
    {
        // During a reveal a non-blank fallback name wins, and a mystery-style slot label is never used.
        // Outside a reveal the slot label wins whenever it is non-blank.
        string finalName = isMysteryReveal && !string.IsNullOrWhiteSpace(fallbackLabel)
            ? fallbackLabel
            : (slot != null && !string.IsNullOrWhiteSpace(slot.Label) && (!isMysteryReveal || !IsMysteryLabel(slot.Label)))
            ? slot.Label
            : (!string.IsNullOrWhiteSpace(fallbackLabel) ? fallbackLabel : $"天命格 #{slotIndex + 1}");
        // Outside a reveal the slot always counts as the source; in a reveal only when the chosen
        // name equals the slot label. Amount and template id come from the slot only then, so a
        // revealed prize with another name shows amount 1 and an icon found by name.
        bool fromSlot = !isMysteryReveal || (slot != null && string.Equals(finalName, slot.Label, StringComparison.Ordinal));

        bool isRare = forceRare || (slot?.IsRareBroadcast ?? false);
        long? amount = fromSlot ? (slot?.Amount ?? 1) : 1;

        var (itemName, iconTexture) = ResolveItemIcon(fromSlot ? slot?.ItemTemplateId : null, finalName);

        string displayNameWithTimes = finalName;
        // Appends the amount unless it is 1, the name already holds a multiplication sign or an x,
        // or it is a currency or experience label: a slot named 藏宝图 with amount 3 becomes 藏宝图 ×3.
        if (amount.HasValue && amount.Value > 1 && !displayNameWithTimes.Contains('×') && !displayNameWithTimes.Contains('x') && !IsCurrencyOrExpLabel(displayNameWithTimes))
        {
            displayNameWithTimes = $"{displayNameWithTimes} ×{amount.Value}";
        }

        string bottomCornerStr = "";
        // The corner badge shows amounts above 1, capped as 999+ above 999, and stays blank for
        // currency or experience labels.
        if (amount.HasValue && amount.Value > 1 && !IsCurrencyOrExpLabel(finalName))
        {
            bottomCornerStr = amount.Value <= 999 ? amount.Value.ToString() : "999+";
        }

        var rareTag = isRare ? "珍稀" : "";
        // The extra tooltip line is the reveal message for a revealed mystery, else the rare
        // message for rare prizes, else empty.
        string sys = isMysteryReveal ? "#G【神秘灵匣揭晓】恭喜获赐本轮隐藏秘宝！#W" : (isRare ? "#Y【鸿运传音头奖】抽中后将全服传音贺喜！#W" : "");

        var cellInfo = new ItemCellInfo(
            true, itemName, displayNameWithTimes + "（天命转盘赏赐）",
            bottomCornerStr, rareTag, "", "", 0, slotIndex, false, 0, false, ItemInstanceTooltip.Source.Template, sys, iconTexture,
            null, 0, null, displayNameWithTimes
        );

        return (cellInfo, displayNameWithTimes);
    }

    /// <summary>
    /// Tries in order: the game data's name for the template id with an icon by that name, an icon
    /// by the id, an icon for the label mapped through VerifiedKeywordIcons, and a preset texture
    /// chosen from the label. A missing or non-positive id skips the first two. The keyword step
    /// also replaces the item name, and a null name at the end becomes 乾坤袋.
    /// </summary>
    private static (string itemName, Texture2D icon) ResolveItemIcon(int? itemTemplateId, string label)
    {
        string itemName = null;
        Texture2D icon = null;

        if (itemTemplateId.HasValue && itemTemplateId.Value > 0)
        {
            int id = itemTemplateId.Value;
            if (GameData.Instance?.ItemsById != null && GameData.Instance.ItemsById.TryGetValue(id, out var itemData))
            {
                if (!string.IsNullOrEmpty(itemData.Name))
                {
                    itemName = itemData.Name;
                    icon = ItemIconLoader.LoadItemIcon(itemName, false);
                }
            }
            if (icon == null)
            {
                icon = ItemIconLoader.LoadItemIconById(id, false);
            }
        }

        if (icon == null)
        {
            string safeWdfName = MapLabelToVerifiedWdfIconName(label);
            itemName = safeWdfName;
            icon = ItemIconLoader.LoadItemIcon(safeWdfName, false);
        }

        if (icon == null)
        {
            icon = ResolveFallbackPresetTexture(label);
        }

        return (itemName ?? "乾坤袋", icon);
    }

    /// <summary>
    /// Returns the icon name of the first entry whose keyword occurs in the label, so table order
    /// matters: 高级魔兽要诀 is listed before 魔兽要诀, so a label with the full name maps to its own icon.
    /// Blank or unmatched labels get 乾坤袋.
    /// </summary>
    private static string MapLabelToVerifiedWdfIconName(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "乾坤袋";

        for (int i = 0; i < VerifiedKeywordIcons.Length; i++)
        {
            if (label.Contains(VerifiedKeywordIcons[i].keyword, StringComparison.Ordinal))
            {
                return VerifiedKeywordIcons[i].wdfIconName;
            }
        }

        return "乾坤袋";
    }

    /// <summary>
    /// Last-resort texture picked by the first matching substring in a fixed order; anything else
    /// gets a general texture, or a second preset if that one is not found.
    /// </summary>
    private static Texture2D ResolveFallbackPresetTexture(string label)
    {
        if (!string.IsNullOrWhiteSpace(label))
        {
            if (label.Contains("储备", StringComparison.Ordinal)) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/cd368459bd2ce65b9cbd2245cd23d02164428d7c753f75b4a705f0ae36efe85e.sp@官服原始_20261027_cd:0x00000545:1404");
            if (label.Contains("银", StringComparison.Ordinal)) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/3ddf016020a3773510befa54790ec75c38c37291290374fc1d202e039fe1cf63.sp@官服原始_20261027_3d:0x0000157B:1495");
            if (label.Contains("要诀", StringComparison.Ordinal) || label.Contains("指南书", StringComparison.Ordinal)) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/94e7b57ebaccb71b6207fc19ba5dc3457d362995f06f466e1818192182bf0026.sp@官服原始_20261027_94:0x00001617:2468");
            if (label.Contains("神兜兜", StringComparison.Ordinal) || label.Contains("礼包", StringComparison.Ordinal)) return OfficialKitAssets.GetTexture("res://client/assets/官服原始/69cff0cadb8aa290102668976d7304a7454739caf996a70cf87677bdef6f4b62.sp@官服原始_20261027_69:0x0000139B:3904");
        }
        return OfficialKitAssets.GetTexture("res://client/assets/官服原始/f02c7c7def9e9680a1ce4438a41c08fdbce6970534dc44d0707695144315c94b.sp@官服原始_20261027_f0:0x00000408:2108") ?? OfficialKitAssets.GetTexture("res://client/assets/官服原始/3ddf016020a3773510befa54790ec75c38c37291290374fc1d202e039fe1cf63.sp@官服原始_20261027_3d:0x0000157B:1495");
    }

    /// <summary>
    /// Labels for currency, reserve funds, cultivation, experience or contribution get no amount
    /// suffix and no corner badge. label must not be null; the shown callers always pass a non-null
    /// name.
    /// </summary>
    private static bool IsCurrencyOrExpLabel(string label)
    {
        return label.Contains("银两", StringComparison.Ordinal) || label.Contains("储备", StringComparison.Ordinal) ||
               label.Contains("修为", StringComparison.Ordinal) || label.Contains("经验", StringComparison.Ordinal) ||
               label.Contains("贡献", StringComparison.Ordinal);
    }

    /// <summary>
    /// Placeholder cell assigned to every ring slot in the constructor, before the first Present
    /// paints real data.
    /// </summary>
    private static ItemCellInfo EmptyCellInfo(int slotIndex)
    {
        return new ItemCellInfo(false, "", "", "", "", "", "", 0, slotIndex, false, 0, false, ItemInstanceTooltip.Source.Template, "", null);
    }
}
