/*
 * Runs a timed click-target minigame as a popup and reports how it ended through a task and
 * optional callbacks. StartSession resets the counters, builds the UI on its own canvas layer, and
 * turns on per-frame processing and input. Each frame, StepSimulation advances the clock and
 * checks for timeout, while clicks arrive through TryClickTarget. Every way of ending (enough
 * clicks, time running out, or a cancel) goes through ResolveOnce. ResolveOnce stops processing,
 * builds one result, frees the visuals and hands the result to whoever is waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 戳破泡泡小游戏局部弹窗面板。
/// 帧率计算步 = 30 FPS。
/// </summary>
public partial class OfficialBubbleGamePanel : Node
{
    /// <summary>
    /// Simulation frames are counted at this rate, so elapsed seconds convert to frames by
    /// multiplying by it.
    /// </summary>
    public const double OfficialFps = 30.0;
    public const int DefaultTotalFrames = 150;
    public const double DefaultTotalDurationSec = 5.0;
    public const int DefaultTargetClicks = 10;
    public const string DefaultBallWdfKey = "wdf/补充资源/电影UI/wzife/minigame/ball/00010.tcp";

    private const float PanelWidthFactor = 1.55f;
    private const float PanelHeightFactor = 10.5f;
    private const float BallTargetSizeFactor = 3.2f;

    private TaskCompletionSource<OfficialBubbleGameResult> _resultTcs;
    private Action<OfficialBubbleGameResult> _onResolved;
    private Action _onCancelled;

    private CanvasLayer _hostLayer;
    private OfficialNineSlice _panelShell;
    private OfficialRichText _titleLabel;
    private OfficialRichText _hintLabel;
    private OfficialRichText _progressLabel;

    private OfficialProgressBar _timeProgressBar;
    private OfficialFramePlayer _ballFramePlayer;
    private OfficialButton _targetClickBtn;
    private OfficialButton _cancelBtn;

    private double _elapsedSec;
    private bool _resolved;

    private OfficialBubbleGameOptions _options = new OfficialBubbleGameOptions();

    public bool IsActive { get; private set; }
    public bool IsResolved => _resolved;
    public bool CanSkip => _options.CanSkip;
    public int ClickCount { get; private set; }
    /// <summary>
    /// Values below 1 are raised to 1, so a target of 0 still needs one click.
    /// </summary>
    public int TargetClicks => Math.Max(1, _options.TargetClicks);
    public int TotalFrames => Math.Max(1, _options.TotalFrames);
    /// <summary>
    /// Derived from the frame count rather than stored, e.g. 150 frames / 30 = 5.0 seconds.
    /// </summary>
    public double TotalDurationSec => TotalFrames / OfficialFps;
    public double ElapsedSec => _elapsedSec;
    public double CurrentFrame => _elapsedSec * OfficialFps;
    public BubbleGameOutcome LastOutcome { get; private set; }
    public string LastAction { get; private set; } = string.Empty;
    public bool BallAssetLoaded { get; private set; }
    public int ReceiptCount { get; private set; }
    public OfficialBubbleGameResult LastResult { get; private set; }

    /// <summary>
    /// Creates a throwaway panel under the host and starts it. The resolve callback frees the
    /// panel. No cancel callback is passed, so a cancel also reaches that callback and the panel is
    /// freed on every outcome.
    /// </summary>
    public static Task<OfficialBubbleGameResult> ShowLocalAsync(Node host, OfficialBubbleGameOptions options = null)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        var panel = new OfficialBubbleGamePanel { Name = "OfficialMiniBallPanel" };
        host.AddChild(panel);
        return panel.StartSession(options ?? new OfficialBubbleGameOptions(), _ =>
        {
            if (GodotObject.IsInstanceValid(panel) && !panel.IsQueuedForDeletion())
                panel.QueueFree();
        });
    }

    /// <summary>onCancelled, when given, receives a player cancel instead of onResolved.</summary>
    public Task<OfficialBubbleGameResult> StartSession(OfficialBubbleGameOptions options = null, Action<OfficialBubbleGameResult> onResolved = null, Action onCancelled = null)
    {
        // Frees any layer left from an earlier session before a new one is built, so a restart
        // does not stack two popups.
        DisposeVisuals();

        _options = options ?? new OfficialBubbleGameOptions();
        _elapsedSec = 0.0;
        _resolved = false;
        ClickCount = 0;
        LastOutcome = BubbleGameOutcome.None;
        LastAction = string.Empty;
        BallAssetLoaded = false;
        ReceiptCount = 0;
        LastResult = null;
        _onResolved = onResolved;
        _onCancelled = onCancelled;
        // Continuations run asynchronously, so code awaiting the task does not run inside
        // ResolveOnce while the panel is still tearing down.
        _resultTcs = new TaskCompletionSource<OfficialBubbleGameResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        IsActive = true;

        // The UI is built before the first progress update, so the label and bar exist when they
        // are first filled in.
        BuildOfficialUi();
        UpdateProgressVisuals();

        SetProcess(true);
        SetProcessInput(true);
        return _resultTcs.Task;
    }

    public void StepClockForTest(double deltaSec) => StepSimulation(deltaSec);

    public bool TryClickTarget()
    {
        // Clicks are refused once the frame count reaches the limit, even if StepSimulation has
        // not yet resolved the timeout.
        if (!IsActive || _resolved || CurrentFrame >= TotalFrames) return false;

        ClickCount++;
        SfxManager.Instance?.Play("按钮");
        UpdateProgressVisuals();
        // Reaching the target ends the session at once, without waiting for the clock.
        if (ClickCount >= TargetClicks)
        {
            ResolveOnce(BubbleGameOutcome.Completed, "completed");
        }
        return true;
    }

    public bool TryCancel()
    {
        if (!IsActive || _resolved || !_options.CanSkip) return false;
        ResolveOnce(BubbleGameOutcome.Cancelled, "cancel");
        return true;
    }

    /// <summary>
    /// With emitCancelIfActive false, an unresolved session is only stopped. No result is built and
    /// no callback runs. Visuals are freed in either case.
    /// </summary>
    public void Dismiss(bool emitCancelIfActive = false)
    {
        if (IsActive && !_resolved)
        {
            if (emitCancelIfActive)
            {
                ResolveOnce(BubbleGameOutcome.Cancelled, "cancel");
            }
            else
            {
                IsActive = false;
                SetProcess(false);
                SetProcessInput(false);
            }
        }
        DisposeVisuals();
    }

    public override void _Process(double delta)
    {
        if (!IsActive) return;
        StepSimulation(delta);
    }

    public override void _Input(InputEvent input)
    {
        if (!IsActive) return;
        // Key echoes are ignored, so holding Escape does not cancel repeatedly.
        if (input is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            if (_options.CanSkip)
            {
                TryCancel();
            }
            // Escape is marked handled even when skipping is disabled, so it does not reach other
            // nodes while the game is active.
            if (IsInsideTree())
            {
                GetViewport()?.SetInputAsHandled();
            }
        }
    }

    public override void _ExitTree()
    {
        // Leaving the tree stops the session silently and frees the layer.
        Dismiss();
        base._ExitTree();
    }

    private void StepSimulation(double deltaSec)
    {
        // Zero, negative, NaN and infinite deltas are dropped, so the clock only moves forward by
        // finite amounts.
        if (!IsActive || _resolved || deltaSec <= 0.0 || !double.IsFinite(deltaSec)) return;

        _elapsedSec += deltaSec;
        UpdateProgressVisuals();

        // With the defaults, frame 150 is reached when elapsed time hits 5.0 s. The outcome then
        // depends on the click count at that moment.
        if (CurrentFrame >= TotalFrames)
        {
            if (ClickCount >= TargetClicks)
            {
                ResolveOnce(BubbleGameOutcome.Completed, "completed");
            }
            else
            {
                ResolveOnce(BubbleGameOutcome.Timeout, "timeout");
            }
        }
    }

    private void ResolveOnce(BubbleGameOutcome outcome, string action)
    {
        // Guards against a second resolution, for example a click and a timeout in the same frame,
        // or a cancel after completion.
        if (_resolved) return;

        _resolved = true;
        IsActive = false;
        SetProcess(false);
        SetProcessInput(false);

        // Rounds half away from zero and caps at the total. For example, 2.51 s gives 75.3 → 75,
        // and 5.02 s gives 150.6 → 151, which is capped to 150.
        int finalFrame = Math.Min(TotalFrames, (int)Math.Round(CurrentFrame, MidpointRounding.AwayFromZero));
        var result = new OfficialBubbleGameResult(outcome, action, ClickCount, TargetClicks, finalFrame, BallAssetLoaded);

        ReceiptCount++;
        LastOutcome = outcome;
        LastAction = action;
        LastResult = result;

        DisposeVisuals();

        // Shared fields are cleared before anything is invoked, so a callback that starts a new
        // session does not have its new task or callbacks overwritten.
        var tcs = _resultTcs;
        _resultTcs = null;
        var callback = _onResolved;
        _onResolved = null;
        var cancelCallback = _onCancelled;
        _onCancelled = null;

        // The task always receives the result. A cancel goes only to onCancelled when one was
        // given; otherwise onResolved receives every outcome, including a cancel.
        tcs?.TrySetResult(result);
        if (outcome == BubbleGameOutcome.Cancelled && cancelCallback != null)
            cancelCallback();
        else
            callback?.Invoke(result);
    }

    private void BuildOfficialUi()
    {
        // Every widget hangs under this layer, so freeing it in DisposeVisuals removes the whole
        // popup.
        _hostLayer = new CanvasLayer { Name = "OfficialMiniBallLayer", Layer = 96 };
        AddChild(_hostLayer);

        // 面板尺寸 434×336，居中
        float panelW = Mathf.Round(434.0f);
        float panelH = Mathf.Round(336.0f);
        float panelX = Mathf.Round((UIManager.GAME_W - panelW) * 0.5f);
        float panelY = Mathf.Round((UIManager.GAME_H - panelH) * 0.5f);

        _panelShell = OfficialModalHelper.CreateSolidContainer(
            _hostLayer, "MiniBallShell", panelX, panelY, panelW, panelH, OfficialSolidContainerStyle.WindowShell, true);

        // Leaves a 24 px margin on each side: 434 − 48 = 386 px of content width.
        float innerW = panelW - 48.0f;
        // cursorY stacks rows top to bottom: title at 18, hint at 56, progress text at 90, bar at
        // 120, ball at 160 and the click button at 272.
        float cursorY = 18.0f;

        _titleLabel = OfficialModalHelper.CreateRichLabel(
            _panelShell, "MiniBallTitleLabel", 24.0f, cursorY, innerW, 32.0f,
            _options.Title, 18, (int)HorizontalAlignment.Center, true, 0xFFD966, 1);
        cursorY += 38.0f;

        _hintLabel = OfficialModalHelper.CreateRichLabel(
            _panelShell, "MiniBallHintLabel", 24.0f, cursorY, innerW, 28.0f,
            _options.Hint, 16, (int)HorizontalAlignment.Center, false, 0xF5EED8, 1);
        cursorY += 34.0f;

        _progressLabel = OfficialModalHelper.CreateRichLabel(
            _panelShell, "MiniBallProgressLabel", 24.0f, cursorY, innerW, 24.0f,
            string.Empty, 16, (int)HorizontalAlignment.Center, true, 0x4DA6FF, 1);
        cursorY += 30.0f;

        _timeProgressBar = OfficialSkinPresets.EnsureKitChild<OfficialProgressBar>(_panelShell, "TimeProgressBar", "res://client/scripts/ui/official_kit/OfficialProgressBar.tscn");
        _timeProgressBar.BgFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/60873b5f9876ef7ce184593964ad0ff7ddb32ac60589528b9df24df013535de2.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x0000017d:1372");
        _timeProgressBar.BgPatchMargins = OfficialSkinPresets.BattleProgressTrackPatch;
        _timeProgressBar.FillFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        _timeProgressBar.FillPatchMargins = OfficialSkinPresets.BattleProgressFillPatch;
        OfficialSkinPresets.ApplyBox(_timeProgressBar, 24.0f, cursorY, innerW, 24.0f);
        // Starts full and shrinks as time passes, because UpdateProgressVisuals sets the ratio
        // from the time remaining.
        _timeProgressBar.SetRatio(1.0f);
        _timeProgressBar.RefreshVisual();
        cursorY += 40.0f;

        // 小球帧动画居中
        float timerIconSize = Mathf.Round(102.4f);
        // Mathf.Round(102.4f) gives 102, so iconX is (434 − 102) / 2 = 166.
        float iconX = Mathf.Round((panelW - timerIconSize) * 0.5f);
        float iconY = cursorY;
        _ballFramePlayer = OfficialSkinPresets.EnsureKitChild<OfficialFramePlayer>(_panelShell, "TargetBallPlayer", "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn");
        _ballFramePlayer.Loop = true;
        _ballFramePlayer.AutoHideOnFinish = false;
        _ballFramePlayer.Fps = 12.0f;
        _ballFramePlayer.PlayerSize = OfficialSkinPresets.Vec(timerIconSize, timerIconSize);
        OfficialSkinPresets.ApplyBox(_ballFramePlayer, iconX, iconY, timerIconSize, timerIconSize);
        LoadBallFramesIntoPlayer(_ballFramePlayer);
        cursorY += timerIconSize + 10.0f;

        float targetBtnW = 190.0f;
        float targetBtnH = 32.0f;
        _targetClickBtn = OfficialModalHelper.CreatePresetButton(
            _panelShell, "TargetClickBtn", "戳破泡泡！",
            Mathf.Round((panelW - targetBtnW) * 0.5f), cursorY, targetBtnW, targetBtnH,
            () => TryClickTarget(), true);

        if (_options.CanSkip)
        {
            float cancelW = 120.0f;
            // Anchored to the panel bottom: 336 − 18 − 28 = 290.
            float cancelY = panelH - 18.0f - 28.0f;
            _cancelBtn = OfficialModalHelper.CreatePresetButton(
                _panelShell, "CancelMiniBallBtn", "取消 [Esc]",
                Mathf.Round((panelW - cancelW) * 0.5f), cancelY, cancelW, 28.0f,
                () => TryCancel(), false);
        }
    }

    private void LoadBallFramesIntoPlayer(OfficialFramePlayer player)
    {
        // Tried in order. Blank entries are skipped, and the first key that yields non-empty bytes
        // wins.
        var keysToTry = new[] {
            _options.BallWdfKey,
            DefaultBallWdfKey,
            "wdf/补充资源/电影动画/wzife/minigame/ball/00010.tcp",
            "minigame/ball/00010.tcp"
        };

        byte[] wasBytes = null;
        foreach (var key in keysToTry)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            // For each key, the classic pack is tried first, then the registry group.
            wasBytes = OfficialUiTextureLoader.ReadClassicPackBytes(key)
                       ?? ResourcePackRegistry.Get("技能特效", key);
            if (wasBytes != null && wasBytes.Length > 0) break;
        }

        if (wasBytes != null && wasBytes.Length > 0)
        {
            var reader = WasReader.FromBytes(wasBytes);
            if (reader.IsValid && reader.FrameNum > 0)
            {
                var runtimeFrames = new List<ImageTexture>(reader.FrameNum);
                for (int i = 0; i < reader.FrameNum; i++)
                {
                    // Only frames that decode to an image are kept. If none do, the code falls
                    // through to the fixed resource animation below.
                    var f = reader.GetFrame(0, i);
                    if (f.HasValue && f.Value.Img != null)
                        runtimeFrames.Add(ImageTexture.CreateFromImage(f.Value.Img));
                }
                if (runtimeFrames.Count > 0)
                {
                    // Set only when decoded frames are actually used. It is copied into the result
                    // so callers can tell which art was shown.
                    BallAssetLoaded = true;
                    player.SetRuntimeFrames(runtimeFrames.ToArray());
                    player.PlayLoop();
                    return;
                }
            }
        }

        // Fallback used when no key loads or nothing decodes. BallAssetLoaded stays false.
        player.PlayLoop("res://client/assets/官服原始/a91a31b100c1c9aa9ac1fecff52517bf07ae708728998d38efdbb50e39431dc8.tp@官服原始_20261027_a9:0x0000026A:84636");
    }

    private void UpdateProgressVisuals()
    {
        // For example, 1.25 s into 5.0 s leaves 3.75 s, a ratio of 0.75 and frame floor(37.5) =
        // 37.
        double secondsLeft = Math.Max(0.0, TotalDurationSec - _elapsedSec);
        float ratio = Mathf.Clamp((float)(secondsLeft / TotalDurationSec), 0.0f, 1.0f);

        // After DisposeVisuals the references are null, so late updates do nothing instead of
        // touching freed nodes.
        if (_timeProgressBar != null && GodotObject.IsInstanceValid(_timeProgressBar))
        {
            _timeProgressBar.SetRatio(ratio);
        }

        if (_progressLabel != null && GodotObject.IsInstanceValid(_progressLabel))
        {
            // Uses floor while ResolveOnce rounds, so the label and the final result can differ by
            // one frame.
            int currentFrameInt = Math.Min(TotalFrames, (int)Math.Floor(CurrentFrame));
            _progressLabel.SetContent($"已戳破：{ClickCount} / {TargetClicks}  ·  剩余 {secondsLeft:0.00} 秒（{currentFrameInt}/{TotalFrames} 帧）");
        }
    }

    private void DisposeVisuals()
    {
        // Only the layer is freed. Its children go with it, and the guard avoids queuing the same
        // node twice.
        if (_hostLayer != null && GodotObject.IsInstanceValid(_hostLayer) && !_hostLayer.IsQueuedForDeletion())
        {
            _hostLayer.QueueFree();
        }
        // All references are cleared so UpdateProgressVisuals and later calls see no stale
        // widgets.
        _hostLayer = null;
        _panelShell = null;
        _titleLabel = null;
        _hintLabel = null;
        _progressLabel = null;
        _timeProgressBar = null;
        _ballFramePlayer = null;
        _targetClickBtn = null;
        _cancelBtn = null;
    }
}
