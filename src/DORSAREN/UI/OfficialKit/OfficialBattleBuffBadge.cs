/*
 * Draws a fixed 148×54 battle status badge: a slot frame with an icon on the left, a stack marker
 * and a corner badge on the icon, and a title plus a turn pill on the right. The exported setters
 * normalize the incoming value and redraw only when it actually changed and the node is ready.
 * Configure, SetPermanentRedDotMode and SetStackAndTurns write several fields at once and then
 * redraw a single time. Every redraw goes through RefreshBuffBadge, which creates any missing
 * child through EnsureChildren first, so it works whether it runs from _Ready or later.
 */
using System;
using System.Globalization;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>战斗状态徽标 — 槽位框 + 图标 + 右上角层数角标 + 右侧名称与回合药丸。</summary>
[GlobalClass]
[Godot.ScriptPath("res://client/scripts/ui/official_kit/OfficialBattleBuffBadge.cs")]
public partial class OfficialBattleBuffBadge : Control
{
	/// <summary>
	/// These defaults are what the badge renders if nothing configures it before _Ready.
	/// </summary>
	private string _buffTitle = "金刚护法";
	private string _iconSpec = "res://client/assets/官服原始/fad488ff2306eb9f5dbb7e811d4edf482174ea9e3b3141bf6baf783f12a3bb88.sp@官服原始_20261027_fa:0x000013fd:2432";
	private int _stackCount = 3;
	private int _remainingTurns = 4;
	private bool _isPermanent;
	private bool _showRedDot;

	private OfficialNineSlice _slotBg;
	private OfficialNineSlice _iconSlice;
	private OfficialNineSlice _atlasCornerBg;
	private OfficialRichText _atlasCornerLabel;
	private OfficialNineSlice _turnPillBg;
	private OfficialRichText _turnLabel;
	private OfficialBadge _cornerBadge;
	private OfficialRichText _titleLabel;
	/// <summary>
	/// Set while RefreshBuffBadge runs, so setters and nested calls cannot start a second redraw
	/// during the first.
	/// </summary>
	private bool _inRefresh;

	[Export]
	public string BuffTitle
	{
		get => _buffTitle;
		set
		{
			var next = value ?? string.Empty;
			if (string.Equals(_buffTitle, next, StringComparison.Ordinal))
			{
				return;
			}

			_buffTitle = next;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	[Export]
	public string IconSpec
	{
		get => _iconSpec;
		set
		{
			// A null or blank value restores the default icon spec instead of clearing the icon.
			var next = string.IsNullOrWhiteSpace(value) ? "res://client/assets/官服原始/fad488ff2306eb9f5dbb7e811d4edf482174ea9e3b3141bf6baf783f12a3bb88.sp@官服原始_20261027_fa:0x000013fd:2432" : value;
			if (string.Equals(_iconSpec, next, StringComparison.Ordinal))
			{
				return;
			}

			_iconSpec = next;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	[Export]
	public int StackCount
	{
		get => _stackCount;
		set
		{
			// Negative counts clamp to 0, so a setter given -2 stores 0 and skips the redraw if 0
			// was already stored.
			var next = Math.Max(0, value);
			if (_stackCount == next)
			{
				return;
			}

			_stackCount = next;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	[Export]
	public int RemainingTurns
	{
		get => _remainingTurns;
		set
		{
			var next = Math.Max(0, value);
			if (_remainingTurns == next)
			{
				return;
			}

			_remainingTurns = next;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	[Export]
	public bool IsPermanent
	{
		get => _isPermanent;
		set
		{
			if (_isPermanent == value)
			{
				return;
			}

			_isPermanent = value;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	[Export]
	public bool ShowRedDot
	{
		get => _showRedDot;
		set
		{
			if (_showRedDot == value)
			{
				return;
			}

			_showRedDot = value;

			if (IsNodeReady() && !_inRefresh)
			{
				RefreshBuffBadge();
			}
		}
	}

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;

		EnsureChildren();
		RefreshBuffBadge();
	}

	/// <summary>
	/// Writes the fields directly and redraws at most once, instead of once for each setter. A null
	/// or blank iconSpec keeps the current icon rather than resetting it to the default.
	/// </summary>
	public void Configure(string buffTitle, int stacks, int remainingTurns, bool isPermanent, bool showRedDot = false, string iconSpec = null)
	{
		_buffTitle = buffTitle ?? string.Empty;
		_stackCount = Math.Max(0, stacks);
		_remainingTurns = Math.Max(0, remainingTurns);
		_isPermanent = isPermanent;
		_showRedDot = showRedDot;

		if (!string.IsNullOrWhiteSpace(iconSpec))
		{
			_iconSpec = iconSpec;
		}

		if (IsNodeReady())
		{
			RefreshBuffBadge();
		}
	}

	/// <summary>
	/// Stacks and turns are left untouched, so they reappear once permanent and red-dot mode are
	/// both turned off.
	/// </summary>
	public void SetPermanentRedDotMode(bool permanent, bool showRedDot = true)
	{
		_isPermanent = permanent;
		_showRedDot = showRedDot;

		if (IsNodeReady())
		{
			RefreshBuffBadge();
		}
	}

	/// <summary>
	/// Also clears permanent and red-dot mode, because the numeric corner and pill text only show
	/// when neither flag is set.
	/// </summary>
	public void SetStackAndTurns(int stacks, int remainingTurns)
	{
		_isPermanent = false;
		_showRedDot = false;
		_stackCount = Math.Max(0, stacks);
		_remainingTurns = Math.Max(0, remainingTurns);

		if (IsNodeReady())
		{
			RefreshBuffBadge();
		}
	}

	/// <summary>
	/// Fixed-layout redraw that reapplies every child's box, frames and text each call. Its output
	/// depends only on the current field values.
	/// </summary>
	public void RefreshBuffBadge()
	{
		if (_inRefresh)
		{
			return;
		}

		_inRefresh = true;

		try
		{
			// Runs first so the children exist even when this is called before _Ready.
			EnsureChildren();

			var root = OfficialSkinPresets.Vec(148f, 54f);
			CustomMinimumSize = root;
			Size = root;

			OfficialSkinPresets.ApplyBox(_slotBg, 0f, 4f, 44f, 44f);
			_slotBg.RefreshVisual();

			_iconSlice.FramePaths = OfficialSkinPresets.Frames(_iconSpec);
			OfficialSkinPresets.ApplyBox(_iconSlice, 4f, 8f, 36f, 36f);
			_iconSlice.RefreshVisual();

			// A red dot replaces the numeric display in either permanent or red-dot mode.
			var permanentDot = _isPermanent || _showRedDot;
			// For example, with 3 stacks and no dot the atlas corner shows "3" plus the stack
			// suffix. With 0 stacks, or in dot mode, it stays hidden.
			var useAtlasCorner = !permanentDot && _stackCount > 0;
			var atlasFrames = OfficialSkinPresets.ResolveStaticUiFrames(OfficialStaticUiAssets.UiTex.BattleStatusBuffAtlas);
			_atlasCornerBg.Visible = useAtlasCorner;
			_atlasCornerLabel.Visible = useAtlasCorner;
			if (useAtlasCorner)
			{
				// When the static atlas has no frames, a fallback texture is used with the
				// red-square patch margins. Atlas frames are drawn with zero margins.
				var cornerTex = atlasFrames.Length > 0
					? atlasFrames
					: OfficialSkinPresets.Frames("res://client/assets/官服原始/3470c30e5abbb27ac104e7a877d65bfa8747ef1449aa85abd82e59db85474ea5.tp@官服原始_20261027_34:0x00000AA1:2996");
				_atlasCornerBg.FramePaths = cornerTex;
				_atlasCornerBg.PatchMargins = atlasFrames.Length > 0
					? Vector4I.Zero
					: OfficialSkinPresets.RedSquareButtonPatch;
				OfficialSkinPresets.ApplyBox(_atlasCornerBg, 2f, 4f, 24f, 16f);
				_atlasCornerBg.RefreshVisual();

				OfficialSkinPresets.ApplyBox(_atlasCornerLabel, 2f, 4f, 24f, 16f);
				_atlasCornerLabel.BoundHeight = 16f;
				_atlasCornerLabel.SetContent(_stackCount.ToString(CultureInfo.InvariantCulture) + "层");
			}

			if (permanentDot)
			{
				_cornerBadge.SetDot(true);
			}
			else
			{
				// The corner badge shows stacks when there is more than one, otherwise turns. 3
				// stacks and 4 turns gives 3, and 1 stack and 4 turns gives 4.
				_cornerBadge.SetCount(_stackCount > 1 ? _stackCount : _remainingTurns);
			}

			// Lets the badge overhang the slot's right edge at x=44 by about 55% of its current
			// width. A 20-pixel-wide badge lands at x=33.
			_cornerBadge.Position = OfficialSkinPresets.Vec(44f - (_cornerBadge.Size.X * 0.55f), 0f);
			_cornerBadge.RefreshBadge();

			const float pillX = 54f;
			// The right column takes the space after the 54-pixel icon column, 148 − 54 = 94
			// pixels.
			const float pillW = 148f - pillX;

			OfficialSkinPresets.ApplyBox(_titleLabel, pillX, 4f, pillW, 20f);
			_titleLabel.BoundHeight = 20f;
			// A blank title falls back to a fixed placeholder, so the label is never empty.
			_titleLabel.SetContent(string.IsNullOrWhiteSpace(_buffTitle) ? "状态" : _buffTitle);

			// A non-permanent badge turns its pill red on the last turn or at 0 turns. Red-dot
			// mode alone also makes it red through permanentDot.
			var redTurnPill = !_isPermanent && _remainingTurns <= 1;
			_turnPillBg.FramePaths = OfficialSkinPresets.Frames(
				redTurnPill || permanentDot
					? "res://client/assets/官服原始/3470c30e5abbb27ac104e7a877d65bfa8747ef1449aa85abd82e59db85474ea5.tp@官服原始_20261027_34:0x00000AA1:2996"
					: "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
			_turnPillBg.PatchMargins = redTurnPill || permanentDot ? OfficialSkinPresets.RedSquareButtonPatch : OfficialSkinPresets.DarkInputBgPatch;
			// The pill is min(86, 94) = 86 pixels wide, and the label below is inset 4 pixels and
			// min(78, 86) = 78 pixels wide.
			OfficialSkinPresets.ApplyBox(_turnPillBg, pillX, 27f, MathF.Min(86f, pillW), 20f);
			_turnPillBg.RefreshVisual();

			// Only _isPermanent switches to the fixed permanent text. In red-dot mode alone the
			// pill is red but still shows turns and stacks.
			var turnCopy = _isPermanent
				? "常驻 · 红点"
				: _remainingTurns.ToString(CultureInfo.InvariantCulture) + "回合 / " + _stackCount.ToString(CultureInfo.InvariantCulture) + "层";

			OfficialSkinPresets.ApplyBox(_turnLabel, pillX + 4f, 27f, MathF.Min(78f, pillW - 8f), 20f);
			_turnLabel.BoundHeight = 20f;
			// Permanent badges draw their turn text in a different color from the default used for
			// counted turns.
			_turnLabel.DefaultColorRgb = _isPermanent ? 16767334 : 16777215;
			_turnLabel.SetContent(turnCopy);
		}
		finally
		{
			// Cleared in finally, so an exception during layout does not block every later redraw.
			_inRefresh = false;
		}
	}

	/// <summary>
	/// Each child is created and styled only the first time, while its field is still null. Later
	/// calls skip it, so styling changes made here do not reach children that already exist.
	/// </summary>
	private void EnsureChildren()
	{
		if (_slotBg == null)
		{
			// EnsureKitChild attaches the child to this control under the given node name.
			_slotBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "SlotBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			_slotBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/dd74562ffbb98e92064c3e7598d224eab0bcc4f0805503c3e201ec522c4e38df.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000248:2836");
			_slotBg.StretchFlag = 3;
			_slotBg.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
			_slotBg.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_iconSlice == null)
		{
			_iconSlice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "IconSlice", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			_iconSlice.StretchFlag = 1;
			_iconSlice.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_atlasCornerBg == null)
		{
			_atlasCornerBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "AtlasCornerBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			_atlasCornerBg.StretchFlag = 3;
			_atlasCornerBg.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_atlasCornerLabel == null)
		{
			_atlasCornerLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "AtlasCornerLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
			_atlasCornerLabel.FontSize = 12;
			_atlasCornerLabel.DefaultColorRgb = 0xFFFFFF;
			_atlasCornerLabel.EdgeColorRgb = 0x1A120B;
			_atlasCornerLabel.EdgeLen = 1;
			_atlasCornerLabel.AlignMode = 1;
			_atlasCornerLabel.SingleLine = true;
			_atlasCornerLabel.VerticalBoundAlign = 1;
			_atlasCornerLabel.Interactive = false;
			_atlasCornerLabel.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_cornerBadge == null)
		{
			_cornerBadge = OfficialSkinPresets.EnsureKitChild<OfficialBadge>(this, "CornerBadge", "res://client/scripts/ui/official_kit/OfficialBadge.tscn");
			_cornerBadge.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_titleLabel == null)
		{
			_titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
			_titleLabel.FontSize = 16;
			_titleLabel.DefaultColorRgb = 0xF5EED8;
			_titleLabel.EdgeColorRgb = 0x1A120B;
			_titleLabel.EdgeLen = 1;
			_titleLabel.AlignMode = 0;
			_titleLabel.SingleLine = true;
			_titleLabel.VerticalBoundAlign = 1;
			_titleLabel.Interactive = false;
			_titleLabel.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_turnPillBg == null)
		{
			_turnPillBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TurnPillBg", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			_turnPillBg.StretchFlag = 3;
			_turnPillBg.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_turnLabel == null)
		{
			_turnLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TurnLabel", "res://client/scripts/ui/official_kit/OfficialRichText.tscn");
			_turnLabel.FontSize = 12;
			// No default color is set here because RefreshBuffBadge assigns it on every redraw
			// according to permanent mode.
			_turnLabel.EdgeColorRgb = 0x1A120B;
			_turnLabel.EdgeLen = 1;
			_turnLabel.AlignMode = 1;
			_turnLabel.SingleLine = true;
			_turnLabel.VerticalBoundAlign = 1;
			_turnLabel.Interactive = false;
			_turnLabel.MouseFilter = MouseFilterEnum.Ignore;
		}
	}
}
