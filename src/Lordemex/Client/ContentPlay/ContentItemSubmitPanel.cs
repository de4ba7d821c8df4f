/*
 * Shows a modal window where the player picks item units from a paged 5×4 grid and then submits
 * them or closes, sending a ContentPanelSubmitDto through the injected submit delegate. Open
 * creates the node with the panel DTO and the delegate; _Ready builds the widgets and calls
 * Refresh, which recomputes texts, button states and cell paints and calls LayoutWindow to place
 * everything. A click or accept on a cell adds one unit to _selections, keyed by item Uid, until
 * the required total is reached. Send locks the UI through _pending while the async call runs. A
 * successful, matching reply dismisses the node; otherwise the panel may be replaced from the
 * reply, the selections are cleared, and a rebuttal line and a window shake are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Content;
using Lordemex.SharedLogic.Network.Dto.Save;

namespace Lordemex.Client.ContentPlay;

/// <summary>通用物品提交窗口：ItemCell 网格与翻页器。</summary>
public partial class ContentItemSubmitPanel : Node
{
    /// <summary>
    /// Panel description from the server. It is replaced by response.Panel when a submit is
    /// refused, so every derived property reads it fresh each time.
    /// </summary>
    private ContentPanelShowDto _panel;
    /// <summary>
    /// Async sender supplied by Open. Send awaits it and treats a null reply as an error only while
    /// the window is still open.
    /// </summary>
    private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> _submit;
    /// <summary>
    /// Selected unit count per item Uid. Every entry is at least 1, because OnItemInput adds one
    /// unit at a time, and only the reset button or a refused reply clears the map, all at once.
    /// </summary>
    private readonly Dictionary<long, int> _selections = new();
    private Control _overlay, _win, _gridHost;
    /// <summary>
    /// Twenty cells are reused for every page; cell i shows item _page * PageSize + i.
    /// </summary>
    private OfficialItemSlot[] _cells;
    /// <summary>
    /// One guide animation per cell, using the same index as _cells.
    /// </summary>
    private OfficialFramePlayer[] _slotGuideFx;
    private OfficialRichText _title, _text, _presentHint, _rebuttal, _count;
    private OfficialNineSlice _rebuttalBox;
    private OfficialPageTurner _pageTurner;
    private OfficialButton _reset, _send, _close;
    /// <summary>
    /// Centered window position computed in LayoutWindow; the shake tween moves around it and ends
    /// on it.
    /// </summary>
    private Vector2 _baseWinPos;
    private Tween _shakeTween;
    private int _page;
    /// <summary>
    /// _pending is true from the moment Send builds a request until its async handler finishes, and
    /// it disables input, paging and buttons meanwhile. _open turns false on Dismiss or on leaving
    /// the tree, and later callbacks then return early.
    /// </summary>
    private bool _pending, _open = true;
    /// <summary>
    /// Red line shown under the hint. It is seeded from the panel in _Ready and rewritten from each
    /// refused reply.
    /// </summary>
    private string _rebuttalText = "";
    // 官方 btn_fx_frame 引导特效 @ 12fps，源 74x82，使用绝对几何环绕格子。
    private const float GuideFxW = 74f, GuideFxH = 82f, GuideFxX = -12f, GuideFxY = -16f;
    private const string GuideFxAnim = "res://client/assets/经典风格/tutorial_2022/btn_fx_frame.was";
    /// <summary>
    /// Matches the 20 cells of the 5×4 grid and maps a page and cell index to an item index.
    /// </summary>
    private const int PageSize = 20;

    public bool IsOpen => _open;
    /// <summary>呈递模式标记：capability=item_present（按钮标【出示】）。</summary>
    private bool IsPresentMode => string.Equals(_panel.PanelCapabilityRef, "item_present", StringComparison.Ordinal);

    /// <summary>
    /// Number of units the player must pick: the schema count when it is above zero, otherwise 1,
    /// which also applies when InputSchema is null.
    /// </summary>
    private int RequiredSelectionCount => _panel.InputSchema is { Count: > 0 } ? _panel.InputSchema.Count : 1;

    /// <summary>
    /// Total units over all Uids. It is compared with RequiredSelectionCount to enable Submit and
    /// to stop further picks.
    /// </summary>
    private int SelectedCount => _selections.Values.Sum();

    /// <summary>
    /// Ceiling division with at least one page: 0 items gives 1, 20 gives 1, and 21 gives 2.
    /// </summary>
    private int PageCount => Math.Max(1, (_panel.Items.Count + PageSize - 1) / PageSize);

    public static ContentItemSubmitPanel Open(Node parent, ContentPanelShowDto panel,
        Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto>> submit)
    {
        // Fields are set before AddChild so that _Ready, which runs when the node enters the tree,
        // can read the panel and the delegate.
        var panelInstance = new ContentItemSubmitPanel { Name = nameof(ContentItemSubmitPanel), _panel = panel, _submit = submit };
        parent.AddChild(panelInstance);
        return panelInstance;
    }

    public override void _Ready()
    {
        base._Ready();

        var layer = new CanvasLayer { Name = "ContentItemSubmitLayer", Layer = 90 };
        AddChild(layer);

        // Full-screen control whose Stop filter keeps mouse events from reaching controls
        // underneath.
        _overlay = new Control { Name = "ModalOverlay", MouseFilter = Control.MouseFilterEnum.Stop };
        OfficialSkinPresets.ApplyBox(_overlay, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        layer.AddChild(_overlay);

        var scrim = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_overlay, "Scrim",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        scrim.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/94a7312589c13152908392cdfca26a27425882de59ffeb1fb73581c5274a592c.sp@官服原始_20261027_94:0x00000FDE:2408");
        scrim.StretchFlag = 3;
        scrim.PatchMargins = Vector4I.Zero;
        scrim.TintRgb = 0;
        scrim.AlphaByte = 0;
        scrim.BlockInput = true;
        OfficialSkinPresets.ApplyBox(scrim, 0, 0, UIManager.GAME_W, UIManager.GAME_H);
        scrim.RefreshVisual();
        var scrimPatch = scrim.GetNodeOrNull<NinePatchRect>("NinePatch");
        if (scrimPatch is not null) scrimPatch.RegionRect = new Rect2(14, 10, 4, 4);
        // A right-click on the backdrop acts like Close. Send ignores it when the close policy is
        // reject or a request is pending.
        scrim.GuiInput += (input) =>
        {
            if (input is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Right)
            {
                Send(close: true);
                scrim.AcceptEvent();
            }
        };

        _win = new Control { Name = "ModalWindow", MouseFilter = Control.MouseFilterEnum.Stop };
        _overlay.AddChild(_win);

        // Initial geometry only; LayoutWindow recomputes the height and rebuilds the chrome on
        // every Refresh.
        const float winW = 350, pad = 24, gridTop = 40;
        const float winH = 509;
        // _title receives the label created by the chrome so that Refresh can set its text.
        OfficialModalHelper.BuildWindowChrome(_win, winW, winH, _panel.Title, () => Send(close: true), out _title);

        _text = OfficialModalHelper.CreateRichLabel(_win, "Text", pad, gridTop, winW - pad * 2, 24,
            "", 16, 0, false, 0xF5EED8, 1);
        _text.BoundHeight = 0;
        _text.VerticalBoundAlign = 0;

        _presentHint = OfficialModalHelper.CreateRichLabel(_win, "PresentHint", pad, 0, winW - pad * 2, 24,
            "", 16, 0, false, 0xFFD966, 1);
        _presentHint.BoundHeight = 0;
        _presentHint.VerticalBoundAlign = 0;
        // Hidden until LayoutWindow finds present mode or a hint.
        _presentHint.Visible = false;

        _rebuttalBox = OfficialModalHelper.CreateSolidContainer(_win, "RebuttalInset", pad, 0, winW - pad * 2, 28,
            OfficialSolidContainerStyle.DarkDialog);
        _rebuttalBox.Visible = false;
        _rebuttal = OfficialModalHelper.CreateRichLabel(_rebuttalBox, "RebuttalText", 10, 4,
            winW - pad * 2 - 20, 24, "", 16, 0, false, 0xF81D1D, 1);
        _rebuttal.BoundHeight = 0;
        _rebuttal.VerticalBoundAlign = 0;
        _rebuttal.MouseFilter = Control.MouseFilterEnum.Ignore;
        _rebuttal.Visible = false;

        // ---- 5×4 物品网格 ----
        _gridHost = new Control { Name = "ItemGridHost", MouseFilter = Control.MouseFilterEnum.Pass };
        // The grid is 256 wide and centered in the 350-wide window, so its left edge is at
        // (350-256)/2 = 47.
        OfficialSkinPresets.ApplyBox(_gridHost, MathF.Round((winW - 256) * 0.5f), gridTop, 256, 209);
        _win.AddChild(_gridHost);
        var (grid, cells) = ItemCellRenderer.CreateGrid5x4(_gridHost);
        grid.Name = "ItemGrid";
        _cells = cells;
        _slotGuideFx = new OfficialFramePlayer[_cells.Length];
        for (var i = 0; i < _cells.Length; i++)
        {
            // Copies the loop index so each lambda keeps its own cell index instead of the single
            // shared loop variable.
            var index = i;
            var cell = _cells[i];
            cell.Name = $"Item{i}";
            cell.ClipContents = false;
            cell.FocusMode = Control.FocusModeEnum.All;
            cell.GuiInput += (input) => OnItemInput(input, index);
            // Focus changes are forwarded as hover signals, so keyboard focus gets the same hover
            // handling as the mouse.
            cell.FocusEntered += () => cell.EmitSignal(Control.SignalName.MouseEntered);
            cell.FocusExited += () => cell.EmitSignal(Control.SignalName.MouseExited);
            var guideFx = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
                "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
            guideFx.Name = "TargetGuideFx";
            guideFx.MouseFilter = Control.MouseFilterEnum.Ignore;
            guideFx.AnimSpec = GuideFxAnim;
            guideFx.FitToBox = true;
            guideFx.AutoHideOnFinish = false;
            guideFx.Loop = false;
            guideFx.Fps = 12f;
            guideFx.ZIndex = 2;
            guideFx.Visible = false;
            cell.AddChild(guideFx);
            LockGuideFxGeometry(guideFx);
            guideFx.RefreshPlayer();
            // Geometry is applied again after RefreshPlayer, so the box ends at the fixed 74x82
            // size offset by (-12,-16) whatever the refresh set.
            LockGuideFxGeometry(guideFx);
            // Starts stopped and hidden; UpdateSlotGuideFx starts it for target cells.
            guideFx.Stop();
            _slotGuideFx[i] = guideFx;
        }

        _pageTurner = OfficialSkinPresets.EnsureKitChild<OfficialPageTurner>(_win, "PageTurner",
            "res://client/scripts/ui/official_kit/OfficialPageTurner.tscn");
        _pageTurner.CenterWidth = 120;
        _pageTurner.ComponentHeight = 26;
        _pageTurner.RefreshPageTurner();
        // The turner reports 1-based pages, while _page is 0-based.
        _pageTurner.PageChanged += (page) =>
        {
            // While the window is closed or pending, the change is undone by pushing the current
            // page back without re-emitting the signal.
            if (!_open || _pending)
            {
                _pageTurner.SetPage(_page + 1, PageCount, emitSignal: false);
                return;
            }
            // Clamped so that a page outside 1..PageCount lands on the first or last page.
            _page = Math.Clamp(page - 1, 0, PageCount - 1);
            Refresh();
            GameLog.D($"[ContentItemSubmit] page session={_panel.BusinessSessionRef} page={_page + 1}/{PageCount}");
        };

        _count = OfficialModalHelper.CreateRichLabel(_win, "SelectedCount", pad, 0, winW - pad * 2, 24,
            "", 16, 1, true, 0xFFD966, 1);
        // Reselect clears every pick at once; there is no per-item undo.
        _reset = OfficialModalHelper.CreatePresetButton(_win, "Reselect", Tr("重选"), 0, 0, 80, 28, () =>
        {
            if (_pending)
            {
                return;
            }
            _selections.Clear();
            Refresh();
            GameLog.D($"[ContentItemSubmit] reset session={_panel.BusinessSessionRef}");
        });
        // Submit sends the picks; Send rechecks that the total equals the required count.
        _send = OfficialModalHelper.CreatePresetButton(_win, "Submit", Tr("提交"), 0, 0, 80, 28,
            () => Send(close: false), true);
        _close = OfficialModalHelper.CreatePresetButton(_win, "Close", Tr("关闭"), 0, 0, 80, 28, () => Send(close: true));

        // Null becomes empty so the whitespace checks in LayoutWindow and Refresh work.
        _rebuttalText = _panel.RebuttalText ?? "";

        Refresh();
        _overlay.Visible = true;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/open");
        // Deferred to idle time so focus is grabbed after the widgets built here are in place;
        // cell 0 gets it even when it is empty.
        _cells[0].CallDeferred(Control.MethodName.GrabFocus);
        GameLog.I($"[ContentItemSubmit] open run={_panel.RunId} cap={_panel.PanelCapabilityRef} session={_panel.BusinessSessionRef} items={_panel.Items.Count} required={RequiredSelectionCount} close={_panel.ClosePolicy}");
    }

    // 宽度固定，高度跟随文本/提示/驳回/翻页器/底部按钮动态拉伸。
    private void LayoutWindow()
    {
        // These must match the constants in _Ready; content starts 40 below the window top.
        const float winW = 350, pad = 24;

        var y = 40f;

        var hasText = !string.IsNullOrEmpty(_panel.Text);
        _text.Visible = hasText;
        // The text block takes its measured height, at least 24, plus a 6 gap. For text 30 tall,
        // content starts at 40+30+6 = 76. Refresh sets the text before calling this, so the
        // measured size is current.
        var contentTop = y + (hasText ? MathF.Max(24f, _text.Size.Y) + 6f : 0f);

        // Present mode shows the hint row even without hint text, because Refresh fills it with
        // the mode note.
        var hasPresentHint = IsPresentMode || !string.IsNullOrWhiteSpace(_panel.PresentHint);
        _presentHint.Visible = hasPresentHint;
        if (hasPresentHint)
        {
            OfficialSkinPresets.ApplyBox(_presentHint, pad, contentTop, winW - pad * 2, MathF.Max(24f, _presentHint.Size.Y));
            contentTop += MathF.Max(24f, _presentHint.Size.Y) + 6f;
        }

        var hasRebuttal = !string.IsNullOrWhiteSpace(_rebuttalText);
        _rebuttalBox.Visible = hasRebuttal;
        _rebuttal.Visible = hasRebuttal;
        if (hasRebuttal)
        {
            var rebuttalW = winW - pad * 2;
            var rebuttalTextHeight = MathF.Max(24f, _rebuttal.Size.Y);
            // The inset is 8 taller than its text, which sits 4 down inside it.
            var rebuttalPanelHeight = rebuttalTextHeight + 8f;
            OfficialSkinPresets.ApplyBox(_rebuttalBox, pad, contentTop, rebuttalW, rebuttalPanelHeight);
            OfficialSkinPresets.ApplyBox(_rebuttal, 10, 4, rebuttalW - 20, rebuttalTextHeight);
            contentTop += rebuttalPanelHeight + 6f;
        }

        var gridTop = contentTop;
        OfficialSkinPresets.ApplyBox(_gridHost, MathF.Round((winW - 256) * 0.5f), gridTop, 256, 209);
        // Grid height 209 plus an 8 gap.
        var pageTop = gridTop + 209 + 8f;

        var pageTurnerW = _pageTurner.Size.X;
        var pageTurnerH = _pageTurner.Size.Y;
        OfficialSkinPresets.ApplyBox(_pageTurner, MathF.Round((winW - pageTurnerW) * 0.5f), pageTop,
            pageTurnerW, pageTurnerH);

        var countTop = pageTop + pageTurnerH + 4f;
        OfficialSkinPresets.ApplyBox(_count, pad, countTop, winW - pad * 2, 24);

        const float btnW = 80, btnH = 28, btnGap = 12;
        // Three buttons and two gaps take 3*80 + 2*12 = 264, so they start at (350-264)/2 = 43.
        var totalBtnW = btnW * 3 + btnGap * 2;
        var btnLeft = MathF.Round((winW - totalBtnW) * 0.5f);
        var btnTop = countTop + 24f + 8f;

        OfficialSkinPresets.ApplyBox(_reset, btnLeft, btnTop, btnW, btnH);
        OfficialSkinPresets.ApplyBox(_send, btnLeft + btnW + btnGap, btnTop, btnW, btnH);
        OfficialSkinPresets.ApplyBox(_close, btnLeft + (btnW + btnGap) * 2, btnTop, btnW, btnH);

        // The window ends 18 below the buttons. With no text, hint or rebuttal and a 26-tall page
        // turner: pageTop is 257, countTop is 287, btnTop is 319 and winH is 365.
        var winH = btnTop + btnH + 18;

        // Centered on the game area and stored so the shake can return to it.
        _baseWinPos = OfficialSkinPresets.Vec(
            MathF.Round((UIManager.GAME_W - winW) * 0.5f),
            MathF.Round((UIManager.GAME_H - winH) * 0.5f));
        _win.Position = _baseWinPos;

        // 关闭按钮与标题按新窗口高度重建。
        OfficialModalHelper.BuildWindowChrome(_win, winW, winH, _panel.Title, () => Send(close: true), out _title);
    }

    /// <summary>
    /// Recomputes everything from _panel, _selections, _page and _pending, and every state change
    /// calls it. Content is set before LayoutWindow so the labels' sizes reflect the new text.
    /// </summary>
    private void Refresh()
    {
        // Clamped again because a replaced panel can have fewer pages.
        _page = Math.Clamp(_page, 0, PageCount - 1);
        var selected = SelectedCount;
        var required = RequiredSelectionCount;

        _text.SetContent(_panel.Text ?? "");
        if (IsPresentMode || !string.IsNullOrWhiteSpace(_panel.PresentHint))
        {
            var modeNote = IsPresentMode
                ? "【仅出示 · 零消耗】选中证物呈递核验，绝不扣除背包物品。"
                : string.Empty;
            var guide = string.IsNullOrWhiteSpace(_panel.PresentHint) ? string.Empty : _panel.PresentHint;
            // Joins the mode note and the hint with a newline when both exist; otherwise shows
            // whichever one is present.
            var combined = string.IsNullOrEmpty(modeNote) ? guide
                : string.IsNullOrEmpty(guide) ? modeNote : modeNote + "\n" + guide;
            _presentHint.SetContent(combined);
        }
        else
        {
            _presentHint.SetContent("");
        }
        _rebuttal.SetContent(string.IsNullOrWhiteSpace(_rebuttalText) ? "" : "【当场驳回】" + _rebuttalText);
        LayoutWindow();
        _title.SetContent(_panel.Title ?? "");
        _count.SetContent(IsPresentMode
            ? string.Format(Tr("仅出示·零消耗 · 已选 {0}/{1} 件"), selected, required)
            : string.Format(Tr("已选 {0}/{1} 件"), selected, required));
        _pageTurner.SetPage(_page + 1, PageCount, emitSignal: false);
        // The chrome's close control is looked up by name each time because LayoutWindow rebuilds
        // the chrome.
        var closeButton = _win.GetNodeOrNull<OfficialButton>("CloseBtn");
        if (closeButton is not null)
        {
            // Closing is disabled while pending or when the policy is reject, the same condition
            // Send checks.
            closeButton.IsDisabled = _pending || _panel.ClosePolicy == "reject";
        }
        _reset.IsDisabled = _pending || selected == 0;
        _send.CaptionText = IsPresentMode ? Tr("出 示") : Tr("提 交");
        // Submit is enabled only when the total equals the required count exactly.
        _send.IsDisabled = _pending || selected != required;
        _close.IsDisabled = _pending || _panel.ClosePolicy == "reject";

        var hasExpectedItemConstraint = HasExpectedItemConstraint();

        for (var i = 0; i < _cells.Length; i++)
        {
            // Item for this cell on the current page; past the end of the list the cell is painted
            // empty.
            var itemIndex = _page * PageSize + i;
            ItemCellInfo info;
            var targetGuideActive = false;
            var disabled = false;
            if (itemIndex < _panel.Items.Count)
            {
                var item = _panel.Items[itemIndex];
                _selections.TryGetValue(item.Uid, out var selectedCount);
                var matchesTarget = IsTargetGuideItem(item);
                // With an expected-item constraint, non-matching items are greyed out, and
                // OnItemInput refuses them the same way.
                disabled = _pending || (hasExpectedItemConstraint && !matchesTarget);
                var itemName = ItemInstanceTooltip.NameOf(item);
                var desc = "";
                // 任务物品识别：物品表命中时取描述与 IsQuestItem 标记。
                var isQuest = false;
                var gameData = GameData.Instance;
                // Looks up item data by id first and then by name, for the description and the
                // quest flag.
                if (gameData is not null
                    && (gameData.TryGetItemById(item.ItemId, out var questItem)
                        || gameData.TryGetItem(itemName, out questItem)))
                {
                    desc = questItem.Desc ?? "";
                    isQuest = questItem.IsQuestItem;
                }
                // The shown stack is what remains after picks: 5 owned with 2 picked shows 3, and
                // 1 left shows no number.
                var available = item.ItemCount - selectedCount;
                info = new ItemCellInfo(true, itemName, desc,
                    StackText: available > 1 ? available.ToString() : null,
                    QualityText: null,
                    Page: item.PageIndex,
                    Slot: item.SlotIndex,
                    Disabled: disabled,
                    Selection: selectedCount > 0 ? 1 : 0,
                    TooltipSource: ItemInstanceTooltip.Source.Bag,
                    TypeText: selectedCount > 0 ? string.Format(Tr("已选 {0} 件"), selectedCount) : "",
                    TooltipInstance: item.InstanceData,
                    DisplayName: ItemInstanceTooltip.ShownNameOf(item),
                    Locked: item.Locked,
                    Uid: item.Uid,
                    IsQuestItem: isQuest,
                    ItemId: item.ItemId);
                // The guide plays on matching items that still have unpicked units while the total
                // is short of the requirement.
                targetGuideActive = !_pending && selected < required
                    && selectedCount < item.ItemCount && matchesTarget;
            }
            else
            {
                // An empty cell keeps its position through the current page and cell index.
                info = new ItemCellInfo(false, "", "", null, null, null, null,
                    Page: _page, Slot: i, false, 0, false, ItemInstanceTooltip.Source.None, "", null);
            }
            ItemCellRenderer.PaintOfficialSlot(_cells[i], info, true);
            _cells[i].SetDisabledState(disabled);
            UpdateSlotGuideFx(i, targetGuideActive);
            // Re-sends hover for a focused, enabled, filled cell so its hover handling follows the
            // repaint.
            if (_cells[i].HasFocus() && !disabled && itemIndex < _panel.Items.Count)
            {
                _cells[i].EmitSignal(Control.SignalName.MouseEntered);
            }
        }
    }

    /// <summary>
    /// True when the schema names an item id above zero or the give panel lists expected ids.
    /// </summary>
    private bool HasExpectedItemConstraint()
    {
        var schemaItemId = _panel.InputSchema?.ItemId ?? 0;
        if (schemaItemId > 0)
        {
            return true;
        }
        var expectedIds = _panel.GivePanel?.ExpectedItemIds;
        return expectedIds is { Count: > 0 };
    }

    /// <summary>
    /// Checks the schema id first, then the expected list. With neither, every item is a target
    /// except in present mode, where none is.
    /// </summary>
    private bool IsTargetGuideItem(InventorySlotDto item)
    {
        var schemaItemId = _panel.InputSchema?.ItemId ?? 0;
        if (schemaItemId > 0)
        {
            return item.ItemId == schemaItemId;
        }

        var expectedIds = _panel.GivePanel?.ExpectedItemIds;
        if (expectedIds is { Count: > 0 })
        {
            return expectedIds.Contains(item.ItemId);
        }

        return !IsPresentMode;
    }

    /// <summary>
    /// Sets both the player size and all four offsets to the 74x82 box at (-12,-16), so the effect
    /// sits 12 left and 16 above the cell's corner.
    /// </summary>
    private static void LockGuideFxGeometry(OfficialFramePlayer fx)
    {
        fx.PlayerSize = OfficialSkinPresets.Vec(GuideFxW, GuideFxH);
        OfficialSkinPresets.ApplyBox(fx, GuideFxX, GuideFxY, GuideFxW, GuideFxH);
        fx.OffsetLeft = GuideFxX;
        fx.OffsetTop = GuideFxY;
        fx.OffsetRight = GuideFxX + GuideFxW;
        fx.OffsetBottom = GuideFxY + GuideFxH;
    }

    private void UpdateSlotGuideFx(int slotIndex, bool active)
    {
        // Skips an out-of-range index or a freed effect node.
        if (_slotGuideFx is null || slotIndex < 0 || slotIndex >= _slotGuideFx.Length)
        {
            return;
        }
        var guideFx = _slotGuideFx[slotIndex];
        if (!GodotObject.IsInstanceValid(guideFx))
        {
            return;
        }
        if (active)
        {
            LockGuideFxGeometry(guideFx);
            guideFx.Visible = true;
            // Starts the loop only when it is stopped or showing another animation, so repeated
            // Refresh calls don't restart it.
            if (!guideFx.IsPlaying
                || !string.Equals(guideFx.AnimSpec, GuideFxAnim, StringComparison.Ordinal))
            {
                guideFx.PlayLoop(GuideFxAnim);
            }
            LockGuideFxGeometry(guideFx);
            return;
        }
        guideFx.Stop();
        guideFx.Visible = false;
    }

    /// <summary>
    /// Adds one unit of the clicked item per left press or accept action; only Reselect removes
    /// picks.
    /// </summary>
    private void OnItemInput(InputEvent input, int index)
    {
        if (!_open || _pending)
        {
            return;
        }
        var isMouseSelect = input is InputEventMouseButton mouseEvent && mouseEvent.Pressed && mouseEvent.ButtonIndex == MouseButton.Left;
        if (!isMouseSelect && !input.IsActionPressed("ui_accept"))
        {
            return;
        }
        // The event is consumed before the range checks, so a click on an empty cell is swallowed
        // too.
        _cells[index].AcceptEvent();
        var itemIndex = _page * PageSize + index;
        if (itemIndex >= _panel.Items.Count)
        {
            return;
        }
        var item = _panel.Items[itemIndex];
        if (HasExpectedItemConstraint() && !IsTargetGuideItem(item))
        {
            return;
        }
        _selections.TryGetValue(item.Uid, out var count);
        // Stops at this Uid's stack size and at the total requirement; with 2 required and 2
        // picked, further clicks do nothing.
        if (count == item.ItemCount || SelectedCount == RequiredSelectionCount)
        {
            return;
        }
        _selections[item.Uid] = count + 1;
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/ui_click");
        // Keeps keyboard focus on the clicked cell.
        _cells[index].GrabFocus();
        Refresh();
        GameLog.D($"[ContentItemSubmit] select session={_panel.BusinessSessionRef} uid={item.Uid} count={count + 1} total={SelectedCount}");
    }

    /// <summary>
    /// close=true sends a close request with an empty selection list; close=false sends all picks
    /// and needs the exact required total.
    /// </summary>
    private void Send(bool close)
    {
        // Closing is refused outright under the reject policy, including from the cancel action or
        // a right-click.
        if (!_open || _pending || (close && _panel.ClosePolicy == "reject"))
        {
            return;
        }
        if (!close && SelectedCount != RequiredSelectionCount)
        {
            return;
        }
        SfxManager.Instance?.PlayOfficialEvent(close ? "ui/ui/ui_click" : "ui/ui/ui_button_click");
        var request = new ContentPanelSubmitDto
        {
            RunId = _panel.RunId,
            BusinessSessionRef = _panel.BusinessSessionRef,
            Close = close,
            Selections = close
                ? new List<ContentItemSelectionDto>()
                : _selections.Select(x => new ContentItemSelectionDto { Uid = x.Key, Count = x.Value }).ToList()
        };
        // Set before Refresh so every button and cell repaints disabled while waiting.
        _pending = true;
        Refresh();
        GameLog.I($"[ContentItemSubmit] request session={request.BusinessSessionRef} close={close} selections={string.Join(",", request.Selections.Select(x => $"{x.Uid}x{x.Count}"))}");
        UiAsync.Guard(null, async () =>
        {
            try
            {
                var response = await _submit(request);
                // A null reply while still open is raised as an exception for UiAsync.Guard; the
                // finally block still clears _pending.
                if (response is null)
                {
                    // 节点已被别处关闭时忽略；否则必须给玩家可操作反馈。
                    if (GodotObject.IsInstanceValid(this) && _open)
                    {
                        throw new InvalidOperationException("物品提交未收到服务端回包");
                    }
                    return;
                }
                GameLog.I($"[ContentItemSubmit] response session={request.BusinessSessionRef} ok={response.Ok} duplicate={response.Duplicate} status={response.Status} match={response.MatchResult} matched={response.Matched} error={response.Error}");
                // A submit counts as failed when MatchResult is mismatch in any letter case or
                // Matched is false; a close request never fails this way.
                var matchFailed = !close && (string.Equals(response.MatchResult, "mismatch", StringComparison.OrdinalIgnoreCase)
                    || response.Matched == false);
                if (response.Ok && !matchFailed)
                {
                    if (!close)
                    {
                        if (IsPresentMode)
                        {
                            SfxManager.Instance?.PlayOfficialEvent("ui/ui/right_numbers");
                            ToastManager.Instance?.ShowToast(_panel.Title,
                                OfficialSkinPresets.WrapColor(0xFFD966, "【亮证成立】证物吻合，当场压制对峙！", "#D"),
                                3.5f, 0.4f, false);
                        }
                        else
                        {
                            SfxManager.Instance?.PlayOfficialEvent("ui_new/ui_new/ui_interface_item_give");
                        }
                    }
                    // Dismisses only if the node is still valid and open, since the reply may
                    // arrive after something else closed it.
                    if (GodotObject.IsInstanceValid(this) && _open)
                    {
                        Dismiss();
                    }
                    return;
                }
                if (!GodotObject.IsInstanceValid(this) || !_open)
                {
                    return;
                }
                // The server may send a fresh panel; later Refresh calls read its items, texts and
                // policy.
                if (response.Panel is not null)
                {
                    _panel = response.Panel;
                }
                _selections.Clear();
                // Fallback order is the reply's rebuttal, then the panel's rebuttal (of the
                // possibly replaced panel), then the reply error, then a default line.
                var rebuttal = response.RebuttalText ?? _panel.RebuttalText
                    ?? response.Error ?? "呈递之物并非此案要证，请另择一物。";
                // A plain refusal without a reply rebuttal shows only the error, or nothing; a
                // mismatch or an explicit rebuttal uses the fallback chain.
                _rebuttalText = !matchFailed && string.IsNullOrWhiteSpace(response.RebuttalText)
                    ? response.Error ?? ""
                    : rebuttal;
                // The shake and the error sound play for any mismatch and for any other refusal
                // that leaves rebuttal text.
                if (matchFailed || !string.IsNullOrWhiteSpace(_rebuttalText)) TriggerRebuttalFeedback();
                // Errors that are not mismatches also go to the general feedback channel.
                if (!matchFailed && !string.IsNullOrWhiteSpace(response.Error))
                    Feedback.Emit(FeedbackEvent.Fail, _panel.Title, response.Error);
            }
            finally
            {
                // Cleared in finally so the window unlocks after success, refusal or an exception.
                _pending = false;
                if (GodotObject.IsInstanceValid(this) && _open)
                {
                    Refresh();
                }
            }
        }, Tr("物品提交"));
    }

    /// <summary>
    /// Kills any running shake and snaps back to _baseWinPos before starting, so shakes never build
    /// up an offset. The sequence is -6, +6, -3 and back, 0.17 s in total.
    /// </summary>
    private void TriggerRebuttalFeedback()
    {
        SfxManager.Instance?.PlayOfficialEvent("ui/ui/error_numbers");
        if (GodotObject.IsInstanceValid(_win))
        {
            _shakeTween?.Kill();
            _win.Position = _baseWinPos;
            _shakeTween = _win.CreateTween();
            var shakeOffset = 6f;
            _shakeTween.TweenProperty(_win, "position", _baseWinPos + new Vector2(-shakeOffset, 0), 0.045f);
            _shakeTween.TweenProperty(_win, "position", _baseWinPos + new Vector2(shakeOffset, 0), 0.045f);
            _shakeTween.TweenProperty(_win, "position", _baseWinPos + new Vector2(-shakeOffset * 0.5f, 0), 0.04f);
            _shakeTween.TweenProperty(_win, "position", _baseWinPos, 0.04f);
        }
    }

    /// <summary>
    /// The cancel action closes through Send, so the reject policy and the pending state still
    /// block it; while open, the event is marked handled either way.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        base._Input(input);
        // 取消按键直接按关闭提交处理。
        if (_open && input.IsActionPressed("ui_cancel"))
        {
            Send(close: true);
            GetViewport().SetInputAsHandled();
        }
    }

    public void Dismiss()
    {
        // A second call returns at once.
        if (!_open)
        {
            return;
        }
        _open = false;
        _shakeTween?.Kill();
        _shakeTween = null;
        if (_slotGuideFx is not null)
        {
            for (var i = 0; i < _slotGuideFx.Length; i++)
            {
                // Stops every guide animation before the node is freed.
                UpdateSlotGuideFx(i, false);
            }
        }
        if (GodotObject.IsInstanceValid(_overlay))
        {
            _overlay.Visible = false;
        }
        TooltipManager.Instance?.HideTooltip();
        QueueFree();
        GameLog.D($"[ContentItemSubmit] dismiss session={_panel.BusinessSessionRef}");
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Marks the window closed when it leaves the tree, so pending async callbacks skip Refresh
        // and Dismiss.
        _open = false;
    }
}
