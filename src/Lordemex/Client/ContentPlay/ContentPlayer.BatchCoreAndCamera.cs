/*
 * Plays one delivered content batch item by item, routing each item's capability to the dialogue
 * bar, shop, audio, actor, wait, screen, movie-script or extension handlers, then stores and sends
 * an acknowledgement that carries the last item's port. The session generation captured at batch
 * start, together with the run id and epoch, is rechecked after every await. A stale or aborted
 * run drops the receipt key from _presenting and sends no acknowledgement. Screen items drive HUD
 * visibility, a tweened top notice banner, ContentScreenFx effects, and camera pans that move an
 * anchor node the follow camera leads. Every camera command increments _cameraPanSeq, so an
 * animation still in flight notices the change and stops; ResetCameraImmediate restores the
 * configured zoom and makes the player the leader again.
 */
using DORSAREN.UI.OfficialKit;
using DORSAREN.Network;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.ContentProcess;
using Lordemex.SharedLogic.Network.Dto.Content;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Environment = System.Environment;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// ContentPlayer：把内容投影交付的批次按 capability 派发给对应表现管理器，全部播放完后发送表现回执。
/// </summary>
public partial class ContentPlayer : Node
{
    public override void _ExitTree()
    {
        // The static hook is cleared only while it still holds this instance's delegate, so a
        // handler installed by another owner stays in place.
        if (MovieScriptPlayer.ExternalWarScriptHandler == HandleExternalWarScript)
            MovieScriptPlayer.ExternalWarScriptHandler = null;
        if (MovieScriptPlayer.ExternalBlockingHookHandler == HandleExternalBlockingHook)
            MovieScriptPlayer.ExternalBlockingHookHandler = null;
        // Advances the blocking-hook sequence so code holding the earlier value can tell that this
        // player has gone.
        _blockingHookSeq++;
        // ContentPlayer 销毁前确保全局剧场退出挂起态，防止 Singleton 脱离状态机遗失。
        StopActiveWarScriptPlayer("exit_tree");
        MusicManager.Instance?.ResetNarrativeAudioOverrides(0);
        _darkCinema?.ClearAllImmediate();
        ClearTopNoticeBanner();
        // Also increments _cameraPanSeq, ending any running pan loop, and frees the anchor so the
        // camera follows the player again.
        ResetCameraImmediate();
        base._ExitTree();
    }

    /// <summary> 按序播放批次内各 item，全部完成后发送表现回执；运行过期或中止时不发回执。
    /// movie_script 会等放映完成后才发回执。 </summary>
    private async Task PlayBatchCoreAsync(
        ContentPresentBatchDto batch, string runKey, string receiptKey, bool inBattleScoped)
    {
        // Snapshot of the session generation; each IsRunStaleOrAborted check compares against it,
        // so a new session started during any await ends this batch.
        int batchSessionGen = _playSessionGen;
        // 每个 Flow 首次出现时拉取一次已读台词记录。
        if (!string.IsNullOrWhiteSpace(batch.FlowId) && _prefetchedSeenFlows.Add(batch.FlowId))
        {
            // HashSet.Add returns false for a flow already seen, so prefetch runs once per flow
            // id; the flow stays marked even if the run turns stale during the prefetch.
            await PrefetchSeenLinesAsync(batch.FlowId);
            if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, batchSessionGen))
            {
                // Every early exit removes the key from _presenting without writing
                // _presentReceipts, so a stale batch is never acknowledged.
                _presenting.Remove(receiptKey);
                return;
            }
        }

        GameLog.D($"[ContentPlayer] 开始批次 run={batch.RunId} flow={batch.FlowId} batch={batch.BatchId} frame={Engine.GetProcessFrames()}");
        // 阶段 A：批次携带的 actor 目标快照先接入 NpcManager，避免快速叙事在 NPC 生成请求完成前找不到演员。
        IngestBatchActorViews(batch);
        // 阶段 B：按序派发 items 到各表现族
        string lastPort = "completed";
        // With an empty Items list the loop body never runs and the acknowledgement carries the
        // initial "completed".
        foreach (var item in batch.Items)
        {
            if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, batchSessionGen))
            {
                _presenting.Remove(receiptKey);
                return;
            }

            // 非 movie_script / battle / wait 的 item 播放前，先让挂起或播放中的剧场收口。
            bool isMovieOrConcurrent = string.Equals(item.Capability, "movie_script", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(item.Capability, "battle", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(item.Capability, "wait", StringComparison.OrdinalIgnoreCase);
            // Prefers the movie player this ContentPlayer started, if it is still alive, and
            // otherwise falls back to the scene's shared one.
            MovieScriptPlayer mp = _activeMoviePlayer != null && GodotObject.IsInstanceValid(_activeMoviePlayer)
                ? _activeMoviePlayer
                : SceneManager.Instance?.MoviePlayer;
            if (!isMovieOrConcurrent && mp != null && GodotObject.IsInstanceValid(mp))
            {
                // A non-battle item arriving while the theatre still waits for, or holds, a battle
                // suspension means no battle took it over, so the theatre is stopped instead of
                // waiting forever.
                if (mp.IsAwaitingBattleSuspend || mp.HasSuspendedBattleState)
                {
                    GameLog.W($"[ContentPlayer] 收到非战斗节点({item.Capability})但剧场仍处于战切挂起态，自动收口剧场防止卡死");
                    mp.Stop("handoff_bypassed");
                    if (_activeMoviePlayer == mp)
                        _activeMoviePlayer = null;
                }

                // A theatre that is still playing must go idle first so this item does not draw
                // over it, and the run is rechecked because that wait can be long.
                if (mp.IsPlaying || mp.HasSuspendedBattleState)
                {
                    await mp.WaitUntilIdleAsync();
                    if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, batchSessionGen))
                    {
                        _presenting.Remove(receiptKey);
                        return;
                    }
                }
            }

            switch (item.Capability)
            {
                case "say":
                    // The dialogue bar is attached lazily on the first dialogue-family item and
                    // reused by the rest of the batch.
                    _bar ??= ContentDialogueBar.Attach(this);
                    await _bar.PlaySay(item, batch.RunId, batch.FlowId ?? "", inBattleScoped);
                    lastPort = "completed";
                    break;
                case "choice":
                    _bar ??= ContentDialogueBar.Attach(this);
                    // The port comes from the bar's result for the choice rather than a fixed
                    // "completed".
                    lastPort = await _bar.PlayChoice(item, batch.RunId, inBattleScoped);
                    break;
                case "companion_banter":
                    _bar ??= ContentDialogueBar.Attach(this);
                    // Banter is shown without awaiting, so the batch moves on at once.
                    _bar.ShowCompanionBanter(item);
                    lastPort = "completed";
                    break;
                case "companion_interject":
                    _bar ??= ContentDialogueBar.Attach(this);
                    lastPort = await _bar.PlayCompanionInterjectAsync(item, batch.RunId, inBattleScoped);
                    break;
                case "shop":
                    lastPort = await PlayShop(item.Params["shop_id"]);
                    break;
                case "travel":
                    // Nothing is played for travel; only the port changes.
                    lastPort = "transferred";
                    break;
                case "audio":
                    lastPort = await PlayAudioAsync(item, runKey);
                    break;
                case "actor":
                    lastPort = await PlayActor(item);
                    break;
                case "wait":
                    lastPort = await ContentWaitPlayback.Play(this, item, batch.BattleId);
                    break;
                case "screen":
                    // The bar is told about a hard stop only when the skip policy marks this
                    // screen effect as one.
                    if (item.Params.TryGetValue("effect", out string screenEffect)
                        && DialogueSkipPolicy.ShouldHardStopSkip("screen", screenEffect))
                        _bar?.NotifyHardStopSkip("screen." + screenEffect);
                    lastPort = await PlayScreen(item, runKey);
                    break;
                case "movie_script":
                    // 阻断 handoff：等放映完成后本批次才发回执并放行下一批。
                    _bar?.NotifyHardStopSkip("movie_script");
                    _bar?.HideBar();
                    // Awaited until the screening finishes, so this batch's acknowledgement and
                    // the next batch both wait for the movie.
                    lastPort = await PlayMovieScriptAsync(batch, item, _playSessionGen);
                    break;
                default:
                    // 未知 capability 先尝试扩展表现；无对应表现族则跳过，保持当前 port。
                    var ext = await TryPlayExtendedCapabilityAsync(item, runKey);
                    // A null result means no extension handled the item, so lastPort keeps the
                    // previous item's value.
                    if (ext != null) lastPort = ext;
                    else GameLog.D($"[ContentPlayer] 未实现表现族 {item.Capability}，跳过（不算不判）");
                    break;
            }

            // Rechecked after each item, because any handler above may await across a session
            // change.
            if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, batchSessionGen))
            {
                _presenting.Remove(receiptKey);
                return;
            }
        }

        // Also the only staleness check for a batch whose Items list is empty.
        if (IsRunStaleOrAborted(batch.RunId, batch.RunEpoch, batchSessionGen))
        {
            _presenting.Remove(receiptKey);
            return;
        }
        GetNode<NetworkAutoload>("/root/NetworkAutoload");
        GameLog.D($"[ContentPlayer] 发送正文回执 run={batch.RunId} batch={batch.BatchId} port={lastPort} frame={Engine.GetProcessFrames()}");
        var ack = new ContentPresentAckRequestDto
        {
            RunId = batch.RunId,
            BatchId = batch.BatchId,
            Port = lastPort
        };
        // The acknowledgement is recorded under the receipt key before sending, and the key leaves
        // _presenting in the same step.
        _presentReceipts[receiptKey] = ack;
        _presenting.Remove(receiptKey);
        await SendPresentationReceipt(ack);
    }

    /// <summary> screen：仅客户端视觉特效；不改后端画像 flag，不阻塞 handoff。 </summary>
    private async Task<string> PlayScreen(PresentItemDto item, string runId = "")
    {
        var p = item.Params;
        // Read with the indexer, so every screen item needs an "effect" parameter.
        string effect = p["effect"];
        // 扩展屏幕效果优先处理；未处理时才走下面的内置效果。
        string extended = await TryPlayExtendedScreenAsync(item, runId);
        if (extended != null)
            return extended;
        if (effect == "hud_visibility")
        {
            var hud = UIManager.Instance?.HudLayer;
            if (hud == null)
                return "failed";
            // bool.Parse accepts "true" or "false" in any letter case.
            hud.Visible = bool.Parse(p["visible"]);
            GameLog.I($"[ContentScreen] HUD visible={hud.Visible}");
            return "completed";
        }
        if (effect == "notice")
        {
            p.TryGetValue("text", out var txt);
            // Blank notice text is treated as done without showing a banner.
            if (string.IsNullOrWhiteSpace(txt))
                return "completed";
            ShowTopNoticeBanner(txt);
            return "completed";
        }
        if (effect == "camera_pan")
            return await PlayCameraPanAsync(p, runId);
        if (effect == "camera_reset")
            return await PlayCameraResetAsync(p, runId);
        // The effects layer is attached only when an effect past the HUD, notice and camera cases
        // needs it.
        _fx ??= ContentScreenFx.Attach(this);
        if (effect == "source_tone")
        {
            await _fx.PlaySourceTone(int.Parse(p["r"]), int.Parse(p["g"]), int.Parse(p["b"]),
                int.Parse(p["gray"]), int.Parse(p["frames"]), bool.Parse(p["wait"]));
        }
        else if (effect == "source_shake")
        {
            await _fx.PlaySourceShake(int.Parse(p["power"]), int.Parse(p["speed"]), int.Parse(p["frames"]));
        }
        else
        {
            p.TryGetValue("color", out var color);
            p.TryGetValue("duration_ms", out var durMsStr);
            p.TryGetValue("strength", out var powStr);
            // Intertitle text is chosen in the order text, then title, then caption; the first
            // non-blank one wins.
            string intertitle = null;
            if (p.TryGetValue("text", out var t) && !string.IsNullOrWhiteSpace(t))
                intertitle = t;
            else if (p.TryGetValue("title", out var tl) && !string.IsNullOrWhiteSpace(tl))
                intertitle = tl;
            else if (p.TryGetValue("caption", out var cap) && !string.IsNullOrWhiteSpace(cap))
                intertitle = cap;
            // A missing or unparsable value leaves the out variable at 0, so duration and strength
            // default to 0.
            int.TryParse(durMsStr, out int ms);
            int.TryParse(powStr, out int pixels);
            if (effect == "fade_in")
            {
                // 淡入前等场景切换与就绪；运行已过期则拒绝。
                await WaitForSceneSwitchingAndReadyAsync(2500);
                // The scene wait can last seconds, so a run that expired meanwhile gets "rejected"
                // and the fade is not played.
                if (IsRunKeyStaleOrAborted(runId))
                    return "rejected";
            }
            await _fx.Play(effect, color ?? "", ms, pixels, intertitle);
        }
        // Tone, shake and the generic effects all report "completed" once their awaited call
        // returns.
        return "completed";
    }

    private async System.Threading.Tasks.Task WaitForSceneSwitchingAndReadyAsync(int timeoutMs = 2500)
    {
        var tree = GetTree();
        var sm = SceneManager.Instance;
        if (tree != null && sm != null)
        {
            // Waits at least 200 ms even for smaller timeouts; with the default 2500 it polls once
            // per frame for up to 2.5 s while the scene switches.
            long deadline = Environment.TickCount64 + Math.Max(200, timeoutMs);
            while (sm.IsSwitching && Environment.TickCount64 < deadline && GodotObject.IsInstanceValid(this))
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        // The readiness wait is capped at 1500 ms, so the default call can take roughly four
        // seconds in the worst case.
        await EnsureSceneReadyForNarrativeAsync(Math.Min(1500, timeoutMs));
    }

    private void ShowTopNoticeBanner(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return;
        // The canvas layer is created once and reused; later calls only rebuild its contents.
        if (_noticeBannerLayer == null || !GodotObject.IsInstanceValid(_noticeBannerLayer))
        {
            _noticeBannerLayer = new CanvasLayer { Name = "ContentNoticeBannerLayer", Layer = 88 };
            AddChild(_noticeBannerLayer);
        }

        var viewport = GetViewport();
        // Without a usable viewport size the fixed game resolution is used.
        Vector2 view = viewport?.GetVisibleRect().Size ?? OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        if (view.X <= 0 || view.Y <= 0)
            view = OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);

        float estimated = EstimateNoticeTextWidth(rawText);
        // Estimate plus 88 px of margin, clamped between 560 and the view width less 96. Example:
        // "Hello" estimates 24 + 5 × 8.96 = 68.8, so 157 is raised to the 560 minimum.
        float bannerWidth = Mathf.Clamp(Mathf.Round(estimated + 72f + 16f), 560f, Math.Max(560f, view.X - 96f));
        // Single line when the text fits inside 24 px side paddings; 68.8 ≤ 512 in the example
        // above.
        bool singleLine = estimated <= bannerWidth - 48f;
        float textHeight = singleLine ? 24f : 44.8f;
        const float innerPadding = 10f;
        float bannerHeight = textHeight + innerPadding * 2f;
        const float visibleY = 18f;
        // Starts just above the top edge, fully hidden, and slides down to visibleY.
        float hiddenY = -bannerHeight - 10f;
        float x = Mathf.Round((view.X - bannerWidth) * 0.5f);
        _noticeBannerShell = OfficialModalHelper.CreateSolidContainer(_noticeBannerLayer, "NoticeBannerShell", x, hiddenY, bannerWidth, bannerHeight, OfficialSolidContainerStyle.DarkDialog, false);
        ConfigureBannerGoldEdge(_noticeBannerShell, "TopGoldEdge", 0f, bannerWidth);
        ConfigureBannerGoldEdge(_noticeBannerShell, "BottomGoldEdge", bannerHeight - 2f, bannerWidth);

        // The previous label is freed so repeated notices do not stack text.
        if (_noticeBannerText != null && GodotObject.IsInstanceValid(_noticeBannerText))
            _noticeBannerText.QueueFree();
        float textY = Mathf.Round((bannerHeight - textHeight) * 0.5f);
        // Single-line text gets at least 190 px and starts near the right padding, then slides to
        // the centre. With width 560 and text 190, it starts at max(24, 346) = 346 and moves to
        // 185.
        float textWidth = singleLine ? Math.Max(estimated, 190f) : bannerWidth - 24f * 2f;
        float textStartX = singleLine ? Math.Max(24f, bannerWidth - 24f - textWidth) : 24f;
        float textX = singleLine ? Mathf.Round((bannerWidth - textWidth) * 0.5f) : 24f;
        _noticeBannerText = OfficialModalHelper.CreateRichLabel(
            _noticeBannerShell, "NoticeBannerText",
            textStartX, textY, textWidth, textHeight,
            rawText, 16, 1, singleLine, 0xFFD966, 1);
        _noticeBannerText.MouseFilter = Control.MouseFilterEnum.Ignore;

        _noticeBannerLayer.Visible = true;
        _noticeBannerShell.Visible = true;
        // Starts fully transparent; the tween fades it in as it slides.
        _noticeBannerShell.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, 0f);

        // Killing the old tween lets a new notice restart the animation instead of being hidden by
        // the old fade-out.
        if (_noticeBannerTween != null && GodotObject.IsInstanceValid(_noticeBannerTween))
            _noticeBannerTween.Kill();
        // Sequence: slide in and fade in together, optionally slide the text, hold 2.9 s, slide
        // out and fade out, then hide shell and layer.
        _noticeBannerTween = CreateTween();
        _noticeBannerTween.SetParallel(true);
        _noticeBannerTween.TweenProperty(_noticeBannerShell, "position:y", visibleY, 0.26).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _noticeBannerTween.TweenProperty(_noticeBannerShell, "modulate:a", 1f, 0.22).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        // The text slide is skipped when start and centre are within 2 px.
        if (Math.Abs(textStartX - textX) > 2f)
            _noticeBannerTween.TweenProperty(_noticeBannerText, "position:x", textX, 0.42).SetDelay(0.08).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _noticeBannerTween.SetParallel(false);
        _noticeBannerTween.TweenInterval(2.9);
        _noticeBannerTween.SetParallel(true);
        _noticeBannerTween.TweenProperty(_noticeBannerShell, "position:y", hiddenY, 0.36).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        _noticeBannerTween.TweenProperty(_noticeBannerShell, "modulate:a", 0f, 0.32).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        _noticeBannerTween.SetParallel(false);
        _noticeBannerTween.TweenCallback(Callable.From(() =>
        {
            if (_noticeBannerShell != null && GodotObject.IsInstanceValid(_noticeBannerShell))
                _noticeBannerShell.Visible = false;
            if (_noticeBannerLayer != null && GodotObject.IsInstanceValid(_noticeBannerLayer))
                _noticeBannerLayer.Visible = false;
        }));

        // Sound is played only after the banner and its animation are set up.
        SfxManager.Instance?.Play("提示");
    }

    private static void ConfigureBannerGoldEdge(OfficialNineSlice parent, string name, float y, float width)
    {
        // Ensures a named child on the shell, then sizes it as a 2 px tall strip across the full
        // width at the given y.
        var edge = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(parent, name, "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        edge.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/fb0ad87427a2fcce3f621e5ff370b265c25cf919e43a19a147f738ab36c178aa.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x000003D5:1204");
        edge.StretchFlag = 3; // STRETCH_SCALE：扁长条留有”装饰源边距”时，默认 TILE 会沿帧平铺第一片
        edge.PatchMargins = OfficialSkinPresets.DividerLineGoldPatch;
        edge.AlphaByte = 240;
        edge.BlockInput = false;
        edge.MouseFilter = Control.MouseFilterEnum.Ignore;
        OfficialSkinPresets.ApplyBox(edge, 0f, y, width, 2f);
        edge.RefreshVisual();
    }

    /// <summary> 估算通知文案显示宽度，控制公告条在常见长度内尽量保持单行。 </summary>
    private static float EstimateNoticeTextWidth(string rawText)
    {
        // Starts from a 24 px base and adds per-character widths for a 16 px font.
        float width = 24f;
        for (int i = 0; i < rawText.Length; i++)
        {
            char ch = rawText[i];
            // A '#' that is the last character falls through and is measured like an ordinary
            // glyph.
            if (ch == '#' && i + 1 < rawText.Length)
            {
                char n = rawText[i + 1];
                // `#cRRGGBB`（8 字符）与 `#1`/`#2`（象形符）在 ToBB 阶段会被转换成
                // BBCode 标记，本身不出现在显示文本里——宽度估算只需跳过这些指令。
                if (n == 'c' && i + 7 < rawText.Length)
                {
                    // Together with the loop's i++ this skips all 8 characters of "#cRRGGBB", and
                    // only when the whole code is present.
                    i += 7;
                }
                else if (char.IsDigit(n))
                {
                    // Consumes up to three digits after '#' and counts the glyph as 18 px. For
                    // "#12x" it skips "#12", then measures 'x' at 8.96 px, giving 24 + 18 + 8.96.
                    int k = i + 1;
                    while (k < rawText.Length && k < i + 4 && char.IsDigit(rawText[k])) k++;
                    i = k - 1;
                    width += 18f;
                }
                else i++;
                continue;
            }
            // Characters from U+4E00 upward count as a full 16 px; lower ones count as 16 × 0.56 =
            // 8.96 px.
            width += ch >= 0x4E00 ? 16f : 16f * 0.56f;
        }
        return width;
    }

    private void ClearTopNoticeBanner()
    {
        // Hides rather than frees the banner, so the next notice reuses the layer.
        if (_noticeBannerTween != null && GodotObject.IsInstanceValid(_noticeBannerTween))
            _noticeBannerTween.Kill();
        _noticeBannerTween = null;
        if (_noticeBannerShell != null && GodotObject.IsInstanceValid(_noticeBannerShell))
            _noticeBannerShell.Visible = false;
        if (_noticeBannerLayer != null && GodotObject.IsInstanceValid(_noticeBannerLayer))
            _noticeBannerLayer.Visible = false;
    }

    /// <summary> 镜头移动：动画中接收新目标则在当前位置重启；
    /// 用 Tween 驱动一个锚点节点的全局坐标。目标来源：target=player|<npc id> / (x,y) 格坐标 / (dx,dy) 格偏移。 </summary>
    private async Task<string> PlayCameraPanAsync(System.Collections.Generic.IReadOnlyDictionary<string, string> args, string runId)
    {
        // Without a live follow camera the pan is skipped but still reports "completed", so the
        // batch continues.
        var follow = FollowCamera.Instance;
        if (follow == null || !GodotObject.IsInstanceValid(follow))
            return "completed";

        // Starts from the camera's current position. Later rules override it in order: target,
        // then absolute x/y in 20 px cells, then a dx/dy offset added to the result.
        Vector2 destWorld = follow.GlobalPosition;
        bool resolved = false;
        if (args.TryGetValue("target", out var tgt) && !string.IsNullOrWhiteSpace(tgt))
        {
            // If "player" is given but no party leader exists, the name is still tried through
            // ResolveTarget.
            if (tgt == "player")
            {
                var player = PartyLeader.Instance;
                if (player != null && GodotObject.IsInstanceValid(player))
                {
                    destWorld = player.GlobalPosition;
                    resolved = true;
                }
            }
            if (!resolved)
            {
                var ent = ResolveTarget(tgt);
                if (ent != null && GodotObject.IsInstanceValid(ent.Node))
                {
                    destWorld = ent.Node.GlobalPosition;
                    resolved = true;
                }
            }
        }
        if (args.TryGetValue("x", out var xs) && args.TryGetValue("y", out var ys) &&
            int.TryParse(xs, out int gx) && int.TryParse(ys, out int gy))
        {
            destWorld = OfficialSkinPresets.Vec(gx * 20f, gy * 20f);
            resolved = true;
        }
        if (args.TryGetValue("dx", out var dxs) && args.TryGetValue("dy", out var dys) &&
            int.TryParse(dxs, out int dgx) && int.TryParse(dys, out int dgy))
        {
            // Offsets add to whatever was resolved before. target=player with dx=2, dy=0 gives the
            // player position plus (40, 0).
            destWorld += OfficialSkinPresets.Vec(dgx * 20f, dgy * 20f);
            resolved = true;
        }

        // Zoom is clamped to 80–150 percent, so 200 becomes 150; without it, zoom is left
        // unchanged.
        int? targetZoomPct = args.TryGetValue("zoom_pct", out var zs) && int.TryParse(zs, out int zp)
            ? Mathf.Clamp(zp, 80, 150)
            : null;
        // A zoom-only command with no position still runs and keeps the current position.
        if (!resolved && targetZoomPct == null)
            return "completed";   // 没解析出任何有效目标：静默忽略

        // Defaults to 800 ms; a negative value becomes 0, which snaps instantly.
        int durationMs = args.TryGetValue("duration_ms", out var ds) && int.TryParse(ds, out int dp)
            ? Math.Max(0, dp) : 800;
        int panSeq = ++_cameraPanSeq;             // 新指令作废在途动画
        destWorld = ClampWorldToCameraBounds(destWorld, targetZoomPct);   // 目标夹紧不跑过界
        if (_cameraAnchor == null || !GodotObject.IsInstanceValid(_cameraAnchor))
        {
            _cameraAnchor = new Node2D { Name = "ContentCameraAnchor" };
            AddChild(_cameraAnchor);   // 剧情镜头锚点跟随 ContentPlayer 生命周期
        }
        // The anchor is placed at the camera's clamped current position before the leader
        // switches, so the move starts where the camera is.
        _cameraAnchor.GlobalPosition = ClampWorldToCameraBounds(follow.GlobalPosition);
        follow.SetLeader(_cameraAnchor);

        await AnimateCameraAnchorAsync(destWorld, targetZoomPct, durationMs, runId, panSeq);
        GameLog.D($"[ContentCamera] pan dest={destWorld} zoom={targetZoomPct} dur={durationMs}ms");
        return "completed";
    }

    private async Task<string> PlayCameraResetAsync(System.Collections.Generic.IReadOnlyDictionary<string, string> args, string runId)
    {
        var follow = FollowCamera.Instance;
        var player = PartyLeader.Instance;
        // The reset target zoom is the player's configured percentage, not the zoom before the
        // pan.
        int restoreZoomPct = ClientConfig.GetCameraZoomPercent();
        int durationMs = args.TryGetValue("duration_ms", out var ds) && int.TryParse(ds, out int dp)
            ? Math.Max(0, dp) : 600;
        int panSeq = ++_cameraPanSeq;
        // Animates back only when the duration is positive and the camera, player and anchor all
        // exist; otherwise it goes straight to the immediate reset.
        if (durationMs > 0 && follow != null && GodotObject.IsInstanceValid(follow)
            && player != null && GodotObject.IsInstanceValid(player)
            && _cameraAnchor != null && GodotObject.IsInstanceValid(_cameraAnchor))
        {
            Vector2 destWorld = ClampWorldToCameraBounds(player.GlobalPosition, restoreZoomPct);
            await AnimateCameraAnchorAsync(destWorld, restoreZoomPct, durationMs, runId, panSeq);
        }
        // If a newer camera command incremented the sequence during the animation, the reset is
        // skipped so that command keeps control.
        if (panSeq == _cameraPanSeq)
            ResetCameraImmediate();
        GameLog.D($"[ContentCamera] reset dur={durationMs}ms");
        return "completed";
    }

    private async Task AnimateCameraAnchorAsync(
        Vector2 destWorld, int? targetZoomPct, int durationMs, string runId, int panSeq)
    {
        var follow = FollowCamera.Instance;
        if (follow == null || !GodotObject.IsInstanceValid(follow) ||
            _cameraAnchor == null || !GodotObject.IsInstanceValid(_cameraAnchor))
            return;

        // Clamped again here because the caller's clamp may have used a different zoom.
        destWorld = ClampWorldToCameraBounds(destWorld, targetZoomPct);
        if (durationMs <= 0)
        {
            if (targetZoomPct != null) follow.ApplyZoomPercent(targetZoomPct.Value);
            _cameraAnchor.GlobalPosition = destWorld;
            follow.SnapTo(destWorld);
            return;
        }

        // 逐帧 lerp 锚点位置与 zoom，相机跟随 _cameraAnchor 平滑移动，避免一次性钉到终点形成闪现。
        Vector2 startPos = _cameraAnchor.GlobalPosition;
        // Start zoom as a whole percentage; a Zoom2D of 1.25 becomes 125.
        int startZoom = (int)MathF.Round(follow.Zoom2D * 100f);
        double elapsed = 0, total = durationMs / 1000.0;
        // Stops early when a newer camera command, a stale run or a freed anchor is seen, leaving
        // the camera where it stopped.
        while (elapsed < total && panSeq == _cameraPanSeq && !IsRunKeyStaleOrAborted(runId)
               && _cameraAnchor != null && GodotObject.IsInstanceValid(_cameraAnchor))
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (panSeq != _cameraPanSeq || IsRunKeyStaleOrAborted(runId)
                || _cameraAnchor == null || !GodotObject.IsInstanceValid(_cameraAnchor))
                return;
            var f = FollowCamera.Instance;
            if (f == null || !GodotObject.IsInstanceValid(f)) return;
            // Uses real frame delta, so the duration holds regardless of frame rate.
            elapsed += GetProcessDeltaTime();
            float t = Mathf.Clamp((float)(elapsed / total), 0f, 1f);
            // Example: t = 0.25 gives 0.15625, and t = 0.5 gives 0.5.
            float ease = t * t * (3f - 2f * t);   // smoothstep：起步柔、收尾缓
            int? curZoom = null;
            if (targetZoomPct != null)
            {
                // Going from 100 to 150 with ease 0.5 gives 125 percent.
                int lerpedZoom = (int)MathF.Round(Mathf.Lerp(startZoom, targetZoomPct.Value, ease));
                f.ApplyZoomPercent(lerpedZoom);
                curZoom = lerpedZoom;
            }
            // Each frame's position is clamped with the interpolated zoom; with no zoom target,
            // null makes the clamp use the camera's current zoom.
            _cameraAnchor.GlobalPosition = ClampWorldToCameraBounds(startPos.Lerp(destWorld, ease), curZoom);
        }
        // 动画正常结束也钉精确终点；若被新指令作废(panSeq 变了)，则由接管方来钉(新动画从当前位置起跳)
        if (panSeq == _cameraPanSeq && !IsRunKeyStaleOrAborted(runId)
            && _cameraAnchor != null && GodotObject.IsInstanceValid(_cameraAnchor))
        {
            var f = FollowCamera.Instance;
            if (f != null && GodotObject.IsInstanceValid(f))
            {
                if (targetZoomPct != null) f.ApplyZoomPercent(targetZoomPct.Value);
                _cameraAnchor.GlobalPosition = destWorld;
                f.SnapTo(destWorld);
            }
        }
    }

    /// <summary>
    /// 相机中心按当前视口尺寸与 zoom 水平取约束，避免拉远时露出地图外背景。
    /// 地图小于视口的轴只能取一个合法中心点，不能伪装成安全钳制。
    /// </summary>
    private Vector2 ClampWorldToCameraBounds(Vector2 worldPos, int? zoomPctOverride = null)
    {
        var camera = FollowCamera.Instance;
        // Without a live camera, a parsed map or a viewport size, the position is returned
        // unchanged.
        Vector2 mapSize = SceneManager.Instance?.MapParser?.MapSize ?? Vector2.Zero;
        if (camera == null || !GodotObject.IsInstanceValid(camera) || mapSize.X <= 0 || mapSize.Y <= 0)
            return worldPos;

        Vector2 viewportSize = camera.GetViewportRect().Size;
        if (viewportSize.X <= 0 || viewportSize.Y <= 0)
            return worldPos;

        // An override is clamped to 80–150 percent like the pan's input; otherwise the current
        // zoom is used, floored at 0.1.
        float zoom = zoomPctOverride == null ? Math.Max(0.1f, camera.Zoom2D) : Mathf.Clamp(zoomPctOverride.Value, 80, 150) / 100f;
        // Half of the visible area in world units. At 1280×720 and zoom 1 that is 640×360, so on a
        // 2000×600 map x is clamped to 640–1360 and y is fixed at the centre, 300.
        Vector2 halfViewportWorld = viewportSize / (zoom * 2f);
        var x = mapSize.X <= halfViewportWorld.X * 2f ? mapSize.X * 0.5f : Mathf.Clamp(worldPos.X, halfViewportWorld.X, mapSize.X - halfViewportWorld.X);
        var y = mapSize.Y <= halfViewportWorld.Y * 2f ? mapSize.Y * 0.5f : Mathf.Clamp(worldPos.Y, halfViewportWorld.Y, mapSize.Y - halfViewportWorld.Y);
        return OfficialSkinPresets.Vec(x, y);
    }

    internal void ResetCameraImmediate()
    {
        _cameraPanSeq++;   // 作废在途动画(其循环检测到变化后及时退出)
        if (_cameraAnchor != null && GodotObject.IsInstanceValid(_cameraAnchor))
            _cameraAnchor.QueueFree();
        _cameraAnchor = null;
        var follow = FollowCamera.Instance;
        if (follow != null && GodotObject.IsInstanceValid(follow))
        {
            // 镜头放缩只用于特定剧情，切回无剧情状态时恢复玩家配置的基础比例。
            follow.ApplyZoomPercent(ClientConfig.GetCameraZoomPercent());
            var player = PartyLeader.Instance;
            if (player != null && GodotObject.IsInstanceValid(player))
                follow.SetLeader(player);
        }
    }

    private Task<string> PlayMovieScriptAsync(ContentPresentBatchDto batch, PresentItemDto item, int expectedSessionGen)
    {
        // Normal playback passes no player override.
        return PlayMovieScriptCoreAsync(batch, item, expectedSessionGen, null);
    }

    /// <summary>
    /// Test entry points are thin wrappers around the private paths; this one uses the current
    /// session generation and can inject a movie player.
    /// </summary>
    internal Task<string> PlayMovieScriptForTestAsync(ContentPresentBatchDto batch, PresentItemDto item, MovieScriptPlayer playerOverride = null)
    {
        return PlayMovieScriptCoreAsync(batch, item, _playSessionGen, playerOverride);
    }

    internal string ResetLocalPlaybackStateForAbortForTest()
    {
        return ResetLocalPlaybackStateForAbort();
    }

    internal ContentDialogueBar AttachDialogueBarForTest()
    {
        return _bar ??= ContentDialogueBar.Attach(this);
    }

    /// <summary>
    /// Runs the public batch entry rather than PlayBatchCoreAsync directly.
    /// </summary>
    internal Task PlayBatchForTestAsync(ContentPresentBatchDto batch)
    {
        return PlayBatch(batch);
    }
}
