/*
 * Runs a chat-bubble skin picker page: it binds existing controls under a page root, builds a
 * preview stage, shows a paged and searchable grid of catalogue entries, and saves the chosen skin
 * and hue into the character's wardrobe JSON. Initialize must run first to find nodes and wire
 * events; Activate then loads the saved choice for a character and renders. All visible state
 * comes from _filtered, _page and _selectedChoice: RenderGrid maps the current page of _filtered
 * into the slots and records them in _slotEntries, while RenderSelectionOnly refreshes highlights,
 * the name box, the palette button and the stage. Saving patches the JSON through the character
 * service, re-reads the stored result and pushes it to matching party entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Net;

/// <summary>
/// 冒泡框页签（官服 3717.tp 布局，本地 TP 皮肤实装 + 预览 UI）。
/// 保存后写入 officialWardrobeJson.bubbleEid / bubbleHue 并刷新对应角色队伍实体。
/// </summary>
public sealed partial class BubbleFrameSubpageController : Node
{
    /// <summary>
    /// Slots per page; the grid children are looked up as Item0 up to Item19, and the page count is
    /// derived from this value.
    /// </summary>
    private const int GridSlots = 20;
    /// <summary>
    /// Serves both as the preview text wrap width and as the save button's minimum width.
    /// </summary>
    private const float StageTextWrapLimit = 100f;
    /// <summary>
    /// Sample text drawn inside the preview bubble; it is set again on every refresh before the
    /// text is measured.
    /// </summary>
    private const string StageSampleText = "梦幻西游，有你有我！#98";
    /// <summary>
    /// Shown in the read-only name box when the choice is default or its eid is not found in the
    /// catalogue.
    /// </summary>
    private const string DefaultBubbleName = "默认冒泡框";

    /// <summary>
    /// Hue steps walked by the palette button; a hue not in this list restarts the cycle at 0.
    /// </summary>
    private static readonly int[] HueCycle = { 0, 60, 120, 180, 240, 300 };

    /// <summary>
    /// Matches a whole line that contains any of the three keywords, together with its trailing
    /// newline, so BuildTooltipBody can drop that line from descriptions.
    /// </summary>
    private static readonly Regex PriceLineRegex = new(
        @"([^\n]*(?:仙玉|价格|售价)[^\n]*\n?)",
        RegexOptions.Compiled);

    /// <summary>
    /// All node lookups are relative to this root, and the controller attaches itself to it as a
    /// child.
    /// </summary>
    private readonly Control _pageRoot;

    private OfficialButton? _btnResetDefault;
    private OfficialButton? _btnPalette;
    private OfficialButton? _btnChangeScene;

    private OfficialInput? _pageInput;
    private OfficialRichText? _pageTotalLabel;
    private OfficialButton? _btnJump;
    private OfficialButton? _btnPrev;
    private OfficialButton? _btnNext;

    private OfficialInput? _nameInput;
    private OfficialButton? _btnSave;

    private Control? _stageHost;
    private TextureRect? _stageBgRect;
    private Node2D? _stageBubbleRoot;
    private OfficialDefaultChatBubbleBg? _stageDefaultBg;
    private OfficialBubbleFrameView? _stageBubbleView;
    private RichTextDisplay? _stagePreviewText;

    /// <summary>
    /// Parallel to _slotEntries by cell index; a null here means the scene had no node with that
    /// name, and the cell is skipped everywhere.
    /// </summary>
    private readonly OfficialItemSlot?[] _gridSlots = new OfficialItemSlot?[GridSlots];
    /// <summary>
    /// Entry shown in each cell of the current page, or null for an empty cell; click and hover
    /// handlers read it, so RenderGrid must rewrite it whenever the page or filter changes.
    /// </summary>
    private readonly OfficialBubbleFrameCatalog.Entry?[] _slotEntries = new OfficialBubbleFrameCatalog.Entry?[GridSlots];
    /// <summary>
    /// Current search result in catalogue order; it starts as the full catalogue.
    /// </summary>
    private readonly List<OfficialBubbleFrameCatalog.Entry> _filtered = new();

    /// <summary>
    /// Zero means no specific character, and lookups fall back to the first stored character.
    /// </summary>
    private long _characterId;
    /// <summary>
    /// Zero-based page; the prev and next buttons may push it out of range, and RenderGrid clamps
    /// it back.
    /// </summary>
    private int _page;
    private string _searchText = "";
    private int _stageBgIdx;
    /// <summary>
    /// Re-entrancy guard so only one save runs at a time.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Pending choice; it only reaches the server when Save is pressed.
    /// </summary>
    private OfficialBubbleFrameSelection.Choice _selectedChoice = OfficialBubbleFrameSelection.Empty;

    public BubbleFrameSubpageController(Control pageRoot)
    {
        _pageRoot = pageRoot ?? throw new ArgumentNullException(nameof(pageRoot));
        Name = nameof(BubbleFrameSubpageController);
        // Starting with the full catalogue matches the empty _searchText, so SetSearchFilter("")
        // returns early without changing anything.
        _filtered.AddRange(OfficialBubbleFrameCatalog.All);
    }

    public void Initialize()
    {
        // Attaches only when no child with this name exists, so the controller is never added to
        // the root twice.
        if (_pageRoot.GetNodeOrNull<Node>((string)Name) == null)
            _pageRoot.AddChild(this);

        // BindPagerControls must run before BindBottomActionControls, because the name input
        // copies the page input's frame styling when _pageInput was found.
        BindHeaderControls();
        BindPreviewStage();
        BindCatalogueGrid();
        BindPagerControls();
        BindBottomActionControls();
        RenderAll();
    }

    public void Activate(long characterId)
    {
        // A non-positive id falls back to the first stored character's id, or to 0 when the store
        // is missing or empty.
        _characterId = characterId > 0
            ? characterId
            : ClientStore.Instance?.Characters.FirstOrDefault()?.Id ?? 0;

        var character = ResolveTargetCharacter();
        // Replaces any unsaved pick with what is stored in the character's wardrobe JSON.
        _selectedChoice = OfficialBubbleFrameSelection.ParseFromWardrobeJson(character?.OfficialWardrobeJson);

        if (!_selectedChoice.IsDefault)
        {
            // 确保当前选中框可见：在筛选后的 _filtered 中定位其页码
            int idx = _filtered.FindIndex(e => e.Eid == _selectedChoice.Eid);
            // For example, index 45 gives page 2, which shows filtered entries 40 to 59; if the
            // saved eid is filtered out, the page is left unchanged.
            if (idx >= 0)
                _page = idx / GridSlots;
        }

        RenderAll();
        // Deferred so the stage host has its laid-out size before the bubble is centred; the
        // method name string must match the method.
        CallDeferred(nameof(RefreshStageGeometryDeferred));
    }

    public void SetSearchFilter(string query)
    {
        // A null query is treated as empty, which restores the full catalogue.
        string q = (query ?? string.Empty).Trim();
        // An unchanged query returns early and keeps the current page.
        if (string.Equals(_searchText, q, StringComparison.Ordinal))
            return;

        _searchText = q;
        _filtered.Clear();
        if (string.IsNullOrEmpty(q))
        {
            _filtered.AddRange(OfficialBubbleFrameCatalog.All);
        }
        else
        {
            foreach (var e in OfficialBubbleFrameCatalog.All)
            {
                // The name and description match case-insensitively, and the eid matches on its
                // decimal text, so "37" matches eid 3717.
                if (e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || e.Eid.ToString().Contains(q, StringComparison.Ordinal)
                    || (!string.IsNullOrEmpty(e.Description) && e.Description.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    _filtered.Add(e);
            }
        }

        // A new filter always restarts at the first page; the selection itself is kept, and
        // RenderGrid re-flags it if it is still visible.
        _page = 0;
        RenderGrid();
    }

    /// <summary>
    /// Only hides the slot tooltip; the stage preview is left as it is.
    /// </summary>
    public void StopPreview()
    {
        TooltipManager.Instance?.HideTooltip();
    }

    private void BindHeaderControls()
    {
        _btnResetDefault = _pageRoot.GetNodeOrNull<OfficialButton>("PanelTabs/ButtonOpen");
        if (_btnResetDefault != null)
        {
            _btnResetDefault.CaptionText = "恢复默认";
            OfficialMallPanel.ApplyLightButtonColors(_btnResetDefault);
            OfficialMallPanel.BindHoverTip(_btnResetDefault, () =>
                ("恢复默认", "切回官服默认黑底无边框对话气泡（点击保存后生效）"));
            // Changes only the pending choice; the default bubble is stored only after Save.
            _btnResetDefault.Activated += () =>
            {
                _selectedChoice = OfficialBubbleFrameSelection.Empty;
                RenderAll();
            };
        }
    }

    private void BindPreviewStage()
    {
        _btnPalette = _pageRoot.GetNodeOrNull<OfficialButton>("PanelBody/PanelPreview/CardInset/CardContent/PanelToolbar/ButtonPreview");
        if (_btnPalette != null)
        {
            OfficialMallPanel.BindHoverTip(_btnPalette, () =>
                ("调色预览", "点击循环预览当前冒泡框支持的不同染色效果"));
            _btnPalette.Activated += CycleSelectedHue;
        }

        _btnChangeScene = _pageRoot.GetNodeOrNull<OfficialButton>("PanelBody/PanelPreview/CardInset/CardContent/PanelToolbar/ButtonChangeScene");
        if (_btnChangeScene != null)
        {
            _btnChangeScene.CaptionText = "切换场景";
            OfficialMallPanel.ApplyLightButtonColors(_btnChangeScene);
            OfficialMallPanel.BindHoverTip(_btnChangeScene, () =>
                ("切换场景", "点击循环切换预览舞台背景场景"));
            _btnChangeScene.Activated += CycleStageBackground;
        }

        _stageHost = _pageRoot.GetNodeOrNull<Control>("PanelBody/PanelPreview/CardInset/CardContent/PanelStage");
        if (_stageHost == null)
            return;

        // Keeps the bubble root centred whenever the host's size changes.
        _stageHost.Resized += CenterStageBubble;

        // Full anchors stretch the background over the host, and ignoring the mouse lets input
        // pass through to the controls behind it.
        _stageBgRect = new TextureRect
        {
            Name = "StageBackground",
            AnchorLeft = 0f,
            AnchorTop = 0f,
            AnchorRight = 1f,
            AnchorBottom = 1f,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = OfficialBubbleFrameView.LoadStageBackgroundTexture(_stageBgIdx),
        };
        // Added first so it draws behind the bubble root.
        _stageHost.AddChild(_stageBgRect);

        // Its origin is moved to the host's centre, so the children below are positioned relative
        // to that centre.
        _stageBubbleRoot = new Node2D { Name = "StageBubbleRoot" };
        _stageHost.AddChild(_stageBubbleRoot);

        // Z order is default background 0, skin 1 and text 5, so the text always draws above
        // whichever background is shown.
        _stageDefaultBg = new OfficialDefaultChatBubbleBg
        {
            Name = "DefaultBubbleBg",
            ZIndex = 0,
        };
        _stageBubbleRoot.AddChild(_stageDefaultBg);

        _stageBubbleView = new OfficialBubbleFrameView
        {
            Name = "BubbleSkinView",
            ZIndex = 1,
        };
        _stageBubbleRoot.AddChild(_stageBubbleView);

        _stagePreviewText = new RichTextDisplay
        {
            Name = "StageSampleText",
            ZIndex = 5,
        };
        _stagePreviewText.SetFont(OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf"));
        _stagePreviewText.SetFontSize(16);
        _stagePreviewText.SetDefaultColor(ClassicColorRules.WHITE);
        _stagePreviewText.SetOutline(ClassicColorRules.BLACK, 1);
        _stagePreviewText.SetShadow(ClassicColorRules.BLACK, new Vector2I(1, 1));
        _stagePreviewText.SetInteractive(false);
        _stagePreviewText.SetWidth(StageTextWrapLimit);
        _stagePreviewText.SetText(StageSampleText);
        _stageBubbleRoot.AddChild(_stagePreviewText);

        // Centres at once, using the fallback size if the host is not laid out yet.
        CenterStageBubble();
    }

    private void BindCatalogueGrid()
    {
        var grid = _pageRoot.GetNodeOrNull<Control>("PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelGrid");
        if (grid == null)
            return;

        // A single frame array pair is shared by every slot.
        string[] normalFramePaths =
            new[] { "res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320" };
        string[] selectedFramePaths =
            new[] { "res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432" };

        for (int i = 0; i < GridSlots; i++)
        {
            // Each lambda captures its own copy of the cell index instead of the shared loop
            // variable.
            int cellIdx = i;
            var slot = grid.GetNodeOrNull<OfficialItemSlot>($"Item{i}");
            if (slot == null)
                continue;

            // Turning off the slot's own selection means its selected look is driven only by
            // SetSelectedState calls from this controller.
            slot.AllowSelect = false;
            slot.HoverFramePaths = normalFramePaths;
            slot.SelectedFramePaths = selectedFramePaths;
            // Clicking a filled cell picks that eid with hue 0, which drops any hue previewed
            // earlier; empty cells ignore clicks.
            slot.SlotClicked += () =>
            {
                var entry = _slotEntries[cellIdx];
                if (entry == null)
                    return;
                _selectedChoice = new OfficialBubbleFrameSelection.Choice(entry.Eid, 0);
                RenderSelectionOnly();
            };
            slot.SlotHovered += () => ShowSlotTooltip(cellIdx);
            slot.SlotHoverExited += () => TooltipManager.Instance?.HideTooltip();

            _gridSlots[i] = slot;
        }
    }

    private void BindPagerControls()
    {
        var pagerRow = _pageRoot.GetNodeOrNull<Control>("PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelPager");
        if (pagerRow == null)
            return;

        _pageInput = pagerRow.GetNodeOrNull<OfficialInput>("EditPage");
        if (_pageInput != null)
        {
            _pageInput.CustomMinimumSize = OfficialSkinPresets.Vec(46f, 23f);
            _pageInput.HorizonCenter = true;
            _pageInput.EdgeLen = 0;
            // Submitting the page box jumps just like the jump button does.
            _pageInput.Submitted += JumpToInputPage;
        }

        _pageTotalLabel = pagerRow.GetNodeOrNull<OfficialRichText>("RichLabelTotal");
        if (_pageTotalLabel != null)
        {
            _pageTotalLabel.CustomMinimumSize = OfficialSkinPresets.Vec(46f, 23f);
            _pageTotalLabel.SingleLine = true;
            _pageTotalLabel.BoundHeight = 23f;
            _pageTotalLabel.VerticalBoundAlign = 1;
            _pageTotalLabel.AlignMode = 0;
            _pageTotalLabel.DefaultColorRgb = 0xF5EED8;
            _pageTotalLabel.EdgeLen = 0;
        }

        _btnJump = pagerRow.GetNodeOrNull<OfficialButton>("ButtonJump");
        if (_btnJump != null)
        {
            _btnJump.CustomMinimumSize = OfficialSkinPresets.Vec(58f, 23f);
            OfficialMallPanel.ApplyLightButtonColors(_btnJump);
            _btnJump.Activated += () => JumpToInputPage(_pageInput?.SingleLineEditor?.Text ?? "");
        }

        _btnPrev = pagerRow.GetNodeOrNull<OfficialButton>("ButtonPrev");
        if (_btnPrev != null)
        {
            _btnPrev.CustomMinimumSize = OfficialSkinPresets.Vec(58f, 23f);
            OfficialMallPanel.ApplyLightButtonColors(_btnPrev);
            _btnPrev.Activated += () =>
            {
                // No bounds check here: RenderGrid clamps the page, and it also disables this
                // button on the first page.
                _page--;
                RenderGrid();
            };
        }

        _btnNext = pagerRow.GetNodeOrNull<OfficialButton>("ButtonNext");
        if (_btnNext != null)
        {
            _btnNext.CustomMinimumSize = OfficialSkinPresets.Vec(58f, 23f);
            OfficialMallPanel.ApplyLightButtonColors(_btnNext);
            _btnNext.Activated += () =>
            {
                _page++;
                RenderGrid();
            };
        }
    }

    private void BindBottomActionControls()
    {
        var actionRow = _pageRoot.GetNodeOrNull<Control>("PanelBody/PanelCatalogue/PanelGoodsBlock/CardInset/CardContent/PanelSaveActions");
        if (actionRow == null)
            return;

        // 单页布局:底部只保留保存按钮,其余按钮隐藏
        _btnSave = actionRow.GetNodeOrNull<OfficialButton>("ButtonSaveScheme");
        // Hides every Control child except the save button; this runs before the title and name
        // box are added, so those stay visible.
        foreach (var child in actionRow.GetChildren())
        {
            if (child is Control ctrl && ctrl != _btnSave)
                ctrl.Visible = false;
        }

        var nameTitle = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn",
            "LabelSelectedBubbleTitle");
        if (nameTitle != null)
        {
            nameTitle.ContentText = "商品名称";
            nameTitle.FontSize = 16;
            nameTitle.DefaultColorRgb = 0xF5EED8;
            nameTitle.EdgeLen = 0;
            nameTitle.SingleLine = true;
            nameTitle.BoundHeight = 24f;
            nameTitle.VerticalBoundAlign = 1;
            nameTitle.CustomMinimumSize = OfficialSkinPresets.Vec(70f, 24f);
            nameTitle.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            actionRow.AddChild(nameTitle);
            // Index 0 puts the title at the front of the row.
            actionRow.MoveChild(nameTitle, 0);
        }

        _nameInput = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn",
            "EditSelectedBubbleName");
        if (_nameInput != null)
        {
            // Reuses the page input's frame look so both inputs match; without it, only the text
            // colour is set.
            if (_pageInput != null)
            {
                _nameInput.BgFramePaths = _pageInput.BgFramePaths;
                _nameInput.BgStretchFlag = _pageInput.BgStretchFlag;
                _nameInput.BgPatchMargins = _pageInput.BgPatchMargins;
                _nameInput.TextColorRgb = _pageInput.TextColorRgb;
            }
            else
            {
                _nameInput.TextColorRgb = 0xF5EED8;
            }
            _nameInput.IsReadOnly = true;
            _nameInput.FontSize = 16;
            _nameInput.EdgeLen = 0;
            _nameInput.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _nameInput.CustomMinimumSize = OfficialSkinPresets.Vec(120f, 24f);
            actionRow.AddChild(_nameInput);
            // Index 1 places the box right after the title when the title was added; a row holding
            // only this box keeps it at 0.
            actionRow.MoveChild(_nameInput, actionRow.GetChildCount() > 1 ? 1 : 0);
        }

        if (_btnSave != null)
        {
            OfficialSkinPresets.StylePresetButton(
                _btnSave,
                "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084",
                OfficialSkinPresets.RedButtonPatch,
                false);
            _btnSave.CaptionText = "保存";
            _btnSave.CustomMinimumSize = OfficialSkinPresets.Vec(StageTextWrapLimit, 23f);
            // The returned task is discarded, and SaveBubbleGuardedAsync handles re-enabling the
            // button itself.
            _btnSave.Activated += () => SaveBubbleGuardedAsync();
        }
    }

    private void CycleStageBackground()
    {
        // Does nothing when there are no backgrounds or the stage was not built.
        int count = OfficialBubbleFrameAssets.StageBackgroundShas.Length;
        if (count == 0 || _stageBgRect == null)
            return;
        // Wraps around; with three backgrounds, index 2 goes back to 0.
        _stageBgIdx = (_stageBgIdx + 1) % count;
        _stageBgRect.Texture = OfficialBubbleFrameView.LoadStageBackgroundTexture(_stageBgIdx);
    }

    /// <summary>
    /// 预览染色：在冒泡框支持调色时循环 0/60/../300，实时换色。
    /// </summary>
    private void CycleSelectedHue()
    {
        // Same conditions that make the palette button visible in UpdateToolbarAndName: a
        // non-default choice, a known eid and AllowColor.
        if (_selectedChoice.IsDefault
            || !OfficialBubbleFrameCatalog.TryGet(_selectedChoice.Eid, out var entry)
            || !entry.AllowColor)
            return;

        int idx = Array.IndexOf(HueCycle, _selectedChoice.HueDegrees);
        // For example, 300 is at index 5, (5+1+6)%6 gives 0, so the next hue is 0; an unknown hue
        // gives IndexOf -1, which also leads to 0.
        int next = HueCycle[(idx + 1 + HueCycle.Length) % HueCycle.Length];
        _selectedChoice = new OfficialBubbleFrameSelection.Choice(_selectedChoice.Eid, next);
        // Only the skin's hue is updated here; the new hue stays in _selectedChoice and is stored
        // on save.
        _stageBubbleView?.UpdateHue(next);
    }

    private void JumpToInputPage(string rawText)
    {
        // Ceiling division with a minimum of one page: 41 entries give (41+19)/20 = 3 pages, and 0
        // entries still give 1.
        int totalPages = Math.Max(1, (_filtered.Count + GridSlots - 1) / GridSlots);
        if (int.TryParse((rawText ?? string.Empty).Trim(), out int n))
        {
            // The typed number is one-based and clamped; "9" with 3 pages gives clamp(8, 0, 2) =
            // 2, which shows page 3, and "0" or negatives go to the first page.
            _page = Math.Clamp(n - 1, 0, totalPages - 1);
            RenderGrid();
            return;
        }

        // Input that is not a number just puts the current page back into the box.
        _pageInput?.SetValue((_page + 1).ToString());
    }

    private void RenderAll()
    {
        // The grid renders first so that _slotEntries are current before the highlights read them.
        RenderGrid();
        RenderSelectionOnly();
    }

    private void RenderSelectionOnly()
    {
        UpdateSlotHighlights();
        UpdateToolbarAndName();
        RefreshStagePreview();
    }

    private void RenderGrid()
    {
        int totalPages = Math.Max(1, (_filtered.Count + GridSlots - 1) / GridSlots);
        // Clamping here also repairs any out-of-range value left by the prev and next buttons.
        _page = Math.Clamp(_page, 0, totalPages - 1);

        _btnPrev?.SetDisabledState(_page <= 0);
        _btnNext?.SetDisabledState(_page + 1 >= totalPages);
        _pageInput?.SetValue((_page + 1).ToString());
        _pageTotalLabel?.SetContent($"/{totalPages}");

        // Page 1 shows filtered entries 20 to 39; cells past the end get a null entry and no icon.
        int start = _page * GridSlots;
        for (int i = 0; i < GridSlots; i++)
        {
            var slot = _gridSlots[i];
            if (slot == null)
                continue;

            int entryIdx = start + i;
            var entry = entryIdx < _filtered.Count ? _filtered[entryIdx] : null;
            _slotEntries[i] = entry;

            var icon = entry != null ? OfficialBubbleFrameView.LoadSlotIcon50(entry.Eid) : null;
            slot.SetRuntimeTexture(icon, 4f);
            slot.SetDisabledState(false);
            // 选中高亮由 OfficialItemSlot 自身视觉接管，这里只设选中标志
            slot.SetSelectedState(entry != null
                && !_selectedChoice.IsDefault
                && entry.Eid == _selectedChoice.Eid);
        }
    }

    /// <summary>
    /// Updates only the selected flags from the cached page entries, without reloading any icons.
    /// </summary>
    private void UpdateSlotHighlights()
    {
        for (int i = 0; i < GridSlots; i++)
        {
            var slot = _gridSlots[i];
            if (slot == null)
                continue;
            var entry = _slotEntries[i];
            // 选中高亮由 OfficialItemSlot 自身视觉接管，这里只设选中标志
            slot.SetSelectedState(entry != null
                && !_selectedChoice.IsDefault
                && entry.Eid == _selectedChoice.Eid);
        }
    }

    private void UpdateToolbarAndName()
    {
        _nameInput?.SetValue(ResolveSelectedDisplayName());
        if (_btnPalette != null)
        {
            bool canPreviewHue = !_selectedChoice.IsDefault
                                 && OfficialBubbleFrameCatalog.TryGet(_selectedChoice.Eid, out var entry)
                                 && entry.AllowColor;
            // The palette button is hidden when the current choice cannot be recoloured.
            _btnPalette.Visible = canPreviewHue;
        }
    }

    private void RefreshStageGeometryDeferred()
    {
        // The deferred call may arrive after this node or the page root has been freed.
        if (!GodotObject.IsInstanceValid(this) || !GodotObject.IsInstanceValid(_pageRoot))
            return;
        CenterStageBubble();
        RefreshStagePreview();
    }

    private void CenterStageBubble()
    {
        if (_stageHost == null || _stageBubbleRoot == null)
            return;
        var size = _stageHost.Size;
        // Before layout the host may report a zero size, so a 322 by 322 fallback is used, which
        // puts the centre at (161, 161).
        if (size.X <= 1f || size.Y <= 1f)
            size = OfficialSkinPresets.Vec(322f, 322f);
        _stageBubbleRoot.Position = size * 0.5f;
    }

    private void RefreshStagePreview()
    {
        if (_stagePreviewText == null || _stageBubbleView == null || _stageDefaultBg == null)
            return;

        // Width and text are applied again so the content size read below is measured fresh.
        _stagePreviewText.SetWidth(StageTextWrapLimit);
        _stagePreviewText.SetText(StageSampleText);
        // Width is clamped to the range 1 to 100, and a height of 1 or less, as seen before
        // layout, falls back to 16.
        float textW = Mathf.Clamp(_stagePreviewText.ContentWidth, 1f, StageTextWrapLimit);
        float textH = _stagePreviewText.ContentHeight > 1f ? _stagePreviewText.ContentHeight : 16f;
        Vector2 textBoxOffset;

        // The skin is used only for a non-default choice whose Configure call succeeds; the offset
        // it returns is where the text centre goes, relative to the skin's position.
        if (!_selectedChoice.IsDefault
            && _stageBubbleView.Configure(
                _selectedChoice.Eid,
                _selectedChoice.HueDegrees,
                textH,
                out textBoxOffset))
        {
            _stageDefaultBg.Visible = false;
            _stageBubbleView.Visible = true;
            // Centres the skin body on the bubble root's origin.
            _stageBubbleView.Position = new Vector2(
                -_stageBubbleView.BodyWidth * 0.5f,
                -_stageBubbleView.BodyHeight * 0.5f);
            // Subtracting half the text size places the text's centre on the skin's offset point.
            _stagePreviewText.Position = _stageBubbleView.Position + textBoxOffset
                - new Vector2(textW * 0.5f, textH * 0.5f);
            return;
        }

        // Reached for the default choice or when Configure fails; in either case the stage falls
        // back to the plain bubble.
        _stageBubbleView.ClearSkin();
        _stageBubbleView.Visible = false;

        // The padding is 12 across, 6 per side, and 4 above plus 5 below; a 100 by 16 text gives a
        // 112 by 25 box with its corner at (-56, -12.5).
        float localW = textW + 12f;
        float localH = textH + 4f + 5f;
        _stageDefaultBg.Visible = true;
        _stageDefaultBg.SetBubbleRect(-localW * 0.5f, -localH * 0.5f, localW, localH);
        // The text sits 6 right and 4 down from the default background's node position, which
        // SetBubbleRect has just moved to the box's top-left corner: the left and top padding.
        _stagePreviewText.Position = _stageDefaultBg.Position + OfficialSkinPresets.Vec(6f, 4f);
    }

    private void ShowSlotTooltip(int cellIdx)
    {
        // Bounds-checked because the index comes from a captured cell number.
        var entry = cellIdx >= 0 && cellIdx < _slotEntries.Length ? _slotEntries[cellIdx] : null;
        var slot = cellIdx >= 0 && cellIdx < _gridSlots.Length ? _gridSlots[cellIdx] : null;
        if (entry == null || slot == null)
            return;

        // Prefers the large icon and uses the 50-size icon when that is missing.
        var icon = OfficialBubbleFrameView.LoadSlotIcon120(entry.Eid)
                   ?? OfficialBubbleFrameView.LoadSlotIcon50(entry.Eid);
        var content = new ItemTooltipFactory.TooltipContent
        {
            Title = entry.Name,
            Icon = icon,
            Body = BuildTooltipBody(entry),
        };
        // The tooltip is anchored to the hovered slot's global rectangle.
        TooltipManager.Instance?.Show(content, new Rect2(slot.GlobalPosition, slot.Size));
    }

    private static string BuildTooltipBody(OfficialBubbleFrameCatalog.Entry entry)
    {
        // Line endings are normalised first so the line-based regex also works on CRLF text.
        var raw = (entry.Description ?? string.Empty)
            .Replace("\r\n", "\n")
            .Trim();
        if (!string.IsNullOrEmpty(raw))
            raw = PriceLineRegex.Replace(raw, string.Empty).Trim();

        if (string.IsNullOrEmpty(raw))
        {
            // Text used when the description is empty or only held the removed lines.
            raw = entry.AllowColor
                ? "官服冒泡框皮肤（支持多色调色预览）"
                : "官服冒泡框皮肤";
        }

        // The hint is skipped when the entry cannot be recoloured or the text already contains
        // either keyword.
        if (!entry.AllowColor || raw.Contains("染色", StringComparison.Ordinal)
            || raw.Contains("调色", StringComparison.Ordinal))
            return raw;

        // Appends the recolour hint as a separate line, written in the same markup the rich text
        // display reads.
        return raw + "\n#G支持调色盘染色变体#n";
    }

    private string ResolveSelectedDisplayName()
    {
        if (!_selectedChoice.IsDefault
            && OfficialBubbleFrameCatalog.TryGet(_selectedChoice.Eid, out var entry))
            return entry.Name;
        return DefaultBubbleName;
    }

    private CharacterDto? ResolveTargetCharacter()
    {
        var chars = ClientStore.Instance?.Characters;
        if (chars == null || chars.Count == 0)
            return null;

        // Falls back to the first character when no id is set or the id is no longer in the store.
        var target = _characterId > 0
            ? chars.FirstOrDefault(c => c.Id == _characterId)
            : null;
        target ??= chars[0];

        return target;
    }

    private async System.Threading.Tasks.Task SaveBubbleGuardedAsync()
    {
        // Blocks a second save while one is running or while the button is disabled.
        if (_saving || _btnSave == null || _btnSave.IsDisabled)
            return;

        _saving = true;
        _btnSave.SetDisabledState(true);
        try
        {
            await SaveBubbleAsync();
        }
        finally
        {
            // The finally block clears the flag even if the save throws, and re-enables the button
            // only if both nodes survived the await.
            _saving = false;
            if (GodotObject.IsInstanceValid(this) && _btnSave != null && GodotObject.IsInstanceValid(_btnSave))
                _btnSave.SetDisabledState(false);
        }
    }

    private async System.Threading.Tasks.Task SaveBubbleAsync()
    {
        // The permission is checked only for a skin choice, so switching back to the default
        // always gets past this check.
        if (!_selectedChoice.IsDefault && !AccountPermissionClient.IsEnabled("chat_bubble_skin"))
        {
            ToastManager.Instance?.ShowToast(
                "冒泡框",
                AccountPermissionClient.BuildDenyHint("chat_bubble_skin"),
                2f, 0.4f, true);
            return;
        }

        var character = ResolveTargetCharacter();
        var characterService = ServiceLocator.Get<ICharacterService>();
        if (character == null || characterService == null)
        {
            ToastManager.Instance?.ShowToast("冒泡框", "当前角色未就绪，请进入游戏后再保存", 2f, 0.4f, true);
            return;
        }

        // An empty wardrobe string is replaced with an empty JSON object before patching.
        string json = string.IsNullOrEmpty(character.OfficialWardrobeJson)
            ? "{}"
            : character.OfficialWardrobeJson;
        string patched = OfficialBubbleFrameSelection.WriteIntoWardrobeJson(
            json,
            _selectedChoice.Eid,
            _selectedChoice.HueDegrees,
            true);

        bool saved = await characterService.SaveOfficialWardrobeAsync(character.Id, patched);
        // Stops here if the page was freed while the request was pending.
        if (!GodotObject.IsInstanceValid(this))
            return;

        if (!saved)
        {
            ToastManager.Instance?.ShowToast("冒泡框", "保存冒泡框失败，请稍后重试", 2f, 0.4f, true);
            return;
        }

        // Re-reads the stored character, falling back to the patched string, so _selectedChoice
        // reflects what was actually stored.
        var updated = ClientStore.Instance?.Characters.FirstOrDefault(c => c.Id == character.Id);
        string wardrobeJson = updated?.OfficialWardrobeJson ?? patched;
        _selectedChoice = OfficialBubbleFrameSelection.ParseFromWardrobeJson(wardrobeJson);
        SyncPartyEntityWardrobe(character.Id, updated?.Model ?? character.Model, wardrobeJson);

        string message = _selectedChoice.IsDefault
            ? "已恢复默认对话气泡"
            : $"已保存并装备：{ResolveSelectedDisplayName()}";
        ToastManager.Instance?.ShowToast("冒泡框", message, 2f, 0.4f, true);
        // Only the selection views are refreshed; the grid's page and icons are left as they are.
        RenderSelectionOnly();
    }

    /// <summary>
    /// Pairs characters and party entities by index and updates each entity whose index holds this
    /// character id, up to the shorter of the two counts.
    /// </summary>
    private static void SyncPartyEntityWardrobe(long characterId, string model, string wardrobeJson)
    {
        var chars = ClientStore.Instance?.Characters;
        var party = PartyManager.Instance;
        if (chars == null || party == null)
            return;

        int count = Math.Min(chars.Count, party.EntityCount);
        for (int i = 0; i < count; i++)
        {
            if (chars[i].Id == characterId)
                party.GetEntity(i)?.SetOfficialWardrobe(model, wardrobeJson);
        }
    }
}
