/*
 * Runs one reconnect session against an IClientReconnectTransport, timing every step from an
 * injected monotonic clock against a total budget taken from Options. RunAsync keeps a connection
 * generation it treats as its own (ownedGen). On each pass it re-checks the session, origin and
 * generation, backs off by ComputeBackoffMs, starts a connect, polls until the connection opens
 * and then sends the reconnect RPC. Whenever the transport is draining a remote close,
 * WaitWhileDrainingRemoteCloseAsync waits the drain out, and its result is mapped to a loop
 * outcome. A generation change the loop did not cause ends the run as Cancelled, unless
 * IsSelfRecoverableGenAdvance accepts it as a finished drain or retire of the expected generation.
 * IsRunning, StartedAtMonoMs and AttemptCount are set per run and read by GetElapsedSeconds and by
 * callers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DORSAREN.Network
{
    /// <summary>
    /// Holds per-run state in its properties, so one instance drives at most one RunAsync at a
    /// time; a call made while a run is active is turned away by the IsRunning guard.
    /// </summary>
    public sealed class ClientReconnectWatchdog
    {
        /// <summary>
        /// Result of WaitWhileDrainingRemoteCloseAsync. Completed means only that the drain ended
        /// or was cut short by the stall abort, not that the connection recovered, so callers still
        /// check the session and generation after it.
        /// </summary>
        private enum DrainWaitOutcome
        {
            Completed,
            Cancelled,
            TimedOut
        }

        /// <summary>
        /// Fixed at construction; every timeout, poll interval and backoff bound used by the loop
        /// and the drain wait is read from here.
        /// </summary>
        public ClientReconnectOptions Options { get; }
        /// <summary>
        /// True from the point RunAsync passes its entry guards until its finally block runs; while
        /// it is false, GetElapsedSeconds reports 0.
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Clock reading taken when the current run started; each budget check measures from it, so
        /// the clock passed to GetElapsedSeconds must read on the same timeline as the one given to
        /// RunAsync.
        /// </summary>
        public long StartedAtMonoMs { get; private set; }
        /// <summary>
        /// Incremented just before each backoff, so the first attempt is number 1. It is reset to 0
        /// when a run starts and when it reconnects, so after a failed run it still holds that
        /// run's last attempt number.
        /// </summary>
        public int AttemptCount { get; private set; }

        public ClientReconnectWatchdog(ClientReconnectOptions options = null)
        {
            // When no options are given, each watchdog builds its own default set; the meaning of
            // each positional argument is defined by ClientReconnectOptions.
            Options = options ?? new ClientReconnectOptions(1000, 5000, 120000L, 5000L, 100, 5000, 10000L);
        }

        /// <summary>
        /// Doubles InitialBackoffMs for each attempt after the first, capped at MaxBackoffMs. With
        /// an initial value of 1000 and a maximum of 5000, attempts 1 to 4 give 1000, 2000, 4000
        /// and 5000; attempt numbers of 0 or below take the first branch.
        /// </summary>
        public int ComputeBackoffMs(int attemptNumber)
        {
            if (attemptNumber <= 1)
            {
                return Math.Min(Options.InitialBackoffMs, Options.MaxBackoffMs);
            }

            // The exponent stops at 10, and the shift is done in long, so a large attempt number
            // cannot overflow the product before the cap is applied.
            int exp = Math.Min(attemptNumber - 1, 10);
            // Casting back to int stays in range because the result is never larger than
            // MaxBackoffMs.
            return (int)Math.Min((long)Options.InitialBackoffMs << exp, Options.MaxBackoffMs);
        }

        public double GetElapsedSeconds(IMonotonicClock clock)
        {
            if (!IsRunning)
            {
                return 0;
            }
            // Max turns a clock reading earlier than the start into 0 instead of a negative value;
            // 2500 ms since the start reads as 2.5 seconds.
            return Math.Max(0, (clock.NowMs() - StartedAtMonoMs) / 1000.0);
        }

        /// <summary>
        /// 远端主动断开排空结束后的世代，是否为本会话看门狗可自愈续跑的场景。
        /// <list type="bullet">
        /// <item>正规路径：排空完成后 gen 推进，此时
        /// <see cref="IClientReconnectTransport.IsClosed"/> 为真、<see cref="IClientReconnectTransport.IsDrainingRemoteClose"/> 为假。</item>
        /// <item>后台排空收口变体：<c>LastCompletedDrainPeerGen == expectedPeerGen</c>，或 (<c>LastRetiredPeerGen == expectedPeerGen</c> 且
        /// <c>LastRetireKind ∈ {RemoteCloseDrainCompleted, SelfTransportAbort}</c>)。
        /// 此时应把 <c>ownedGen</c> 对齐到当前 gen 并继续重连，不当成外部取消。</item>
        /// </list>
        /// </summary>
        private static bool IsSelfRecoverableGenAdvance(IClientReconnectTransport transport, long expectedPeerGen)
        {
            // A generation of 0 or below never qualifies. The transport must also be closed, not
            // open, and no longer draining before the drain and retire records are compared at
            // all.
            if (expectedPeerGen <= 0 || !transport.IsClosed || transport.IsOpen || transport.IsDrainingRemoteClose)
                return false;
            if (transport.LastCompletedDrainPeerGen == expectedPeerGen)
                return true;
            // A retire of the expected generation qualifies only for these two kinds; any other
            // kind returns false, and callers then end the run as Cancelled.
            return transport.LastRetiredPeerGen == expectedPeerGen
                   && (transport.LastRetireKind == PeerRetireKind.RemoteCloseDrainCompleted
                       || transport.LastRetireKind == PeerRetireKind.SelfTransportAbort);
        }

        /// <summary>
        /// 远端关闭排空期间整段等待排空结束，再回到调用方重新检查世代是否仍归属本次尝试。
        /// 总预算耗尽返回 TimedOut；取消返回 Cancelled；非主动排空时停滞超过
        /// <c>ClosingStallTimeoutMs</c> 则强制终止传输并返回 Completed。
        /// </summary>
        private async Task<DrainWaitOutcome> WaitWhileDrainingRemoteCloseAsync(
            IClientReconnectTransport transport,
            IMonotonicClock clock,
            CancellationToken ct)
        {
            // Null while no stall is being timed. It is set on the first pass without an active
            // drain and cleared whenever an active drain shows again, so the stall window starts
            // over after each active phase.
            long? closingStallStartedAtMs = null;
            // The loop also exits when the session stops being valid. That exit returns Completed,
            // and each caller then checks HasValidSession itself.
            while (transport.IsDrainingRemoteClose && !ct.IsCancellationRequested && transport.HasValidSession)
            {
                long nowMs = clock.NowMs();
                // Elapsed time is counted from the start of the run, not from entry here, so a
                // drain that begins near the end of the budget times out quickly.
                long elapsedMs = Math.Max(0, nowMs - StartedAtMonoMs);
                if (elapsedMs >= Options.TotalTimeoutMs)
                {
                    transport.ReportProgress(AttemptCount, elapsedMs, Options.TotalTimeoutMs,
                        $"已尝试重连 {elapsedMs / 1000} 秒仍未成功 · 请选择操作");
                    return DrainWaitOutcome.TimedOut;
                }

                // 主动排空分支：等待排空结束是自愈的，不触发停滞计时。
                if (transport.IsPostCloseDraining || transport.IsActivelyDrainingClosePackets)
                {
                    closingStallStartedAtMs = null;
                }
                else if (Options.ClosingStallTimeoutMs > 0)
                {
                    // ??= records the stall start only once per stall period, and later passes
                    // keep that first moment.
                    long stallStart = closingStallStartedAtMs
                                      ??= nowMs;
                    // With a 5000 ms stall limit and a stall first seen at 10000 ms, the abort
                    // fires on the first pass at or after 15000 ms.
                    if (nowMs - stallStart >= Options.ClosingStallTimeoutMs)
                    {
                        // The abort is scoped to the generation read just now, so it leaves a
                        // newer connection alone. Returning Completed sends the caller back to its
                        // generation checks.
                        long gen = transport.CurrentConnectionGen;
                        transport.ForceAbortTransport(1001, "reconnect_closing_stall", gen);
                        return DrainWaitOutcome.Completed;
                    }
                }
                long remainingMs = Options.TotalTimeoutMs - elapsedMs;
                // Each sleep is at most one poll interval, never longer than the budget that is
                // left, and at least 1 ms. With an interval of 100 and 40 ms of budget left, the
                // sleep is 40 ms.
                int sliceMs = (int)Math.Min(Options.OpenPollIntervalMs, Math.Max(1, remainingMs));
                try
                {
                    await transport.DelayAsync(sliceMs, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation raised through ct maps to Cancelled; any other exception
                    // from DelayAsync propagates to RunAsync.
                    return DrainWaitOutcome.Cancelled;
                }
            }

            // After the loop ends, ct alone decides between Cancelled and Completed.
            return ct.IsCancellationRequested
                ? DrainWaitOutcome.Cancelled
                : DrainWaitOutcome.Completed;
        }

        /// <summary>
        /// Ends with Reconnected only after an Ok RPC on an attempt whose connection is still open.
        /// Every other exit is NoSession, FatalSessionInvalid, TimedOut or Cancelled, and
        /// cancellation through ct is returned as Cancelled instead of being thrown.
        /// </summary>
        public async Task<ReconnectLoopOutcome> RunAsync(
            IClientReconnectTransport transport,
            IMonotonicClock clock,
            CancellationToken ct)
        {
            // A call made while another run is active returns Cancelled without touching that
            // run's state.
            if (IsRunning)
            {
                return ReconnectLoopOutcome.Cancelled;
            }
            if (!transport.HasValidSession)
            {
                return ReconnectLoopOutcome.NoSession;
            }
            if (!transport.IsSessionOriginMatchingCurrentServer)
            {
                return ReconnectLoopOutcome.FatalSessionInvalid;
            }

            // State is reset here, so elapsed time and attempt numbering start over for each run.
            IsRunning = true;
            StartedAtMonoMs = clock.NowMs();
            AttemptCount = 0;
            // ownedGen begins as the generation current at entry. Any later change to
            // CurrentConnectionGen that is not adopted through the checks below ends the run.
            long ownedGen = transport.CurrentConnectionGen;

            try
            {
                // Order on each pass: session and origin checks, drain wait, generation check,
                // budget check, abort of a leftover transport, backoff, the same checks again,
                // then one connect attempt inside the try block.
                while (!ct.IsCancellationRequested)
                {
                    if (!transport.HasValidSession)
                    {
                        return ReconnectLoopOutcome.NoSession;
                    }
                    if (!transport.IsSessionOriginMatchingCurrentServer)
                    {
                        return ReconnectLoopOutcome.FatalSessionInvalid;
                    }

                    if (transport.IsDrainingRemoteClose)
                    {
                        DrainWaitOutcome drained = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                        if (drained == DrainWaitOutcome.Cancelled)
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        if (drained == DrainWaitOutcome.TimedOut)
                        {
                            // 总预算已耗尽，对外只表达重连超时。
                            return ReconnectLoopOutcome.TimedOut;
                        }
                        if (!transport.HasValidSession)
                        {
                            return ReconnectLoopOutcome.NoSession;
                        }
                        // After a drain that finished for ownedGen, the new generation is adopted
                        // so the check below does not read it as a takeover by someone else.
                        if (IsSelfRecoverableGenAdvance(transport, ownedGen))
                        {
                            ownedGen = transport.CurrentConnectionGen;
                        }
                    }

                    if (transport.CurrentConnectionGen != ownedGen)
                    {
                        if (IsSelfRecoverableGenAdvance(transport, ownedGen))
                        {
                            ownedGen = transport.CurrentConnectionGen;
                        }
                        else
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                    }

                    // Max keeps a clock reading earlier than the start from giving a negative
                    // elapsed time.
                    long elapsedMs = Math.Max(0, clock.NowMs() - StartedAtMonoMs);
                    if (elapsedMs >= Options.TotalTimeoutMs)
                    {
                        transport.ReportProgress(AttemptCount, elapsedMs, Options.TotalTimeoutMs,
                            $"已尝试重连 {elapsedMs / 1000} 秒仍未成功 · 请选择操作");
                        return ReconnectLoopOutcome.TimedOut;
                    }

                    // A transport that is open or not yet closed, and is not draining, is left
                    // over from an earlier generation. It is aborted by ownedGen so that only that
                    // generation is affected, and if it still is not closed afterward the run ends
                    // as Cancelled.
                    if ((transport.IsOpen || !transport.IsClosed) && !transport.IsDrainingRemoteClose)
                    {
                        transport.ForceAbortTransport(1001, "reconnect_watchdog_break_zombie", ownedGen);
                        if (!transport.IsClosed)
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        // The abort may move the generation forward; adopting the current value
                        // keeps the loop's own abort from looking like a takeover.
                        ownedGen = transport.CurrentConnectionGen;
                    }

                    AttemptCount++;
                    int baseBackoff = ComputeBackoffMs(AttemptCount);
                    // With a base of 4000 ms and 2500 ms of budget left, the wait is 2500 ms, and
                    // the budget check after the wait then ends the run as TimedOut.
                    long remainingBudgetMs = Math.Max(0, Options.TotalTimeoutMs - elapsedMs);
                    // 退避不超过剩余总预算，避免总耗时超出重连窗口。
                    int backoffMs = (int)Math.Min(baseBackoff, remainingBudgetMs);
                    transport.ReportProgress(AttemptCount, elapsedMs, Options.TotalTimeoutMs,
                        $"正在重连服务器… (尝试 {AttemptCount} · 已耗 {elapsedMs / 1000}s/{Options.TotalTimeoutMs / 1000}s)");

                    // The delay is skipped only when the computed backoff is zero or less.
                    if (backoffMs > 0)
                    {
                        try
                        {
                            await transport.DelayAsync(backoffMs, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                    }

                    // The backoff gives the session, origin or generation time to change, so each
                    // check runs again before connecting.
                    if (ct.IsCancellationRequested)
                    {
                        return ReconnectLoopOutcome.Cancelled;
                    }
                    if (!transport.HasValidSession)
                    {
                        return ReconnectLoopOutcome.NoSession;
                    }
                    if (!transport.IsSessionOriginMatchingCurrentServer)
                    {
                        return ReconnectLoopOutcome.FatalSessionInvalid;
                    }
                    if (transport.CurrentConnectionGen != ownedGen)
                    {
                        if (IsSelfRecoverableGenAdvance(transport, ownedGen))
                        {
                            ownedGen = transport.CurrentConnectionGen;
                        }
                        else
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                    }

                    // Elapsed time is measured again because the backoff used part of the budget.
                    elapsedMs = Math.Max(0, clock.NowMs() - StartedAtMonoMs);
                    if (elapsedMs >= Options.TotalTimeoutMs)
                    {
                        transport.ReportProgress(AttemptCount, elapsedMs, Options.TotalTimeoutMs,
                            $"已尝试重连 {elapsedMs / 1000} 秒仍未成功 · 请选择操作");
                        return ReconnectLoopOutcome.TimedOut;
                    }

                    // attemptGen stays 0 and hasAttemptGen stays false until a generation is
                    // handed out. The catch block relies on hasAttemptGen to decide whether this
                    // attempt has a connection to clean up.
                    long attemptGen = 0;
                    bool hasAttemptGen = false;
                    try
                    {
                        // This repeats the leftover-transport abort, because a connection may have
                        // appeared during the backoff.
                        if ((transport.IsOpen || !transport.IsClosed) && !transport.IsDrainingRemoteClose)
                        {
                            transport.ForceAbortTransport(1001, "reconnect_pre_connect_abort", ownedGen);
                            if (!transport.IsClosed)
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                            ownedGen = transport.CurrentConnectionGen;
                        }

                        // If the transport does not override this overload, the interface's
                        // version calls the two-out overload and sets connectOpSeq and
                        // rolledBackActiveGen to 0, so the rollback branch below never applies.
                        if (!transport.TryBeginConnect(out attemptGen, out string beginError, out long connectOpSeq, out long rolledBackActiveGen))
                        {
                            // TryBeginConnect 若已分配世代但未能开始，需立即终止该世代并对齐到当前世代。
                            hasAttemptGen = attemptGen > 0;
                            if (hasAttemptGen)
                            {
                                ownedGen = attemptGen;
                                // The abort is scoped to the attempt's generation; ownedGen then
                                // takes whatever generation is current after the abort.
                                transport.ForceAbortTransport(1001, "reconnect_connect_err", attemptGen);
                                ownedGen = transport.CurrentConnectionGen;
                            }
                            else if (rolledBackActiveGen > 0 && connectOpSeq > 0 &&
                                     transport.IsConnectControlOpStillCurrent(connectOpSeq) &&
                                     transport.CurrentConnectionGen == rolledBackActiveGen)
                            {
                                // attemptGen 未分配：只在控制窗口仍属本次 Begin 且 ActiveGen 仍对账到回退值时
                                // 把 ownedGen 回刷到回退世代。若已被新会话覆盖，不能把旧 ownedGen 盖到新世代上。
                                ownedGen = rolledBackActiveGen;
                            }
                            transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs,
                                $"连接失败 ({beginError ?? "err"}) · 退避后重试");
                            // continue returns to the top of the loop, which runs every check
                            // again and backs off with the next attempt number before retrying.
                            continue;
                        }
                        hasAttemptGen = true;
                        // From here the attempt's generation is the one the loop owns.
                        ownedGen = attemptGen;

                        long openWaitStart = clock.NowMs();
                        // Polls until the attempt's connection opens, the generation changes, a
                        // remote-close drain starts, or either the per-attempt open wait or the
                        // total budget runs out. The checks after the loop tell these cases apart.
                        while (!transport.IsOpenForAttempt(attemptGen) && transport.CurrentConnectionGen == attemptGen && !transport.IsDrainingRemoteClose
                               && clock.NowMs() - openWaitStart < Options.OpenWaitTimeoutMs
                               && clock.NowMs() - StartedAtMonoMs < Options.TotalTimeoutMs)
                        {
                            // Throws when cancelled; the ct-filtered catch below turns that into
                            // Cancelled.
                            ct.ThrowIfCancellationRequested();
                            long remainingTotalMs = Options.TotalTimeoutMs - Math.Max(0, clock.NowMs() - StartedAtMonoMs);
                            long remainingOpenWaitMs = Options.OpenWaitTimeoutMs - Math.Max(0, clock.NowMs() - openWaitStart);
                            // The slice is the smaller of the poll interval and whichever budget
                            // is closer to running out, at least 1 ms. With an interval of 100,
                            // 3000 ms of total budget left and 60 ms of open wait left, the slice
                            // is 60 ms.
                            int sliceMs = (int)Math.Min(Options.OpenPollIntervalMs, Math.Max(1, Math.Min(remainingTotalMs, remainingOpenWaitMs)));
                            await transport.DelayAsync(sliceMs, ct);
                        }

                        if (ct.IsCancellationRequested)
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        if (transport.IsDrainingRemoteClose)
                        {
                            DrainWaitOutcome drainedDuringOpen = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                            if (drainedDuringOpen == DrainWaitOutcome.Cancelled)
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                            if (drainedDuringOpen == DrainWaitOutcome.TimedOut)
                            {
                                return ReconnectLoopOutcome.TimedOut;
                            }
                            if (!transport.HasValidSession)
                            {
                                return ReconnectLoopOutcome.NoSession;
                            }
                            // The check uses attemptGen because the drain concerns the connection
                            // this attempt started.
                            if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                ownedGen = transport.CurrentConnectionGen;
                                transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs,
                                    "重连尝试对端断开 · 退避后重试");
                                continue;
                            }
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        // The generation moved during the open wait without a drain in progress.
                        if (transport.CurrentConnectionGen != attemptGen)
                        {
                            if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                ownedGen = transport.CurrentConnectionGen;
                                transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs,
                                    "重连握手中断 · 退避后重试");
                                continue;
                            }
                            return ReconnectLoopOutcome.Cancelled;
                        }

                        // Taken once here; it decides whether an RPC is still possible and also
                        // caps the RPC timeout below.
                        long totalRemainingBeforeRpc = Options.TotalTimeoutMs - Math.Max(0, clock.NowMs() - StartedAtMonoMs);
                        if (totalRemainingBeforeRpc <= 0)
                        {
                            transport.ForceAbortTransport(1001, "reconnect_total_timeout_before_rpc", attemptGen);
                            ownedGen = transport.CurrentConnectionGen;
                            // Once the budget is spent, continue leads to the budget check at the
                            // top of the loop, which reports TimedOut.
                            continue;
                        }

                        // The open wait ended on its own timeout, so the attempt is aborted and
                        // retried after backoff.
                        if (!transport.IsOpenForAttempt(attemptGen))
                        {
                            transport.ForceAbortTransport(1001, "reconnect_open_timeout", attemptGen);
                            ownedGen = transport.CurrentConnectionGen;
                            transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs, "连接打开超时 · 退避后重试");
                            continue;
                        }

                        if (!transport.IsSessionOriginMatchingCurrentServer)
                        {
                            // Unlike the retry aborts, which use code 1001, this abort uses code
                            // 1000 and ends the run.
                            transport.ForceAbortTransport(1000, "reconnect_origin_mismatch", attemptGen);
                            return ReconnectLoopOutcome.FatalSessionInvalid;
                        }

                        // With an RpcTimeoutMs of 5000 and 3000 ms of budget left, the RPC gets
                        // 3000 ms. The cast is safe because the value never exceeds RpcTimeoutMs.
                        int rpcTimeout = (int)Math.Min(Options.RpcTimeoutMs, totalRemainingBeforeRpc);
                        ReconnectRpcOutcome rpc = await transport.SendReconnectRpcAsync(attemptGen, rpcTimeout, ct);
                        // Cancellation is checked right after the RPC, so a result that arrives
                        // late after cancellation is ignored.
                        if (ct.IsCancellationRequested)
                        {
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        if (rpc.Status == ReconnectAttemptRpcStatus.Ok)
                        {
                            // RPC 完成期间连接可能已被对端关闭并推进 gen，成功后必须再验 gen，否则会盲记 Reconnected。
                            long okElapsedMs = Math.Max(0, clock.NowMs() - StartedAtMonoMs);
                            // A success that arrives after the budget still counts as TimedOut.
                            // The attempt is aborted unless a remote-close drain is already in
                            // progress.
                            if (okElapsedMs >= Options.TotalTimeoutMs)
                            {
                                if (!transport.IsDrainingRemoteClose)
                                {
                                    transport.ForceAbortTransport(1001, "reconnect_total_timeout_after_rpc", attemptGen);
                                }
                                transport.ReportProgress(AttemptCount, okElapsedMs, Options.TotalTimeoutMs,
                                    $"已尝试重连 {okElapsedMs / 1000} 秒仍未成功 · 请选择操作");
                                return ReconnectLoopOutcome.TimedOut;
                            }
                            // Ok alone is not enough; the attempt's connection must still be open
                            // for the run to report Reconnected.
                            if (!transport.IsOpenForAttempt(attemptGen))
                            {
                                // 重连成功响应后立刻收到对端关闭：等待排空结束，不能把本次重连误判为外部取消。
                                if (transport.IsDrainingRemoteClose)
                                {
                                    DrainWaitOutcome drainedAfterOk = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                                    if (drainedAfterOk == DrainWaitOutcome.Cancelled)
                                    {
                                        return ReconnectLoopOutcome.Cancelled;
                                    }
                                    if (drainedAfterOk == DrainWaitOutcome.TimedOut)
                                    {
                                        return ReconnectLoopOutcome.TimedOut;
                                    }
                                    if (!transport.HasValidSession)
                                    {
                                        return ReconnectLoopOutcome.NoSession;
                                    }
                                    if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                                    {
                                        ownedGen = transport.CurrentConnectionGen;
                                        transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs,
                                            "重连成功瞬间连接排空断开 · 继续退避重试");
                                        continue;
                                    }
                                    return ReconnectLoopOutcome.Cancelled;
                                }
                                if (transport.CurrentConnectionGen != attemptGen)
                                {
                                    if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                                    {
                                        ownedGen = transport.CurrentConnectionGen;
                                        transport.ReportProgress(AttemptCount, okElapsedMs, Options.TotalTimeoutMs,
                                            "重连成功瞬间连接中断 · 继续退避重试");
                                        continue;
                                    }
                                    return ReconnectLoopOutcome.Cancelled;
                                }
                                // The generation is unchanged, and the connection is neither open
                                // nor draining, so the attempt is aborted and retried.
                                transport.ForceAbortTransport(1001, "reconnect_closed_same_frame_as_ok", attemptGen);
                                ownedGen = transport.CurrentConnectionGen;
                                transport.ReportProgress(AttemptCount, okElapsedMs, Options.TotalTimeoutMs,
                                    "重连成功瞬间连接中断 · 继续退避重试");
                                continue;
                            }

                            // AttemptCount is reset only on this path, so a caller reading it
                            // after Reconnected sees 0.
                            AttemptCount = 0;
                            return ReconnectLoopOutcome.Reconnected;
                        }

                        if (rpc.Status == ReconnectAttemptRpcStatus.FatalSessionInvalid)
                        {
                            // Before a fatal result is reported, any drain is waited out and the
                            // generation checked, so that a takeover by another connection still
                            // reads as Cancelled.
                            if (transport.IsDrainingRemoteClose)
                            {
                                DrainWaitOutcome drainedAfterFatal = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                                if (drainedAfterFatal == DrainWaitOutcome.Cancelled)
                                {
                                    return ReconnectLoopOutcome.Cancelled;
                                }
                                if (drainedAfterFatal == DrainWaitOutcome.TimedOut)
                                {
                                    return ReconnectLoopOutcome.TimedOut;
                                }
                            }

                            if (!transport.HasValidSession)
                            {
                                return ReconnectLoopOutcome.NoSession;
                            }
                            if (transport.CurrentConnectionGen != attemptGen && !IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                            // The abort is sent only when the attempt's generation is still
                            // current and not draining, so it cannot close a newer connection.
                            if (!transport.IsDrainingRemoteClose && transport.CurrentConnectionGen == attemptGen)
                            {
                                transport.ForceAbortTransport(1000, "reconnect_session_invalid", attemptGen);
                            }
                            return ReconnectLoopOutcome.FatalSessionInvalid;
                        }

                        // Any status other than Ok or FatalSessionInvalid is handled as a
                        // transient failure and retried after backoff.
                        if (transport.IsDrainingRemoteClose)
                        {
                            DrainWaitOutcome drainedAfterTransient = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                            if (drainedAfterTransient == DrainWaitOutcome.Cancelled)
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                            if (drainedAfterTransient == DrainWaitOutcome.TimedOut)
                            {
                                return ReconnectLoopOutcome.TimedOut;
                            }
                            if (!transport.HasValidSession)
                            {
                                return ReconnectLoopOutcome.NoSession;
                            }
                            if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                ownedGen = transport.CurrentConnectionGen;
                                continue;
                            }
                            return ReconnectLoopOutcome.Cancelled;
                        }
                        // A moved generation is either adopted as a finished drain or ends the
                        // run; if the generation is unchanged, the attempt's own connection is
                        // aborted before the retry.
                        if (transport.CurrentConnectionGen != attemptGen)
                        {
                            if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                ownedGen = transport.CurrentConnectionGen;
                            }
                            else
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                        }
                        else
                        {
                            transport.ForceAbortTransport(1001, "reconnect_rpc_transient_fail", attemptGen);
                            ownedGen = transport.CurrentConnectionGen;
                        }
                        // When Detail is null, a fixed timeout message is used instead.
                        transport.ReportProgress(AttemptCount, Math.Max(0, clock.NowMs() - StartedAtMonoMs), Options.TotalTimeoutMs,
                            (rpc.Detail ?? "重连请求超时") + " · 退避后重试");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation thrown inside the attempt, including by
                        // ThrowIfCancellationRequested and DelayAsync, ends the run here.
                        return ReconnectLoopOutcome.Cancelled;
                    }
                    catch (Exception ex)
                    {
                        // 异常不视为外部取消：终止本次尝试的传输后继续退避重试。
                        transport.ReportError($"重连第 {AttemptCount} 次异常（已自动隔离并继续退避重试）: {ex.GetType().Name}: {ex.Message}");
                        // Without an attempt generation there is no connection of this attempt to
                        // clean up, so the loop simply goes on to its next pass.
                        if (hasAttemptGen)
                        {
                            if (transport.IsDrainingRemoteClose)
                            {
                                DrainWaitOutcome drainedAfterException = await WaitWhileDrainingRemoteCloseAsync(transport, clock, ct);
                                if (drainedAfterException == DrainWaitOutcome.Cancelled)
                                {
                                    return ReconnectLoopOutcome.Cancelled;
                                }
                                if (drainedAfterException == DrainWaitOutcome.TimedOut)
                                {
                                    return ReconnectLoopOutcome.TimedOut;
                                }
                                if (!transport.HasValidSession)
                                {
                                    return ReconnectLoopOutcome.NoSession;
                                }
                                if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                                {
                                    ownedGen = transport.CurrentConnectionGen;
                                    continue;
                                }
                                return ReconnectLoopOutcome.Cancelled;
                            }

                            // The attempt's connection is aborted only while its generation is
                            // still current; a moved generation is adopted only when it was
                            // self-recoverable.
                            if (transport.CurrentConnectionGen == attemptGen)
                            {
                                transport.ForceAbortTransport(1001, "reconnect_attempt_exception", attemptGen);
                                ownedGen = transport.CurrentConnectionGen;
                            }
                            else if (IsSelfRecoverableGenAdvance(transport, attemptGen))
                            {
                                ownedGen = transport.CurrentConnectionGen;
                            }
                            else
                            {
                                return ReconnectLoopOutcome.Cancelled;
                            }
                        }
                    }
                }

                // Reached only when ct is cancelled between passes.
                return ReconnectLoopOutcome.Cancelled;
            }
            finally
            {
                // Runs on every exit, including exceptions that propagate, so a later RunAsync is
                // not turned away by the guard.
                IsRunning = false;
            }
        }
    }
}
