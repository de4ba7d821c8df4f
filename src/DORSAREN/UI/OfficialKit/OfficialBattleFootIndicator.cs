/*
 * Draws a battle foot marker as a Godot Control: a nine-slice ring, an arrow that swings around
 * the ring's centre, and an optional one-line caption below, all tinted by camp. The property
 * setters and the Configure/Set helpers write the backing fields and then call RefreshIndicator
 * once the node is ready. RefreshIndicator creates the child nodes on first use, resizes this
 * control to fit, and lays each piece out from the ring diameter. The _inRefresh flag stops a
 * refresh from starting another one.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Ally / enemy foot indicator in battle: ring and arrow can be shown separately, plus an optional caption line.
/// </summary>
[GlobalClass]
public partial class OfficialBattleFootIndicator : Control
{
    /// <summary>
    /// Only Ally picks the blue ring and blue tint; any other camp value gets the orange ring and
    /// yellow tint.
    /// </summary>
    private BattleFootCamp _camp;
    private bool _showRing = true;
    private bool _showArrow = true;
    private float _arrowAngleDegrees;
    private float _ringDiameter = 56f;
    private string _captionMarkup = string.Empty;

    private OfficialNineSlice _ringSlice;
    /// <summary>
    /// A rotating holder for the arrow: _arrowSlice is parented under it, so turning this node
    /// swings the arrow around the ring centre.
    /// </summary>
    private OfficialNineSlice _arrowPivot;
    private OfficialNineSlice _arrowSlice;
    private OfficialRichText _captionLabel;
    /// <summary>
    /// Set for the whole of RefreshIndicator so that the setters and nested calls do not start a
    /// second refresh.
    /// </summary>
    private bool _inRefresh;

    [Export]
    public BattleFootCamp Camp
    {
        get => _camp;
        set
        {
            if (_camp == value)
            {
                return;
            }

            _camp = value;
            // Before the node is ready only the field changes, since _Ready runs a full refresh
            // anyway.
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    [Export]
    public bool ShowRing
    {
        get => _showRing;
        set
        {
            if (_showRing == value)
            {
                return;
            }

            _showRing = value;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    [Export]
    public bool ShowArrow
    {
        get => _showArrow;
        set
        {
            if (_showArrow == value)
            {
                return;
            }

            _showArrow = value;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    /// <summary>Clockwise (Godot 2D), 0 right 90 down, in degrees.</summary>
    [Export]
    public float ArrowAngleDegrees
    {
        get => _arrowAngleDegrees;
        set
        {
            // Wraps any angle into [0, 360): -90 gives -90, then 270, then 270; 450 gives 90, then
            // 450, then 90.
            float v = value % 360f;
            v = (v + 360f) % 360f;
            if (Mathf.IsEqualApprox(_arrowAngleDegrees, v))
            {
                return;
            }

            _arrowAngleDegrees = v;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    [Export]
    public float RingDiameter
    {
        get => _ringDiameter;
        set
        {
            // Values below 32 are raised to 32, so 20 is stored as 32.
            float v = Math.Max(32f, value);
            if (Mathf.IsEqualApprox(_ringDiameter, v))
            {
                return;
            }

            _ringDiameter = v;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    [Export]
    public string CaptionMarkup
    {
        get => _captionMarkup;
        set
        {
            // Null is stored as empty, so the ordinal compare and the caption check never see
            // null.
            string next = value ?? string.Empty;
            if (string.Equals(_captionMarkup, next, StringComparison.Ordinal))
            {
                return;
            }

            _captionMarkup = next;
            if (IsNodeReady() && !_inRefresh)
            {
                RefreshIndicator();
            }
        }
    }

    public override void _Ready()
    {
        // The indicator is display-only, so clicks pass through to whatever is underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshIndicator();
    }

    /// <summary>
    /// Sets several fields with a single refresh and leaves RingDiameter alone. Unlike the setters
    /// it has no equality check, so it refreshes every time the node is ready.
    /// </summary>
    public void Configure(
        BattleFootCamp camp,
        bool showRing = true,
        bool showArrow = true,
        float arrowAngleDegrees = 0f,
        string captionMarkup = "")
    {
        _camp = camp;
        _showRing = showRing;
        _showArrow = showArrow;
        // Uses the same wrap into [0, 360) as the ArrowAngleDegrees setter.
        _arrowAngleDegrees = (arrowAngleDegrees % 360f + 360f) % 360f;
        _captionMarkup = captionMarkup ?? string.Empty;
        if (IsNodeReady())
        {
            RefreshIndicator();
        }
    }

    public void SetCamp(BattleFootCamp camp)
    {
        _camp = camp;
        if (IsNodeReady())
        {
            RefreshIndicator();
        }
    }

    public void SetArrowAngle(float angleDegrees)
    {
        _arrowAngleDegrees = (angleDegrees % 360f + 360f) % 360f;
        if (IsNodeReady())
        {
            RefreshIndicator();
        }
    }

    public void RefreshIndicator()
    {
        if (_inRefresh)
        {
            return;
        }

        _inRefresh = true;
        try
        {
            // Creates the children if _Ready has not run yet, so the field accesses below never
            // hit null.
            EnsureChildren();

            float d = Mathf.Max(32f, _ringDiameter);
            const float pad = 24f;
            // With d = 56: w = 104. Height is 56 + 24 + 22 = 102 with a caption, or 56 + 48 = 104
            // without one.
            float w = d + pad * 2f;
            bool hasCaption = !string.IsNullOrWhiteSpace(_captionMarkup);
            float h = d + pad + (hasCaption ? 22f : pad);

            Vector2 sz = OfficialSkinPresets.Vec(w, h);
            CustomMinimumSize = sz;
            Size = sz;

            // With w = 104 and d = 56: cx = 52 and cy = 12 + 28 = 40, so the ring box runs from
            // (24, 12) with size 56×56.
            float cx = Mathf.Round(w * 0.5f);
            float cy = Mathf.Round(pad * 0.5f + d * 0.5f);

            OfficialStaticUiAssets.UiTex ringTex = _camp == BattleFootCamp.Ally
                ? OfficialStaticUiAssets.UiTex.BattleSignboardBlue
                : OfficialStaticUiAssets.UiTex.BattleSignboardOrange;

            _ringSlice.Visible = _showRing;
            if (_showRing)
            {
                _ringSlice.FramePaths = OfficialSkinPresets.ResolveStaticUiFrames(ringTex);
                OfficialSkinPresets.ApplyBox(_ringSlice, cx - d * 0.5f, cy - d * 0.5f, d, d);
                _ringSlice.RefreshVisual();
            }

            _arrowPivot.Visible = _showArrow;
            if (_showArrow)
            {
                const float half = 18f;
                const float hh = 16f;
                // A 1×1 box at the ring centre with a zero pivot offset, so RotationDegrees turns
                // the pivot's local origin around that centre.
                OfficialSkinPresets.ApplyBox(_arrowPivot, cx, cy, 1f, 1f);
                _arrowPivot.PivotOffset = Vector2.Zero;
                _arrowPivot.RotationDegrees = _arrowAngleDegrees;

                _arrowSlice.FramePaths =
                    OfficialSkinPresets.ResolveStaticUiFrames(OfficialStaticUiAssets.UiTex.BattleArrowLeft);
                _arrowSlice.TintRgb = _camp == BattleFootCamp.Ally ? 0x4da6ff : 0xffd966;
                // In the pivot's local space the arrow starts 2 px outside the ring radius (28 + 2
                // = 30) and is centred vertically (y = -8). At angle 0 it sits right of the ring;
                // at 90 it sits below.
                OfficialSkinPresets.ApplyBox(_arrowSlice, d * 0.5f + 2f, -hh * 0.5f, half, hh);
                _arrowSlice.RefreshVisual();
            }

            _captionLabel.Visible = hasCaption;
            if (hasCaption)
            {
                _captionLabel.DefaultColorRgb = _camp == BattleFootCamp.Ally ? 0x4da6ff : 0xffd966;
                // The caption fills a full-width 20 px band at the bottom. With h = 102 that band
                // is y 82–102, below the ring's bottom edge at 68.
                OfficialSkinPresets.ApplyBox(_captionLabel, 0f, h - 20f, w, 20f);
                _captionLabel.BoundHeight = 20f;
                _captionLabel.SetContent(_captionMarkup);
            }
        }
        finally
        {
            // Clears the flag even if a step throws, so later refreshes are not blocked.
            _inRefresh = false;
        }
    }

    /// <summary>
    /// Each child is created only while its field is null. _arrowPivot must exist before
    /// _arrowSlice because the slice is parented under it.
    /// </summary>
    private void EnsureChildren()
    {
        if (_ringSlice == null)
        {
            _ringSlice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "RingSlice", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _ringSlice.StretchFlag = 1;
            _ringSlice.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_arrowPivot == null)
        {
            _arrowPivot = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ArrowPivot", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            // The pivot gets an empty frame list; it only serves as the transform parent for the
            // arrow.
            _arrowPivot.FramePaths = System.Array.Empty<string>();
            _arrowPivot.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_arrowSlice == null)
        {
            _arrowSlice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_arrowPivot, "ArrowSlice", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _arrowSlice.StretchFlag = 1;
            _arrowSlice.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (_captionLabel == null)
        {
            _captionLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "CaptionLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _captionLabel.FontSize = 16;
            _captionLabel.AlignMode = 1;
            _captionLabel.SingleLine = true;
            _captionLabel.VerticalBoundAlign = 1;
            _captionLabel.EdgeColorRgb = 0x1a120b;
            _captionLabel.EdgeLen = 1;
            _captionLabel.Interactive = false;
            _captionLabel.MouseFilter = MouseFilterEnum.Ignore;
        }
    }
}
