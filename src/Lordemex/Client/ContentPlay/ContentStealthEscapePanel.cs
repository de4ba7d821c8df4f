/*
 * Runs a timed stealth minigame and reports how it ends to the server. The player moves a marker
 * through a logical arena; cover circles hide them from guards, and each guard sweeps a vision
 * cone along a back-and-forth patrol. Open builds the node from the schema with clamped values.
 * `_Ready` then either hands the run to a world-stealth director or builds a modal with HUD bars,
 * a radar drawn in UI pixels, and buttons. Each frame `_Process` calls `StepSimulation`, which
 * moves the player, advances the guards, updates alert, redraws, and checks the end conditions.
 * `SendOutcomeAsync` holds `_pending` while awaiting the reply; a rejection or missing reply
 * clears `_outcomeSent` so play resumes, and a final verdict calls `Dismiss` and raises
 * `Finished`.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 通用潜行脱身面板：玩家借掩体规避巡卫视野锥与警觉值，在时限内潜行至出口光圈。
/// 可启用世界场景潜行时交由 ContentWorldStealthDirector 驱动，否则在弹窗内自绘俯视战区。
/// 遮罩右键 / Esc / 战区右键 / 放弃钮 = 放弃潜行（ClosePolicy="reject" 时禁止）；结果提交服务端判定。
/// </summary>
public sealed partial class ContentStealthEscapePanel : Node
{
	/// <summary>
	/// Assigned by Open's object initializer before the node enters the tree, so `_Ready` can read
	/// it.
	/// </summary>
	private ContentPanelShowDto _panel = null!;
	/// <summary>
	/// Called with a null-forgiving operator in `SendOutcomeAsync`, so the panel has to be created
	/// through Open for a send to work.
	/// </summary>
	private Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>>? _submit;
	/// <summary>
	/// When non-null, the panel is in world mode: `_Process` skips the local simulation, and
	/// `_ExitTree` and `Dismiss` both clean this director up.
	/// </summary>
	private ContentWorldStealthDirector? _worldDirector;
	/// <summary>
	/// Set only when the modal is built, which is why every modal-only widget below is nullable and
	/// accessed with null-conditional calls.
	/// </summary>
	private ContentNarrativeModalChrome.ShellRefs? _chrome;

	public bool IsOpen => _open;

	/// <summary>
	/// Raised right after Dismiss, either when the server accepts a cancel or when it returns a
	/// final stealth verdict.
	/// </summary>
	public event Action? Finished;

	/// <summary>潜行战场逻辑宽高（未配置时默认 100×60）。</summary>
	private double _arenaW = 100;
	private double _arenaH = 60;

	/// <summary>玩家俯视逻辑坐标（原点左上）。</summary>
	private double _playerX = 12;
	private double _playerY = 50;

	/// <summary>点击或快捷钮指定的移动目标（逻辑坐标），null 表示无目标。</summary>
	private double? _waypointX;
	private double? _waypointY;

	/// <summary>累计潜行耗时（秒）。</summary>
	private double _elapsedSec;

	/// <summary>巡卫警觉值（0.._maxAlert），达上限判暴露。</summary>
	private double _alert;

	/// <summary>
	/// These three defaults are overwritten by Open. The time limit is raised to at least 5 seconds
	/// and the other two to at least 10, so a schema value of 0 for the limit becomes 5.
	/// </summary>
	private int _timeLimitSec = 35;
	private int _maxAlert = 100;
	/// <summary>
	/// Alert gained per second while inside any cone. With the defaults of 100 and 60, about 1.67
	/// seconds of continuous exposure reaches the cap.
	/// </summary>
	private int _alertRatePerSec = 60;

	/// <summary>玩家当前是否位于任一掩体范围内（隐身状态）。</summary>
	private bool _inCover;

	/// <summary>是否位于任一巡卫视野锥之内（警觉上升）。</summary>
	private bool _inVision;

	/// <summary>
	/// Filled once in `BuildRadarScene`, in the same order as `schema.Guards`. `StepSimulation`
	/// also uses the index as the sway offset for stationary guards.
	/// </summary>
	private readonly List<GuardVisual> _guardVisuals = new();
	private OfficialNineSlice? _radarSurface;
	private OfficialNineSlice? _exitBeacon;
	private OfficialNineSlice? _waypointNode;
	private OfficialNineSlice? _playerNode;
	private OfficialRichText? _playerTag;
	private OfficialRichText? _briefingLabel;
	private OfficialProgressBar? _timeBar;
	private OfficialRichText? _timeValueLabel;
	private OfficialProgressBar? _alertBar;
	private OfficialRichText? _alertValueLabel;
	private OfficialRichText? _statusLabel;
	private OfficialButton? _coverBtn;
	private OfficialButton? _rushExitBtn;
	private OfficialButton? _closeBtn;

	/// <summary>
	/// `_pending` is true only while a submit is awaited. `_outcomeSent` is set before a send and
	/// cleared again when the server rejects. Together they freeze movement, buttons and the
	/// simulation; `_open` is cleared only by Dismiss.
	/// </summary>
	private bool _pending;
	private bool _outcomeSent;
	private bool _open = true;

	/// <summary>弹窗逻辑宽度。</summary>
	private static float WinW => 678f;

	/// <summary>弹窗逻辑高度。</summary>
	private static float WinH => 532.8f;

	/// <summary>雷达战区 UI 逻辑宽度。</summary>
	private float _radarW = 600f;

	/// <summary>雷达战区 UI 逻辑高度。</summary>
	private float _radarH = 260f;

	/// <summary>覆盖状态行的临时提示（如服务端拒绝回执）；玩家重新指定目标时清空。</summary>
	private string _overrideHint = string.Empty;

	/// <summary>
	/// Builds the node and clamps its schema values. Arena sizes are raised to at least 10 units,
	/// while the player start position is taken as given; movement clamping only applies once the
	/// player moves.
	/// </summary>
	public static ContentStealthEscapePanel Open(Node parent, ContentPanelShowDto panel,
		Func<ContentPanelSubmitDto, Task<ContentPanelSubmitRespDto?>> submit)
	{
		var schema = panel.StealthEscape ?? new ContentStealthEscapeDataDto();
		var overlay = new ContentStealthEscapePanel
		{
			Name = nameof(ContentStealthEscapePanel),
			_panel = panel,
			_submit = submit,
			_arenaW = Math.Max(10, schema.ArenaWidth),
			_arenaH = Math.Max(10, schema.ArenaHeight),
			_playerX = schema.PlayerStartX,
			_playerY = schema.PlayerStartY,
			_timeLimitSec = Math.Max(5, schema.TimeLimitSec),
			_maxAlert = Math.Max(10, schema.MaxAlert),
			_alertRatePerSec = Math.Max(10, schema.AlertRatePerSec)
		};
		// Adding the node to a parent inside the tree runs `_Ready`, so all fields must already be
		// set, which the initializer above ensures.
		parent.AddChild(overlay);
		return overlay;
	}

	public override void _Ready()
	{
		base._Ready();

		// World-stealth path: the director receives `OnWorldOutcome` and `CloseByCancel` as
		// callbacks. No modal is built, so every widget field stays null.
		if (ContentWorldStealthDirector.CanActivateWorldStealth())
		{
			_worldDirector = new ContentWorldStealthDirector { Name = "WorldStealthDirector" };
			AddChild(_worldDirector);
			_worldDirector.Begin(_panel, OnWorldOutcome, CloseByCancel);
			return;
		}

		var winW = WinW;
		var winH = WinH;
		var schema = _panel.StealthEscape ?? new ContentStealthEscapeDataDto();
		// Title fallback order is the schema scene title, then the panel title, then a fixed
		// default.
		var defaultTitle = !string.IsNullOrWhiteSpace(schema.SceneTitle)
			? schema.SceneTitle
			: !string.IsNullOrWhiteSpace(_panel.Title) ? _panel.Title : "潜行视野圈脱身";

		// The chrome's own close action also routes to `CloseByCancel`, so it obeys the same
		// reject policy and pending checks.
		_chrome = ContentNarrativeModalChrome.Build(this, "StealthEscape", winW, winH, defaultTitle,
			CloseByCancel);
		var overlay = _chrome.Overlay;
		var win = _chrome.Window;
		overlay.GuiInput += OnOverlayInput;
		_chrome.Scrim.GuiInput += OnOverlayInput;
		// Focus goes to the overlay so that keyboard input is directed at this modal.
		overlay.GrabFocus();

		const float padX = 24f;
		var innerW = winW - padX * 2f;

		// 潜行战况简报
		var hudInset = OfficialModalHelper.CreateDarkInset(win, "StealthHudInset", padX, 39, innerW, 86);
		var briefingText = !string.IsNullOrWhiteSpace(schema.Briefing)
			? schema.Briefing
			: !string.IsNullOrWhiteSpace(_panel.Text) ? _panel.Text : "借掩体阴影规避巡卫视野圈，在时限内潜行至出口光圈！";
		_briefingLabel = OfficialModalHelper.CreateRichLabel(hudInset, "BriefingLabel",
			10, 4, innerW - 20, 32,
			OfficialSkinPresets.WrapColor(0xF5EED8, briefingText, "#D"),
			14, singleLine: false, colorRgb: 0xF5EED8);
		_briefingLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

		// 两个并列进度条：剩余时限 + 警觉值
		var halfW = (innerW - 30) * 0.5f;
		const float barY = 38f;
		const float labelW = 66f;
		const float valueW = 60f;
		const float barH = 24f;

		// Each bar group takes half of the inner width after 30 px of gaps. With innerW = 678 − 48
		// = 630, halfW = 300 and the bar width = max(60, 300 − 66 − 60 − 12) = 162.
		var timeBarW = MathF.Max(60, halfW - labelW - valueW - 12);
		var timeTitleLabel = OfficialModalHelper.CreateRichLabel(hudInset, "TimeTitle",
			10f, barY, labelW, barH, "剩余时限", 14, singleLine: true,
			colorRgb: 0xFFD966);
		timeTitleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
		_timeBar = BuildProgressBar(hudInset, "TimeBar", 10f + labelW, barY + 1f, timeBarW, barH);
		_timeValueLabel = OfficialModalHelper.CreateRichLabel(hudInset, "TimeVal",
			10f + labelW + timeBarW + 6f, barY, valueW, barH, $"{_timeLimitSec}s", 14,
			alignMode: 2, singleLine: true, colorRgb: 0xF5EED8);
		_timeValueLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

		// The alert group starts 20 px past the first half, at x = 320 with the default sizes, and
		// reuses the same bar width so the two bars line up.
		var alertX = 20 + halfW;
		var alertTitleLabel = OfficialModalHelper.CreateRichLabel(hudInset, "AlertTitle",
			alertX, barY, labelW, barH, "巡卫警觉", 14, singleLine: true,
			colorRgb: 0xFFD966);
		alertTitleLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
		_alertBar = BuildProgressBar(hudInset, "AlertBar", alertX + labelW, barY + 1f, timeBarW, barH);
		// Alert starts empty. The time bar and both value labels get their first real values from
		// `StepSimulation(0)` at the end of `_Ready`.
		_alertBar.SetRatio(0);
		_alertValueLabel = OfficialModalHelper.CreateRichLabel(hudInset, "AlertVal",
			alertX + labelW + timeBarW + 6f, barY, valueW, barH, $"0/{_maxAlert}", 14,
			alignMode: 2, singleLine: true, colorRgb: 0xF5EED8);
		_alertValueLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

		// 潜行战区画布面板
		var radarY = 39f + 86f + 6f;
		const float statusH = 24f;
		const float btnH = 28f;
		const float footerH = 82f;
		// The radar fills the space between the HUD inset and the footer: radarY = 131, and radarH
		// = 532.8 − 131 − 82 = 319.8.
		var radarH = winH - radarY - footerH;
		var radarSurface = OfficialModalHelper.CreateDarkInset(win, "RadarInset", padX, radarY, innerW, radarH);
		const float radarPad = 6f;
		// These replace the 600×260 defaults before `BuildRadarScene` runs, because `ArenaToRadar`
		// reads them. With the default window they come out at 618 × 307.8.
		_radarW = MathF.Max(280, innerW - radarPad * 2);
		_radarH = MathF.Max(190, radarH - radarPad * 2);
		_radarSurface = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(radarSurface, "RadarSurface",
			"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		_radarSurface.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
		_radarSurface.StretchFlag = 3;
		_radarSurface.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
		_radarSurface.BlockInput = true;
		OfficialSkinPresets.ApplyBox(_radarSurface, radarPad, radarPad, _radarW, _radarH);
		_radarSurface.RefreshVisual();
		// Left clicks on the radar set the walking target and right clicks cancel; see
		// `OnRadarSurfaceInput`.
		_radarSurface.GuiInput += OnRadarSurfaceInput;
		BuildRadarScene(_radarSurface, schema);

		// 当前位置状态行
		var statusTop = radarY + radarH + 6f;
		_statusLabel = OfficialModalHelper.CreateRichLabel(win, "StealthStatusLabel",
			padX, statusTop, innerW, statusH, string.Empty, 14, singleLine: true,
			colorRgb: 0xFFD966);
		_statusLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

		// 方向微调钮 + 快捷目标钮 + 放弃钮
		var opY = winH - 18f - btnH;
		var nudgeBtnW = 32f;
		var nudgeGap = 2f;
		var actionBtnW = 120f;
		var actionGap = 6f;
		// The three action buttons are right-aligned. rightW = 3 × 120 + 2 × 6 = 372, so btnsX =
		// 678 − 24 − 372 = 282, and the row's top is 532.8 − 18 − 28 = 486.8.
		var rightW = actionBtnW * 3f + actionGap * 2f;
		var nudgeX = padX;
		var btnsX = winW - padX - rightW;

		// Nudge buttons do not move the player directly. They set a waypoint 12 units away
		// horizontally or 10 units vertically, and the player walks there.
		OfficialModalHelper.CreatePresetButton(win, "DirLeftBtn", "←", nudgeX, opY, nudgeBtnW, btnH,
			() => NudgeStep(-12, 0), primaryRed: false);
		OfficialModalHelper.CreatePresetButton(win, "DirUpBtn", "↑", nudgeX + nudgeBtnW + nudgeGap, opY, nudgeBtnW, btnH,
			() => NudgeStep(0, -10), primaryRed: false);
		OfficialModalHelper.CreatePresetButton(win, "DirDownBtn", "↓", nudgeX + (nudgeBtnW + nudgeGap) * 2, opY, nudgeBtnW, btnH,
			() => NudgeStep(0, 10), primaryRed: false);
		OfficialModalHelper.CreatePresetButton(win, "DirRightBtn", "→", nudgeX + (nudgeBtnW + nudgeGap) * 3, opY, nudgeBtnW, btnH,
			() => NudgeStep(12, 0), primaryRed: false);

		// 快捷目标
		_coverBtn = OfficialModalHelper.CreatePresetButton(win, "CoverBtn", "就近入掩体", btnsX, opY, actionBtnW, btnH,
			MoveToNearestCover, primaryRed: false);
		_rushExitBtn = OfficialModalHelper.CreatePresetButton(win, "ExitBtn", "直奔出口", btnsX + actionBtnW + actionGap, opY, actionBtnW, btnH,
			MoveToExit, primaryRed: true);

		// 放弃潜行钮
		_closeBtn = OfficialModalHelper.CreatePresetButton(win, "CancelStealthBtn", "放弃潜行", btnsX + (actionBtnW + actionGap) * 2f, opY, actionBtnW, btnH, CloseByCancel, primaryRed: false);

		// Draws the first frame. A zero delta moves nothing, but the exit and alert checks still
		// run, so a start position inside the exit sends "escaped" at once.
		StepSimulation(0);
	}

	/// <summary>逻辑坐标系换算至雷达屏幕像素坐标（留出边沿内缩边距）。</summary>
	private Vector2 ArenaToRadar(double ax, double ay)
	{
		// Maps arena coordinates linearly into the radar with a 16 px margin. With a 618 × 307.8
		// radar the content area is 586 × 275.8, so arena point (50, 30) in a 100 × 60 arena maps
		// to about (309, 153.9).
		var padPx = 16f;
		var contentW = MathF.Max(60, _radarW - padPx * 2);
		var contentH = MathF.Max(60, _radarH - padPx * 2);
		var left = padPx;
		var top = padPx;
		var sx = left + (float)(ax / Math.Max(1, _arenaW)) * contentW;
		var sy = top + (float)(ay / Math.Max(1, _arenaH)) * contentH;
		return new Vector2(sx, sy);
	}

	/// <summary>逻辑长度换算至雷达屏幕长度。</summary>
	private float ArenaDistToPx(double dist)
	{
		// Uses only the horizontal scale. Circles keep their aspect even when the arena and radar
		// proportions differ, e.g. 8 units → 8 / 100 × 586 ≈ 46.9 px.
		var padPx = 16f;
		var contentW = MathF.Max(60, _radarW - padPx * 2);
		return (float)(dist / Math.Max(1, _arenaW)) * contentW;
	}

	/// <summary>构建带底帧与填充帧的进度条。</summary>
	private static OfficialProgressBar BuildProgressBar(Node parent, string name, float x, float y, float w, float h)
	{
		// Gets or creates the bar child by name, then sets its background and fill frames and its
		// box.
		var bar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(parent, name,
			"res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
		bar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/25954e4c804f89cefc00d05aae90fc1309c13a78711ee873fb786096c20c1e5a.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000086:1288");
		bar.BgStretchFlag = 3;
		bar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
		bar.FillStretchFlag = 3;
		OfficialSkinPresets.ApplyBox(bar, x, y, w, h);
		bar.RefreshVisual();
		return bar;
	}

	/// <summary>
	/// Creates all radar child nodes once; only their positions, tints and alpha change later in
	/// `StepSimulation`. The grid draws three vertical lines at quarter widths and two horizontal
	/// lines at thirds.
	/// </summary>
	private void BuildRadarScene(OfficialNineSlice surface, ContentStealthEscapeDataDto schema)
	{
		// 底网格线
		const int cells = 4;
		for (var i = 1; i < cells; i++)
		{
			var vline = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, $"GridV{i}",
				"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			vline.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d211d46f9eb218333ad494752cb6d8a825ee148c2cc65f4f20ed5e5dae6f7791.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001B:1076");
			vline.StretchFlag = 3;
			vline.PatchMargins = OfficialSkinPresets.DividerLinePatch;
			vline.AlphaByte = 70;
			vline.MouseFilter = Control.MouseFilterEnum.Ignore;
			var lineX = _radarW * i / cells;
			OfficialSkinPresets.ApplyBox(vline, lineX, 0, 2, _radarH);
			vline.RefreshVisual();
		}
		const int gridRows = 3;
		for (var j = 1; j < gridRows; j++)
		{
			var hline = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, $"GridH{j}",
				"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			hline.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d211d46f9eb218333ad494752cb6d8a825ee148c2cc65f4f20ed5e5dae6f7791.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001B:1076");
			hline.StretchFlag = 1;
			hline.PatchMargins = OfficialSkinPresets.DividerLinePatch;
			hline.AlphaByte = 70;
			hline.MouseFilter = Control.MouseFilterEnum.Ignore;
			var lineY = _radarH * j / gridRows;
			OfficialSkinPresets.ApplyBox(hline, 0, lineY, _radarW, 2);
			hline.RefreshVisual();
		}

		// 掩体区域 + 名称标签
		const float coverLabelW = 120f;
		const float coverLabelH = 24f;
		for (var i = 0; i < schema.Covers.Count; i++)
		{
			var cover = schema.Covers[i];
			var screen = ArenaToRadar(cover.X, cover.Y);
			// The 32 px minimum only affects drawing. The cover test in `StepSimulation` uses the
			// logical radius, so a small cover can look larger than the area that actually hides
			// the player.
			var rpx = MathF.Max(32, ArenaDistToPx(cover.Radius));
			var zone = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, $"CoverZone{i}",
				"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			zone.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/ee564827a6c97a810f3feee06a5bf61097552726108ae76c13e808489b22b964.tp@官服原始_20261027_ee:0x000007F5:5300");
			zone.StretchFlag = 3;
			zone.PatchMargins = OfficialSkinPresets.BattleInnerDeepSectionPatch;
			zone.TintRgb = 0xB8C6E0;
			zone.AlphaByte = 200;
			zone.MouseFilter = Control.MouseFilterEnum.Ignore;
			OfficialSkinPresets.ApplyBox(zone, screen.X - rpx, screen.Y - rpx, rpx * 2, rpx * 2);
			zone.RefreshVisual();
			var coverName = string.IsNullOrWhiteSpace(cover.Label) ? "掩体" : cover.Label;
			var coverTag = OfficialModalHelper.CreateRichLabel(surface, $"CoverTag{i}",
				screen.X - coverLabelW * 0.5f, screen.Y - coverLabelH * 0.5f, coverLabelW, coverLabelH,
				"[" + coverName + "]", 14, alignMode: 1, singleLine: true,
				colorRgb: 0xF5EED8);
			coverTag.MouseFilter = Control.MouseFilterEnum.Ignore;
		}

		// 脱身出口光圈
		var exitPoint = schema.Exit ?? new ContentStealthPointDto { X = 88, Y = 12, Radius = 8, Label = "脱身出口" };
		// The fallback exit matches the one `StepSimulation` uses for the arrival test.
		// `MoveToExit`, however, does nothing when the schema has no exit.
		var exitScreen = ArenaToRadar(exitPoint.X, exitPoint.Y);
		var exitPx = MathF.Max(32, ArenaDistToPx(exitPoint.Radius));
		_exitBeacon = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, "ExitBeacon",
			"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		_exitBeacon.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/1aee98015a40756939bc80f0f59ec1becc08260546d82ca61bcba566e9b3c64a.tp@官服原始_20261027_1a:0x00001650:2012");
		_exitBeacon.StretchFlag = 3;
		_exitBeacon.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
		_exitBeacon.TintRgb = 0x50F810;
		_exitBeacon.AlphaByte = 230;
		_exitBeacon.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_exitBeacon, exitScreen.X - exitPx, exitScreen.Y - exitPx, exitPx * 2, exitPx * 2);
		_exitBeacon.RefreshVisual();
		var exitTag = OfficialModalHelper.CreateRichLabel(surface, "ExitTag",
			exitScreen.X - coverLabelW * 0.5f, exitScreen.Y - coverLabelH * 0.5f, coverLabelW, coverLabelH,
			string.IsNullOrWhiteSpace(exitPoint.Label) ? "脱身出口" : exitPoint.Label, 14,
			alignMode: 1, singleLine: true, colorRgb: 0xFFD966);
		exitTag.MouseFilter = Control.MouseFilterEnum.Ignore;

		// 巡卫：巡逻路线 + 视野锥 + 标记与名称
		_guardVisuals.Clear();
		// Each guard gets an optional patrol line, a cone pivot holding three slices, a marker and
		// a name tag, all recorded in a `GuardVisual`.
		for (var i = 0; i < schema.Guards.Count; i++)
		{
			var guard = schema.Guards[i];
			var startScreen = ArenaToRadar(guard.StartX, guard.StartY);
			var endScreen = ArenaToRadar(guard.EndX, guard.EndY);
			var dx0 = endScreen.X - startScreen.X;
			var dy0 = endScreen.Y - startScreen.Y;
			// Track length is measured in screen pixels. Patrols shorter than 4 px, such as
			// stationary guards, get no track line.
			var trackLen = MathF.Sqrt(dx0 * dx0 + dy0 * dy0);

			// 巡逻路线
			if (trackLen > 4)
			{
				var track = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, $"PatrolTrack{i}",
					"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
				track.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
				track.StretchFlag = 1;
				track.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
				track.AlphaByte = 115;
				track.MouseFilter = Control.MouseFilterEnum.Ignore;
				// The line is placed at the start point, 2 px tall, with its pivot at the
				// left-middle. It is then rotated by the start-to-end angle so it lies along the
				// patrol path.
				OfficialSkinPresets.ApplyBox(track, startScreen.X, startScreen.Y - 1, trackLen, 2);
				track.PivotOffset = new Vector2(0, 1);
				track.Rotation = MathF.Atan2(dy0, dx0);
				track.RefreshVisual();
			}

			// 视野锥（三段切片，随巡卫朝向旋转）
			var conePivot = (Control)ClassDB.Instantiate("Control").AsGodotObject();
			// A plain Control used as a rotating frame: `StepSimulation` moves it to the guard and
			// sets its rotation to the heading, so slices laid out along local +X follow the
			// guard's facing.
			conePivot.Name = $"GuardConePivot{i}";
			conePivot.MouseFilter = Control.MouseFilterEnum.Ignore;
			surface.AddChild(conePivot);
			var coneSlices = new List<OfficialNineSlice>(3);
			for (var s = 0; s < 3; s++)
			{
				var slice = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(conePivot, $"ConeSlice{s}",
					"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
				slice.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/6d82005762034b5846fc98f2fb3a5b8e66f75b60c16f46d62a40849ea92e231b.tp@官服原始_20261027_6d:0x00000C2D:1296");
				slice.StretchFlag = 3;
				slice.PatchMargins = OfficialSkinPresets.ItemSlotLockMaskPatch;
				slice.TintRgb = 0xFFD966;
				slice.AlphaByte = 110;
				slice.MouseFilter = Control.MouseFilterEnum.Ignore;
				// The 16 × 24 box is only a placeholder; each frame resizes the slices to fit the
				// cone.
				OfficialSkinPresets.ApplyBox(slice, 0, 0, 16, 24);
				slice.RefreshVisual();
				coneSlices.Add(slice);
			}

			// The marker and tag are placed at the origin here and positioned every frame around
			// the guard.
			const float marker = 24f;
			var marking = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, $"GuardMarker{i}",
				"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
			marking.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/c579dc5f1aa88a10521909ed0bcb55afdb2e9f453af52c2352cff96ddc21b631.tp@官服原始_20261027_c5:0x00000B30:1348");
			marking.StretchFlag = 3;
			marking.MouseFilter = Control.MouseFilterEnum.Ignore;
			OfficialSkinPresets.ApplyBox(marking, 0, 0, marker, marker);
			marking.RefreshVisual();
			var guardLabel = OfficialModalHelper.CreateRichLabel(surface, $"GuardTag{i}",
				0, 0, coverLabelW, coverLabelH, string.IsNullOrWhiteSpace(guard.Name) ? "巡卫" : guard.Name,
				14, alignMode: 1, singleLine: true, colorRgb: 0xFFFFFF);
			guardLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

			// Keeps each guard's config next to its nodes so the per-frame loop needs no lookup
			// into the schema.
			_guardVisuals.Add(new GuardVisual
			{
				Config = guard,
				ConePivot = conePivot,
				ConeSlices = coneSlices,
				Marker = marking,
				Tag = guardLabel
			});
		}

		// 移动目标标记（默认隐藏）
		const float wp = 28f;
		_waypointNode = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, "WaypointMarker",
			"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		_waypointNode.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/0f786025b958b12198c4aabf17f68063e14db00e1fd03e9a4127c9bd44bcea94.tp@官服原始_20261027_0f:0x00000B40:2012");
		_waypointNode.StretchFlag = 3;
		_waypointNode.PatchMargins = OfficialSkinPresets.SkillSlotNormalPatch;
		_waypointNode.AlphaByte = 200;
		// Hidden until a waypoint exists; `StepSimulation` toggles its visibility.
		_waypointNode.Visible = false;
		_waypointNode.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_waypointNode, 0, 0, wp, wp);
		_waypointNode.RefreshVisual();

		// 玩家标记
		const float plrDot = 28f;
		_playerNode = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(surface, "PlayerMarker",
			"res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
		_playerNode.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916");
		_playerNode.StretchFlag = 3;
		_playerNode.PatchMargins = OfficialSkinPresets.BlueSquareButtonPatch;
		_playerNode.MouseFilter = Control.MouseFilterEnum.Ignore;
		OfficialSkinPresets.ApplyBox(_playerNode, 0, 0, plrDot, plrDot);
		_playerNode.RefreshVisual();
		// The tag is a child of the player marker so it moves with it. Its text switches between
		// the two player glyphs depending on cover.
		_playerTag = OfficialModalHelper.CreateRichLabel(_playerNode, "PlayerTag", 0, 0, plrDot, plrDot,
			"我", 14, alignMode: 1, singleLine: true, colorRgb: 0xFFFFFF);
		_playerTag.MouseFilter = Control.MouseFilterEnum.Ignore;
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		if (_worldDirector != null)
		{
			return;
		}

		// The local simulation stops once an outcome is being sent or has been sent. A rejection
		// clears `_outcomeSent`, which lets it resume.
		if (!_open || _outcomeSent || _pending)
		{
			return;
		}

		StepSimulation(delta);
	}

	public override void _ExitTree()
	{
		if (_worldDirector != null)
		{
			// Also cleans up the director when the node leaves the tree without going through
			// Dismiss.
			_worldDirector.Cleanup();
			_worldDirector = null;
		}
		base._ExitTree();
	}

	public override void _Input(InputEvent ev)
	{
		base._Input(ev);
		// Esc is ignored while the dialogue's abort confirmation is open, so it cannot cancel
		// twice.
		if (!_open || ContentDialogueBar.SuppressInputForAbortConfirm)
		{
			return;
		}
		if (ev is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
		{
			// Esc 优先走剧情统一的放弃二次确认，未接管时才直接放弃潜行。
			GetViewport()?.SetInputAsHandled();
			// Esc is marked handled first. If the global player shows its abort confirmation, that
			// confirmation takes over and the local cancel is skipped.
			if (ContentPlayer.Instance != null && ContentPlayer.Instance.RequestAbortWithConfirm())
			{
				return;
			}
			if (_panel.ClosePolicy != "reject" && !_pending && !_outcomeSent)
			{
				CloseByCancel();
			}
		}
	}

	/// <summary>
	/// One tick, in this order: time, movement, cover test, guard patrol and vision, alert,
	/// visuals, then the end checks. The exit is checked before the alert cap, so reaching the exit
	/// on the same frame the alert fills counts as an escape.
	/// </summary>
	private void StepSimulation(double delta)
	{
		if (!_open)
		{
			return;
		}
		var schema = _panel.StealthEscape ?? new ContentStealthEscapeDataDto();

		// Negative deltas are treated as zero, so time never runs backwards.
		_elapsedSec += Math.Max(0, delta);

		// 键盘连续移动
		double keyDx = 0, keyDy = 0;
		// 放弃二次确认框弹出期间不响应移动键
		if (!ContentDialogueBar.SuppressInputForAbortConfirm)
		{
			if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) keyDy -= 1;
			if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) keyDy += 1;
			if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) keyDx -= 1;
			if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) keyDx += 1;
		}
		// Any held movement key overrides and clears the waypoint. The direction is normalised, so
		// diagonal speed is also 28 units/s: about 19.8 units/s on each axis.
		if (Math.Abs(keyDx) > 0.01 || Math.Abs(keyDy) > 0.01)
		{
			_waypointX = null;
			_waypointY = null;
			var len = Math.Sqrt(keyDx * keyDx + keyDy * keyDy);
			var speedUnit = 28.0;
			// Positions stay at least 1.5 units inside each edge of the arena.
			_playerX = Math.Clamp(_playerX + keyDx / len * speedUnit * delta, 1.5, _arenaW - 1.5);
			_playerY = Math.Clamp(_playerY + keyDy / len * speedUnit * delta, 1.5, _arenaH - 1.5);
		}
		else if (_waypointX.HasValue && _waypointY.HasValue && delta > 0)
		{
			var dx = _waypointX.Value - _playerX;
			var dy = _waypointY.Value - _playerY;
			var dist = Math.Sqrt(dx * dx + dy * dy);
			var speedUnit = 28.0 * delta;
			// When the remaining distance fits within one step, the player snaps onto the waypoint
			// and the target is cleared. At delta 0.016 one step is 0.448 units.
			if (dist <= speedUnit)
			{
				_playerX = _waypointX.Value;
				_playerY = _waypointY.Value;
				_waypointX = null;
				_waypointY = null;
			}
			else if (dist > 0.001)
			{
				_playerX = Math.Clamp(_playerX + dx / dist * speedUnit, 1.5, _arenaW - 1.5);
				_playerY = Math.Clamp(_playerY + dy / dist * speedUnit, 1.5, _arenaH - 1.5);
			}
		}

		// 判定当前掩体遮蔽
		var coverLabel = string.Empty;
		// The first cover containing the player wins and gives the label shown in the status line.
		_inCover = false;
		foreach (var c in schema.Covers)
		{
			var dcx = _playerX - c.X;
			var dcy = _playerY - c.Y;
			if (dcx * dcx + dcy * dcy <= c.Radius * c.Radius)
			{
				_inCover = true;
				coverLabel = string.IsNullOrWhiteSpace(c.Label) ? "掩体" : c.Label;
				break;
			}
		}

		// 巡卫巡逻与视野扫描
		_inVision = false;
		// Guard positions are driven by accumulated time, not by per-frame increments, so a
		// guard's place depends only on elapsed time and its config.
		var elapsedMs = _elapsedSec * 1000;
		const float coverLabelW = 120f;
		const float coverLabelH = 24f;
		for (var i = 0; i < _guardVisuals.Count; i++)
		{
			var gv = _guardVisuals[i];
			var g = gv.Config;
			// Periods shorter than 800 ms are raised to 800.
			var period = Math.Max(800, g.PatrolPeriodMs);
			// 按初始相位错开各巡卫的往返节奏
			var phase = ((elapsedMs + period * g.InitialPhase) % period) / period;
			// Ping-pong patrol. With period 4000 and InitialPhase 0.25 at 1000 ms, phase = (1000 +
			// 1000) % 4000 / 4000 = 0.5, so the guard is heading backwards with tph = 1.0, i.e. at
			// the end point.
			var forward = phase < 0.5;
			var tph = forward ? phase * 2.0 : (1.0 - phase) * 2.0;
			// 巡卫当前位置与朝向（原地巡卫左右摆头）
			var gx = g.StartX + (g.EndX - g.StartX) * tph;
			var gy = g.StartY + (g.EndY - g.StartY) * tph;
			var dxf = g.EndX - g.StartX;
			var dyf = g.EndY - g.StartY;
			// Patrols longer than 0.2 units face their direction of travel and flip on the return
			// leg. Shorter ones sway ±0.45 rad on a sine, offset by index so they do not sway in
			// step.
			var headingRad = (dxf * dxf + dyf * dyf) > 0.04
				? Math.Atan2(forward ? dyf : -dyf, forward ? dxf : -dxf)
				: Math.Sin(_elapsedSec * 1.4 + i) * 0.45;

			bool inThisCone = false;
			// Being in cover skips the cone test entirely, whatever the distance to a guard.
			if (!_inCover)
			{
				var dxp = _playerX - gx;
				var dyp = _playerY - gy;
				var distP = Math.Sqrt(dxp * dxp + dyp * dyp);
				if (distP <= g.VisionRange)
				{
					var angleP = Math.Atan2(dyp, dxp);
					// Wrapping the difference into [−π, π] makes headings near ±π compare
					// correctly. For heading 3.0 and angle −3.0 the raw difference is −6.0, which
					// wraps to about 0.283.
					var delta0 = WrapAngleRad(angleP - headingRad);
					if (Math.Abs(delta0) <= Godot.Mathf.DegToRad((float)g.VisionHalfAngleDeg))
					{
						inThisCone = true;
					}
				}
			}
			if (inThisCone)
			{
				_inVision = true;
			}

			// 视野锥换算至屏幕坐标并裁到战区内
			var coneScreenPos = ArenaToRadar(gx, gy);
			gv.ConePivot.Position = coneScreenPos;
			gv.ConePivot.Rotation = (float)headingRad;
			var visionRadiusPx = MathF.Max(60, ArenaDistToPx(g.VisionRange));
			// The radar bounds are passed minus 6 px to match the 6 px minimum inside
			// `RayDistInsideRadar`, so the drawn cone stops at the inset edge.
			var rayDist = RayDistInsideRadar(coneScreenPos, headingRad, _radarW - 6, _radarH - 6);
			// The drawn cone length is the vision range or the distance to the edge, whichever is
			// shorter, but never under 28 px.
			var coneRadius0 = MathF.Max(28, MathF.Min(visionRadiusPx, rayDist));
			var tanHalfAngle = MathF.Tan(Godot.Mathf.DegToRad((float)g.VisionHalfAngleDeg));

			// 三段切片按 0.04/0.34/0.68/1.0 分段拼出锥形
			float[] seg = { 0.04f, 0.34f, 0.68f, 1.0f };
			// The four boundaries define three slices, and the slice loop relies on seg having one
			// more entry than there are slices. Slice height is twice the tangent of the
			// half-angle at the slice centre. For a 100 px radius at 30°: slice 0 centre 19,
			// height max(24, 21.9) = 24; slice 2 centre 84, height about 97.
			var coneTint = inThisCone ? 0xFF4D4D : 0xFFD966;
			var coneAlphaInt = inThisCone ? 185 : 105;
			for (var s = 0; s < gv.ConeSlices.Count; s++)
			{
				var segStart0 = coneRadius0 * seg[s];
				var segEnd0 = coneRadius0 * seg[s + 1];
				var segCenter = (segStart0 + segEnd0) * 0.5f;
				var segW0 = MathF.Max(6, segEnd0 - segStart0);
				var segH0 = MathF.Max(24, segCenter * 2 * tanHalfAngle);
				var slice = gv.ConeSlices[s];
				OfficialSkinPresets.ApplyBox(slice, segStart0, -segH0 * 0.5f, segW0, segH0);
				slice.TintRgb = coneTint;
				slice.AlphaByte = coneAlphaInt;
			}

			// 巡卫标记与名称标签位置
			const float markerSize = 24f;
			gv.Marker.Position = new Vector2(coneScreenPos.X - markerSize * 0.5f,
				coneScreenPos.Y - markerSize * 0.5f);
			gv.Tag.Position = new Vector2(coneScreenPos.X - coverLabelW * 0.5f,
				MathF.Max(0, coneScreenPos.Y - coverLabelH - 6));
		}

		// 警觉值刷新
		if (_inVision)
		{
			// Alert rises only while seen and is capped at `_maxAlert`. Otherwise it decays by
			// 30/s in cover or 16/s in the open, so 60 alert in the open takes 3.75 s to reach
			// zero.
			_alert = Math.Min(_maxAlert, _alert + _alertRatePerSec * delta);
		}
		else
		{
			var decay = _inCover ? 30.0 : 16.0;
			_alert = Math.Max(0, _alert - decay * delta);
		}

		// 移动目标标记
		if (_waypointNode != null)
		{
			if (_waypointX.HasValue && _waypointY.HasValue)
			{
				var wpScreen = ArenaToRadar(_waypointX.Value, _waypointY.Value);
				var half = 14f;
				_waypointNode.Visible = true;
				_waypointNode.Position = new Vector2(wpScreen.X - half, wpScreen.Y - half);
			}
			else
			{
				_waypointNode.Visible = false;
			}
		}

		// 玩家标记
		if (_playerNode != null)
		{
			var plrScreen = ArenaToRadar(_playerX, _playerY);
			var plrHalf = 14f;
			_playerNode.Position = new Vector2(plrScreen.X - plrHalf, plrScreen.Y - plrHalf);
			_playerNode.TintRgb = _inVision
				? 0xFF4D4D
				: _inCover ? 0x50F810 : 0xFFFFFF;
			_playerTag?.SetContent(_inCover ? "隐" : "我");
		}

		// 出口光圈脉动
		if (_exitBeacon != null)
		{
			// The sine keeps the pulse between 120 and 230, which is already inside the clamp.
			var pulseAlpha = 175 + (int)Math.Round(55 * Math.Sin(_elapsedSec * 5));
			_exitBeacon.AlphaByte = Math.Clamp(pulseAlpha, 120, 250);
		}

		// 进度条刷新
		var remainSec = Math.Max(0, _timeLimitSec - _elapsedSec);
		// Remaining time is rounded up for display, so 12.3 s shows as "13s".
		_timeBar?.SetRatio((float)(remainSec / Math.Max(1, _timeLimitSec)));
		_timeValueLabel?.SetContent($"{Math.Ceiling(remainSec):0}s");

		// The bar uses the raw alert; only the label uses the rounded, clamped value.
		var alertRound = Math.Clamp((int)Math.Round(_alert), 0, _maxAlert);
		_alertBar?.SetRatio((float)(_alert / Math.Max(1, _maxAlert)));
		_alertValueLabel?.SetContent($"{alertRound}/{_maxAlert}");

		// 状态行
		if (!string.IsNullOrWhiteSpace(_overrideHint))
		{
			// Status priority is the server hint, then being seen, then being in cover, then the
			// default instructions. The hint stays until the player picks a new target.
			_statusLabel?.SetContent(
				OfficialSkinPresets.WrapColor(0xFF4D4D, _overrideHint, "#D"));
		}
		else if (_inVision)
		{
			_statusLabel?.SetContent(OfficialSkinPresets.WrapColor(0xFF4D4D,
				"警告：已步入巡卫视野圈，警觉急升！速退回掩体或绕道！", "#D"));
		}
		else if (_inCover)
		{
			_statusLabel?.SetContent(OfficialSkinPresets.WrapColor(0xFFD966,
				$"已隐身于【{coverLabel}】阴影中，巡卫视野无法察觉，警觉回落中。", "#D"));
		}
		else
		{
			_statusLabel?.SetContent(OfficialSkinPresets.WrapColor(0xF5EED8,
				"左键点击战区任意处或按 WASD / 方向键移动，避开视野波束进入出口！", "#D"));
		}

		// 放弃钮可用状态
		var canAbort = _panel.ClosePolicy != "reject" && !_pending && !_outcomeSent;
		// Recomputed every frame. It also disables the chrome's "CloseBtn" if that node exists, so
		// every cancel control matches the policy and send state.
		_closeBtn?.SetDisabledState(!canAbort);
		var chromeAbort = _chrome?.Window.GetNodeOrNull<OfficialButton>("CloseBtn");
		if (chromeAbort != null)
		{
			chromeAbort.SetDisabledState(!canAbort);
		}

		// 抵达出口判定
		var exitPoint = schema.Exit ?? new ContentStealthPointDto { X = 88, Y = 12, Radius = 8 };
		// Uses the logical exit radius, with the same fallback exit as `BuildRadarScene`.
		var dxe = _playerX - exitPoint.X;
		var dye = _playerY - exitPoint.Y;
		if (dxe * dxe + dye * dye <= exitPoint.Radius * exitPoint.Radius)
		{
			_outcomeSent = true;
			// `_outcomeSent` is set before the send is started without awaiting it, so later
			// frames and inputs stop until a reply arrives.
			_ = SendOutcomeAsync("escaped", false,
				stealthX: _playerX, stealthY: _playerY,
				stealthAlert: (int)Math.Round(_alert),
				stealthElapsedMs: (int)Math.Round(_elapsedSec * 1000));
			return;
		}

		// 警觉满或超时判暴露
		if (_alert >= _maxAlert || _elapsedSec >= _timeLimitSec)
		{
			// Timing out also reports "spotted", with the alert reported as at least `_maxAlert`.
			_outcomeSent = true;
			_ = SendOutcomeAsync("spotted", false,
				stealthX: _playerX, stealthY: _playerY,
				stealthAlert: Math.Max(_maxAlert, (int)Math.Round(_alert)),
				stealthElapsedMs: (int)Math.Round(_elapsedSec * 1000));
		}
	}

	/// <summary>从一点沿给定方向射出的射线到战区边界的距离。</summary>
	private static float RayDistInsideRadar(Vector2 origin, double angle, float maxX, float maxY)
	{
		// For each axis with a meaningful direction component, computes the ray length to the wall
		// it is heading towards and keeps the smallest. From origin (100, 50) at angle 0 with maxX
		// 612 the result is 512. A negative length, from an origin outside the box, is clamped to
		// 0.
		var cosA = MathF.Cos((float)angle);
		var sinA = MathF.Sin((float)angle);
		var t = float.MaxValue;
		const float minX = 6f, minY = 6f;
		if (cosA > 0.001f)
		{
			t = MathF.Min(t, (maxX - origin.X) / cosA);
		}
		else if (cosA < -0.001f)
		{
			t = MathF.Min(t, (origin.X - minX) / -cosA);
		}
		if (sinA > 0.001f)
		{
			t = MathF.Min(t, (maxY - origin.Y) / sinA);
		}
		else if (sinA < -0.001f)
		{
			t = MathF.Min(t, (origin.Y - minY) / -sinA);
		}
		return MathF.Max(0, t);
	}

	/// <summary>
	/// Subtracts or adds full turns until the angle lies in [−π, π].
	/// </summary>
	private static double WrapAngleRad(double angle)
	{
		while (angle > Math.PI) angle -= Math.PI * 2;
		while (angle < -Math.PI) angle += Math.PI * 2;
		return angle;
	}

	/// <summary>方向钮微调：以当前位置偏移设为移动目标。</summary>
	private void NudgeStep(double dx, double dy)
	{
		// The target is relative to where the player is now and is clamped to the arena margin.
		// Setting a new target clears the server hint.
		if (_outcomeSent || _pending || !_open)
		{
			return;
		}
		_waypointX = Math.Clamp(_playerX + dx, 1.5, _arenaW - 1.5);
		_waypointY = Math.Clamp(_playerY + dy, 1.5, _arenaH - 1.5);
		_overrideHint = string.Empty;
	}

	/// <summary>
	/// Picks the cover centre closest by squared distance, with ties keeping the earlier cover. It
	/// does nothing when the schema has no covers.
	/// </summary>
	private void MoveToNearestCover()
	{
		if (_outcomeSent || _pending || !_open)
		{
			return;
		}
		var covers = _panel.StealthEscape?.Covers;
		if (covers == null || covers.Count == 0)
		{
			return;
		}
		ContentStealthCoverDto? best = null;
		double bestDist = double.MaxValue;
		foreach (var c in covers)
		{
			var ddx = c.X - _playerX;
			var ddy = c.Y - _playerY;
			var d = ddx * ddx + ddy * ddy;
			if (d < bestDist)
			{
				bestDist = d;
				best = c;
			}
		}
		if (best != null)
		{
			_waypointX = best.X;
			_waypointY = best.Y;
			_overrideHint = string.Empty;
		}
	}

	private void MoveToExit()
	{
		if (_outcomeSent || _pending || !_open)
		{
			return;
		}
		var exitPoint = _panel.StealthEscape?.Exit;
		// Unlike `BuildRadarScene` and `StepSimulation`, this method has no fallback exit and
		// returns when none is configured.
		if (exitPoint == null)
		{
			return;
		}
		_waypointX = exitPoint.X;
		_waypointY = exitPoint.Y;
		_overrideHint = string.Empty;
	}

	/// <summary>
	/// Entry point for outcomes decided by the world director. They follow the same send path as
	/// the local outcomes, as non-cancel submissions.
	/// </summary>
	private void OnWorldOutcome(string action, double stealthX, double stealthY, int stealthAlert, int stealthElapsedMs)
	{
		if (_pending || _outcomeSent || !_open)
		{
			return;
		}
		_outcomeSent = true;
		_ = SendOutcomeAsync(action, false, stealthX, stealthY, stealthAlert, stealthElapsedMs);
	}

	private void CloseByCancel()
	{
		if (_pending || _outcomeSent || !_open)
		{
			return;
		}
		// A "reject" close policy turns every cancel route into a no-op.
		if (_panel.ClosePolicy == "reject")
		{
			return;
		}
		// The cancel carries the current position, the rounded alert, and the elapsed time in
		// milliseconds.
		_outcomeSent = true;
		// 耗时按毫秒上报
		var elapsedMs = (int)Math.Round(_elapsedSec * 1000);
		_ = SendOutcomeAsync("cancel", true,
			stealthX: _playerX, stealthY: _playerY,
			stealthAlert: (int)Math.Round(_alert),
			stealthElapsedMs: elapsedMs);
	}

	private async Task SendOutcomeAsync(string action, bool isCancel, double stealthX, double stealthY,
		int stealthAlert, int stealthElapsedMs)
	{
		// `_pending` stays true for the whole await; the finally block always clears it, whether
		// the send succeeds or fails.
		_pending = true;
		try
		{
			// For "spotted" the reported alert is raised to at least `_maxAlert` here as well,
			// whatever the caller passed.
			var resp = await _submit!(new ContentPanelSubmitDto
			{
				RunId = _panel.RunId,
				BusinessSessionRef = _panel.BusinessSessionRef,
				Close = isCancel,
				Action = action,
				StealthX = stealthX,
				StealthY = stealthY,
				StealthAlert = action == "spotted" ? Math.Max(_maxAlert, stealthAlert) : stealthAlert,
				StealthElapsedMs = stealthElapsedMs
			});
			// The panel may have been dismissed or freed during the await; in that case the reply
			// is dropped.
			if (!GodotObject.IsInstanceValid(this) || !_open)
			{
				return;
			}
			// A missing reply counts as retryable. It clears `_outcomeSent` so play resumes, shows
			// a hint, and lets the world director resume too.
			if (resp == null)
			{
				_outcomeSent = false;
				_overrideHint = "未收到服务端判定回执，请重试。";
				_worldDirector?.ResumeAfterRejection(_overrideHint);
				return;
			}

			// A cancel closes only when the server accepts it. Otherwise the server's error, or a
			// default refusal, is shown and play continues.
			if (isCancel)
			{
				if (resp.Ok)
				{
					Dismiss();
					Finished?.Invoke();
				}
				else
				{
					_outcomeSent = false;
					_overrideHint = resp.Error ?? "危急时刻，不可强行撤出！";
					_worldDirector?.ResumeAfterRejection(_overrideHint);
				}
				return;
			}

			// 服务端已给出终局判定
			if (string.Equals(resp.StealthOutcome, "escaped", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(resp.StealthOutcome, "spotted", StringComparison.OrdinalIgnoreCase)
				|| (!string.IsNullOrWhiteSpace(resp.Status)
					&& !string.Equals(resp.Status, "waiting", StringComparison.OrdinalIgnoreCase)))
			{
				// The outcome is final when StealthOutcome is "escaped" or "spotted", or when
				// Status is non-empty and not "waiting". The fallback toast uses the success text
				// only when StealthOutcome is exactly "escaped".
				var toast = !string.IsNullOrWhiteSpace(resp.SummaryToastZh)
					? resp.SummaryToastZh!
					: (resp.StealthOutcome == "escaped" ? "避开耳目，顺利脱身！" : "行迹暴露，潜行失手！");
				ToastManager.Instance?.ShowToast(_panel.Title, toast, 4f, 0.4f, true);
				Dismiss();
				Finished?.Invoke();
				return;
			}

			// Not final, e.g. the exit was not actually reached. Play resumes with the server's
			// rebuttal, its error, or a default hint.
			_outcomeSent = false;
			_overrideHint = resp.RebuttalText ?? resp.Error ?? "尚未抵达脱身位置，请继续潜行。";
			_worldDirector?.ResumeAfterRejection(_overrideHint);
		}
		catch (Exception e)
		{
			// Exceptions are handled like a missing reply after the same validity check.
			GD.PushWarning(e.Message);
			if (!GodotObject.IsInstanceValid(this) || !_open)
			{
				return;
			}
			_outcomeSent = false;
			_overrideHint = "未收到服务端判定回执，请重试。";
			_worldDirector?.ResumeAfterRejection(_overrideHint);
		}
		finally
		{
			_pending = false;
		}
	}

	/// <summary>
	/// Safe to call more than once because `_open` is checked first. It frees the director, the
	/// chrome layer and this node.
	/// </summary>
	public void Dismiss()
	{
		if (!_open)
		{
			return;
		}
		_open = false;
		if (_worldDirector != null)
		{
			_worldDirector.Cleanup();
			_worldDirector = null;
		}
		if (_chrome?.Layer != null && GodotObject.IsInstanceValid(_chrome.Layer))
		{
			_chrome.Layer.QueueFree();
		}
		_chrome = null;
		QueueFree();
	}

	/// <summary>战区画布输入：左键点击设为移动目标，右键放弃潜行。</summary>
	private void OnRadarSurfaceInput(InputEvent ev)
	{
		// Ignored while an outcome is pending or sent, so clicks cannot change the target
		// mid-send.
		if (!_open || _outcomeSent || _pending || _radarSurface == null)
		{
			return;
		}
		if (ev is not InputEventMouseButton mb)
		{
			return;
		}
		if (!mb.Pressed)
		{
			return;
		}
		if (mb.ButtonIndex == MouseButton.Right)
		{
			// 右键放弃潜行
			if (_panel.ClosePolicy != "reject")
			{
				CloseByCancel();
			}
			// Accepting the event stops a right click on the radar from propagating any further.
			_radarSurface.AcceptEvent();
			return;
		}
		if (mb.ButtonIndex != MouseButton.Left)
		{
			return;
		}
		var padPx = 16f;
		var contentW = MathF.Max(60, _radarW - padPx * 2);
		var contentH = MathF.Max(60, _radarH - padPx * 2);
		var localX = mb.Position.X - padPx;
		var localY = mb.Position.Y - padPx;
		// Inverse of `ArenaToRadar`: a click at about (309, 153.9) on a 618 × 307.8 radar maps
		// back to (50, 30). Clicks in the margin are clamped to the arena and then to the 1.5-unit
		// edge.
		var gx = Math.Clamp((double)(localX / contentW), 0, 1) * _arenaW;
		var gy = Math.Clamp((double)(localY / contentH), 0, 1) * _arenaH;
		_waypointX = Math.Clamp(gx, 1.5, _arenaW - 1.5);
		_waypointY = Math.Clamp(gy, 1.5, _arenaH - 1.5);
		_overrideHint = string.Empty;
		_radarSurface.AcceptEvent();
	}

	/// <summary>遮罩层右键：放弃潜行。</summary>
	private void OnOverlayInput(InputEvent ev)
	{
		if (_chrome == null || !_open)
		{
			return;
		}
		if (ev is not InputEventMouseButton mb)
		{
			return;
		}
		// Right click outside the radar cancels under the same conditions as Esc, and the overlay
		// accepts the event either way.
		if (mb.Pressed && mb.ButtonIndex == MouseButton.Right)
		{
			if (_panel.ClosePolicy != "reject" && !_pending && !_outcomeSent)
			{
				CloseByCancel();
			}
			_chrome.Overlay.AcceptEvent();
			return;
		}
	}

	/// <summary>
	/// Pairs one guard's config with the radar nodes that `StepSimulation` repositions every frame.
	/// </summary>
	private sealed class GuardVisual
	{
		public ContentStealthGuardDto Config = null!;
		public Control ConePivot = null!;
		public OfficialNineSlice Marker = null!;
		public OfficialRichText Tag = null!;
		public List<OfficialNineSlice> ConeSlices = new();
	}
}
