/*
 * Finishes a reconnect, routes inbound socket messages and runs config reloads one at a time, all
 * keyed by connection generation numbers. ApplySuccessfulReconnect checks that the generation and
 * session are still live, rebinds the session, applies limits and records a pending move target.
 * It then defers CompleteReconnectReconciliationAsync, which waits for the scene and raises
 * Reconnected or ReconnectFailed. OnMessage drops traffic from dead or revoked generations, pairs
 * responses with pending requests by Seq under _pendingGate, and dispatches pushes.
 * config_reloaded either starts ReloadConfigSerialLoopAsync through the coalescer or is parked in
 * _pendingConfigReloadConnGen until reconnect or login catches up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Network;
using Lordemex.Client.ContentPlay;
using Lordemex.SharedLogic.Network.Dto.Auth;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Autoload
{
    /// <summary>
    /// 网络 Autoload — 全局单例。
    /// 通过 WebSocket 与 C# 服务器端通信。
    /// </summary>
    public partial class NetworkAutoload : Node
    {
        /// <summary>
        /// preallocatedOrderSeq is an authority-move order sequence reserved before this call; a
        /// value of 0 or less means none was reserved, and one is allocated further down.
        /// </summary>
        private void ApplySuccessfulReconnect(ReconnectResponseDto dto, long expectedConnGen, long preallocatedOrderSeq, SessionGenSnapshot capturedSessionSnap, CancellationToken ct)
        {
            // If the work was cancelled, a kick is active, the socket closed, or a newer
            // generation replaced this one, only the reserved target is dropped; the socket is not
            // aborted because it no longer belongs to this reconnect.
            if (ct.IsCancellationRequested || _kickedCoordinator.IsKickedActive || !IsOpen || ClientConnectionGen != expectedConnGen)
            {
                if (preallocatedOrderSeq > 0)
                    _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen, preallocatedOrderSeq);
                return;
            }

            // Shared by every later failure path: drops the reserved target, marks the generation
            // revoked so OnMessage treats its later traffic as stale, cancels its pending requests
            // and notifies the heartbeat.
            void RevokeAndAbort(string reason)
            {
                if (preallocatedOrderSeq > 0)
                    _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen, preallocatedOrderSeq);
                MarkConnectionGenRevoked(expectedConnGen);
                CancelAllPendingRequests(expectedConnGen);
                _heartbeat.OnDisconnected();
                // Force-closes with code 1000 only while the socket is still this generation's and
                // is not already draining a remote close.
                if (ClientConnectionGen == expectedConnGen && _client.IsOpen && !_client.IsDrainingRemoteClose)
                    _client.ForceAbort(1000, reason, false, expectedConnGen);
            }

            ClientStore store = ClientStore.Instance;
            // A missing store, an empty token or a snapshot captured without a token means the
            // session ended while the reconnect was in flight.
            if (store is null || string.IsNullOrEmpty(store.SessionToken) || !capturedSessionSnap.HasToken)
            {
                RevokeAndAbort("reconnect_session_revoked");
                return;
            }

            // A positive account id from the server wins; otherwise the stored id is used, or 0 if
            // the store has none.
            long accountId = dto.AccountId > 0 ? dto.AccountId : store.AccountId.GetValueOrDefault();
            // The rebind is checked against the snapshot captured before the reconnect; on success
            // it yields reconnectSnap, which every later session check in this flow uses.
            if (!StaticDataClient.TryRebindSessionTokenIfCurrent(capturedSessionSnap, store.SessionToken, accountId, expectedConnGen, ServerHttpBaseUrl, out SessionGenSnapshot reconnectSnap, out SessionRebindFailureReason failReason))
            {
                GameLog.W($"[NetworkAutoload] ApplySuccessfulReconnect 拒绝重绑 · reason={failReason} gen={expectedConnGen} capturedGen={capturedSessionSnap.Generation} capturedAcct={capturedSessionSnap.AccountId} dtoAcct={dto.AccountId}");
                // Only an identity or origin mismatch resets the session; other rebind failures
                // just revoke this connection.
                bool identityMismatch = failReason == SessionRebindFailureReason.IdentityOrOriginMismatch;
                RevokeAndAbort(identityMismatch ? "reconnect_identity_mismatch" : "reconnect_session_revoked");
                if (identityMismatch)
                {
                    // On a mismatch the config reload state and pending reconnect targets are
                    // cleared with null generation and sequence. The failed login is then rolled
                    // back, or the session is cleared when the rollback does not match the
                    // captured snapshot.
                    ClearAllConfigReloadStateOnSessionReset();
                    _authorityMoveOrder.ClearPendingReconnectTarget(null, null);
                    if (!store.RollbackFailedLoginIfMatching(capturedSessionSnap))
                        StaticDataClient.TryClearSessionIfCurrent(capturedSessionSnap);
                    EmitSystem("重连会话身份或服务器源站不一致 · 请重新登录");
                    // ReconnectFailed is not raised while a kick is active.
                    if (!_kickedCoordinator.IsKickedActive)
                        ReconnectFailed?.Invoke("会话身份不一致，请重新登录");
                }
                return;
            }

            // The committed snapshot is synced only if reconnectSnap is still the current session,
            // so a logout between the rebind and here revokes the connection instead.
            if (!RuntimeDataStore.ExecuteIfCurrentSession(reconnectSnap, () => store.SyncCommittedSessionSnapshot(reconnectSnap)))
            {
                GameLog.W($"[NetworkAutoload] ApplySuccessfulReconnect 同步已提交快照时会话已失效 · gen={expectedConnGen} reconnectGen={reconnectSnap.Generation}，放弃重连并关闭连接");
                RevokeAndAbort("reconnect_session_revoked");
                return;
            }

            // The response limits are applied first and any limits recorded by config_reloaded for
            // this generation after them, so the reload's values end up in effect.
            ApplyResponseLimitsWithPendingConfigReload(expectedConnGen, dto.RuntimeQueryLimits);
            EmitSystem($"重连成功 · 已恢复服务器连接 (account_id={dto.AccountId}, gen={expectedConnGen})");
            // CallDeferred runs the event at Godot idle time, after this method has finished.
            Callable.From(() => { ReconnectAuthenticated?.Invoke(); }).CallDeferred();

            // The generation is cleared only if it matches. If it holds 7 and expectedConnGen is
            // 7, it becomes 0 and connPending is true; if it holds 6, it is left alone. Both flags
            // are consumed before the test, so neither survives to trigger a second reload.
            bool connPending = Interlocked.CompareExchange(ref _pendingConfigReloadConnGen, 0L, expectedConnGen) == expectedConnGen;
            bool sessionDeferred = _configReloadCoalescer.TryConsumeSessionDeferredReload(reconnectSnap);
            if (connPending | sessionDeferred)
            {
                // The lifecycle token source is created on demand when none exists yet.
                CancellationToken reloadCt = (_lifecycleCts ??= new CancellationTokenSource()).Token;
                GameLog.I($"[NetworkAutoload] 合并补执行待处理 config_reloaded · gen={expectedConnGen} connPending={connPending} sessionDeferred={sessionDeferred}");
                RequestConfigReload(expectedConnGen, reconnectSnap, reloadCt);
            }
            else
            {
                // Background world sync resumes here only when no reload runs.
                StaticDataClient.ResumeWorldBackgroundSyncOnReconnect(reconnectSnap, expectedConnGen);
            }

            SceneManager sceneManager = SceneManager.Instance;
            // Reuses the reserved sequence so the pending target set earlier in OnMessage and this
            // step share one order number.
            long reconnectOrderSeq = preallocatedOrderSeq > 0 ? preallocatedOrderSeq : AllocateAuthorityMoveOrderSeq();
            // If a move with a later order in the same generation was already applied, either by
            // the order tracker or by SceneManager, the reconnect pose is stale and its target is
            // dropped rather than overwriting the newer one.
            if (_authorityMoveOrder.IsSupersededByAppliedSameGen(expectedConnGen, reconnectOrderSeq)
                || (sceneManager is not null && sceneManager.IsAuthorityMoveSuperseded(expectedConnGen, reconnectOrderSeq)))
            {
                _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen, reconnectOrderSeq);
            }
            else
            {
                ContentPlayer.CacheWorldPlacement(dto.WorldPose);
                // A target is recorded only outside battle and only for a positive scene id; every
                // other case clears it.
                if (!dto.InBattle && dto.WorldPose != null && dto.WorldPose.SceneId > 0)
                    _authorityMoveOrder.SetPendingReconnectTarget(expectedConnGen, reconnectOrderSeq, dto.WorldPose.SceneId, dto.WorldPose.InstanceOwnerId);
                else
                    _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen, reconnectOrderSeq);
            }

            if (dto.Battle is not null)
            {
                // Battle actor views and bindings are ingested before reconciliation runs. Each
                // snapshot unit's view is also ingested and aliased under its ModelKey.
                BaseModelHd.IngestViews(dto.Battle.ActorViews, dto.Battle.ModelBindings, false);
                if (dto.Battle.Snapshot?.Units != null)
                {
                    foreach (BattleSessionUnitDto unit in dto.Battle.Snapshot.Units)
                    {
                        BaseModelHd.IngestView(unit.ModelView, null, false);
                        BaseModelHd.RegisterEntityAlias(unit.ModelKey, unit.ModelView);
                    }
                }
            }

            // Reconciliation starts at idle time, and RunObservedAsync observes the returned task
            // under the given name.
            Callable.From(() =>
            {
                RunObservedAsync(CompleteReconnectReconciliationAsync(dto, reconnectSnap, expectedConnGen, reconnectOrderSeq, ct), "CompleteReconnectReconciliationAsync");
            }).CallDeferred();
        }

        /// <summary>
        /// This predicate is rechecked after every await in the reconnect flow. It fails on
        /// cancellation, a freed node, an active kick, a closed or replaced connection, an empty
        /// token, or a session other than expectedSnap.
        /// </summary>
        private bool IsReconnectStillValid(SessionGenSnapshot expectedSnap, long expectedConnGen, CancellationToken ct)
        {
            if (ct.IsCancellationRequested || !IsInstanceValid(this))
                return false;
            if (_kickedCoordinator.IsKickedActive || !IsOpen || ClientConnectionGen != expectedConnGen)
                return false;
            ClientStore store = ClientStore.Instance;
            if (store is null || string.IsNullOrEmpty(store.SessionToken))
                return false;
            return RuntimeDataStore.IsCurrentSession(expectedSnap);
        }

        /// <summary>
        /// The finally block clears this generation's pending target for reconnectOrderSeq on every
        /// exit path, including early returns and exceptions.
        /// </summary>
        private async Task CompleteReconnectReconciliationAsync(ReconnectResponseDto dto, SessionGenSnapshot reconnectSnap, long expectedConnGen, long reconnectOrderSeq, CancellationToken ct)
        {
            // The scene counts as ready only when SceneManager exists, is a live instance inside
            // the tree and has initialized its scene objects.
            static bool IsSceneReady(SceneManager sm) =>
                sm is not null && IsInstanceValid(sm) && sm.IsInsideTree() && sm.IsSceneObjectsInitialized;

            try
            {
                if (!IsReconnectStillValid(reconnectSnap, expectedConnGen, ct))
                    return;

                // Resuming a battle needs both the action bars and the action counts; if either is
                // missing, the stale battle is cleaned up and the reconnect fails.
                if (dto.InBattle)
                {
                    BattleSessionStartResponseDto battle = dto.Battle;
                    BattleSessionSnapshotDto snapshot = battle?.Snapshot;
                    if (snapshot?.ResumeActionBars == null || snapshot.ResumeActionCounts == null)
                    {
                        SceneManager.Instance?.CleanupStaleBattleOnReconnect(true, false, true, 0L);
                        ReconnectFailed?.Invoke("战斗恢复数据缺失");
                        return;
                    }
                    ServiceLocator.Get<IBattleService>().ResumeBattle(battle);
                    // Rechecked after ResumeBattle so Reconnected is not raised for a generation
                    // that was replaced meanwhile.
                    if (!IsReconnectStillValid(reconnectSnap, expectedConnGen, ct))
                        return;
                    Reconnected?.Invoke();
                    OfficialWardrobeLibrary.NotifyServerReconnected();
                    return;
                }

                // Polls once per frame for up to 15000 ms, re-reading SceneManager.Instance each
                // frame because the singleton can change. The loop also ends when the reconnect
                // becomes invalid, which the next check turns into a silent return.
                long waitSceneStartMs = _clock.NowMs();
                SceneManager sceneManager = SceneManager.Instance;
                while (!IsSceneReady(sceneManager) && IsReconnectStillValid(reconnectSnap, expectedConnGen, ct))
                {
                    if (_clock.NowMs() - waitSceneStartMs >= 15000L)
                    {
                        GameLog.E($"[NetworkAutoload] 等待主场景 SceneManager 内部对象就绪超时（15000ms）· 拒绝提前放行 Reconnected · gen={expectedConnGen}");
                        ReconnectFailed?.Invoke("主场景未就绪，重连状态对齐失败");
                        return;
                    }
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    sceneManager = SceneManager.Instance;
                }

                if (!IsReconnectStillValid(reconnectSnap, expectedConnGen, ct))
                    return;
                if (!IsSceneReady(sceneManager))
                {
                    ReconnectFailed?.Invoke("主场景不可用，重连状态对齐失败");
                    return;
                }

                // Reconciliation receives the validity predicate and token so it can stop itself;
                // a false result means the world state was not aligned.
                bool reconciled = await sceneManager.ReconcileAfterReconnectAsync(false, dto.WorldPose,
                    () => IsReconnectStillValid(reconnectSnap, expectedConnGen, ct), ct, expectedConnGen, reconnectOrderSeq);
                if (!IsReconnectStillValid(reconnectSnap, expectedConnGen, ct))
                    return;
                if (!reconciled)
                {
                    GameLog.E($"[NetworkAutoload] 重连后大世界状态对齐失败 · scene={dto.WorldPose?.SceneId} gen={expectedConnGen}");
                    ReconnectFailed?.Invoke("重连场景状态对齐失败");
                    return;
                }

                Reconnected?.Invoke();
                OfficialWardrobeLibrary.NotifyServerReconnected();
            }
            finally
            {
                _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen, reconnectOrderSeq);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: live generation, pong, kick, stale generation, pending
        /// response, maintenance, config reload, then push handlers.
        /// </summary>
        private void OnMessage(GameMessage msg, long packetGen)
        {
            if (!_client.IsPeerGenLive(packetGen))
            {
                GameLog.D($"[NetworkAutoload] 丢弃已退役代次入站消息 · packetGen={packetGen} currentGen={ClientConnectionGen} type={msg.Type} seq={msg.Seq}");
                return;
            }

            // A pong is handled here only if the heartbeat accepts it; its pending entry is
            // removed without completing it. A rejected pong falls through to normal routing.
            if (string.Equals(msg.Type, "pong", StringComparison.Ordinal) && _heartbeat.TryConsumePong(msg.Seq, _clock.NowMs(), packetGen))
            {
                lock (_pendingGate)
                {
                    _pendingRequests.Remove(msg.Seq);
                }
                return;
            }

            // Kicks are handled before the stale-generation check, so a kick on a revoked
            // generation still gets through; a null payload becomes an empty DTO.
            if (string.Equals(msg.Type, "kicked", StringComparison.Ordinal))
            {
                KickedDto kicked = NetworkSerializer.DeserializePayload<KickedDto>(msg.Payload);
                OnKickedPush(kicked ?? new KickedDto(), packetGen);
                return;
            }

            // A generation is stale after a rolled-back login, during an unauthorized drain, or
            // once revoked. Any request waiting on this Seq is cancelled.
            if (Volatile.Read(ref _rolledBackLoginConnGen) == packetGen
                || Volatile.Read(ref _pendingUnauthorizedDrainGen) == packetGen
                || _revokedConnectionGens.ContainsKey(packetGen))
            {
                TaskCompletionSource<GameMessage> stale = null;
                lock (_pendingGate)
                {
                    if (_pendingRequests.TryGetValue(msg.Seq, out var stalePending))
                    {
                        _pendingRequests.Remove(msg.Seq);
                        stale = stalePending.Item1;
                    }
                }
                // Completing outside the lock keeps continuations from running while _pendingGate
                // is held.
                stale?.TrySetCanceled();
                // On stale generations only message types on the rollback allowlist that also have
                // a push handler are delivered.
                if (RolledBackConnectionMessageFilter.IsAllowedOnRolledBackGen(msg.Type) && _pushHandlers.TryGetValue(msg.Type, out var allowedHandler))
                {
                    allowedHandler(msg);
                    return;
                }
                GameLog.D($"[NetworkAutoload] 丢弃已撤销/回滚代次的排空期业务响应或推送 · gen={packetGen} type={msg.Type} seq={msg.Seq}");
                return;
            }

            // Each pending entry pairs the completion source with the generation that sent it. If
            // request Seq 12 was sent on generation 3 and a Seq 12 reply arrives on generation 4,
            // the request is cancelled rather than given a foreign reply.
            TaskCompletionSource<GameMessage> tcs = null;
            lock (_pendingGate)
            {
                if (_pendingRequests.TryGetValue(msg.Seq, out var pending))
                {
                    _pendingRequests.Remove(msg.Seq);
                    if (pending.Item2 == packetGen)
                        tcs = pending.Item1;
                    else
                        pending.Item1.TrySetCanceled();
                }
            }

            if (tcs != null)
            {
                long reconnectOrderSeq = 0;
                bool reconnectTargetSet = false;
                // For reconnect_response, an order sequence is allocated before the awaiting code
                // resumes and stored under (generation, Seq) for that code to consume. The target
                // scene is also registered early from a pre-parse; a parse failure is only logged
                // and the stored sequence stays.
                if (string.Equals(msg.Type, "reconnect_response", StringComparison.Ordinal))
                {
                    long orderSeq = AllocateAuthorityMoveOrderSeq();
                    if (orderSeq > 0)
                    {
                        reconnectOrderSeq = orderSeq;
                        lock (_pendingGate)
                        {
                            _reconnectResponseOrderSeqs[(packetGen, msg.Seq)] = orderSeq;
                        }
                        try
                        {
                            ReconnectResponseDto reconnect = NetworkSerializer.DeserializePayload<ReconnectResponseDto>(msg.Payload);
                            if (reconnect is not null && reconnect.Success && !reconnect.InBattle
                                && reconnect.WorldPose is not null && reconnect.WorldPose.SceneId > 0)
                            {
                                _authorityMoveOrder.SetPendingReconnectTarget(packetGen, orderSeq, reconnect.WorldPose.SceneId, reconnect.WorldPose.InstanceOwnerId);
                                reconnectTargetSet = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            GameLog.W("[NetworkAutoload] 预解析 ReconnectResponse 目标场景失败: " + ex.Message);
                        }
                    }
                }

                // Permission and login responses take a receive sequence from the same counter
                // that push dispatch uses, so their arrival order can be compared with pushes.
                bool permissionRxRecorded = false;
                if (string.Equals(msg.Type, "get_account_permissions_response", StringComparison.Ordinal)
                    || string.Equals(msg.Type, "set_account_permission_response", StringComparison.Ordinal)
                    || string.Equals(msg.Type, "login_response", StringComparison.Ordinal))
                {
                    long rxSeq = Interlocked.Increment(ref _permissionRxSeqCounter);
                    lock (_pendingGate)
                    {
                        _permissionResponseRxSeqs[(packetGen, msg.Seq)] = rxSeq;
                    }
                    permissionRxRecorded = true;
                }

                // If the request was already completed or cancelled, nobody will consume the
                // recorded sequences, so they are removed and the early target is cleared.
                if (!tcs.TrySetResult(msg))
                {
                    if (reconnectOrderSeq > 0)
                    {
                        ConsumeReconnectResponseOrderSeq(packetGen, msg.Seq);
                        if (reconnectTargetSet)
                            _authorityMoveOrder.ClearPendingReconnectTarget(packetGen, reconnectOrderSeq);
                    }
                    if (permissionRxRecorded)
                        ConsumePermissionResponseRxSeq(packetGen, msg.Seq);
                }
                return;
            }

            if (msg.Type == "server_maintenance")
            {
                EmitServerMaintenanceOnce(packetGen);
                return;
            }

            // Any in-flight catalog pull is invalidated first. Optional runtime_query_limits are
            // recorded for this generation and applied at once, and a parse failure is logged
            // without stopping the reload.
            if (msg.Type == "config_reloaded")
            {
                StaticDataClient.InvalidateInflightCatalogPulls();
                try
                {
                    if (msg.Payload is JsonElement payload
                        && payload.ValueKind == JsonValueKind.Object
                        && payload.TryGetProperty("runtime_query_limits", out JsonElement limitsElement)
                        && limitsElement.ValueKind == JsonValueKind.Object)
                    {
                        RuntimeQueryLimitsDto limits = JsonSerializer.Deserialize<RuntimeQueryLimitsDto>(limitsElement.GetRawText());
                        if (limits is not null)
                        {
                            _configReloadCoalescer.RecordPendingLimits(packetGen, limits);
                            ModelBindingClient.ApplyServerLimits(limits);
                        }
                    }
                }
                catch (Exception ex)
                {
                    GameLog.W("[NetworkAutoload] 解析 config_reloaded.runtime_query_limits 失败: " + ex.Message);
                }

                GameLog.D("[NetworkAutoload] 收 config_reloaded · 重拉 PullAllAsync + 刷新 UI");
                long reloadGen = packetGen;
                SessionGenSnapshot snap = RuntimeDataStore.CaptureSessionSnapshot();
                // When the session has no token or is not yet bound to this generation, the reload
                // is parked. ApplySuccessfulReconnect or EndLoginInitialCatalogPull claims it
                // later with a matching compare-exchange. Only one generation is kept, and a later
                // one overwrites it.
                if (!snap.HasToken || snap.ExternalConnectionGen != reloadGen)
                {
                    Volatile.Write(ref _pendingConfigReloadConnGen, reloadGen);
                    GameLog.D($"[NetworkAutoload] config_reloaded 早于重连会话绑定到达，已登记待补拉 gen={reloadGen} snapExtGen={snap.ExternalConnectionGen}");
                    return;
                }
                CancellationToken ct = (_lifecycleCts ??= new CancellationTokenSource()).Token;
                RequestConfigReload(reloadGen, snap, ct);
                return;
            }

            // While a push handler runs, its generation and receive sequence are exposed through
            // _currentPushConnGen and _currentPushRxSeq, and both reset to 0 even if the handler
            // throws.
            if (_pushHandlers.TryGetValue(msg.Type, out var handler))
            {
                long rxSeq = Interlocked.Increment(ref _permissionRxSeqCounter);
                _currentPushConnGen = packetGen;
                _currentPushRxSeq = rxSeq;
                try
                {
                    handler(msg);
                }
                finally
                {
                    _currentPushConnGen = 0L;
                    _currentPushRxSeq = 0L;
                }
                return;
            }

            GameLog.D($"[NetworkAutoload] 未匹配的消息 · type={msg.Type} · seq={msg.Seq}");
        }

        public void ClearPendingConfigReloadLimitsForConnection(long connGen)
        {
            _configReloadCoalescer.ClearPendingLimitsForConnection(connGen);
        }

        /// <summary>
        /// The response limits go first and any recorded config_reloaded limits second, so the
        /// reload's values win; consuming removes the recorded limits.
        /// </summary>
        public void ApplyResponseLimitsWithPendingConfigReload(long connGen, RuntimeQueryLimitsDto responseLimits)
        {
            ModelBindingClient.ApplyServerLimits(responseLimits);
            RuntimeQueryLimitsDto pendingLimits = _configReloadCoalescer.ConsumePendingLimitsForConnection(connGen);
            if (pendingLimits is not null)
                ModelBindingClient.ApplyServerLimits(pendingLimits);
        }

        public void BeginLoginInitialCatalogPull(long connGen, SessionGenSnapshot snap)
        {
            _configReloadCoalescer.BeginLoginPull(connGen, snap);
        }

        /// <summary>
        /// Both the coalescer's pending reload and the parked generation are consumed before the
        /// liveness check. If draining is disallowed or the connection changed, the in-flight slot
        /// the coalescer handed over is released and nothing runs.
        /// </summary>
        public void EndLoginInitialCatalogPull(long connGen, SessionGenSnapshot snap, bool allowDrainPending)
        {
            bool drainPending = _configReloadCoalescer.EndLoginPull(connGen, allowDrainPending, out long pendingGen, out SessionGenSnapshot pendingSnap);
            bool connPending = Interlocked.CompareExchange(ref _pendingConfigReloadConnGen, 0L, connGen) == connGen;
            if (!allowDrainPending || !IsInstanceValid(this) || !IsOpen || ClientConnectionGen != connGen)
            {
                if (drainPending)
                    _configReloadCoalescer.ForceReleaseInFlight();
                return;
            }

            CancellationToken ct = (_lifecycleCts ??= new CancellationTokenSource()).Token;
            // A coalesced drain takes precedence, and when both are pending only the serial loop
            // runs. The pending snapshot is used only if it has a token, otherwise the login
            // snapshot is.
            if (drainPending)
            {
                GameLog.I($"[NetworkAutoload] 登录首拉提交完成，立即串行补执行登录期间合并登记的 config_reloaded · gen={pendingGen}");
                RunObservedAsync(ReloadConfigSerialLoopAsync(pendingGen, pendingSnap.HasToken ? pendingSnap : snap, ct), "ReloadConfigSerialLoopAsync");
                return;
            }
            if (connPending)
            {
                GameLog.I($"[NetworkAutoload] 登录首拉提交完成，补执行登录前同连接到达的 config_reloaded · gen={connGen}");
                RequestConfigReload(connGen, snap, ct);
            }
        }

        /// <summary>
        /// A parked generation cannot survive the disconnect, so unless a kick is active it becomes
        /// a session-level deferred reload. ApplySuccessfulReconnect consumes that deferred reload
        /// through TryConsumeSessionDeferredReload.
        /// </summary>
        private void ClearConnectionConfigReloadStateOnDisconnect()
        {
            if (Interlocked.Exchange(ref _pendingConfigReloadConnGen, 0L) != 0L && !_kickedCoordinator.IsKickedActive)
            {
                SessionGenSnapshot snap = RuntimeDataStore.CaptureSessionSnapshot();
                if (snap.HasToken)
                    _configReloadCoalescer.MarkSessionDeferredReload(snap);
            }
            _configReloadCoalescer.ClearPendingOnDisconnect();
        }

        private void ClearAllConfigReloadStateOnSessionReset()
        {
            Volatile.Write(ref _pendingConfigReloadConnGen, 0L);
            _configReloadCoalescer.ClearAllOnSessionReset();
        }

        /// <summary>
        /// Either claims the coalescer's in-flight slot and starts the serial loop, or records this
        /// generation for the running loop to pick up.
        /// </summary>
        private void RequestConfigReload(long reloadGen, SessionGenSnapshot reloadSnap, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;
            if (!_configReloadCoalescer.TryBeginOrCoalesce(reloadGen, reloadSnap))
            {
                GameLog.D($"[NetworkAutoload] config_reloaded 已有在途重拉，合并登记待补拉 gen={reloadGen} snapGen={reloadSnap.Generation}");
                return;
            }
            RunObservedAsync(ReloadConfigSerialLoopAsync(reloadGen, reloadSnap, ct), "ReloadConfigSerialLoopAsync");
        }

        /// <summary>
        /// Runs one reload per pass, and for a retryable partial failure a newer pending generation
        /// beats a retry. After a finished pass the coalescer hands over the next item or ends the
        /// run. released is true only when the coalescer finished the run itself; any other exit
        /// force-releases the slot in finally.
        /// </summary>
        private async Task ReloadConfigSerialLoopAsync(long initialGen, SessionGenSnapshot initialSnap, CancellationToken ct)
        {
            long curGen = initialGen;
            SessionGenSnapshot curSnap = initialSnap;
            int retryIndex = 0;
            bool released = false;

            bool IsAlive() => !ct.IsCancellationRequested && IsInstanceValid(this);

            // A retry needs the same open, un-kicked generation, no login pull in flight, and
            // curSnap still being the current session.
            bool CanRetry() =>
                IsOpen && ClientConnectionGen == curGen && !_kickedCoordinator.IsKickedActive
                && !_configReloadCoalescer.IsLoginPullInFlight && RuntimeDataStore.IsCurrentSession(curSnap);

            // The live snapshot is preferred when it has a token and is bound to gen; otherwise
            // the fallback is kept.
            static SessionGenSnapshot PreferLiveSnapshot(long gen, SessionGenSnapshot fallback)
            {
                SessionGenSnapshot live = RuntimeDataStore.CaptureSessionSnapshot();
                return live.HasToken && live.ExternalConnectionGen == gen ? live : fallback;
            }

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    ConfigReloadAttemptOutcome outcome = await ReloadConfigAsync(curGen, curSnap, ct);
                    bool alive = IsAlive();
                    if (outcome == ConfigReloadAttemptOutcome.RetryablePartialFailure && alive)
                    {
                        if (_configReloadCoalescer.TryTakePendingWhileInFlight(alive, out long pendingGen, out SessionGenSnapshot pendingSnap))
                        {
                            curGen = pendingGen;
                            retryIndex = 0;
                            curSnap = PreferLiveSnapshot(curGen, pendingSnap);
                            continue;
                        }

                        // Retries are capped by the table length. The first retry waits
                        // backoffMs[0] and logs 1/length, and retryIndex resets to 0 whenever a
                        // new generation is taken.
                        int[] backoffMs = ConfigReloadCoalescer<RuntimeQueryLimitsDto>.DefaultRetryBackoffMs;
                        if (retryIndex < backoffMs.Length && CanRetry())
                        {
                            int delayMs = backoffMs[retryIndex++];
                            GameLog.W($"[NetworkAutoload] config_reloaded 严格校验部分块未确认，安排第 {retryIndex}/{backoffMs.Length} 次退避重试 ({delayMs}ms) · gen={curGen}");
                            // The wait can be woken early; pending work is checked again before
                            // retrying the same generation.
                            await _configReloadCoalescer.WaitBackoffOrWakeAsync(delayMs, ct);
                            alive = IsAlive();
                            if (!alive)
                                break;

                            if (_configReloadCoalescer.TryTakePendingWhileInFlight(alive, out pendingGen, out pendingSnap))
                            {
                                curGen = pendingGen;
                                retryIndex = 0;
                                curSnap = PreferLiveSnapshot(curGen, pendingSnap);
                                continue;
                            }

                            curSnap = PreferLiveSnapshot(curGen, curSnap);
                            // If a retry is no longer allowed, control falls through to
                            // TryTakeNextOrFinish.
                            if (CanRetry())
                                continue;
                        }
                    }

                    // Reached after success, a non-retryable outcome, exhausted retries or a
                    // refused retry; the out values replace curGen and curSnap for the next pass.
                    retryIndex = 0;
                    alive = IsAlive();
                    if (!_configReloadCoalescer.TryTakeNextOrFinish(alive, out curGen, out curSnap))
                    {
                        released = true;
                        return;
                    }
                    curSnap = PreferLiveSnapshot(curGen, curSnap);
                }
            }
            finally
            {
                if (!released)
                    _configReloadCoalescer.ForceReleaseInFlight();
            }
        }
    }
}
