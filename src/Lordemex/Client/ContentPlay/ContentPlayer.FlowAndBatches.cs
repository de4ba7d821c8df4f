/*
 * Takes server content pushes and plays content presentation batches on this node. TryRegister
 * waits for the network autoload and registers every push handler. OnBatch filters incoming
 * batches by aborted run instance and receipt key, then plays wait-only batches at once and queues
 * the rest for PlayNext. PlayNext plays the queue one batch at a time and stops when
 * _playSessionGen changes. PlayBatch wraps each batch in world isolation when
 * ShouldIsolateBatchWorld asks for it. Escape or an external request opens a confirm modal before
 * AbortActiveNarrativeAsync runs, and ForceAbortForReplayAsync skips the modal and can call
 * ResetLocalPlaybackStateForAbort, which marks runs aborted, empties the queues and bumps the
 * generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Content;

namespace Lordemex.Client.ContentPlay
{
    /// <summary>
    /// F8/F9 剧情内容在 Godot 客户端的兑现入口。下推和本地触发两条线最终都落到这里。
    /// </summary>
    public partial class ContentPlayer : Node
    {
        /// <summary>
        /// Polls for the NetworkAutoload node and registers all content push handlers once it
        /// appears. The method is async void, so callers never wait on it, and running out of
        /// retries is only logged.
        /// </summary>
        private async void TryRegister()
        {
            // Sixty attempts spaced 0.5 s apart give the autoload about 30 seconds to appear.
            for (int i = 0; i < 60; i++)
            {
                var net = GetNodeOrNull<DORSAREN.Autoload.NetworkAutoload>("/root/NetworkAutoload");
                if (net != null)
                {
                    net.RegisterPushHandler<ContentPresentBatchDto>("content_present_batch", OnBatch);
                    net.RegisterPushHandler<ContentBattleStartPushDto>("content_battle_start", OnBattleStart);
                    // The movie paused for a battle is resumed only when the push carries a
                    // non-blank battle id, but the battle service is told to continue in every
                    // case, even with a blank id.
                    net.RegisterPushHandler<ContentBattleContinuePushDto>("content_battle_continue", push =>
                    {
                        if (!string.IsNullOrWhiteSpace(push.BattleId))
                        {
                            SceneManager.Instance?.ResumeMovieFromBattle(push.BattleId);
                        }

                        DORSAREN.Client.Services.ServiceLocator
                            .Get<DORSAREN.Client.Services.IBattleService>()
                            .NotifyContentContinue(push.BattleId);
                    });
                    net.RegisterPushHandler<ContentNpcViewPushDto>("content_npc_view", OnNpcView);
                    net.RegisterPushHandler<ContentNpcRefreshNeededDto>(
                        "content_npc_refresh_needed", OnNpcRefreshNeeded);
                    net.RegisterPushHandler<ContentSceneScopeNeededDto>(
                        "content_scene_scope_needed", OnSceneScopeNeeded);
                    net.RegisterPushHandler<WorldTrajectoryDto>(
                        "content_world_motion_push", ApplyWorldTrajectory);
                    net.RegisterPushHandler<ContentTravelPrepareDto>(
                        "content_travel_prepare", OnTravelPrepare);
                    // The dialogue bar is told about the panel hard stop before the panel itself
                    // is shown.
                    net.RegisterPushHandler<ContentPanelShowDto>("content_panel_show", dto =>
                    {
                        _bar?.NotifyHardStopSkip("panel");
                        OnPanelShow(dto);
                    });
                    net.RegisterPushHandler<ContentPanelSubmitRespDto>("content_panel_submit_response", OnPanelCommitted);
                    // The seen-lines prefetch is not awaited. PrefetchSeenLinesAsync catches its
                    // own exceptions, so a failure does not end registration.
                    _ = PrefetchSeenLinesAsync();
                    GameLog.D("[ContentPlayer] 注册 content_present_batch / content_battle_start / content_npc_view / content_npc_refresh_needed / content_scene_scope_needed 推送 OK");
                    // Returning here skips the timer wait and the retry-exhausted error below.
                    return;
                }
                await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            }
            GameLog.E("[ContentPlayer] NetworkAutoload 60 次重试未就绪");
        }

        /// <summary>
        /// 接图/跨世 reset 后清掉「服务端刚推了 ContentBattleStartPushDto 但客户端还没进战斗」的标记。
        /// 不这么做的话，reset 后第一次的战斗 push 会被 OnBattleStart 的 dedup 当成重复吞掉。
        /// </summary>
        public void ClearPendingBattleStart()
        {
            _pendingBattleEncounterId = null;
        }

        /// <summary>
        /// F8 跨世已播 flow 预取（两幅画像·存储层-only）：世界载入后拉一次
        /// 历史「已演完」held_lines，对话栏与本世已播同等渲染（金色已播+跳过亮）。
        /// </summary>
        public async Task PrefetchSeenLinesAsync(string? flowId = null)
        {
            try
            {
                // A call without a flow id is a global bootstrap and runs once only. A call with a
                // flow id always runs and fetches only that flow.
                if (string.IsNullOrWhiteSpace(flowId) && _seenLinesBootstrapped)
                {
                    return;
                }

                // Falls back to the static instance when the node-path lookup finds nothing.
                var net = GetNodeOrNull<DORSAREN.Autoload.NetworkAutoload>("/root/NetworkAutoload")
                          ?? DORSAREN.Autoload.NetworkAutoload.Instance;
                if (net is null)
                {
                    return;
                }
                // Null FlowIds asks for every flow, and a given id is trimmed and sent alone. The
                // request times out after 5000 ms.
                var sync = await net.SendRequestAsync<ContentSeenLinesSyncRequestDto,
                    ContentSeenLinesSyncResponseDto>("content_seen_lines_sync_request",
                    new ContentSeenLinesSyncRequestDto
                    {
                        FlowIds = string.IsNullOrWhiteSpace(flowId)
                            ? null
                            : [flowId.Trim()],
                    }, 5000);
                if (sync?.Ok == true)
                {
                    // Only a successful global sync sets the bootstrapped flag. A failed sync or a
                    // per-flow sync leaves the next global call free to run.
                    if (string.IsNullOrWhiteSpace(flowId))
                    {
                        _seenLinesBootstrapped = true;
                    }

                    if (sync.SeenLines is { Count: > 0 })
                    {
                        // The dialogue bar is attached lazily, and only when there are lines to
                        // merge into it.
                        _bar ??= ContentDialogueBar.Attach(this);
                        _bar.MergeSeenLines(sync.SeenLines);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, timeouts included, is logged at debug level and swallowed, so
                // fire-and-forget callers never see it fail.
                GameLog.D($"[ContentPlayer] 跨世已读预取略过 flow={flowId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts a content battle from a server push. It needs the network node and a positive
        /// current scene id, and it ignores duplicate pushes.
        /// </summary>
        private void OnBattleStart(ContentBattleStartPushDto push)
        {
            var net = GetNodeOrNull<DORSAREN.Autoload.NetworkAutoload>("/root/NetworkAutoload");
            var mapId = SceneManager.Instance?.CurrentSceneId ?? 0;
            if (net == null || mapId <= 0)
            {
                GameLog.E($"[ContentPlayer] 剧情战开局失败 mapId={mapId}");
                return;
            }

            var battleService = DORSAREN.Client.Services.ServiceLocator
                .Get<DORSAREN.Client.Services.IBattleService>();
            // If two pushes for encounter "e1" arrive before the battle begins, the first sets the
            // pending id and the second matches it and is dropped. ClearPendingBattleStart resets
            // the pending id.
            if (battleService.IsInBattle
                || SceneManager.Instance?.IsInBattle == true
                || _pendingBattleEncounterId == push.EncounterId)
            {
                GameLog.D($"[ContentPlayer] 忽略重复剧情战开局推送 encounter={push.EncounterId}");
                return;
            }
            _pendingBattleEncounterId = push.EncounterId;
            _bar?.NotifyHardStopSkip("battle");
            var moviePlayer = SceneManager.Instance?.MoviePlayer;
            // The running movie is paused only when it is playing and the encounter id is
            // non-blank. The pause is keyed by that encounter id.
            if (moviePlayer is { IsPlaying: true } && !string.IsNullOrWhiteSpace(push.EncounterId))
            {
                SceneManager.Instance!.PauseMovieForBattle(push.EncounterId);
            }

            // Narrative audio overrides and the spotlight are cleared with zero duration before
            // the scene switches to battle.
            MusicManager.Instance?.ResetNarrativeAudioOverrides(0);
            _darkCinema?.ClearSpotlight(0);

            GameLog.D($"[ContentPlayer] 剧情战开局 encounter={push.EncounterId} map={mapId}");
            // The scene enters battle mode before the battle service starts. The origin tile and
            // facing are both passed as zero.
            SceneManager.Instance!.EnterBattle();
            battleService.StartBattle(new DORSAREN.Client.Services.BattleStartContext
            {
                MapId = mapId,
                OriginTileX = 0,
                OriginTileY = 0,
                OriginFacing = 0,
                EncounterId = push.EncounterId,
            });
        }

        public override void _Input(InputEvent input)
        {
            base._Input(input);
            // Only a fresh Escape press is handled here. Releases, key repeats and all other keys
            // pass through.
            if (input is not InputEventKey key || !key.Pressed || key.Echo
                || key.Keycode != Key.Escape)
            {
                return;
            }

            var movie = SceneManager.Instance?.MoviePlayer;
            if (movie is { IsTheaterControllingEscape: true })
            {
                return; // Escape 归电影场/战斗弹窗
            }

            // An abort modal that is already open keeps Escape without marking the input as
            // handled.
            if (_abortConfirmModal is { } existingModal
                && GodotObject.IsInstanceValid(existingModal))
            {
                return;
            }

            if (DORSAREN.UI.OfficialKit.OfficialConfirmModal.AnyActiveModal)
            {
                return; // 支线面板/其它官方模态占用时不弹中断剧情
            }

            // The input is consumed only when RequestAbortWithConfirm reports that it took over.
            if (RequestAbortWithConfirm())
            {
                GetViewport()?.SetInputAsHandled();
            }
        }

        /// <summary>
        /// Esc 或外部中断请求：先弹二次确认，确认后由 <see cref="AbortActiveNarrativeAsync"/> 收尾。
        /// 返回是否已接管（含「已有确认框」幂等）。
        /// </summary>
        public bool RequestAbortWithConfirm()
        {
            // Returns false when an abort is running or nothing is playing, which lets Escape
            // reach other handlers.
            if (_aborting || !IsNarrativePlaying)
            {
                return false;
            }

            // A still-valid confirm modal counts as already handled, so repeated requests do not
            // stack modals.
            if (_abortConfirmModal is { } existing
                && GodotObject.IsInstanceValid(existing))
            {
                return true;
            }

            if (DORSAREN.UI.OfficialKit.OfficialConfirmModal.AnyActiveModal)
            {
                return false;
            }

            // The modal's host is a dedicated CanvasLayer at layer 110. It is created lazily and
            // recreated if it has been freed.
            if (_abortModalLayer is null || !GodotObject.IsInstanceValid(_abortModalLayer))
            {
                _abortModalLayer = new CanvasLayer
                {
                    Name = "ContentAbortModalLayer",
                    Layer = 110,
                };
                AddChild(_abortModalLayer);
            }

            // Dialogue bar input stays suppressed while the modal is open. Every exit path below
            // lifts the suppression again: confirm, cancel, a failed show, and tree exit.
            ContentDialogueBar.SuppressInputForAbortConfirm = true;
            _abortConfirmModal = DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowConfirm(
                "中断剧情",
                "确定中断当前剧情演播吗？",
                onConfirm: () =>
                {
                    _abortConfirmModal = null;
                    ContentDialogueBar.SuppressInputForAbortConfirm = false;
                    _ = AbortActiveNarrativeAsync();
                },
                onCancel: () =>
                {
                    _abortConfirmModal = null;
                    ContentDialogueBar.SuppressInputForAbortConfirm = false;
                },
                confirmText: "中断退出",
                cancelText: "继续观看",
                hostOverride: _abortModalLayer);
            // ShowConfirm can return null. In that case suppression is undone and the request
            // reports that it did not take over.
            if (_abortConfirmModal is null)
            {
                ContentDialogueBar.SuppressInputForAbortConfirm = false;
                return false;
            }

            // The modal is captured in a local so the TreeExited handler clears state only while
            // the field still points at this modal and not a newer one.
            var modalRef = _abortConfirmModal;
            modalRef.TreeExited += () =>
            {
                if (ReferenceEquals(_abortConfirmModal, modalRef))
                {
                    _abortConfirmModal = null;
                    ContentDialogueBar.SuppressInputForAbortConfirm = false;
                }
            };
            return true;
        }

        /// <summary>
        /// 管理台换剧：客户端若已处于中断预确认/abort/播放态会吞掉 run_reset（空战）。
        /// 这里强制本地无条件收尾不确认，保证 run_ended + run_reset 能到达 ContentPlayer。
        /// </summary>
        public async Task ForceAbortForReplayAsync()
        {
            // Any confirm modal is closed first. An unfinished earlier abort task is then awaited,
            // with its exceptions logged and ignored, before the silent abort is requested.
            DismissAbortConfirmModal();
            var prior = _activeAbortTask;
            if (prior is { IsCompleted: false })
            {
                try
                {
                    await prior;
                }
                catch (Exception ex)
                {
                    GameLog.D($"[ContentPlayer] 等待前序中断收尾忽略: {ex.Message}");
                }
            }

            await AbortActiveNarrativeAsync(silentToast: true);

            // 仍在播放或暗场聚光/模态悬空时也要收尾，否则下一世仍 “已收尾，忽略 run_reset”。
            DismissAbortConfirmModal();
            var overlay = ContentDarkCinemaOverlay.Instance;
            var needsLocalReset =
                IsNarrativePlaying
                || (overlay is not null && GodotObject.IsInstanceValid(overlay)
                    && (overlay.IsSpotlightActive || overlay.IsPlayingModal));
            if (needsLocalReset)
            {
                ResetLocalPlaybackStateForAbort();
            }
        }

        private void DismissAbortConfirmModal()
        {
            // The field and the suppression flag are cleared before closing. This makes the
            // TreeExited ReferenceEquals check fail, so that handler does nothing, and the close
            // emits no cancellation.
            var modal = _abortConfirmModal;
            _abortConfirmModal = null;
            ContentDialogueBar.SuppressInputForAbortConfirm = false;
            if (modal is not null && GodotObject.IsInstanceValid(modal))
            {
                modal.CloseModal(emitCancelled: false);
                modal.QueueFree();
            }
        }

        /// <summary>强制换剧时撤掉客户端剧情渲染态（不弹 toast）并恢复地图 BGM，返回被中断的 run。</summary>
        private string ResetLocalPlaybackStateForAbort()
        {
            // Bumping the generation makes a running PlayNext loop stop after its current batch
            // and skip its finally cleanup, because its generation no longer matches.
            _playSessionGen++;
            _playing = false;

            // Collects run-instance keys for the current run, the panel run, every queued batch
            // and every travel run. The panel run uses the latest recorded epoch, or the default
            // when none is recorded. Travel entries are added exactly as stored.
            var abortRunInstances = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(_currentRunId))
            {
                abortRunInstances.Add(RunInstanceKey(_currentRunId, _currentRunEpoch));
            }

            if (!string.IsNullOrWhiteSpace(_panelRun))
            {
                abortRunInstances.Add(RunInstanceKey(
                    _panelRun,
                    _latestRunEpochByRunId.GetValueOrDefault(_panelRun)));
            }

            foreach (var queued in _queue)
            {
                if (!string.IsNullOrWhiteSpace(queued.RunId))
                {
                    abortRunInstances.Add(RunInstanceKey(queued.RunId, queued.RunEpoch));
                }
            }

            foreach (var travelRun in _travelPlaying)
            {
                if (!string.IsNullOrWhiteSpace(travelRun))
                {
                    abortRunInstances.Add(travelRun);
                }
            }

            // The returned id is chosen by priority: the current run, then the panel run, then the
            // first queued run, then the first travel entry, and an empty string when none exist.
            var abortRunId = !string.IsNullOrWhiteSpace(_currentRunId)
                ? _currentRunId
                : !string.IsNullOrWhiteSpace(_panelRun)
                    ? _panelRun
                    : _queue.FirstOrDefault(q => !string.IsNullOrWhiteSpace(q.RunId))?.RunId
                      ?? _travelPlaying.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))
                      ?? string.Empty;

            // Marking these keys aborted makes OnBatch, PlayNext and PlayBatch drop any later
            // batches for these run instances.
            foreach (var key in abortRunInstances)
            {
                _abortedRunIds.Add(key);
            }

            _queue.Clear();
            _presenting.Clear();
            _travelPlaying.Clear();
            _currentRunId = "";
            _currentRunEpoch = "";

            _bar?.AbortAndHide();
            DismissPanel();
            DismissExtendedNarrativePanels();
            ClearTopNoticeBanner();

            _blockingHookSeq++;
            StopActiveWarScriptPlayer("content_abort");

            // Uses the movie player tracked by this class when it is still valid, and otherwise
            // the scene's player. It is stopped only if it is playing or holds suspended battle
            // state.
            var movie = _activeMoviePlayer is not null && GodotObject.IsInstanceValid(_activeMoviePlayer)
                ? _activeMoviePlayer
                : SceneManager.Instance?.MoviePlayer;
            _activeMoviePlayer = null;
            if (movie is not null && GodotObject.IsInstanceValid(movie)
                && (movie.IsPlaying || movie.HasSuspendedBattleState))
            {
                movie.Stop("content_abort");
            }

            if (_fx is not null && GodotObject.IsInstanceValid(_fx))
            {
                // The travel effect node is ended and freed, and the field is cleared whether or
                // not the node was valid.
                _fx.EndTravel();
                _fx.QueueFree();
            }
            _fx = null;

            ResetCameraImmediate();

            var hud = UIManager.Instance?.HudLayer;
            if (hud is not null)
            {
                hud.Visible = true;
            }

            // Follower visibility comes from the client store setting, or true when there is no
            // store.
            PartyManager.Instance?.SetShowFollowers(
                DORSAREN.Autoload.ClientStore.Instance?.FollowTeammates ?? true);

            var music = MusicManager.Instance;
            if (music is not null)
            {
                // 立即清掉剧情音视频标记，避免新世 NPC 走服务端 PlayBgmFileAsync 时
                // _activeSfxOverrides / _voiceOverrideActive 仍是 true，被本地拒绝播新曲。
                music.ResetNarrativeAudioOverrides(0);
                // Map autoplay is turned back on and the map BGM restored. The current scene's BGM
                // is played only when the scene id is positive.
                music.MapAutoplayEnabled = true;
                music.RestoreMapBgm();
                var sceneId = SceneManager.Instance?.CurrentSceneId ?? 0;
                if (sceneId > 0)
                {
                    music.PlayMapBgm(sceneId);
                }
            }

            return abortRunId;
        }

        /// <summary>
        /// 中断剧情演播：同一时刻只跑一次收尾，中断进行中的重复调用复用同一个任务。
        /// </summary>
        private Task AbortActiveNarrativeAsync(bool silentToast = false)
        {
            // While an abort is running, callers get the stored task, or a completed task if none
            // is stored, so repeated calls share one cleanup. Otherwise a new task is started and
            // recorded.
            if (_aborting)
            {
                return _activeAbortTask ?? Task.CompletedTask;
            }

            var task = AbortContentRunTask(silentToast);
            _activeAbortTask = task;
            return task;
        }

        /// <summary>客户端直调 StartFlow。</summary>
        public async Task StartFlow(string flowId)
        {
            // Returns silently when there is no network node. Failures are only logged, and
            // nothing is returned to the caller.
            var net = GetNodeOrNull<DORSAREN.Autoload.NetworkAutoload>("/root/NetworkAutoload");
            if (net == null) return;
            var rsp = await net.SendRequestAsync<ContentRunStartRequestDto, ContentRunStartResponseDto>(
                "content_run_start_request",
                new ContentRunStartRequestDto
                {
                    TriggerRef = flowId,
                    RequestId = "f9-" + DateTimeOffset.Now.ToUnixTimeSeconds(),
                },
                5000);
            if (rsp?.Ok != true)
                GameLog.E($"[ContentPlayer] 启动失败 flow={flowId} err={rsp?.Error}");
        }

        private void OnBatch(ContentPresentBatchDto batch)
        {
            // While an abort is in progress, arriving batches are dropped entirely and no receipt
            // is sent for them.
            if (_aborting)
            {
                GameLog.D($"[ContentPlayer] 忽略中断中在途批次 run={batch.RunId} batch={batch.BatchId}");
                return;
            }

            // The run-instance key is built from the run id and the epoch. The receipt key is
            // built from the batch id and the epoch.
            var runInstanceKey = RunInstanceKey(batch.RunId, batch.RunEpoch);
            var receiptKey = BatchReceiptKey(batch.BatchId, batch.RunEpoch);
            if (_abortedRunIds.Contains(runInstanceKey))
            {
                GameLog.D($"[ContentPlayer] 忽略已中断 run 的批次 run={runInstanceKey} batch={batch.BatchId}");
                return;
            }

            // A batch with a non-blank epoch records it as the run's latest epoch and removes any
            // aborted entry that equals the bare run id.
            if (!string.IsNullOrWhiteSpace(batch.RunEpoch))
            {
                _latestRunEpochByRunId[batch.RunId] = batch.RunEpoch;
                _abortedRunIds.Remove(batch.RunId);
            }

            // A batch that already has a stored receipt gets that receipt sent again and is not
            // played a second time.
            if (_presentReceipts.TryGetValue(receiptKey, out var receipt))
            {
                SendPresentationReceipt(receipt);
                return;
            }
            // 同一批次短间隔重推：复用首个回执的验收 token 重投 receipt，而不是吞掉。
            // 旧实现直接 return 真正吞掉回执，服务端 _presentationAcks 永远等不齐，
            // 阶段 E 会误判「设备未稳定确认播放」并卡住 run。
            if (!_presenting.Add(receiptKey))
            {
                // A key already in _presenting means the batch is queued or playing but has no
                // receipt yet, so this repeat is ignored.
                return;
            }

            // Any non-wait item in a batch for the panel's run closes the open panel.
            if (_panelRun == batch.RunId)
            {
                if (batch.Items.Exists(item => item.Capability != "wait"))
                {
                    DismissPanel();
                }
            }

            // All is true for an empty Items list, so an empty batch also takes this path.
            // PlayBatch is called unawaited here and bypasses the queue and the _playing flag.
            if (batch.Items.All(item => item.Capability == "wait"))
            {
                // wait 是纯服务端停顿信号：不占用 _playing，也不入队，避免把后续动画/对白错误串行裹住。
                _ = PlayBatch(batch);
                return;
            }

            _queue.Enqueue(batch);
            // A new PlayNext loop starts only when the player is idle. Otherwise the running loop
            // picks up this batch.
            if (!_playing) _ = PlayNext();
        }

        /// <summary>
        /// Returns true for a movie_script item in three cases: its typed script type is Tiny, its
        /// Normal-typed JSON document declares Tiny, or its params set script_type to "1". JSON
        /// parse errors count as not tiny.
        /// </summary>
        private static bool IsTinyOverlayMovieItem(PresentItemDto item)
        {
            if (!string.Equals(item.Capability, "movie_script", StringComparison.OrdinalIgnoreCase))
                return false;
            if (item.MovieScript is { ScriptType: MovieScriptType.Tiny })
                return true;
            if (item.MovieScript is { ScriptType: MovieScriptType.Normal, DocumentJson: { } json } && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var doc = Lordemex.SharedLogic.MovieScript.MovieScriptDocument.FromJson(json);
                    if (doc?.ScriptType == Lordemex.SharedLogic.MovieScript.MovieScriptType.Tiny)
                    {
                        return true;
                    }
                }
                catch { /* fall through */ }
            }
            if (item.Params is not null
                && item.Params.TryGetValue("script_type", out var stRaw)
                && string.Equals(stRaw?.Trim(), "1", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        /// <summary>批次级世界隔离判定。Tiny/UI叠层不拿世界独占，只保留电影层隔离。</summary>
        internal static bool ShouldIsolateBatchWorld(ContentPresentBatchDto batch)
        {
            // A batch with a battle id never isolates the world. Otherwise isolation needs at
            // least one non-wait item and no tiny overlay item. For example, [wait, dialogue]
            // isolates, [dialogue, tiny movie] does not, and [wait] does not.
            if (!string.IsNullOrWhiteSpace(batch.BattleId)) return false;
            var hasPresentation = false;
            foreach (var item in batch.Items)
            {
                if (string.Equals(item.Capability, "wait", StringComparison.OrdinalIgnoreCase))
                    continue;
                hasPresentation = true;
                if (IsTinyOverlayMovieItem(item)) return false;
            }
            return hasPresentation;
        }

        private async Task PlayNext()
        {
            // Each loop claims a new generation. A reset that bumps it ends this loop and hands
            // cleanup over to the reset.
            var sessionGen = ++_playSessionGen;
            _playing = true;
            string? heldQueueIsolationOwner = null;
            try
            {
                while (_queue.Count > 0 && _playSessionGen == sessionGen)
                {
                    var b = _queue.Dequeue();
                    var runInstanceKey = RunInstanceKey(b.RunId, b.RunEpoch);
                    var receiptKey = BatchReceiptKey(b.BatchId, b.RunEpoch);
                    // Batches of aborted run instances are skipped, and their receipt keys are
                    // freed.
                    if (_abortedRunIds.Contains(runInstanceKey))
                    {
                        _presenting.Remove(receiptKey);
                        continue;
                    }

                    // 旁白独白也要暂时收住家园太阳帧。这里按批次语义覆盖隔离口，
                    // 不改世界表现事实；遇到 Tiny 自动释放，批次完结后回到常态隔离口。
                    if (ShouldIsolateBatchWorld(b))
                    {
                        if (heldQueueIsolationOwner is null)
                        {
                            heldQueueIsolationOwner = $"content_queue:{sessionGen}:{Guid.NewGuid():N}";
                            SceneManager.Instance?.AcquireNarrativeWorldIsolation(heldQueueIsolationOwner);
                        }
                    }
                    else if (heldQueueIsolationOwner is not null)
                    {
                        SceneManager.Instance?.ReleaseNarrativeWorldIsolation(heldQueueIsolationOwner);
                        heldQueueIsolationOwner = null;
                    }

                    // The current run is recorded before playing so an abort reset can find and
                    // mark it.
                    _currentRunId = b.RunId;
                    _currentRunEpoch = b.RunEpoch ?? string.Empty;
                    try
                    {
                        await PlayBatch(b);
                    }
                    catch (OperationCanceledException)
                    {
                        _presenting.Remove(receiptKey);
                        GameLog.I($"[ContentPlayer] 剧情批次因用户中断取消 run={b.RunId} batch={b.BatchId}");
                        return;
                    }
                    catch (Exception ex)
                    {
                        _presenting.Remove(receiptKey);
                        GameLog.E($"[ContentPlayer] 播放失败 run={b.RunId} batch={b.BatchId}: {ex}");
                        throw;
                    }
                    // A generation change during the batch, for example from an abort reset, ends
                    // the loop.
                    if (_playSessionGen != sessionGen)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // The queue isolation owner is released on every exit path: normal end, return,
                // break or exception.
                if (heldQueueIsolationOwner is not null)
                {
                    SceneManager.Instance?.ReleaseNarrativeWorldIsolation(heldQueueIsolationOwner);
                    heldQueueIsolationOwner = null;
                }
                // Shared state is reset only by the loop that still owns the generation. After a
                // reset bumps it, the reset itself has already done this cleanup.
                if (_playSessionGen == sessionGen)
                {
                    _currentRunId = "";
                    _currentRunEpoch = "";
                    _playing = false;
                    _bar?.ResetTemporarySkip();
                    _bar?.HideBar();
                    // Audio overrides fade over 220 and the spotlight over 260 only when nothing
                    // is queued and no narrative panel is open.
                    if (_queue.Count == 0 && !HasOpenNarrativePanel)
                    {
                        MusicManager.Instance?.ResetNarrativeAudioOverrides(220);
                        _darkCinema?.ClearSpotlight(260);
                    }
                }
            }
        }

        private async Task PlayBatch(ContentPresentBatchDto batch)
        {
            var runInstanceKey = RunInstanceKey(batch.RunId, batch.RunEpoch);
            var receiptKey = BatchReceiptKey(batch.BatchId, batch.RunEpoch);
            // Rechecks the aborted set because wait batches arrive here directly from OnBatch, not
            // through the queue.
            if (_abortedRunIds.Contains(runInstanceKey))
            {
                _presenting.Remove(receiptKey);
                return;
            }
            var hasBattleGroup = !string.IsNullOrWhiteSpace(batch.BattleId);
            var acquireWorldIsolation = ShouldIsolateBatchWorld(batch);
            // A GUID makes this owner unique per call, so it never collides with the queue-level
            // owner. The release in finally pairs with the acquire.
            var batchIsolationOwner =
                $"content_batch:{batch.RunId}:{batch.BatchId}:{Guid.NewGuid():N}";
            if (acquireWorldIsolation)
            {
                // 家园太阳帧加载/写盘必须排在 S19-23 电影层起播、旁白独白演播和 F9 换图屏障之前。
                SceneManager.Instance?.AcquireNarrativeWorldIsolation(batchIsolationOwner);
            }
            try
            {
                await PlayBatchCoreAsync(batch, runInstanceKey, receiptKey, hasBattleGroup);
            }
            finally
            {
                if (acquireWorldIsolation)
                {
                    SceneManager.Instance?.ReleaseNarrativeWorldIsolation(batchIsolationOwner);
                }
            }
        }

    }
}
