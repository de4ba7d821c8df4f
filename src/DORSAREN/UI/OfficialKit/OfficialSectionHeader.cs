/*
 * Builds a decorated section-header strip (banner, two wings, one-line title, optional help
 * button, bottom divider) from kit child controls placed at fixed pixel offsets. Each exported
 * property setter stores its value and calls RefreshHeader, but only once the node is ready and no
 * refresh is already running. Configure sets title, help and centring together and then refreshes
 * once. RefreshHeader creates missing children through EnsureChildren, works out the header size,
 * resizes itself, then positions each child and sets its visibility. Pressing the help button
 * raises HelpClicked.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 官服分节标题条：带装饰翅膀的标题横幅。
/// 底层实现用 OfficialNineSlice 做背景/翅膀，OfficialRichText 做标题文本，
/// OfficialButton 做“?”按钮。
///
/// 使用：
///   var header = new OfficialSectionHeader();
///   header.Configure("*<>功能按钮开关<>*", showHelp: false);
///   parent.AddChild(header);
/// </summary>
[GlobalClass]
public partial class OfficialSectionHeader : Control
{
    private string _titleMarkup = "分节标题";
    [Export]
    public string TitleMarkup
    {
        get => _titleMarkup;
        set
        {
            // A null title is stored as an empty string. The ordinal comparison means only an
            // exact text change triggers a relayout.
            var next = value ?? string.Empty;
            if (string.Equals(_titleMarkup, next, System.StringComparison.Ordinal)) return;
            _titleMarkup = next;
            // Before the node is ready, the value is only stored; the RefreshHeader call in _Ready
            // applies it later.
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private bool _centerTitle = true;
    [Export]
    public bool CenterTitle
    {
        get => _centerTitle;
        set
        {
            if (_centerTitle == value) return;
            _centerTitle = value;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    // 右侧帮助按钮开关
    private bool _showHelpButton = false;
    [Export]
    public bool ShowHelpButton
    {
        get => _showHelpButton;
        set
        {
            if (_showHelpButton == value) return;
            _showHelpButton = value;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private bool _showWings = true;
    [Export]
    public bool ShowWings
    {
        get => _showWings;
        set
        {
            if (_showWings == value) return;
            _showWings = value;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private bool _showBottomDivider = true;
    [Export]
    public bool ShowBottomDivider
    {
        get => _showBottomDivider;
        set
        {
            if (_showBottomDivider == value) return;
            _showBottomDivider = value;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private float _headerSpan = 320f;
    [Export]
    public float HeaderWidth
    {
        get => _headerSpan;
        set
        {
            // Values below 120 are clamped, so setting 80 stores 120.
            float next = System.Math.Max(120f, value);
            if (Mathf.IsEqualApprox(_headerSpan, next)) return;
            _headerSpan = next;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private float _headerVertical = 28f;
    [Export]
    public float HeaderHeight
    {
        get => _headerVertical;
        set
        {
            // Values below 22 are clamped, so setting 10 stores 22.
            float next = System.Math.Max(22f, value);
            if (Mathf.IsEqualApprox(_headerVertical, next)) return;
            _headerVertical = next;
            if (IsNodeReady() && !_inRefresh) RefreshHeader();
        }
    }

    private OfficialNineSlice? _bannerBg;
    private OfficialNineSlice? _wingLeft;
    private OfficialNineSlice? _wingRight;
    private OfficialRichText? _titleLabel;
    private OfficialButton? _helpBtn;
    private OfficialNineSlice? _dividerLine;

    /// <summary>
    /// Set while RefreshHeader runs, so neither setters nor a nested call start a second layout
    /// pass.
    /// </summary>
    private bool _inRefresh = false;
    /// <summary>
    /// Width this control last gave itself; a Size.X that differs from it must have been set from
    /// outside.
    /// </summary>
    private float _appliedWidth = 0f;
    /// <summary>
    /// Last width imposed from outside (for example by a parent layout), remembered across
    /// refreshes.
    /// </summary>
    private float _givenWidth = 0f;

    public override void _Ready()
    {
        // Pass lets the header receive mouse events while still letting unhandled ones reach its
        // parent.
        MouseFilter = MouseFilterEnum.Pass;
        EnsureChildren();
        RefreshHeader();
    }

    public void Configure(string titleMarkup, bool showHelp = false, bool centerTitle = true)
    {
        // Writes the fields directly instead of using the setters, so three changes cost one
        // refresh instead of up to three.
        _titleMarkup = titleMarkup ?? string.Empty;
        _showHelpButton = showHelp;
        _centerTitle = centerTitle;
        if (IsNodeReady())
            RefreshHeader();
    }

    public void RefreshHeader()
    {
        // Re-entry guard; the finally block clears the flag even if layout throws.
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            EnsureChildren();

            // Size.X only counts as an outside width when it differs from the width applied last
            // time. Without this check, the header's own resize would be read back as a new
            // request.
            if (!Mathf.IsEqualApprox(Size.X, _appliedWidth)) _givenWidth = Size.X;
            // An outside width above 80 can widen the header but never shrink it below
            // HeaderWidth. With a span of 320, an outside width of 500 gives 500, while 60 is
            // ignored and gives 320.
            float w = _givenWidth > 80f ? System.Math.Max(_headerSpan, _givenWidth) : System.Math.Max(120f, _headerSpan);
            float h = System.Math.Max(22f, _headerVertical);
            var box = OfficialSkinPresets.Vec(w, h);

            CustomMinimumSize = box;
            Size = box;
            _appliedWidth = w;

            // 背景 banner
            OfficialSkinPresets.ApplyBox(_bannerBg!, 0f, 0f, w, h - 2f);
            // The banner was boxed 2 px shorter than h, leaving the bottom strip at y = h - 2 for
            // the divider.
            _bannerBg!.RefreshVisual();

            _wingLeft!.Visible  = _showWings;
            _wingRight!.Visible = _showWings;

            float titleX, titleW;
            if (_showWings)
            {
                // Centres the 14 px-tall wings with a 1 px upward nudge, never above y = 2. For h
                // = 28: (28 - 16) / 2 - 1 = 5.
                float wy = System.Math.Max(2f, (h - 16f) * 0.5f - 1f);
                OfficialSkinPresets.ApplyBox(_wingLeft!, 10f, wy, 26f, 14f);
                _wingLeft!.RefreshVisual();

                // Without help, the right wing sits 36 px from the right edge, mirroring the left
                // wing's 10 px margin: at w = 320 it spans 284 to 310. With help it moves a
                // further 26 px left, to make room for the button at w - 26.
                float wx = _showHelpButton ? (w - 28f - 34f) : (w - 36f);
                OfficialSkinPresets.ApplyBox(_wingRight!, System.Math.Max(40f, wx), wy, 26f, 14f);
                _wingRight!.RefreshVisual();
            }

            // The left inset depends on wings being shown: 40 px centred or 42 px left-aligned
            // with wings, 12 px without them.
            titleX = _centerTitle ? (_showWings ? 40f : 12f) : (_showWings ? 42f : 12f);
            float rightInset = _showHelpButton ? 30f : (_showWings ? 40f : 12f);
            // Width is whatever is left between the insets, at least 40. Example: w = 320, wings
            // on, centred, no help gives 320 - 40 - 40 = 240.
            titleW = System.Math.Max(40f, w - titleX - rightInset);

            float titleH = 20f;
            // For h = 28 the 20 px title row starts at (28 - 20) / 2 - 1 = 3.
            float titleY = System.Math.Max(2f, (h - titleH) * 0.5f - 1f);
            OfficialSkinPresets.ApplyBox(_titleLabel!, titleX, titleY, titleW, titleH);
            // AlignMode follows CenterTitle: 1 when centred, 0 otherwise.
            _titleLabel!.AlignMode = _centerTitle ? 1 : 0;
            _titleLabel!.SetContent(_titleMarkup);

            _helpBtn!.Visible = _showHelpButton;
            if (_showHelpButton)
            {
                float bsize = 20f;
                float by = System.Math.Max(2f, (h - bsize) * 0.5f - 1f);
                // A 20 px square kept 6 px from the right edge and centred vertically the same way
                // as the title.
                OfficialSkinPresets.ApplyBox(_helpBtn!, w - bsize - 6f, by, bsize, bsize);
                _helpBtn!.RefreshAll();
            }

            _dividerLine!.Visible = _showBottomDivider;
            if (_showBottomDivider)
            {
                // The divider fills the 2 px strip left under the banner, inset 4 px on each side
                // (width w - 8).
                OfficialSkinPresets.ApplyBox(_dividerLine!, 4f, h - 2f, w - 8f, 2f);
                _dividerLine!.RefreshVisual();
            }
        }
        finally
        {
            _inRefresh = false;
        }
    }

    private void EnsureChildren()
    {
        // Each child is fetched or created once and cached in its field, so its setup runs only on
        // first creation, however often RefreshHeader calls this method.
        if (_bannerBg == null)
        {
            _bannerBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "BannerBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _bannerBg.FramePaths  = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140"
            );
            _bannerBg.StretchFlag = 2;
            _bannerBg.PatchMargins = OfficialSkinPresets.SectionHeaderBannerPatch;
            _bannerBg.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_wingLeft == null)
        {
            _wingLeft = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "WingLeft", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _wingLeft.FramePaths  = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/862906c611b6f85ddb7dd680221df681516c8004e516e141a76a394a71b8be2b.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000020B:1260"
            );
            _wingLeft.StretchFlag = 1;
            _wingLeft.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_wingRight == null)
        {
            _wingRight = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "WingRight", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _wingRight.FramePaths  = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/a68f019178fcc599e450cb498fcae74bf4b93e55237f371ab1c7b95809c5d03c.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000028F:1264"
            );
            _wingRight.StretchFlag = 1;
            _wingRight.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_titleLabel == null)
        {
            _titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _titleLabel.FontSize = 16;
            _titleLabel.DefaultColorRgb = 0xFFD966;
            _titleLabel.EdgeLen = 1;
            _titleLabel.EdgeColorRgb = 0x4A1808;
            _titleLabel.SingleLine = true;
            _titleLabel.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_helpBtn == null)
        {
            _helpBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this, "HelpBtn", "res://client/scripts/ui/official_kit/OfficialButton.tscn");
            _helpBtn.FramePaths  = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/7eaff4c21de12dfa3f787f9d8bb5493ad18ddb781f9221c8b3de64a7cb85903b.tp@官服原始_20261027_7e:0x000010AE:1940"
            );
            _helpBtn.StretchFlag = 0;
            _helpBtn.CaptionText = string.Empty;
            // Subscribed inside the null check, so the handler is attached once and each press
            // emits HelpClicked exactly once. This is the only child not set to ignore the mouse.
            _helpBtn.Activated += () => EmitSignal(SignalName.HelpClicked);
        }

        if (_dividerLine == null)
        {
            _dividerLine = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "DividerLine", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _dividerLine.FramePaths  = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204"
            );
            _dividerLine.StretchFlag = 2;
            _dividerLine.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
            _dividerLine.MouseFilter = MouseFilterEnum.Ignore;
        }
    }

    /// <summary>
    /// Godot's generator turns this delegate into the HelpClicked signal used through
    /// SignalName.HelpClicked above.
    /// </summary>
    [Signal]
    public delegate void HelpClickedEventHandler();
}
