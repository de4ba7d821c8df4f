/*
 * Runs one timed deflect prompt as a modal Godot overlay: a cursor sweeps a track at 30 frames per
 * second, and the player presses once, by button or Space, to be judged against frame windows.
 * StartSession resets all state, builds the UI and returns a task. After that, _Process drives
 * StepSimulation, which moves the cursor, fades the trailing afterimages and forces a timeout at
 * the last frame. TryTriggerAction, TryCancel and the timeout each build a result and pass it to
 * BeginResolve, which may hold it for a short delay. FinalizeResult then frees the visuals,
 * completes the task and calls the resolve callback exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using DORSAREN.wdfp.Game.QTE;

/// <summary>
/// 官服 UI：战斗 QTE（卸势）全流程覆盖层。
/// 包含：进度条坐标、落入光标、完美/成功/未命中区间、QTE 按钮、盾金瞬间动画、残影渐变特效。
/// 时间轴严格遵循官服 30 FPS。
/// </summary>
public partial class OfficialWarQteOverlay : Node
{
  // =========================================================
  // 官服精确数据常量 (30 FPS 驱动)
  // =========================================================
  public const double OfficialFps = 30.0;
  /// <summary>
  /// With the default values, 36 frames at 30 FPS last 1.2 seconds. Only TotalFrames drives the
  /// run; TotalDurationSec is derived from it.
  /// </summary>
  public const int DefaultTotalFrames = 36;
  public const double DefaultTotalDurationSec = 1.2;

  /// <summary>卸势成功最早生效帧</summary>
  public const int DefaultClickStartFrame = 13;
  /// <summary>卸势成功最晚生效帧</summary>
  public const int DefaultClickEndFrame = 27;

  /// <summary>完美卸势起始帧</summary>
  public const int DefaultPerfectStartFrame = 24;
  /// <summary>完美卸势结束帧</summary>
  public const int DefaultPerfectEndFrame = 27;

  /// <summary>完美卸势结束帧容忍度 (允许当前帧略微超过 27 的物理判定容差 2 帧)</summary>
  public const int DefaultWindowToleranceFrames = 2;

  /// <summary>卸势总计需要达成成功次数</summary>
  public const int DefaultNeedTimes = 15;

  /// <summary>残影消失过渡帧数 (24帧，约 0.8 秒)</summary>
  public const int AfterimageFadeFrames = 24;
  /// <summary>
  /// Used only by ComputeOfficialBlockX, which maps progress onto a logical track 93 units wide
  /// (656 − 563), starting 7 units left of the origin.
  /// </summary>
  public const float OfficialCursorBaseOffsetX = -7f;
  public const float OfficialTrackLogicWidth = 656f - 563f;

  /// <summary>官服盾金特效默认资源文件</summary>
  public const string DefaultShieldWdfKey = "wdf/补充资源/电影动画/addon/dun.tcp";

  // 面板布局自适应参数
  private const float PanelWidthFactor = 1.65f;
  private const float PanelHeightFactor = 8.4f;
  private const float TrackHeightFactor = 0.75f;
  private const float ShieldBoxFactor = 3.5f;
  /// <summary>
  /// Five pool slots are reused round-robin. A new afterimage spawns every 2 frames and lives 24,
  /// so when every slot is busy the first slot is recycled.
  /// </summary>
  private const int AfterimagePoolSize = 5;

  // =========================================================
  // 状态与运行时字段
  // =========================================================
  private OfficialWarQteOptions _options = new();
  /// <summary>
  /// Created anew by each StartSession and set to null once completed or cancelled, so a session's
  /// task is finished at most once.
  /// </summary>
  private TaskCompletionSource<OfficialWarQteResult> _resultTcs;
  /// <summary>
  /// Callback run after the task completes. It is cleared before it is invoked, so it cannot fire
  /// twice.
  /// </summary>
  private Action<OfficialWarQteResult> _onResolved;

  /// <summary>官方原始坐标 X 轴偏移量（相对当前容器）</summary>
  public float ComputeOfficialBlockX(double frameNum)
  {
    // Progress is the frame over TotalFrames, clamped to 0–1. For example, frame 18 of 36 gives t
    // = 0.5 and X = −7 + 93 × 0.5 = 39.5.
    double t = Math.Clamp((double)frameNum / TotalFrames, 0.0, 1.0);
    return OfficialCursorBaseOffsetX + (OfficialTrackLogicWidth * (float)t);
  }

  public bool IsActive { get; private set; }
  public bool IsConsumed => _consumed;
  public bool CanSkip => _options.CanSkip;
  public int NeedTimes => _options.NeedTimes;
  public int LeftTimes { get; private set; }
  /// <summary>
  /// Floored at 1, so the frame divisions below never divide by zero even when the options give 0
  /// or a negative count.
  /// </summary>
  public int TotalFrames => Math.Max(1, _options.TotalFrames);
  public double TotalDurationSec => TotalFrames / OfficialFps;
  public double ElapsedSec => _elapsedSec;
  /// <summary>
  /// Fractional frame derived from elapsed time; 0.85 s gives frame 25.5. All judgments compare
  /// this unrounded value.
  /// </summary>
  public double CurrentFrame => _elapsedSec * OfficialFps;
  public WarQteJudgment LastJudgment { get; private set; } = WarQteJudgment.None;
  public string LastAction { get; private set; } = string.Empty;
  public bool ShieldTriggered { get; private set; }
  public bool ShieldAssetLoaded { get; private set; }
  public int ActiveAfterimageCount { get; private set; }
  public int ReceiptCount { get; private set; }
  public OfficialWarQteResult LastResult { get; private set; }

  // 布局
  private CanvasLayer _hostLayer;
  private OfficialNineSlice _dialogShell;
  private OfficialRichText _titleLabel;
  private OfficialRichText _hintLabel;
  private OfficialRichText _statusLabel;
  private OfficialRichText _timesLabel;

  // 进度条区域
  private float _trackX, _trackY, _trackW, _trackH;
  private OfficialNineSlice _trackStrip;
  private OfficialNineSlice _clickZoneHighlight;
  private OfficialNineSlice _perfectZoneGlow;

  // 会动的落入光标
  private OfficialNineSlice _cursorThumb;
  /// <summary>
  /// Game time since the session started. It stops advancing once an input has been consumed, which
  /// freezes the cursor during the post-hit hold.
  /// </summary>
  private double _elapsedSec;

  // 残影池
  private sealed class AfterimageEntry
  {
    public OfficialNineSlice Node;
    /// <summary>
    /// Frames of fade left. A value of 0 or less marks the slot as free for
    /// SpawnAfterimageAtCurrentCursor.
    /// </summary>
    public double RemainFrames;
  }
  private readonly List<AfterimageEntry> _afterimages = new();
  /// <summary>
  /// Carries leftover time between steps so spawns keep an even 2-frame cadence even when frame
  /// deltas vary.
  /// </summary>
  private double _afterimageSpawnAccSec;

  // 特效区
  private OfficialFramePlayer _shieldFxPlayer;

  // 按钮
  private OfficialButton _deflectBtn;
  private OfficialButton _cancelBtn;

  // 案件解析状态
  private double _postResolveRemainSec;
  /// <summary>
  /// Set when the single allowed input (hit, cancel or timeout) has been taken. All later inputs
  /// are refused.
  /// </summary>
  private bool _consumed;
  /// <summary>
  /// Set only by FinalizeResult. Once it is true, the result has been delivered and the simulation
  /// ignores steps.
  /// </summary>
  private bool _finalized;
  /// <summary>
  /// Result waiting out its hold time between BeginResolve and FinalizeResult. Dismiss also
  /// delivers it early if the node is torn down.
  /// </summary>
  private OfficialWarQteResult _pendingResult;

  /// <summary>
  /// 静态便捷启动卸势临时覆盖（供竞技表演/离线竞技调用）
  /// </summary>
  public static Task<OfficialWarQteResult> ShowLocalAsync(Node host, OfficialWarQteOptions options = null)
  {
    if (host == null) throw new ArgumentNullException(nameof(host));
    var overlay = new OfficialWarQteOverlay { Name = "OfficialWarQteOverlay" };
    host.AddChild(overlay);

    // The overlay frees itself from the resolve callback. The validity and queued checks stop a
    // second free if something else already freed it.
    return overlay.StartSession(options ?? new OfficialWarQteOptions(), _ =>
    {
      if (GodotObject.IsInstanceValid(overlay) && !overlay.IsQueuedForDeletion())
        overlay.QueueFree();
    });
  }

  /// <summary>
  /// 正式启动卸势会话
  /// </summary>
  public Task<OfficialWarQteResult> StartSession(OfficialWarQteOptions options = null, Action<OfficialWarQteResult> onResolved = null)
  {
    // Frees any UI left over from a previous session before its fields are reset, so repeated
    // StartSession calls do not stack layers.
    DisposeVisuals();
    _options = options ?? new OfficialWarQteOptions();
    // LeftTimes is kept between 0 and NeedTimes. The upper bound is at least 1, so Math.Clamp
    // never gets a max below its min.
    LeftTimes = Math.Clamp(_options.LeftTimes, 0, Math.Max(1, _options.NeedTimes));
    _elapsedSec = 0.0;
    _afterimageSpawnAccSec = 0.0;
    _postResolveRemainSec = 0.0;
    _consumed = false;
    _finalized = false;
    _pendingResult = null;
    LastJudgment = WarQteJudgment.None;
    LastAction = string.Empty;
    ShieldTriggered = false;
    ShieldAssetLoaded = false;
    ActiveAfterimageCount = 0;
    ReceiptCount = 0;
    LastResult = null;
    _onResolved = onResolved;
    // Asynchronous continuations keep code that awaits the task from running inline inside
    // FinalizeResult while the overlay is still updating its fields.
    _resultTcs = new TaskCompletionSource<OfficialWarQteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    IsActive = true;

    // The UI is built after options and counters are set, because layout reads the option windows
    // and the times label reads LeftTimes.
    BuildOfficialUi();
    UpdateCursorAndStatusVisuals();

    SetProcess(true);
    SetProcessInput(true);

    return _resultTcs.Task;
  }

  /// <summary>
  /// 供自动化测试直接推进模拟时间飞轮
  /// </summary>
  public void StepClockForTest(double deltaSec)
  {
    StepSimulation(deltaSec);
  }

  /// <summary>
  /// 玩家触发卸势操作 (鼠标点击 / 空格)
  /// </summary>
  public bool TryTriggerAction()
  {
    // Only the first input of a session counts; _consumed is set before judging, so a second press
    // in the same frame is rejected.
    if (!IsActive || _consumed) return false;

    _consumed = true;
    double currentFrame = CurrentFrame;
    // The receipt frame is rounded half away from zero, so 25.5 is recorded as 26, while judging
    // below still uses 25.5.
    int receiptFrame = (int)Math.Round(currentFrame, MidpointRounding.AwayFromZero);

    // The success window is widened by the tolerance on both sides. With start 13, end 27 and
    // tolerance 2, it covers frames 11 to 29.
    int clickStartCheck = _options.ClickStartFrame - _options.WindowToleranceFrames;
    int clickEndCheck = _options.ClickEndFrame + _options.WindowToleranceFrames;
    int perfectStartCheck = _options.PerfectStartFrame;
    // The perfect window gets tolerance only at its end. With 24, 27 and 2 it covers 24 to 29, so
    // it lies inside the success window and must be tested first.
    int perfectEndCheck = _options.PerfectEndFrame + _options.WindowToleranceFrames;

    WarQteJudgment judgment;
    string action;

    if (currentFrame >= perfectStartCheck && currentFrame <= perfectEndCheck)
    {
      judgment = WarQteJudgment.Perfect;
      action = "perfect";
      // A hit uses up one remaining time, never below zero. A miss leaves the count unchanged.
      LeftTimes = Math.Max(0, LeftTimes - 1);
      ClearAfterimages();
      TriggerShieldFeedback();
      UpdateStatusText("完美卸势！金盾护体！");
    }
    else if (currentFrame >= clickStartCheck && currentFrame <= clickEndCheck)
    {
      // Reached only outside the perfect window. For example, frame 15.0 falls in 11–29, so it
      // counts as Good, with the same shield feedback as Perfect.
      judgment = WarQteJudgment.Good;
      action = "good";
      LeftTimes = Math.Max(0, LeftTimes - 1);
      ClearAfterimages();
      TriggerShieldFeedback();
      UpdateStatusText("卸势成功！格挡来袭！");
    }
    else
    {
      judgment = WarQteJudgment.Miss;
      action = "miss";
      UpdateStatusText("时机失准，未能卸势！");
    }

    // The button is disabled for the whole hold so clicks during the result display do nothing
    // visible; _consumed already blocks them logically.
    if (_deflectBtn != null && GodotObject.IsInstanceValid(_deflectBtn))
      _deflectBtn.IsDisabled = true;

    UpdateTimesLabel();

    // Built after TriggerShieldFeedback so that ShieldTriggered and ShieldAssetLoaded reflect the
    // feedback that has just played.
    var result = new OfficialWarQteResult(
      judgment: judgment,
      action: action,
      receiptFrame: receiptFrame,
      leftTimes: LeftTimes,
      needTimes: _options.NeedTimes,
      shieldTriggered: ShieldTriggered,
      shieldAssetLoaded: ShieldAssetLoaded
    );

    // The hold lets the judgment text and shield effect stay on screen before the result is
    // delivered. A hold of 0 or less delivers at once.
    BeginResolve(result, holdSec: _options.PostHitHoldSec);
    return true;
  }

  /// <summary>
  /// 玩家主动取消 / 放弃
  /// </summary>
  public bool TryCancel()
  {
    // Cancel needs the session to be active and unused, and also needs CanSkip. The Escape key and
    // the cancel button both pass through this check.
    if (!IsActive || _consumed || !_options.CanSkip) return false;

    _consumed = true;
    int receiptFrame = (int)Math.Round(CurrentFrame, MidpointRounding.AwayFromZero);
    var result = new OfficialWarQteResult(
      judgment: WarQteJudgment.Cancelled,
      action: "cancel",
      receiptFrame: receiptFrame,
      leftTimes: LeftTimes,
      needTimes: _options.NeedTimes,
      shieldTriggered: false,
      shieldAssetLoaded: ShieldAssetLoaded
    );

    // Cancels resolve without a hold, so the visuals close on the same call.
    BeginResolve(result, holdSec: 0.0);
    return true;
  }

  /// <summary>
  /// 主动销毁卸势面板
  /// </summary>
  public void Dismiss(bool emitCancelIfActive = false)
  {
    // Once finalized, there is nothing to deliver. Only leftover visuals are freed, through the
    // outer else.
    if (IsActive && !_finalized)
    {
      // A caller can ask for an explicit cancel result. Without that, an unused session ends with
      // a cancelled task rather than a result.
      if (emitCancelIfActive && !_consumed)
      {
        _consumed = true;
        int receiptFrame = (int)Math.Round(CurrentFrame, MidpointRounding.AwayFromZero);
        var cancelResult = new OfficialWarQteResult(
          judgment: WarQteJudgment.Cancelled,
          action: "cancel",
          receiptFrame: receiptFrame,
          leftTimes: LeftTimes,
          needTimes: _options.NeedTimes,
          shieldTriggered: false,
          shieldAssetLoaded: ShieldAssetLoaded
        );
        FinalizeResult(cancelResult);
      }
      else if (_pendingResult != null)
      {
        // A hit still in its hold is delivered now, so closing the overlay early never loses a
        // judged result.
        FinalizeResult(_pendingResult);
      }
      else
      {
        // With nothing to report, processing stops, visuals are freed and the task is cancelled.
        IsActive = false;
        // The task and callback are detached before cancelling, so nothing can observe or complete
        // them a second time.
        var pendingTcs = _resultTcs;
        _resultTcs = null;
        _onResolved = null;
        pendingTcs?.TrySetCanceled();
        SetProcess(false);
        SetProcessInput(false);
        DisposeVisuals();
      }
    }
    else
    {
      // Covers a Dismiss after finalization or before any session. FinalizeResult has already
      // freed the visuals there, so this call mostly does nothing.
      DisposeVisuals();
    }
  }
  /// <summary>时钟飞轮心跳 (30 FPS)</summary>
  public override void _Process(double delta)
  {
    if (!IsActive) return;
    StepSimulation(delta);
  }

  public override void _Input(InputEvent input)
  {
    if (!IsActive) return;

    // Echo repeats are skipped so that holding Space cannot count as a later press.
    if (input is InputEventKey k && k.Pressed && !k.Echo)
    {
      if (k.Keycode == Key.Space)
      {
        TryTriggerAction();
        if (IsInsideTree()) GetViewport()?.SetInputAsHandled();
      }
      else if (k.Keycode == Key.Escape)
      {
        // Escape is marked handled even when skipping is not allowed, so it does not reach other
        // nodes while the modal is up.
        if (_options.CanSkip) TryCancel();
        if (IsInsideTree()) GetViewport()?.SetInputAsHandled();
      }
    }
  }

  public override void _ExitTree()
  {
    // Leaving the tree without emitting a cancel either delivers a pending held result or cancels
    // the task, so awaiting code is never left waiting.
    Dismiss(false);
    base._ExitTree();
  }

  // =========================================================
  // 时钟、残影与自动超时
  // =========================================================
  private void StepSimulation(double deltaSec)
  {
    // Zero, negative, NaN or infinite deltas are ignored, so a bad delta cannot move the clock
    // backward or jump it.
    if (!IsActive || _finalized || deltaSec <= 0 || !double.IsFinite(deltaSec)) return;

    // After an input is consumed, time only counts down the hold. The cursor, afterimages and
    // status text stay frozen.
    if (_consumed)
    {
      _postResolveRemainSec -= deltaSec;
      if (_postResolveRemainSec <= 0 && _pendingResult != null)
      {
        FinalizeResult(_pendingResult);
      }
      return;
    }

    // Elapsed time advances before the visuals update, so the cursor and status show the new frame
    // in the same step.
    _elapsedSec += deltaSec;

    StepAfterimages(deltaSec);
    UpdateCursorAndStatusVisuals();

    // The timeout fires on the first step that reaches the last frame. With 36 frames that is at
    // 1.2 s, and the receipt frame is recorded as exactly TotalFrames.
    if (CurrentFrame >= TotalFrames)
    {
      _consumed = true;
      if (_deflectBtn != null && GodotObject.IsInstanceValid(_deflectBtn))
        _deflectBtn.IsDisabled = true;
      UpdateStatusText("卸势超时！");

      var timeoutResult = new OfficialWarQteResult(
        judgment: WarQteJudgment.Timeout,
        action: "timeout",
        receiptFrame: TotalFrames,
        leftTimes: LeftTimes,
        needTimes: _options.NeedTimes,
        shieldTriggered: false,
        shieldAssetLoaded: ShieldAssetLoaded
      );
      BeginResolve(timeoutResult, holdSec: 0.0);
    }
  }

  /// <summary>
  /// Records the judgment right away so LastJudgment and LastAction can be read during the hold,
  /// before FinalizeResult also sets LastResult.
  /// </summary>
  private void BeginResolve(OfficialWarQteResult result, double holdSec)
  {
    LastJudgment = result.Judgment;
    LastAction = result.Action;
    _pendingResult = result;

    if (holdSec <= 0.0)
    {
      FinalizeResult(result);
    }
    else
    {
      _postResolveRemainSec = holdSec;
    }
  }

  private void FinalizeResult(OfficialWarQteResult result)
  {
    // Guards against double delivery from the hold countdown, Dismiss and _ExitTree all racing to
    // finish the same result.
    if (_finalized) return;
    _finalized = true;

    IsActive = false;
    SetProcess(false);
    SetProcessInput(false);

    ReceiptCount++;
    LastJudgment = result.Judgment;
    LastAction = result.Action;
    LastResult = result;
    _pendingResult = null;

    DisposeVisuals();

    // The task and callback are taken out of their fields before being signalled, so a callback
    // that frees the node or starts a new session sees a clean state.
    var tcs = _resultTcs;
    _resultTcs = null;
    var handler = _onResolved;
    _onResolved = null;

    // The task completes first, then the callback runs. In ShowLocalAsync, that callback queues
    // the overlay for freeing.
    tcs?.TrySetResult(result);
    handler?.Invoke(result);
  }

  // =========================================================
  // UI 官服构建
  // =========================================================
  private void BuildOfficialUi()
  {
    // A dedicated canvas layer (layer 96) holds every visual of the session, so one QueueFree in
    // DisposeVisuals removes them all.
    _hostLayer = new CanvasLayer { Name = "OfficialWarQteLayer", Layer = 96 };
    AddChild(_hostLayer);

    // 根据当前游戏分辨率计算自适应对话框大小 (1.65 倍长，8.4 倍高)
    float dialogW = Mathf.Round(UIManager.BASE_ACTION_BAR_W * PanelWidthFactor);
    // The dialog is sized from the action bar's base size and centered on the base game
    // resolution, rounding to whole pixels.
    float dialogH = Mathf.Round(UIManager.BASE_ACTION_BAR_H * PanelHeightFactor);
    float dialogX = Mathf.Round((UIManager.GAME_W - dialogW) * 0.5f);
    float dialogY = Mathf.Round((UIManager.GAME_H - dialogH) * 0.5f);

    _dialogShell = OfficialModalHelper.CreateSolidContainer(
      parent: _hostLayer,
      name: "QteDialogShell",
      x: dialogX,
      y: dialogY,
      w: dialogW,
      h: dialogH,
      style: OfficialSolidContainerStyle.WindowShell,
      blockInput: true
    );

    // Content has a 24 px margin on each side, which gives the 48 px total.
    float contentW = dialogW - 48f;
    float cursorY = 18f;

    // 1. 标题
    _titleLabel = OfficialModalHelper.CreateRichLabel(
      parent: _dialogShell,
      name: "QteTitleLabel",
      x: 24, y: cursorY, w: contentW, h: 32,
      text: _options.Title,
      fontSize: 18, alignMode: 1, singleLine: true,
      colorRgb: 0xFFD966, edgeLen: 1
    );
    // Rows stack downward from y = 18: the times label at 56, the hint at 86, the track at 130,
    // and after a 24 px track plus 16 px, the status at 170.
    cursorY += 38;

    // 2. 卸势剩余次数
    _timesLabel = OfficialModalHelper.CreateRichLabel(
      parent: _dialogShell,
      name: "QteTimesLabel",
      x: 24, y: cursorY, w: contentW, h: 24,
      text: string.Empty,
      fontSize: 16, alignMode: 1, singleLine: true,
      colorRgb: 0xF5EED8, edgeLen: 1
    );
    UpdateTimesLabel();
    cursorY += 30;

    // 3. 操作提示
    _hintLabel = OfficialModalHelper.CreateRichLabel(
      parent: _dialogShell,
      name: "QteHintLabel",
      x: 24, y: cursorY, w: contentW, h: 28,
      text: _options.Hint,
      fontSize: 16, alignMode: 1, singleLine: false,
      colorRgb: 0xF5EED8, edgeLen: 1
    );
    cursorY += 44;

    // 4. 盘带进度条 (x=24, y=cursorY, w=contentW, h=24)
    _trackX = 24f;
    _trackY = cursorY;
    _trackW = contentW;
    // Track geometry is kept in fields because the cursor and afterimages are placed against it on
    // every step.
    _trackH = Mathf.Round(24f);

    _trackStrip = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dialogShell, "QteTrackStrip", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
    _trackStrip.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
    _trackStrip.PatchMargins = OfficialSkinPresets.BattleProgressTrackPatch;
    _trackStrip.StretchFlag = 3;
    _trackStrip.AlphaByte = 255;
    _trackStrip.MouseFilter = Control.MouseFilterEnum.Ignore;
    OfficialSkinPresets.ApplyBox(_trackStrip, _trackX, _trackY, _trackW, _trackH);
    _trackStrip.RefreshVisual();

    // 5. 卸势成功区间亮绿色底纹高亮 (Good Zone)
    float goodNormStart = Math.Clamp((float)(_options.ClickStartFrame - _options.WindowToleranceFrames) / TotalFrames, 0f, 1f);
    // The zone uses the same tolerance-widened window as TryTriggerAction, so the highlight
    // matches judging. Frames 11 to 29 of 36 give about 0.31 to 0.81 of the track.
    float goodNormEnd = Math.Clamp((float)(_options.ClickEndFrame + _options.WindowToleranceFrames) / TotalFrames, 0f, 1f);
    float goodZoneX = goodNormStart * _trackW;
    // A minimum width of 16 px keeps the zone visible even when the window is very narrow or
    // clamped to nothing.
    float goodZoneW = Math.Max(16f, (goodNormEnd - goodNormStart) * _trackW);

    _clickZoneHighlight = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dialogShell, "ClickZoneHighlight", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
    _clickZoneHighlight.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
    _clickZoneHighlight.PatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
    _clickZoneHighlight.StretchFlag = 3;
    _clickZoneHighlight.AlphaByte = 210; // 半透明绿色
    _clickZoneHighlight.MouseFilter = Control.MouseFilterEnum.Ignore;
    // Zones are inset 2 px top and bottom so the track frame stays visible around them.
    OfficialSkinPresets.ApplyBox(_clickZoneHighlight, _trackX + goodZoneX, _trackY + 2f, goodZoneW, _trackH - 4f);
    _clickZoneHighlight.RefreshVisual();

    // 6. 完美卸势期间金金色底纹脉动 (Perfect Zone)
    float perfectNormStart = Math.Clamp((float)_options.PerfectStartFrame / TotalFrames, 0f, 1f);
    // Like the perfect check, the start has no tolerance and the end adds it. With 24, 27 and 2
    // this spans 24/36 to 29/36 of the track.
    float perfectNormEnd = Math.Clamp((float)(_options.PerfectEndFrame + _options.WindowToleranceFrames) / TotalFrames, 0f, 1f);
    float perfectZoneX = perfectNormStart * _trackW;
    float perfectZoneW = Math.Max(10f, (perfectNormEnd - perfectNormStart) * _trackW);

    _perfectZoneGlow = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dialogShell, "PerfectZoneGlow", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
    _perfectZoneGlow.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/54792bcfbb91e59bc252acc9a71421ecb9e9c443d67e7f70eb24177500db904e.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000014D:3788");
    _perfectZoneGlow.PatchMargins = OfficialSkinPresets.SliderFillPatch;
    _perfectZoneGlow.StretchFlag = 3;
    _perfectZoneGlow.AlphaByte = 235;
    _perfectZoneGlow.MouseFilter = Control.MouseFilterEnum.Ignore;
    OfficialSkinPresets.ApplyBox(_perfectZoneGlow, _trackX + perfectZoneX, _trackY + 2f, perfectZoneW, _trackH - 4f);
    _perfectZoneGlow.RefreshVisual();

    // 7. 构造 5 个流光财盾残影节点 (初始隐藏)
    _afterimages.Clear();
    // The pool is created up front and hidden. StepAfterimages later only repositions and fades
    // these nodes instead of creating new ones.
    for (int i = 0; i < AfterimagePoolSize; i++)
    {
      var ai = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dialogShell, $"AfterimageShadow_{i}", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
      ai.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320");
      ai.StretchFlag = 0;
      ai.AlphaByte = 255;
      ai.Visible = false;
      ai.MouseFilter = Control.MouseFilterEnum.Ignore;
      // Afterimages use the cursor's 24×32 box, raised 4 px above the track, so they overlap the
      // cursor's path exactly.
      OfficialSkinPresets.ApplyBox(ai, _trackX, _trackY - 4f, 24f, 32f);
      ai.RefreshVisual();
      _afterimages.Add(new AfterimageEntry { Node = ai, RemainFrames = 0.0 });
    }

    // 8. 主体落入盾光标 (SkillBoxUnit.png)
    _cursorThumb = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(_dialogShell, "CursorThumb", "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
    _cursorThumb.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/d2902546b05464c03eafa723743dad5450315bbb12f149bf51f626a40707defc.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000343:1320");
    _cursorThumb.StretchFlag = 0;
    _cursorThumb.AlphaByte = 255;
    _cursorThumb.MouseFilter = Control.MouseFilterEnum.Ignore;
    OfficialSkinPresets.ApplyBox(_cursorThumb, _trackX, _trackY - 4f, 24f, 32f);
    _cursorThumb.RefreshVisual();

    // Moves the row cursor past the track plus a 16 px gap.
    cursorY += (_trackH + 16f);

    // 9. 判定状态文字
    _statusLabel = OfficialModalHelper.CreateRichLabel(
      parent: _dialogShell,
      name: "QteStatusLabel",
      x: 24, y: cursorY, w: contentW, h: 28,
      text: "蓄势待发……",
      fontSize: 16, alignMode: 1, singleLine: true,
      colorRgb: 0x4DA6FF, edgeLen: 1
    );
    cursorY += 38;

    // 10. 盾金特效播放点 (盾金/防御封锁)
    float fxSize = Mathf.Round(UIManager.BASE_ACTION_BAR_H * ShieldBoxFactor);
    // The shield player is centered in the dialog and stays hidden until TriggerShieldFeedback
    // shows it. It does not loop or auto-hide, so its last frame remains until the visuals are
    // freed.
    _shieldFxPlayer = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_dialogShell, "ShieldFxPlayer", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
    _shieldFxPlayer.Loop = false;
    _shieldFxPlayer.AutoHideOnFinish = false;
    _shieldFxPlayer.Fps = 18f; // 机关动画标准飞速流
    _shieldFxPlayer.PlayerSize = OfficialSkinPresets.Vec(fxSize, fxSize);
    OfficialSkinPresets.ApplyBox(_shieldFxPlayer, Mathf.Round((dialogW - fxSize) * 0.5f), Mathf.Round((dialogH - fxSize) * 0.5f), fxSize, fxSize);
    _shieldFxPlayer.Visible = false;

    // 11. QTE 结句操作按钮 (卸 势 / 放 弃)
    float btnW = 190f;
    float btnH = 32f;
    // Buttons sit 18 px above the dialog's bottom edge.
    float btnY = dialogH - 18f - btnH;

    if (_options.CanSkip)
    {
      float gap = 12f;
      // With skipping enabled, the pair is 190 + 12 + 120 = 322 px wide and is centered as a
      // group.
      float totalBtnW = btnW + gap + 120f;
      float btnStartX = Mathf.Round((dialogW - totalBtnW) * 0.5f);

      _deflectBtn = OfficialModalHelper.CreatePresetButton(
        parent: _dialogShell,
        name: "DeflectActionBtn",
        caption: "卸 势 [Space]",
        x: btnStartX, y: btnY, w: btnW, h: btnH,
        onActivated: () => TryTriggerAction(),
        primaryRed: true
      );

      _cancelBtn = OfficialModalHelper.CreatePresetButton(
        parent: _dialogShell,
        name: "CancelQteBtn",
        caption: "放弃 [Esc]",
        x: btnStartX + btnW + gap, y: btnY, w: 120f, h: btnH,
        onActivated: () => TryCancel(),
        primaryRed: false
      );
    }
    else
    {
      float btnX = Mathf.Round((dialogW - btnW) * 0.5f);
      _deflectBtn = OfficialModalHelper.CreatePresetButton(
        parent: _dialogShell,
        name: "DeflectActionBtn",
        caption: "卸 势 [Space]",
        x: btnX, y: btnY, w: btnW, h: btnH,
        onActivated: () => TryTriggerAction(),
        primaryRed: true
      );
    }
  }

  // =========================================================
  // 拖尾残影物理渐变驱动
  // =========================================================
  private void StepAfterimages(double deltaSec)
  {
    // Wall time is converted to frames so the fade length is counted in game frames. A 1/60 s step
    // advances 0.5 frames.
    double framesAdv = deltaSec * OfficialFps;
    _afterimageSpawnAccSec += deltaSec;

    // 官服拖尾生成率：每 2 帧生成 1 个（即 15Hz）
    if (_afterimageSpawnAccSec >= (2.0 / OfficialFps))
    {
      // Subtracting the interval instead of resetting to zero keeps the remainder, so spawning
      // does not drift over time.
      _afterimageSpawnAccSec -= (2.0 / OfficialFps);
      SpawnAfterimageAtCurrentCursor();
    }

    // A slot spawned in this same step is also advanced here, so it starts just below the full 24
    // frames.
    int activeCount = 0;
    for (int i = 0; i < _afterimages.Count; i++)
    {
      var entry = _afterimages[i];
      if (entry.RemainFrames <= 0) continue;

      // Slots that reach zero are hidden and become free for reuse.
      entry.RemainFrames = Math.Max(0.0, entry.RemainFrames - framesAdv);
      if (entry.RemainFrames <= 0)
      {
        if (GodotObject.IsInstanceValid(entry.Node))
          entry.Node.Visible = false;
        continue;
      }

      activeCount++;
      if (GodotObject.IsInstanceValid(entry.Node))
      {
        // Opacity falls linearly from 0.8. With 12 of 24 frames left, alpha is 0.4.
        float alpha = (float)(0.80 * (entry.RemainFrames / AfterimageFadeFrames));
        entry.Node.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, Math.Clamp(alpha, 0f, 0.80f));
        entry.Node.Visible = true;
      }
    }
    ActiveAfterimageCount = activeCount;
  }

  private void SpawnAfterimageAtCurrentCursor()
  {
    AfterimageEntry recycled = null;
    // Takes the first free slot. If none is free, the first pool entry is overwritten, which cuts
    // its fade short.
    for (int i = 0; i < _afterimages.Count; i++)
    {
      if (_afterimages[i].RemainFrames <= 0)
      {
        recycled = _afterimages[i];
        break;
      }
    }

    // The count check covers an empty pool, for example after DisposeVisuals cleared it, in which
    // case nothing spawns.
    if (recycled == null && _afterimages.Count > 0)
      recycled = _afterimages[0];

    if (recycled == null || !GodotObject.IsInstanceValid(recycled.Node)) return;

    float cursorNormX = Math.Clamp((float)(CurrentFrame / TotalFrames), 0f, 1f);
    // The travel distance is the track width minus the 24 px cursor, so at progress 1 the right
    // edge of the cursor meets the right edge of the track.
    float curX = _trackX + cursorNormX * Mathf.Max(0f, _trackW - 24f);

    recycled.Node.Position = OfficialSkinPresets.Vec(curX, _trackY - 4f);
    recycled.RemainFrames = AfterimageFadeFrames;
    recycled.Node.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0.80f);
    recycled.Node.Visible = true;
  }

  private void ClearAfterimages()
  {
    for (int i = 0; i < _afterimages.Count; i++)
    {
      _afterimages[i].RemainFrames = 0;
      if (GodotObject.IsInstanceValid(_afterimages[i].Node))
        _afterimages[i].Node.Visible = false;
    }
    ActiveAfterimageCount = 0;
  }

  private void TriggerShieldFeedback()
  {
    ShieldTriggered = true;
    // ShieldTriggered is set even when the player is gone, so the result still reports a
    // successful hit.
    if (_shieldFxPlayer == null || !GodotObject.IsInstanceValid(_shieldFxPlayer)) return;

    // 优先尝试加载传入的动画包，其次回退到经典图集机关动画 dun.tcp
    string[] keysToProbe = new[] { _options.ShieldWdfKey, DefaultShieldWdfKey, "addon/dun.tcp" };
    // Keys are tried in order: the option key, the default key, then a short key. Blank keys are
    // skipped, and the first key that yields bytes wins. Each key checks the resource pack
    // registry before the pack reader.
    byte[] tcpBytes = null;

    foreach (var key in keysToProbe)
    {
      if (string.IsNullOrWhiteSpace(key)) continue;
      tcpBytes = ResourcePackRegistry.Get("技能特效", key) ?? OfficialUiTextureLoader.ReadClassicPackBytes(key);
      if (tcpBytes != null && tcpBytes.Length > 0)
        break;
    }

    if (tcpBytes != null && tcpBytes.Length > 0)
    {
      // Only a valid reader with at least one frame is used. Frames are read with a first argument
      // of 0, and any frame without an image is dropped.
      var reader = WasReader.FromBytes(tcpBytes, null);
      if (reader.IsValid && reader.FrameNum > 0)
      {
        var frames = new List<ImageTexture>(reader.FrameNum);
        for (int i = 0; i < reader.FrameNum; i++)
        {
          var fd = reader.GetFrame(0, i);
          if (fd.HasValue && fd.Value.Img != null)
            frames.Add(ImageTexture.CreateFromImage(fd.Value.Img));
        }

        if (frames.Count > 0)
        {
          // ShieldAssetLoaded is set only when at least one decoded frame was handed to the
          // player.
          ShieldAssetLoaded = true;
          _shieldFxPlayer.Visible = true;
          _shieldFxPlayer.SetRuntimeFrames(frames.ToArray());
          _shieldFxPlayer.PlayOnce(null);
          return;
        }
      }
    }

    // 完美回退方案
    _shieldFxPlayer.Visible = true;
    // When no bytes or frames could be loaded, the player falls back to a bundled resource path.
    _shieldFxPlayer.PlayOnce("res://client/assets/官服原始/befcfe18b9ee03dc5fe911bf4f64a9c8b0b30e60ec2be66b73eb5f43a52566cf.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000002F6:182716");
  }

  // =========================================================
  // 状态刷新绘制
  // =========================================================
  private void UpdateCursorAndStatusVisuals()
  {
    double currentFrame = CurrentFrame;
    // The normalized position is clamped, so overshoot on the final step still draws the cursor at
    // the track's end.
    float cursorNormX = Math.Clamp((float)(currentFrame / TotalFrames), 0f, 1f);

    if (_cursorThumb != null && GodotObject.IsInstanceValid(_cursorThumb))
    {
      float curX = _trackX + cursorNormX * Mathf.Max(0f, _trackW - 24f);
      _cursorThumb.Position = OfficialSkinPresets.Vec(curX, _trackY - 4f);
    }

    // Status is overwritten only while the session is waiting, so judgment or timeout text stays
    // in place during the hold.
    if (!_consumed)
    {
      double leftSec = Math.Max(0.0, TotalDurationSec - _elapsedSec);
      // For example, at 0.5 s of a 36-frame run this shows 0.70 seconds left and frame 15/36. The
      // frame is floored and capped at TotalFrames.
      UpdateStatusText($"剩余 {leftSec:0.00} 秒  ·  帧 {Math.Min(TotalFrames, (int)Math.Floor(currentFrame))}/{TotalFrames}");
    }
  }

  private void UpdateTimesLabel()
  {
    if (_timesLabel != null && GodotObject.IsInstanceValid(_timesLabel))
    {
      _timesLabel.SetContent($"卸势剩余次数：{LeftTimes} / {_options.NeedTimes}");
    }
  }

  private void UpdateStatusText(string text)
  {
    if (_statusLabel != null && GodotObject.IsInstanceValid(_statusLabel))
    {
      _statusLabel.SetContent(text ?? string.Empty);
    }
  }

  private void DisposeVisuals()
  {
    // The pool is emptied so later steps or spawns find no slots, since those nodes are freed
    // along with the layer.
    _afterimages.Clear();
    ActiveAfterimageCount = 0;

    if (_hostLayer != null && GodotObject.IsInstanceValid(_hostLayer) && !_hostLayer.IsQueuedForDeletion())
    {
      // The queued-for-deletion check stops the same layer from being freed twice when disposal
      // runs more than once.
      _hostLayer.QueueFree();
    }

    // References are cleared so the validity guards in the update methods skip work instead of
    // touching freed nodes.
    _hostLayer = null;
    _dialogShell = null;
    _titleLabel = null;
    _hintLabel = null;
    _statusLabel = null;
    _timesLabel = null;
    _trackStrip = null;
    _clickZoneHighlight = null;
    _perfectZoneGlow = null;
    _cursorThumb = null;
    _shieldFxPlayer = null;
    _deflectBtn = null;
    _cancelBtn = null;
  }
}
