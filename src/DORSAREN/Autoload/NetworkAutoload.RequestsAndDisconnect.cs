/*
 * Handles how a network connection ends, and the request/response calls made over it. Each request
 * gets a sequence number from a shared counter and is stored in the pending table with its
 * connection generation. The caller then awaits the reply until a timeout or cancellation, or
 * until it is withdrawn. Manual disconnect, login rollback, desync reconnect, kicked pushes and
 * disconnect events all reset shared session state: drain fields, rolled-back and revoked
 * generations, the reconnect token and per-feature client state. Each path guards against the
 * client's latest created and active peer generations, so an event from an older peer cannot tear
 * down a newer connection. Unauthorized handling marks generations revoked and moves node work
 * onto the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.Network;
using DORSAREN.UI.Login;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Autoload
{
    public partial class NetworkAutoload : Node
    {
        /// <summary>
        /// Reports a generation as revoked when it is in the revoked set, equals the rolled-back
        /// login generation, or equals the generation waiting on an unauthorized drain.
        /// </summary>
        private bool IsConnectionGenRevoked(long connGen)
        {
            // The positive check keeps generation 0 from matching the two fields that are reset to
            // 0.
            return connGen > 0 &&
                   (_revokedConnectionGens.ContainsKey(connGen) ||
                    Volatile.Read(ref _rolledBackLoginConnGen) == connGen ||
                    Volatile.Read(ref _pendingUnauthorizedDrainGen) == connGen);
        }

        /// <summary>
        /// 旧 peer 仍是当前连接或仍有待投递入站包时，不能直接走 ForceAbort：
        /// 否则会连同合法尾包一起清空。
        /// </summary>
        private bool ShouldDeferForceAbortForDrain(long targetConnGen, out bool isDrainingRemoteClose)
        {
            // Both client drain flags are merged into one out value. The caller needs it
            // separately, because an inbound deadline is only armed when no close is being
            // drained.
            isDrainingRemoteClose = _client.IsDrainingRemoteClose || _client.IsActivelyDrainingClosePackets;
            // Defers when a close is being drained, when the target already owns the pending
            // drain, when any inbound packet is still queued, or when the socket is open on that
            // same generation. Example: target 7 with an open socket and ClientConnectionGen 7
            // defers even with zero queued inbound packets.
            return isDrainingRemoteClose ||
                   Volatile.Read(ref _pendingUnauthorizedDrainGen) == targetConnGen ||
                   _client.PendingInboundCount > 0 ||
                   (_client.IsOpen && ClientConnectionGen == targetConnGen);
        }

        /// <summary>
        /// Resets every unauthorized-drain field together, so no stale deadline, poll sequence or
        /// notify flag survives into the next drain.
        /// </summary>
        private void ClearPendingUnauthorizedDrainState()
        {
            Volatile.Write(ref _pendingUnauthorizedDrainGen, 0);
            _pendingUnauthorizedDrainShouldNotify = false;
            _pendingUnauthorizedInboundDeadlineMonoMs = 0;
            _pendingUnauthorizedDrainStartPollSeq = 0;
            // Restores the default close code and reason. The login rollback branch below
            // overwrites them only when it newly claims the drain generation.
            _pendingUnauthorizedDrainCloseCode = 1008;
            _pendingUnauthorizedDrainReason = "http_unauthorized";
        }

        /// <summary>
        /// Performs a manual teardown that is not scoped to any generation. Every revoked
        /// generation, drain state, reconnect loop, per-feature session cache and pending request
        /// is cleared before the socket is closed.
        /// </summary>
        public void Disconnect(int code = 1000, string reason = "client_close")
        {
            // Pending control operations are invalidated first, so none of them acts after the
            // state below has been reset.
            _client.InvalidatePendingControlOps();
            Volatile.Write(ref _rolledBackLoginConnGen, 0);
            // Clearing the whole set means no earlier generation still counts as revoked after a
            // manual disconnect.
            _revokedConnectionGens.Clear();
            ClearPendingUnauthorizedDrainState();
            _kickedCoordinator.OnManualDisconnect();
            ClearAllConfigReloadStateOnSessionReset();
            _authorityMoveOrder.ClearPendingReconnectTarget();
            ClientStore.Instance?.DiscardLoginPushBuffer();
            ClearPendingReconnectRestart();
            CancelAndDispose(ref _reconnectCts);
            _heartbeat.OnDisconnected();
            QuestRewardChoiceNetClient.ClearSessionState();
            MailNetClient.ClearSessionState();
            BountyNetClient.ClearSessionState();
            FaBaoLingBaoNetClient.ClearSessionState();
            // Pending requests are cancelled before the socket closes, so their awaiters end here
            // instead of waiting for a timeout.
            CancelAllPendingRequests();
            _client.Close(code, reason);
        }

        /// <summary>仅当 <paramref name="expectedConnGen"/> 等于当前 WebSocket 代次时关闭，避免误伤新连。</summary>
        public bool CloseSocketOnLoginRollback(long expectedConnGen, SessionGenSnapshot expectedSnap, string reason = "login_rollback")
        {
            // Public wrapper that discards whether a reconnect loop was cancelled.
            return CloseSocketOnLoginRollbackInternal(expectedConnGen, expectedSnap, reason, out _);
        }

        private bool CloseSocketOnLoginRollbackInternal(long expectedConnGen, SessionGenSnapshot expectedSnap, string reason, out bool cancelledReconnect)
        {
            cancelledReconnect = false;
            // Generation guard: a non-positive or non-current generation returns false with
            // nothing touched, so a newer socket is never closed.
            if (expectedConnGen <= 0 || ClientConnectionGen != expectedConnGen)
                return false;
            var now = RuntimeDataStore.CaptureSessionSnapshot();
            // If a token exists now and the expected snapshot had none or differs, a newer login
            // owns the session and nothing is done. With no token now, cleanup goes ahead even
            // though the snapshots differ.
            if (now.HasToken && (!expectedSnap.HasToken || !now.Equals(expectedSnap)))
            {
                GameLog.D($"[NetworkAutoload] CloseSocketOnLoginRollback 跳过 · 会话已被更新登录接管 gen={expectedConnGen}");
                return false;
            }
            // The generation is marked revoked before any cleanup, so IsConnectionGenRevoked
            // already answers true while the steps below run.
            MarkConnectionGenRevoked(expectedConnGen);
            var deferForceAbortForDrain =
                ShouldDeferForceAbortForDrain(expectedConnGen, out var isDrainingRemoteClose);
            GameLog.W($"[NetworkAutoload] 登录回滚清理已认证连接 · gen={expectedConnGen} reason={reason} draining={isDrainingRemoteClose} pendingInbound={_client.PendingInboundCount} deferDrain={deferForceAbortForDrain} open={_client.IsOpen}");
            // The pending config reload generation is zeroed only if it still equals this
            // generation; any other value is left alone.
            Interlocked.CompareExchange(ref _pendingConfigReloadConnGen, 0, expectedConnGen);
            _configReloadCoalescer.ClearAllOnSessionReset();
            _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen);
            ClientStore.Instance?.DiscardLoginPushBuffer(expectedConnGen);
            ClearPendingReconnectRestart();
            // The out value reflects the return of CancelAndDispose for the reconnect token.
            cancelledReconnect = CancelAndDispose(ref _reconnectCts);
            CancelAllPendingRequests(expectedConnGen);
            // In the deferred branch the generation becomes the pending drain generation instead
            // of being force-aborted, so queued inbound tail packets can still be delivered.
            if (deferForceAbortForDrain)
            {
                // This is read before the write below. It is true only when the generation was not
                // already the pending drain generation.
                var newlyRevoked = Volatile.Read(ref _pendingUnauthorizedDrainGen) != expectedConnGen;
                Volatile.Write(ref _pendingUnauthorizedDrainGen, expectedConnGen);
                // The deadline is armed only when no remote close is draining and no deadline
                // exists yet, so repeated rollback calls never extend the budget.
                if (!isDrainingRemoteClose && _pendingUnauthorizedInboundDeadlineMonoMs <= 0)
                {
                    _pendingUnauthorizedDrainStartPollSeq = _client.CompletedPollDispatchIterations;
                    // The deadline is the current monotonic time plus the budget. For example, at
                    // 10000 ms with a budget of B the deadline becomes 10000 + B.
                    _pendingUnauthorizedInboundDeadlineMonoMs = _clock.NowMs() + UnauthorizedInboundDrainBudgetMs;
                    if (newlyRevoked)
                    {
                        // Code 1000 and the rollback reason replace the 1008 defaults only when
                        // this call claimed the drain. An earlier unauthorized drain on the same
                        // generation keeps its own code and reason; a blank reason falls back to
                        // login_rollback.
                        _pendingUnauthorizedDrainCloseCode = 1000;
                        _pendingUnauthorizedDrainReason = string.IsNullOrWhiteSpace(reason) ? "login_rollback" : reason;
                    }
                }
            }
            else
            {
                // In the immediate branch the heartbeat stops, and the peer is aborted only if it
                // is still open and not draining a remote close. The generation is passed so only
                // that peer is targeted.
                _heartbeat.OnDisconnected();
                if (_client.IsOpen && !_client.IsDrainingRemoteClose)
                    _client.ForceAbort(1000, reason, false, expectedConnGen);
            }
            // Returns true once the guards have passed, whether the abort was deferred or
            // performed.
            return true;
        }

        /// <summary>显式登录入口的异步建会话失败：仍按代次精准收口已经起跑的二次登录，
        /// 但会话快照不再匹配时绝不碰新会话。</summary>
        public void AbortLoginEntryReconnectIfMatching(long expectedConnGen, SessionGenSnapshot expectedSnap, string reason = "enter_main_scene_aborted")
        {
            // The same takeover check as in the internal close is done up front, so a newer
            // session is never touched, not even its reconnect loop.
            var currentSnap = RuntimeDataStore.CaptureSessionSnapshot();
            if (currentSnap.HasToken && (!expectedSnap.HasToken || !currentSnap.Equals(expectedSnap)))
                return;

            bool closedRollbackConnection = false;
            if (expectedConnGen > 0)
                closedRollbackConnection = CloseSocketOnLoginRollbackInternal(expectedConnGen, expectedSnap, reason, out _);

            // The snapshot is re-captured after the close. Reconnect work is cancelled only when
            // no token exists or the session still equals the expected one.
            var stillSameSession = RuntimeDataStore.CaptureSessionSnapshot();
            if (!stillSameSession.HasToken || (expectedSnap.HasToken && stillSameSession.Equals(expectedSnap)))
            {
                ClearPendingReconnectRestart();
                // Actually cancelling a live reconnect loop also counts as a reason to notify the
                // login UI.
                if (CancelAndDispose(ref _reconnectCts))
                    closedRollbackConnection = true;
                // A null argument clears the pending reconnect target for any generation when no
                // generation was supplied.
                _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen <= 0 ? null : expectedConnGen);
                // 只有本方法真的关掉了登录回滚连接，或实际撤销了同会话重连循环，
                // 才通知登录 UI 重置等待态；不能把过期的短守卫调用变成无条件按钮解锁。
                if (closedRollbackConnection && !_kickedCoordinator.IsKickedActive)
                    ReconnectCancelled?.Invoke();
            }
        }

        /// <summary>场景状态失步时强断当前连接以触发重连对位。
        /// 代次守卫：仅当 <paramref name="expectedConnGen"/> 仍是当前连接代次时生效。</summary>
        public bool ForceReconnectDesyncedSession(long expectedConnGen, string reason = "scene_desync_resync")
        {
            // Generation guard: only the current connection can be force-reconnected.
            if (expectedConnGen <= 0 || ClientConnectionGen != expectedConnGen)
                return false;

            // Returns false without aborting while a kick is active or a close is being drained,
            // leaving those states to finish on their own paths.
            if (_kickedCoordinator.IsKickedActive ||
                _client.IsDrainingRemoteClose ||
                _client.IsActivelyDrainingClosePackets)
            {
                return false;
            }

            GameLog.W($"[NetworkAutoload] 场景状态失步，触发重建重连对位 · gen={expectedConnGen} reason={reason}");

            // The stale reconnect target of this generation is dropped before the abort.
            _authorityMoveOrder.ClearPendingReconnectTarget(expectedConnGen);
            _heartbeat.OnDisconnected();
            // 先取消仍挂在旧连接上的请求，再关闭。
            CancelAllPendingRequests(expectedConnGen);
            // 不调用 Disconnect()：不清除会话令牌。
            _client.ForceAbort(1001, reason, true, expectedConnGen);
            // True means the abort was issued. The session token is kept, so the reconnect that
            // follows can resume the session.
            return true;
        }

        public void RegisterPushHandler<T>(string type, Action<T> callback) where T : class
        {
            // The indexer replaces any handler already registered for the type. A payload that
            // deserializes to null is dropped without calling back.
            _pushHandlers[type] = msg =>
            {
                var dto = NetworkSerializer.DeserializePayload<T>(msg.Payload);
                if (dto != null) callback(dto);
            };
        }

        public void UnregisterPushHandler(string type)
        {
            // Handlers for "kicked" and "error" (ordinal match) cannot be removed, so those global
            // pushes always stay handled.
            if (string.Equals(type, "kicked", StringComparison.Ordinal) ||
                string.Equals(type, "error", StringComparison.Ordinal))
            {
                return;
            }

            _pushHandlers.Remove(type);
        }

        /// <summary>
        /// Returns only the typed response, so a request that was never sent, a timeout and a
        /// server error all look like null here.
        /// </summary>
        public async Task<TResp> SendRequestAsync<TReq, TResp>(string type, TReq payload, int timeoutMs = 5000, CancellationToken ct = default, long? expectedConnGen = null)
            where TReq : class where TResp : class
        {
            var outcome = await SendRequestDetailedAsync<TReq, TResp>(type, payload, timeoutMs, ct, expectedConnGen);
            return outcome.Response;
        }

        public async Task<RpcSendResult<TResp>> SendRequestDetailedAsync<TReq, TResp>(string type, TReq payload, int timeoutMs = 5000, CancellationToken ct = default, long? expectedConnectionGen = null, Action<OutboundWireDeliveryState, long> onWireDeliveryResolved = null)
            where TReq : class where TResp : class
        {
            var send = await SendRequestRawDetailedAsync(type, payload, timeoutMs, ct, expectedConnectionGen, onWireDeliveryResolved);
            // Not dispatched: the request never left the outbound queue, so the result is default
            // with DispatchedToNetwork false.
            if (!send.DispatchedToNetwork)
                return new RpcSendResult<TResp>(default, false);

            var rsp = send.Response;
            // Dispatched but without a reply, which covers a timeout or cancellation after the
            // request went out on the wire.
            if (rsp == null)
                return new RpcSendResult<TResp>(default, true);

            // A server error is logged and returned as a null response that still counts as
            // dispatched. Callers that need the error code must use the raw message.
            if (TryParseError(rsp, out var code, out var errorMsg))
            {
                GameLog.W($"[NetworkAutoload] RPC 收到服务端错误 · reqType={type} · seq={rsp.Seq} · code={code} · message={errorMsg}");
                return new RpcSendResult<TResp>(default, true);
            }

            // The typed payload may still be null if deserialization yields nothing.
            return new RpcSendResult<TResp>(NetworkSerializer.DeserializePayload<TResp>(rsp.Payload), true);
        }

        /// <summary>
        /// Returns true for any message of type "error", even when its payload does not
        /// deserialize. In that case the code is 0 and the message empty.
        /// </summary>
        public static bool TryParseError(GameMessage msg, out int code, out string message)
        {
            // The out values are set first, so the false path also returns 0 and an empty string.
            code = 0;
            message = string.Empty;
            if (msg == null || !string.Equals(msg.Type, "error", StringComparison.Ordinal))
                return false;

            var dto = NetworkSerializer.DeserializePayload<ErrorDto>(msg.Payload);
            code = dto?.Code ?? 0;
            message = dto?.Message ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Raw wrapper that drops the dispatch flag and returns only the reply message or null.
        /// </summary>
        public async Task<GameMessage> SendRequestRawAsync<TReq>(string type, TReq payload, int timeoutMs = 5000, CancellationToken ct = default, long? requiredConnectionGen = null)
            where TReq : class
        {
            var outcome = await SendRequestRawDetailedAsync(type, payload, timeoutMs, ct, requiredConnectionGen);
            return outcome.Response;
        }

        /// <summary>
        /// Sends one request on the given (or current) connection generation and waits for the
        /// reply with the same Seq. Timeout, cancellation and a dropped connection return a null
        /// response; DispatchedToNetwork tells whether the request left the outbound queue.
        /// </summary>
        private async Task<RpcSendResult<GameMessage>> SendRequestRawDetailedAsync<TReq>(string type, TReq payload, int timeoutMs, CancellationToken ct, long? expectedConnectionGen, Action<OutboundWireDeliveryState, long> onWireDeliveryResolved = null)
            where TReq : class
        {
            // With no explicit generation the current one is used. An explicit generation must
            // still be current, otherwise the request is dropped before sending.
            var gen = expectedConnectionGen ?? ClientConnectionGen;
            if (ct.IsCancellationRequested || !IsConnectionUsable() || gen != ClientConnectionGen)
            {
                // The delivery callback is resolved even on this early exit, so callers tracking
                // wire delivery always get a final state.
                OutboundCancellationHandle.InvokeDeliveryCallbackSafely(onWireDeliveryResolved, OutboundWireDeliveryState.DroppedBeforeSend, _clock.NowMs());
                return new RpcSendResult<GameMessage>(null, false);
            }

            // The atomic increment gives concurrent callers distinct sequence numbers that replies
            // are matched by.
            var seq = Interlocked.Increment(ref _seqCounter);
            // With asynchronous continuations, completing the source never runs the awaiting
            // caller inline on the completing thread.
            var tcs = new TaskCompletionSource<GameMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            var handle = new OutboundCancellationHandle(onWireDeliveryResolved);
            // The entry is registered before Send, so even a very fast reply finds it.
            lock (_pendingGate)
            {
                _pendingRequests[seq] = (tcs, gen, handle);
            }
            var msg = new GameMessage
            {
                Type = type,
                Seq = seq,
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Payload = NetworkSerializer.SerializeToElement<TReq>(payload)
            };
            // A timeout of 0 or less gives deadline 0, meaning no send deadline. Example: now
            // 50000 and timeout 5000 give deadline 55000.
            var deadline = timeoutMs > 0 ? _clock.NowMs() + timeoutMs : 0L;
            var err = _client.Send(msg, gen, deadline, handle);
            // On a send failure the entry is removed and the handle cancelled. The callback then
            // reports DroppedBeforeSend, and the result is not dispatched.
            if (err != Error.Ok)
            {
                lock (_pendingGate)
                {
                    _pendingRequests.Remove(seq);
                }
                handle.Cancel();
                handle.TryNotifyDroppedBeforeSend(_clock.NowMs());
                GameLog.W($"[NetworkAutoload] 请求发送失败 · type={type} · seq={seq} · err={err} · gen={gen}");
                return new RpcSendResult<GameMessage>(null, false);
            }

            try
            {
                // WaitAsync throws TimeoutException on expiry and OperationCanceledException on
                // cancellation. A non-positive timeout waits until the token fires.
                var rsp = timeoutMs > 0
                    ? await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct)
                    : await tcs.Task.WaitAsync(ct);
                return new RpcSendResult<GameMessage>(rsp, true);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
            {
                lock (_pendingGate)
                {
                    _pendingRequests.Remove(seq);
                }
                // A request still queued is withdrawn; one already on the wire counts as sent.
                handle.Cancel();
                if (ex is TimeoutException)
                    GameLog.W($"[NetworkAutoload] 请求超时 · type={type} · seq={seq} · timeoutMs={timeoutMs}");
                // After a timeout or cancel, the request counts as dispatched only if the handle
                // shows it already reached the wire.
                return new RpcSendResult<GameMessage>(null, handle.DeliveryState == OutboundWireDeliveryState.SentOnWire);
            }
        }

        private void OnConnected()
        {
            // The generation is read once, so the log and the heartbeat use the same value.
            var gen = ClientConnectionGen;
            GameLog.D($"[NetworkAutoload] 已连接 · gen={gen}");
            _heartbeat.OnConnected(_clock.NowMs(), gen);
        }

        private void OnGlobalErrorPush(ErrorDto error)
        {
            // A null error push is ignored.
            if (error == null) return;
            GameLog.E($"[NetworkAutoload] OnGlobalErrorPush · code={error.Code} · message={error.Message}");

            // 登录页自行消费登录错误是局部优先路径；未处理时转全局提示。
            var handler = _loginErrorHandler;
            // The login handler is copied to a local and tried first. A false result or an
            // exception falls through to the global feedback.
            if (handler != null)
            {
                try
                {
                    var handled = handler(error);
                    if (handled)
                        return;
                }
                catch (Exception ex)
                {
                    GameLog.W($"[NetworkAutoload] 登录场景局部错误回调异常，转全局兜底: {ex.Message}");
                }
            }

            // The code and message are resolved into display text and shown as a failure feedback
            // event.
            var message = LoginNetworkBridge.ResolveError(error.Code, error.Message);
            Feedback.Emit(FeedbackEvent.Fail, "服务器错误", message);
        }

        /// <summary>
        /// Handles a kick in two modes: with a packet generation it is a push from a known peer,
        /// and without one it is the close-code fallback raised by OnDisconnected.
        /// </summary>
        private void OnKickedPush(KickedDto dto, long? packetGen = null)
        {
            string reason;
            if (packetGen is { } kickedGen)
            {
                // Runtime and store credentials are captured before the abort, so later cleanup
                // compares against the kicked session's own values.
                var kickedRuntimeSnap = RuntimeDataStore.CaptureSessionSnapshot();
                var kickedStore = ClientStore.Instance;
                var kickedStoreToken = kickedStore?.SessionToken;
                var kickedStoreAccountId = kickedStore?.AccountId;
                var kickedStoreOrigin = kickedStore?.SessionOrigin;
                // Clears the runtime session only if it still matches the captured snapshot. The
                // store is cleared only when it still holds the captured identity (origin compared
                // case-insensitively, null as empty) and the runtime no longer has a token.
                void CleanupKickedScopedCredentialsWhenSuperseded()
                {
                    if (kickedRuntimeSnap.HasToken)
                        StaticDataClient.TryClearSessionIfCurrent(kickedRuntimeSnap);
                    var store = ClientStore.Instance;
                    bool clearedStore =
                        store != null
                        && (!string.IsNullOrEmpty(kickedStoreToken) || kickedStoreAccountId.HasValue)
                        && string.Equals(store.SessionToken, kickedStoreToken, StringComparison.Ordinal)
                        && store.AccountId == kickedStoreAccountId
                        && string.Equals(store.SessionOrigin ?? string.Empty, kickedStoreOrigin ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                        && !RuntimeDataStore.CaptureSessionSnapshot().HasToken;
                    if (clearedStore)
                    {
                        ClearAllConfigReloadStateOnSessionReset();
                        _authorityMoveOrder.ClearPendingReconnectTarget();
                        store.Clear();
                    }
                }
                // A peer created or active with a higher generation means the kicked connection
                // has been replaced.
                bool IsSupersededByNewerPeer() =>
                    _client.LatestCreatedPeerGen > kickedGen || _client.ActivePeerGen > kickedGen;

                // If the kicked peer is no longer live, the push is ignored entirely.
                if (!_client.ForceAbortIfPeerLive(kickedGen, 1000, "kicked", false))
                {
                    GameLog.D($"[NetworkAutoload] 忽略已退役/被接管代次 Kicked 推送 · packetGen={kickedGen} currentGen={ClientConnectionGen}");
                    return;
                }
                // Checked after the abort, because a newer peer may exist by then. In that case
                // only generation-scoped cleanup runs and the new session is kept.
                if (IsSupersededByNewerPeer())
                {
                    CleanupKickedScopedCredentialsWhenSuperseded();
                    // The drain state is released only if it still belongs to the kicked
                    // generation.
                    if (Interlocked.CompareExchange(ref _pendingUnauthorizedDrainGen, 0, kickedGen) == kickedGen)
                    {
                        _pendingUnauthorizedDrainShouldNotify = false;
                        _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                    }
                    Interlocked.CompareExchange(ref _rolledBackLoginConnGen, 0, kickedGen);
                    CancelAllPendingRequests(kickedGen);
                    GameLog.W($"[NetworkAutoload] Kicked 强断丢包回调期间已被新连接接管，按旧会话快照精准清理旧令牌与旧请求 · packetGen={kickedGen} latestCreatedGen={_client.LatestCreatedPeerGen} activePeerGen={_client.ActivePeerGen}");
                    return;
                }
                // Scoped release of drain state, rolled-back generation and requests, for a kick
                // that has not been superseded.
                if (Interlocked.CompareExchange(ref _pendingUnauthorizedDrainGen, 0, kickedGen) == kickedGen)
                {
                    _pendingUnauthorizedDrainShouldNotify = false;
                    _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                }
                Interlocked.CompareExchange(ref _rolledBackLoginConnGen, 0, kickedGen);
                CancelAllPendingRequests(kickedGen);
                // Checked again after cancelling requests, since a newer peer can appear during
                // that step.
                if (IsSupersededByNewerPeer())
                {
                    CleanupKickedScopedCredentialsWhenSuperseded();
                    GameLog.W($"[NetworkAutoload] Kicked 取消旧代次挂起请求期间已被新连接接管，按旧会话快照清理残留令牌并中止全量清理 · packetGen={kickedGen} latestCreatedGen={_client.LatestCreatedPeerGen} activePeerGen={_client.ActivePeerGen}");
                    return;
                }
                // The coordinator records the kick and returns the reason shown to the player.
                reason = _kickedCoordinator.OnKickedReceived(dto?.Reason);
            }
            else
            {
                // The fallback is skipped when a kick is already active or any peer is active, so
                // a late close code cannot repeat or override a kick.
                if (_kickedCoordinator.IsKickedActive || _client.ActivePeerGen > 0)
                {
                    return;
                }
                reason = _kickedCoordinator.OnKickedReceived(dto?.Reason);
            }
            // From here on the cleanup is a full session reset.
            ClearPendingUnauthorizedDrainState();
            GameLog.W($"[NetworkAutoload] 收到全局 Kicked 推送 · reason={reason} · packetGen={(packetGen?.ToString() ?? "close_code_fallback")}");

            ClearAllConfigReloadStateOnSessionReset();
            _authorityMoveOrder.ClearPendingReconnectTarget();
            ClientStore.Instance?.DiscardLoginPushBuffer();
            ClearPendingReconnectRestart();
            CancelAndDispose(ref _reconnectCts);
            _heartbeat.OnDisconnected();
            OfficialComponentRuntime.ClearDescriptions();
            QuestRewardChoiceNetClient.ClearSessionState();
            MailNetClient.ClearSessionState();
            BountyNetClient.ClearSessionState();
            FaBaoLingBaoNetClient.ClearSessionState();
            CancelAllPendingRequests(packetGen);
            if (packetGen is { } releasedPacketGen)
            {
                // A final takeover check before the store is cleared and the static-data token
                // unbound, so a new connection keeps its data.
                if (_client.LatestCreatedPeerGen > releasedPacketGen || _client.ActivePeerGen > releasedPacketGen)
                {
                    GameLog.W($"[NetworkAutoload] Kicked 收口前检测到新连接已接管，跳过清库与静态数据解绑 · packetGen={releasedPacketGen} latestCreatedGen={_client.LatestCreatedPeerGen} activePeerGen={_client.ActivePeerGen}");
                    return;
                }
            }
            // The generation is captured before clearing and passed to BindSessionToken with a
            // null token and account 0.
            long kickedOpGen = ClientConnectionGen;
            ClientStore.Instance?.Clear();
            StaticDataClient.BindSessionToken(null, 0L, kickedOpGen);
            // The Kicked event fires last, after every piece of state has been reset.
            Kicked?.Invoke(reason);
        }

        private void EmitServerMaintenanceOnce(long peerGen)
        {
            // A positive generation emits at most once. Example: gen 5 emits, a second call with 5
            // returns, and gen 6 emits again. Generation 0 always emits.
            if (peerGen > 0 && _maintenanceEmittedGen == peerGen)
                return;

            if (peerGen > 0)
                _maintenanceEmittedGen = peerGen;

            EmitSystem("[维护] 服务器升级中,即将自动重连…");
            ServerMaintenance?.Invoke();
        }

        /// <summary>
        /// 带代次的断开事件尾消费入口。事件代次已被取代时只执行代次精准的 peer 收口和挂起请求清理，绝不回退 UI。
        /// </summary>
        private void OnDisconnectedWithGen(int reason, string closeReason, long closedPeerGen, bool supersededByNewerConnection)
        {
            // A disconnect is stale when flagged as superseded, or when its generation is older
            // than the latest created or active peer. Example: closed 4 with latest created 5 is
            // stale.
            if (supersededByNewerConnection ||
                (closedPeerGen > 0 && _client is { } client &&
                 (client.LatestCreatedPeerGen > closedPeerGen || client.ActivePeerGen > closedPeerGen)))
            {
                if (closedPeerGen > 0)
                {
                    // Even a stale disconnect carrying a kicked close clears the credentials that
                    // belong to the closed peer.
                    if (!_kickedCoordinator.IsKickedActive &&
                        ClientKickedCloseProtocol.IsKickedClose(reason, closeReason))
                    {
                        var snap = RuntimeDataStore.CaptureSessionSnapshot();
                        // The runtime registry can only match when a token exists and its external
                        // generation is positive and not newer than the closed peer.
                        bool scopedRegistryMayMatch = snap.HasToken && snap.ExternalConnectionGen > 0 &&
                                                      snap.ExternalConnectionGen <= closedPeerGen;
                        bool clearedRuntime = scopedRegistryMayMatch &&
                                              StaticDataClient.TryClearSessionIfCurrent(snap);
                        var currentSnapAfterRuntimeClear = RuntimeDataStore.CaptureSessionSnapshot();
                        // The store is cleared only if the runtime has no token left. The snapshot
                        // is passed only when the registry could have matched.
                        var clearedStore = !currentSnapAfterRuntimeClear.HasToken &&
                                           ClientStore.Instance is { } store &&
                                           store.TryClearSessionIfOwnedByConnectionGen(
                                               closedPeerGen,
                                               scopedRegistryMayMatch ? snap : null);
                        // If only the runtime was cleared, account permissions owned by the closed
                        // generation are reset separately.
                        if (!clearedStore && clearedRuntime)
                            AccountPermissionClient.TryResetIfOwnedByConnectionGen(closedPeerGen, true);
                        if (clearedRuntime || clearedStore)
                        {
                            ClearAllConfigReloadStateOnSessionReset();
                            _authorityMoveOrder.ClearPendingReconnectTarget();
                            GameLog.W($"[NetworkAutoload] 被新连接接管的陈旧断开携顶号关闭原因，已定点清理旧连残留凭证且保留新连 · code={reason} · closeReason={closeReason} · closedGen={closedPeerGen} · clearedRuntime={clearedRuntime} · clearedStore={clearedStore}");
                        }
                    }
                    // Drain state, the rolled-back generation and requests are released only for
                    // the closed generation.
                    if (Interlocked.CompareExchange(ref _pendingUnauthorizedDrainGen, 0, closedPeerGen) == closedPeerGen)
                    {
                        _pendingUnauthorizedDrainShouldNotify = false;
                        _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                    }
                    Interlocked.CompareExchange(ref _rolledBackLoginConnGen, 0, closedPeerGen);
                    CancelAllPendingRequests(closedPeerGen);
                }
                GameLog.W($"[NetworkAutoload] 跳过已被新连接接管的陈旧断开通知 · reason={reason} · closeReason={closeReason} · closedGen={closedPeerGen} · latestCreatedGen={_client?.LatestCreatedPeerGen ?? 0} · activePeerGen={_client?.ActivePeerGen ?? 0} · curGen={ClientConnectionGen}");
                return;
            }
            // Only a disconnect of the current connection reaches the full handling.
            OnDisconnected(reason, closeReason, closedPeerGen);
        }

        private void OnDisconnected(int reason, string closeReason = "", long closedPeerGen = 0)
        {
            // The exchange takes and zeroes the drain generation in one step, and the notify flag
            // is read before it is reset.
            var unauthorizedDrainGen = Interlocked.Exchange(ref _pendingUnauthorizedDrainGen, 0);
            var unauthorizedDrainShouldNotify = _pendingUnauthorizedDrainShouldNotify;
            _pendingUnauthorizedDrainShouldNotify = false;
            _pendingUnauthorizedInboundDeadlineMonoMs = 0;
            Volatile.Write(ref _rolledBackLoginConnGen, 0);
            ClearConnectionConfigReloadStateOnDisconnect();
            _authorityMoveOrder.ClearPendingReconnectTarget();
            ClientStore.Instance?.DiscardLoginPushBuffer();
            _heartbeat.OnDisconnected();
            OfficialComponentRuntime.ClearDescriptions();
            QuestRewardChoiceNetClient.ClearSessionState();
            MailNetClient.ClearSessionState();
            BountyNetClient.ClearSessionState();
            FaBaoLingBaoNetClient.ClearSessionState();
            GameLog.D($"[NetworkAutoload] 已断开 · reason={reason} · closeReason={closeReason} · gen={ClientConnectionGen}");

            // 任何断开路径都必须先取消全部挂起请求。
            CancelAllPendingRequests();

            // A kicked close code routes into the generation-less kick path, which returns before
            // any reconnect so a kicked session is not restored.
            if (!_kickedCoordinator.IsKickedActive &&
                ClientKickedCloseProtocol.IsKickedClose(reason, closeReason))
            {
                // kicked 冗余兜底：kicked payload 与断线通知可能乱序到达。
                GameLog.W($"[NetworkAutoload] 远端关闭码/原因命中顶号兜底 · code={reason} · closeReason={closeReason}");
                OnKickedPush(new KickedDto
                {
                    Reason = ClientKickedCloseProtocol.ResolveKickedReason(reason, closeReason),
                });
                return;
            }

            // 版本过低（4426）：不是「掉线重连能解决」的问题 —— 想继续玩必须用【启动器】更新到最新版本。
            // 重连没意义；弹一次阻断提示。
            if (reason == 4426)
            {
                // Close code 4426 stops reconnecting, raises ClientOutdated and shows a blocking
                // OS alert.
                GameLog.E($"[NetworkAutoload] 服务端拒连 · 客户端版本过低(close={reason})· 需用启动器更新");
                ClearPendingReconnectRestart();
                CancelAndDispose(ref _reconnectCts);
                ClientOutdated?.Invoke();
                OS.Alert("您的客户端版本过低,无法连接服务器。\n请关闭游戏,用【启动器】更新到最新版本后再进入。", "客户端需更新");
                return;
            }

            // Delivery generation falls back in order: the closed peer, then the last completed
            // drain, then the last retired peer. Example: closed 0 and completed drain 3 give 3.
            var pendingDeliveryGen = closedPeerGen > 0
                ? closedPeerGen
                : _client.LastCompletedDrainPeerGen > 0
                    ? _client.LastCompletedDrainPeerGen
                    : _client.LastRetiredPeerGen;

            // Session expiry is reported only when no kick is active, a notifying drain was
            // pending, and the delivery generation is unknown, equal to it or current. The return
            // skips the reconnect.
            if (!_kickedCoordinator.IsKickedActive &&
                unauthorizedDrainGen > 0 &&
                unauthorizedDrainShouldNotify &&
                (pendingDeliveryGen <= 0 || pendingDeliveryGen == unauthorizedDrainGen || ClientConnectionGen == unauthorizedDrainGen))
            {
                GameLog.W($"[NetworkAutoload] 401 让位尾包排空结束且未触发顶号 · 补发普通会话失效通知 gen={unauthorizedDrainGen}");
                ReconnectFailed?.Invoke("登录会话已失效，请重新登录");
                return;
            }

            // A maintenance close emits once per generation, and the auto-reconnect below still
            // runs.
            if (ClientKickedCloseProtocol.IsMaintenanceClose(reason, closeReason))
                EmitServerMaintenanceOnce(pendingDeliveryGen);

            var store = ClientStore.Instance;
            bool isLoggedIn = store != null && store.IsLoggedIn;
            var hasActiveReconnectLoop = IsActiveUncancelledReconnectLoop();
            if (_kickedCoordinator.ShouldStartAutoReconnect(isLoggedIn, hasActiveReconnectLoop))
            {
                string expectedOrigin = ServerOriginNormalizer.FromHttpUrl(ServerHttpBaseUrl);
                string deferredPreferredUrl = null;
                long deferredOpSeq = 0;
                // Deferred connects are taken both before and after the reconnect events. The
                // later one replaces the first only if its sequence is not older, or if none was
                // taken. Example: first 8 and then 9 uses 9; 8 and then 7 keeps 8.
                if (_client.TryTakeDeferredConnectIfSameOrigin(expectedOrigin, out var earlyDeferredUrl, out var earlyDeferredOpSeq))
                {
                    deferredPreferredUrl = earlyDeferredUrl;
                    deferredOpSeq = earlyDeferredOpSeq;
                    GameLog.I($"[NetworkAutoload] 自动重连接管排空期间暂存的同源延后 Connect · opSeq={earlyDeferredOpSeq} · url={(string.IsNullOrEmpty(earlyDeferredUrl) ? _client.CurrentUrl : earlyDeferredUrl)}");
                }

                EmitSystem("服务器连接断开 · 正在自动重连…");
                ReconnectStarted?.Invoke();

                // 此处再取一次只能继续消费同一 origin 的延后请求，且仅在序号不更旧时覆盖。
                if (_client.TryTakeDeferredConnectIfSameOrigin(expectedOrigin, out var deferredUrl, out var deferredSeq))
                {
                    if (deferredOpSeq == 0 || deferredSeq >= deferredOpSeq)
                    {
                        deferredPreferredUrl = deferredUrl;
                        deferredOpSeq = deferredSeq;
                    }
                }

                // The loop starts with the deferred URL and sequence, which stay null and 0 when
                // nothing was deferred.
                StartReconnectLoopObserved(deferredPreferredUrl, deferredOpSeq);
            }
            else if (hasActiveReconnectLoop && isLoggedIn && !_kickedCoordinator.IsKickedActive)
            {
                // When a loop is already running, a same-origin deferred connect updates that
                // loop's preferred URL instead of starting another loop.
                string expectedOrigin = ServerOriginNormalizer.FromHttpUrl(ServerHttpBaseUrl);
                if (_client.TryTakeDeferredConnectIfSameOrigin(expectedOrigin, out var deferredUrl, out var deferredSeq))
                {
                    TryUpdateActiveReconnectPreferredUrl(deferredUrl, deferredSeq);
                    GameLog.I($"[NetworkAutoload] 运行中重连循环吸收同源延后 Connect · opSeq={deferredSeq} · url={(string.IsNullOrEmpty(deferredUrl) ? _client.CurrentUrl : deferredUrl)}");
                }
            }
        }

        private void RevokeConnectionGenInsideUnauthorizedLock(SessionGenSnapshot clearedSnap)
        {
            // Only a positive external generation is marked revoked.
            if (clearedSnap.ExternalConnectionGen > 0)
                MarkConnectionGenRevoked(clearedSnap.ExternalConnectionGen);
        }

        /// <summary>Node-touching 401 收口延迟到主线程执行。</summary>
        private void HandleRuntimeSessionUnauthorized(SessionGenSnapshot clearedSnap)
        {
            // MarkConnectionGenRevoked is handed to PeekIfUnauthorizedStillActive as a callback
            // with the snapshot, so whether it runs is decided there.
            if (clearedSnap.ExternalConnectionGen > 0)
            {
                RuntimeDataStore.PeekIfUnauthorizedStillActive(
                    clearedSnap,
                    () => MarkConnectionGenRevoked(clearedSnap.ExternalConnectionGen));
            }

            // If the node has been freed, no main-thread work is queued.
            if (!GodotObject.IsInstanceValid(this))
                return;

            // 只入队，延迟到主线程执行
            Callable.From(() => ApplyRuntimeSessionUnauthorizedOnMainThread(clearedSnap))
                .CallDeferred();
        }
    }
}
