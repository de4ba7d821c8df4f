/*
 * Reports the party's map position to the server around scene switches, and sets up and tears down
 * the scene manager's lifecycle. Before a target map loads, EnsureTargetMapManifestBeforeLoadAsync
 * sends a move report for the target pose and makes sure the target's tile manifest is present. An
 * accepted reply that carries a battle is parked in the pending-preflight fields, and
 * TryConsumePreflightEncounter later takes it out if the final scene, instance, layer and
 * connection match. After entry, ReportEnterMapForMingleiAsync reports the current pose and
 * applies the reply only if nothing changed while it waited: cancellation, connection generation,
 * scene transition generation, or a newer authority move past the captured watermark. Both paths
 * clear _sceneFullyCommitted and _committedSceneConnGen before forcing a same-generation reconnect
 * when the server may hold a state the client will not show.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using DORSAREN.Autoload;
using DORSAREN.Net;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Threading.Tasks;

public partial class SceneManager : Node
{
    // ⭐ 单独的明雷进图 query（走 GAMEPLAY channel，与移动解耦）
    private async Task<bool> ReportEnterMapForMingleiAsync(
        bool triggerWorldSceneReady = true,
        CancellationToken ct = default,
        Func<bool> isStillValid = null,
        long? authorityOrderWatermark = null,
        bool requireServerConfirm = true,
        Action<bool> onSupersededResult = null,
        Action<int> onConfirmedNavLayer = null,
        Action<int> onAppliedNavLayer = null,
        Action<MapMoveReportResponseDto> onDeferredEncounter = null)
    {
        // Checked before anything is captured, so a caller that is already invalid gets false and
        // no callback fires.
        if (ct.IsCancellationRequested || (isStillValid != null && !isStillValid()))
            return false;

        // Scene identity and transition generation are snapshotted before the try, so every
        // post-await freshness check and the catch log compare against the pose that was actually
        // reported.
        var sceneId = CurrentSceneId;
        var instanceOwnerId = CurrentInstanceOwnerId;
        var navLayer = CurrentNavLayer;
        var generation = _sceneTransitionGeneration;  // 捕获切图代次：回包到达时若已换图即丢弃
        try
        {
            // Without a party leader there is no position to report.
            if (_partyLeader == null) return false;
            var net = NetworkAutoload.Instance;
            // With requireServerConfirm false, a closed or missing connection counts as success:
            // the captured layer is confirmed locally and no request is sent. With it true, the
            // same case returns false.
            if (net == null || !net.IsOpen)
            {
                if (requireServerConfirm) return false;
                if (ct.IsCancellationRequested || (isStillValid != null && !isStillValid()))
                    return false;
                onConfirmedNavLayer?.Invoke(navLayer);
                if (triggerWorldSceneReady)
                    Lordemex.Client.ContentPlay.ContentPlayer.Instance?.RetryWorldSceneReady();
                return true;
            }
            // Pins the connection generation. The request is sent with it as expectedConnGen, and
            // every later staleness test compares the live generation against it.
            var reportConnGen = net.ClientConnectionGen;
            // A caller watermark of 0 or more is used as given; null or a negative value falls
            // back to the current sequence. For example, null with a current sequence of 12 gives
            // 12, and a later move with a higher order marks this report superseded.
            var orderWatermark = authorityOrderWatermark.HasValue && authorityOrderWatermark.Value >= 0
                ? authorityOrderWatermark.Value
                : AuthorityMoveOrder.PeekCurrentSeq();
            // A local function rather than a cached bool, because another authority move can land
            // during any of the awaits below.
            bool IsAuthorityReportSuperseded() => IsAuthorityMoveSupersededAtWatermark(reportConnGen, orderWatermark);
            // A dropped reply never moves the party; a battle the server already started on it is
            // re-synced through a reconnect of this generation instead of being lost.
            void ApplySupersededReportAuthorityErrorNow(MapMoveReportResponseDto dropped, bool noteOrder)
            {
                // A null reply carries nothing to recover.
                if (dropped == null)
                    return;
                if (!string.IsNullOrWhiteSpace(dropped.AuthorityError))
                    GameLog.D($"[明雷·client] 丢弃回包中的权威纠偏 · map={sceneId} err={dropped.AuthorityError} superseded={noteOrder}");
                // Only a server-confirmed encounter with a battle payload, while the client is not
                // already in battle, needs recovery. Otherwise the dropped reply is only logged.
                if (!dropped.EncounterTriggered || dropped.Battle == null || IsInBattle)
                    return;
                // The forced reconnect is keyed to reportConnGen, so it is skipped once the
                // connection has closed or moved to another generation.
                if (!net.IsOpen || net.ClientConnectionGen != reportConnGen)
                    return;
                GameLog.W($"[明雷·client] 丢弃的进图上报回包携带服务端已确认遇敌，触发同代次重连对位防吞战 · map={sceneId} gen={reportConnGen} superseded={noteOrder}");
                // Marks the scene as not committed before the reconnect, so nothing treats the
                // current scene as in sync with the server.
                _sceneFullyCommitted = false;
                _committedSceneConnGen = 0L;
                net.ForceReconnectDesyncedSession(reportConnGen, "scene_desync_resync");
            }
            // Checking before sending keeps an already-outdated pose from reaching the server at
            // all.
            if (IsAuthorityReportSuperseded())
            {
                onSupersededResult?.Invoke(true);
                GameLog.D($"[明雷·client] 发起前已被同代次更新传送超越，跳过旧进图上报 · map={sceneId} wm={orderWatermark}");
                return false;
            }
            // Pixel coordinates are truncated to int for the request DTO.
            var pos = _partyLeader.GlobalPosition;
            var req = new MapMoveReportRequestDto { MapId = sceneId, X = (int)pos.X, Y = (int)pos.Y, NavLayer = navLayer, InstanceOwnerId = instanceOwnerId };
            // Waits up to 5000 ms and honours ct. The code below treats a null result as no reply.
            var response = await net.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                "map_move_report_request", req, timeoutMs: 5000, ct: ct, expectedConnGen: reportConnGen);

            // 回包时已取消、连接换代、已换图（generation 变）或已被更新传送超越 → 丢弃。
            var stale = ct.IsCancellationRequested ||
                        (isStillValid != null && !isStillValid()) ||
                        net.ClientConnectionGen != reportConnGen ||
                        !IsCurrentSceneTransition(generation, sceneId, instanceOwnerId, navLayer);
            // Staleness wins over supersession. If the connection changed and a newer move also
            // arrived, superseded is false and onSupersededResult is not called. The reply still
            // goes to the drop handler so a battle the server started is not lost.
            if (stale || IsAuthorityReportSuperseded())
            {
                var superseded = !stale && IsAuthorityReportSuperseded();
                if (superseded)
                    onSupersededResult?.Invoke(true);
                ApplySupersededReportAuthorityErrorNow(response, noteOrder: superseded);
                GameLog.D($"[明雷·client] 丢弃过期/已被更新传送超越的进图上报回包 · req=({sceneId},{instanceOwnerId},L{navLayer},gen={generation},wm={orderWatermark}) cur=({CurrentSceneId},{CurrentInstanceOwnerId},L{CurrentNavLayer},gen={_sceneTransitionGeneration})");
                return false;
            }
            // Reached only for a fresh request that got no reply.
            if (response == null)
            {
                GameLog.W($"[明雷·client] 进图上报未收到回包 · map={sceneId} owner={instanceOwnerId} layer={navLayer} gen={generation}");
                return false;
            }
            // The server rejected or corrected the pose. The correction is applied first, then a
            // follow-up report is sent from wherever the leader ends up.
            if (!string.IsNullOrWhiteSpace(response.AuthorityError))
            {
                // These equal the originally captured ids, so if ApplyMoveReport moves the party
                // to another map or instance, IsCurrentSceneTransition fails below and the
                // follow-up is abandoned.
                var correctedSceneId = sceneId;
                var correctedInstanceOwnerId = instanceOwnerId;
                if (isStillValid != null && !isStillValid())
                    return false;
                if (IsAuthorityReportSuperseded())
                {
                    onSupersededResult?.Invoke(true);
                    return false;
                }
                ApplyMoveReport(response);  // 服务端已纠偏，首报阶段使用 apply-first：先消费权威，再争取补注册
                // The layer is re-read after the correction and given to onAppliedNavLayer before
                // any further check, so the caller learns the applied layer even when the
                // follow-up later fails.
                var followUpNavLayer = CurrentNavLayer;
                onAppliedNavLayer?.Invoke(followUpNavLayer);
                // Besides the usual staleness tests, this also requires a leader and an open
                // connection, because the follow-up reads the leader's position and sends a
                // request.
                var staleAfterApply = ct.IsCancellationRequested ||
                                      (isStillValid != null && !isStillValid()) ||
                                      _partyLeader == null ||
                                      !net.IsOpen ||
                                      net.ClientConnectionGen != reportConnGen ||
                                      !IsCurrentSceneTransition(generation, correctedSceneId, correctedInstanceOwnerId, followUpNavLayer);
                if (staleAfterApply || IsAuthorityReportSuperseded())
                {
                    if (!staleAfterApply && IsAuthorityReportSuperseded())
                        onSupersededResult?.Invoke(true);
                    return false;
                }
                var correctedPos = _partyLeader.GlobalPosition;
                var followUpReq = new MapMoveReportRequestDto
                {
                    MapId = correctedSceneId,
                    X = (int)correctedPos.X,
                    Y = (int)correctedPos.Y,
                    NavLayer = followUpNavLayer,
                    InstanceOwnerId = correctedInstanceOwnerId
                };
                // Same timeout and connection pinning as the first report.
                var followUp = await net.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                    "map_move_report_request", followUpReq, timeoutMs: 5000, ct: ct, expectedConnGen: reportConnGen);
                var followUpStale = ct.IsCancellationRequested ||
                                    (isStillValid != null && !isStillValid()) ||
                                    net.ClientConnectionGen != reportConnGen ||
                                    !IsCurrentSceneTransition(generation, correctedSceneId, correctedInstanceOwnerId, followUpNavLayer);
                // Same discard rules as the first reply: staleness suppresses the superseded
                // callback, and a possible battle in the dropped reply is still recovered.
                if (followUpStale || IsAuthorityReportSuperseded())
                {
                    var followUpSuperseded = !followUpStale && IsAuthorityReportSuperseded();
                    if (followUpSuperseded)
                        onSupersededResult?.Invoke(true);
                    ApplySupersededReportAuthorityErrorNow(followUp, noteOrder: followUpSuperseded);
                    GameLog.D($"[明雷·client] 丢弃过期/已被更新传送超越的进图纠偏补报回包 · req=({correctedSceneId},{correctedInstanceOwnerId},L{followUpNavLayer},gen={generation},wm={orderWatermark}) cur=({CurrentSceneId},{CurrentInstanceOwnerId},L{CurrentNavLayer},gen={_sceneTransitionGeneration})");
                    return false;
                }
                // A second rejection ends the attempt. There is no further correction round, so
                // one call sends at most two reports.
                if (followUp == null || !string.IsNullOrWhiteSpace(followUp.AuthorityError))
                {
                    GameLog.W($"[明雷·client] 进图纠偏补报未获权威确认 · map={correctedSceneId} owner={correctedInstanceOwnerId} layer={followUpNavLayer} gen={generation} err={followUp?.AuthorityError ?? "null"}");
                    return false;
                }
                // When the caller takes deferred encounters, it receives the battle reply and
                // ApplyMoveReport is not run here. Platform state is applied only while no map
                // flight or flight transition is active.
                if (onDeferredEncounter != null && followUp != null && followUp.EncounterTriggered && followUp.Battle != null)
                {
                    if (!MapFlightClient.Flying && !MapFlightClient.Transitioning)
                        _platformSession?.ApplyState(followUp.PlatformState);
                    onDeferredEncounter(followUp);
                }
                else
                {
                    // A positive caller watermark is used, otherwise orderWatermark. For example,
                    // null with a peeked sequence of 12 gives 12, and a caller value of 7 gives 7.
                    var context = authorityOrderWatermark.GetValueOrDefault() > 0 ? authorityOrderWatermark.GetValueOrDefault() : orderWatermark;
                    ApplyEncounterWithAuthorityContext(reportConnGen, context, () => ApplyMoveReport(followUp));
                }
                // Confirms the post-correction layer, not the layer captured at the start.
                onConfirmedNavLayer?.Invoke(followUpNavLayer);
                if (triggerWorldSceneReady)
                    Lordemex.Client.ContentPlay.ContentPlayer.Instance?.RetryWorldSceneReady();
                GameLog.D($"[明雷·client] 进图纠偏补报确认 · map={correctedSceneId} owner={correctedInstanceOwnerId} layer={followUpNavLayer} gen={generation} pos=({(int)correctedPos.X},{(int)correctedPos.Y})");
                return true;
            }
            // Even a valid first reply is handed to the drop handler if the caller has become
            // invalid, so a battle already started on the server triggers a resync instead of
            // being applied.
            if (isStillValid != null && !isStillValid())
            {
                ApplySupersededReportAuthorityErrorNow(response, noteOrder: false);
                return false;
            }
            // With noteOrder true, the drop log records that this reply was discarded because it
            // was superseded.
            if (IsAuthorityReportSuperseded())
            {
                onSupersededResult?.Invoke(true);
                ApplySupersededReportAuthorityErrorNow(response, noteOrder: true);
                return false;
            }
            // Same deferred-encounter split as the follow-up path, using the first reply.
            if (onDeferredEncounter != null && response != null && response.EncounterTriggered && response.Battle != null)
            {
                if (!MapFlightClient.Flying && !MapFlightClient.Transitioning)
                    _platformSession?.ApplyState(response.PlatformState);
                onDeferredEncounter(response);
            }
            else
            {
                // Same context choice as in the follow-up path.
                var context = authorityOrderWatermark.GetValueOrDefault() > 0 ? authorityOrderWatermark.GetValueOrDefault() : orderWatermark;
                ApplyEncounterWithAuthorityContext(reportConnGen, context, () => ApplyMoveReport(response));
            }
            // On the uncorrected path the originally captured layer is the one the server
            // accepted.
            onConfirmedNavLayer?.Invoke(navLayer);
            if (triggerWorldSceneReady)
                Lordemex.Client.ContentPlay.ContentPlayer.Instance?.RetryWorldSceneReady();
            GameLog.D($"[明雷·client] 进图上报 · map={sceneId} owner={instanceOwnerId} layer={navLayer} gen={generation} pos=({(int)pos.X},{(int)pos.Y}) → 服务端注册追踪+下发明雷");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during the report, including cancellation surfacing from the request,
            // is logged and turned into false. Callbacks that already fired are not undone.
            GameLog.E($"[明雷·client] 进图上报异常 · map={sceneId} owner={instanceOwnerId} layer={navLayer} gen={generation} · {ex.GetType().Name} · {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 绑定怪物 / 箱子 / 远端玩家等共用场景实体管理器。
    /// 各管理器延迟实例化并挂到 SceneManager 下。
    /// </summary>
    private void BindSceneEntities(int sceneId)
    {
        // Each manager is created once, parented under this node, and rebound to the new scene on
        // every call.
        if (_mapMonsters == null)
        {
            _mapMonsters = new MapMonsterManager { Name = "MapMonsterManager" };
            AddChild(_mapMonsters);
        }
        _mapMonsters.BindScene(sceneId, _ySort, _shadowLayer);
        // The content spawn singleton is rebound only if it exists.
        Lordemex.Client.ContentPlay.ContentSpawnManager.Instance?.BindScene(sceneId, _ySort, _shadowLayer);

        if (_mapChests == null)
        {
            _mapChests = new MapChestManager { Name = "MapChestManager" };
            AddChild(_mapChests);
        }
        _mapChests.BindScene(sceneId, _ySort, _shadowLayer);

        if (_remotePlayers == null)
        {
            _remotePlayers = new RemotePlayerManager { Name = "RemotePlayerManager" };
            AddChild(_remotePlayers);
        }
        // Remote players are bound without the shadow layer.
        _remotePlayers.BindScene(sceneId, _ySort);
    }

    private static bool HasSkipLoginCmdArg()
    {
        // Matches the whole argument, ignoring case, and returns on the first hit.
        foreach (var a in OS.GetCmdlineArgs())
            if (string.Equals(a, "--skip-login", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private void ClearPendingPreflightEncounter()
    {
        // Zeros and null mean no pending encounter. Every pending field is reset together so no
        // partial match can survive.
        _pendingPreflightEncounterResponse = null;
        _pendingPreflightEncounterSceneId = 0;
        _pendingPreflightEncounterInstanceOwnerId = 0;
        _pendingPreflightEncounterNavLayer = 0;
        _pendingPreflightEncounterX = 0;
        _pendingPreflightEncounterY = 0;
        _pendingPreflightEncounterConnGen = 0;
    }

    /// <summary>
    /// 目标场景、实例、层与连接代次都与 pending 一致时，取出预检阶段的遇敌回包并清空 pending。
    /// finalPositionMatchedPreflight 表示本次实际落点是否与预检坐标完全一致。
    /// </summary>
    private bool TryConsumePreflightEncounter(
        bool prebound,
        int targetSceneId,
        long targetInstanceOwnerId,
        int targetNavLayer,
        int finalX,
        int finalY,
        long expectedConnGen,
        out MapMoveReportResponseDto encounterResp,
        out bool finalPositionMatchedPreflight)
    {
        // The out values are set first so a false return always leaves a null reply and false.
        encounterResp = null;
        finalPositionMatchedPreflight = false;
        // The connection generation is compared only when both sides are positive. For example,
        // pending 5 and expected 0 still match, while pending 5 and expected 6 do not.
        if (!prebound ||
            _pendingPreflightEncounterResponse == null ||
            _pendingPreflightEncounterSceneId != targetSceneId ||
            _pendingPreflightEncounterInstanceOwnerId != targetInstanceOwnerId ||
            _pendingPreflightEncounterNavLayer != targetNavLayer ||
            (_pendingPreflightEncounterConnGen > 0 && expectedConnGen > 0 &&
             _pendingPreflightEncounterConnGen != expectedConnGen))
            return false;
        encounterResp = _pendingPreflightEncounterResponse;
        // A differing final position does not block consumption; it is only reported to the
        // caller.
        finalPositionMatchedPreflight = _pendingPreflightEncounterX == finalX && _pendingPreflightEncounterY == finalY;
        // Clearing makes the pending encounter single-use.
        ClearPendingPreflightEncounter();
        return true;
    }

    private async Task<(bool Ok, bool PreflightEntered)> EnsureTargetMapManifestBeforeLoadAsync(
        int toSceneId,
        int pixelX,
        int pixelY,
        int navLayer,
        long instanceOwnerId,
        CancellationToken ct = default,
        Func<bool> isStillValid = null,
        bool forceOnlineSession = false,
        long expectedOnlineConnGen = 0,
        SessionGenSnapshot? lockedSessionSnap = null)
    {
        // Clearing first means only this call's preflight can leave an encounter for
        // TryConsumePreflightEncounter.
        ClearPendingPreflightEncounter();
        if (ct.IsCancellationRequested || (isStillValid != null && !isStillValid()) || toSceneId <= 0)
            return (false, false);

        // A snapshot locked by the caller takes precedence, so session checks compare against the
        // session the switch started in.
        var expectedSnap = lockedSessionSnap ?? RuntimeDataStore.CaptureSessionSnapshot();
        // Online if the caller forces it, the store is logged in, or the snapshot holds a token.
        bool isAuthenticatedOnline = forceOnlineSession ||
                                      (ClientStore.Instance?.IsLoggedIn ?? false) ||
                                      expectedSnap.HasToken;
        var net = NetworkAutoload.Instance;
        // An online switch with a missing, closed, regenerated or session-changed connection
        // aborts before any request, leaving the current scene in place.
        if (isAuthenticatedOnline && (
            net == null || !net.IsOpen || ClientStore.Instance == null ||
            (expectedOnlineConnGen > 0 && net.ClientConnectionGen != expectedOnlineConnGen) ||
            (expectedSnap.HasToken && !RuntimeDataStore.IsCurrentSession(expectedSnap))))
        {
            GameLog.W($"[SceneManifest] 在线态切图前连接已断开/换代或 ClientStore 不可用 · map={toSceneId} netOpen={net?.IsOpen ?? false} curGen={net?.ClientConnectionGen ?? 0} expGen={expectedOnlineConnGen}，中止切图保护原场景");
            return (false, false);
        }

        // 客户端已有 manifest
        var restoredManifest = ClientStore.Instance?.GetMapTileManifest(toSceneId);
        // A cached manifest skips the server preflight entirely; PreflightEntered is false here,
        // so no preflight encounter is set up on this path.
        if (restoredManifest != null)
        {
            // NPC visuals from the cached manifest are ingested before returning, since the server
            // round trip is skipped.
            ClientStore.IngestSceneNpcVisuals(restoredManifest.SceneNpcViews, restoredManifest.SceneModelBindings);
            return (true, false);
        }

        // Reached only without a cached manifest. An online session with a closed connection
        // already returned above, so this allows a purely offline switch only when fallback is
        // allowed and not forced online.
        if (net == null || !net.IsOpen || ClientStore.Instance == null)
        {
            if (forceOnlineSession || !IsOfflineFallbackAllowed())
                return (false, false);
            return (true, false);
        }

        // Pins the generation for every later check and for the restore report.
        var manifestConnGen = net.ClientConnectionGen;
        // Reads the live autoload on each call. A token-less snapshot skips the session
        // comparison.
        bool IsCurrentNetGeneration(SessionGenSnapshot snap, long connGen)
        {
            var live = NetworkAutoload.Instance;
            return live != null && live.IsOpen && live.ClientConnectionGen == connGen
                && (!snap.HasToken || RuntimeDataStore.IsCurrentSession(snap));
        }
        // Captures where the party is before the switch, so an aborted preflight can report that
        // pose back to the server.
        var previousSceneId = CurrentSceneId;
        var previousInstanceOwnerId = CurrentInstanceOwnerId;
        var previousNavLayer = CurrentNavLayer;
        var hasReliableOriginPose = false;
        var prevX = 0;
        var prevY = 0;
        // The leader's live position counts only after a spawn position was applied in a real
        // scene. Otherwise an authorized placement is used only if its scene, owner and layer
        // equal the current ones.
        if (_isSpawnPositionApplied && _partyLeader != null && previousSceneId > 0)
        {
            var currentPos = _partyLeader.GlobalPosition;
            prevX = (int)currentPos.X;
            prevY = (int)currentPos.Y;
            hasReliableOriginPose = true;
        }
        else
        {
            var placement = Lordemex.Client.ContentPlay.ContentPlayer.AuthorizedPlacement;
            if (placement != null &&
                placement.SceneId > 0 &&
                placement.SceneId == previousSceneId &&
                placement.InstanceOwnerId == previousInstanceOwnerId &&
                placement.NavLayer == previousNavLayer)
            {
                prevX = (int)placement.X;
                prevY = (int)placement.Y;
                hasReliableOriginPose = true;
            }
        }
        // An accepted preflight battle is held here and published only after the manifest checks
        // pass.
        MapMoveReportResponseDto deferredTargetEncounter = null;
        bool serverMayHaveMoved = false;
        // The preflight report may already have moved the player to the target map on the server;
        // an aborted switch reports the origin pose back, or forces a resync when there is none.
        async Task SendRestoreReportForAbortedPreflightAsync(bool mayHaveMoved)
        {
            // Nothing to undo when the server cannot have moved the player.
            if (!mayHaveMoved)
                return;
            var live = NetworkAutoload.Instance;
            // A restore on another connection generation would report against a different session,
            // so it is skipped.
            if (live == null || !live.IsOpen || live.ClientConnectionGen != manifestConnGen)
                return;
            if (hasReliableOriginPose && previousSceneId > 0)
            {
                try
                {
                    var restoreReq = new MapMoveReportRequestDto
                    {
                        MapId = previousSceneId,
                        X = prevX,
                        Y = prevY,
                        NavLayer = previousNavLayer,
                        InstanceOwnerId = previousInstanceOwnerId
                    };
                    var restoreResp = await live.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                        "map_move_report_request", restoreReq, timeoutMs: 5000, expectedConnGen: manifestConnGen);
                    // Accepted when there is no error, or when the server corrected the pose but
                    // kept it on the previous map.
                    if (restoreResp != null && (string.IsNullOrWhiteSpace(restoreResp.AuthorityError)
                                                || restoreResp.CorrectedMapId == previousSceneId))
                    {
                        GameLog.D($"[SceneManifest] 切图中止，已回报原图位置 · map={previousSceneId} pos=({prevX},{prevY}) target={toSceneId}");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    GameLog.E($"[SceneManifest] 切图中止回报原图位置异常 · map={previousSceneId} · {ex.GetType().Name} · {ex.Message}");
                }
            }
            // Re-checked because the restore request awaited; the forced resync below runs only on
            // the same generation.
            if (!live.IsOpen || live.ClientConnectionGen != manifestConnGen)
                return;
            GameLog.W($"[SceneManifest] 切图中止且原图位置未获服务端确认 · from={previousSceneId} target={toSceneId}，触发同代次重连对位");
            _sceneFullyCommitted = false;
            _committedSceneConnGen = 0L;
            live.ForceReconnectDesyncedSession(manifestConnGen, "scene_desync_resync");
        }
        // Entities are bound to the target before the preflight request, and an abort does not
        // rebind them.
        BindSceneEntities(toSceneId);

        try
        {
            // The preflight reports the target pose itself, which may move the player on the
            // server before the map loads locally.
            var req = new MapMoveReportRequestDto
            {
                MapId = toSceneId,
                X = pixelX,
                Y = pixelY,
                NavLayer = navLayer,
                InstanceOwnerId = instanceOwnerId
            };

            MapMoveReportResponseDto targetResp = await net.SendRequestAsync<MapMoveReportRequestDto, MapMoveReportResponseDto>(
                "map_move_report_request",
                req,
                timeoutMs: 5000,
                ct: ct,
                expectedConnGen: manifestConnGen);
            // For example, an error with CorrectedMapId equal to toSceneId is still accepted: the
            // server placed the player on the target map, just at a corrected pose.
            var targetAccepted = targetResp != null &&
                                 (string.IsNullOrWhiteSpace(targetResp.AuthorityError) ||
                                  targetResp.CorrectedMapId == toSceneId);
            // A null reply in an online session may mean the request reached the server, so it is
            // treated as a possible move that needs a restore on abort.
            serverMayHaveMoved = targetAccepted ||
                                 (isAuthenticatedOnline && targetResp == null);

            // Only accepted replies can leave a pending encounter.
            if (targetAccepted &&
                targetResp.EncounterTriggered &&
                targetResp.Battle != null)
            {
                deferredTargetEncounter = targetResp;
            }

            // After every await the connection and session are re-validated. Any change aborts
            // with a restore or resync.
            if (!IsCurrentNetGeneration(expectedSnap, manifestConnGen))
            {
                await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved);
                return (false, false);
            }

            if (ClientStore.Instance.GetMapTileManifest(toSceneId) == null)
            {
                // Asks the store to load the manifest under the same snapshot and generation.
                await ClientStore.Instance.EnsureCurrentMapManifestAsync(expectedSnap, manifestConnGen, ct, isStillValid);
                if (!IsCurrentNetGeneration(expectedSnap, manifestConnGen))
                {
                    await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved);
                    return (false, false);
                }
            }
            if (ClientStore.Instance.GetMapTileManifest(toSceneId) == null)
            {
                await ClientStore.Instance.EnsureCurrentMapManifestAsync(expectedSnap, manifestConnGen, ct, isStillValid);
                if (!IsCurrentNetGeneration(expectedSnap, manifestConnGen))
                {
                    await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved);
                    return (false, false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation an online session is assumed to have possibly moved, since the
            // request may have gone out before the cancel.
            await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved || isAuthenticatedOnline);
            return (false, false);
        }
        catch (Exception ex)
        {
            GameLog.E($"[SceneManifest] 切图前同步异常 · map={toSceneId} · {ex.GetType().Name} · {ex.Message}");
            // Other errors abort only for online sessions or a changed generation. An offline
            // switch falls through to the manifest gate below.
            if (!IsCurrentNetGeneration(expectedSnap, manifestConnGen) || isAuthenticatedOnline)
            {
                await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved || isAuthenticatedOnline);
                return (false, false);
            }
        }

        // Final gate: an online switch must have the manifest, while an offline one may continue
        // without it.
        var hasManifest = ClientStore.Instance?.GetMapTileManifest(toSceneId) != null;
        if (!IsCurrentNetGeneration(expectedSnap, manifestConnGen) || (isAuthenticatedOnline && !hasManifest))
        {
            GameLog.W($"[SceneManifest] 切图前目标图清单缺失或在线连接/会话已失效 · map={toSceneId} ready={hasManifest} online={isAuthenticatedOnline}，执行回滚/重同步中止切图");
            await SendRestoreReportForAbortedPreflightAsync(serverMayHaveMoved);
            return (false, false);
        }
        if (deferredTargetEncounter != null)
        {
            // Published only on success, with the connection generation, so
            // TryConsumePreflightEncounter can match scene, instance, layer and generation later.
            _pendingPreflightEncounterResponse = deferredTargetEncounter;
            _pendingPreflightEncounterSceneId = toSceneId;
            _pendingPreflightEncounterInstanceOwnerId = instanceOwnerId;
            _pendingPreflightEncounterNavLayer = navLayer;
            _pendingPreflightEncounterX = pixelX;
            _pendingPreflightEncounterY = pixelY;
            _pendingPreflightEncounterConnGen = manifestConnGen;
        }
        GameLog.D($"[SceneManifest] 切图前同步完成 · map={toSceneId} ready={hasManifest}");
        // PreflightEntered is true whenever the server preflight ran and passed, whether or not an
        // encounter was stored.
        return (true, true);
    }

    private async Task<bool> WaitWhileSwitchPreflightAsync(CancellationToken ct, int initEpoch)
    {
        // Polls once per frame while another switch is in progress, giving up as soon as the load
        // epoch changes, ct is cancelled or the node leaves the tree.
        while (_isSwitching)
        {
            if (_sceneLoadEpoch != initEpoch || ct.IsCancellationRequested || !GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return false;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // Re-checks every condition after the loop, so a cancel or epoch change on the last frame
        // still yields false.
        return !ct.IsCancellationRequested &&
               GodotObject.IsInstanceValid(this) &&
               IsInsideTree() &&
               _sceneLoadEpoch == initEpoch &&
               !_isSwitching;
    }

    /// <summary>
    /// ✅ 判断当前是否是"已登录"状态
    /// 用于兜底离线 fallback 的守护判断
    /// </summary>
    private bool IsAuthenticatedOnlineSession()
    {
        var store = ClientStore.Instance;
        // 两种场景都算"已登录"：
        // ① ClientStore 内登录态标记
        // ② RuntimeDataStore 内的 Token
        return (store?.IsLoggedIn ?? false) ||
               RuntimeDataStore.CaptureSessionSnapshot().HasToken;
    }

    /// <summary>
    /// 判断是否允许走离线 fallback 兜底缺失数据。
    /// 条件：
    /// - 带 --skip-login
    /// - 或 NetworkAutoload 不存在（测试/纯场景加载）
    /// - 且当前不是已登录
    /// </summary>
    private bool IsOfflineFallbackAllowed()
    {
        // A logged-in session never falls back offline, even with --skip-login.
        if (IsAuthenticatedOnlineSession())
            return false;

        // Without the autoload there is no network, so offline fallback is the only way to
        // continue.
        return HasSkipLoginCmdArg() || NetworkAutoload.Instance == null;
    }

    /// <summary>
    /// 场景可提交就绪：对象已初始化、出生点已应用，
    /// 且地图解析器或队长至少存在一个。
    /// </summary>
    private bool CanCommitSceneReady()
        => IsSceneObjectsInitialized &&
           _isSpawnPositionApplied &&
           (_mapParser != null || _partyLeader != null);

    /// <summary>
    /// Publishes the singleton, reuses an existing lifecycle token source or creates one, and
    /// starts scene initialization under that token.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        _lifecycleCts ??= new CancellationTokenSource();
        RunObservedAsync(InitializeSceneAsync(_lifecycleCts.Token), "InitializeSceneAsync");
    }

    /// <summary>
    /// One-shot and requires a leader; the handlers subscribed here are removed in _ExitTree.
    /// </summary>
    private void EnsurePartyAndHooksInitialized()
    {
        if (_partyAndHooksInitialized || _partyLeader == null)
            return;

        _partyAndHooksInitialized = true;
        SpawnPartyMembers();
        // Stores the current party signature as the baseline for the change handlers.
        _lastPartySig = ComputePartySig();
        if (ClientStore.Instance != null)
        {
            ClientStore.Instance.CharactersChanged += OnPartyMaybeChanged;
            ClientStore.Instance.PartyMembershipChanged += OnPartyMaybeChanged;
            ClientStore.Instance.PartyOrderChanged += OnPartyMaybeChanged;
        }
        TitleNetClient.ActiveTitleChanged += OnActiveTitleChanged;
    }

    public override void _ExitTree()
    {
        // Resets every readiness and commit flag, so a re-entered node starts as not committed.
        IsSceneObjectsInitialized = false;
        _isSpawnPositionApplied = false;
        _pendingInitialWorldSceneReady = false;
        _initialSceneLoadedAwaitingTeleportConfirm = false;
        _pendingUnconfirmedSwitchConnGen = 0;
        _pendingUnconfirmedSwitchSceneId = 0;
        _sceneFullyCommitted = false;
        _committedSceneConnGen = 0;
        ClearPendingPreflightEncounter();
        // Exchange takes ownership of the token source, so cancel and dispose happen once even if
        // teardown runs twice. Their exceptions are swallowed so teardown always finishes.
        var lifecycleCts = Interlocked.Exchange(ref _lifecycleCts, null);
        if (lifecycleCts != null)
        {
            try
            {
                lifecycleCts.Cancel();
            }
            catch
            {
            }
            try
            {
                lifecycleCts.Dispose();
            }
            catch
            {
            }
        }
        // Waiters for reconnect poses, teleports and battle exit are completed with false instead
        // of being left hanging.
        CompletePendingReconnectPoseWaiters(false);
        CleanupStaleBattleOnReconnect(restoreOverworld: false);
        _movieTheaterHost?.ForceAbortIfActive("scene_manager_exit_tree");
        _narrativeIsolationTokens.Clear();
        _narrativeIsolationRefCount = 0;
        TitleNetClient.ActiveTitleChanged -= OnActiveTitleChanged;
        if (ClientStore.Instance != null)
        {
            ClientStore.Instance.CharactersChanged -= OnPartyMaybeChanged;
            ClientStore.Instance.PartyMembershipChanged -= OnPartyMaybeChanged;
            ClientStore.Instance.PartyOrderChanged -= OnPartyMaybeChanged;
        }
        // Every queued teleport is resolved as failed.
        while (_pendingTeleports.Count > 0)
            _pendingTeleports.Dequeue().Tcs.TrySetResult(false);
        CompleteBattleExitWaiters(false);
        // Clears the singleton only if it still points at this node, so a newer instance is not
        // unset.
        if (Instance == this)
            Instance = null;
        base._ExitTree();
    }

    /// <summary>
    /// 明确的加载阶段边界：记录阶段耗时，并把当前主线程归还给 Godot 一帧。
    /// </summary>
    private async Task YieldLoadFrame(string stage)
    {
        // Logs the time since the previous stage boundary, then moves the boundary to now before
        // yielding one frame.
        var now = Time.GetTicksMsec();
        GameLog.D($"[Perf·载入] {stage} 用时={now - _loadStageTick}ms");
        _loadStageTick = now;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    // 切换到指定场景 ID（用于自动跳图）
    public void SwitchScene(int toSceneId)
    {
        // Fire-and-forget under the lifecycle token, so leaving the tree cancels the switch;
        // failures are observed by RunObservedAsync.
        RunObservedAsync(SwitchSceneAsync(toSceneId, GetLifecycleToken()), "SwitchSceneAsync");
    }

    /// <summary>
    /// 等待战斗退出与过场整体结束；当前不在战斗中时立即返回 true。
    /// </summary>
    public Task<bool> WaitForBattleExitCompletedAsync()
    {
        // Any of in battle, transitioning into battle or exiting counts as busy.
        if (!IsInBattle && !_battleTransitioning && !IsBattleExiting)
            return Task.FromResult(true);

        // Continuations run asynchronously, so completing waiters does not run awaiting code
        // inline inside CompleteBattleExitWaiters.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _battleExitWaiters.Add(tcs);
        return tcs.Task;
    }

    private void CompleteBattleExitWaiters(bool ok)
    {
        if (_battleExitWaiters.Count == 0)
            return;
        // The list is copied and cleared before results are set, so each waiter completes once and
        // a waiter added during completion is not completed by this call.
        var waiters = _battleExitWaiters.ToArray();
        _battleExitWaiters.Clear();
        foreach (var waiter in waiters)
            waiter.TrySetResult(ok);
    }
}
