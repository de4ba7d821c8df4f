/*
 * Builds a horizontal page turner: a square previous button, a stretched center box showing
 * "current / total", and a square next button. The exported setters clamp their values and, once
 * the node is ready, lay everything out again through RefreshPageTurner. SetPage changes both
 * counts together and can raise PageChanged. The buttons call PrevPage and NextPage, which always
 * ask for the signal. EnsureChildren supplies the four children before any layout, and _inRefresh
 * stops a layout pass from starting another one.
 */
using System;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialPageTurner : Control, IOfficialInteractiveControl
{
    public bool BlocksRightClickClose => true;

    /// <summary>
    /// Raised only by SetPage, when emitSignal is set and the clamped page really differs, so
    /// assigning CurrentPage or TotalPages never raises it.
    /// </summary>
    [Signal]
    public delegate void PageChangedEventHandler(int currentPage);

    private OfficialButton? _prevBtn;
    private OfficialNineSlice? _centerBg;
    private OfficialRichText? _pageLabel;
    private OfficialButton? _nextBtn;
    /// <summary>
    /// True only while RefreshPageTurner runs, so property setters reached during layout skip their
    /// own refresh instead of recursing.
    /// </summary>
    private bool _inRefresh;
    /// <summary>
    /// Pages are 1-based, and the code keeps 1 &lt;= _currentPage &lt;= _totalPages with
    /// _totalPages &gt;= 1.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    private float _centerBoxSpan = 82f;
    private float _barVertical = 26f;

    [Export]
    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // This clamps against the total already stored, so assignment order matters: with the
            // default total of 1, setting CurrentPage to 3 before TotalPages leaves it at 1.
            var next = Math.Clamp(value, 1, Math.Max(1, _totalPages));
            if (_currentPage == next)
                return;
            _currentPage = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshPageTurner();
        }
    }

    [Export]
    public int TotalPages
    {
        get => _totalPages;
        set
        {
            var next = Math.Max(1, value);
            // Returns early only when nothing would change. Otherwise the current page is pulled
            // back inside the new total, e.g. total 10 and page 8, set total to 5, gives page 5.
            if (_totalPages == next && _currentPage <= next)
                return;
            _totalPages = next;
            _currentPage = Math.Clamp(_currentPage, 1, _totalPages);
            if (IsNodeReady() && !_inRefresh)
                RefreshPageTurner();
        }
    }

    [Export]
    public float CenterWidth
    {
        get => _centerBoxSpan;
        set
        {
            // Width floor of 52, the same floor RefreshPageTurner applies.
            var next = Math.Max(52f, value);
            if (Mathf.IsEqualApprox(_centerBoxSpan, next))
                return;
            _centerBoxSpan = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshPageTurner();
        }
    }

    [Export]
    public float ComponentHeight
    {
        get => _barVertical;
        set
        {
            // Height floor of 22. The side buttons use this value as their square size.
            var next = Math.Max(22f, value);
            if (Mathf.IsEqualApprox(_barVertical, next))
                return;
            _barVertical = next;
            if (IsNodeReady() && !_inRefresh)
                RefreshPageTurner();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        EnsureChildren();
        RefreshPageTurner();
    }

    /// <summary>
    /// Writes the fields directly instead of through the setters, so current is clamped against the
    /// new total rather than the old one. For example, SetPage(7, 5, true) from page 3 stores total
    /// 5 and page 5, then emits 5.
    /// </summary>
    public void SetPage(int current, int total, bool emitSignal = false)
    {
        // Captured before any change so the signal fires only on a real page move.
        var prevPage = _currentPage;
        _totalPages = Math.Max(1, total);
        _currentPage = Math.Clamp(current, 1, _totalPages);
        if (IsNodeReady())
            RefreshPageTurner();
        if (emitSignal && prevPage != _currentPage)
            EmitSignal(SignalName.PageChanged, _currentPage);
    }

    public void PrevPage()
    {
        // Returns early at the first page, so clicking a disabled edge never emits.
        if (_currentPage <= 1)
            return;
        SetPage(_currentPage - 1, _totalPages, emitSignal: true);
    }

    public void NextPage()
    {
        if (_currentPage >= _totalPages)
            return;
        SetPage(_currentPage + 1, _totalPages, emitSignal: true);
    }

    public void RefreshPageTurner()
    {
        // Guards against reentry; the flag is cleared in finally so an exception cannot block
        // later refreshes.
        if (_inRefresh)
            return;

        _inRefresh = true;
        try
        {
            EnsureChildren();
            var barVertical = Math.Max(22f, _barVertical);
            var sideWidth = barVertical;
            const float gap = 4f;
            var centerWidth = Math.Max(52f, _centerBoxSpan);
            // With defaults 26 + 4 + 82 + 4 + 26 = 142 wide by 26 high.
            var totalWidth = sideWidth + gap + centerWidth + gap + sideWidth;
            var target = OfficialSkinPresets.Vec(totalWidth, barVertical);
            CustomMinimumSize = target;
            // Only grows Size to the minimum; a larger size set by a parent or container is left
            // alone.
            if (Size.X < totalWidth || Size.Y < barVertical)
                Size = target;

            OfficialSkinPresets.ApplyBox(_prevBtn!, 0, 0, sideWidth, sideWidth);
            // Disabled on page 1. _nextBtn is likewise disabled on the last page, so a single page
            // disables both.
            _prevBtn!.IsDisabled = _currentPage <= 1;
            _prevBtn.RefreshAll();

            var cx = sideWidth + gap;
            OfficialSkinPresets.ApplyBox(_centerBg!, cx, 0, centerWidth, barVertical);
            _centerBg!.RefreshVisual();

            _pageLabel!.BoundHeight = barVertical;
            _pageLabel.VerticalBoundAlign = OfficialRichText.VerticalAlign.Middle;
            // The label is inset by the gap on both sides. With defaults the center box starts at
            // x 30, and the label sits at x 34 with width 74.
            OfficialSkinPresets.ApplyBox(_pageLabel, cx + gap, 0, centerWidth - gap * 2f, barVertical);
            var pageText = _currentPage.ToString(CultureInfo.InvariantCulture);
            var totalText = _totalPages.ToString(CultureInfo.InvariantCulture);
            var content =
                $"{OfficialSkinPresets.WrapColor(0xFFD966, pageText)} / {OfficialSkinPresets.WrapColor(0xF5EED8, totalText)}";
            _pageLabel!.SetContent(content);

            // With defaults the next button starts at 30 + 82 + 4 = 116.
            var rx = cx + centerWidth + gap;
            OfficialSkinPresets.ApplyBox(_nextBtn!, rx, 0, sideWidth, sideWidth);
            _nextBtn!.IsDisabled = _currentPage >= _totalPages;
            _nextBtn.RefreshAll();
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>
    /// Each child is set up only while its field is null, so the Activated handlers are subscribed
    /// once per instance even though every refresh calls this method.
    /// </summary>
    private void EnsureChildren()
    {
        if (_prevBtn == null)
        {
            _prevBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
                this,
                "PrevBtn",
                "res://client/scripts/ui/official_kit/OfficialButton.tscn"
            );
            _prevBtn.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/4c43e4cc723a1398ce6784ce9415cb2398bb4078aeacbeb71fe54580ed9dfbe4.tp@官服原始_20261027_4c:0x00000625:2928"
            );
            _prevBtn.StretchFlag = OfficialButton.StretchMode.NoStretch;
            _prevBtn.CaptionText = string.Empty;
            _prevBtn.Activated += PrevPage;
        }

        if (_centerBg == null)
        {
            _centerBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(
                this,
                "CenterBg",
                "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn"
            );
            _centerBg.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332"
            );
            _centerBg.StretchFlag = OfficialNineSlice.StretchMode.H;
            _centerBg.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
            // The background and label ignore the mouse so they never take input meant for this
            // control.
            _centerBg.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_pageLabel == null)
        {
            _pageLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(
                this,
                "PageLabel",
                "res://client/scripts/ui/official_kit/OfficialRichText.tscn"
            );
            _pageLabel.FontSize = 16;
            _pageLabel.DefaultColorRgb = 0xF5EED8;
            _pageLabel.EdgeLen = 1;
            _pageLabel.EdgeColorRgb = 0x1A120B;
            _pageLabel.AlignMode = OfficialRichText.HorizontalAlign.Center;
            _pageLabel.SingleLine = true;
            _pageLabel.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_nextBtn == null)
        {
            _nextBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(
                this,
                "NextBtn",
                "res://client/scripts/ui/official_kit/OfficialButton.tscn"
            );
            _nextBtn.FramePaths = OfficialSkinPresets.Frames(
                "res://client/assets/官服原始/b8d06e451fa0aa3bcee954e82c8f9b79558ab031a6c748e0f559ddd2dcdc8f2e.tp@官服原始_20261027_b8:0x00001373:2932"
            );
            _nextBtn.StretchFlag = OfficialButton.StretchMode.NoStretch;
            _nextBtn.CaptionText = string.Empty;
            _nextBtn.Activated += NextPage;
        }
    }
}
