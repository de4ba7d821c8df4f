/*
 * A numeric stepper control made of a minus button, an input box over a nine-slice background, a
 * plus button and an optional max button, all kept within a clamped long range. Property setters
 * and SetRange store state first and only touch the child widgets after _Ready has built them.
 * SetValue is the single path that clamps, updates the widgets and raises ValueChanged. Typed
 * text, submitted text and focus loss all feed back into that same value. ApplySkinAndLayout
 * positions the children left to right and sizes the control to fit them.
 */
using System;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialNumberStepper : Control, IOfficialInteractiveControl
{
	private long _minValue = 1;
	private long _maxValue = 99;
	private long _step = 1;
	/// <summary>
	/// Whether the max button is shown; toggling it changes the control's total width.
	/// </summary>
	private bool _showMaxButton;
	private bool _useArrowStyle;
	private float _inputWidth = 76.0f;
	private float _componentHeight = 28.0f;
	/// <summary>
	/// Default caption; the MaxButtonCaption setter also falls back to it when given null.
	/// </summary>
	private string _maxButtonCaption = "最大";
	private long _value = 1;

	[Signal]
	public delegate void ValueChangedEventHandler(long value);

	private OfficialButton _minusBtn;
	private OfficialNineSlice _inputBg;
	private OfficialInput _input;
	private OfficialButton _plusBtn;
	private OfficialButton _maxBtn;

	/// <summary>
	/// Set while this control writes text into the input, so OnInputTextChanged ignores any change
	/// event that write may raise.
	/// </summary>
	private bool _syncingInput;
	/// <summary>
	/// Guards every widget access, since the children do not exist until _Ready runs
	/// EnsureChildren.
	/// </summary>
	private bool _readyDone;
	/// <summary>
	/// Re-entrancy flag for ApplySkinAndLayout; the setters also check it so they do not restart a
	/// refresh already in progress.
	/// </summary>
	private bool _inRefresh;

	public bool BlocksRightClickClose => true;

	[Export]
	public long MinValue
	{
		get => _minValue;
		set
		{
			if (_minValue == value)
			{
				return;
			}

			_minValue = value;
			// Narrowing the range pulls the current value back inside at once, but this path
			// raises no ValueChanged signal.
			_value = ClampToBounds(_value);

			if (_readyDone && !_inRefresh)
			{
				SyncStateToWidgets();
			}
		}
	}

	[Export]
	public long MaxValue
	{
		get => _maxValue;
		set
		{
			if (_maxValue == value)
			{
				return;
			}

			_maxValue = value;
			_value = ClampToBounds(_value);

			if (_readyDone && !_inRefresh)
			{
				SyncStateToWidgets();
			}
		}
	}

	[Export]
	public long Step
	{
		get => _step;
		// Steps below 1 are raised to 1, so plus and minus always move the value.
		set => _step = Math.Max(1, value);
	}

	[Export]
	public bool ShowMaxButton
	{
		get => _showMaxButton;
		set
		{
			if (_showMaxButton == value)
			{
				return;
			}

			_showMaxButton = value;

			if (_readyDone && !_inRefresh)
			{
				// Layout runs before the sync so the max button's Visible flag is current when
				// SyncStateToWidgets reads it.
				ApplySkinAndLayout();
				SyncStateToWidgets();
			}
		}
	}

	[Export]
	public bool UseArrowStyle
	{
		get => _useArrowStyle;
		set
		{
			if (_useArrowStyle == value)
			{
				return;
			}

			_useArrowStyle = value;

			if (_readyDone && !_inRefresh)
			{
				ApplySkinAndLayout();
			}
		}
	}

	[Export]
	public float InputWidth
	{
		get => _inputWidth;
		set
		{
			if (Mathf.IsEqualApprox(_inputWidth, value))
			{
				return;
			}

			_inputWidth = value;

			if (_readyDone && !_inRefresh)
			{
				ApplySkinAndLayout();
			}
		}
	}

	[Export]
	public float ComponentHeight
	{
		get => _componentHeight;
		set
		{
			if (Mathf.IsEqualApprox(_componentHeight, value))
			{
				return;
			}

			_componentHeight = value;

			if (_readyDone && !_inRefresh)
			{
				ApplySkinAndLayout();
			}
		}
	}

	[Export]
	public string MaxButtonCaption
	{
		get => _maxButtonCaption;
		set
		{
			var captionNormalized = value ?? "最大";

			if (string.Equals(_maxButtonCaption, captionNormalized, StringComparison.Ordinal))
			{
				return;
			}

			_maxButtonCaption = captionNormalized;

			if (_readyDone && !_inRefresh)
			{
				ApplySkinAndLayout();
			}
		}
	}

	[Export]
	public long Value
	{
		get => _value;
		// Assigning Value never emits ValueChanged; only user actions and explicit SetValue calls
		// do.
		set => SetValue(value, false);
	}

	public override void _Ready()
	{
		// The container lets mouse input pass through, so only its child widgets receive clicks.
		MouseFilter = MouseFilterEnum.Ignore;
		EnsureChildren();
		_readyDone = true;
		// Clamps again here because the exported bounds and value may have been set in any order
		// before the node was ready.
		_value = ClampToBounds(_value);
		ApplySkinAndLayout();
		SyncStateToWidgets();
	}

	public void SetRange(long minValue, long maxValue, long step = 1, long? initialValue = null)
	{
		MinValue = minValue;
		// An inverted range is collapsed, so max 3 with min 5 becomes 5..5.
		MaxValue = Math.Max(minValue, maxValue);
		Step = Math.Max(1, step);
		// Without an initial value, the current value is re-clamped into the new range, with no
		// signal.
		SetValue(initialValue ?? _value, false);

		if (_readyDone)
		{
			ApplySkinAndLayout();
		}
	}

	public void SetValue(long newValue, bool emitSignal = true)
	{
		var clampedValue = ClampToBounds(newValue);
		// The change check compares against the clamped result, so a request for 150 when already
		// at max 99 counts as no change.
		var hasChanged = clampedValue != _value;
		_value = clampedValue;

		if (_readyDone)
		{
			SyncStateToWidgets();
		}

		if (hasChanged && emitSignal)
		{
			EmitSignal(SignalName.ValueChanged, _value);
		}
	}

	private void EnsureChildren()
	{
		_minusBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
			"MinusBtn",
			"res://client/scripts/ui/official_kit/OfficialButton.tscn"
		);
		_inputBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this,
			"InputBg",
			"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn"
		);
		_input = OfficialSkinPresets.EnsureKitChild<OfficialInput>(this,
			"NumberInput",
			"res://client/scripts/ui/official_kit/OfficialInput.tscn"
		);
		_plusBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
			"PlusBtn",
			"res://client/scripts/ui/official_kit/OfficialButton.tscn"
		);
		_maxBtn = OfficialSkinPresets.EnsureKitChild<OfficialButton>(this,
			"MaxBtn",
			"res://client/scripts/ui/official_kit/OfficialButton.tscn"
		);

		_minusBtn.Activated += OnMinusPressed;
		_plusBtn.Activated += OnPlusPressed;
		_maxBtn.Activated += OnMaxPressed;
		_input.ValueChanged += OnInputTextChanged;
		_input.Submitted += OnInputSubmitted;

		// The focus-exit hook is attached only when the input exposes a single-line editor;
		// otherwise edits commit only on submit.
		if (_input.SingleLineEditor != null)
		{
			_input.SingleLineEditor.FocusExited += OnInputFocusExited;
		}
	}

	public void ApplySkinAndLayout()
	{
		if (!_readyDone || _inRefresh)
		{
			return;
		}

		_inRefresh = true;

		try
		{
			// Worked layout with height 28, width 76 and boxed buttons: buttons are 28x28, the
			// input background sits at x 32, plus at x 112, and the minimum size is 140x28.
			var buttonSide = Math.Max(22.0f, ComponentHeight);
			var buttonWidth = UseArrowStyle ? 22.0f : buttonSide;
			var buttonHeight = UseArrowStyle ? 23.0f : buttonSide;
			// Centers the shorter arrow buttons vertically: with side 28 and arrow height 23, the
			// offset is 2.5.
			var buttonTopOffset = (buttonSide - buttonHeight) * 0.5f;
			var gap = 4.0f;
			var inputWidth = Math.Max(44.0f, InputWidth);

			var minusFrame = UseArrowStyle
				? "res://client/assets/官服原始/4c43e4cc723a1398ce6784ce9415cb2398bb4078aeacbeb71fe54580ed9dfbe4.tp@官服原始_20261027_4c:0x00000625:2928"
				: "res://client/assets/官服原始/1f65b4ca10d901c9ca45232b1a7028def5fdf922fe623d466e726913d633d12e.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x0000004B:2704";
			var plusFrame = UseArrowStyle
				? "res://client/assets/官服原始/b8d06e451fa0aa3bcee954e82c8f9b79558ab031a6c748e0f559ddd2dcdc8f2e.tp@官服原始_20261027_b8:0x00001373:2932"
				: "res://client/assets/官服原始/b08a29aaca4931bd848209e9214ef1b2095bf9a1ec0c64c34f4d3cce92f7b3d8.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x000001CA:3048";

			_minusBtn.StretchFlag = 0;
			OfficialSkinPresets.ApplyBox(_minusBtn, 0.0f, buttonTopOffset, buttonWidth, buttonHeight);
			_minusBtn.SetFrames(OfficialSkinPresets.Frames(minusFrame));

			var inputBgX = buttonWidth + gap;
			_inputBg.FramePaths = OfficialSkinPresets.Frames(
				"res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332"
			);
			_inputBg.StretchFlag = 3;
			_inputBg.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
			OfficialSkinPresets.ApplyBox(_inputBg, inputBgX, 0.0f, inputWidth, buttonSide);
			_inputBg.RefreshVisual();

			_input.BgFramePaths = [];
			_input.HorizonCenter = true;
			_input.FontSize = 16;
			_input.ColorRgb = 0xF5EED8;
			// The text field is inset 4 px on each side of its background, so 76 wide becomes 68
			// starting at x 36.
			OfficialSkinPresets.ApplyBox(_input, inputBgX + 4.0f, 0.0f, inputWidth - 8.0f, buttonSide);
			_input.RefreshVisual();

			var plusX = inputBgX + inputWidth + gap;
			_plusBtn.StretchFlag = 0;
			OfficialSkinPresets.ApplyBox(_plusBtn, plusX, buttonTopOffset, buttonWidth, buttonHeight);
			_plusBtn.SetFrames(OfficialSkinPresets.Frames(plusFrame));

			// Without the max button, the right edge of the plus button is the control's width.
			var maxBtnX = plusX + buttonWidth;

			_maxBtn.Visible = ShowMaxButton;

			Vector2 nextMinimumSize;
			if (ShowMaxButton)
			{
				// The max button sits 6 px after the plus button, making the 28-high example 146 +
				// 56 = 202 wide.
				var maxBtnX2 = maxBtnX + gap + 2.0f;
				var maxBtnW = 56.0f;
				_maxBtn.StretchFlag = 3;
				_maxBtn.PatchMargins = OfficialSkinPresets.GoldButtonPatch;
				_maxBtn.FontSize = 16;
				_maxBtn.ColorRgb = 0xF5EED8;
				_maxBtn.EdgeColorRgb = 0x4A1808;
				_maxBtn.EdgeLen = 1;
				_maxBtn.CaptionText = MaxButtonCaption;
				OfficialSkinPresets.ApplyBox(_maxBtn, maxBtnX2, 0.0f, maxBtnW, buttonSide);
				_maxBtn.SetFrames(OfficialSkinPresets.Frames(
					"res://client/assets/官服原始/989a1f15d30906342ef3f98b8260d5d18d90b44350a70f0908a5a73a0ab96a1e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000258:3228"
				));
				maxBtnX = maxBtnX2 + maxBtnW;
			}

			nextMinimumSize = OfficialSkinPresets.Vec(
				maxBtnX,
				buttonSide
			);

			// Both the minimum size and the actual size are set, so the control shrinks as well as
			// grows to fit.
			CustomMinimumSize = nextMinimumSize;
			Size = nextMinimumSize;
		}
		finally
		{
			_inRefresh = false;
		}
	}

	private void SyncStateToWidgets()
	{
		if (!_readyDone)
		{
			return;
		}

		_syncingInput = true;
		// The invariant culture keeps digits free of group separators, so the text parses back
		// with the same rules.
		_input.SetValue(_value.ToString(CultureInfo.InvariantCulture));
		_syncingInput = false;

		_minusBtn.SetDisabledState(_value <= MinValue);

		// Same upper bound as ClampToBounds, so the buttons disable exactly at the ends of the
		// range.
		var rangeMax = Math.Max(MinValue, MaxValue);
		_plusBtn.SetDisabledState(_value >= rangeMax);

		if (_maxBtn.Visible)
		{
			_maxBtn.SetDisabledState(_value >= rangeMax);
		}
	}

	private void OnMinusPressed()
	{
		// Relies on SetValue to clamp, so pressing minus at min + 1 with step 5 lands on min.
		var step = Math.Max(1L, Step);
		SetValue(_value - step);
	}

	private void OnPlusPressed()
	{
		var step = Math.Max(1L, Step);
		SetValue(_value + step);
	}

	private void OnMaxPressed()
	{
		SetValue(Math.Max(MinValue, MaxValue));
	}

	private void OnInputTextChanged(string newText)
	{
		if (_syncingInput)
		{
			return;
		}

		// Partial or invalid text such as "-" or "" is ignored while typing; the last good value
		// stays until commit.
		if (!long.TryParse(newText?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLong))
		{
			return;
		}

		var clampedFromInput = ClampToBounds(parsedLong);

		if (clampedFromInput == _value)
		{
			return;
		}

		// Updates the value and button states directly, without rewriting the input text, so an
		// out-of-range typed number stays visible until commit.
		_value = clampedFromInput;
		_minusBtn.SetDisabledState(_value <= MinValue);

		var rangeMax = Math.Max(MinValue, MaxValue);

		_plusBtn.SetDisabledState(_value >= rangeMax);

		if (_maxBtn.Visible)
		{
			_maxBtn.SetDisabledState(_value >= rangeMax);
		}

		// Emits on every in-range change while typing, not only on submit.
		EmitSignal(SignalName.ValueChanged, _value);
	}

	private void OnInputSubmitted(string submittedText)
	{
		CommitEditorText(submittedText);
	}

	private void OnInputFocusExited()
	{
		CommitEditorText(_input.GetValue());
	}

	private void CommitEditorText(string rawText)
	{
		if (long.TryParse(rawText?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
		{
			// Committing clamps the value and, through SyncStateToWidgets, rewrites the input
			// text, e.g. typed 500 with max 99 shows 99.
			SetValue(parsed);
			return;
		}

		// Unparsable text is discarded by restoring the input to the current value.
		SyncStateToWidgets();
	}

	private long ClampToBounds(long candidate)
	{
		// With an inverted range the upper bound falls back to MinValue, so every candidate
		// becomes MinValue.
		var upper = Math.Max(MinValue, MaxValue);
		return Math.Clamp(candidate, MinValue, upper);
	}
}
