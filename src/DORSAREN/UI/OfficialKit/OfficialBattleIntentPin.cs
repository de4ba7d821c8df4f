/*
 * Draws a fixed-size battle intent pin. It has a nine-slice backdrop, an optional warning icon, a
 * tinted tag pill with a short label, and a single-line rich-text caption to the right. The
 * exported properties, Configure and SetMode store state and redraw only once the node is ready.
 * Before that, _Ready builds the children through EnsureChildren and does the first layout.
 * RefreshPin lays everything out again from left to right on every call, and picks colours from
 * three cases: warning, support, or any other mode.
 */
using System;
using Godot;
using Godot.Bridge;

namespace DORSAREN.UI.OfficialKit;

/// <summary>战斗页意图 Pin：「战术焦点」标牌风格（带标签胶囊 + 档位着色）。</summary>
[GlobalClass]
public partial class OfficialBattleIntentPin : Control
{
    /// <summary>
    /// Each setter follows the same pattern: it ignores an unchanged value and redraws only after
    /// the node is ready and outside a refresh. A value set earlier is picked up by the refresh in
    /// _Ready.
    /// </summary>
    [Export] public BattleIntentPinMode PinMode
    {
        get => _pinMode;
        set
        {
            if (_pinMode == value) return;
            _pinMode = value;
            if (IsNodeReady() && !_inRefresh) RefreshPin();
        }
    }

    [Export] public string CaptionMarkup
    {
        get => _captionMarkup;
        set
        {
            // Null becomes an empty string, so the ordinal comparison and SetContent never see
            // null.
            var v = value ?? string.Empty;
            if (string.Equals(_captionMarkup, v, StringComparison.Ordinal)) return;
            _captionMarkup = v;
            if (IsNodeReady() && !_inRefresh) RefreshPin();
        }
    }

    [Export] public string SubTagText
    {
        get => _subTagText;
        set
        {
            // An empty or blank value is allowed here; RefreshPin then substitutes a default tag
            // word.
            var v = value ?? string.Empty;
            if (string.Equals(_subTagText, v, StringComparison.Ordinal)) return;
            _subTagText = v;
            if (IsNodeReady() && !_inRefresh) RefreshPin();
        }
    }

    [Export] public float PinWidth
    {
        get => _pinWidth;
        set
        {
            // Widths below 110 are raised, so setting 80 stores 110; RefreshPin applies the same
            // floor again.
            var v = Math.Max(110f, value);
            if (Mathf.IsEqualApprox(_pinWidth, v)) return;
            _pinWidth = v;
            if (IsNodeReady() && !_inRefresh) RefreshPin();
        }
    }

    [Export] public float PinHeight
    {
        get => _pinHeight;
        set
        {
            // The 24 floor still fits the 22-pixel pill, giving pillY = round((24 - 22) * 0.5) =
            // 1.
            var v = Math.Max(24f, value);
            if (Mathf.IsEqualApprox(_pinHeight, v)) return;
            _pinHeight = v;
            if (IsNodeReady() && !_inRefresh) RefreshPin();
        }
    }

    private BattleIntentPinMode _pinMode;
    private string _captionMarkup = "集火主怪 · 点杀";
    private string _subTagText = "指挥";
    private float _pinWidth = 178f;
    private float _pinHeight = 32f;
    private OfficialNineSlice _backdrop;
    private OfficialNineSlice _tagPill;
    private OfficialRichText _tagLabel;
    private OfficialNineSlice _warningIcon;
    private OfficialRichText _captionLabel;
    /// <summary>
    /// This is set only while RefreshPin runs. It stops setters and nested calls from starting a
    /// second layout pass.
    /// </summary>
    private bool _inRefresh;

    public override void _Ready()
    {
        // The root and every child ignore the mouse, so the pin lets input through to whatever
        // lies beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureChildren();
        RefreshPin();
    }

    /// <summary>
    /// This writes the fields directly, bypassing the setters, so all three values cause one
    /// refresh. A blank subtag is filled from the mode, so SupportMark gets "援护".
    /// </summary>
    public void Configure(
        BattleIntentPinMode mode,
        string captionMarkup,
        string subTagText = "")
    {
        _pinMode = mode;
        _captionMarkup = captionMarkup ?? string.Empty;
        _subTagText = string.IsNullOrWhiteSpace(subTagText)
            ? mode switch
            {
                BattleIntentPinMode.WarningTelegraph => "预警",
                BattleIntentPinMode.SupportMark => "援护",
                _ => "指挥"
            }
            : subTagText;
        if (IsNodeReady()) RefreshPin();
    }

    /// <summary>
    /// Unlike the PinMode setter, this redraws even when the mode is unchanged.
    /// </summary>
    public void SetMode(BattleIntentPinMode mode)
    {
        _pinMode = mode;
        if (IsNodeReady()) RefreshPin();
    }

    public void RefreshPin()
    {
        // A nested call returns at once. The finally block clears the flag even if layout throws.
        if (_inRefresh) return;
        _inRefresh = true;
        try
        {
            EnsureChildren();
            // Example with the defaults 178x32 in a non-warning mode: the pill spans x 6–48 at y
            // 5, and the caption starts at 54 with width 178 - 54 - 6 = 118. In warning mode the
            // icon sits at (6, 7) at 18x18, which shifts the pill to 28 and the caption to 76 with
            // width 96.
            float w = MathF.Max(110f, _pinWidth);
            float h = MathF.Max(24f, _pinHeight);
            var sz = OfficialSkinPresets.Vec(w, h);
            CustomMinimumSize = sz;
            Size = sz;
            bool isWarn = _pinMode == BattleIntentPinMode.WarningTelegraph;
            bool isSupport = _pinMode == BattleIntentPinMode.SupportMark;
            OfficialSkinPresets.ApplyBox(_backdrop, 0f, 0f, w, h);
            // Only support mode tints the backdrop; the other modes use white, which leaves the
            // frames untinted.
            _backdrop.TintRgb = isSupport ? 0xB8C6E0 : 0xFFFFFF;
            _backdrop.RefreshVisual();
            float pad = 6f;
            float iconW = isWarn ? 18f : 0f;
            float pillW = 42f;
            float pillH = 22f;
            float pillY = MathF.Round((h - pillH) * 0.5f);
            _warningIcon.Visible = isWarn;
            float x = pad;
            if (isWarn)
            {
                float iy = MathF.Round((h - iconW) * 0.5f);
                OfficialSkinPresets.ApplyBox(_warningIcon, x, iy, iconW, iconW);
                _warningIcon.RefreshVisual();
                x += iconW + 4f;
            }
            // If the resolver returns no frames, a fixed frame set with button patch margins is
            // used instead. Resolved frames get zero margins.
            var pillFrames = OfficialSkinPresets.ResolveStaticUiFrames(OfficialStaticUiAssets.UiTex.BattleSectPill);
            _tagPill.FramePaths = pillFrames.Length > 0 ? pillFrames : OfficialSkinPresets.Frames("res://client/assets/官服原始/3470c30e5abbb27ac104e7a877d65bfa8747ef1449aa85abd82e59db85474ea5.tp@官服原始_20261027_34:0x00000AA1:2996");
            _tagPill.PatchMargins = pillFrames.Length > 0 ? Vector4I.Zero : OfficialSkinPresets.RedSquareButtonPatch;
            _tagPill.TintRgb = isWarn ? 0xD92B2B : isSupport ? 0x4DA6FF : 0xFFD966;
            OfficialSkinPresets.ApplyBox(_tagPill, x, pillY, pillW, pillH);
            _tagPill.RefreshVisual();
            // A non-tinted mode gets dark text with no edge on the yellow pill. Warning and
            // support get white text with a 1-pixel edge.
            _tagLabel.DefaultColorRgb = isWarn || isSupport ? 0xFFFFFF : 0x121423;
            _tagLabel.EdgeLen = isWarn || isSupport ? 1 : 0;
            OfficialSkinPresets.ApplyBox(_tagLabel, x, pillY, pillW, pillH);
            _tagLabel.BoundHeight = pillH;
            // This second fallback covers a blank SubTagText set through the property. Support
            // mode gets "指挥" here, not Configure's "援护".
            _tagLabel.SetContent(string.IsNullOrWhiteSpace(_subTagText)
                ? (isWarn ? "预警" : "指挥")
                : _subTagText);
            x += pillW + 6f;
            // The 36-pixel minimum can push the caption past the right edge. Example: a 110-wide
            // warning pin gives 110 - 76 - 6 = 28, raised to 36, ending at 112.
            float capW = MathF.Max(36f, w - x - pad);
            _captionLabel.DefaultColorRgb = isWarn ? 0xFFD966 : isSupport ? 0x4DA6FF : 0xF5EED8;
            // The caption is inset 2 pixels top and bottom within the pin height.
            OfficialSkinPresets.ApplyBox(_captionLabel, x, 2f, capW, h - 4f);
            _captionLabel.BoundHeight = h - 4f;
            _captionLabel.SetContent(_captionMarkup);
        }
        finally
        {
            _inRefresh = false;
        }
    }

    /// <summary>
    /// Each child is created and given its fixed properties only while its field is null.
    /// Properties that depend on the mode or the size are set in RefreshPin instead.
    /// </summary>
    private void EnsureChildren()
    {
        if (_backdrop == null)
        {
            _backdrop = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
                "Backdrop", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _backdrop.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0b224fa4cf0a41aed58931e3f8c681f2a9f581a8007c4420f25ea897e63246f3.tp@官服原始_20261027_0b:0x0000032D:2944");
            _backdrop.StretchFlag = 3;
            _backdrop.PatchMargins = OfficialSkinPresets.OfficialTooltipPatch;
            _backdrop.TileCenter = false;
            _backdrop.AlphaByte = 255;
            _backdrop.MouseFilter = MouseFilterEnum.Ignore;
        }
        if (_warningIcon == null)
        {
            _warningIcon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
                "WarningIcon", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _warningIcon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/c579dc5f1aa88a10521909ed0bcb55afdb2e9f453af52c2352cff96ddc21b631.tp@官服原始_20261027_c5:0x00000B30:1348");
            _warningIcon.StretchFlag = 1;
            _warningIcon.MouseFilter = MouseFilterEnum.Ignore;
        }
        if (_tagPill == null)
        {
            _tagPill = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
                "TagPill", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
            _tagPill.StretchFlag = 3;
            _tagPill.MouseFilter = MouseFilterEnum.Ignore;
        }
        if (_tagLabel == null)
        {
            _tagLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this,
                "TagLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            // Both labels share font size, single-line mode and edge colour. They differ in
            // AlignMode, and the tag's EdgeLen is set per mode in RefreshPin.
            _tagLabel.FontSize = 16;
            _tagLabel.AlignMode = 1;
            _tagLabel.SingleLine = true;
            _tagLabel.VerticalBoundAlign = 1;
            _tagLabel.EdgeColorRgb = 0x1A120B;
            _tagLabel.Interactive = false;
            _tagLabel.MouseFilter = MouseFilterEnum.Ignore;
        }
        if (_captionLabel == null)
        {
            _captionLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this,
                "CaptionLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            _captionLabel.FontSize = 16;
            _captionLabel.AlignMode = 0;
            _captionLabel.SingleLine = true;
            _captionLabel.VerticalBoundAlign = 1;
            _captionLabel.EdgeColorRgb = 0x1A120B;
            _captionLabel.EdgeLen = 1;
            _captionLabel.Interactive = false;
            _captionLabel.MouseFilter = MouseFilterEnum.Ignore;
        }
    }
}
