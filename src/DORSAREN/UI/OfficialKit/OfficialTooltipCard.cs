/*
 * Builds a tooltip card from markup strings and flags. The card has a nine-slice background, an
 * optional icon, a title, an optional subtitle, close button, divider and body, and a centred
 * action button. The exported setters and Configure store their values and, once _Ready has built
 * the children, call RefreshCard. RefreshCard stacks the sections downward with a running y, then
 * sizes the background and the control itself to the final height. ShowAtPosition refreshes first
 * so Size is current, then clamps the card inside the viewport or parent. The close button hides
 * the card and emits CardClosed, and the action button emits ActionTriggered.
 */
using System;
using Godot;
namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服 Tip 悬浮：<c>res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944</c>。
/// 折叠/关闭键：<c>…63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068</c>；分割线：<c>…fb0ad87427a2….tp…:0x000003D5:1204</c>；操作键：<c>…989a1f15d309….tp…:0x00000258:3228</c>。
/// </summary>
[GlobalClass]
public partial class OfficialTooltipCard : Control
{
    // ---- ExportBackers ----
    [Export]
    public string TitleMarkup
    {
        get => _titleMarkup;
        // Null becomes an empty string, and an unchanged value returns early to avoid a relayout.
        // Before _Ready the value is only stored, because the child nodes RefreshCard touches do
        // not exist yet; the other setters follow the same pattern.
        set { var newValue = value ?? ""; if (_titleMarkup == newValue) { return; } _titleMarkup = newValue; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public string SubtitleMarkup
    {
        get => _subtitleMarkup;
        set { var newValue = value ?? ""; if (_subtitleMarkup == newValue) { return; } _subtitleMarkup = newValue; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export(PropertyHint.MultilineText)]
    public string BodyMarkup
    {
        get => _bodyMarkup;
        set { var newValue = value ?? ""; if (_bodyMarkup == newValue) { return; } _bodyMarkup = newValue; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public string IconSpec
    {
        get => _iconSpec;
        set { var newValue = value ?? ""; if (_iconSpec == newValue) { return; } _iconSpec = newValue; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public string ActionButtonCaption
    {
        get => _actionButtonCaption;
        set { var newValue = value ?? ""; if (_actionButtonCaption == newValue) { return; } _actionButtonCaption = newValue; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public bool ShowCloseButton
    {
        get => _showCloseButton;
        set { if (_showCloseButton == value) { return; } _showCloseButton = value; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public bool ShowDivider
    {
        get => _showDivider;
        set { if (_showDivider == value) { return; } _showDivider = value; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    [Export]
    public float CardWidth
    {
        get => _cardWidth;
        // IsEqualApprox means that tiny float differences do not trigger a relayout.
        set { if (Mathf.IsEqualApprox(_cardWidth, value)) { return; } _cardWidth = value; if (_readyDone && !_inRefresh) { RefreshCard(); } }
    }

    // ---- Fields ----
    private string _titleMarkup = "";
    private string _subtitleMarkup = "";
    private string _bodyMarkup = "";
    private string _iconSpec = "";
    private string _actionButtonCaption = "";
    private bool _showCloseButton;
    private bool _showDivider;
    /// <summary>
    /// This is the requested width; RefreshCard raises anything below 96 to 96.
    /// </summary>
    private float _cardWidth = 276f;

    /// <summary>
    /// These stay null until EnsureChildren runs from _Ready, so any layout call before then must
    /// be blocked by _readyDone.
    /// </summary>
    private OfficialNineSlice _bgPanel = null!;
    private OfficialItemSlot _iconSlot = null!;
    private OfficialRichText _titleText = null!;
    private OfficialRichText _subtitleText = null!;
    private OfficialButton _closeBtn = null!;
    private OfficialNineSlice _divider = null!;
    private OfficialRichText _bodyText = null!;
    private OfficialButton _actionBtn = null!;

    /// <summary>
    /// _readyDone is set only after the children exist. _inRefresh blocks a setter or Configure
    /// from starting a nested RefreshCard while a layout is in progress.
    /// </summary>
    private bool _readyDone;
    private bool _inRefresh;

    // ---- Lifecycle ----
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 60;
        // Children must be created before _readyDone turns true, since the refresh that follows
        // dereferences every one of them.
        EnsureChildren();
        _readyDone = true;
        RefreshCard();
    }

    /// <summary>
    /// Fields are written directly instead of through the setters, so five changes cost one refresh
    /// rather than five. The close button, divider and width are left as they were.
    /// </summary>
    public void Configure(string titleMarkup, string subtitleMarkup, string bodyMarkup, string iconSpec = "", string actionCaption = "")
    {
        _titleMarkup = titleMarkup ?? "";
        _subtitleMarkup = subtitleMarkup ?? "";
        _bodyMarkup = bodyMarkup ?? "";
        _iconSpec = iconSpec ?? "";
        _actionButtonCaption = actionCaption ?? "";
        if (_readyDone && !_inRefresh) { RefreshCard(); }
    }

    public void ShowAtPosition(Vector2 screenPos, Vector2 viewportSize)
    {
        Visible = true;
        if (_readyDone) { RefreshCard(); }
        // A size component of 1 or less is treated as unknown, and the real viewport rectangle is
        // used instead.
        float vpW = viewportSize.X > 1f ? viewportSize.X : GetViewportRect().Size.X;
        float vpH = viewportSize.Y > 1f ? viewportSize.Y : GetViewportRect().Size.Y;
        float margin = 8f;
        float x = screenPos.X;
        float y = screenPos.Y;
        // For example, with vpW 800, card width 276 and x 600: 600 + 276 + 8 = 884 exceeds 800, so
        // x = max(8, 800 - 276 - 8) = 516. A card wider than the viewport is pinned at the margin
        // and overflows to the right.
        if (x + Size.X + margin > vpW) { x = Math.Max(margin, vpW - Size.X - margin); }
        if (x < margin) { x = margin; }
        if (y + Size.Y + margin > vpH) { y = Math.Max(margin, vpH - Size.Y - margin); }
        if (y < margin) { y = margin; }
        Position = OfficialSkinPresets.Vec(x, y);
        // MoveToFront raises the card above its siblings so it draws over them.
        MoveToFront();
    }

    public void ShowAtPosition(Vector2 screenPos)
    {
        Vector2 vpSize;
        // The parent's size is preferred only when the parent is a Control that has been laid out
        // on both axes; otherwise the viewport size is used.
        if (GetParent() is Control parent && parent.Size.X > 1f && parent.Size.Y > 1f) { vpSize = parent.Size; }
        else { vpSize = GetViewportRect().Size; }
        ShowAtPosition(screenPos, vpSize);
    }

    public void HideCard()
    {
        Visible = false;
        // CardClosed is emitted even if the card was already hidden.
        EmitSignal(SignalName.CardClosed);
    }

    // ---- Build ----
    private void EnsureChildren()
    {
        // Each child is obtained through OfficialSkinPresets by node name and scene path. The
        // names given here are the ones the layout code relies on.
        _bgPanel = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "CardBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _iconSlot = OfficialSkinPresets.EnsureKitChild<OfficialItemSlot>(this, "HeaderIcon", "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn");
        _titleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _subtitleText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "SubtitleText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _closeBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "CloseBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
        _divider = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "Divider", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _bodyText = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "BodyText", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _actionBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "ActionBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");

        // The close button reuses HideCard, so clicking it both hides the card and raises
        // CardClosed.
        _closeBtn.Activated += HideCard;
        _actionBtn.Activated += () => EmitSignal(SignalName.ActionTriggered);
    }

    public void RefreshCard()
    {
        // The guard makes calls before _Ready, or calls that re-enter during layout, return
        // without doing anything.
        if (!_readyDone || _inRefresh) { return; }
        _inRefresh = true;

        // The width never drops below 96. pad is the left and right inset, and y is the running
        // top offset that every section advances, ending as the total card height.
        float w = Math.Max(96f, _cardWidth);
        float pad = 14f;
        float y = 12f;
        float contentW;

        _closeBtn.Visible = _showCloseButton;
        // When the close button is shown, it reserves 24 pixels on the right so the title wraps
        // before reaching it.
        float rightReserve = 0f;
        if (_showCloseButton)
        {
            float btnSz = 18f;
            rightReserve = btnSz + 6f;
            _closeBtn.StretchFlag = 0;
            // The button sits at the top-right corner inside the padding; with w 276 its x is 276
            // - 14 - 18 = 244.
            OfficialSkinPresets.ApplyBox(_closeBtn, w - pad - btnSz, y, btnSz, btnSz);
            _closeBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/63ddf9904d43b07877ca85bdfcb7ff6692ca4b4410dd5cb3594b5e1ea35a1e3f.tp@官服原始_20261027_63:0x00001513:2068"));
        }

        // An icon spec that is only whitespace counts as no icon, which hides the slot.
        bool hasIcon = !string.IsNullOrWhiteSpace(_iconSpec);
        _iconSlot.Visible = hasIcon;
        float textLeft = pad;
        float headerH = 26f;
        if (hasIcon)
        {
            float iconLayoutSize = 54f;
            _iconSlot.AllowSelect = false;
            _iconSlot.MouseFilter = MouseFilterEnum.Ignore;
            _iconSlot.BkFramePaths = Array.Empty<string>();
            _iconSlot.HoverFramePaths = Array.Empty<string>();
            _iconSlot.SelectedFramePaths = Array.Empty<string>();
            _iconSlot.IconOffset = OfficialSkinPresets.Vec(0f, 0f);
            _iconSlot.IconSize = OfficialSkinPresets.Vec(iconLayoutSize, iconLayoutSize);
            _iconSlot.IconFramePaths = OfficialSkinPresets.Frames(_iconSpec);
            OfficialSkinPresets.ApplyBox(_iconSlot, pad, y, iconLayoutSize, iconLayoutSize);
            _iconSlot.RefreshVisual();
            // With an icon, the header text starts at 14 + 54 + 12 = 80, and the header is at
            // least as tall as the icon.
            textLeft = pad + iconLayoutSize + 12f;
            headerH = iconLayoutSize;
        }

        // For example, w 276 with an icon and a close button gives 276 - 80 - 14 - 24 = 158; the
        // title is never narrower than 48.
        float titleW = Math.Max(48f, w - textLeft - pad - rightReserve);
        _titleText.FontSize = 18;
        _titleText.SingleLine = false;
        _titleText.AlignMode = 0;
        _titleText.LineSpace = 2;
        _titleText.BoundHeight = 0f;
        _titleText.DefaultColorRgb = 0xFFD966;
        _titleText.EdgeColorRgb = 0x1A120B;
        _titleText.EdgeLen = 1;
        // The box is applied with a placeholder height before SetContent so the text wraps at
        // titleW. The measured height is then read back and the box applied again.
        OfficialSkinPresets.ApplyBox(_titleText, textLeft, y, titleW, 24f);
        _titleText.SetContent(_titleMarkup);
        // This uses the rendered content height when the Display reports more than 1. Otherwise it
        // falls back to the control's own height, with a floor of 24 either way.
        float titleH = _titleText.Display != null && _titleText.Display.ContentHeight > 1f ? Math.Max(24f, _titleText.Display.ContentHeight) : Math.Max(24f, _titleText.Size.Y);
        OfficialSkinPresets.ApplyBox(_titleText, textLeft, y, titleW, titleH);
        headerH = Math.Max(headerH, titleH);

        bool hasSub = !string.IsNullOrWhiteSpace(_subtitleMarkup);
        _subtitleText.Visible = hasSub;
        if (hasSub)
        {
            float subY = y + titleH + 3f;
            // The subtitle does not subtract rightReserve. It starts at least 27 pixels below the
            // header top, which is already past the 18-pixel close button.
            float subW = Math.Max(48f, w - textLeft - pad - 4f);
            _subtitleText.FontSize = 16;
            _subtitleText.SingleLine = false;
            _subtitleText.AlignMode = 0;
            _subtitleText.LineSpace = 2;
            _subtitleText.BoundHeight = 0f;
            _subtitleText.DefaultColorRgb = 0xF5EED8;
            _subtitleText.EdgeColorRgb = 0x1A120B;
            _subtitleText.EdgeLen = 1;
            OfficialSkinPresets.ApplyBox(_subtitleText, textLeft, subY, subW, 22f);
            _subtitleText.SetContent(_subtitleMarkup);
            float subH = _subtitleText.Display != null && _subtitleText.Display.ContentHeight > 1f ? Math.Max(22f, _subtitleText.Display.ContentHeight) : Math.Max(22f, _subtitleText.Size.Y);
            OfficialSkinPresets.ApplyBox(_subtitleText, textLeft, subY, subW, subH);
            // The header height becomes whichever is taller: the icon, or the title plus the gap
            // plus the subtitle.
            headerH = Math.Max(headerH, titleH + 3f + subH);
        }

        // There is an 8-pixel gap between the header and whatever comes next.
        y += headerH + 8f;

        _divider.Visible = _showDivider;
        if (_showDivider)
        {
            _divider.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
            _divider.StretchFlag = 3;
            _divider.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            // The divider spans the full width between the paddings, is 2 pixels tall, and is
            // followed by another 8-pixel gap.
            OfficialSkinPresets.ApplyBox(_divider, pad, y, w - pad * 2f, 2f);
            _divider.RefreshVisual();
            y += 8f;
        }

        bool hasBody = !string.IsNullOrWhiteSpace(_bodyMarkup);
        _bodyText.Visible = hasBody;
        if (hasBody)
        {
            contentW = w - pad * 2f;
            _bodyText.FontSize = 16;
            _bodyText.SingleLine = false;
            _bodyText.AlignMode = 0;
            _bodyText.LineSpace = 3;
            _bodyText.BoundHeight = 0f;
            _bodyText.DefaultColorRgb = 0xF5EED8;
            _bodyText.EdgeColorRgb = 0x1A120B;
            _bodyText.EdgeLen = 1;
            OfficialSkinPresets.ApplyBox(_bodyText, pad, y, contentW, 22f);
            _bodyText.SetContent(_bodyMarkup);
            // Unlike the title and subtitle, the body takes the measured content height without
            // the 22-pixel floor; the floor applies only on the fallback path.
            float bodyH = _bodyText.Display != null && _bodyText.Display.ContentHeight > 1f ? _bodyText.Display.ContentHeight : Math.Max(22f, _bodyText.Size.Y);
            OfficialSkinPresets.ApplyBox(_bodyText, pad, y, contentW, bodyH);
            y += bodyH + 8f;
        }

        bool hasAction = !string.IsNullOrWhiteSpace(_actionButtonCaption);
        _actionBtn.Visible = hasAction;
        if (hasAction)
        {
            float actionW = 104f;
            float actionH = 28f;
            _actionBtn.StretchFlag = 3;
            _actionBtn.PatchMargins = OfficialSkinPresets.GoldButtonPatch;
            _actionBtn.FontSize = 16;
            _actionBtn.ColorRgb = 0xF5EED8;
            _actionBtn.EdgeColorRgb = 0x4A1808;
            _actionBtn.EdgeLen = 1;
            _actionBtn.CaptionText = _actionButtonCaption;
            // The button is centred horizontally; with w 276 its x is (276 - 104) / 2 = 86.
            OfficialSkinPresets.ApplyBox(_actionBtn, (w - actionW) * 0.5f, y, actionW, actionH);
            _actionBtn.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228"));
            y += actionH + 10f;
        }
        else
        {
            // Without a button, only a small bottom padding is added below the last section.
            y += 4f;
        }

        // This overrides the Stop set in _Ready. The card captures the mouse only when it has
        // something clickable; otherwise the pointer passes through to what lies underneath.
        bool blockMouse = _showCloseButton || hasAction;
        MouseFilter = blockMouse ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;

        _bgPanel.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
        _bgPanel.StretchFlag = 3;
        _bgPanel.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
        _bgPanel.TileCenter = false;
        _bgPanel.BlockInput = blockMouse;
        _bgPanel.AlphaByte = 255;
        // The background is sized last because only now does y hold the full stacked height.
        OfficialSkinPresets.ApplyBox(_bgPanel, 0f, 0f, w, y);
        _bgPanel.RefreshVisual();

        Vector2 outer = OfficialSkinPresets.Vec(w, y);
        // Both the minimum size and the size are set, so parent containers and ShowAtPosition's
        // clamping read the final dimensions.
        CustomMinimumSize = outer;
        Size = outer;
        _inRefresh = false;
    }

    // ---- Signals ----
    [Godot.Signal] public delegate void ActionTriggeredEventHandler();
    /// <summary>
    /// HideCard raises CardClosed, including when the close button is clicked. The action button
    /// raises ActionTriggered.
    /// </summary>
    [Godot.Signal] public delegate void CardClosedEventHandler();
}
