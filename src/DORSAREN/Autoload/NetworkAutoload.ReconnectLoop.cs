/*
 * Handles an authoritative 401 session revocation, the per-frame heartbeat and transport-stall
 * watchdog, and the start and chaining of the reconnect loop. A 401 clears ClientStore and the
 * pending requests of the revoked connection generation on the main thread. It then either aborts
 * that socket at once or records a drain budget that _Process later closes. EnsureReconnect,
 * ResumeReconnect and the external-rollback path all go through StartReconnectLoopObserved, which
 * updates the live loop's URL, records a pending restart, or starts ReconnectLoopAsync. The
 * finally block of ReconnectLoopAsync consumes any pending restart. Shared state includes the
 * request tables guarded by _pendingGate, the preferred URL guarded by _reconnectPreferredUrlSync,
 * and the pending-restart and pending-drain fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Net;
using DORSAREN.Network;
using Godot;
using Lordemex.Contracts;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Serialization;
using Lordemex.SharedLogic.Network.Dto.Common;

namespace DORSAREN.Autoload;

/// <summary>
/// WebSocket Autoload · 长连接与请求-响应治理中枢
///
/// 维护单条全双工长连接，串联断线重连、401 会话撤销与心跳/传输卡死看门狗等链路。
/// </summary>
public partial class NetworkAutoload : Node
{
    /// <summary>
    /// 在主线程收敛权威 401 会话撤销：清理 ClientStore、取消待决请求，并按需排空或中止旧连接。
    /// </summary>
    private void ApplyRuntimeSessionUnauthorizedOnMainThread(SessionGenSnapshot clearedSnap)
    {
        // The method can run after the node was freed or left the tree; in that case nothing is
        // cleared or notified.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }
        var store = ClientStore.Instance;
        // Captured before the reconnect CTS is cancelled and the store cleared below, so the final
        // notification decision reflects the state when the 401 arrived.
        var wasReconnecting = IsReconnecting;
        var matchedLoggedIn = false;
        var matchedUncommittedLogin = false;
        // The callback runs only if RuntimeDataStore still considers this snapshot's 401 active.
        // With a session token, the logged-in session must match and be detached. With no token
        // and no account id, it counts as an uncommitted login. Any other state rejects it, and so
        // does a failed match, leading to the debug log and an early return.
        if (!RuntimeDataStore.TryExecuteIfUnauthorizedStillActive(clearedSnap, () =>
                                                                   {
                                                                       if (store is not null && !string.IsNullOrEmpty(store.SessionToken))
                                                                       {
                                                                           matchedLoggedIn = store.TryMatchAndDetachUnauthorizedSessionLocked(clearedSnap);
                                                                           return matchedLoggedIn;
                                                                       }
                                                                       // A null store counts as an uncommitted login as
                                                                       // well, so a 401 arriving before any ClientStore
                                                                       // exists is still applied.
                                                                       if (store is null || (string.IsNullOrEmpty(store.SessionToken) && store.AccountId is null))
                                                                       {
                                                                           matchedUncommittedLogin = true;
                                                                           return true;
                                                                       }
                                                                       return false;
                                                                   }, true)
            || !(matchedLoggedIn || matchedUncommittedLogin))
        {
            GameLog.D($"[NetworkAutoload] 忽略已被新代次/重连取代的延迟主线程 401 · clearedGen={clearedSnap.Generation} curGen={RuntimeDataStore.CurrentConnectionGen}");
            return;
        }
        // A positive ExternalConnectionGen ties the 401 to one socket generation; that generation
        // is recorded as rolled back and revoked before anything else is cleared.
        if (clearedSnap.ExternalConnectionGen > 0)
        {
            // 同步登记回滚代次并作废该连接代次
            Volatile.Write(ref _rolledBackLoginConnGen, clearedSnap.ExternalConnectionGen);
            MarkConnectionGenRevoked(clearedSnap.ExternalConnectionGen);
        }

        // Deferring the abort is only considered when the revoked generation is still the live
        // socket. Because of the && short-circuit, fatalGenIrrelevant stays false otherwise.
        var sameSocketUnauthorized =
            clearedSnap.ExternalConnectionGen > 0 && ClientConnectionGen == clearedSnap.ExternalConnectionGen;
        var fatalGenIrrelevant = false;
        var shouldDeferDrain = sameSocketUnauthorized && ShouldDeferForceAbortForDrain(clearedSnap.ExternalConnectionGen, out fatalGenIrrelevant);
        GameLog.W($"[NetworkAutoload] 收到权威 401 会话撤销通知 · account_id={clearedSnap.AccountId} gen={clearedSnap.Generation} extGen={clearedSnap.ExternalConnectionGen} committed={matchedLoggedIn} deferDrain={shouldDeferDrain} pendingInbound={_client.PendingInboundCount} · 清理 ClientStore、屏蔽业务推送并处理连接收口");
        ClearAllConfigReloadStateOnSessionReset();
        _authorityMoveOrder.ClearPendingReconnectTarget();
        ClientStore.Instance?.DiscardLoginPushBuffer(clearedSnap.ExternalConnectionGen > 0 ? clearedSnap.ExternalConnectionGen : null);
        ClearPendingReconnectRestart();
        // Cancelling the reconnect CTS makes any running loop end as Cancelled, which
        // ReconnectLoopAsync treats as a control boundary rather than a failure.
        CancelAndDispose(ref _reconnectCts);
        store?.Clear();

        if (clearedSnap.ExternalConnectionGen > 0)
        {
            // Only requests written on the revoked generation are cancelled; requests from other
            // generations stay pending.
            CancelAllPendingRequests(clearedSnap.ExternalConnectionGen);
            if (shouldDeferDrain)
            {
                // Registers the deferred drain that _Process enforces. The notify flag is fixed
                // now because the store has just been cleared and IsReconnecting may change later.
                Volatile.Write(ref _pendingUnauthorizedDrainGen, clearedSnap.ExternalConnectionGen);
                _pendingUnauthorizedDrainShouldNotify = matchedLoggedIn || wasReconnecting;
                _pendingUnauthorizedDrainCloseCode = 1008;
                _pendingUnauthorizedDrainReason = "http_unauthorized";
                // 基于推进前 Poll 基线启动冻结预算，避免旧 Poll 到新 Poll 间隙导致几乎零预算。
                if (fatalGenIrrelevant)
                {
                    // With both values zeroed, _Process skips its drain branch, because that
                    // branch requires a positive deadline, and goes on with the normal heartbeat
                    // and stall checks.
                    _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                    _pendingUnauthorizedDrainStartPollSeq = 0;
                    return;
                }
                // The baseline is the poll count now, so expiry in _Process needs both a later
                // completed poll and the deadline. For example, with a baseline of 7, the socket
                // is closed only once the count reaches 8 and the clock has passed the deadline.
                _pendingUnauthorizedDrainStartPollSeq = _client.CompletedPollDispatchIterations;
                _pendingUnauthorizedInboundDeadlineMonoMs = _clock.NowMs() + UnauthorizedInboundDrainBudgetMs;
                return;
            }
            // 401 仅证明未登录 ticket 无法换取连接，不证明当前传输已死 · 坏代掉期仍需补偿中止
            _client.ForceAbort(1008, "http_unauthorized", false, clearedSnap.ExternalConnectionGen);
        }

        // Only the non-deferred paths reach this point; the deferred path raises ReconnectFailed
        // later from _Process.
        if (matchedLoggedIn || wasReconnecting)
        {
            ReconnectFailed?.Invoke("登录会话已失效，请重新登录");
        }
    }

    /// <summary>按连接代次与 seq 取出并移除重连响应的顺序号 · 未登记时返回 0</summary>
    private long ConsumeReconnectResponseOrderSeq(long connGen, long seq)
    {
        // Shares _pendingGate with CancelAllPendingRequests. Removal means a second call with the
        // same (connGen, seq) key returns 0.
        lock (_pendingGate)
        {
            if (_reconnectResponseOrderSeqs.Remove((connGen, seq), out var orderSeq))
            {
                return orderSeq;
            }
        }
        return 0;
    }

    /// <summary>
    /// 取消待决请求：带 <paramref name="onlyConnectionGen"/> 时只摘除写代次匹配项（供外部 401 推进后的有界排空路径），
    /// 否则维持历史行为清空整表 · 断线/重连/Dispose 等场景保持不变。
    /// </summary>
    private void CancelAllPendingRequests(long? onlyConnectionGen = null)
    {
        // Handles are collected under the lock and cancelled after it is released, so
        // continuations run by Cancel or TrySetCanceled never execute while _pendingGate is held.
        var tasks = new List<(TaskCompletionSource<GameMessage>, OutboundCancellationHandle?)>();
        lock (_pendingGate)
        {
            // Pending entries are tuples of completion source, write generation and outbound
            // handle. Keys are gathered first because a Dictionary cannot be modified while it is
            // being enumerated.
            if (onlyConnectionGen is { } gen)
            {
                var removeSeqs = new List<long>();
                foreach (var kvp in _pendingRequests)
                {
                    if (kvp.Value.Item2 == gen)
                    {
                        removeSeqs.Add(kvp.Key);
                        tasks.Add((kvp.Value.Item1, kvp.Value.Item3));
                    }
                }
                foreach (var seq in removeSeqs)
                {
                    _pendingRequests.Remove(seq);
                }
                // The reconnect-order table is keyed by (connection gen, seq), so its entries for
                // the revoked generation are dropped in the same way.
                var orderRemove = new List<(long, long)>();
                foreach (var key in _reconnectResponseOrderSeqs.Keys)
                {
                    if (key.Item1 == gen)
                    {
                        orderRemove.Add(key);
                    }
                }
                foreach (var orderKey in orderRemove)
                {
                    _reconnectResponseOrderSeqs.Remove(orderKey);
                }
                // The permission RX-seq table uses the same (gen, seq) key and is pruned for the
                // same generation.
                var permissionRemove = new List<(long, long)>();
                foreach (var key in _permissionResponseRxSeqs.Keys)
                {
                    if (key.Item1 == gen)
                    {
                        permissionRemove.Add(key);
                    }
                }
                foreach (var permissionKey in permissionRemove)
                {
                    _permissionResponseRxSeqs.Remove(permissionKey);
                }
            }
            else
            {
                // Without a generation filter, every table is emptied, which is the path used for
                // disconnect, reconnect and dispose.
                foreach (var kvp in _pendingRequests.Values)
                {
                    tasks.Add((kvp.Item1, kvp.Item3));
                }
                _pendingRequests.Clear();
                _reconnectResponseOrderSeqs.Clear();
                _permissionResponseRxSeqs.Clear();
            }
        }
        foreach (var (tcs, outbound) in tasks)
        {
            // The outbound send is cancelled before the awaiting task is cancelled.
            outbound?.Cancel();
            tcs?.TrySetCanceled();
        }
    }

    /// <summary>推送系统聊天反馈至 UI 层日志仓库</summary>
    private void EmitSystem(string text)
    {
        // Every system message is both logged and raised as SystemChatMessage.
        GameLog.D($"[NetworkAutoload] {text}");
        SystemChatMessage?.Invoke(text);
    }

    /// <summary>登录等业务只需要一条非阻塞用户反馈 · 不暴露重连生命周期内部状态。</summary>
    public void PushSystemChat(string text) => EmitSystem(text);

    /// <summary>
    /// 探测型重连 · UI Tick 周期调用 · 满足三条件时静默启动状态机：
    /// ① 当前断线（Open 跳过）② 有 SessionToken（未登录跳过）③ 未在重连中
    /// </summary>
    public void EnsureReconnect()
    {
        var store = ClientStore.Instance;
        // IsOpen short-circuits first. The kicked coordinator then decides using token presence
        // and IsReconnecting, so a kick can veto an automatic reconnect.
        if (IsOpen || !_kickedCoordinator.ShouldStartAutoReconnect(store?.SessionToken is not null, IsReconnecting))
        {
            return;
        }
        EmitSystem("检测到未连接 · 立即尝试重连…");
        ReconnectStarted?.Invoke();
        StartReconnectLoopObserved();
    }

    /// <summary>
    /// <para><b>手动重连</b>（Login UI「立即重连」按钮触发）· 等价于 <see cref="EnsureReconnect"/> 但来自用户显式指令</para>
    /// <para><b>3s 冷却</b>：冷却期内的连续点击静默拒绝。</para>
    /// </summary>
    public void ResumeReconnect()
    {
        // The timestamp is updated before the IsReconnecting, IsOpen and kick checks, so even a
        // click that is refused later restarts the cooldown. For example, with a 3000 ms cooldown
        // and 1200 ms elapsed, the log shows 1.8s remaining.
        var currentMono = _clock.NowMs();
        var elapsed = currentMono - _lastManualResumeMonoMs;
        if (elapsed < ManualResumeCooldownMs)
        {
            var cooldownRemaining = (ManualResumeCooldownMs - elapsed) / 1000f;
            GameLog.D($"[NETWORK] ResumeReconnect 3s 冷却中 · 剩 {cooldownRemaining:F1}s · 静默拒");
            return;
        }
        _lastManualResumeMonoMs = currentMono;
        if (IsReconnecting || IsOpen)
        {
            return;
        }
        // 手动恢复仍遵循被踢的禁止原因 · 不得绕过踢下线边界。
        if (ClientStore.Instance?.SessionToken is null || _kickedCoordinator.IsKickedActive)
        {
            return;
        }
        // 手动恢复属于一次新的前台连接 · 接管旧踢出原因。
        _kickedCoordinator.OnNewConnectStarted();
        EmitSystem("用户手动恢复重连…");
        ReconnectStarted?.Invoke();
        StartReconnectLoopObserved();
    }

    /// <summary>
    /// 重连过程文字推送 · 同时 emit 系统聊天 + 进度事件，供 Login UI 同步展示
    /// </summary>
    private void EmitReconnectStatus(string text)
    {
        // 重连过程进度也进系统聊天反馈
        EmitSystem(text);
        // Progress text is sent both to system chat and to ReconnectProgress for the login screen.
        ReconnectProgress?.Invoke(text);
    }

    /// <summary>
    /// 心跳与传输层状态机并行巡检 · 单线程跑在 _Process（主线程）：
    /// ⓪ 外部 401 登记了排空预算时，只处理排空收口。
    /// ① 通讯口已 Open · 单调计时器累计未答 ping 超 60s → 强制判定僵死并以 1001 中止触发重连。
    /// ② 套接字卡在 Connecting/Closing 超阈值（登录阶段 2.5s，其余 10s）· 强制中止，斩断卡桩；
    ///    用 <c>_client.CurrentUrl</c>（实际生效端点）回填日志。
    /// </summary>
    public override void _Process(double delta)
    {
        // The 401 drain branch is checked first and always returns, so heartbeat and stall checks
        // are skipped while a drain budget is active.
        if (_client is null) { return; }
        var nowMono = _clock.NowMs();
        var connectionState = _client.State;
        var pendingUnauthorizedDrainGen = Volatile.Read(ref _pendingUnauthorizedDrainGen);
        if (pendingUnauthorizedDrainGen > 0 && _pendingUnauthorizedInboundDeadlineMonoMs > 0)
        {
            // Each check compares against the generation captured at drain start; once the client
            // has moved to another socket, the drain ends.
            var draining401Socket = ClientConnectionGen == pendingUnauthorizedDrainGen;
            var draining401DrainKnown = draining401Socket
                && (_client.IsDrainingRemoteClose || _client.IsActivelyDrainingClosePackets);
            // 仅在宿主真正跑过新的 Poll 轮次后才放行成功/错误收口 · 推进坏代的队首 401 自身就在旧 Poll 栈帧中。
            var hostPollAdvancedSinceDrainStart =
                _client.CompletedPollDispatchIterations > _pendingUnauthorizedDrainStartPollSeq;
            // An active kick takes precedence, so the pending drain state is dropped without
            // aborting the socket or notifying.
            if (_kickedCoordinator.IsKickedActive)
            {
                ClearPendingUnauthorizedDrainState();
                return;
            }
            // Once the client is itself draining a close, the deadline is zeroed so this branch
            // stops running; the recorded generation stays in place.
            if (draining401DrainKnown)
            {
                _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                _pendingUnauthorizedDrainStartPollSeq = 0;
                return;
            }
            // The drain is finished when the socket was replaced, is no longer open, or the budget
            // expired after at least one newer poll.
            if (!draining401Socket
                || connectionState != WebSocketPeer.State.Open
                || (hostPollAdvancedSinceDrainStart && nowMono >= _pendingUnauthorizedInboundDeadlineMonoMs))
            {
                // 401 晚到或预算耗尽前先补读壳体已拥有的 RX 帧 · 写入强制中断不会销毁已接收业务。
                if (draining401Socket
                    && connectionState == WebSocketPeer.State.Open
                    && _client.HasBufferedInboundPacketsOnMainThread)
                {
                    // Already-received frames are dispatched before the abort, so business data
                    // that arrived ahead of the 401 is not lost. Dispatching can trigger a kick or
                    // a remote close, hence the rechecks below.
                    _client.FlushBufferedInboundWithoutPollingOnMainThread(pendingUnauthorizedDrainGen);
                    if (_kickedCoordinator.IsKickedActive)
                    {
                        ClearPendingUnauthorizedDrainState();
                        return;
                    }
                    if (ClientConnectionGen == pendingUnauthorizedDrainGen
                        && (_client.IsDrainingRemoteClose || _client.IsActivelyDrainingClosePackets))
                    {
                        _pendingUnauthorizedInboundDeadlineMonoMs = 0;
                        _pendingUnauthorizedDrainStartPollSeq = 0;
                        return;
                    }
                }
                // These values are read before ClearPendingUnauthorizedDrainState, so the abort
                // and notification below use the values that were registered.
                var deferred401ShouldNotify = _pendingUnauthorizedDrainShouldNotify;
                var deferred401CloseCode = _pendingUnauthorizedDrainCloseCode;
                var deferred401Reason = _pendingUnauthorizedDrainReason;
                ClearPendingUnauthorizedDrainState();
                // The abort is sent only if the drained generation is still current and open; a
                // replaced socket is left alone.
                if (ClientConnectionGen == pendingUnauthorizedDrainGen && _client.State == WebSocketPeer.State.Open)
                {
                    _client.ForceAbort(
                        deferred401CloseCode,
                        deferred401Reason,
                        false,
                        pendingUnauthorizedDrainGen);
                }
                // The deferred ReconnectFailed is skipped if a kick became active during the
                // drain.
                if (!_kickedCoordinator.IsKickedActive && deferred401ShouldNotify)
                {
                    ReconnectFailed?.Invoke("登录会话已失效，请重新登录");
                }
            }
            return;
        }
        if (connectionState == WebSocketPeer.State.Open)
        {
            // On an open socket only the heartbeat runs. A timeout aborts with code 1001, UI
            // notification on, and the current generation.
            var heartbeatTick = _heartbeat.TickOpen(nowMono);
            if (heartbeatTick.TimedOut)
            {
                var expectedGen = ClientConnectionGen;
                GameLog.E($"[NetworkAutoload] 单调心跳超时 · 首个未答 ping 已持续 {heartbeatTick.UnansweredElapsedMs}ms (>={HeartbeatTimeoutMs}ms) · 强制中止僵尸传输触发重连 gen={expectedGen}");
                _heartbeat.OnDisconnected();
                _client.ForceAbort(1001, "heartbeat_timeout", true, expectedGen);
                return;
            }
            if (heartbeatTick.ShouldSendPing)
            {
                SendHeartbeatPing(nowMono, ClientConnectionGen);
            }
            return;
        }
        // && binds tighter than ||, so Closing counts only when it has no closing-drain packets.
        // Watching is also off while reconnecting, kicked or post-close draining.
        var watchingTransportStall = !IsReconnecting
            && !_kickedCoordinator.IsKickedActive
            && !_client.IsPostCloseDraining
            && (connectionState == WebSocketPeer.State.Connecting
                || connectionState == WebSocketPeer.State.Closing && !_client.HasClosingDrainPackets);
        // The shorter login threshold applies while waiting for a login connect, or while
        // Connecting without being logged in. Every other case uses TransportStallTimeoutMs.
        var stallThresholdMs = _isWaitingLoginConnect
            || (ClientStore.Instance?.IsLoggedIn != true && connectionState == WebSocketPeer.State.Connecting)
            ? LoginTransportStallTimeoutMs
            : TransportStallTimeoutMs;
        if (_heartbeat.TickNonOpenStall(nowMono, watchingTransportStall, stallThresholdMs))
        {
            var expectedGen = ClientConnectionGen;
            // When the coordinator suppresses auto reconnect, the stall abort does not notify the
            // UI.
            var notifyUi = !_kickedCoordinator.SuppressAutoReconnect;
            GameLog.E($"[NetworkAutoload] 底层传输卡死在 {connectionState} 超 {stallThresholdMs}ms · 看门狗强制中止破锁 gen={expectedGen} notify={notifyUi} url={_client.CurrentUrl}");
            _heartbeat.OnDisconnected();
            _client.ForceAbort(1001, "transport_stall_watchdog", notifyUi, expectedGen);
        }
    }

    /// <summary>发送一条 ping 心跳 · 服务端需回 pong 证明链路存活；expectedGen 与当前 gen 不一致则丢弃</summary>
    private void SendHeartbeatPing(long nowMono, long expectedGen)
    {
        // A ping for a stale generation or a closed socket is dropped before a sequence number is
        // consumed.
        if (!IsOpen || expectedGen != ClientConnectionGen)
        {
            return;
        }
        var heartbeatSeq = Interlocked.Increment(ref _seqCounter);
        // If the heartbeat tracker refuses to record the ping, nothing is sent, even though the
        // sequence number was already taken.
        if (!_heartbeat.MarkPingSent(nowMono, expectedGen, heartbeatSeq))
        {
            return;
        }
        var msg = new GameMessage
        {
            Type = "ping",
            Seq = heartbeatSeq,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Payload = NetworkSerializer.SerializeToElement<PingPongDto>(new PingPongDto { Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() })
        };
        var accepted = _client.Send(msg, expectedGen);
        // A failed send is only logged; the unanswered-ping start remains, so the heartbeat
        // timeout can still close the link.
        if (accepted != Error.Ok)
        {
            GameLog.W($"[NetworkAutoload] 心跳 Ping 发送失败 · err={accepted} · seq={heartbeatSeq} · gen={expectedGen}（保留未答起点等 60s 判死或断线事件）");
        }
    }

    /// <summary>
    /// Resets all four pending-restart fields together, so a later restart never reuses a stale
    /// URL, opSeq or generation.
    /// </summary>
    private void ClearPendingReconnectRestart()
    {
        _pendingReconnectRestart = false;
        _pendingReconnectRestartUrl = null;
        _pendingReconnectRestartOpSeq = 0;
        _pendingReconnectRestartConnGen = 0;
    }

    /// <summary>
    /// 外部同源 Connect 自回滚后恢复重连：旧重连任务仍在运行时登记待接力重开并取消旧循环，否则直接启动新循环。
    /// </summary>
    private void SchedulePendingReconnectRestartAfterExternalRollback(string? preferredUrl, long opSeq, long rolledBackActiveGen)
    {
        // While an old loop is still running, the restart is recorded and the old loop is
        // cancelled so its finally block can restart. The URL is replaced only if opSeq is 0 or
        // not older than the stored one. For example, with a stored opSeq of 5, an incoming 3
        // keeps the old URL, and an incoming 0 replaces it but leaves 5 stored.
        if (HasRunningReconnectTask())
        {
            _pendingReconnectRestart = true;
            _pendingReconnectRestartConnGen = rolledBackActiveGen;
            if (preferredUrl is not null
                && (opSeq == 0 || opSeq >= _pendingReconnectRestartOpSeq))
            {
                _pendingReconnectRestartUrl = preferredUrl;
                if (opSeq > 0)
                {
                    _pendingReconnectRestartOpSeq = opSeq;
                }
            }
            GameLog.W($"[NetworkAutoload] 外部同源 Connect 同步失败自回滚推进代次，已登记待接力重开并切换新重连循环 · opSeq={opSeq} gen={rolledBackActiveGen}");
            CancelAndDispose(ref _reconnectCts);
            return;
        }
        // With no running loop, a new loop starts directly only if the socket is down and the
        // coordinator allows it for a logged-in store.
        if (!IsOpen)
        {
            var store = ClientStore.Instance;
            if (_kickedCoordinator.ShouldStartAutoReconnect(store is not null && store.IsLoggedIn, false))
            {
                StartReconnectLoopObserved(preferredUrl, opSeq);
            }
        }
    }

    /// <summary>
    /// Returns an empty string, not null, when no preferred URL is set.
    /// </summary>
    private string ReadActiveReconnectPreferredUrl()
    {
        lock (_reconnectPreferredUrlSync)
        {
            return _activeReconnectPreferredUrl ?? string.Empty;
        }
    }

    /// <summary>
    /// 更新活跃重连的目标 URL · 带业务令牌时旧令牌不得覆盖新令牌。
    /// </summary>
    private void TryUpdateActiveReconnectPreferredUrl(string? url, long opSeq)
    {
        lock (_reconnectPreferredUrlSync)
        {
            if (url is null)
            {
                return;
            }
            // A positive opSeq older than the stored one is ignored. An opSeq of 0 is always
            // accepted but does not advance the stored value. For example, with a stored value of
            // 9, an incoming 8 is rejected and 9 is accepted.
            if (opSeq > 0 && opSeq < _activeReconnectPreferredUrlOpSeq)
            {
                return;
            }
            _activeReconnectPreferredUrl = url;
            if (opSeq > 0)
            {
                _activeReconnectPreferredUrlOpSeq = opSeq;
            }
        }
    }

    /// <summary>每场重连开始/结束时重置活跃目标 URL 与业务令牌。</summary>
    private void ResetActiveReconnectPreferredUrl(string? initialUrl, long initialOpSeq)
    {
        lock (_reconnectPreferredUrlSync)
        {
            _activeReconnectPreferredUrl = initialUrl;
            // A negative initial opSeq is stored as 0.
            _activeReconnectPreferredUrlOpSeq = initialOpSeq > 0 ? initialOpSeq : 0;
        }
    }

    private bool HasRunningReconnectTask()
        => _reconnectWatchdog.IsRunning || (_activeReconnectTask is not null && !_activeReconnectTask.IsCompleted);

    private bool IsActiveUncancelledReconnectLoop()
        => IsReconnecting
           && _reconnectCts is { IsCancellationRequested: false };

    /// <summary>延迟的 ConnectToServer 与活跃重连同源时并入该重连，只更新其目标 URL。</summary>
    private bool TryHandOffDeferredConnectToActiveReconnect(string? deferredUrl)
    {
        // A hand-off needs a live, uncancelled loop, no active kick and a logged-in store;
        // otherwise the caller handles the deferred connect itself.
        if (!IsActiveUncancelledReconnectLoop()
            || _kickedCoordinator.IsKickedActive)
        {
            return false;
        }

        var store = ClientStore.Instance;
        if (store is null || !store.IsLoggedIn)
        {
            return false;
        }
        // The fallback URL is used only for the origin check. The value passed on is deferredUrl
        // itself, so a null deferredUrl leaves the loop's URL unchanged but still returns true.
        var targetUrl = !string.IsNullOrEmpty(deferredUrl)
            ? deferredUrl
            : _client?.CurrentUrl ?? "ws://127.0.0.1:5000/ws";
        var targetOrigin = ServerOriginNormalizer.FromWsUrl(targetUrl);
        var httpOrigin = ServerOriginNormalizer.FromHttpUrl(ServerHttpBaseUrl);
        // 跨源目标不并入活跃重连。
        if (!string.IsNullOrEmpty(targetOrigin)
            && !string.IsNullOrEmpty(httpOrigin)
            && !ServerOriginNormalizer.AreSameOrigin(httpOrigin, targetOrigin))
        {
            return false;
        }
        // The client's last consumed deferred-connect opSeq orders this update against newer ones.
        var opSeq = _client?.LastConsumedDeferredConnectOpSeq ?? 0;
        TryUpdateActiveReconnectPreferredUrl(deferredUrl, opSeq);
        return true;
    }

    // ============================================================
    // 重连 Loop · 由 EnsureReconnect / ResumeReconnect 等在断线时拉起
    // 注意：Godot Task.Wait 阻塞主线程 → 用 fire-and-forget pattern · 异步推进状态
    // ============================================================

    private void StartReconnectLoopObserved(string? preferredConnectUrl = null, long preferredOpSeq = 0)
    {
        // 已有未取消的活跃重连：只更新其目标 URL。
        if (IsActiveUncancelledReconnectLoop())
        {
            // A live loop only takes the newer URL; a second loop is never started alongside it.
            if (preferredConnectUrl is not null)
            {
                TryUpdateActiveReconnectPreferredUrl(preferredConnectUrl, preferredOpSeq);
            }
            return;
        }

        // 旧重连任务尚未退出：登记待接力重开，由旧任务 finally 收口时启动。
        if (HasRunningReconnectTask())
        {
            // The restart records the current generation, so the finally block restarts only if no
            // newer socket replaced it.
            _pendingReconnectRestart = true;
            _pendingReconnectRestartConnGen = ClientConnectionGen;
            if (preferredConnectUrl is not null
                && (preferredOpSeq == 0 || preferredOpSeq >= _pendingReconnectRestartOpSeq))
            {
                _pendingReconnectRestartUrl = preferredConnectUrl;
                if (preferredOpSeq > 0)
                {
                    _pendingReconnectRestartOpSeq = preferredOpSeq;
                }
            }
            GameLog.D($"[NetworkAutoload] 旧重连任务尚未完全退出，登记待接力重开状态等待收口 · isRunning={_reconnectWatchdog.IsRunning} gen={_pendingReconnectRestartConnGen}");
            return;
        }

        // The fresh-start path resets restart and URL state, then links a new CTS to the lifecycle
        // token, creating that token if needed.
        ClearPendingReconnectRestart();
        ResetActiveReconnectPreferredUrl(preferredConnectUrl, preferredOpSeq);
        CancelAndDispose(ref _reconnectCts);
        var lifecycle = _lifecycleCts ??= new CancellationTokenSource();
        _reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(lifecycle.Token);
        // The loop id lets the finally block tell whether it still owns the active-task fields.
        var loopId = Interlocked.Increment(ref _reconnectLoopSeq);
        _activeReconnectLoopId = loopId;
        // The task is observed rather than awaited. If the loop returns synchronously, for example
        // with no token, its finally block runs before the next line, which then stores an already
        // completed task that HasRunningReconnectTask ignores.
        var loopTask = ReconnectLoopAsync(_reconnectCts.Token, loopId);
        _activeReconnectTask = loopTask;
        RunObservedAsync(loopTask, nameof(ReconnectLoopAsync));
    }

    /// <summary>有 Token 时运行重连看门狗，并按结果收口：超时、会话失效或重连成功。</summary>
    private async Task ReconnectLoopAsync(CancellationToken ct, long loopId)
    {
        try
        {
            // Without a session token the loop ends at once, but the finally block still runs and
            // can consume a pending restart.
            if (ClientStore.Instance?.SessionToken is null)
            {
                return;
            }
            _reconnectStartedAt = DateTime.UtcNow;
            var transport = new NetworkReconnectTransport(this);
            ReconnectLoopOutcome outcome;
            try
            {
                outcome = await _reconnectWatchdog.RunAsync(transport, _clock, ct);
            }
            catch
            {
                // 成功回调可能已提交本机代次 · 异常不能留下旧的待操作墓碑。
                if (transport.LastSuccessOrderSeq > 0)
                {
                    _authorityMoveOrder.ClearPendingReconnectTarget(transport.LastSuccessAttemptGen, transport.LastSuccessOrderSeq);
                }
                throw;
            }
            // Only Cancelled keeps the registered pending target; every other outcome clears it
            // using the attempt's generation and order seq.
            if (outcome != ReconnectLoopOutcome.Cancelled && transport.LastSuccessOrderSeq > 0)
            {
                // 非取消的结果都是本次操作的终局 · 立即释放本次成功登记的待操作墓碑。
                _authorityMoveOrder.ClearPendingReconnectTarget(transport.LastSuccessAttemptGen, transport.LastSuccessOrderSeq);
            }
            switch (outcome)
            {
                case ReconnectLoopOutcome.Cancelled:
                    // 取消是接管/断开/外部 401 的控制边界，不能被误判为“找不到服务器”。
                    break;
                // A timeout informs the kicked coordinator and raises ConnectionLost.
                case ReconnectLoopOutcome.TimedOut:
                    _kickedCoordinator.OnReconnectTimedOut();
                    ConnectionLost?.Invoke();
                    break;
                // An invalid session resets config reload, pending targets and the store, and
                // unbinds the static-data token with an empty token, seq 0 and the current
                // generation.
                case ReconnectLoopOutcome.FatalSessionInvalid:
                    ClearAllConfigReloadStateOnSessionReset();
                    _authorityMoveOrder.ClearPendingReconnectTarget();
                    EmitSystem("会话已失效 · 请重新登录");
                    ClientStore.Instance?.Clear();
                    StaticDataClient.BindSessionToken(null, 0, ClientConnectionGen);
                    ReconnectFailed?.Invoke("会话失效");
                    break;
                case ReconnectLoopOutcome.Reconnected:
                    // Reconnected is applied only when the transport recorded a success DTO,
                    // together with its generation, order seq, session snapshot and the loop's
                    // token.
                    if (transport.LastSuccessDto is not null)
                    {
                        ApplySuccessfulReconnect(transport.LastSuccessDto,
                            transport.LastSuccessAttemptGen,
                            transport.LastSuccessOrderSeq,
                            transport.LastSuccessSessionSnapshot,
                            ct);
                    }
                    break;
            }
        }
        finally
        {
            // A superseded loop must not clear the active task or URL that belong to a newer loop.
            if (_activeReconnectLoopId == loopId)
            {
                _activeReconnectTask = null;
                ResetActiveReconnectPreferredUrl(null, 0);
            }
            // The pending restart is consumed and cleared whether or not a restart follows.
            if (_pendingReconnectRestart)
            {
                var restartUrl = _pendingReconnectRestartUrl;
                var restartOpSeq = _pendingReconnectRestartOpSeq;
                var restartConnGen = _pendingReconnectRestartConnGen;
                ClearPendingReconnectRestart();
                var store = ClientStore.Instance;
                // The restart needs a logged-in store, a valid node and a lifecycle that is not
                // cancelled.
                var mayRestartReconnect = store is not null
                    && store.IsLoggedIn
                    && GodotObject.IsInstanceValid(this)
                    && _lifecycleCts?.IsCancellationRequested != true;
                // 仍未打开且登记时的连接代次未被取代，才接力重开。
                var transportStillDown = !IsOpen
                    && (_client.State != WebSocketPeer.State.Connecting || _client.IsDrainingRemoteClose)
                    && (restartConnGen <= 0 || ClientConnectionGen == restartConnGen);
                // The running-loop checks are repeated so a restart never duplicates a loop
                // started while this one was finishing.
                if (mayRestartReconnect
                    && transportStillDown
                    && !_reconnectWatchdog.IsRunning
                    && !IsActiveUncancelledReconnectLoop()
                    && !HasRunningReconnectTask()
                    && _kickedCoordinator.ShouldStartAutoReconnect(true, false))
                {
                    GameLog.I($"[NetworkAutoload] 旧重连任务已退出，按最新状态接力重开自动重连循环 · gen={ClientConnectionGen} opSeq={restartOpSeq}");
                    StartReconnectLoopObserved(restartUrl, restartOpSeq);
                }
            }
        }
    }
}
