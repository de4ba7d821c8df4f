/*
 * Draws a boss health display as a title strip over two stacked progress bars, where the boss's
 * health is split into a number of equal bars consumed from the highest index down. The public
 * state (name, phase, bar count, current bar, fill ratio and size) lives in private fields. The
 * Configure, ApplyDamage, StepBar and ResetFull methods and the property setters change that state
 * and then call RefreshBossBar. RefreshBossBar creates any missing child nodes through
 * EnsureChildren and then lays out and repaints them from the fields. Changes made before the node
 * is ready only update fields, and _Ready performs the first refresh.
 */
using Godot;
using System;
using System.Globalization;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// 最终版 Boss 多血条。
///
/// 新结构：
/// - 不再有“原下一条血条”那条多余底栏。
/// - 只保留两层：底层 = 当前条 - 1，顶层 = 当前条当前血量。
/// - 当前条数计数缩小，放到最上面血条的右侧。
/// - Excel 量化：整体 140:26，顶部标题 140:11，血条区 140:15，alpha 185 / 255。
/// </summary>
[GlobalClass]
public partial class OfficialBossHpBar : Control
{
	/// <summary>
	/// Default values shown until a caller or the editor sets them: bar 4 of 5 at 72 percent.
	/// </summary>
	private string _bossName = "蚩尤恶灵";
	private string _phaseTitle = "二阶段 · 魔威";
	private int _totalBars = 5;
	private int _currentBar = 4;
	private float _currentBarRatio = 0.72f;
	private float _barWidth = 286f;
	private float _barHeight = 52f;

	private OfficialNineSlice _headerPlate;
	private OfficialRichText _titleLabel;
	private OfficialProgressBar _underlayBar;
	private OfficialProgressBar _activeBar;
	private OfficialRichText _ratioLabel;
	private OfficialBadge _barCountBadge;

	/// <summary>
	/// Set while RefreshBossBar runs, so the setters do not start a nested refresh and a repeated
	/// call returns at once.
	/// </summary>
	private bool _inRefresh;

	[Export]
	public string BossName
	{
		get => _bossName;
		set
		{
			var v = value ?? string.Empty;
			if (string.Equals(_bossName, v, StringComparison.Ordinal)) return;
			_bossName = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export]
	public string PhaseTitle
	{
		get => _phaseTitle;
		set
		{
			var v = value ?? string.Empty;
			if (string.Equals(_phaseTitle, v, StringComparison.Ordinal)) return;
			_phaseTitle = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export]
	public int TotalBars
	{
		get => _totalBars;
		set
		{
			// Holds the count between 1 and 20. If the current bar would then exceed the new
			// count, it is lowered to match, so CurrentBar never points past the last bar.
			var v = Math.Clamp(value, 1, 20);
			if (_totalBars == v) return;
			_totalBars = v;
			if (_currentBar > _totalBars) _currentBar = _totalBars;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export]
	public int CurrentBar
	{
		get => _currentBar;
		set
		{
			// The upper limit is the bar count at the time of the call, so set TotalBars first
			// when raising both values.
			var v = Math.Clamp(value, 1, Math.Max(1, _totalBars));
			if (_currentBar == v) return;
			_currentBar = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export(PropertyHint.Range, "0,1,0.01")]
	public float CurrentBarRatio
	{
		get => _currentBarRatio;
		set
		{
			float v = Mathf.Clamp(value, 0f, 1f);
			// An approximately equal ratio is ignored, which avoids redrawing for float noise.
			if (Mathf.IsEqualApprox(_currentBarRatio, v)) return;
			_currentBarRatio = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export]
	public float BarWidth
	{
		get => _barWidth;
		set
		{
			// The width and height floors of 160 and 44 are repeated in RefreshBossBar, so the
			// layout math there can rely on them.
			float v = Math.Max(160f, value);
			if (Mathf.IsEqualApprox(_barWidth, v)) return;
			_barWidth = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	[Export]
	public float BarHeight
	{
		get => _barHeight;
		set
		{
			float v = Math.Max(44f, value);
			if (Mathf.IsEqualApprox(_barHeight, v)) return;
			_barHeight = v;
			if (IsNodeReady() && !_inRefresh) RefreshBossBar();
		}
	}

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		EnsureChildren();
		RefreshBossBar();
	}

	/// <summary>bar1 = 第 1 条，totalBars = 5 时最后显示 bar5。</summary>
	public void Configure(string bossName, int totalBars, int currentBar, float currentBarRatio, string phaseTitle = "")
	{
		// Writes the fields directly instead of going through the setters, so there is one refresh
		// rather than one per property. The current bar is clamped against the new total.
		_bossName = bossName ?? string.Empty;
		_totalBars = Math.Clamp(totalBars, 1, 20);
		_currentBar = Math.Clamp(currentBar, 1, _totalBars);
		_currentBarRatio = Mathf.Clamp(currentBarRatio, 0f, 1f);
		_phaseTitle = phaseTitle ?? string.Empty;
		if (IsNodeReady()) RefreshBossBar();
	}

	/// <summary>
	/// 扣血；溢出时自动切到下一条。
	/// 例：当前 bar4、8%，再扣 15%，剩余 -7% 后切到 bar3 的 93%。
	/// </summary>
	public void ApplyDamage(float ratioDelta)
	{
		// Zero or negative damage is ignored; this method never heals.
		if (ratioDelta <= 0f) return;

		// Each loop pass uses up one whole bar. For example, bar 5 at 0.5 with 2.2 damage gives
		// -1.7, then bar 4 at -0.7, then bar 3 at 0.3. A result of exactly zero also moves down a
		// bar: 0.5 minus 0.5 becomes the next bar at full. On bar 1 the loop stops and the clamp
		// pins the ratio at 0.
		float next = _currentBarRatio - ratioDelta;
		while (next <= 0.0001f && _currentBar > 1)
		{
			_currentBar--;
			next += 1f;
		}
		_currentBarRatio = Mathf.Clamp(next, 0f, 1f);

		if (IsNodeReady()) RefreshBossBar();
	}

	public void StepBar(int delta)
	{
		// Going past either end wraps to the other end instead of taking a modulo. With 5 bars,
		// bar 4 plus 3 gives bar 1, and bar 1 minus 1 gives bar 5. The new bar always starts full.
		int next = _currentBar + delta;
		if (next < 1) next = _totalBars;
		else if (next > _totalBars) next = 1;
		_currentBar = next;
		_currentBarRatio = 1f;
		if (IsNodeReady()) RefreshBossBar();
	}

	public void ResetFull()
	{
		_currentBar = _totalBars;
		_currentBarRatio = 1f;
		if (IsNodeReady()) RefreshBossBar();
	}

	public void RefreshBossBar()
	{
		if (_inRefresh) return;
		_inRefresh = true;

		try
		{
			EnsureChildren();

			// With the default 286 by 52 size, the bar area starts at y 26 and is 24 tall and 260
			// wide, and the badge sits at x 264. At the 44 height floor, the bar is 16 tall.
			float outerW = MathF.Max(160f, _barWidth);
			float outerH = MathF.Max(44f, _barHeight);
			var size = OfficialSkinPresets.Vec(outerW, outerH);
			CustomMinimumSize = size;
			Size = size;

			// Excel: 整体 140:26；标题 140:11；血条区 140:15
			float titleH = 22f;
			float barGap = 4f;
			float barTop = titleH + barGap;
			float barH = MathF.Max(16f, outerH - barTop - 2f);

			// 当前版本不再显示原特效底条；为了左右留白，血条实际宽度取 outerW - 26。
			float barInnerW = MathF.Max(120f, outerW - 26f);

			// 标题白板必须拉到组件最左侧；不能再保留左右 padding，否则两侧会出现黑角。
			OfficialSkinPresets.ApplyBox(_headerPlate, 0f, 0f, outerW, titleH);
			_headerPlate.RefreshVisual();

			string title = string.IsNullOrWhiteSpace(_phaseTitle)
				? "#Y" + _bossName + "#n"
				: $"#Y{_bossName}#n  #W· {_phaseTitle}#n";
			OfficialSkinPresets.ApplyBox(_titleLabel, 8f, 1f, outerW - 16f, titleH - 2f);
			_titleLabel.BoundHeight = titleH - 2f;
			_titleLabel.SetContent(title);

			// 只有 bar2 以上才渲染持久 underlay；当前条 1 时不留灰/空底槽。
			OfficialSkinPresets.ApplyBox(_underlayBar, 0f, barTop, barInnerW, barH);
			// The underlay is filled completely and tinted with the next lower bar's color at
			// alpha 185. When the active bar drains, that lower color shows through beneath it.
			bool hasUnderlay = _currentBar > 1;
			_underlayBar.SetRatio(hasUnderlay ? 1f : 0f);
			_underlayBar.Modulate = hasUnderlay
				? OfficialKitAssets.Rgb(OfficialSkinPresets.ResolveBossHpBarRgb(_currentBar - 1), 185)
				: Colors.White;
			_underlayBar.RefreshVisual();

			OfficialSkinPresets.ApplyBox(_activeBar, 0f, barTop, barInnerW, barH);
			_activeBar.SetRatio(_currentBarRatio);
			// The active bar has no background frames, so only its fill is drawn over the
			// underlay. Its tint comes from the current bar index at full alpha.
			_activeBar.Modulate = OfficialKitAssets.Rgb(OfficialSkinPresets.ResolveBossHpBarRgb(_currentBar), 255);
			_activeBar.RefreshVisual();

			// 血量百分比只放血条内部，不放到底槽里。
			int pct = (int)MathF.Round(_currentBarRatio * 100f);
			string ratio = $"×{_currentBar.ToString(CultureInfo.InvariantCulture)} / {_totalBars.ToString(CultureInfo.InvariantCulture)}  {pct.ToString(CultureInfo.InvariantCulture)}%";
			OfficialSkinPresets.ApplyBox(_ratioLabel, 4f, barTop, barInnerW - 8f, barH);
			_ratioLabel.BoundHeight = barH;
			_ratioLabel.SetContent(ratio);

			// 当前条数放到血条右侧并垂直居中，缩小显示。
			_barCountBadge.SetCount(_currentBar);
			// Vertical centering uses the badge height as it is before RefreshBadge runs in this
			// call. For example, a 16-tall badge in a 24-tall bar gets an offset of 4, which puts
			// it at y 30.
			_barCountBadge.Position = OfficialSkinPresets.Vec(
				barInnerW + 4f,
				barTop + MathF.Round((barH - _barCountBadge.Size.Y) * 0.5f));
			_barCountBadge.RefreshBadge();
		}
		finally
		{
			// Cleared in finally so that an exception during layout does not leave every later
			// refresh and setter blocked.
			_inRefresh = false;
		}
	}

	/// <summary>
	/// Each child is found or created only when its field is still null. Its fixed look (frames,
	/// patch margins, font and mouse handling) is set only at that moment, and later refreshes
	/// change only geometry, ratio, tint and text.
	/// </summary>
	private void EnsureChildren()
	{
		if (_headerPlate == null)
		{
			_headerPlate = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "HeaderPlate",
				"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			_headerPlate.FramePaths = OfficialSkinPresets.Frames(
				"res://client/assets/官服原始/8105f71d223e4c3d9371cdd811a7ef253e28c836a04ca7c6badc80ebc742b709.sp@官服原始_20261027_81:0x000000A7:2187");
			_headerPlate.StretchFlag = 3;
			_headerPlate.PatchMargins = OfficialSkinPresets.BattleBlueHeaderPlainPatch;
			_headerPlate.TileCenter = false;
			_headerPlate.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_titleLabel == null)
		{
			_titleLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "TitleLabel",
				"res://client/scripts/ui/official_kit/OfficialRichText.tscn");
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

		if (_underlayBar == null)
		{
			_underlayBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(this, "UnderlayBar",
				"res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
			_underlayBar.BgFramePaths = OfficialSkinPresets.Frames(
				"res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
			_underlayBar.BgStretchFlag = 3;
			_underlayBar.BgPatchMargins = OfficialSkinPresets.BattleProgressTrackPatch;
			_underlayBar.FillFramePaths = OfficialSkinPresets.Frames(
				"res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
			_underlayBar.FillStretchFlag = 3;
			_underlayBar.FillPatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
			_underlayBar.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_activeBar == null)
		{
			_activeBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(this, "ActiveBar",
				"res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
			// The underlay and the active bar share the same fill frames and patch margins, and
			// they differ only in Modulate. Both bars therefore keep the same shape and differ
			// only in color.
			_activeBar.BgFramePaths = Array.Empty<string>();
			_activeBar.FillFramePaths = OfficialSkinPresets.Frames(
				"res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
			_activeBar.FillStretchFlag = 3;
			_activeBar.FillPatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
			_activeBar.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_ratioLabel == null)
		{
			_ratioLabel = OfficialSkinPresets.EnsureKitChild<OfficialRichText>(this, "RatioLabel",
				"res://client/scripts/ui/official_kit/OfficialRichText.tscn");
			_ratioLabel.FontSize = 16;
			_ratioLabel.DefaultColorRgb = 0xFFFFFF;
			_ratioLabel.EdgeColorRgb = 0x1A120B;
			_ratioLabel.EdgeLen = 1;
			// The title label uses AlignMode 0 and the ratio label uses AlignMode 1, which is the
			// only setting besides color that differs between them.
			_ratioLabel.AlignMode = 1;
			_ratioLabel.SingleLine = true;
			_ratioLabel.VerticalBoundAlign = 1;
			_ratioLabel.Interactive = false;
			_ratioLabel.MouseFilter = MouseFilterEnum.Ignore;
		}

		if (_barCountBadge == null)
		{
			_barCountBadge = OfficialSkinPresets.EnsureKitChild<OfficialBadge>(this, "BarCountBadge",
				"res://client/scripts/ui/official_kit/OfficialBadge.tscn");
			// Only mouse handling is set here. The badge's count and position are set on every
			// refresh.
			_barCountBadge.MouseFilter = MouseFilterEnum.Ignore;
		}
	}
}
