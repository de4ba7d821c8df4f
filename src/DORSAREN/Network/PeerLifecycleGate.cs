/*
 * Holds the generation counters, all under one lock, that decide which websocket peer and which
 * control operation are current. Each new peer takes the next ActiveGen in
 * TryBeginNewPeerOnMainThread and stays pending until TryConfirmPeerConnectAcceptedOnMainThread. A
 * failed connect is undone by the rollback method, which retires that generation and restores the
 * previous last-retired record. TryRequestRetire retires the live peer, bumps ActiveGen and stores
 * a close request; code owning an older peer collects it through TryConsumePendingRetirement.
 * Control op sequence numbers let an asynchronous step check that no newer operation has started
 * before it acts.
 */
using System;

namespace DORSAREN.Network
{
    /// <summary>
    /// Client-level peer lifetime gate (DORSAREN). Each real websocket peer holds a monotonically increasing
    /// PeerCreatedGen. Retirement (wait / remote close / heartbeat timeout) bumps retiredUpToGen without
    /// touching master Connecting/Closed. At most one peer is "live": peerCreatedGen > retiredUpToGen and
    /// peerCreatedGen == activeGen.
    /// </summary>
    public sealed class PeerLifecycleGate
    {
        private readonly object _gate = new();
        /// <summary>
        /// Each successful begin, rollback, retire and drain increments this, as does
        /// AdvanceGenerationOnly, so any generation captured earlier stops matching.
        /// </summary>
        private long _activeGen;
        /// <summary>
        /// Every peer generation at or below this value is retired. It only grows.
        /// </summary>
        private long _retiredUpToGen;
        private long _controlOpSeq;
        /// <summary>
        /// Generation of the peer last begun. It becomes 0 once that peer is rolled back, retired
        /// or drained.
        /// </summary>
        private long _livePeerGen;
        /// <summary>
        /// Generation begun but not yet confirmed; 0 when nothing is pending.
        /// </summary>
        private long _pendingConnectAcceptGen;
        private long _latestCreatedPeerGen;
        private long _lastRetiredPeerGen;
        private PeerRetireKind _lastRetireKind;
        /// <summary>
        /// Last-retired record saved at begin so a rollback of that attempt can restore it. It is
        /// cleared on confirm and on rollback.
        /// </summary>
        private long _stashedPrevLastRetiredPeerGen;
        private PeerRetireKind _stashedPrevLastRetireKind;
        /// <summary>
        /// Close request stored by TryRequestRetire. Each later retire replaces it, and it is
        /// cleared by begin, by consumption, or by the main-thread completion call.
        /// </summary>
        private PeerRetireRequest? _pendingRetire;

        public long ActiveGen
        {
            get { lock (_gate) { return _activeGen; } }
        }

        /// <summary>Highest peer generation that reached peer_connect_accepted (PeerConnected)。</summary>
        public long LatestCreatedPeerGen
        {
            get { lock (_gate) { return _latestCreatedPeerGen; } }
        }

        /// <summary>true when peerCreatedGen was confirmed and is not still awaiting connect acceptance.</summary>
        public bool IsPeerConnectAccepted(long peerCreatedGen)
        {
            lock (_gate)
            {
                // True for any confirmed generation, retired or not. Example: with 7 confirmed and
                // 8 begun, gen 7 is true and gen 8 stays false until confirmed.
                return peerCreatedGen > 0
                       && peerCreatedGen <= _latestCreatedPeerGen
                       && peerCreatedGen != _pendingConnectAcceptGen;
            }
        }

        public long RetiredUpToGen
        {
            get { lock (_gate) { return _retiredUpToGen; } }
        }

        public long CurrentControlOpSeq
        {
            get { lock (_gate) { return _controlOpSeq; } }
        }

        public long LastRetiredPeerGen
        {
            get { lock (_gate) { return _lastRetiredPeerGen; } }
        }

        public PeerRetireKind LastRetireKind
        {
            get { lock (_gate) { return _lastRetireKind; } }
        }

        /// <summary>Monotonic main-thread control operation id (connect, open, close, retry).</summary>
        public long AllocateControlOpSeq()
        {
            lock (_gate)
            {
                _controlOpSeq++;
                return _controlOpSeq;
            }
        }

        /// <summary>Allocates a control op id and returns the master ActiveGen observed before any mutation.</summary>
        public long AllocateControlOpSeq(out long observedActiveGen)
        {
            lock (_gate)
            {
                _controlOpSeq++;
                observedActiveGen = _activeGen;
                return _controlOpSeq;
            }
        }

        public bool IsLatestControlOpSeq(long opSeq)
        {
            // Zero and negative ids never match, so an unset op id cannot pass before the first
            // allocation.
            lock (_gate) { return opSeq > 0 && opSeq == _controlOpSeq; }
        }

        /// <summary>True only when this control op still owns the client *and* master ActiveGen is still expectedActiveGen.</summary>
        public bool IsLatestControlOpAndActiveGen(long opSeq, long expectedActiveGen)
        {
            // Needs no shared state, so it is checked before taking the lock.
            if (opSeq <= 0 || expectedActiveGen <= 0) return false;
            lock (_gate)
            {
                return opSeq == _controlOpSeq && _activeGen == expectedActiveGen;
            }
        }

        /// <summary>Advances master ActiveGen only (e.g. connect failure without touching control ops).</summary>
        public long AdvanceGenerationOnly()
        {
            lock (_gate)
            {
                // Retires nothing explicitly, but the current peer stops passing IsPeerLive
                // because ActiveGen moves past it.
                _activeGen++;
                return _activeGen;
            }
        }

        public bool TryCompleteRemoteCloseDrain(long drainedPeerGen, out long nextActiveGen)
        {
            lock (_gate)
            {
                // Only the current, unretired generation can be drained. A stale or repeated drain
                // returns false and reports the unchanged ActiveGen.
                if (drainedPeerGen <= 0
                    || drainedPeerGen <= _retiredUpToGen
                    || drainedPeerGen != _activeGen)
                {
                    nextActiveGen = _activeGen;
                    return false;
                }

                // The peer has already closed. Returning to WarLogin must not send a close handshake or
                // retire a future peer that reuses the same WebSocketPeer instance.
                _lastRetiredPeerGen = drainedPeerGen;
                _lastRetireKind = PeerRetireKind.RemoteCloseDrainCompleted;
                _retiredUpToGen = drainedPeerGen;
                if (_livePeerGen == drainedPeerGen)
                    _livePeerGen = 0;
                if (_pendingConnectAcceptGen == drainedPeerGen)
                    _pendingConnectAcceptGen = 0;
                // Unlike TryRequestRetire, no pending close request is stored and the control op
                // sequence is left alone.
                _activeGen++;
                nextActiveGen = _activeGen;
                return true;
            }
        }

        public long CompleteRemoteCloseDrain(long drainedPeerGen)
        {
            // The success flag is dropped; the caller gets the current ActiveGen either way.
            TryCompleteRemoteCloseDrain(drainedPeerGen, out var next);
            return next;
        }

        public long BeginNewPeerOnMainThread()
        {
            // Synchronous path: claims a fresh control op, begins, and confirms at once. The
            // confirm result is not checked.
            if (TryBeginNewPeerOnMainThread(null, out var gen))
            {
                TryConfirmPeerConnectAcceptedOnMainThread(gen);
                return gen;
            }

            return 0;
        }

        public bool TryBeginNewPeerOnMainThread(long? expectedOpSeq, out long newPeerGen)
        {
            return TryBeginNewPeerOnMainThread(expectedOpSeq, 0, out newPeerGen, out _);
        }

        public bool TryBeginNewPeerOnMainThread(
            long? expectedOpSeq,
            long currentPeerCreatedGen,
            out long newPeerGen,
            out PeerRetireRequest? carriedPendingRetire)
        {
            lock (_gate)
            {
                carriedPendingRetire = null;
                // A null expectedOpSeq skips the op check and allocates a new control op below.
                if (expectedOpSeq != null && expectedOpSeq.Value != _controlOpSeq)
                {
                    newPeerGen = 0;
                    return false;
                }

                // New peer must not silently drop an in-flight close on the old peer.
                if (currentPeerCreatedGen > 0)
                {
                    // Example: a pending retire has RetiredUpToGen 5 and the caller's socket is
                    // gen 4. That request is handed back so its code and reason survive the
                    // clearing of _pendingRetire below.
                    if (_pendingRetire != null &&
                        currentPeerCreatedGen <= _pendingRetire.Value.RetiredUpToGen)
                    {
                        carriedPendingRetire = _pendingRetire.Value;
                    }
                    else if (currentPeerCreatedGen <= _retiredUpToGen)
                    {
                        // When the socket is retired but no stored request covers it, a generic
                        // close with code 1001 and reason peer_retired is built instead.
                        carriedPendingRetire = new PeerRetireRequest(
                            _retiredUpToGen,
                            1001,
                            "peer_retired",
                            false,
                            false,
                            PeerRetireKind.ExternalTakeover);
                    }
                }

                // A checked op keeps its sequence. An unchecked begin claims a new one, so older
                // ops fail IsLatestControlOpSeq.
                if (expectedOpSeq == null)
                    _controlOpSeq++;

                // Saved so a rollback of this connect can put the previous retire record back.
                _stashedPrevLastRetiredPeerGen = _lastRetiredPeerGen;
                _stashedPrevLastRetireKind = _lastRetireKind;

                _activeGen++;
                // Everything below the new generation counts as retired. For example, moving
                // ActiveGen from 6 to 7 makes RetiredUpToGen at least 6, so the old peer can no
                // longer be live or confirmed.
                _retiredUpToGen = Math.Max(_retiredUpToGen, _activeGen - 1);
                _lastRetiredPeerGen = 0;
                _lastRetireKind = PeerRetireKind.None;
                _pendingRetire = null;
                newPeerGen = _activeGen;
                _livePeerGen = newPeerGen;
                // Fresh WebSocket peer is not confirmed until OnWebSocketOpened reports peerGen == ActiveGen.
                _pendingConnectAcceptGen = newPeerGen;
                return true;
            }
        }

        public bool TryConfirmPeerConnectAcceptedOnMainThread(long peerGen)
        {
            lock (_gate)
            {
                // Only the current, unretired generation can be confirmed, so a late open from a
                // replaced or rolled-back peer is refused.
                if (peerGen <= 0 || peerGen != _activeGen || peerGen <= _retiredUpToGen)
                    return false;
                if (peerGen > _latestCreatedPeerGen)
                    _latestCreatedPeerGen = peerGen;
                if (_pendingConnectAcceptGen == peerGen)
                    _pendingConnectAcceptGen = 0;
                // Once confirmed, the stashed pre-begin record is discarded and rollback cannot
                // restore it.
                _stashedPrevLastRetiredPeerGen = 0;
                _stashedPrevLastRetireKind = PeerRetireKind.None;
                return true;
            }
        }

        public bool TryRollbackFailedPeerConnectOnMainThread(long failedPeerGen)
        {
            return TryRollbackFailedPeerConnectOnMainThread(failedPeerGen, out _);
        }

        public bool TryRollbackFailedPeerConnectOnMainThread(long failedPeerGen, out long rolledBackActiveGen)
        {
            lock (_gate)
            {
                // Same guard as confirm: only the current, unretired generation can be rolled
                // back.
                if (failedPeerGen <= 0 || failedPeerGen != _activeGen || failedPeerGen <= _retiredUpToGen)
                {
                    rolledBackActiveGen = 0;
                    return false;
                }

                _retiredUpToGen = Math.Max(_retiredUpToGen, failedPeerGen);
                if (_livePeerGen == failedPeerGen)
                    _livePeerGen = 0;
                if (_pendingConnectAcceptGen == failedPeerGen)
                    _pendingConnectAcceptGen = 0;

                // Restores the pre-begin record only if nothing was recorded since begin. Example:
                // begin at gen 7 stashed last-retired 6, and rollback of 7 reports 6 again.
                if (_lastRetiredPeerGen == 0 && _stashedPrevLastRetiredPeerGen > 0)
                {
                    _lastRetiredPeerGen = _stashedPrevLastRetiredPeerGen;
                    _lastRetireKind = _stashedPrevLastRetireKind;
                }

                _stashedPrevLastRetiredPeerGen = 0;
                _stashedPrevLastRetireKind = PeerRetireKind.None;
                // ActiveGen moves past the failed generation, so late callbacks for it fail every
                // generation check.
                _activeGen++;
                rolledBackActiveGen = _activeGen;
                return true;
            }
        }

        public bool TryRequestRetire(
            int code,
            string reason,
            bool notifyDisconnected,
            bool isClientInitiatedClose,
            long? expectedGen,
            out long nextActiveGen,
            out long retiredTargetGen,
            PeerRetireKind kind = PeerRetireKind.ExternalTakeover)
        {
            lock (_gate)
            {
                // A null expectedGen retires whatever is current. A mismatched one changes
                // nothing, not even the op sequence.
                if (expectedGen != null && expectedGen.Value != _activeGen)
                {
                    nextActiveGen = _activeGen;
                    retiredTargetGen = 0;
                    return false;
                }

                // Any accepted retire makes in-flight control ops stale.
                _controlOpSeq++;

                // With no live peer, ActiveGen is still bumped, but no request is stored and
                // retiredTargetGen is 0.
                if (_livePeerGen <= 0 || _livePeerGen != _activeGen || _livePeerGen <= _retiredUpToGen)
                {
                    retiredTargetGen = 0;
                    _activeGen++;
                    nextActiveGen = _activeGen;
                    return true;
                }

                retiredTargetGen = _activeGen;
                if (retiredTargetGen > _retiredUpToGen)
                    _retiredUpToGen = retiredTargetGen;

                _livePeerGen = 0;
                if (_pendingConnectAcceptGen == retiredTargetGen)
                    _pendingConnectAcceptGen = 0;
                _lastRetiredPeerGen = retiredTargetGen;
                // A client-initiated close overrides the kind argument.
                _lastRetireKind = isClientInitiatedClose
                    ? PeerRetireKind.ClientInitiatedClose
                    : kind;
                _activeGen++;
                nextActiveGen = _activeGen;
                // Overwrites any earlier stored request. Its RetiredUpToGen bound also covers
                // every older peer.
                _pendingRetire = new PeerRetireRequest(
                    _retiredUpToGen,
                    code,
                    reason,
                    notifyDisconnected,
                    isClientInitiatedClose,
                    _lastRetireKind);
                return true;
            }
        }

        public bool TryConsumePendingRetirement(long currentPeerCreatedGen, out PeerRetireRequest request)
        {
            lock (_gate)
            {
                // A peer at or below the stored bound takes the request and clears it, so only one
                // caller gets that exact code and reason.
                if (_pendingRetire != null && currentPeerCreatedGen > 0
                    && currentPeerCreatedGen <= _pendingRetire.Value.RetiredUpToGen)
                {
                    request = _pendingRetire.Value;
                    _pendingRetire = null;
                    return true;
                }

                // Any other retired peer gets a generic 1001 peer_retired request, so a retired
                // peer that asks here is told to close even after the stored request was taken.
                if (currentPeerCreatedGen > 0 && currentPeerCreatedGen <= _retiredUpToGen)
                {
                    request = new PeerRetireRequest(
                        _retiredUpToGen,
                        1001,
                        "peer_retired",
                        false,
                        false,
                        PeerRetireKind.ExternalTakeover);
                    return true;
                }

                request = default;
                return false;
            }
        }

        /// <summary>Main-thread close/retire handler already stopped the peer; do not re-run client fail-fast.</summary>
        public void ClearPendingRetirementForMainThreadCompletion(long retiredTargetGen)
        {
            lock (_gate)
            {
                // Cleared only when the stored request reaches no higher than retiredTargetGen; a
                // request for a newer generation is kept.
                if (retiredTargetGen > 0 && _pendingRetire != null &&
                    _pendingRetire.Value.RetiredUpToGen <= retiredTargetGen)
                {
                    _pendingRetire = null;
                }
            }
        }

        public bool IsPeerLive(long peerCreatedGen)
        {
            lock (_gate)
            {
                // Live means exactly the current generation and not retired, so a peer begun but
                // not yet confirmed already counts as live.
                return peerCreatedGen > 0
                       && peerCreatedGen == _activeGen
                       && peerCreatedGen > _retiredUpToGen;
            }
        }
    }

    /// <summary>
    /// Per-tick answer from ClientHeartbeatWatchdog.TickOpen, where TimedOut and ShouldSendPing are
    /// never both true.
    /// </summary>
    public readonly record struct HeartbeatTickResult(
        bool ShouldSendPing,
        bool TimedOut,
        long UnansweredElapsedMs);
}
