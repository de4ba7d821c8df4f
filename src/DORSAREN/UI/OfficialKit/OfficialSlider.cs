/*
 * A Godot control that lets the user pick either one value or a low/high pair on a horizontal
 * track, limited to a minimum and maximum and snapped to a step. Exported properties,
 * SetSingleConfig/SetRangeConfig and SetValue/SetRangeValues all write the same backing fields and
 * pass values through SnapAndClamp. Once _Ready has run, each of them calls RefreshSlider, which
 * lays out the track, fill, two thumbs and two labels, and records the track geometry. _GuiInput
 * uses that recorded geometry to turn pointer X into a value, so clicks only map correctly after
 * at least one refresh. Setters and config methods never emit signals; the mouse path calls the
 * setters with emitSignal true.
 */
using Godot;
using System;
using System.Globalization;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialSlider : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Always true. What the flag does is decided by whoever reads it through
    /// IOfficialInteractiveControl.
    /// </summary>
    public bool BlocksRightClickClose => true;

    /// <summary>
    /// Chooses which fields are shown and dragged: _value in single mode, _rangeLow/_rangeHigh in
    /// range mode. NormalizeValues keeps both sets valid whichever mode is active.
    /// </summary>
    private bool _isRangeMode;
    private float _minLimit;
    private float _maxLimit = 100f;
    private float _step = 1f;

    private float _value = 50f;
    private float _rangeLow = 20f;
    private float _rangeHigh = 80f;
    private float _sliderWidth = 280f;
    private bool _showValueLabels = true;
    private string _valueSuffix = "";

    [Export] public bool IsRangeMode
    {
        get => _isRangeMode;
        set
        {
            // Before _Ready the change is only stored; _Ready's own RefreshSlider picks it up. The
            // _inRefresh check stops a refresh from starting inside another one.
            if (_isRangeMode == value) return;
            _isRangeMode = value;
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public float MinLimit
    {
        get => _minLimit;
        set
        {
            // NormalizeValues re-clamps the stored values right away, even before _Ready. For
            // example, with limits 0..100 and _value 50, setting MaxLimit to 40 leaves _value at
            // 40.
            if (Mathf.IsEqualApprox(_minLimit, value)) return;
            _minLimit = value;
            NormalizeValues();
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public float MaxLimit
    {
        get => _maxLimit;
        set
        {
            if (Mathf.IsEqualApprox(_maxLimit, value)) return;
            _maxLimit = value;
            // If the new max is not above the min, NormalizeValues moves it to min + 1. With min
            // 0, setting MaxLimit to -5 gives a max of 1.
            NormalizeValues();
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public float Step
    {
        get => _step;
        set
        {
            // Floored at 0.001 so SnapAndClamp never divides by zero. There is no equality check,
            // so every assignment re-normalizes and refreshes.
            _step = Math.Max(0.001f, value);
            NormalizeValues();
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public float Value
    {
        get => _value;
        set => SetValue(value, emitSignal: false);
    }

    [Export] public float RangeLow
    {
        get => _rangeLow;
        // High is passed as max(value, high), so raising low past high pulls high along instead of
        // swapping them. With 20/80, setting RangeLow to 90 gives 90/90.
        set => SetRangeValues(value, Math.Max(value, _rangeHigh), emitSignal: false);
    }

    [Export] public float RangeHigh
    {
        get => _rangeHigh;
        // Mirror of RangeLow: lowering high below low pulls low down with it. With 20/80, setting
        // RangeHigh to 10 gives 10/10.
        set => SetRangeValues(Math.Min(_rangeLow, value), value, emitSignal: false);
    }

    [Export] public float SliderWidth
    {
        get => _sliderWidth;
        set
        {
            if (Mathf.IsEqualApprox(_sliderWidth, value)) return;
            _sliderWidth = value;
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public bool ShowValueLabels
    {
        get => _showValueLabels;
        set
        {
            if (_showValueLabels == value) return;
            _showValueLabels = value;
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Export] public string ValueSuffix
    {
        get => _valueSuffix;
        set
        {
            // Null is stored as an empty suffix, so the label concatenation in RefreshSlider needs
            // no null checks.
            var newValue = value ?? "";
            if (_valueSuffix == newValue) return;
            _valueSuffix = newValue;
            if (_readyDone && !_inRefresh)
                RefreshSlider();
        }
    }

    [Signal]
    public delegate void ValueChangedEventHandler(float value);

    [Signal]
    public delegate void RangeChangedEventHandler(float minValue, float maxValue);

    /// <summary>
    /// Filled by EnsureChildren in _Ready. RefreshSlider's _readyDone guard keeps them from being
    /// used before then.
    /// </summary>
    private OfficialNineSlice _trackBg = null!;
    private OfficialNineSlice _fillBar = null!;
    private OfficialNineSlice _thumbPrimary = null!;
    private OfficialNineSlice _thumbSecondary = null!;
    private OfficialRichText _leftValueLabel = null!;
    private OfficialRichText _rightValueLabel = null!;

    /// <summary>
    /// Written by RefreshSlider and read by PixelToValue, so mouse mapping always follows the last
    /// layout.
    /// </summary>
    private float _trackStartX;
    private float _trackPixelLen;

    /// <summary>
    /// -1 means no drag, 0 means the primary (low or single) thumb, 1 means the secondary (high)
    /// thumb.
    /// </summary>
    private int _activeDragThumb = -1;

    private bool _readyDone;
    private bool _inRefresh;

    public override void _Ready()
    {
        // Stop makes this control take mouse events itself, which _GuiInput needs. Children are
        // resolved before _readyDone is set so the first refresh has nodes to lay out.
        MouseFilter = MouseFilterEnum.Stop;
        EnsureChildren();
        NormalizeValues();
        _readyDone = true;
        RefreshSlider();
    }

    public void SetSingleConfig(float minLimit, float maxLimit, float initialValue, float step = 1f, string suffix = "")
    {
        // Writes fields directly rather than through the setters, so there is no refresh or
        // normalization per field. The max is forced to at least min + 0.001. The range fields are
        // left untouched and no signal is emitted.
        _isRangeMode = false;
        _minLimit = minLimit;
        _maxLimit = Math.Max(minLimit + 0.001f, maxLimit);
        _step = Math.Max(0.001f, step);
        _valueSuffix = suffix ?? "";
        _value = SnapAndClamp(initialValue);
        if (_readyDone) RefreshSlider();
    }

    public void SetRangeConfig(float minLimit, float maxLimit, float lowValue, float highValue, float step = 1f, string suffix = "")
    {
        _isRangeMode = true;
        _minLimit = minLimit;
        _maxLimit = Math.Max(minLimit + 0.001f, maxLimit);
        _step = Math.Max(0.001f, step);
        _valueSuffix = suffix ?? "";
        // Both ends are snapped and then sorted, so arguments given in reverse order still give
        // low <= high.
        var lo = SnapAndClamp(lowValue);
        var hi = SnapAndClamp(highValue);
        _rangeLow = Math.Min(lo, hi);
        _rangeHigh = Math.Max(lo, hi);
        if (_readyDone) RefreshSlider();
    }

    public void SetValue(float value, bool emitSignal = false)
    {
        var snapped = SnapAndClamp(value);
        // The change test runs on the snapped value, so moves that round to the same step don't
        // emit. The refresh runs before the emit, so listeners see the control already updated.
        var changed = !Mathf.IsEqualApprox(_value, snapped);
        _value = snapped;
        if (_readyDone && !_inRefresh)
            RefreshSlider();
        if (changed && emitSignal)
            EmitSignal(SignalName.ValueChanged, _value);
    }

    public void SetRangeValues(float lowValue, float highValue, bool emitSignal = false)
    {
        var lo = SnapAndClamp(lowValue);
        var hi = SnapAndClamp(highValue);
        var newLow = Math.Min(lo, hi);
        var newHigh = Math.Max(lo, hi);
        // A signal is emitted only if at least one end changed after snapping and sorting.
        var changed = !Mathf.IsEqualApprox(_rangeLow, newLow) || !Mathf.IsEqualApprox(_rangeHigh, newHigh);
        _rangeLow = newLow;
        _rangeHigh = newHigh;
        if (_readyDone && !_inRefresh)
            RefreshSlider();
        if (changed && emitSignal)
            EmitSignal(SignalName.RangeChanged, _rangeLow, _rangeHigh);
    }

    private void EnsureChildren()
    {
        // Each child is resolved by node name together with a scene path through
        // OfficialSkinPresets.EnsureKitChild.
        _trackBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TrackBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _fillBar = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "FillBar", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _thumbPrimary = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ThumbPrimary", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _thumbSecondary = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "ThumbSecondary", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        _leftValueLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "LeftValueLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
        _rightValueLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "RightValueLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
    }

    public void RefreshSlider()
    {
        if (!_readyDone || _inRefresh) return;
        _inRefresh = true;

        // Normalizing again here means direct field writes from the config methods are validated
        // before layout.
        NormalizeValues();

        var width = Math.Max(140f, _sliderWidth);
        const float height = 28f;
        var labelWidth = _showValueLabels ? 56f : 0f;
        // Only range mode shows the left label, so only then does the left padding reserve label
        // space. At width 280 with labels, range mode puts the track at 62 with length 156. Single
        // mode puts it at 12 with length 206.
        var leftPad = _showValueLabels && _isRangeMode ? labelWidth + 6f : 12f;
        var rightPad = _showValueLabels ? labelWidth + 6f : 12f;

        _trackStartX = leftPad;
        _trackPixelLen = Math.Max(64f, width - leftPad - rightPad);

        const float trackHeight = 16f;
        // Centres the 16px track in the 28px height, so its top is at 6.
        var trackY = (height - trackHeight) * 0.5f;

        _trackBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288");
        _trackBg.StretchFlag = 3;
        _trackBg.PatchMargins = OfficialSkinPresets.SliderTrackPatch;
        OfficialSkinPresets.ApplyBox(_trackBg, _trackStartX, trackY, _trackPixelLen, trackHeight);
        _trackBg.RefreshVisual();

        const float thumbW = 28f;
        const float thumbH = 21f;
        var thumbY = (height - thumbH) * 0.5f;

        // Guards the divisions below against a zero span.
        var span = Math.Max(0.001f, _maxLimit - _minLimit);

        if (_isRangeMode)
        {
            var normalizedLow = Mathf.Clamp((_rangeLow - _minLimit) / span, 0f, 1f);
            var normalizedHigh = Mathf.Clamp((_rangeHigh - _minLimit) / span, 0f, 1f);
            // With limits 0..100, range 20/80 and a track at 62 of length 156, xLow is 93.2 and
            // xHigh is 186.8. That gives a fill 93.6 wide.
            var xLow = _trackStartX + (normalizedLow * _trackPixelLen);
            var xHigh = _trackStartX + (normalizedHigh * _trackPixelLen);
            // Kept at least 4px wide so the fill stays visible when the handles overlap.
            var fillW = Math.Max(4f, xHigh - xLow);

            _fillBar.Visible = true;
            _fillBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
            _fillBar.StretchFlag = 3;
            _fillBar.PatchMargins = OfficialSkinPresets.SliderFillPatch;
            // The fill is inset 2px and is 12px tall, so it sits inside the 16px track.
            OfficialSkinPresets.ApplyBox(_fillBar, xLow, trackY + (2f), fillW, 12f);
            _fillBar.RefreshVisual();

            _thumbPrimary.Visible = true;
            _thumbPrimary.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320");
            _thumbPrimary.StretchFlag = 0;
            // Subtracting half the thumb width centres the thumb on the value's pixel position.
            OfficialSkinPresets.ApplyBox(_thumbPrimary, xLow - (thumbW * 0.5f), thumbY, thumbW, thumbH);
            _thumbPrimary.RefreshVisual();

            _thumbSecondary.Visible = true;
            _thumbSecondary.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320");
            _thumbSecondary.StretchFlag = 0;
            OfficialSkinPresets.ApplyBox(_thumbSecondary, xHigh - (thumbW * 0.5f), thumbY, thumbW, thumbH);
            _thumbSecondary.RefreshVisual();

            _leftValueLabel.Visible = _showValueLabels;
            if (_showValueLabels)
            {
                StyleEndpointLabel(_leftValueLabel, alignMode: 2);
                // The left label uses the padding reserved before the track start. The right label
                // starts 6px after the track end.
                OfficialSkinPresets.ApplyBox(_leftValueLabel, 0f, 0f, labelWidth, height);
                _leftValueLabel.SetContent("#Y" + FormatNumber(_rangeLow) + _valueSuffix + "#D");
            }

            _rightValueLabel.Visible = _showValueLabels;
            if (_showValueLabels)
            {
                StyleEndpointLabel(_rightValueLabel, alignMode: 0);
                OfficialSkinPresets.ApplyBox(_rightValueLabel, _trackStartX + _trackPixelLen + 6f, 0f, labelWidth, height);
                _rightValueLabel.SetContent("#Y" + FormatNumber(_rangeHigh) + _valueSuffix + "#D");
            }
        }
        else
        {
            // With limits 0..100, value 50 and a track at 12 of length 206, x is 115 and fillW is
            // 103. The fill is then drawn from 14 with width 101.
            var normalized = Mathf.Clamp((_value - _minLimit) / span, 0f, 1f);
            var x = _trackStartX + (normalized * _trackPixelLen);
            var fillW = normalized * _trackPixelLen;

            // Hidden when the value is at or next to the minimum, where a fill of 1px or less
            // would show.
            _fillBar.Visible = fillW > 1f;
            if (_fillBar.Visible)
            {
                _fillBar.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
                _fillBar.StretchFlag = 3;
                _fillBar.PatchMargins = OfficialSkinPresets.SliderFillPatch;
                OfficialSkinPresets.ApplyBox(_fillBar, _trackStartX + 2f, trackY + (2f), Math.Max(6f, fillW - 2f), 12f);
                _fillBar.RefreshVisual();
            }

            _thumbPrimary.Visible = true;
            _thumbPrimary.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320");
            _thumbPrimary.StretchFlag = 0;
            OfficialSkinPresets.ApplyBox(_thumbPrimary, x - (thumbW * 0.5f), thumbY, thumbW, thumbH);
            _thumbPrimary.RefreshVisual();

            // Single mode uses only the primary thumb and the right label.
            _thumbSecondary.Visible = false;
            _leftValueLabel.Visible = false;

            _rightValueLabel.Visible = _showValueLabels;
            if (_showValueLabels)
            {
                StyleEndpointLabel(_rightValueLabel, alignMode: 0);
                OfficialSkinPresets.ApplyBox(_rightValueLabel, _trackStartX + _trackPixelLen + 6f, 0f, labelWidth, height);
                _rightValueLabel.SetContent("#Y" + FormatNumber(_value) + _valueSuffix + "#D");
            }
        }

        var size = OfficialSkinPresets.Vec(width, height);
        // Both the minimum size and the size are set to the computed box, so parent layout
        // reserves exactly that space.
        CustomMinimumSize = size;
        Size = size;

        _inRefresh = false;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton me && me.ButtonIndex == MouseButton.Left)
        {
            if (me.Pressed)
            {
                // Position is local to this control, which is the same space as _trackStartX.
                var local = me.Position;
                var valueAtPos = PixelToValue(local.X);

                if (_isRangeMode)
                {
                    var distLow = Math.Abs(valueAtPos - _rangeLow);
                    var distHigh = Math.Abs(valueAtPos - _rangeHigh);
                    // In range mode the handle nearer to the click is grabbed. A tie goes to the
                    // low handle; for two handles that overlap, ApplyDragValue then takes the one
                    // on the side of the click.
                    _activeDragThumb = distLow <= distHigh ? 0 : 1;
                    ApplyDragValue(valueAtPos);
                }
                else
                {
                    // In single mode a press moves the thumb straight to the clicked step and
                    // emits, then starts a drag.
                    _activeDragThumb = 0;
                    SetValue(valueAtPos, emitSignal: true);
                }

                AcceptEvent();
            }
            else
            {
                // A release is consumed only if this control started a drag, so other releases
                // pass on.
                if (_activeDragThumb >= 0)
                {
                    _activeDragThumb = -1;
                    AcceptEvent();
                }
            }

            return;
        }

        // Motion is handled only while a thumb is held. PixelToValue clamps positions outside the
        // track to the ends.
        if (@event is InputEventMouseMotion mm && _activeDragThumb >= 0)
        {
            var valueAtPos = PixelToValue(mm.Position.X);
            if (_isRangeMode)
                ApplyDragValue(valueAtPos);
            else
                SetValue(valueAtPos, emitSignal: true);

            AcceptEvent();
        }
    }

    /// <summary>
    /// The dragged handle can't cross the other one. It stops at the other's value instead of
    /// swapping. While both handles sit on one value, the one on the side the pointer moves to is
    /// taken, so overlapping handles can always be pulled apart.
    /// </summary>
    private void ApplyDragValue(float candidate)
    {
        // Example: with low and high both at 50, a candidate of 60 selects thumb 1 and a candidate
        // of 40 selects thumb 0. A candidate equal to 50 keeps the current thumb.
        if (Mathf.IsEqualApprox(_rangeLow, _rangeHigh) && !Mathf.IsEqualApprox(candidate, _rangeLow))
            _activeDragThumb = candidate > _rangeHigh ? 1 : 0;
        if (_activeDragThumb == 0)
        {
            // Dragging low from 20/80 toward 90 stops at 80.
            var clampedLow = Math.Min(candidate, _rangeHigh);
            SetRangeValues(clampedLow, _rangeHigh, emitSignal: true);
        }
        else
        {
            var clampedHigh = Math.Max(candidate, _rangeLow);
            SetRangeValues(_rangeLow, clampedHigh, emitSignal: true);
        }
    }

    private float PixelToValue(float localX)
    {
        // A track of 1px or less maps every click to the minimum instead of dividing by a tiny
        // length.
        var normalized = _trackPixelLen <= 1f
            ? 0f
            : Mathf.Clamp((localX - _trackStartX) / _trackPixelLen, 0f, 1f);

        // With a track at 12 of length 206 and limits 0..100, x = 115 gives normalized 0.5 and a
        // raw value of 50, which is then snapped.
        var raw = _minLimit + (normalized * (_maxLimit - _minLimit));
        return SnapAndClamp(raw);
    }

    private float SnapAndClamp(float raw)
    {
        var safeMax = Math.Max(_minLimit + 0.001f, _maxLimit);
        // Steps are counted from the minimum, not from zero. The second clamp is needed because
        // rounding can go past the max. With limits 0..10 and step 6, a raw 10 rounds to 2 steps
        // (12) and is clamped back to 10, so the max stays reachable even when it is not a step
        // multiple.
        var clamped = Mathf.Clamp(raw, _minLimit, safeMax);

        if (_step > 0.0001f)
        {
            var steps = Mathf.Round((clamped - _minLimit) / _step);
            clamped = Mathf.Clamp(_minLimit + (steps * _step), _minLimit, safeMax);
        }

        return clamped;
    }

    private void NormalizeValues()
    {
        // A max that is not above the min becomes min + 1.
        if (_maxLimit <= _minLimit)
            _maxLimit = _minLimit + 1f;

        // Both the single value and the range pair are normalized whatever the mode, so switching
        // IsRangeMode never shows an out-of-range value.
        _value = SnapAndClamp(_value);

        var lo = SnapAndClamp(_rangeLow);
        var hi = SnapAndClamp(_rangeHigh);
        _rangeLow = Math.Min(lo, hi);
        _rangeHigh = Math.Max(lo, hi);
    }

    private static void StyleEndpointLabel(OfficialRichText label, int alignMode)
    {
        label.FontSize = 16;
        label.SingleLine = true;
        label.AlignMode = alignMode;
        label.DefaultColorRgb = 0xF5EED8;
        label.EdgeColorRgb = 0x1A120B;
        label.EdgeLen = 1;
        // Matches the 28px height RefreshSlider gives the control and the label boxes.
        label.BoundHeight = 28f;
        label.VerticalBoundAlign = 1;
    }

    private string FormatNumber(float v)
    {
        // A step of 1 or more shows whole numbers. Smaller steps show up to two decimals, so 3.333
        // shows as "3.33". The invariant culture keeps '.' as the decimal mark whatever the system
        // locale.
        if (_step >= 1f)
            return MathF.Round(v).ToString("0", CultureInfo.InvariantCulture);

        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
