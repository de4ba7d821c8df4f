/*
 * Tracks ping/pong liveness for one client connection, with all state behind a single lock so
 * callers on different threads see consistent values. OnConnected stamps a connection generation
 * and resets the timers. The caller then polls TickOpen, sends a ping when it reports
 * ShouldSendPing, and records it with MarkPingSent using the same generation. A pong accepted
 * through TryConsumePong (by sequence) or OnPongReceived (by generation) clears every pending
 * sequence and the unanswered timer. Calls carrying any other generation change nothing, so pings
 * or pongs from an earlier connection cannot touch the new one.
 */
using System;
using System.Collections.Generic;

namespace DORSAREN.Network
{
    /// <summary>
    /// Client-side application heartbeat with a single unanswered-ping timer. Timeout counts only
    /// time since the *first* unanswered ping, not jittery Update intervals.
    /// </summary>
    public sealed class ClientHeartbeatWatchdog
    {
        private readonly object _gate = new();
        /// <summary>Bounds <see cref="_pendingPingSeqs"/> if pongs are missed or malformed.</summary>
        private const int MaxTrackedPendingPings = 16;
        /// <summary>
        /// Maps each tracked ping sequence to the generation it was sent on. _pendingPingOrder
        /// keeps insertion order so the oldest entry can be evicted once more than
        /// MaxTrackedPendingPings are held.
        /// </summary>
        private readonly Dictionary<long, long> _pendingPingSeqs = new();
        private readonly Queue<long> _pendingPingOrder = new();
        private long _connectedGen;
        private long _lastPingSentAtMs;
        private long _lastPongAtMs;
        /// <summary>
        /// Set by the first ping after a connect or pong and left alone by later pings, so
        /// TimeoutMs counts from the oldest unanswered ping. It is null when nothing is
        /// outstanding.
        /// </summary>
        private long? _firstUnansweredPingAtMs;
        /// <summary>
        /// Start of the current stuck Connecting/Closing period. It is null while the socket is
        /// open or not stuck.
        /// </summary>
        private long? _nonOpenStallStartedAtMs;
        private bool _waitingPong;

        public long IntervalMs { get; }
        public long TimeoutMs { get; }
        public long TransportStallTimeoutMs { get; }

        public bool WaitingPong
        {
            get { lock (_gate) { return _waitingPong; } }
        }

        public long? FirstUnansweredPingAtMs
        {
            get { lock (_gate) { return _firstUnansweredPingAtMs; } }
        }

        public long LastPingSentAtMs
        {
            get { lock (_gate) { return _lastPingSentAtMs; } }
        }

        public long LastPongAtMs
        {
            get { lock (_gate) { return _lastPongAtMs; } }
        }

        public long ConnectedGen
        {
            get { lock (_gate) { return _connectedGen; } }
        }

        public int PendingPingCount
        {
            get { lock (_gate) { return _pendingPingSeqs.Count; } }
        }

        public ClientHeartbeatWatchdog(
            long intervalMs = DefaultIntervalMs,
            long timeoutMs = DefaultTimeoutMs,
            long transportStallTimeoutMs = DefaultTransportStallTimeoutMs)
        {
            // All three durations must be positive. Zero or negative values throw instead of
            // building a watchdog that would ping or time out on every tick.
            if (intervalMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(intervalMs));
            if (timeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMs));
            if (transportStallTimeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(transportStallTimeoutMs));
            IntervalMs = intervalMs;
            TimeoutMs = timeoutMs;
            TransportStallTimeoutMs = transportStallTimeoutMs;
        }

        /// <summary>
        /// The constructor uses these as defaults. The two login budgets are not read here; a
        /// caller can pass them to the explicit-budget TickNonOpenStall overload.
        /// </summary>
        public const long DefaultIntervalMs = 30_000;
        public const long DefaultTimeoutMs = 60_000;
        public const long DefaultTransportStallTimeoutMs = 10_000;
        public const long DefaultLoginTransportStallTimeoutMs = 2500;
        public const long DefaultLoginConnectTotalTimeoutMs = 6000;

        public void OnConnected(long nowMs, long connectionGen)
        {
            lock (_gate)
            {
                _connectedGen = connectionGen;
                // Connect counts as both a ping and a pong, so the first ping falls due IntervalMs
                // after connect, 30 000 ms with the defaults.
                _lastPingSentAtMs = nowMs;
                _lastPongAtMs = nowMs;
                _firstUnansweredPingAtMs = null;
                _nonOpenStallStartedAtMs = null;
                _waitingPong = false;
                _pendingPingSeqs.Clear();
                _pendingPingOrder.Clear();
            }
        }

        public void OnDisconnected()
        {
            lock (_gate)
            {
                // _connectedGen and the ping/pong timestamps are kept; only the outstanding-ping
                // state and the stall timer are cleared.
                _waitingPong = false;
                _firstUnansweredPingAtMs = null;
                _nonOpenStallStartedAtMs = null;
                _pendingPingSeqs.Clear();
                _pendingPingOrder.Clear();
            }
        }

        public HeartbeatTickResult TickOpen(long nowMs)
        {
            lock (_gate)
            {
                // A tick with the socket open ends any non-open stall, so a later TickNonOpenStall
                // starts timing afresh.
                _nonOpenStallStartedAtMs = null;
                long unansweredElapsedMs = 0;
                if (_waitingPong && _firstUnansweredPingAtMs != null)
                {
                    // Clamped so a nowMs earlier than the stamp gives 0. Example: first unanswered
                    // ping at 100 000 and now 160 000 gives 60 000, which reaches the default
                    // timeout.
                    unansweredElapsedMs = Math.Max(0, nowMs - _firstUnansweredPingAtMs.Value);
                    if (unansweredElapsedMs >= TimeoutMs)
                        return new HeartbeatTickResult(false, true, unansweredElapsedMs);
                }
                // Measured from the last send, not the last pong, so pings continue while one is
                // outstanding. With defaults and no answers, pings go out at 0 and 30 000, and the
                // tick at 60 000 reports a timeout instead of a third ping.
                var sendPing = nowMs - _lastPingSentAtMs >= IntervalMs;
                return new HeartbeatTickResult(sendPing, false, unansweredElapsedMs);
            }
        }

        public bool MarkPingSent(long nowMs, long connectionGen, long? pingSeq = null)
        {
            lock (_gate)
            {
                // A stale connection generation returns false and records nothing, so a ping sent
                // on a replaced connection is dropped.
                if (connectionGen != _connectedGen)
                    return false;
                _lastPingSentAtMs = nowMs;
                // Only the first ping of an unanswered run sets the start time. Later pings
                // refresh only _lastPingSentAtMs, so they never push the timeout back.
                if (!_waitingPong || _firstUnansweredPingAtMs == null)
                {
                    _firstUnansweredPingAtMs = nowMs;
                    _waitingPong = true;
                }

                // Null, zero and negative sequences are not tracked. A duplicate is rejected by
                // TryAdd and is not queued twice.
                if (pingSeq is > 0 && _pendingPingSeqs.TryAdd(pingSeq.Value, connectionGen))
                {
                    _pendingPingOrder.Enqueue(pingSeq.Value);
                    // Evicts the oldest first. For example, tracking a 17th ping removes the first
                    // one, and a late pong for that first ping is then rejected.
                    while (_pendingPingOrder.Count > MaxTrackedPendingPings)
                    {
                        var dropped = _pendingPingOrder.Dequeue();
                        _pendingPingSeqs.Remove(dropped);
                    }
                }

                return true;
            }
        }

        public bool TryConsumePong(long pongSeq, long nowMs, long currentConnectionGen)
        {
            lock (_gate)
            {
                // Rejects pongs carrying a different generation, and pongs whose sequence was
                // never tracked or was already evicted.
                if (currentConnectionGen != _connectedGen)
                    return false;
                if (!_pendingPingSeqs.TryGetValue(pongSeq, out var pingGen))
                    return false;
                if (pingGen != currentConnectionGen)
                {
                    _pendingPingSeqs.Remove(pongSeq);
                    return false;
                }

                // Clear any orphan seqs (pong lost, extra pings) so a single late pong can close liveness.
                _pendingPingSeqs.Clear();
                _pendingPingOrder.Clear();
                _lastPongAtMs = nowMs;
                _waitingPong = false;
                _firstUnansweredPingAtMs = null;
                return true;
            }
        }

        public bool OnPongReceived(long nowMs, long pingGen, long currentConnectionGen)
        {
            lock (_gate)
            {
                // Generation-only pong path with no sequence lookup. It succeeds only when the
                // pong's generation equals both the caller's and the watchdog's, and then has the
                // same effect as an accepted TryConsumePong.
                if (pingGen != currentConnectionGen || pingGen != _connectedGen)
                    return false;
                _pendingPingSeqs.Clear();
                _pendingPingOrder.Clear();
                _lastPongAtMs = nowMs;
                _waitingPong = false;
                _firstUnansweredPingAtMs = null;
                return true;
            }
        }

        /// <summary>
        /// Connecting/Closing stall detection for the client websocket. Resets when the socket reaches
        /// Open/Closed naturally — does not use websocket.ping.
        /// </summary>
        public bool TickNonOpenStall(long nowMs, bool isStuckNonClosed)
        {
            // Uses the constructor's TransportStallTimeoutMs as the budget.
            return TickNonOpenStall(nowMs, isStuckNonClosed, TransportStallTimeoutMs);
        }

        /// <summary>
        /// Connecting/Closing stall detection with an explicit budget for this stall (e.g. login connect ~2s).
        /// </summary>
        public bool TickNonOpenStall(long nowMs, bool isStuckNonClosed, long stallTimeoutMs)
        {
            // Checked before taking the lock, so a bad budget throws without touching stall state.
            if (stallTimeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(stallTimeoutMs));
            lock (_gate)
            {
                // Any tick that is not stuck resets the timer, so the budget must run out across
                // an unbroken run of stuck ticks.
                if (!isStuckNonClosed)
                {
                    _nonOpenStallStartedAtMs = null;
                    return false;
                }

                // The first stuck tick only starts the clock and never reports a stall, however
                // small the budget.
                if (_nonOpenStallStartedAtMs == null)
                {
                    _nonOpenStallStartedAtMs = nowMs;
                    return false;
                }

                // Example: stuck first seen at 5 000 with the 2 500 login budget. A tick at 7 499
                // returns false and a tick at 7 500 returns true. It keeps returning true until
                // the start is cleared by a non-stuck tick, TickOpen, OnConnected or
                // OnDisconnected.
                return nowMs - _nonOpenStallStartedAtMs.Value >= stallTimeoutMs;
            }
        }
    }
}
