/*
 * Switches the world to another map behind a fade. It pins the session snapshot and the online
 * connection generation at entry and re-checks them through one local closure after every await.
 * It fetches the target manifest, which may start a preflight encounter, tears down and reloads
 * the map layers, places the party and reports map entry to the server. Only after that does it
 * reveal the scene, emit SceneChanged and MapReady, and apply any deferred encounter. If the entry
 * report is superseded, queued same-target no-reload teleports are drained during the switch.
 * Their waiters are either confirmed by TryCommitDrainedTeleports after the reveal or failed by
 * ReleaseDrainedTeleports. Fields such as _sceneFullyCommitted, _committedSceneConnGen and the
 * _pendingUnconfirmed/_pendingOffline markers record how far the commit got, and the finally block
 * schedules RunDrainPendingTeleports from them.
 */
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.Network;
using Godot;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public partial class SceneManager : Node
{
    /// <summary>
    /// Returns true once the scene has been committed and its encounter, if any, has been applied
    /// or dropped while the node and session are still valid; every other exit returns false.
    /// </summary>
    private async Task<bool> SwitchSceneAsync(int toSceneId, CancellationToken ct)
    {
        // Refuses to run while another switch is active, before scene objects exist, when both the
        // parser and the leader are null, or on an already cancelled token.
        if (_isSwitching || !IsSceneObjectsInitialized ||
            (_mapParser == null && _partyLeader == null) || ct.IsCancellationRequested)
        {
            return false;
        }

        // When the entry snapshot holds a token, the switch stops counting as valid as soon as a
        // different session becomes current.
        var entrySnap = RuntimeDataStore.CaptureSessionSnapshot();
        // An online switch pins the connection generation seen at entry; a generation of 0 there
        // makes every later SwitchStillValid call return false.
        var onlineSwitch = !IsOfflineFallbackAllowed();
        var switchConnGen = onlineSwitch
            ? NetworkAutoload.Instance?.ClientConnectionGen ?? 0L
            : 0L;
        // This single closure is re-run after each await and handed to the manifest and report
        // helpers, so all of them abort on the same rule.
        bool SwitchStillValid()
        {
            if (ct.IsCancellationRequested || (entrySnap.HasToken && !RuntimeDataStore.IsCurrentSession(entrySnap))) return false;
            if (onlineSwitch)
            {
                if (switchConnGen <= 0) return false;
                var g = NetworkAutoload.Instance;
                return g is { IsOpen: true } && g.ClientConnectionGen == switchConnGen;
            }

            return true;
        }

        if (!SwitchStillValid()) return false;

        // Any active movie theater is aborted before the new map is touched.
        _movieTheaterHost?.ForceAbortIfActive("switch_scene");

        var mapPath = AssetPaths.ClientAsset($"maps/{toSceneId}.map");
        // This return comes before _isSwitching is set and before the try, so no finally cleanup
        // runs and CurrentSceneId stays unchanged.
        if (!AssetPaths.MapExists(mapPath))
        {
            GameLog.E($"[SceneManager] SwitchScene({toSceneId}) 失败 · .map 文件不存在 · 沿 fallback 不切场景 · 当前继续停留 {CurrentSceneId}");
            return false;
        }

        // Set outside the try; every exit from here on passes through finally, which is the only
        // place that clears it.
        _isSwitching = true;

        // 快取换图起点的权威位移序列号。
        var activeWm = AuthorityMoveOrder.PeekCurrentSeq();
        // Starts at the entry sequence and advances to the last sequence of each confirmed drained
        // batch; all later conflict checks compare against it.
        var activeWmForScene = activeWm;
        bool hasDeferredSwitchEncounter = false;
        var switchStartMs = Time.GetTicksMsec();

        // Confirmed batches wait here until the reveal; finally releases whatever is still in the
        // list, and a successful commit empties it first.
        var deferredDrainedTeleports =
            new List<(long ConnGen, long Seq, List<QueuedTeleportRequest> Teleports, bool CloseWindows)>();
        // Becomes true once the encounter has been applied or its loss has already triggered a
        // resync reconnect, so that finally does not force a second one.
        var switchEncounterDelivered = false;
        var switchHadPreflightEncounter = false;
        MapMoveReportResponseDto? deferredEnterEncounter = null;

        try
        {
            // Fades to fully opaque first, so the unload and load below happen behind the curtain.
            await Fade(0f, 1f);
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                !IsInsideTree() || !SwitchStillValid()) return false;

            ResolveDeterministicSpawnTarget(toSceneId, 0L, 0, out var dataTileX, out var dataTileY,
                out var deterministicSpawnPixel);
            // The deterministic spawn pixel is used when there is one; otherwise the data tile is
            // scaled, so tile (3,5) becomes (3×OCC_TRACE_CELL, 5×OCC_TRACE_CELL).
            var targetSpawnPixelX = deterministicSpawnPixel.HasValue
                ? (int)deterministicSpawnPixel.Value.X
                : dataTileX * OCC_TRACE_CELL;
            var targetSpawnPixelY = deterministicSpawnPixel.HasValue
                ? (int)deterministicSpawnPixel.Value.Y
                : dataTileY * OCC_TRACE_CELL;
            // Checks the target manifest before anything is unloaded; it returns whether the load
            // may go ahead and whether the server already started an encounter during this
            // preflight.
            var (loadAuthorityValid, encounterStarted) = await EnsureTargetMapManifestBeforeLoadAsync(
                toSceneId, targetSpawnPixelX, targetSpawnPixelY, 0, 0L, ct,
                SwitchStillValid, onlineSwitch, switchConnGen, entrySnap);
            if (!loadAuthorityValid ||
                ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                !IsInsideTree() || !SwitchStillValid())
            {
                // If the server started an encounter but the switch is abandoned, client and
                // server disagree, so a resync reconnect is forced on the same still-open
                // connection and the encounter is marked as handled.
                if (encounterStarted && switchConnGen > 0)
                {
                    var resyncSwitchNc = NetworkAutoload.Instance;
                    if (resyncSwitchNc is { IsOpen: true } && resyncSwitchNc.ClientConnectionGen == switchConnGen &&
                        (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap)))
                    {
                        _sceneFullyCommitted = false;
                        _committedSceneConnGen = 0L;
                        switchEncounterDelivered = true;
                        resyncSwitchNc.ForceReconnectDesyncedSession(switchConnGen, "scene_desync_resync");
                    }
                }
                return false;
            }

            // From this point the old map is replaced; the switch is marked unconfirmed for this
            // online generation and scene, and the commit flags are cleared until the commit step
            // sets them again.
            _sceneLoadEpoch++;
            _initialSceneLoadedAwaitingTeleportConfirm = false;
            _pendingUnconfirmedSwitchConnGen = onlineSwitch ? switchConnGen : 0L;
            // 为本次换图设置待确认守卫
            _pendingUnconfirmedSwitchSceneId = onlineSwitch ? toSceneId : 0;
            _pendingOfflineSwitchSceneId = 0;
            _pendingOfflineSwitchInstanceOwnerId = 0L;
            _sceneFullyCommitted = false;
            _committedSceneConnGen = 0L;
            _isSpawnPositionApplied = false;
            // All three layers unload before the parser loads the new map; the mask reloads only
            // after the leader is placed, and the environment effects only after map entry is
            // confirmed.
            _mapParser?.UnloadMap();
            _mapMask?.UnloadMap();
            _mapEnvironmentFx?.UnloadMap();
            _mapParser?.LoadMap(mapPath);
            _sceneTransitionGeneration++;
            CurrentSceneId = toSceneId;
            CurrentNavLayer = 0;
            CurrentInstanceOwnerId = 0L;

            // The same navigation grid is pushed to both the leader and PartyManager whenever the
            // parser built one.
            if (_mapParser?.AstarGrid != null)
            {
                _partyLeader?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
                PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
            }

            // The spawn is set before the camera snap and the initial block load, because both
            // read the leader's position.
            SetSpawnPosition(toSceneId);
            EnsurePartyAndHooksInitialized();

            _teleportTrigger?.RefreshForScene(toSceneId);

            if (_camera != null && _mapParser != null)
            {
                _camera.SetMapSize(_mapParser.MapSize);
                if (_partyLeader != null)
                {
                    _camera.SnapTo(_partyLeader.GlobalPosition);
                }
            }

            if (_mapParser != null && _partyLeader != null)
            {
                _mapParser.LoadInitialBlocks(_partyLeader.GlobalPosition);
            }

            if (_mapMask != null)
            {
                _mapMask.SetYSortLayer(_ySort, _mapParser);
                _mapMask.LoadMap(mapPath);
            }

            // Scene entities are bound here only when no preflight encounter was started.
            if (!encounterStarted)
            {
                BindSceneEntities(toSceneId);
            }

            // Uses the leader's actual position after SetSpawnPosition, falling back to the target
            // pixel when there is no leader; TryConsumePreflightEncounter reports through
            // preflightSpawnUnchanged whether this differs from the preflight spawn.
            var finalPreflightSpawnPixelX = _partyLeader != null ? (int)_partyLeader.GlobalPosition.X : targetSpawnPixelX;
            var finalPreflightSpawnPixelY = _partyLeader != null ? (int)_partyLeader.GlobalPosition.Y : targetSpawnPixelY;
            var hasPreflightEncounter = TryConsumePreflightEncounter(
                encounterStarted, toSceneId,
                CurrentInstanceOwnerId, CurrentNavLayer,
                finalPreflightSpawnPixelX, finalPreflightSpawnPixelY,
                switchConnGen,
                out var preflightEncounterResp, out var preflightSpawnUnchanged);
            if (hasPreflightEncounter)
            {
                switchHadPreflightEncounter = true;
            }

            // True only when a preflight encounter exists and the spawn moved; it later sets
            // _resumeWorldAfterBattle.
            var finalSpawnRepairChangedCarrier =
                hasPreflightEncounter && !preflightSpawnUnchanged;
            var switchReportSuperseded = false;

            // Called on abort paths. If an undelivered encounter exists, no battle is running and
            // the online connection and session still match, it forces a resync reconnect and
            // returns true. Online with a changed connection, it only clears the pending
            // preflight; in every other case it returns false.
            bool DeliverDeferredEncounterOnSceneReady()
            {
                var hasPreflight = hasPreflightEncounter &&
                                   preflightEncounterResp != null &&
                                   (switchConnGen <= 0 || _pendingPreflightEncounterConnGen == switchConnGen);
                if (switchEncounterDelivered || (!hasPreflightEncounter && deferredEnterEncounter == null && !hasPreflight))
                {
                    return false;
                }

                if (IsInBattle)
                {
                    return false;
                }

                if (onlineSwitch && switchConnGen > 0)
                {
                    var abortResyncSwitchConn = NetworkAutoload.Instance;
                    if (abortResyncSwitchConn is { IsOpen: true } &&
                        abortResyncSwitchConn.ClientConnectionGen == switchConnGen &&
                        (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap)))
                    {
                        _pendingUnconfirmedSwitchConnGen = 0L;
                        _pendingUnconfirmedSwitchSceneId = 0;
                        _sceneFullyCommitted = false;
                        _committedSceneConnGen = 0L;
                        abortResyncSwitchConn.ForceReconnectDesyncedSession(
                            switchConnGen,
                            "switch_abort_preflight_encounter_resync");
                        ClearPendingPreflightEncounter();
                        return true;
                    }

                    ClearPendingPreflightEncounter();
                }

                return false;
            }

            Task<bool> reportTask;
            // The entry report runs only without a preflight encounter, and a preflight switch
            // counts as reported. The callbacks record supersession and capture the server's
            // encounter instead of applying it on the spot.
            if (!hasPreflightEncounter)
            {
                reportTask = ReportEnterMapForMingleiAsync(
                    false,
                    ct,
                    SwitchStillValid,
                    activeWm,
                    onlineSwitch,
                    superseded => switchReportSuperseded = superseded,
                    null,
                    null,
                    resp => deferredEnterEncounter = resp);
            }
            else
            {
                reportTask = Task.FromResult(true);
            }
            var reportOk = await reportTask;
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                !IsInsideTree() || !SwitchStillValid())
            {
                // Every abort after this point calls this closure first, so a captured encounter
                // is not lost without a resync.
                DeliverDeferredEncounterOnSceneReady();
                return false;
            }

            activeWmForScene = activeWm;

            // 进图上报被更新的同代次权威位移超越时，先排空同目标免重载传送再揭幕。
            if (!reportOk && switchReportSuperseded)
            {
                // Uses the live connection generation rather than switchConnGen, and purges stale
                // queued teleports before looking for same-target ones.
                var drainConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
                PurgeStalePendingTeleports(drainConnGen, activeWm);
                // Each pass dequeues one batch. A confirmed batch moves activeWmForScene to its
                // last sequence, so the next batch must be newer, and reportOk reflects the most
                // recent pass.
                while (!ct.IsCancellationRequested && GodotObject.IsInstanceValid(this) &&
                       IsInsideTree() && SwitchStillValid() &&
                       HasQueuedSameTargetNoReloadTeleport(drainConnGen, activeWmForScene, toSceneId, CurrentInstanceOwnerId))
                {
                    var (drainOk, drained, drainedSeq, drainedBatch, drainedCloseWindows) =
                        await TryDrainSameTargetNoReloadTeleportsDuringSwitchAsync(
                            drainConnGen,
                            activeWmForScene,
                            toSceneId,
                            CurrentInstanceOwnerId,
                            ct,
                            SwitchStillValid,
                            resp => deferredEnterEncounter = resp);
                    // drainOk is false only when the switch itself is no longer valid; the check
                    // after the loop then returns false.
                    if (!drainOk)
                    {
                        break;
                    }
                    if (drained)
                    {
                        reportOk = true;
                        activeWmForScene = drainedSeq;
                        if (drainedBatch != null)
                        {
                            deferredDrainedTeleports.Add((drainConnGen, drainedSeq,
                                drainedBatch, drainedCloseWindows));
                        }
                    }
                    else
                    {
                        // The unconfirmed batch's waiters were already released; the loop goes on
                        // only if further matching teleports are still queued.
                        reportOk = false;
                        if (!HasQueuedSameTargetNoReloadTeleport(drainConnGen, activeWmForScene, toSceneId, CurrentInstanceOwnerId))
                        {
                            break;
                        }
                    }
                }

                if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                    !IsInsideTree() || !SwitchStillValid())
                {
                    DeliverDeferredEncounterOnSceneReady();
                    return false;
                }
            }

            // An online switch without a confirmed entry is never committed. When a newer
            // same-generation teleport is pending or already applied, the unconfirmed markers are
            // left for that drain to take over. Otherwise a still-open switch connection is
            // reconnected. An offline switch goes on to commit even when the report failed.
            if (onlineSwitch && !reportOk)
            {
                var liveConnGen = NetworkAutoload.Instance?.ClientConnectionGen ?? 0L;
                var takenOver = liveConnGen > 0 &&
                                (HasNewerSameGenPendingTeleport(liveConnGen, activeWmForScene) ||
                                 AuthorityMoveOrder.IsSupersededByAppliedSameGen(liveConnGen, activeWmForScene));
                GameLog.W($"[SceneManager] 在线 SwitchScene 进图未获确认 · map={toSceneId} superseded={switchReportSuperseded} takenOver={takenOver} hasDeferredEnc={deferredEnterEncounter != null}，拒绝提交就绪态");
                if (DeliverDeferredEncounterOnSceneReady())
                {
                    return false;
                }
                if (takenOver)
                {
                    _pendingUnconfirmedSwitchConnGen = switchConnGen > 0 ? switchConnGen : liveConnGen;
                    _pendingUnconfirmedSwitchSceneId = toSceneId;
                }
                else if (switchConnGen > 0)
                {
                    var unconfirmedSwitchConn = NetworkAutoload.Instance;
                    if (unconfirmedSwitchConn is { IsOpen: true } &&
                        unconfirmedSwitchConn.ClientConnectionGen == switchConnGen)
                    {
                        _pendingUnconfirmedSwitchConnGen = 0L;
                        _pendingUnconfirmedSwitchSceneId = 0;
                        unconfirmedSwitchConn.ForceReconnectDesyncedSession(
                            switchConnGen,
                            "switch_enter_map_unconfirmed");
                    }
                }
                return false;
            }

            // Environment effects, platform binding, NPCs and music load only after map entry is
            // confirmed or the switch is offline.
            _mapEnvironmentFx?.LoadMap(toSceneId);
            _platformSession?.BindScene(toSceneId);
            NpcManager.Instance?.SpawnForScene(toSceneId, _ySort, _shadowLayer);
            if (IsNarrativeWorldIsolated)
                SyncNarrativeWorldIsolation(true);
            MusicManager.Instance?.AutoplayMapBgm(toSceneId);
            await WaitVisibleAreaAsync();
            // The visible area is waited for before the fade-in, and validity is checked after
            // each of the two awaits; CanCommitSceneReady also gates the commit.
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                !IsInsideTree() || !SwitchStillValid())
            {
                DeliverDeferredEncounterOnSceneReady();
                return false;
            }
            await Fade(1f, 0f);
            if (ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) ||
                !IsInsideTree() || !SwitchStillValid() || !CanCommitSceneReady())
            {
                DeliverDeferredEncounterOnSceneReady();
                return false;
            }
            // && binds tighter than ||, so this is (preflight flag and response) or a deferred
            // encounter.
            hasDeferredSwitchEncounter = hasPreflightEncounter && preflightEncounterResp != null ||
                                         deferredEnterEncounter != null;
            // A newer authority move for this pending commit blocks it. With an encounter, the
            // resync path is taken instead of starting a battle. Without one, if a newer reload
            // teleport supersedes the switch, the unconfirmed markers are left for the drain and
            // nothing is committed.
            var deferredEncounterAtomicConflict = onlineSwitch &&
                                                   HasConcurrentNewerAuthorityMoveForPendingCommit(
                                                       switchConnGen,
                                                       activeWmForScene,
                                                       toSceneId,
                                                       CurrentInstanceOwnerId);
            if (deferredEncounterAtomicConflict && hasDeferredSwitchEncounter && !IsInBattle)
            {
                GameLog.W($"[SceneManager] SwitchScene 揭幕遇敌与更新同代次权威传送并发 · map={toSceneId} gen={switchConnGen} activeWm={activeWmForScene}，改走权威重连对位防遇战卡死传送队列");
                DeliverDeferredEncounterOnSceneReady();
                return false;
            }
            if (deferredEncounterAtomicConflict && !hasDeferredSwitchEncounter &&
                (HasNewerSameGenReloadTeleport(switchConnGen, activeWmForScene) ||
                    AuthorityMoveOrder.IsSupersededByAppliedSameGen(switchConnGen, activeWmForScene)))
            {
                GameLog.W($"[SceneManager] SwitchScene 揭幕完成前已被更新重载权威传送超越 · map={toSceneId} gen={switchConnGen} activeWm={activeWmForScene}，让渡排空接手不提交旧图就绪态");
                _pendingUnconfirmedSwitchConnGen = switchConnGen;
                _pendingUnconfirmedSwitchSceneId = toSceneId;
                return false;
            }
            // Records switchConnGen, or the live generation when that is 0, as the committed
            // generation for online switches, and 0 offline.
            _committedSceneConnGen = onlineSwitch
                ? (switchConnGen > 0 ? switchConnGen : (NetworkAutoload.Instance?.ClientConnectionGen ?? 0L))
                : 0L;
            // Set before EmitSignal, which runs handlers synchronously, so SceneChanged handlers
            // already see the scene as committed.
            _sceneFullyCommitted = true;
            _emittedSceneChangedGeneration = _sceneTransitionGeneration;
            EmitSignal(SignalName.SceneChanged, toSceneId);

            // Drained batches are confirmed only after SceneChanged has fired. On failure the
            // commit is undone, and a still-current online or offline switch to the same scene and
            // owner is left marked pending for a retry; otherwise every marker is cleared.
            if (!TryCommitDrainedTeleports(deferredDrainedTeleports, false, onlineSwitch, switchConnGen, entrySnap, activeWmForScene, toSceneId, 0L))
            {
                if (DeliverDeferredEncounterOnSceneReady())
                {
                    return false;
                }
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                var committedSwitchConn = NetworkAutoload.Instance;
                if (GodotObject.IsInstanceValid(this) && IsInsideTree() && onlineSwitch && switchConnGen > 0 &&
                    CurrentSceneId == toSceneId && CurrentInstanceOwnerId == 0 &&
                    committedSwitchConn is { IsOpen: true } &&
                    committedSwitchConn.ClientConnectionGen == switchConnGen &&
                    (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap)))
                {
                    _pendingUnconfirmedSwitchConnGen = switchConnGen;
                    _pendingUnconfirmedSwitchSceneId = toSceneId;
                    _pendingOfflineSwitchSceneId = 0;
                    _pendingOfflineSwitchInstanceOwnerId = 0L;
                }
                else if (!onlineSwitch && GodotObject.IsInstanceValid(this) && IsInsideTree() &&
                    IsOfflineFallbackAllowed() &&
                    CurrentSceneId == toSceneId && CurrentInstanceOwnerId == 0)
                {
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                    _pendingOfflineSwitchSceneId = toSceneId;
                    _pendingOfflineSwitchInstanceOwnerId = 0L;
                }
                else
                {
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                    _pendingOfflineSwitchSceneId = 0;
                    _pendingOfflineSwitchInstanceOwnerId = 0L;
                }
                return false;
            }

            // A full commit clears every pending switch marker.
            _pendingUnconfirmedSwitchConnGen = 0L;
            _pendingUnconfirmedSwitchSceneId = 0;
            _pendingOfflineSwitchSceneId = 0;
            _pendingOfflineSwitchInstanceOwnerId = 0L;

            // MapReady fires only the first time a map becomes ready.
            if (!IsMapReady)
            {
                IsMapReady = true;
                EmitSignal(SignalName.MapReady);
            }

            // Online switches reach here only with reportOk true, so the superseded branch, which
            // defers the world-ready retry, applies only offline.
            if (reportOk)
            {
                _pendingInitialWorldSceneReady = false;
                ContentPlayer.Instance?.RetryWorldSceneReady();
            }
            else if (switchReportSuperseded)
            {
                _pendingInitialWorldSceneReady = true;
            }

            NavPlanExecutor.OnSceneReady(toSceneId);

            // The encounter is tagged with the newest known sequence; for example, activeWm 40
            // with a same-generation in-flight teleport at 42 gives 42.
            var switchEncounterSeq = Math.Max(
                activeWmForScene,
                _inFlightTeleport != null && _inFlightTeleport.ConnectionGen == switchConnGen
                    ? _inFlightTeleport.AuthorityOrderSeq
                    : 0L);
            if (hasPreflightEncounter && preflightEncounterResp != null ||
                deferredEnterEncounter != null)
            {
                // If the node or session is gone, or a battle is running or starting, the
                // encounter is dropped and marked delivered; the return is true only when it was
                // dropped because of the battle state.
                var switchContextValid = GodotObject.IsInstanceValid(this) && IsInsideTree();
                var switchSessionValid = !onlineSwitch ||
                                         (switchConnGen > 0 &&
                                          NetworkAutoload.Instance is { IsOpen: true } readySwitchConn &&
                                          readySwitchConn.ClientConnectionGen == switchConnGen &&
                                          (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap)));
                if (!switchContextValid || !switchSessionValid || IsInBattle || _battleTransitioning)
                {
                    switchEncounterDelivered = true;
                    ClearPendingPreflightEncounter();
                    deferredEnterEncounter = null;
                    return switchContextValid && switchSessionValid;
                }

                // A newer same-generation move or a live teleport after activeWmForScene means the
                // encounter is stale, so the commit is undone and a resync reconnect is forced
                // instead of a battle.
                if (onlineSwitch &&
                    (HasConcurrentNewerAuthorityMoveForPendingCommit(
                        switchConnGen,
                        activeWmForScene,
                        toSceneId,
                        CurrentInstanceOwnerId) ||
                     HasLiveSameGenTeleportAfter(switchConnGen, activeWmForScene)))
                {
                    GameLog.W($"[SceneManager] SwitchScene 就绪信号回调后检测到更新同代次权威传送并发 · map={toSceneId} gen={switchConnGen} activeWm={activeWmForScene}，禁止以旧遇敌开战并改走失步重连恢复");
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                    _sceneFullyCommitted = false;
                    _committedSceneConnGen = 0L;
                    switchEncounterDelivered = true;
                    ClearPendingPreflightEncounter();
                    deferredEnterEncounter = null;
                    NetworkAutoload.Instance?.ForceReconnectDesyncedSession(
                        switchConnGen,
                        "scene_desync_resync");
                    return false;
                }
            }
            // A preflight encounter takes precedence, so at most one encounter is applied per
            // switch.
            if (hasPreflightEncounter && preflightEncounterResp != null && !IsInBattle)
            {
                // When the final spawn differs from the preflight spawn, the world is set to be
                // re-reported after the battle ends.
                if (finalSpawnRepairChangedCarrier)
                {
                    _resumeWorldAfterBattle = true;
                    GameLog.W($"[SceneManager] SwitchScene 预检遇敌最终落点经可行走格修正 · map={toSceneId} final=({finalPreflightSpawnPixelX},{finalPreflightSpawnPixelY}) != preflight=({targetSpawnPixelX},{targetSpawnPixelY})，置 _resumeWorldAfterBattle=true 待退战补报");
                }
                ApplyEncounterWithAuthorityContext(
                    switchConnGen,
                    switchEncounterSeq,
                    () => ApplyMoveReport(preflightEncounterResp));
                switchEncounterDelivered = true;
            }
            else if (deferredEnterEncounter != null && !IsInBattle)
            {
                ApplyEncounterWithAuthorityContext(
                    switchConnGen,
                    switchEncounterSeq,
                    () => ApplyMoveReport(deferredEnterEncounter));
                switchEncounterDelivered = true;
            }

            GameLog.I($"[Perf.FirstFrame] scene_enter_ms={Time.GetTicksMsec() - switchStartMs} scene={toSceneId}");
            BaseModelHd.LogStats("scene_enter");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation only resets the curtain here; finally does the rest of the cleanup.
            ResetFadeCurtain();
            return false;
        }
        catch (Exception e)
        {
            GameLog.E($"[SceneManager] SwitchScene({toSceneId}) 异常 · {e}");
            ResetFadeCurtain();
            return false;
        }
        finally
        {
            // Releases any drained batch that was not committed; after a successful commit the
            // list is already empty.
            ReleaseDrainedTeleports(deferredDrainedTeleports);
            // Still counts a pending preflight response stored for this generation, or for any
            // generation when switchConnGen is 0.
            var pendingPreflight =
                _pendingPreflightEncounterResponse != null &&
                (switchConnGen <= 0 || _pendingPreflightEncounterConnGen == switchConnGen);
            var pendingPreflightOrDeferred =
                (switchHadPreflightEncounter || deferredEnterEncounter != null) | pendingPreflight;
            // An encounter that was never delivered outside battle forces a resync reconnect on
            // the still-current online connection; offline nothing is sent.
            if (pendingPreflightOrDeferred && !switchEncounterDelivered && !IsInBattle)
            {
                var abortSwitchConn = NetworkAutoload.Instance;
                if (onlineSwitch && switchConnGen > 0 &&
                    abortSwitchConn is { IsOpen: true } &&
                    abortSwitchConn.ClientConnectionGen == switchConnGen &&
                    (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap)))
                {
                    _pendingUnconfirmedSwitchConnGen = 0L;
                    _pendingUnconfirmedSwitchSceneId = 0;
                    _sceneFullyCommitted = false;
                    _committedSceneConnGen = 0L;
                    abortSwitchConn.ForceReconnectDesyncedSession(
                        switchConnGen,
                        "switch_abort_preflight_encounter_resync");
                }
            }

            // The pending preflight is cleared on every exit, whether or not the encounter was
            // delivered.
            ClearPendingPreflightEncounter();
            ResetFadeCurtainIfOpaque();
            _isSwitching = false;
            // A drain is needed when teleports are queued, or when the scene is uncommitted while
            // a switch or the initial scene awaits confirmation.
            var hasQueuedReconnectPose =
                _pendingTeleports.Count > 0 ||
                (!_sceneFullyCommitted &&
                 (_pendingUnconfirmedSwitchConnGen > 0 ||
                  _initialSceneLoadedAwaitingTeleportConfirm));
            if (GodotObject.IsInstanceValid(this) && IsInsideTree() && hasQueuedReconnectPose &&
                !_drainingTeleports && !IsInBattle && !_battleTransitioning &&
                !_drainingReconnectPose)
            {
                // Deferred to a later idle step, after _isSwitching has been cleared above, and
                // only when no drain, reconnect-pose drain or battle is running.
                Callable.From(RunDrainPendingTeleports).CallDeferred();
            }
        }
    }

    /// <summary>
    /// 切图进图上报被同代次更新传送超越时，取出队首连续的同目标免重载传送，落到最后一条的权威坐标后
    /// 以其顺序号重报进图。返回 (可继续, 已确认, 批次最终顺序号, 待提交批次, 提交时需关窗)；
    /// 未确认的批次等待者即刻翻 false，已确认的批次由调用方在揭幕提交时放行。
    /// </summary>
    private async Task<(bool Ok, bool Drained, long Seq, List<QueuedTeleportRequest> Batch, bool CloseWindows)>
        TryDrainSameTargetNoReloadTeleportsDuringSwitchAsync(
            long connGen,
            long afterOrderSeq,
            int sceneId,
            long instanceOwnerId,
            CancellationToken ct,
            Func<bool> isStillValid,
            Action<MapMoveReportResponseDto> onDeferredEncounter)
    {
        // An invalid switch returns Ok=false, which makes the caller's loop stop.
        if (ct.IsCancellationRequested || !IsInstanceValid(this) || !IsInsideTree() || (isStillValid != null && !isStillValid()))
            return (false, false, afterOrderSeq, null, false);

        var batch = new List<QueuedTeleportRequest>();
        long finalSeq = afterOrderSeq;
        bool closeWindows = false;
        // Dequeues from the head while it matches, with each request's sequence becoming the
        // baseline for the next; for example, queued sequences 11 and 12 give a batch of two and
        // finalSeq 12.
        while (HasQueuedSameTargetNoReloadTeleport(connGen, finalSeq, sceneId, instanceOwnerId))
        {
            var merged = _pendingTeleports.Dequeue();
            batch.Add(merged);
            finalSeq = merged.AuthorityOrderSeq;
            // An explicit ReloadScene asks for windows to be closed once the batch commits.
            if (merged.Dto.ReloadScene != null)
                closeWindows = true;
        }
        // With nothing to dequeue, Ok is true but Drained is false, and the caller treats the
        // entry as unconfirmed.
        if (batch.Count == 0)
            return (true, false, afterOrderSeq, null, false);

        // Only the last request's placement is applied: navigation layer, grid, position and block
        // load; earlier ones in the batch are skipped.
        var last = batch[^1].Dto;
        ContentPlayer.Instance?.CacheTravelPlacement(last);
        NavPlanExecutor.Cancel();
        CurrentNavLayer = last.NavLayer;
        _authoritativePlacementEpoch++;
        _mapParser?.ApplyNavigationLayer(sceneId, last.NavLayer);
        if (_mapParser?.AstarGrid != null)
        {
            _partyLeader?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
            PartyManager.Instance?.SetAStarGrid(_mapParser.AstarGrid, _mapParser.GridRegion);
        }
        ApplyTeleportPosition(last.X, last.Y, last.ExactPosition, last.WorldPose);
        if (_partyLeader != null)
        {
            _mapParser?.LoadInitialBlocks(_partyLeader.GlobalPosition);
            // The camera snaps only when no movie theater is active.
            if (_movieTheaterHost?.IsActive != true)
                _camera?.SnapTo(_partyLeader.GlobalPosition);
        }
        GameLog.I($"[SceneManager] 切图中合并 {batch.Count} 条同目标免重载传送 · scene={sceneId} ({last.X},{last.Y}) navLayer={last.NavLayer} finalSeq={finalSeq}");

        // Re-reports entry as online using finalSeq and forwards any deferred encounter to the
        // caller's callback.
        bool reported = await ReportEnterMapForMingleiAsync(
            false, ct, isStillValid, finalSeq, true, null, null, null, onDeferredEncounter);
        bool stillValid = !ct.IsCancellationRequested && IsInstanceValid(this) && IsInsideTree()
            && (isStillValid == null || isStillValid());
        // On failure the waiters get false at once, and stillValid is returned as Ok, so the
        // caller's loop continues only while the switch is valid.
        if (!stillValid || !reported)
        {
            ReleaseDrainedTeleports(new List<(long, long, List<QueuedTeleportRequest>, bool)> { (connGen, finalSeq, batch, closeWindows) });
            return (stillValid, false, finalSeq, null, false);
        }
        // A confirmed batch is handed back with its waiters still pending; they resume only when
        // TryCommitDrainedTeleports succeeds.
        return (true, true, finalSeq, batch, closeWindows);
    }

    /// <summary>
    /// 揭幕后提交切图期间排空的传送批次：先按需关窗，再复核节点、场景身份与连接代次（有批次时还须
    /// 不在战斗中、没有更新的同代次权威移动）；通过则记录已应用水位并放行等待者，否则全部翻 false。
    /// </summary>
    private bool TryCommitDrainedTeleports(
        List<(long, long, List<QueuedTeleportRequest>, bool)> drained,
        bool closeWindowsOnCommit,
        bool onlineSwitch,
        long switchConnGen,
        SessionGenSnapshot entrySnap,
        long orderSeq,
        int sceneId,
        long instanceOwnerId)
    {
        // Windows close if the caller asks or any group asks, and this happens even when the
        // validation below then fails.
        bool closeWindows = closeWindowsOnCommit;
        foreach (var group in drained)
            closeWindows |= group.Item4;
        if (closeWindows)
            WindowManager.Instance?.CloseAllWindows();

        var net = NetworkAutoload.Instance;
        // Requires the node in the tree, a committed scene or an initial scene awaiting
        // confirmation, the same scene and owner, and for online switches an open, matching
        // connection and session.
        bool valid = IsInstanceValid(this) && IsInsideTree()
            && (_sceneFullyCommitted || _initialSceneLoadedAwaitingTeleportConfirm)
            && CurrentSceneId == sceneId && CurrentInstanceOwnerId == instanceOwnerId
            && (!onlineSwitch || (net != null && net.IsOpen
                && (switchConnGen <= 0L || net.ClientConnectionGen == switchConnGen)
                && (!entrySnap.HasToken || RuntimeDataStore.IsCurrentSession(entrySnap))));
        // The battle and newer-move checks apply only when there are batches, so an empty list
        // that passes the basic checks returns true.
        if (valid && drained.Count > 0)
        {
            valid = !IsInBattle && !_battleTransitioning
                && !(onlineSwitch && switchConnGen > 0L
                    && (HasNewerSameGenPendingTeleport(switchConnGen, orderSeq)
                        || HasLiveSameGenTeleportAfter(switchConnGen, orderSeq)
                        || HasConcurrentNewerAuthorityMoveForPendingCommit(switchConnGen, orderSeq, sceneId, instanceOwnerId)
                        || AuthorityMoveOrder.IsSupersededByAppliedSameGen(switchConnGen, orderSeq)));
        }
        // Any failed check releases every waiter with false.
        if (!valid)
        {
            ReleaseDrainedTeleports(drained);
            return false;
        }
        // Watermarks are recorded before any waiter resumes, so a resumed waiter already sees them.
        foreach (var group in drained)
            AuthorityMoveOrder.RecordApplied(group.Item1, group.Item2);
        foreach (var group in drained)
        {
            if (group.Item3 == null) continue;
            foreach (var request in group.Item3)
            {
                // TrySetResult leaves an already completed task unchanged; EnterMapConfirmed is
                // set first, so a resumed waiter reads true.
                request.EnterMapConfirmed = true;
                request.Tcs.TrySetResult(true);
            }
        }
        // Cleared so that the caller's later ReleaseDrainedTeleports does not reset
        // EnterMapConfirmed to false.
        drained.Clear();
        return true;
    }

    /// <summary>未提交的排空批次：等待者翻 false 并清空。</summary>
    private static void ReleaseDrainedTeleports(List<(long, long, List<QueuedTeleportRequest>, bool)> drained)
    {
        // Groups with a null batch are skipped; clearing the list makes a repeated call a no-op.
        foreach (var group in drained)
        {
            if (group.Item3 == null) continue;
            foreach (var request in group.Item3)
            {
                request.EnterMapConfirmed = false;
                request.Tcs.TrySetResult(false);
            }
        }
        drained.Clear();
    }
}
