/*
 * Draws a vertical scroll bar from up to four optional children named Track, UpButton, DownButton
 * and ThumbButton. Each child is shown only when its frame list is non-empty, and the bar keeps a
 * 0..1 scroll ratio in step with them. RefreshVisual lays out the track and arrows, then passes
 * the arrow heights to UpdateThumbPosition, which sizes the thumb from PageFraction and places it
 * along the remaining rail by ScrollRatio. Arrow clicks, the mouse wheel and thumb drags all go
 * through SetScrollRatio with emit set, so user input raises RatioChanged while host calls stay
 * silent by default. Resizing reruns the full layout.
 */
using Godot;
using System;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Official-skin vertical scroll bar: thin track plus up / down arrow buttons and a draggable thumb.
///
/// This control is generic: it does not bind itself to a particular scroll-view. The owning content
/// connects to <see cref="RatioChanged"/> and forwards the new ratio to its own list. Conversely the host
/// updates <see cref="ScrollRatio"/> and <see cref="PageFraction"/> when its list scrolls or its content
/// size changes; SetScrollRatio() refreshes the thumb's vertical position.
/// </summary>
[GlobalClass]
public partial class OfficialScrollBar : Control, IOfficialInteractiveControl
{
	public bool BlocksRightClickClose => true;

	/// <summary>Track frames; the track is hidden when none are set.</summary>
	[Export] public string[] TrackFramePaths { get; set; } = Array.Empty<string>();
	[Export] public int TrackStretchFlag { get; set; } = 2;
	[Export] public Vector4I TrackPatchMargins { get; set; } = Vector4I.Zero;

	[Export] public string[] UpButtonFrames { get; set; } = Array.Empty<string>();
	[Export] public Vector2 UpButtonSize { get; set; } = Vector2.Zero;

	[Export] public string[] DownButtonFrames { get; set; } = Array.Empty<string>();
	[Export] public Vector2 DownButtonSize { get; set; } = Vector2.Zero;

	[Export] public string[] ThumbButtonFrames { get; set; } = Array.Empty<string>();
	[Export] public int ThumbStretchFlag { get; set; } = 2;
	[Export] public Vector4I ThumbPatchMargins { get; set; } = Vector4I.Zero;
	[Export] public Vector2 ThumbMinSize { get; set; } = Vector2.Zero;

	/// <summary>Position along the scroll range, 0=top/min .. 1=bottom/max.</summary>
	private float _scrollRatio;
	/// <summary>
	/// The setter clamps to 0..1 and ignores near-equal values, so repeated host updates cause no
	/// re-layout. It moves the thumb only once the node is ready, because the child references are
	/// filled in _Ready.
	/// </summary>
	[Export(PropertyHint.Range, "0,1,0.001")]
	public float ScrollRatio
	{
		get => _scrollRatio;
		set
		{
			float clamped = Mathf.Clamp(value, 0f, 1f);
			if (Mathf.IsEqualApprox(_scrollRatio, clamped))
				return;
			_scrollRatio = clamped;
			if (IsNodeReady())
				UpdateThumbPosition();
		}
	}

	/// <summary>Visible portion of the scroll range as a fraction of total. Drives thumb length.</summary>
	private float _pageFraction = 0.25f;
	/// <summary>
	/// The lower bound of 0.05 keeps the fraction positive. The thumb height calculation later
	/// raises any value below 0.1 to 0.1.
	/// </summary>
	[Export(PropertyHint.Range, "0.05,1,0.01")]
	public float PageFraction
	{
		get => _pageFraction;
		set
		{
			float clamped = Mathf.Clamp(value, 0.05f, 1f);
			if (Mathf.IsEqualApprox(_pageFraction, clamped))
				return;
			_pageFraction = clamped;
			if (IsNodeReady())
				UpdateThumbPosition();
		}
	}

	/// <summary>Click delta on the up / down arrows as a fraction of total range.</summary>
	[Export] public float StepRatio { get; set; } = 0.10f;

	private OfficialNineSlice? _track;
	private OfficialButton? _upBtn;
	private OfficialButton? _downBtn;
	private OfficialButton? _thumbBtn;

	/// <summary>
	/// On press, the mouse Y and the ratio are captured here. Each motion event then computes an
	/// absolute ratio from the total offset rather than adding up per-event deltas.
	/// </summary>
	private bool _draggingThumb;
	private float _dragStartMouseY;
	private float _dragStartRatio;

	[Signal]
	public delegate void RatioChangedEventHandler(float ratio);

	public override void _Ready()
	{
		// Children are looked up by fixed names and any of them may be absent, so every later use
		// checks for null.
		_track = GetNodeOrNull<OfficialNineSlice>("Track");
		_upBtn = GetNodeOrNull<OfficialButton>("UpButton");
		_downBtn = GetNodeOrNull<OfficialButton>("DownButton");
		_thumbBtn = GetNodeOrNull<OfficialButton>("ThumbButton");
		MouseFilter = MouseFilterEnum.Stop;

		if (_upBtn is not null)
			_upBtn.Activated += () => SetScrollRatio(ScrollRatio - StepRatio, emit: true);
		if (_downBtn is not null)
			_downBtn.Activated += () => SetScrollRatio(ScrollRatio + StepRatio, emit: true);
		if (_thumbBtn is not null)
			_thumbBtn.GuiInput += OnThumbGuiInput;

		// This is the first layout pass; until now the property setters skipped thumb updates.
		RefreshVisual();
	}

	/// <summary>
	/// Emit defaults to false, so a host forwarding its own scroll position does not get the change
	/// echoed back through RatioChanged. An unchanged ratio still repositions the thumb, which lets
	/// callers use this method to resync after layout changes.
	/// </summary>
	public void SetScrollRatio(float ratio, bool emit = false)
	{
		float clamped = Mathf.Clamp(ratio, 0f, 1f);
		if (Mathf.IsEqualApprox(ScrollRatio, clamped))
		{
			UpdateThumbPosition();
			return;
		}
		ScrollRatio = clamped;
		UpdateThumbPosition();
		if (emit)
			EmitSignal(SignalName.RatioChanged, ScrollRatio);
	}

	public void RefreshVisual()
	{
		if (_track is not null)
		{
			bool trackVisible = TrackFramePaths is { Length: > 0 };
			_track.Visible = trackVisible;
			if (trackVisible)
			{
				Vector4I trackMargins = TrackPatchMargins;
				int trackStretch = TrackStretchFlag;
				// A zero margin on this one track asset path is replaced by the preset vertical
				// patch with stretch mode 3. Any explicitly set margin takes precedence.
				if (trackMargins == Vector4I.Zero && string.Equals(
					TrackFramePaths[0],
					"res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312",
					StringComparison.Ordinal))
				{
					trackMargins = OfficialSkinPresets.ScrollTrackVerticalPatch;
					trackStretch = 3;
				}

				_track.Position = Vector2.Zero;
				_track.Size = Size;
				_track.StretchFlag = trackStretch;
				_track.PatchMargins = trackMargins;
				_track.SetFrames(TrackFramePaths);
			}
		}

		float topInset = 0f;
		if (_upBtn is not null)
		{
			bool upVisible = UpButtonFrames is { Length: > 0 };
			_upBtn.Visible = upVisible;
			if (upVisible)
			{
				// An unset size falls back to a square as wide as the bar. Its height becomes the
				// top inset of the rail.
				Vector2 upSize = UpButtonSize != Vector2.Zero ? UpButtonSize : new Vector2(Size.X, Size.X);
				_upBtn.Position = new Vector2((Size.X - upSize.X) * 0.5f, 0f);
				_upBtn.Size = upSize;
				_upBtn.SetFrames(UpButtonFrames);
				topInset = upSize.Y;
			}
		}

		float bottomInset = 0f;
		if (_downBtn is not null)
		{
			bool downVisible = DownButtonFrames is { Length: > 0 };
			_downBtn.Visible = downVisible;
			if (downVisible)
			{
				Vector2 downSize = DownButtonSize != Vector2.Zero ? DownButtonSize : new Vector2(Size.X, Size.X);
				_downBtn.Size = downSize;
				// Math.Max keeps the down arrow from rising above the up arrow when the bar is
				// shorter than both arrows together.
				_downBtn.Position = new Vector2((Size.X - downSize.X) * 0.5f, Math.Max(topInset, Size.Y - downSize.Y));
				_downBtn.SetFrames(DownButtonFrames);
				bottomInset = downSize.Y;
			}
		}

		if (_thumbBtn is not null)
		{
			bool thumbVisible = ThumbButtonFrames is { Length: > 0 };
			_thumbBtn.Visible = thumbVisible;
			if (thumbVisible)
			{
				Vector4I thumbMargins = ThumbPatchMargins;
				int thumbStretch = ThumbStretchFlag;
				// This applies the same preset substitution as the track, but for one specific
				// thumb asset path.
				if (thumbMargins == Vector4I.Zero && string.Equals(
					ThumbButtonFrames[0],
					"res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796",
					StringComparison.Ordinal))
				{
					thumbMargins = OfficialSkinPresets.ScrollThumbVerticalPatch;
					thumbStretch = 3;
				}

				_thumbBtn.StretchFlag = thumbStretch;
				_thumbBtn.PatchMargins = thumbMargins;
				_thumbBtn.SetFrames(ThumbButtonFrames);
			}
		}

		// The freshly computed insets are passed in here. Other callers pass none, and the -1
		// default makes UpdateThumbPosition read the insets from the visible arrows instead.
		UpdateThumbPosition(topInset, bottomInset);
	}

	private void UpdateThumbPosition(float topInset = -1f, float bottomInset = -1f)
	{
		if (_thumbBtn is null || !_thumbBtn.Visible)
			return;

		if (topInset < 0f)
			topInset = _upBtn is not null && _upBtn.Visible ? _upBtn.Size.Y : 0f;
		if (bottomInset < 0f)
			bottomInset = _downBtn is not null && _downBtn.Visible ? _downBtn.Size.Y : 0f;

		// For example, with a 16x200 bar and 16 px arrows, the rail is 168 px. A PageFraction of
		// 0.25 gives a 42 px thumb and 126 px of travel, so a ratio of 0.5 puts the thumb top at
		// 16 + 63 = 79.
		float railHeight = Math.Max(0f, Size.Y - topInset - bottomInset);
		// With no minimum set, the thumb is at least 24 px tall, or the rail height if the rail is
		// shorter than that.
		float minHeight = ThumbMinSize.Y > 0 ? ThumbMinSize.Y : Math.Min(24f, railHeight);
		float thumbWidth = ThumbMinSize.X > 0 ? ThumbMinSize.X : Size.X;
		// The height is the page share of the rail, but never below minHeight. Math.Max in the
		// upper bound lets minHeight win even when it exceeds the rail.
		float thumbHeight = Mathf.Clamp(railHeight * Mathf.Clamp(PageFraction, 0.1f, 1f), minHeight, Math.Max(minHeight, railHeight));
		float travel = Math.Max(0f, railHeight - thumbHeight);
		_thumbBtn.Size = new Vector2(thumbWidth, thumbHeight);
		_thumbBtn.Position = new Vector2(
			(Size.X - thumbWidth) * 0.5f,
			topInset + travel * ScrollRatio);
	}

	private void OnThumbGuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
		{
			if (mb.Pressed)
			{
				_draggingThumb = true;
				_dragStartMouseY = GetGlobalMousePosition().Y;
				_dragStartRatio = ScrollRatio;
				AcceptEvent();
			}
			else
			{
				_draggingThumb = false;
			}
		}
		else if (@event is InputEventMouseMotion && _draggingThumb)
		{
			float topInset = _upBtn is not null && _upBtn.Visible ? _upBtn.Size.Y : 0f;
			float bottomInset = _downBtn is not null && _downBtn.Visible ? _downBtn.Size.Y : 0f;
			// This divides by the rail minus the thumb height, the same travel used for placement,
			// so the thumb follows the cursor. With 126 px of travel, a 63 px drag adds 0.5. The
			// floor of 1 avoids division by zero when the thumb fills the rail.
			float railHeight = Math.Max(1f, Size.Y - topInset - bottomInset - (_thumbBtn?.Size.Y ?? 0f));
			float deltaY = GetGlobalMousePosition().Y - _dragStartMouseY;
			SetScrollRatio(_dragStartRatio + deltaY / railHeight, emit: true);
			AcceptEvent();
		}
	}

	public override void _GuiInput(InputEvent @event)
	{
		// Wheel steps anywhere over the bar use the same StepRatio as the arrows. Only presses
		// count, since the wheel reports a press and a release for each notch.
		if (@event is InputEventMouseButton mb && mb.Pressed)
		{
			if (mb.ButtonIndex == MouseButton.WheelUp)
			{
				SetScrollRatio(ScrollRatio - StepRatio, emit: true);
				AcceptEvent();
			}
			else if (mb.ButtonIndex == MouseButton.WheelDown)
			{
				SetScrollRatio(ScrollRatio + StepRatio, emit: true);
				AcceptEvent();
			}
		}
	}

	public override void _Notification(int what)
	{
		// A size change invalidates the track size, the arrow positions and the thumb rail, so the
		// whole layout is rebuilt.
		if (what == NotificationResized)
			RefreshVisual();
	}
}
