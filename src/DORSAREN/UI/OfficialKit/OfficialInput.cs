/*
 * A Godot control that wraps a single-line LineEdit and a multi-line TextEdit child, plus an
 * optional nine-slice background, and shows one editor at a time depending on Multiline. Each
 * exported setter stores its backing field and, once the node is ready, calls RefreshVisual, which
 * re-applies layout, text, font, colors, outline and mouse and focus modes to whichever editor is
 * visible. The _inRefresh flag keeps setters and RefreshVisual from re-entering a refresh already
 * in progress. Typing in either child is forwarded as ValueChanged, and Enter in the single-line
 * editor is forwarded as Submitted. A resize only repositions the background and the visible
 * editor and does not run a full refresh.
 */
using System;
using Godot;

namespace DORSAREN.UI.OfficialKit;

[GlobalClass]
public partial class OfficialInput : Control, IOfficialInteractiveControl
{
	private string[] _bgFramePaths = Array.Empty<string>();
	private int _bgStretchFlag = 3;
	private Vector4I _bgPatchMargins = Vector4I.Zero;
	private bool _multiline;
	private string _initialText = "";
	private string _placeholderText = "";
	private string _fontPath = "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
	private int _fontSize = 16;
	private int _colorRgb = 0xFFFFFF;
	/// <summary>
	/// -1 means no separate placeholder color: RefreshVisual then uses ColorRgb at alpha 168
	/// instead of this value at alpha 192.
	/// </summary>
	private int _placeholderColorRgb = -1;
	private int _edgeLen;
	private int _edgeColorRgb = 0x1A120B;
	private int _maxLength;
	private bool _isReadOnly;
	private bool _horizonCenter;
	private Vector2 _textOffset = Vector2.Zero;
	private OfficialNineSlice _bg;
	private LineEdit _singleEdit;
	private TextEdit _multiEdit;
	/// <summary>
	/// True only while RefreshVisual runs; setters skip their refresh while it is set, and a nested
	/// RefreshVisual call returns at once.
	/// </summary>
	private bool _inRefresh;

	/// <summary>
	/// Right-click close is blocked only while the field is editable.
	/// </summary>
	public bool BlocksRightClickClose => !IsReadOnly;

	[Export] public string[] BgFramePaths
	{
		get => _bgFramePaths;
		set
		{
			// A null value becomes an empty array, which hides the background. This setter has no
			// equality check, so assigning the same array still triggers a refresh.
			_bgFramePaths = value ?? Array.Empty<string>();
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int BgStretchFlag
	{
		get => _bgStretchFlag;
		set
		{
			if (_bgStretchFlag == value) return;
			_bgStretchFlag = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public Vector4I BgPatchMargins
	{
		get => _bgPatchMargins;
		set
		{
			if (_bgPatchMargins == value) return;
			_bgPatchMargins = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public bool Multiline
	{
		get => _multiline;
		set
		{
			if (_multiline == value) return;
			_multiline = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public string InitialText
	{
		get => _initialText;
		set
		{
			string t = value ?? "";
			if (string.Equals(_initialText, t, StringComparison.Ordinal)) return;
			_initialText = t;
			// Pushes the text into both editors through SetValue without restyling. Before the
			// node is ready the value is only stored, and _Ready applies it.
			if (IsNodeReady() && !_inRefresh) SetValue(t);
		}
	}

	[Export] public string TextValue
	{
		// Returns the stored field, not the live editor text, so it does not reflect typing;
		// GetValue reads the editor itself.
		get => InitialText;
		set => InitialText = value ?? "";
	}

	[Export] public string PlaceholderText
	{
		get => _placeholderText;
		set
		{
			string t = value ?? "";
			if (string.Equals(_placeholderText, t, StringComparison.Ordinal)) return;
			_placeholderText = t;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public string FontPath
	{
		get => _fontPath;
		set
		{
			// A null value falls back to the default font path.
			string t = value ?? "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
			if (string.Equals(_fontPath, t, StringComparison.Ordinal)) return;
			_fontPath = t;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int FontSize
	{
		get => _fontSize;
		set
		{
			if (_fontSize == value) return;
			_fontSize = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int ColorRgb
	{
		get => _colorRgb;
		set
		{
			if (_colorRgb == value) return;
			_colorRgb = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int TextColorRgb
	{
		get => ColorRgb;
		set => ColorRgb = value;
	}

	[Export] public int PlaceholderColorRgb
	{
		get => _placeholderColorRgb;
		set
		{
			if (_placeholderColorRgb == value) return;
			_placeholderColorRgb = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int EdgeLen
	{
		get => _edgeLen;
		set
		{
			if (_edgeLen == value) return;
			_edgeLen = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int EdgeColorRgb
	{
		get => _edgeColorRgb;
		set
		{
			if (_edgeColorRgb == value) return;
			_edgeColorRgb = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public int MaxLength
	{
		get => _maxLength;
		set
		{
			if (_maxLength == value) return;
			_maxLength = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public bool IsReadOnly
	{
		get => _isReadOnly;
		set
		{
			if (_isReadOnly == value) return;
			_isReadOnly = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	public bool Editable
	{
		get => !IsReadOnly;
		set => IsReadOnly = !value;
	}

	[Export] public bool HorizonCenter
	{
		get => _horizonCenter;
		set
		{
			if (_horizonCenter == value) return;
			_horizonCenter = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	[Export] public Vector2 TextOffset
	{
		get => _textOffset;
		set
		{
			if (_textOffset == value) return;
			_textOffset = value;
			if (IsNodeReady() && !_inRefresh) RefreshVisual();
		}
	}

	/// <summary>
	/// Null before _Ready, or when the scene has no child with the expected name.
	/// </summary>
	public LineEdit SingleLineEditor => _singleEdit;

	public TextEdit MultiLineEditor => _multiEdit;

	[Signal]
	public delegate void ValueChangedEventHandler(string newText);

	[Signal]
	public delegate void SubmittedEventHandler(string submittedText);

	public override void _Ready()
	{
		// Children are looked up by fixed names and any of them may be missing, so every later use
		// checks for null.
		_bg = GetNodeOrNull<OfficialNineSlice>("Bg");
		_singleEdit = GetNodeOrNull<LineEdit>("SingleEdit");
		_multiEdit = GetNodeOrNull<TextEdit>("MultiEdit");
		if (_singleEdit != null)
		{
			_singleEdit.TextChanged += (txt) => EmitSignal(SignalName.ValueChanged, txt);
			_singleEdit.TextSubmitted += (txt) => EmitSignal(SignalName.Submitted, txt);
		}
		if (_multiEdit != null)
		{
			// TextEdit's TextChanged carries no argument, so the current Text is read when the
			// signal fires.
			_multiEdit.TextChanged += () => EmitSignal(SignalName.ValueChanged, _multiEdit.Text);
		}
		// Loads the initial text into both editors before styling, so the first refresh finds it
		// whichever editor is visible.
		SetValue(InitialText);
		RefreshVisual();
	}

	public string GetValue()
	{
		// Reads the editor that matches Multiline; if that editor is missing, the result is an
		// empty string.
		if (!Multiline)
		{
			return _singleEdit?.Text ?? "";
		}
		return _multiEdit?.Text ?? "";
	}

	public string GetText() => GetValue();

	public void SetValue(string text)
	{
		// Writes to both editors, so toggling Multiline later still shows the same text, and keeps
		// _initialText in step for TextValue.
		_initialText = text ?? "";
		if (_singleEdit != null)
		{
			_singleEdit.Text = _initialText;
		}
		if (_multiEdit != null)
		{
			_multiEdit.Text = _initialText;
		}
	}

	public void SetText(string text) => SetValue(text);

	public void RefreshVisual()
	{
		// The finally block clears the flag even if styling throws, so later refreshes are not
		// locked out.
		if (_inRefresh) return;
		_inRefresh = true;
		try
		{
			// A read-only field ignores the mouse and cannot take focus, on this control and on
			// both editors.
			MouseFilterEnum mouse = IsReadOnly ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
			FocusModeEnum focus = IsReadOnly ? FocusModeEnum.None : FocusModeEnum.All;
			MouseFilter = mouse;

			if (_bg != null)
			{
				bool hasSkin = BgFramePaths != null && BgFramePaths.Length > 0;
				_bg.Visible = hasSkin;
				if (hasSkin)
				{
					_bg.Position = Vector2.Zero;
					_bg.Size = Size;
					_bg.StretchFlag = BgStretchFlag;
					_bg.PatchMargins = BgPatchMargins;
					_bg.SetFrames(BgFramePaths);
				}
			}

			Font font = OfficialKitAssets.GetFont(FontPath);
			// Font size is clamped to at least 8; for example, FontSize 0 renders at 8.
			int fs = Math.Max(8, FontSize);
			Color col = OfficialKitAssets.Rgb(ColorRgb, 255);
			Color ph = PlaceholderColorRgb >= 0 ? OfficialKitAssets.Rgb(PlaceholderColorRgb, 192) : OfficialKitAssets.Rgb(ColorRgb, 168);
			Color eg = OfficialKitAssets.Rgb(EdgeColorRgb, 255);
			int edge = Math.Max(0, EdgeLen);
			Vector2 off = TextOffset;
			// The editor fills the area right and below the offset, with a floor of 4 on each
			// axis. For example, Size 200x30 with TextOffset (6,4) gives 194x26, and an offset of
			// 250 on X gives width 4.
			Vector2 inner = OfficialSkinPresets.Vec(Math.Max(4f, Size.X - TextOffset.X), Math.Max(4f, Size.Y - TextOffset.Y));
			// Visibility is read here, before it is reassigned below. After Multiline flips, the
			// text therefore comes from the editor that was shown and moves into the newly shown
			// one.
			string text = _singleEdit != null && _singleEdit.Visible ? _singleEdit.Text
				: _multiEdit != null && _multiEdit.Visible ? _multiEdit.Text : InitialText;

			if (_singleEdit != null)
			{
				_singleEdit.MouseFilter = mouse;
				_singleEdit.FocusMode = focus;
				// Only the visible editor is restyled; the hidden one keeps its old layout and
				// styling until it is shown again.
				_singleEdit.Visible = !Multiline;
				if (!Multiline)
				{
					_singleEdit.Position = off;
					_singleEdit.Size = inner;
					// Each refresh writes the text of the previously visible editor into the visible
					// editor, so a style change such as FontSize keeps what the user typed.
					_singleEdit.Text = text;
					_singleEdit.PlaceholderText = PlaceholderText;
					// Negative values clamp to 0, which LineEdit treats as no length limit. The
					// multi-line editor gets no length limit at all.
					_singleEdit.MaxLength = Math.Max(0, MaxLength);
					_singleEdit.Editable = !IsReadOnly;
					_singleEdit.Alignment = HorizonCenter ? HorizontalAlignment.Center : HorizontalAlignment.Left;
					if (font != null)
					{
						_singleEdit.AddThemeFontOverride("font", font);
					}
					_singleEdit.AddThemeFontSizeOverride("font_size", fs);
					ClassicPanelTemplate.ApplyColor(_singleEdit, "font_color", col);
					// The uneditable color matches the normal one, so read-only text keeps the
					// same color.
					ClassicPanelTemplate.ApplyColor(_singleEdit, "font_uneditable_color", col);
					ClassicPanelTemplate.ApplyColor(_singleEdit, "font_placeholder_color", ph);
					ClassicPanelTemplate.ApplyColor(_singleEdit, "caret_color", col);
					ClassicPanelTemplate.ApplyConstant(_singleEdit, "outline_size", edge);
					ClassicPanelTemplate.ApplyColor(_singleEdit, "font_outline_color", eg);
					_singleEdit.SelfModulate = ClassicColorRules.WHITE;
				}
			}

			if (_multiEdit != null)
			{
				_multiEdit.MouseFilter = mouse;
				_multiEdit.FocusMode = focus;
				_multiEdit.Visible = Multiline;
				if (Multiline)
				{
					_multiEdit.Position = off;
					_multiEdit.Size = inner;
					_multiEdit.Text = text;
					_multiEdit.PlaceholderText = PlaceholderText;
					// HorizonCenter and MaxLength are not applied here; they only affect the
					// single-line editor.
					_multiEdit.Editable = !IsReadOnly;
					if (font != null)
					{
						_multiEdit.AddThemeFontOverride("font", font);
					}
					_multiEdit.AddThemeFontSizeOverride("font_size", fs);
					ClassicPanelTemplate.ApplyColor(_multiEdit, "font_color", col);
					ClassicPanelTemplate.ApplyColor(_multiEdit, "font_readonly_color", col);
					ClassicPanelTemplate.ApplyColor(_multiEdit, "font_placeholder_color", ph);
					ClassicPanelTemplate.ApplyColor(_multiEdit, "caret_color", col);
					ClassicPanelTemplate.ApplyConstant(_multiEdit, "outline_size", edge);
					ClassicPanelTemplate.ApplyColor(_multiEdit, "font_outline_color", eg);
					_multiEdit.SelfModulate = ClassicColorRules.WHITE;
				}
			}
		}
		finally
		{
			_inRefresh = false;
		}
	}

	public override void _Notification(int what)
	{
		// Reacts only to resizes that happen after the node is ready; all other notifications are
		// ignored.
		if (what != NotificationResized || !IsNodeReady()) return;
		// Only size and patch settings are re-applied to a visible background; its frames are not
		// reloaded.
		if (_bg != null && _bg.Visible)
		{
			_bg.Position = Vector2.Zero;
			_bg.Size = Size;
			_bg.StretchFlag = BgStretchFlag;
			_bg.PatchMargins = BgPatchMargins;
		}
		// Uses the same inner-size formula as RefreshVisual, so a resize and a refresh give the
		// same layout without touching text or styling.
		Vector2 inner = OfficialSkinPresets.Vec(Math.Max(4f, Size.X - TextOffset.X), Math.Max(4f, Size.Y - TextOffset.Y));
		if (_singleEdit != null && _singleEdit.Visible)
		{
			_singleEdit.Position = TextOffset;
			_singleEdit.Size = inner;
		}
		if (_multiEdit != null && _multiEdit.Visible)
		{
			_multiEdit.Position = TextOffset;
			_multiEdit.Size = inner;
		}
	}
}
