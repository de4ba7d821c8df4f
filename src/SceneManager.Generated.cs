/*
 * Fetches and plays server movie scripts, enters battle behind a transition cover, and applies
 * authority teleports while keeping the scene-commit flags consistent. EnterBattleAsync records
 * the connection generation and order sequence that were active when the battle started.
 * ExecuteTeleportNowAsync reads those two values to decide whether a map entry confirmed during
 * that battle may still commit. Every async method rechecks cancellation, node validity or
 * generation counters after its awaits, because the world can change while a load or transition is
 * running. ExecuteTeleportNowAsync publishes its request in _inFlightTeleport for the duration of
 * the call and withdraws it on exit.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Battle;
using DORSAREN.Net;
using Lordemex.Client.ContentPlay;
using Lordemex.Contracts;
using Lordemex.SharedLogic.MovieScript;
using Godot;
using TeleportEventDto = Lordemex.SharedLogic.Network.Dto.Dialogue.TeleportEventDto;
/// <summary>
/// 场景管理器。
/// </summary>
public partial class SceneManager
{
    /// <summary>
    /// Fetches a movie script by id and starts playback. IsServerMovieScriptLoading is true for the
    /// whole attempt. LastServerMovieScriptError is cleared at the start and set on each failure
    /// path, but it stays empty when the attempt ends early after the fetch because of cancellation
    /// or a freed or detached node.
    /// </summary>
    private async Task LoadServerMovieScriptAsync(string scriptId, CancellationToken ct = default)
    {
        // A cancellation seen before the fetch returns without touching the loading flag or the
        // error text.
        if (ct.IsCancellationRequested) return;

        IsServerMovieScriptLoading = true;
        LastServerMovieScriptError = string.Empty;
        try
        {
            // The call yields the decoded response and a separate transport error string; either
            // can signal failure.
            var (response, httpError) = await DirectorF2NetClient.LoadMovieScriptAsync(scriptId);

            // ── 异步操作完成后立即校验取消 + Godot 对象有效性 ──
            if (ct.IsCancellationRequested
                || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;

            // A null response, Success == false, or a blank document all count as a failed load.
            if (response is null || !response.Success || string.IsNullOrWhiteSpace(response.DocumentJson))
            {
                // Error precedence is a non-blank httpError first, then the server's MessageZh,
                // then the fixed fallback text. For example, an empty httpError with a null
                // response gives the fallback.
                LastServerMovieScriptError = string.IsNullOrWhiteSpace(httpError)
                    ? (response?.MessageZh ?? "加载失败")
                    : httpError;
                return;
            }

            // Model data from the response is ingested before the document is parsed and playback
            // starts. The party and magic assets are converted once and reused by either options
            // branch.
            DirectorF2NetClient.IngestMovieScriptModels(response);
            var doc = MovieScriptDocument.FromJson(response.DocumentJson);
            var parties = ContentPlayer.ConvertPartySnapshots(response.Party);
            var magicAssets = ContentPlayer.ConvertMagicAssets(response.MagicAssets);
            // When FromJson yields null, the options carry only party and magic assets. Playback
            // is still attempted with the raw JSON, so a document that does not parse does not by
            // itself stop the attempt.
            var options = doc == null
                ? new MovieTheaterOptions { PartySnapshots = parties, MagicAssets = magicAssets }
                : MovieTheaterOptions.FromDocument(doc, parties, magicAssets);

            // A false return is recorded as an error. Exceptions from this call, the fetch or the
            // parsing fall through to the catch below.
            if (!DebugPlayMovieScriptJson(response.DocumentJson, options))
            {
                LastServerMovieScriptError = "StartPlaybackJson 返回 false";
            }
        }
        catch (Exception ex)
        {
            // Only the message is kept; the exception is not rethrown.
            LastServerMovieScriptError = ex.Message;
        }
        finally
        {
            // Runs on every path inside the try, including the returns after the fetch, so the
            // loading flag cannot stay set.
            IsServerMovieScriptLoading = false;
        }
    }

    /// <summary>进入战斗 · 期间禁用大世界输入并走转场外壳。</summary>
    public async Task EnterBattleAsync(CancellationToken ct = default)
    {
        // Cancellation is checked only here, before anything changes, and again before the
        // deferred exit in the finally.
        if (ct.IsCancellationRequested) return;
        // 进入战斗前中止正在播放的剧本（已为战斗挂起的除外）。
        if (_movieTheaterHost != null && !_movieTheaterHost.IsSuspendedForBattle)
            _movieTheaterHost.ForceAbortIfActive("enter_battle");
        // The movie abort above runs even when this guard rejects the call. A call made while a
        // battle layer exists or a transition is running does nothing further.
        if (_battleLayer != null || _battleTransitioning) return;
        // Set before the first await, so re-entry during the reveal hits the guard above. The
        // abort-pending and settlement-suppression flags are reset for this entry.
        _battleTransitioning = true;
        _abortPendingEnterBattle = false;
        _suppressNextExitSettlement = false;
        // The result of TryBeginEnterBattle is not checked. Its enterGen is handed back to
        // CompleteEnterBattleReveal so the state machine can pair the two calls.
        _battleStateMachine.TryBeginEnterBattle(out int enterGen);

        // ── 递增生命周期代次：使进行中的异步操作自动失效 ──
        int myGen = ++_battleLifecycleGen;

        // ── 记录进入战斗时的授权代次与顺序号 ──
        _battleEnteredAuthorityConnGen = _activeEncounterApplyConnGen;
        // ExecuteTeleportNowAsync compares these two values with a teleport's generation and
        // order-sequence range to allow a map commit while this battle runs.
        _battleEnteredAuthorityOrderSeq = _activeEncounterApplyOrderSeq;
        // This hook is optional; when it is null nothing runs here.
        _battleEnteredDuringSupersededReconnect?.Invoke();

        // ── 战斗转场：随机挑选 effect，CoverInstant 当帧盖上黑罩 ──
        var effect = BattleTransitionPlayer.PickRandom();
        // The effect is chosen before the layer exists and is reused later for the reveal.
        GameLog.D($"[SceneManager.EnterBattle·IC-PERF-D1] 随机转场 effect={effect}");
        var transitionLayer = new BattleTransitionPlayer();
        transitionLayer.Name = "BattleTransitionPlayer";
        // The transition layer is attached to the tree root, not under this node. It is freed in
        // the finally below whatever the reveal's outcome.
        GetTree().Root.AddChild(transitionLayer);
        transitionLayer.CoverInstant();

        // ── 冻结大世界 ──
        FreezeOverworldForBattle();
        // Both calls are null-conditional, so a missing MusicManager skips the music change
        // without failing the battle entry.
        MusicManager.Instance?.MuteMapBgm();
        MusicManager.Instance?.PlayBattleBgm(isAdvanced: false);

        // A non-null _battleLayer is one of the conditions the entry guard rejects, so this
        // assignment blocks further entries even after the transition flag clears.
        _battleLayer = new BattleLayer();
        _battleLayer.Name = "BattleLayer";
        GetTree().Root.AddChild(_battleLayer); // 加在根上，和地图平级
        try
        {
            // A failure in the UI notification is logged and swallowed, so the reveal and the
            // generation bookkeeping below still run.
            UIManager.Instance?.NotifyBattleEntered();
        }
        catch (Exception ex)
        {
            GameLog.E($"[SceneManager] EnterBattle · NotifyBattleEntered 异常守门 · {ex.GetType().Name} · {ex.Message}");
        }

        // ── 转场播完 → 撤掉转场层 ──
        try
        {
            // Exceptions from the reveal are logged, not propagated, so a broken effect still
            // reaches the cleanup in the finally.
            await transitionLayer.PlayRevealAsync(effect);
        }
        catch (Exception ex)
        {
            GameLog.E($"[SceneManager] EnterBattle · PlayRevealAsync 异常 · {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // The layer may no longer be a valid object after the await, so it is freed only if it
            // still is.
            if (GodotObject.IsInstanceValid(transitionLayer))
                transitionLayer.QueueFree();
            // 仅当前代次才收尾
            if (myGen == _battleLifecycleGen)
            {
                // If _battleLifecycleGen moved past myGen during the reveal, for example from 3 to
                // 4, this call skips the state-machine completion and leaves the transition flag
                // alone.
                _battleStateMachine.CompleteEnterBattleReveal(enterGen);
                _battleTransitioning = false;
                // An abort requested while the transition ran is honored only now, after the
                // transition flag is cleared, and only if not cancelled and still in the tree. The
                // pending flag is reset before ExitBattle so the exit is triggered once.
                if (_abortPendingEnterBattle && !ct.IsCancellationRequested
                    && GodotObject.IsInstanceValid(this) && IsInsideTree())
                {
                    _abortPendingEnterBattle = false;
                    ExitBattle();
                }
            }
        }
    }

    /// <summary>
    /// Applies one authority teleport. It checks the connection generation and order sequence,
    /// switches the scene, then decides whether the map entry commits or is parked for a later
    /// confirmation. It returns true only when the entry is still valid after every check. On
    /// false, the scene-commit flags are cleared or moved into one of the pending-confirmation
    /// states.
    /// </summary>
    private async Task<bool> ExecuteTeleportNowAsync(
        TeleportEventDto dto,
        bool defaultFade,
        long expectedConnGen,
        long orderSeq,
        QueuedTeleportRequest activeRequest = null)
    {
        // This session snapshot is taken before any await. Later IsCurrentSession calls compare
        // against it to detect a session change during the load.
        var teleportEntrySnap = RuntimeDataStore.CaptureSessionSnapshot();
        // A positive expectedConnGen produces a closure that rereads the live session generation
        // on every call. Zero or a negative value produces null, which each later check treats as
        // "no generation constraint".
        Func<bool> shouldApplyAuthority = expectedConnGen > 0L
            ? () => RuntimeDataStore.CaptureSessionSnapshot().ExternalConnectionGen == expectedConnGen
            : null;
        // Stale generations are rejected before a token is created or _inFlightTeleport is
        // touched.
        if (shouldApplyAuthority != null && !shouldApplyAuthority())
        {
            GameLog.D($"[SceneManager] 跳过已换代/断连传送 · expectedGen={expectedConnGen} scene={dto.SceneId}");
            return false;
        }
        // Order-sequence rejection also happens before any state changes, so a skipped teleport
        // leaves no trace except the log.
        if (AuthorityMoveOrder.IsSupersededByAppliedSameGen(expectedConnGen, orderSeq))
        {
            GameLog.D($"[SceneManager] 跳过已被同代次更高顺序号覆盖的过期传送 · expectedGen={expectedConnGen} seq={orderSeq} scene={dto.SceneId}");
            return false;
        }
        // A queued request is reused, so its completion source and EnterMapConfirmed are the ones
        // updated. Otherwise a fresh request is created whose completion continuations run
        // asynchronously.
        var teleportToken = activeRequest ?? new QueuedTeleportRequest(
            dto,
            defaultFade,
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
            expectedConnGen,
            orderSeq);
        // The outer finally clears this field only if it still holds this token, so a newer
        // teleport that replaced it is left in place.
        _inFlightTeleport = teleportToken;

        try
        {
            ContentPlayer.Instance?.CacheTravelPlacement(dto);

            // An explicit ReloadScene of either value cancels the navigation plan; an unset value
            // leaves it running.
            if (dto.ReloadScene.HasValue)
            {
                NavPlanExecutor.Cancel();
            }

            // An unset ReloadScene means reload.
            var reloadScene = dto.ReloadScene.GetValueOrDefault(true);

            // Preserve mode covers an initial world scene still waiting to become ready or to have
            // its teleport confirmed, when this teleport does not reload. In that mode this call
            // may commit the initial scene itself.
            var preserveConfirmedReadyForNoReload = (_pendingInitialWorldSceneReady
                                                     || _initialSceneLoadedAwaitingTeleportConfirm)
                                                    && !reloadScene;

            // Defer mode excludes preserve mode by construction. It applies when an unconfirmed
            // switch is pending for exactly this positive generation and no reload is requested.
            // For example, pending 4 with expected 4 and no reload defers, while expected 0 never
            // defers.
            var shouldDeferSameSceneAuthority = !preserveConfirmedReadyForNoReload
                                                && _pendingUnconfirmedSwitchConnGen > 0
                                                && expectedConnGen > 0
                                                && _pendingUnconfirmedSwitchConnGen == expectedConnGen
                                                && !reloadScene;

            // The switch sets this through a callback; it is false unless the switch reports an
            // applied map entry.
            bool enterMapConfirmed = false;
            // Raised by the confirmed-sequence callback but never lowered. For example, orderSeq 5
            // with confirmed 8 gives 8, confirmed 3 keeps 5, and confirmed 0 is ignored.
            long finalAppliedSeq = orderSeq;
            // The commit and fail delegates are handed over only in preserve mode.
            // deferredSameSceneDrained makes sure this method invokes at most one of them.
            Func<bool> commitDeferredSameSceneDrained = null;
            Action failDeferredSameSceneDrained = null;
            bool deferredSameSceneDrained = false;
            void reserveFinalAppliedSeq(long confirmedOrderSeq)
            {
                if (confirmedOrderSeq > 0L)
                {
                    finalAppliedSeq = System.Math.Max(finalAppliedSeq, confirmedOrderSeq);
                }
            }

            try
            {
                // The switch runs under the lifecycle token and the same authority closure. It
                // reports back through callbacks for the applied flag, the confirmed sequence and,
                // in preserve mode, the drain delegates.
                var loaded = await SwitchSceneToAsync(
                    dto.SceneId,
                    dto.X,
                    dto.Y,
                    dto.InstanceOwnerId,
                    dto.ExactPosition,
                    dto.NavLayer,
                    dto.WorldPose,
                    defaultFade,
                    reloadScene,
                    GetLifecycleToken(),
                    false,
                    shouldApplyAuthority,
                    preserveConfirmedReadyForNoReload || shouldDeferSameSceneAuthority,
                    applied =>
                    {
                        enterMapConfirmed = applied;
                    },
                    orderSeq,
                    null,
                    confirmedOrderSeq => reserveFinalAppliedSeq(confirmedOrderSeq),
                    preserveConfirmedReadyForNoReload
                        ? (commitDrained, failDrained) =>
                        {
                            commitDeferredSameSceneDrained = commitDrained;
                            failDeferredSameSceneDrained = failDrained;
                        }
                        : null,
                    preserveConfirmedReadyForNoReload && dto.ReloadScene.HasValue);
                // The authority is checked again because the generation may have changed while the
                // scene was loading.
                var entryValid = loaded
                                 && (shouldApplyAuthority == null || shouldApplyAuthority());
                // Outside preserve mode readyCommitted starts true and is never consulted.
                var readyCommitted = !preserveConfirmedReadyForNoReload;
                var initialReadyCommitted = false;
                var deferredEntryCommitted = false;
                if (entryValid && preserveConfirmedReadyForNoReload)
                {
                    // Without an enter-map confirmation, readyCommitted stays false and the entry
                    // is invalidated below.
                    if (enterMapConfirmed)
                    {
                        // When the scene is not waiting for a teleport confirmation, success
                        // simply follows the existing _sceneFullyCommitted value.
                        if (!_initialSceneLoadedAwaitingTeleportConfirm)
                        {
                            readyCommitted = _sceneFullyCommitted;
                        }
                        else if (CanCommitSceneReady())
                        {
                            var map_was_ready = false;
                            // map_was_ready records that this call set IsMapReady, so the rollback
                            // resets only what it set. The emitted MapReady signal is not
                            // retracted.
                            if (!IsMapReady)
                            {
                                IsMapReady = true;
                                map_was_ready = true;
                                EmitSignal(SignalName.MapReady);
                            }

                            // A non-positive expected generation falls back to the client's
                            // current connection generation, or 0 when there is no network
                            // autoload.
                            var authorityGen = expectedConnGen <= 0
                                ? NetworkAutoload.Instance?.ClientConnectionGen ?? 0L
                                : expectedConnGen;
                            // The commit requires all of the following: the node is alive, the
                            // session and generation are unchanged, no battle or switch is
                            // running, the scene and owner match the target, and no newer
                            // same-generation authority exists beyond finalAppliedSeq. An
                            // authorityGen of 0 skips only that last ordering part.
                            var entryValidForCommit =
                                GodotObject.IsInstanceValid(this)
                                && IsInsideTree()
                                && (shouldApplyAuthority == null || shouldApplyAuthority())
                                && (!teleportEntrySnap.HasToken
                                    || RuntimeDataStore.IsCurrentSession(teleportEntrySnap))
                                && !IsInBattle
                                && !_battleTransitioning
                                && !_isSwitching
                                && CanCommitSceneReady()
                                && CurrentSceneId == dto.SceneId
                                && CurrentInstanceOwnerId == dto.InstanceOwnerId
                                && (authorityGen <= 0
                                    || (!HasNewerSameGenPendingTeleport(authorityGen, finalAppliedSeq)
                                        && !HasLiveSameGenTeleportAfter(authorityGen, finalAppliedSeq)
                                        && !AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                                            authorityGen,
                                            finalAppliedSeq)));
                            if (entryValidForCommit)
                            {
                                initialReadyCommitted = true;
                                _committedSceneConnGen = authorityGen;
                                _sceneFullyCommitted = true;
                                readyCommitted = true;
                            }
                            else
                            {
                                // On rejection, the commit state is cleared along with the
                                // map-ready flag this call raised.
                                if (map_was_ready)
                                {
                                    IsMapReady = false;
                                }
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0;
                                readyCommitted = false;
                            }
                        }
                    }

                    // Any preserve-mode path that did not commit turns the whole entry into a
                    // failure.
                    if (!readyCommitted)
                    {
                        entryValid = false;
                        loaded = false;
                    }
                }
                else if (shouldDeferSameSceneAuthority)
                {
                    // A non-positive expected generation counts as "no newer authority" without
                    // checking the queues.
                    var noNewerSameGenAuthority = expectedConnGen <= 0
                        || (!HasNewerSameGenPendingTeleport(expectedConnGen, finalAppliedSeq)
                            && !HasLiveSameGenTeleportAfter(expectedConnGen, finalAppliedSeq)
                            && !AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                                expectedConnGen,
                                finalAppliedSeq));
                    if (entryValid
                        && enterMapConfirmed
                        && CanCommitSceneReady()
                        && noNewerSameGenAuthority)
                    {
                        // This only marks the entry. The commit fields are written later, once the
                        // fade path also succeeds.
                        deferredEntryCommitted = true;
                    }
                    else
                    {
                        // A failed deferred entry clears the commit instead of leaving the
                        // previous map marked committed.
                        entryValid = false;
                        loaded = false;
                        _sceneFullyCommitted = false;
                        _committedSceneConnGen = 0;
                    }
                }
                if (entryValid)
                {
                    // fadeApplied stays true when there is no drain delegate. The flag from the
                    // battle case is false until it is computed below.
                    var fadeApplied = true;
                    var allowCurrentBattleEnterMapUntilCommit = false;
                    // The commit delegate exists only in preserve mode. Its return value decides
                    // whether the fade and the entry were applied.
                    if (commitDeferredSameSceneDrained != null)
                    {
                        deferredSameSceneDrained = true;
                        fadeApplied = commitDeferredSameSceneDrained();
                        if (fadeApplied)
                        {
                            if (initialReadyCommitted)
                            {
                                _initialSceneLoadedAwaitingTeleportConfirm = false;
                            }
                            // finalAppliedSeq, which may exceed orderSeq, is recorded so older
                            // same-generation orders count as superseded.
                            AuthorityMoveOrder.RecordApplied(expectedConnGen, finalAppliedSeq);
                        }
                        else
                        {
                            loaded = false;
                            entryValid = false;
                            // When the fade fails, the code decides whether the map may stay
                            // committed because a queued same-target no-reload teleport will enter
                            // it again.
                            var fade_check_gen = expectedConnGen <= 0
                                ? NetworkAutoload.Instance?.ClientConnectionGen ?? 0L
                                : expectedConnGen;
                            var fade_target_still_current = GodotObject.IsInstanceValid(this)
                                && IsInsideTree()
                                && (shouldApplyAuthority == null || shouldApplyAuthority())
                                && (!teleportEntrySnap.HasToken
                                    || RuntimeDataStore.IsCurrentSession(teleportEntrySnap))
                                && !_isSwitching
                                && CurrentSceneId == dto.SceneId
                                && CurrentInstanceOwnerId == dto.InstanceOwnerId;
                            var fade_map_still_committed =
                                fade_target_still_current
                                && _sceneFullyCommitted
                                && !IsInBattle
                                && !_battleTransitioning
                                && fade_check_gen > 0
                                && HasQueuedSameTargetNoReloadTeleport(
                                    fade_check_gen,
                                    finalAppliedSeq,
                                    dto.SceneId,
                                    dto.InstanceOwnerId)
                                && !HasNewerSameGenReloadTeleport(
                                    fade_check_gen,
                                    finalAppliedSeq);
                            // Initial-scene cases return to the waiting state so the queued
                            // teleport can confirm them. Other cases keep the map committed under
                            // the checked generation.
                            if (fade_map_still_committed)
                            {
                                if (preserveConfirmedReadyForNoReload
                                    || initialReadyCommitted)
                                {
                                    _sceneFullyCommitted = false;
                                    _committedSceneConnGen = 0;
                                    _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    _pendingInitialWorldSceneReady = true;
                                }
                                else
                                {
                                    _committedSceneConnGen = fade_check_gen;
                                    _sceneFullyCommitted = true;
                                }
                            }
                            else
                            {
                                // With no queued follow-up the commit is dropped. If the target is
                                // still current, the state is parked for the next confirmation.
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0;
                                if (fade_target_still_current
                                    && fade_check_gen > 0)
                                {
                                    if (preserveConfirmedReadyForNoReload
                                        || initialReadyCommitted)
                                    {
                                        _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    }
                                    else
                                    {
                                        _pendingUnconfirmedSwitchConnGen = fade_check_gen;
                                        _pendingUnconfirmedSwitchSceneId = CurrentSceneId;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only an explicit ReloadScene closes the open windows; an unset value
                        // leaves them open.
                        if (dto.ReloadScene.HasValue)
                        {
                            WindowManager.Instance?.CloseAllWindows();
                        }
                        var fade_check_gen = expectedConnGen <= 0
                            ? NetworkAutoload.Instance?.ClientConnectionGen ?? 0L
                            : expectedConnGen;
                        var fade_target_still_current = GodotObject.IsInstanceValid(this)
                            && IsInsideTree()
                            && (shouldApplyAuthority == null || shouldApplyAuthority())
                            && (!teleportEntrySnap.HasToken
                                || RuntimeDataStore.IsCurrentSession(teleportEntrySnap))
                            && !_isSwitching
                            && CurrentSceneId == dto.SceneId
                            && CurrentInstanceOwnerId == dto.InstanceOwnerId;
                        // Any of three signals counts as newer: a pending teleport, a live
                        // teleport after finalAppliedSeq, or an applied superseding order.
                        var fade_has_newer_pending = fade_check_gen > 0
                            && (HasNewerSameGenPendingTeleport(fade_check_gen, finalAppliedSeq)
                                || HasLiveSameGenTeleportAfter(fade_check_gen, finalAppliedSeq)
                                || AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                                    fade_check_gen,
                                    finalAppliedSeq));
                        // A map may commit during a battle only when that battle was entered under
                        // this generation, at a recorded sequence within [orderSeq,
                        // finalAppliedSeq]. For example, with orderSeq 5 and finalAppliedSeq 8, a
                        // battle entered at 6 qualifies and one entered at 4 does not.
                        allowCurrentBattleEnterMapUntilCommit =
                            (IsInBattle || _battleTransitioning)
                            && fade_target_still_current
                            && !fade_has_newer_pending
                            && fade_check_gen > 0
                            && _battleEnteredAuthorityConnGen == fade_check_gen
                            && _battleEnteredAuthorityOrderSeq > 0
                            && _battleEnteredAuthorityOrderSeq >= orderSeq
                            && _battleEnteredAuthorityOrderSeq <= finalAppliedSeq;
                        // The entry commits in the normal case (target current, no battle, nothing
                        // newer) or through the battle allowance.
                        if ((fade_target_still_current
                             && !IsInBattle
                             && !_battleTransitioning
                             && !fade_has_newer_pending)
                            || allowCurrentBattleEnterMapUntilCommit)
                        {
                            if (initialReadyCommitted)
                            {
                                _initialSceneLoadedAwaitingTeleportConfirm = false;
                            }
                            // A deferred entry becomes committed here and its pending unconfirmed
                            // switch is cleared.
                            if (deferredEntryCommitted)
                            {
                                _committedSceneConnGen = fade_check_gen;
                                _pendingUnconfirmedSwitchConnGen = 0;
                                _pendingUnconfirmedSwitchSceneId = 0;
                                _sceneFullyCommitted = true;
                            }
                            if (allowCurrentBattleEnterMapUntilCommit)
                            {
                                _committedSceneConnGen = fade_check_gen;
                                _sceneFullyCommitted = true;
                            }
                            // The applied order is recorded only on a successful commit.
                            AuthorityMoveOrder.RecordApplied(expectedConnGen, finalAppliedSeq);
                        }
                        else
                        {
                            // From here on the entry is a failure, and the commit fields are set
                            // by which follow-up exists.
                            fadeApplied = false;
                            loaded = false;
                            entryValid = false;
                            // This asks whether a newer authority is a queued no-reload teleport
                            // to the same scene and owner, with no newer reload after it.
                            var fade_requeued_same_target =
                                fade_target_still_current
                                && !IsInBattle
                                && !_battleTransitioning
                                && fade_has_newer_pending
                                && fade_check_gen > 0
                                && HasQueuedSameTargetNoReloadTeleport(
                                    fade_check_gen,
                                    finalAppliedSeq,
                                    dto.SceneId,
                                    dto.InstanceOwnerId)
                                && !HasNewerSameGenReloadTeleport(
                                    fade_check_gen,
                                    finalAppliedSeq);
                            // Initial-scene cases go back to waiting. Deferred cases re-pend the
                            // switch for this scene. Any other case keeps the commit, since the
                            // same-target teleport will follow.
                            if (fade_requeued_same_target)
                            {
                                if (preserveConfirmedReadyForNoReload
                                    || initialReadyCommitted)
                                {
                                    _sceneFullyCommitted = false;
                                    _committedSceneConnGen = 0;
                                    _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    _pendingInitialWorldSceneReady = true;
                                }
                                else if (shouldDeferSameSceneAuthority || deferredEntryCommitted)
                                {
                                    _sceneFullyCommitted = false;
                                    _committedSceneConnGen = 0;
                                    _pendingUnconfirmedSwitchConnGen = fade_check_gen;
                                    _pendingUnconfirmedSwitchSceneId = dto.SceneId;
                                }
                                else
                                {
                                    _committedSceneConnGen = fade_check_gen;
                                    _sceneFullyCommitted = true;
                                }
                            }
                            else
                            {
                                // With no same-target follow-up the commit is dropped. A
                                // still-current target is parked like in the fade-failure path
                                // above.
                                _sceneFullyCommitted = false;
                                _committedSceneConnGen = 0;
                                if (fade_target_still_current
                                    && fade_check_gen > 0)
                                {
                                    if (preserveConfirmedReadyForNoReload
                                        || initialReadyCommitted)
                                    {
                                        _initialSceneLoadedAwaitingTeleportConfirm = true;
                                    }
                                    else
                                    {
                                        // This branch parks the switch under CurrentSceneId, while
                                        // the requeued branch uses dto.SceneId.
                                        _pendingUnconfirmedSwitchConnGen = fade_check_gen;
                                        _pendingUnconfirmedSwitchSceneId = CurrentSceneId;
                                    }
                                }
                            }
                        }
                    }
                    // The token reports confirmation only for a valid entry that was confirmed by
                    // the switch or allowed by the battle rule.
                    teleportToken.EnterMapConfirmed = entryValid
                                                      && (enterMapConfirmed || allowCurrentBattleEnterMapUntilCommit);
                    // The pending initial-ready flag clears once a preserve-mode entry fully
                    // succeeds. The world-ready retry is skipped while a battle is active or
                    // entering.
                    if (entryValid && fadeApplied
                                   && preserveConfirmedReadyForNoReload
                                   && (enterMapConfirmed || allowCurrentBattleEnterMapUntilCommit))
                    {
                        _pendingInitialWorldSceneReady = false;
                        if (!IsInBattle && !_battleTransitioning)
                        {
                            ContentPlayer.Instance?.RetryWorldSceneReady();
                        }
                    }
                }
                else
                {
                    // On failure the drain is resolved through the fail delegate, and the drained
                    // flag is set first so the finally does not repeat it.
                    teleportToken.EnterMapConfirmed = false;
                    deferredSameSceneDrained = true;
                    failDeferredSameSceneDrained?.Invoke();
                    if (preserveConfirmedReadyForNoReload
                        && _initialSceneLoadedAwaitingTeleportConfirm)
                    {
                        // This uses the live client generation, not expectedConnGen, to look for
                        // newer authority.
                        var authorityGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
                        var hasNewerSameGenAuthority = authorityGen > 0
                            && (HasNewerSameGenPendingTeleport(authorityGen, finalAppliedSeq)
                                || HasQueuedSameTargetNoReloadTeleport(
                                    authorityGen,
                                    finalAppliedSeq,
                                    CurrentSceneId,
                                    CurrentInstanceOwnerId)
                                || AuthorityMoveOrder.IsSupersededByAppliedSameGen(
                                    authorityGen,
                                    finalAppliedSeq));
                        // During a battle or battle transition, an otherwise still-valid initial
                        // scene keeps waiting instead of being abandoned.
                        var stillWaitingForInitial = (IsInBattle || _battleTransitioning)
                                                     && GodotObject.IsInstanceValid(this)
                                                     && IsInsideTree()
                                                     && (shouldApplyAuthority == null || shouldApplyAuthority())
                                                     && (!teleportEntrySnap.HasToken
                                                         || RuntimeDataStore.IsCurrentSession(teleportEntrySnap))
                                                     && (expectedConnGen <= 0 || authorityGen == expectedConnGen)
                                                     && !hasNewerSameGenAuthority;
                        if (stillWaitingForInitial)
                        {
                            _sceneFullyCommitted = false;
                            _committedSceneConnGen = 0;
                            _initialSceneLoadedAwaitingTeleportConfirm = true;
                            _pendingInitialWorldSceneReady = true;
                        }
                        else if (!hasNewerSameGenAuthority)
                        {
                            // With no newer authority to take over, the initial wait is dropped. A
                            // forced reconnect then resynchronises the session. When newer
                            // authority does exist, neither branch runs and the state is left for
                            // that teleport.
                            _initialSceneLoadedAwaitingTeleportConfirm = false;
                            _pendingInitialWorldSceneReady = false;
                            _sceneFullyCommitted = false;
                            _committedSceneConnGen = 0;
                            var net = DORSAREN.Autoload.NetworkAutoload.Instance;
                            // The reconnect happens only on an open connection whose generation
                            // still matches the expected one, or any generation when none was
                            // expected.
                            if (net != null && net.IsOpen
                                && (expectedConnGen <= 0 || net.ClientConnectionGen == expectedConnGen))
                            {
                                net.ForceReconnectDesyncedSession(
                                    net.ClientConnectionGen,
                                    "init_superseded_enter_map_unconfirmed");
                            }
                        }
                    }
                }
                // The log shows both the requested and the final applied sequence, so a raised
                // finalAppliedSeq is visible.
                GameLog.I($"[SceneManager] approved teleport scene={dto.SceneId} owner={dto.InstanceOwnerId} reload={dto.ReloadScene} gen={expectedConnGen} seq={orderSeq} finalSeq={finalAppliedSeq} loaded={loaded} validAfterLoad={entryValid} enterMapConfirmed={enterMapConfirmed}");
                return entryValid;
            }
            finally
            {
                // If neither drain delegate has been invoked on the way out, including when an
                // exception escapes, the fail delegate runs here.
                if (!deferredSameSceneDrained)
                {
                    deferredSameSceneDrained = true;
                    failDeferredSameSceneDrained?.Invoke();
                }
            }
        }
        finally
        {
            // This identity check keeps a teleport that started later and replaced the field from
            // being cleared.
            if (_inFlightTeleport == teleportToken)
            {
                _inFlightTeleport = null;
            }
        }
    }
}
