/*
 * Shows a full-screen, input-blocking backdrop while a map loads, then fades it out and frees
 * itself. _Ready builds the backdrop, starts a minimum-display timer and a hard timeout, and
 * listens for SceneManager's MapReady. Once the map is ready and the minimum time has passed,
 * TryFadeOut is retried from the timer, from block-loaded events and every frame. It fades only
 * when the camera's view area has its blocks, NPCs and mask ready, or when that area has a
 * permanent block failure. FadeOutAndFree sets _faded, which stops every path, unhooks the events
 * and tweens the alpha to zero before freeing; the timeout forces the same exit.
 */
using Godot;
using DORSAREN.UI.OfficialKit;

public partial class LoadingOverlay : CanvasLayer
{
    const float TIMEOUT_SEC = 5f;
    const float FADE_SEC = 0.3f;
    const float MIN_DISPLAY_SEC = 0.2f;

    private Control _bgRoot;
    MapParser _mapParser;
    bool _faded;
    bool _minTimePassed;
    bool _mapReady;

    public override void _Ready()
    {
        // The high layer draws over ordinary canvas layers, and ProcessMode Always keeps _Process
        // polling even while the tree is paused.
        Layer = 999;
        ProcessMode = ProcessModeEnum.Always;

        GameLog.D("[LoadingOverlay] _Ready");

        BuildBackground();

        GetTree().CreateTimer(MIN_DISPLAY_SEC).Timeout += OnMinTimeElapsed;
        // The timeout fires whether or not the map ever reports ready, so the overlay cannot stay
        // up forever.
        GetTree().CreateTimer(TIMEOUT_SEC).Timeout += OnTimeout;

        if (SceneManager.Instance == null)
        {
            GameLog.E("[LoadingOverlay] SceneManager.Instance null，仅靠超时保护");
            return;
        }

        SceneManager.Instance.MapReady += OnMapReady;

        if (SceneManager.Instance.IsMapReady)
        {
            // MapReady may have fired before this subscription, so the handler is run after _Ready
            // returns instead.
            Callable.From(CheckAlreadyReady).CallDeferred();
        }
    }

    void BuildBackground()
    {
        _bgRoot = new Control { Name = "LoadingOverlayRoot" };
        // Stop makes the root swallow mouse events, so the game underneath gets no clicks while
        // loading.
        _bgRoot.MouseFilter = Control.MouseFilterEnum.Stop;
        _bgRoot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_bgRoot);

        // With the login carrier present the root stays empty but still blocks input; the carrier
        // itself is faded in FadeOutAndFree.
        if (LoginForegroundCarrier.HasInstance)
        {
            GameLog.D("[LoadingOverlay] 背景 = 沿用登录页正在播放的那份(Layer=1000 · 无重复实例)");
            return;
        }

        var bgFrame = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "LoadingBackdrop");
        bgFrame.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        bgFrame.StretchFlag = OfficialNineSlice.StretchMode.CenterRepeat;
        bgFrame.PatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        bgFrame.TintRgb = 0;
        bgFrame.AlphaByte = 255;
        bgFrame.BlockInput = false;
        // The backdrop ignores the mouse, leaving input blocking to _bgRoot.
        bgFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
        bgFrame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _bgRoot.AddChild(bgFrame);
        bgFrame.RefreshVisual();

        _bgRoot.AddChild(LoginBackgroundFx.BuildStaticCover());
        GameLog.D("[LoadingOverlay] 背景 = 静态封面兜底(L1 标题背景)");
    }

    void CheckAlreadyReady()
    {
        GameLog.D("[LoadingOverlay] CheckAlreadyReady: SceneManager 已 ready，直接触发");
        OnMapReady();
    }

    void OnMinTimeElapsed()
    {
        _minTimePassed = true;
        GameLog.D("[LoadingOverlay] MIN_DISPLAY_SEC 已过");

        if (_mapReady)
        {
            TryFadeOut();
        }
    }

    void OnMapReady()
    {
        // A late ready event after the fade has started does nothing.
        if (_faded) return;

        if (SceneManager.Instance != null && GodotObject.IsInstanceValid(SceneManager.Instance))
        {
            SceneManager.Instance.MapReady -= OnMapReady;
        }

        _mapParser = SceneManager.Instance?.MapParser;
        // _mapReady is set even when MapParser is null; TryFadeOut then bails on the null parser,
        // so only the timeout removes the overlay.
        _mapReady = true;

        if (_mapParser == null)
        {
            GameLog.E("[LoadingOverlay] OnMapReady: MapParser null，等待超时保护");
            return;
        }

        _mapParser.OnBlockLoaded += OnBlockLoaded;

        if (_minTimePassed)
        {
            TryFadeOut();
        }
    }

    void OnBlockLoaded(Vector2I _)
    {
        if (_minTimePassed)
        {
            TryFadeOut();
        }
    }

    /// <summary>
    /// Polling covers readiness that raises no event here, such as camera, NPC and mask state.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_mapReady && _minTimePassed && !_faded)
        {
            TryFadeOut();
        }
    }

    void TryFadeOut()
    {
        if (_faded || _mapParser == null) return;
        if (!_minTimePassed || !_mapReady) return;

        var cam = FollowCamera.Instance;
        if (cam == null) return;

        var viewRect = cam.WorldViewRect;

        // L3-1：必须是**镜头范围**就绪（底图 + 视野内遮罩战争迷雾图 + NPC 标签门禁）。
        if (!_mapParser.IsAreaLoaded(viewRect)) return;
        // A permanently failed block would never load, so the overlay fades instead of waiting for
        // the timeout.
        if (_mapParser.HasAreaBlockFailure(viewRect))
        {
            GameLog.W($"[LoadingOverlay] 镜头范围存在永久失败图块，放行淡出 · view={viewRect}");
            FadeOutAndFree("PartialTileFailure");
            return;
        }
        // Comparing with false lets a missing NpcManager count as ready.
        if (NpcManager.Instance?.IsAreaReady(viewRect) == false) return;
        var mm = SceneManager.GetGameRoot()?.GetNodeOrNull<MapMask>("MaskLayer/MapMask");
        if (mm != null && !mm.IsAreaReady(viewRect)) return;

        GameLog.I($"[LoadingOverlay] 镜头范围就绪 · 底图/遮罩/NPC已齐 · view={viewRect}");
        FadeOutAndFree("NearbyReady");
    }

    void OnTimeout()
    {
        if (_faded) return;

        // Without a camera a default rect is used; the values only feed the log line.
        var viewRect = FollowCamera.Instance?.WorldViewRect ?? default;
        var mm = SceneManager.GetGameRoot()?.GetNodeOrNull<MapMask>("MaskLayer/MapMask");
        GameLog.E($"[LoadingOverlay] {TIMEOUT_SEC} 秒超时 · view={viewRect} blocks={_mapParser?.IsAreaLoaded(viewRect)} mask={mm?.PendingArea(viewRect)}");
        FadeOutAndFree("Timeout");
    }

    void FadeOutAndFree(string reason)
    {
        // Set first so the timers, _Process and events all stop retrying during the tween.
        _faded = true;

        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
        {
            _mapParser.OnBlockLoaded -= OnBlockLoaded;
        }

        if (SceneManager.Instance != null && GodotObject.IsInstanceValid(SceneManager.Instance))
        {
            SceneManager.Instance.MapReady -= OnMapReady;
        }

        GameLog.D($"[LoadingOverlay] FadeOut reason={reason}");

        // With no valid root there is nothing to tween, so the node is freed at once.
        if (_bgRoot == null || !GodotObject.IsInstanceValid(_bgRoot))
        {
            QueueFree();
            return;
        }

        if (LoginForegroundCarrier.HasInstance)
        {
            LoginForegroundCarrier.Instance.FadeOutAndFree(FADE_SEC);
        }

        var tween = CreateTween();
        tween.TweenProperty(_bgRoot, "modulate:a", 0f, FADE_SEC);
        // The node is freed only after the alpha reaches 0 over FADE_SEC.
        tween.TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>
    /// Unhooks on any removal, including ones that bypass FadeOutAndFree, so the parser and
    /// SceneManager never call a freed overlay.
    /// </summary>
    public override void _ExitTree()
    {
        if (_mapParser != null && GodotObject.IsInstanceValid(_mapParser))
        {
            _mapParser.OnBlockLoaded -= OnBlockLoaded;
        }

        if (SceneManager.Instance != null && GodotObject.IsInstanceValid(SceneManager.Instance))
        {
            SceneManager.Instance.MapReady -= OnMapReady;
        }
    }
}
