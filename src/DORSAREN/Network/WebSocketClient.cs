/*
 * Keeps one Godot WebSocketPeer live at a time behind peer generations and control op sequence
 * numbers. Callers on any thread can ask to connect, send or close, but the native peer is only
 * polled, read, written and closed on the main thread, either in _Process or in work sent there
 * with CallDeferred. Inbound packets move from the peer through the staging buffer and the bounded
 * inbound queue to a per-frame budgeted dispatcher, and from there to the message callbacks.
 * Outbound messages are serialized, stamped with their connection generation, queued, and flushed
 * by OutboundFlushDriver, which rechecks the generation under _lifecycleSync. After a remote
 * close, CloseDrainStateMachine keeps the old peer alive until its tail packets are delivered;
 * only then do the disconnect callbacks fire and any Connect parked in the deferred slot get
 * dispatched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Serialization;

namespace DORSAREN.Network
{
    /// <summary>
    /// WebSocket 客户端（Godot 原生 WebSocketPeer）。
    /// - 入站拉包、出站发送、状态刷新均在主线程 _Process 中完成；非主线程调用经 CallDeferred 切回主线程
    /// - Peer 存活代次 _peerCreatedGen 作为入站/出站栅栏，已退役 Peer 的残留包一律丢弃
    /// - 远端关闭后先排空自有尾包，再派发断开通知与延后的 Connect
    /// - 新建连接前强制 new peer，防止 AlreadyInUse
    /// - 出站背压（Busy / OutOfMemory）保留队首下帧重试，永久错误触发强拆
    /// </summary>
    public partial class WebSocketClient : Node
    {
        /// <summary>
        /// Starting value of _url. A Connect with a null or empty url reuses whatever _url holds at
        /// that moment.
        /// </summary>
        public const string DefaultUrl = "ws://127.0.0.1:5000/ws";
        /// <summary>
        /// Cap on _retiringPeers. When the list is full, the entry at index 0 (the oldest added) is
        /// dropped before the new one is appended, so no more than 8 closing peers are polled per
        /// frame.
        /// </summary>
        private const int MaxRetiringPeers = 8;
        /// <summary>
        /// Grace period for a client-closed peer that has not yet reached Closed. Its deadline is
        /// NowMs + 2000; for example, a peer closed at 10000 ms leaves the list on the first frame
        /// where now &gt;= 12000, even if it is still Closing.
        /// </summary>
        private const long RetiringPeerTimeoutMs = 2000L;

        /// <summary>客户端构建版本（写入 HTTP Header X-Client-Version）。</summary>
        public static string ClientVersion => GameVersion.Current;

        /// <summary>
        /// Every queue limit, frame budget and native buffer size below is read from this single
        /// options object, both in the constructor and again in each ConnectOnMainThread.
        /// </summary>
        private readonly ClientWebSocketOptions _options = ClientWebSocketOptions.Default;
        /// <summary>
        /// Holds packets already pulled from the native peer, each tagged with the generation it
        /// was read for. It is cleared on every retirement, on every new peer and when a
        /// remote-close drain completes, so packets never carry over from one peer to the next.
        /// </summary>
        private readonly BoundedWebSocketQueue<byte[]> _inboundQueue;
        private readonly BoundedWebSocketQueue<byte[]> _outboundQueue;
        /// <summary>
        /// Drives the outbound queue in order, up to the per-frame packet cap. The head is removed
        /// only after the per-step callback in FlushOutboundQueueOnMainThread commits it.
        /// </summary>
        private readonly OutboundFlushDriver<byte[]> _outboundFlusher;
        private readonly FrameBudgetPacketDispatcher<byte[]> _inboundDispatcher;
        /// <summary>
        /// Keeps packets the inbound queue could not take, so their order is preserved. Every pull
        /// loop stops reading the native peer while anything is staged, and TryFlushStagedToQueue
        /// moves staged packets into the queue first.
        /// </summary>
        private readonly StrictFifoInboundStaging<byte[]> _inboundStaging = new StrictFifoInboundStaging<byte[]>();
        /// <summary>
        /// Records whether the current close was started by this client and which peer generation,
        /// close code and reason are being drained after a remote close.
        /// </summary>
        private readonly CloseDrainStateMachine _closeDrain = new CloseDrainStateMachine();
        private readonly PeerLifecycleGate _peerGate = new PeerLifecycleGate();
        /// <summary>
        /// Holds a Connect (url and op seq) that arrived while the old peer was still in its
        /// remote-close lifecycle. Retirements and any connect that goes ahead call Cancel on it.
        /// </summary>
        private readonly RemoteCloseDeferredConnectSlot _deferredConnectSlot = new RemoteCloseDeferredConnectSlot();
        /// <summary>
        /// Guards peer generation fields, the gate checks that pair with them, the revoke set, the
        /// deferred slot and the queue clears against calls from other threads. Dropped-send
        /// callbacks and user callbacks are invoked outside it.
        /// </summary>
        private readonly object _lifecycleSync = new object();
        /// <summary>
        /// Connection generations whose queued business sends must not reach the wire. Send refuses
        /// new messages for these generations, and the flush step stops before sending when its
        /// generation is in this set.
        /// </summary>
        private readonly HashSet<long> _revokedBusinessOutboundGens = new HashSet<long>();
        /// <summary>
        /// Client-closed peers that are still finishing their close handshake. It is only touched
        /// on the main thread, so no lock is used.
        /// </summary>
        private readonly List<(WebSocketPeer Peer, long DeadlineMs)> _retiringPeers = new List<(WebSocketPeer Peer, long DeadlineMs)>();

        /// <summary>
        /// The current native peer. After a close it is replaced by a fresh instance rather than
        /// reused, because ConnectToUrl only accepts a peer that is Closed.
        /// </summary>
        private WebSocketPeer _peer = new WebSocketPeer();

        // ── Peer 存活代次：每次主线程分配新 Peer 时更新，退役时清零
        private long _peerCreatedGen;

        // ── Connect 序号：每次新建 Peer 时 +1；回调重入后若序号已变则中止陈旧连接
        private long _connectOpSeq;

        // ── 最近一次完成「远端关闭 + 尾包排空」的 Peer 代次（新 Connect 时清零）
        private long _lastCompletedDrainPeerGen;
        /// <summary>
        /// Counts the frames in which _Process ran all the way through Poll, pull and dispatch. It
        /// is read with Interlocked so other threads can watch progress.
        /// </summary>
        private long _completedPollDispatchIterations;

        // ── 状态缓存（主线程 poll 时刷新，见 _Process）
        private WebSocketPeer.State _lastState = WebSocketPeer.State.Closed;
        /// <summary>
        /// Ready state stored as an int so that State, IsOpen and the drain flags can be read from
        /// any thread without touching the native peer.
        /// </summary>
        private volatile int _cachedState = (int)WebSocketPeer.State.Closed;
        private string _url = DefaultUrl;
        private int _mainThreadId;     // _EnterTree/_Ready 时记录主线程 ID，用于非主线程检测
        /// <summary>
        /// Set under the lock by _ExitTree and cleared on enter and ready. While it is set, Connect
        /// requests are skipped and deferred ones are not taken.
        /// </summary>
        private bool _exitedTree;
        /// <summary>
        /// True while the disconnect callbacks for a drained remote close are running. During that
        /// time IsRemoteCloseLifecycleBusyLocked returns true, so a Connect issued from inside
        /// those callbacks is deferred instead of starting straight away.
        /// </summary>
        private bool _dispatchingRemoteCloseDisconnect;

        /// <summary>CLOSING 期原生 Peer 是否仍有待读包（0/1）。</summary>
        private int _hasPeerPacketsDuringClosing;
        /// <summary>
        /// Set after a successful ConnectToUrl. It lets _Process treat a Closed peer as a new close
        /// even when _lastState is already Closed, so a connect that ends before ever leaving
        /// Closed still starts the close drain. It is cleared once Open is seen or that close is
        /// handled.
        /// </summary>
        private bool _pendingConnectCloseCheck;
        /// <summary>
        /// Written when a Connect is taken from the deferred slot, either by
        /// TryTakeDeferredConnectIfSameOrigin or after a drain, so callers can match it against the
        /// op seq they used.
        /// </summary>
        private long _lastConsumedDeferredOpSeq;

        /// <summary>
        /// Builds both queues from the count, byte and per-direction buffer limits, and sizes both
        /// the flusher and the dispatcher from the same per-frame packet cap. The dispatcher
        /// additionally gets a byte budget and a time budget.
        /// </summary>
        public WebSocketClient()
        {
            _inboundQueue = new BoundedWebSocketQueue<byte[]>(_options.MaxInboundQueueCount, _options.MaxInboundQueueBytes, _options.InboundBufferBytes);
            _outboundQueue = new BoundedWebSocketQueue<byte[]>(_options.MaxOutboundQueueCount, _options.MaxOutboundQueueBytes, _options.OutboundBufferBytes);
            _outboundFlusher = new OutboundFlushDriver<byte[]>(_options.MaxDispatchPacketsPerFrame);
            _inboundDispatcher = new FrameBudgetPacketDispatcher<byte[]>(_options.MaxDispatchPacketsPerFrame, _options.MaxDispatchBytesPerFrame, _options.FrameDispatchBudgetMs);
        }

        // ── 公开接口 ─────────────────────────────────────
        public Action<GameMessage> OnMessage { get; set; }

        /// <summary>携带入站包所属 Peer 代次的消息回调。</summary>
        public Action<GameMessage, long> OnMessageWithGen { get; set; }

        /// <summary>
        /// Fired from _Process once per transition to Open, after the outbound queue has been
        /// flushed and only if the same peer is still live.
        /// </summary>
        public Action OnConnected { get; set; }

        /// <summary>连接关闭回调，参数为关闭码。</summary>
        public Action<int> OnDisconnected { get; set; }

        /// <summary>连接关闭回调 · 携带关闭码与 close reason 文本。</summary>
        public Action<int, string> OnDisconnectedWithReason { get; set; }

        /// <summary>世代感知关闭回调 · 关闭码、原因、已关闭 Peer 代次、是否已有更新的 Peer。</summary>
        public Action<int, string, long, bool> OnDisconnectedWithGen { get; set; }

        /// <summary>
        /// 远端关闭排空与断开通知完成后，交出延后的 Connect。
        /// 返回 true 表示已交给重连流程接管；false 表示由本客户端直接派发。
        /// </summary>
        public Func<string, bool> TryHandOffDeferredConnectToReconnect { get; set; }

        /// <summary>主线程已确认 ConnectToUrl 成功的活 Peer 代次；否则为 0。</summary>
        public long ActivePeerGen
        {
            get
            {
                lock (_lifecycleSync)
                {
                    // All three checks run under one lock, so a retirement cannot land between
                    // them. A generation is reported only after ConnectToUrl was confirmed for it;
                    // for example, if gen 5 was created but ConnectToUrl failed and was rolled
                    // back, this returns 0.
                    return _peerCreatedGen > 0L && _peerGate.IsPeerLive(_peerCreatedGen) && _peerGate.IsPeerConnectAccepted(_peerCreatedGen)
                        ? _peerCreatedGen
                        : 0L;
                }
            }
        }

        public long LatestCreatedPeerGen => _peerGate.LatestCreatedPeerGen;

        /// <summary>
        /// The gate's active connection generation. Send stamps outbound packets with it, and the
        /// inbound dispatcher compares packet generations against it.
        /// </summary>
        public long ConnectionGen => _peerGate.ActiveGen;

        /// <summary>使待执行的控制指令失效，并取消延后的 Connect。</summary>
        public long InvalidatePendingControlOps()
        {
            lock (_lifecycleSync)
            {
                // Allocating a new op seq below leaves every earlier seq no longer latest. A
                // CallDeferred Connect or a deferred-slot entry carrying an older seq is then
                // skipped when it runs.
                _deferredConnectSlot.Cancel();
                return _peerGate.AllocateControlOpSeq();
            }
        }

        /// <summary>
        /// Revokes only when opSeq is still the latest control op and expectedConnectionGen is
        /// still active, checking both in one lock. onMatchedInsideLock runs inside that same lock,
        /// so the caller's own state change is atomic with the revoke.
        /// </summary>
        public bool TryRevokeBusinessOutboundIfLatestControlOpAndGen(long opSeq, long expectedConnectionGen,
            Action onMatchedInsideLock = null)
        {
            if (opSeq <= 0L || expectedConnectionGen <= 0L) return false;
            lock (_lifecycleSync)
            {
                if (!_peerGate.IsLatestControlOpAndActiveGen(opSeq, expectedConnectionGen)) return false;
                _revokedBusinessOutboundGens.Add(expectedConnectionGen);
                // Bounds the set. Once it holds more than 64 entries, every generation below gen -
                // 32 is dropped; for example, adding gen 100 keeps 68 through 100. Math.Max stops
                // minKeep going negative for small generations.
                if (_revokedBusinessOutboundGens.Count > 64)
                {
                    var minKeep = Math.Max(0L, expectedConnectionGen - 32L);
                    _revokedBusinessOutboundGens.RemoveWhere(g => g < minKeep);
                }
                onMatchedInsideLock?.Invoke();
                return true;
            }
        }

        /// <summary>
        /// Unconditional version of the revoke above. There is no op-seq or active-generation
        /// check, and non-positive generations are ignored.
        /// </summary>
        public void RevokeBusinessOutboundForGen(long connectionGen)
        {
            if (connectionGen <= 0L) return;
            lock (_lifecycleSync)
            {
                _revokedBusinessOutboundGens.Add(connectionGen);
                if (_revokedBusinessOutboundGens.Count > 64)
                {
                    var minKeep = Math.Max(0L, connectionGen - 32L);
                    _revokedBusinessOutboundGens.RemoveWhere(g => g < minKeep);
                }
            }
        }

        private bool IsBusinessOutboundRevokedLocked(long connectionGen)
        {
            // Must be called with _lifecycleSync held. Generation 0 or below is never reported as
            // revoked.
            return connectionGen > 0L && _revokedBusinessOutboundGens.Contains(connectionGen);
        }

        public long AllocateControlOpSeq(out long observedConnectionGen)
            => _peerGate.AllocateControlOpSeq(out observedConnectionGen);

        public bool IsLatestControlOpSeq(long opSeq) => _peerGate.IsLatestControlOpSeq(opSeq);

        /// <summary>
        /// Set to the drained generation when a remote-close drain completes, and reset to 0 by the
        /// next ConnectOnMainThread that gets past its supersede check.
        /// </summary>
        public long LastCompletedDrainPeerGen => Interlocked.Read(ref _lastCompletedDrainPeerGen);

        public long CompletedPollDispatchIterations => Interlocked.Read(ref _completedPollDispatchIterations);

        public long LastRetiredPeerGen => _peerGate.LastRetiredPeerGen;

        /// <summary>最近一次退役请求的类型。</summary>
        public PeerRetireKind LastRetireKind => _peerGate.LastRetireKind;

        /// <summary>
        /// Comes from the cached state written by the main thread, not from the peer, so it can be
        /// read on any thread but may lag by up to one frame.
        /// </summary>
        public WebSocketPeer.State State => (WebSocketPeer.State)_cachedState;

        public bool IsOpen => _cachedState == (int)WebSocketPeer.State.Open;

        /// <summary>远端关闭排空期，或非客户端发起关闭且处于 CLOSING。</summary>
        public bool IsDrainingRemoteClose =>
            _closeDrain.IsDrainingRemoteClose ||
            (!_closeDrain.ClientInitiatedClose && _cachedState == (int)WebSocketPeer.State.Closing);

        /// <summary>服务器主动关闭后的排空期。</summary>
        public bool IsPostCloseDraining => _closeDrain.IsDrainingRemoteClose;

        /// <summary>
        /// 托管入站缓冲（队列 + staging）非空，或 CLOSING 期原生 Peer 仍有待读包。
        /// </summary>
        public bool HasClosingDrainPackets =>
            PendingInboundCount > 0 ||
            Volatile.Read(ref _hasPeerPacketsDuringClosing) != 0;

        /// <summary>处于远端关闭排空期，或处于 CLOSING 且仍有尾包待排空。</summary>
        public bool IsActivelyDrainingClosePackets =>
            IsPostCloseDraining ||
            (IsDrainingRemoteClose && HasClosingDrainPackets);

        public string CurrentUrl => _url;
        /// <summary>
        /// Becomes true once a ConnectOnMainThread gets past its supersede checks.
        /// </summary>
        public bool ConnectRequested { get; private set; }

        /// <summary>托管入站队列 + staging 中的包数。</summary>
        public int PendingInboundCount => _inboundQueue.Count + _inboundStaging.StagedCount;

        public int PendingOutboundCount => _outboundQueue.Count;

        /// <summary>
        /// Takes the lock so that a liveness check from a worker thread does not interleave with
        /// retirement or connect bookkeeping.
        /// </summary>
        public bool IsPeerGenLive(long peerGen)
        {
            lock (_lifecycleSync)
            {
                return _peerGate.IsPeerLive(peerGen);
            }
        }

        /// <summary>判定当前是否主线程（_mainThreadId 为 0 即尚未记录时视为主线程）。</summary>
        private bool IsMainThread => _mainThreadId == 0 || System.Environment.CurrentManagedThreadId == _mainThreadId;

        /// <summary>
        /// Until _mainThreadId has been recorded, every thread counts as the main thread, so calls
        /// made before the node enters the tree run inline rather than through CallDeferred.
        /// </summary>
        public bool IsOnMainThread => IsMainThread;

        /// <summary>最近一次从延后槽取出的 Connect 控制 opSeq。</summary>
        public long LastConsumedDeferredConnectOpSeq =>
            Volatile.Read(ref _lastConsumedDeferredOpSeq);

        /// <summary>进树时记录主线程 ID。</summary>
        public override void _EnterTree()
        {
            // CompareExchange against 0 records only the first thread seen. Later calls from
            // _Ready or _Process on another thread leave the stored id unchanged.
            Interlocked.CompareExchange(ref _mainThreadId, System.Environment.CurrentManagedThreadId, 0);
            lock (_lifecycleSync)
            {
                _exitedTree = false;
            }
        }

        public override void _Ready()
        {
            Interlocked.CompareExchange(ref _mainThreadId, System.Environment.CurrentManagedThreadId, 0);
            lock (_lifecycleSync)
            {
                _exitedTree = false;
            }
        }

        /// <summary>
        /// Requests a non-client-initiated retire with no disconnect notice and no expected
        /// generation, then returns ConnectionGen. On the main thread the retirement has already
        /// run by then; on other threads only the request has been recorded.
        /// </summary>
        public long AdvanceConnectionGen()
        {
            ForceAbort(1001, "advance_connection_gen", false, null);
            return ConnectionGen;
        }

        public override void _ExitTree()
        {
            long retireToken;
            List<Action<OutboundWireDeliveryState, long>> cancelledOutboundCommitActions;

            lock (_lifecycleSync)
            {
                // Retire bookkeeping happens under the lock so that worker threads stop queuing
                // sends and connects at once. The native peer itself is only closed below, and
                // only when this runs on the main thread.
                _exitedTree = true;
                _deferredConnectSlot.Cancel();
                _peerGate.TryRequestRetire(1000, "exit_tree", false, true, null, out _, out retireToken, PeerRetireKind.ExternalTakeover);
                _inboundQueue.Clear();
                _outboundQueue.Clear(out cancelledOutboundCommitActions);
                _cachedState = (int)WebSocketPeer.State.Closed;
            }

            // Dropped-send callbacks run after the lock is released, so their handlers do not run
            // while _lifecycleSync is held.
            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(cancelledOutboundCommitActions);
            if (IsMainThread)
            {
                // Retiring peers are forgotten without any further polling before the current peer
                // is retired directly with a request built from the token just obtained.
                _retiringPeers.Clear();
                ExecuteRetirementOnMainThread(new PeerRetireRequest(retireToken, 1000, "exit_tree", false, false, PeerRetireKind.ExternalTakeover));
            }
        }

        // ── 核心方法 ─────────────────────────────────────

        /// <summary>
        /// 连接（非主线程调用时经 CallDeferred 切回主线程执行）。
        /// </summary>
        public Error Connect(string url = "") =>
            Connect(url, out _, out _, preallocatedOpSeq: null);

        /// <summary>
        /// deferredBehindRemoteClose 为 true 表示旧连接仍处于远端关闭生命周期，本次 Connect 已入延后槽，
        /// 待排空与断开通知完成后再派发。
        /// </summary>
        public Error Connect(string url, out bool deferredBehindRemoteClose)
        {
            WebSocketConnectDispatchResult dispatch;
            var err = Connect(url, out dispatch);
            // Collapses the dispatch result to one flag: true only when the Connect was parked in
            // the deferred slot behind a remote close.
            deferredBehindRemoteClose = dispatch == WebSocketConnectDispatchResult.DeferredBehindRemoteClose;
            return err;
        }

        public Error Connect(string url, out WebSocketConnectDispatchResult dispatchResult,
            Action<WebSocketConnectDispatchResult, Godot.Error> onMainThreadResolved = null)
        {
            return Connect(url, out dispatchResult, out _, null, onMainThreadResolved);
        }

        public Error Connect(string url, out WebSocketConnectDispatchResult dispatchResult, out long createdPeerGen,
            long? preallocatedOpSeq = null,
            Action<WebSocketConnectDispatchResult, Godot.Error> onMainThreadResolved = null)
        {
            return Connect(url, out dispatchResult, out createdPeerGen, out _, out _, preallocatedOpSeq, onMainThreadResolved);
        }

        /// <summary>
        /// preallocatedOpSeq 非空（&gt;0）时复用调用方已分配的控制 opSeq，否则新分配一个。
        /// </summary>
        public Error Connect(string url, out WebSocketConnectDispatchResult dispatchResult, out long createdPeerGen,
            out long usedControlOpSeq, out long rolledBackActiveGen,
            long? preallocatedOpSeq = null,
            Action<WebSocketConnectDispatchResult, Godot.Error> onMainThreadResolved = null)
        {
            // Every early return below reports SupersededOrRejected with all out values left at 0,
            // unless a branch sets them otherwise.
            dispatchResult = WebSocketConnectDispatchResult.SupersededOrRejected;
            createdPeerGen = 0L;
            usedControlOpSeq = 0L;
            rolledBackActiveGen = 0L;
            // The fallback url is only used for validation here. The caller's original url, which
            // may be empty, is what gets passed on, so ConnectOnMainThread keeps _url unchanged
            // when it is empty.
            var effectiveUrl = string.IsNullOrEmpty(url) ? _url : url;
            if (!ServerOriginNormalizer.TryValidatePlayerWsUrl(effectiveUrl, out var originReason))
            {
                GameLog.E($"[WebSocketClient] Connect 拒绝 · {originReason} · url={effectiveUrl}");
                // Validation fails before an op seq is allocated, so a rejected url does not
                // supersede other pending control ops.
                return Error.InvalidParameter;
            }
            // opSeq 必须在此同步分配，不能推迟到 CallDeferred 回调内。
            var op = preallocatedOpSeq.HasValue && preallocatedOpSeq.Value > 0L
                ? preallocatedOpSeq.Value
                : _peerGate.AllocateControlOpSeq();
            // The op seq is fixed before any thread hop, so a later control op supersedes this
            // Connect even while its deferred callback is still queued. For example, if this call
            // gets op 7 and InvalidatePendingControlOps then allocates 8, the callback finds that
            // 7 is not latest and skips.
            usedControlOpSeq = op;
            if (!IsMainThread)
            {
                lock (_lifecycleSync)
                {
                    // Superseded or exited calls still return Ok; only dispatchResult tells the
                    // caller that nothing happened.
                    if (_exitedTree || !_peerGate.IsLatestControlOpSeq(op))
                    {
                        GameLog.D($"[WebSocketClient] 跳过被更新控制指令取代或已退树的非主线程 Connect · opSeq={op} latest={_peerGate.CurrentControlOpSeq} exited={_exitedTree}");
                        dispatchResult = WebSocketConnectDispatchResult.SupersededOrRejected;
                        return Error.Ok;
                    }
                    // The native ready state is not read off the main thread, so only the cached
                    // state and the drain fields decide here.
                    if (IsRemoteCloseLifecycleBusyLocked(checkPeerReadyStateOnMainThread: false))
                    {
                        // Parks the Connect while the old peer drains. If the slot refuses it, the
                        // call counts as superseded or rejected.
                        if (_deferredConnectSlot.TryDefer(_peerGate, url, op))
                        {
                            dispatchResult = WebSocketConnectDispatchResult.DeferredBehindRemoteClose;
                            GameLog.W($"[WebSocketClient] 非主线程 Connect 命中远端关闭保护窗口，已当场原子入延后槽待排空收口后派发 · opSeq={op}");
                        }
                        else
                        {
                            dispatchResult = WebSocketConnectDispatchResult.SupersededOrRejected;
                        }
                        return Error.Ok;
                    }
                }

                // The real outcome is known only once the deferred callback runs. It is reported
                // through onMainThreadResolved, and createdPeerGen stays 0 for this caller.
                dispatchResult = WebSocketConnectDispatchResult.QueuedToMainThread;
                GameLog.W($"[WebSocketClient] 非主线程调用 Connect，已切回主线程延迟执行 opSeq={op}");
                Callable.From(() =>
                {
                    var err = ConnectOnMainThread(url, op, out var innerDispatch, out _, out _);
                    onMainThreadResolved?.Invoke(innerDispatch, err);
                }).CallDeferred();
                return Error.Ok;
            }
            // On the main thread the connect runs synchronously, and every out value reflects its
            // real result.
            return ConnectOnMainThread(url, op, out dispatchResult, out createdPeerGen, out rolledBackActiveGen);
        }

        public bool TryTakeDeferredConnectIfSameOrigin(string expectedOrigin, out string deferredUrl)
        {
            return TryTakeDeferredConnectIfSameOrigin(expectedOrigin, out deferredUrl, out _);
        }

        /// <summary>
        /// 旧连接是否仍处于远端关闭生命周期：正在派发断开通知、排空中的 Peer 仍存活，
        /// 或非客户端发起关闭且当前活 Peer 处于 CLOSING。
        /// </summary>
        private bool IsRemoteCloseLifecycleBusyLocked(bool checkPeerReadyStateOnMainThread)
        {
            // Covers the window in which the disconnect callbacks for a drained remote close are
            // running. A Connect started there is deferred until they return.
            if (_dispatchingRemoteCloseDisconnect)
            {
                return true;
            }
            var drainGenAtCheck = _closeDrain.DrainingGen;
            // A live drain generation means tail packets from the remotely closed peer may still
            // be waiting to be dispatched.
            if (drainGenAtCheck.HasValue && _peerGate.IsPeerLive(drainGenAtCheck.Value))
            {
                return true;
            }
            // Only a close this client did not start counts here. A client-initiated Closing peer
            // does not hold up a new Connect.
            if (!_closeDrain.ClientInitiatedClose
                && _peerCreatedGen > 0L
                && _peerGate.IsPeerLive(_peerCreatedGen))
            {
                if (_cachedState == (int)WebSocketPeer.State.Closing)
                {
                    return true;
                }
                // The native state is read only when the caller says it is on the main thread.
                // This catches a Closing transition that the cached state does not show yet.
                if (checkPeerReadyStateOnMainThread && _peer.GetReadyState() == WebSocketPeer.State.Closing)
                {
                    return true;
                }
            }
            return false;
        }

        public bool TryTakeDeferredConnectIfSameOrigin(string expectedOrigin, out string deferredUrl, out long deferredOpSeq)
        {
            lock (_lifecycleSync)
            {
                // The slot is peeked before anything is taken, so a deferred Connect for a
                // different origin stays in place for its own dispatch after the drain.
                if (!_deferredConnectSlot.TryPeekIfStillLatest(_peerGate, _exitedTree,
                        out var peekedUrl, out var peekedOpSeq))
                {
                    deferredUrl = string.Empty;
                    deferredOpSeq = 0;
                    return false;
                }

                // An empty deferred url means the current _url, the same rule Connect uses.
                var deferredOrigin = ServerOriginNormalizer.FromWsUrl(string.IsNullOrEmpty(peekedUrl) ? _url : peekedUrl);
                // The origin comparison is skipped when either side is empty; in that case the
                // deferred Connect is taken regardless of origin.
                if (!string.IsNullOrEmpty(expectedOrigin) &&
                    !string.IsNullOrEmpty(deferredOrigin) &&
                    !ServerOriginNormalizer.AreSameOrigin(expectedOrigin, deferredOrigin))
                {
                    deferredUrl = string.Empty;
                    deferredOpSeq = 0;
                    return false;
                }

                // The take checks again that the op is still latest, because the slot can only be
                // trusted under this same lock.
                if (_deferredConnectSlot.TryTakeIfStillLatest(_peerGate, _exitedTree, out deferredUrl, out deferredOpSeq))
                {
                    Volatile.Write(ref _lastConsumedDeferredOpSeq, deferredOpSeq);
                    return true;
                }

                deferredOpSeq = 0;
                return false;
            }
        }

        private Error ConnectOnMainThread(string url, long opSeq)
        {
            return ConnectOnMainThread(url, opSeq, out _, out _, out _);
        }

        private Error ConnectOnMainThread(string url, long opSeq, out WebSocketConnectDispatchResult dispatchResult)
        {
            return ConnectOnMainThread(url, opSeq, out dispatchResult, out _, out _);
        }

        private Error ConnectOnMainThread(string url, long opSeq, out WebSocketConnectDispatchResult dispatchResult,
            out long createdPeerGen)
        {
            return ConnectOnMainThread(url, opSeq, out dispatchResult, out createdPeerGen, out _);
        }

        /// <summary>
        /// 主线程建立新连接。回调重入期间若 Connect 序号或 Peer 代次已变，则中止陈旧连接，
        /// 不覆盖更新连接的状态。
        /// </summary>
        private Error ConnectOnMainThread(string url, long opSeq, out WebSocketConnectDispatchResult dispatchResult,
            out long createdPeerGen, out long rolledBackActiveGen)
        {
            dispatchResult = WebSocketConnectDispatchResult.SupersededOrRejected;
            createdPeerGen = 0L;
            rolledBackActiveGen = 0L;
            long peerCreatedGenHere;
            long myConnectOpSeq;
            List<Action<OutboundWireDeliveryState, long>> cancelledOutboundCommitActions = null;
            WebSocketPeer retiringPeerToClose = null;
            PeerRetireRequest? carriedRetireReq = null;
            var carriedPrevWasActive = false;
            long carriedRetiredPeerGen = 0L;
            long carriedActiveGenAfterRetire = 0L;
            bool carriedRetireNotified = false;

            // 随本次 Connect 一并退役的旧 Peer，其断开通知在所有出口只发一次。
            void FinalizeCarriedRetirementNotificationOnce()
            {
                // Guarded by carriedRetireNotified, so the superseded return, the normal return
                // and the finally block between them notify at most once. It notifies only if the
                // carried request asked for a notice and the old peer was active.
                if (carriedRetireNotified || !carriedRetireReq.HasValue) return;
                carriedRetireNotified = true;
                var r = carriedRetireReq.Value;
                if (r.NotifyDisconnected && carriedPrevWasActive)
                {
                    NotifyDisconnectedOnMainThread(r.CloseCode, r.Reason,
                        carriedRetiredPeerGen, carriedActiveGenAfterRetire);
                }
            }

            lock (_lifecycleSync)
            {
                // This check runs again because a deferred call may run frames after it was
                // issued, when a newer op or an exit may have happened.
                if (_exitedTree || !_peerGate.IsLatestControlOpSeq(opSeq))
                {
                    GameLog.D($"[WebSocketClient] 跳过被更新控制指令取代或已退树的 Connect · opSeq={opSeq} latest={_peerGate.CurrentControlOpSeq} exited={_exitedTree}");
                    return Error.Ok;
                }
                // The native state is checked as well here. A Connect that lands in the old peer's
                // remote-close lifecycle is parked, and it returns Ok either with
                // DeferredBehindRemoteClose or, if the slot refuses, with SupersededOrRejected.
                if (IsRemoteCloseLifecycleBusyLocked(checkPeerReadyStateOnMainThread: true))
                {
                    if (_deferredConnectSlot.TryDefer(_peerGate, url, opSeq))
                    {
                        dispatchResult = WebSocketConnectDispatchResult.DeferredBehindRemoteClose;
                        GameLog.W($"[WebSocketClient] 旧连接处于远端关闭生命周期（closing/drainingGen={_closeDrain.DrainingGen?.ToString() ?? "none"}/dispatching={_dispatchingRemoteCloseDisconnect} code={_closeDrain.DrainingCloseCode}），延后新 Connect 至断开通知返回后派发 · opSeq={opSeq}");
                    }
                    return Error.Ok;
                }

                // 确定要新建 peer，清除延后槽中的陈旧 Connect。
                _deferredConnectSlot.Cancel();

                // Captured before the gate allocates a new generation, so that the old peer's
                // generation is still available for the disconnect notice.
                var prevPeerGen = _peerCreatedGen;
                // A peer that is still Connecting or Closing counts as active, so its disconnect
                // is reported even though it never reached Open.
                var prevWasActive = _lastState != WebSocketPeer.State.Closed ||
                                    _peer.GetReadyState() != WebSocketPeer.State.Closed;

                // The gate hands out the new generation only if opSeq is still latest. It can also
                // hand back a pending retire request for the previous peer, which this connect
                // must then carry out.
                if (!_peerGate.TryBeginNewPeerOnMainThread(opSeq, prevPeerGen, out peerCreatedGenHere, out carriedRetireReq))
                {
                    GameLog.D($"[WebSocketClient] 跳过被更新控制指令取代的延迟 Connect · opSeq={opSeq} latest={_peerGate.CurrentControlOpSeq}");
                    return Error.Ok;
                }
                if (carriedRetireReq.HasValue)
                {
                    // The old peer is kept so it can be closed outside the lock. A fresh instance
                    // is installed at once, so the rest of this method configures the new peer and
                    // not the old one.
                    retiringPeerToClose = _peer;
                    carriedPrevWasActive = prevWasActive;
                    // When the old generation is already 0, because the peer was retired or never
                    // created, the request's RetiredUpToGen names the generation in the notice
                    // instead.
                    carriedRetiredPeerGen = prevPeerGen > 0
                        ? prevPeerGen
                        : carriedRetireReq.Value.RetiredUpToGen;
                    carriedActiveGenAfterRetire = _peerGate.ActiveGen;
                    // 新 peer 独立创建，不与旧 peer 共享对象。
                    _peer = new WebSocketPeer();
                    _lastState = WebSocketPeer.State.Closed;
                    _pendingConnectCloseCheck = false;
                }

                // A nested ConnectOnMainThread started from a callback bumps this counter, which
                // the checks below use to notice that this call has been overtaken.
                myConnectOpSeq = Interlocked.Increment(ref _connectOpSeq);

                // Both queues are cleared so that no packet from the old peer reaches or leaves
                // through the new one. The cached state reads Closed until ConnectToUrl reports.
                _inboundQueue.Clear();
                _outboundQueue.Clear(out cancelledOutboundCommitActions);
                _peerCreatedGen = peerCreatedGenHere;
                _cachedState = (int)WebSocketPeer.State.Closed;
            }

            if (carriedRetireReq.HasValue && retiringPeerToClose != null)
            {
                var r = carriedRetireReq.Value;
                // Marks the drain state machine as either a client-initiated close or a force
                // abort before the old peer is closed.
                if (r.IsClientInitiatedClose)
                {
                    _closeDrain.OnClientInitiatedClose();
                }
                else
                {
                    _closeDrain.OnForceAbort();
                }
                try
                {
                    retiringPeerToClose.Close(r.CloseCode, r.Reason);
                }
                catch { }

                // A client-closed peer that is not yet Closed keeps being polled, and its packets
                // discarded, until it closes or its 2 s deadline passes.
                if (r.IsClientInitiatedClose &&
                    retiringPeerToClose.GetReadyState() != WebSocketPeer.State.Closed)
                {
                    if (_retiringPeers.Count >= MaxRetiringPeers)
                    {
                        _retiringPeers.RemoveAt(0);
                    }
                    _retiringPeers.Add((retiringPeerToClose, GodotMonotonicClock.Instance.NowMs() + RetiringPeerTimeoutMs));
                }
            }

            try
            {
                // These callbacks can re-enter this client, for example by calling Connect again.
                // That is why the check below runs after them.
                BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(cancelledOutboundCommitActions);

                bool superseded;
                lock (_lifecycleSync)
                {
                    // The call counts as overtaken if another connect bumped the counter, a
                    // different generation became current, or the gate retired this generation.
                    superseded = Volatile.Read(ref _connectOpSeq) != myConnectOpSeq ||
                                 _peerCreatedGen != peerCreatedGenHere ||
                                 !_peerGate.IsPeerLive(peerCreatedGenHere);
                }
                if (superseded)
                {
                    GameLog.W($"[WebSocketClient] ConnectOnMainThread 回调重入期间已被更新控制指令取代，中止陈旧连接 · opSeq={opSeq} myConnectOpSeq={myConnectOpSeq} gen={peerCreatedGenHere} currentGen={ConnectionGen}");
                    FinalizeCarriedRetirementNotificationOnce();
                    return Error.Ok;
                }
                // Resets the drain marker, so observers of LastCompletedDrainPeerGen do not match
                // the previous connection.
                Interlocked.Exchange(ref _lastCompletedDrainPeerGen, 0L);
                ConnectRequested = true;
                if (!string.IsNullOrEmpty(url))
                {
                    _url = url;
                }

                // Tells the drain state machine that a new connection is starting, before any
                // state from the new peer is read.
                _closeDrain.OnNewConnectStarted();

                // Clears packets held back from the old peer, which would otherwise be flushed
                // under the new generation.
                _inboundStaging.Clear();

                // ConnectToUrl 要求 peer 处于 Closed，否则返回 AlreadyInUse；此时关闭旧 peer 并换新实例。
                if (_peer.GetReadyState() != WebSocketPeer.State.Closed)
                {
                    GameLog.D($"[WebSocketClient] 连前 peer state={_peer.GetReadyState()} · 强制 new 实例防 AlreadyInUse");
                    try { _peer.Close(1000, "reconnect_replace"); } catch { }
                    _peer = new WebSocketPeer();
                }
                _lastState = WebSocketPeer.State.Closed;
                // The handshake header and the buffer limits are set on the fresh peer before
                // ConnectToUrl. ConnectToUrl uses _url, which was just updated when a non-empty
                // url was given.
                _peer.HandshakeHeaders = new[] { $"X-Client-Version: {ClientVersion}" };
                _peer.InboundBufferSize = _options.InboundBufferBytes;
                _peer.OutboundBufferSize = _options.OutboundBufferBytes;
                _peer.MaxQueuedPackets = _options.MaxQueuedPackets;

                GameLog.D($"[WebSocketClient] WS 缓冲设 inbound={_options.InboundBufferBytes}B / outbound={_options.OutboundBufferBytes}B / maxQueued={_options.MaxQueuedPackets} gen={peerCreatedGenHere}");

                var err = _peer.ConnectToUrl(_url);
                var stateAfterConnect = _peer.GetReadyState();
                // Clears the closing-packets flag left over from the old peer, so
                // HasClosingDrainPackets starts clean for the new one.
                Volatile.Write(ref _hasPeerPacketsDuringClosing, 0);

                var retirePendingForCurrentPeer = false;
                var releaseDeadUnopenedPeerAfterCatch = false;
                lock (_lifecycleSync)
                {
                    // The same three overtaken checks run again, because ConnectToUrl and the work
                    // before it may have let a retirement in.
                    if (Volatile.Read(ref _connectOpSeq) == myConnectOpSeq && _peerCreatedGen == peerCreatedGenHere &&
                        _peerGate.IsPeerLive(peerCreatedGenHere))
                    {
                        if (err == Error.Ok)
                        {
                            // Only a successful ConnectToUrl marks the generation as accepted;
                            // that is what ActivePeerGen requires. The Closed check is armed for
                            // the first poll.
                            _peerGate.TryConfirmPeerConnectAcceptedOnMainThread(peerCreatedGenHere);
                            _cachedState = (int)stateAfterConnect;
                            _lastState = stateAfterConnect;
                            _pendingConnectCloseCheck = true;
                            dispatchResult = WebSocketConnectDispatchResult.StartedNewConnection;
                            createdPeerGen = peerCreatedGenHere;
                        }
                        else
                        {
                            // ConnectToUrl 失败时撤回已记下的创建代次，避免 ActivePeerGen 指向永不打开的 peer。
                            if (_peerGate.TryRollbackFailedPeerConnectOnMainThread(peerCreatedGenHere, out var rollbackActiveGen) &&
                                _peerGate.IsLatestControlOpSeq(opSeq))
                            {
                                // The rolled-back active generation is reported only when the gate
                                // did roll back and this op is still the latest control op.
                                rolledBackActiveGen = rollbackActiveGen;
                            }
                            _peerCreatedGen = 0L;
                            _cachedState = (int)WebSocketPeer.State.Closed;
                            _lastState = WebSocketPeer.State.Closed;
                            _pendingConnectCloseCheck = false;
                            // The failed peer is closed and replaced outside the lock, below.
                            releaseDeadUnopenedPeerAfterCatch = true;
                        }
                    }
                    else
                    {
                        // The gate no longer treats this generation as live, but no other connect
                        // has taken over. A retire request landed during ConnectToUrl, so it is
                        // consumed right after this block.
                        if (Volatile.Read(ref _connectOpSeq) == myConnectOpSeq && _peerCreatedGen == peerCreatedGenHere)
                        {
                            retirePendingForCurrentPeer = true;
                        }
                    }
                }

                if (releaseDeadUnopenedPeerAfterCatch)
                {
                    try
                    {
                        // Closing and swapping out the failed peer leaves _peer in the Closed
                        // state, ready for the next ConnectToUrl.
                        _peer.Close(1000, "connect_failed_rollback");
                    }
                    catch
                    {
                    }

                    _peer = new WebSocketPeer();
                }

                // By this point the new generation is recorded. NotifyDisconnectedOnMainThread
                // therefore sees LatestCreatedPeerGen above the old generation and fires only
                // OnDisconnectedWithGen, with the flag set to true.
                FinalizeCarriedRetirementNotificationOnce();

                // 连接期间已有退役请求落在本 peer 上时，立即在主线程执行退役。
                if (retirePendingForCurrentPeer)
                {
                    TryConsumePendingRetirementOnMainThread();
                }

                if (err != Error.Ok)
                {
                    GameLog.E($"[WebSocketClient] ConnectToUrl 失败 · url={_url} · err={err}");
                }
                else
                {
                    GameLog.D($"[WebSocketClient] 连接中 · url={_url} · gen={peerCreatedGenHere}");
                }
                // The error from ConnectToUrl is returned as it is; a failure has already been
                // rolled back above.
                return err;
            }
            finally
            {
                FinalizeCarriedRetirementNotificationOnce();
            }
        }

        /// <summary>
        /// 发送消息（可在任意线程调用；主线程且连接 Open 时立即 Flush，否则留待主线程 _Process）。
        /// </summary>
        /// <param name="message">业务消息。</param>
        /// <param name="expectedConnectionGen">
        /// 可选 · 发起时快照的连接世代。提供时与当前世代不符即拒绝；不提供则使用当前世代。
        /// </param>
        /// <param name="deadlineMonoMs">出站截止（与 <see cref="GodotMonotonicClock"/> 同源）。0 表示无界。</param>
        /// <param name="cancelHandle">取消句柄；取消、截止或断代后不再发送。</param>
        public Error Send(
            GameMessage message,
            long? expectedConnectionGen = null,
            long deadlineMonoMs = 0L,
            OutboundCancellationHandle cancelHandle = null)
        {
            // A handle that is already cancelled is refused before anything is serialized or
            // queued.
            if (cancelHandle != null && cancelHandle.IsCancelled)
            {
                return Error.Unavailable;
            }

            // Reads the generation once, so the drift check and the default stamp below use the
            // same value.
            var activeGen = ConnectionGen;
            if (expectedConnectionGen.HasValue &&
                expectedConnectionGen.Value != activeGen)
            {
                GameLog.W(
                    $"[WebSocketClient] Send 拒绝 · 连接代次已飘移 expected={expectedConnectionGen.Value} current={activeGen} type={message.Type}");
                return Error.Unavailable;
            }

            // Reads the cached state, so this works off the main thread, but it may be up to one
            // frame out of date.
            if (!IsOpen)
            {
                GameLog.E("[WebSocketClient] Send 失败 · 未连接");
                return Error.Unavailable;
            }

            var gen = expectedConnectionGen ?? activeGen;
            // The packet is serialized once here, and the same bytes are queued and later sent as
            // a text frame.
            var json = NetworkSerializer.SerializeToUtf8Bytes(message);

            // 单包上限预判：超量直接拒绝
            if (json.Length > _options.OutboundBufferBytes)
            {
                // The limit is the native outbound buffer size. For example, with a 65536 B buffer
                // a 70000 B message is refused with InvalidData and is never queued.
                GameLog.E($"[WebSocketClient] Send 拒绝 · 单包超限 len={json.Length}B > max={_options.OutboundBufferBytes}B type={message.Type}");
                return Error.InvalidData;
            }

            // Serialization takes time, so the generation, the open state and the cancel handle
            // are checked again before the message is queued.
            if (ConnectionGen != gen || !IsOpen || (cancelHandle != null && cancelHandle.IsCancelled))
            {
                return Error.Unavailable;
            }

            lock (_lifecycleSync)
            {
                // A revoked generation refuses business sends even while the connection is still
                // open.
                if (IsBusinessOutboundRevokedLocked(gen))
                {
                    return Error.Unavailable;
                }
            }

            // Each entry carries its generation, sequence, deadline and cancel handle, so the
            // flusher can drop it later if any of these no longer holds. A full queue is reported
            // as Busy.
            if (!_outboundQueue.TryEnqueue(json, json.Length, gen, message.Seq, deadlineMonoMs, cancelHandle))
            {
                GameLog.W($"[WebSocketClient] 出站队列已满，拒绝发送 type={message.Type} queued={_outboundQueue.Count} bytes={_outboundQueue.TotalBytes}");
                return Error.Busy;
            }

            // The generation may have moved on between the check and the enqueue. The entry is
            // then left for retirement to clear, and the handle is cancelled and told that the
            // message was dropped before sending.
            if (ConnectionGen != gen)
            {
                cancelHandle?.Cancel();
                cancelHandle?.TryNotifyDroppedBeforeSend(GodotMonotonicClock.Instance.NowMs());
                return Error.Unavailable;
            }

            // An immediate flush happens only on the main thread with a live, Open native peer. In
            // every other case the message waits for the next _Process.
            if (IsMainThread && IsPeerGenLive(_peerCreatedGen) && _peer.GetReadyState() == WebSocketPeer.State.Open)
            {
                FlushOutboundQueueOnMainThread(_peerCreatedGen);
            }
            return Error.Ok;
        }

        /// <summary>
        /// 优雅关闭（幂等）。
        /// </summary>
        public void Close(int code = 1000, string reason = "client_close")
        {
            long retireToken;
            bool shouldHandOffToMainThread;
            List<Action<OutboundWireDeliveryState, long>> cancelledCommitActions = null;

            lock (_lifecycleSync)
            {
                // Retires as a client-initiated close that asks for a disconnect notice. When the
                // gate declines, for example because nothing is left to retire, nothing is cleared
                // and the method returns, so repeat calls are harmless.
                shouldHandOffToMainThread = _peerGate.TryRequestRetire(code, reason, true, true, null, out _, out retireToken, PeerRetireKind.ExternalTakeover);

                if (shouldHandOffToMainThread)
                {
                    _deferredConnectSlot.Cancel();
                    _inboundQueue.Clear();
                    _outboundQueue.Clear(out cancelledCommitActions);
                    _cachedState = (int)WebSocketPeer.State.Closed;
                }
            }

            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(cancelledCommitActions);
            if (!shouldHandOffToMainThread) return;

            if (!IsMainThread)
            {
                // Off the main thread, the gate keeps the pending retirement until the deferred
                // consume runs. The token is only cleared on the synchronous path below.
                Callable.From<bool>(() => TryConsumePendingRetirementOnMainThread())
                    .CallDeferred();
                return;
            }

            TryConsumePendingRetirementOnMainThread();
            // Clears the gate's pending-retirement record once it has been consumed inline on the
            // main thread.
            _peerGate.ClearPendingRetirementForMainThreadCompletion(retireToken);
        }

        /// <summary>按退役理由归类退役类型。</summary>
        private static PeerRetireKind ClassifyRetireKind(string reason, bool isClientInitiatedClose)
        {
            if (isClientInitiatedClose) return PeerRetireKind.ClientInitiatedClose;
            // Only "kicked" is compared ignoring case. Every other reason is matched exactly, and
            // any reason starting with "reconnect_" counts as a self transport abort.
            if (string.Equals(reason, "kicked", StringComparison.OrdinalIgnoreCase)) return PeerRetireKind.Kicked;
            if (reason == "outbound_send_permanent_error" || reason == "inbound_packet_too_large" ||
                reason == "transport_stall_watchdog" || reason == "heartbeat_timeout" ||
                reason == "scene_desync_resync" || reason == "init_manifest_missing" ||
                reason == "init_enter_map_unconfirmed" || reason == "switch_enter_map_unconfirmed" ||
                reason == "init_superseded_enter_map_unconfirmed" ||
                reason.StartsWith("reconnect_", StringComparison.Ordinal))
                return PeerRetireKind.SelfTransportAbort;
            // Any reason not listed above, such as the default "force_abort", is treated as an
            // external takeover.
            return PeerRetireKind.ExternalTakeover;
        }

        public void ForceAbort(int code = 1001, string reason = "force_abort", bool notifyDisconnected = true,
            long? expectedConnectionGen = null)
        {
            long retireToken;
            bool shouldHandOffToMainThread;
            List<Action<OutboundWireDeliveryState, long>> cancelledCommitActions = null;
            var retireKind = ClassifyRetireKind(reason, isClientInitiatedClose: false);

            lock (_lifecycleSync)
            {
                // When expectedConnectionGen is given and is no longer current, the gate declines.
                // Nothing is cleared, and the skip is logged below.
                shouldHandOffToMainThread = _peerGate.TryRequestRetire(
                    code,
                    reason,
                    notifyDisconnected,
                    false,
                    expectedConnectionGen,
                    out _,
                    out retireToken,
                    retireKind);

                if (shouldHandOffToMainThread)
                {
                    _deferredConnectSlot.Cancel();
                    _inboundQueue.Clear();
                    _outboundQueue.Clear(out cancelledCommitActions);
                    _cachedState = (int)WebSocketPeer.State.Closed;
                }
            }

            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(cancelledCommitActions);
            if (!shouldHandOffToMainThread)
            {
                GameLog.D($"[WebSocketClient] 跳过过期代次 ForceAbort · expected={expectedConnectionGen} current={ConnectionGen} reason={reason}");
                return;
            }

            if (!IsMainThread)
            {
                Callable.From<bool>(() => TryConsumePendingRetirementOnMainThread())
                    .CallDeferred();
                return;
            }

            TryConsumePendingRetirementOnMainThread();
            _peerGate.ClearPendingRetirementForMainThreadCompletion(retireToken);
        }

        /// <summary>仅当指定 Peer 代次仍存活时强制中止（可在非主线程调用）。</summary>
        /// <param name="expectedLivePeerGen">调用方读取 ActivePeerGen 时的活 Peer 世代</param>
        public bool ForceAbortIfPeerLive(long expectedLivePeerGen, int code = 1000, string reason = "kicked", bool notifyDisconnected = false)
        {
            long retireToken;
            bool acted;
            List<Action<OutboundWireDeliveryState, long>> cancelledCommitActions = null;
            var retireKind = ClassifyRetireKind(reason, isClientInitiatedClose: false);

            lock (_lifecycleSync)
            {
                // Refuses early when the caller's peer generation is already gone, before a retire
                // request is even made. That generation is then passed on as the expected one.
                if (!_peerGate.IsPeerLive(expectedLivePeerGen))
                {
                    return false;
                }

                acted = _peerGate.TryRequestRetire(
                    code, reason, notifyDisconnected, false, expectedLivePeerGen, out _, out retireToken, retireKind);

                if (acted)
                {
                    _deferredConnectSlot.Cancel();
                    _inboundQueue.Clear();
                    _outboundQueue.Clear(out cancelledCommitActions);
                    _cachedState = (int)WebSocketPeer.State.Closed;
                }
            }

            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(cancelledCommitActions);
            // Returns true once the request has been accepted, even if the actual close waits for
            // a deferred main-thread call.
            if (!acted) return false;

            if (!IsMainThread)
            {
                Callable.From<bool>(() => TryConsumePendingRetirementOnMainThread())
                    .CallDeferred();
                return true;
            }

            TryConsumePendingRetirementOnMainThread();
            _peerGate.ClearPendingRetirementForMainThreadCompletion(retireToken);
            return true;
        }

        /// <summary>必须主线程消费，避免 WebSocketPeer 在工作线程上关闭或释放。</summary>
        private bool TryConsumePendingRetirementOnMainThread()
        {
            // Passes the current generation so the gate can match the request to it. A true result
            // tells _Process to stop for this frame, because the peer it was using is gone.
            if (!_peerGate.TryConsumePendingRetirement(_peerCreatedGen, out var request)) return false;
            ExecuteRetirementOnMainThread(request);
            return true;
        }

        private void ExecuteRetirementOnMainThread(PeerRetireRequest request)
        {
            // The drain state machine learns the close kind before the peer is touched, so
            // IsDrainingRemoteClose and the pull paths see the right mode.
            if (request.IsClientInitiatedClose)
            {
                _closeDrain.OnClientInitiatedClose();
            }
            else
            {
                _closeDrain.OnForceAbort();
            }
            // The peer object is captured now, because _peer may be replaced before this method
            // ends.
            var peer = _peer;
            var wasActive = _lastState != WebSocketPeer.State.Closed ||
                            peer.GetReadyState() != WebSocketPeer.State.Closed;

            // Staged packets and the closing flag are main-thread state, so they are reset here
            // without the lock.
            _inboundStaging.Clear();
            Volatile.Write(ref _hasPeerPacketsDuringClosing, 0);

            List<Action<OutboundWireDeliveryState, long>> retiredOutboundCommitActions;
            long retiredPeerGen;
            long activeGenAfterRetire;
            bool candidateStillCurrentAfterRetire;
            string retireLabel;
            lock (_lifecycleSync)
            {
                // When _peerCreatedGen is already 0, the request's RetiredUpToGen names the
                // retired generation in the log and the notice.
                retiredPeerGen = _peerCreatedGen > 0 ? _peerCreatedGen : request.RetiredUpToGen;
                activeGenAfterRetire = _peerGate.ActiveGen;
                _inboundQueue.Clear();
                _outboundQueue.Clear(out retiredOutboundCommitActions);

                // A _peerCreatedGen of 0 means there is no peer. ActivePeerGen and the later
                // liveness checks treat it as absent.
                _peerCreatedGen = 0L;
                _lastState = WebSocketPeer.State.Closed;
                _cachedState = (int)WebSocketPeer.State.Closed;
                _pendingConnectCloseCheck = false;
            }
            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(retiredOutboundCommitActions);

            try
            {
                // Exceptions from Close are swallowed so that the bookkeeping and the notice below
                // still run.
                peer.Close(request.CloseCode, request.Reason);
            }
            catch
            {
            }

            if (request.IsClientInitiatedClose && peer.GetReadyState() != WebSocketPeer.State.Closed)
            {
                if (_retiringPeers.Count >= MaxRetiringPeers)
                    _retiringPeers.RemoveAt(0);
                _retiringPeers.Add((peer, GodotMonotonicClock.Instance.NowMs() + RetiringPeerTimeoutMs));
            }

            lock (_lifecycleSync)
            {
                // True when a newer peer has been created, or a newer accepted peer is live. In
                // that case _peer is left as it is rather than being swapped for a blank instance.
                candidateStillCurrentAfterRetire = retiredPeerGen > 0 &&
                                                   (_peerGate.LatestCreatedPeerGen > retiredPeerGen ||
                                                    (_peerCreatedGen > retiredPeerGen && _peerGate.IsPeerLive(_peerCreatedGen) && _peerGate.IsPeerConnectAccepted(_peerCreatedGen)));
            }

            // 尚无更新的 Peer 时换成新的 Closed 实例。
            if (!candidateStillCurrentAfterRetire)
            {
                _peer = new WebSocketPeer();
            }

            retireLabel = request.IsClientInitiatedClose ? "主动关闭退役" : "强制中止退役";
            GameLog.W($"[WebSocketClient] {retireLabel} · code={request.CloseCode} · reason={request.Reason} · wasActive={wasActive} · retiredGen={retiredPeerGen} · gen={ConnectionGen} · superseded={candidateStillCurrentAfterRetire}");
            // The disconnect notice goes out only when the request asked for one and the peer was
            // not already Closed.
            if (request.NotifyDisconnected && wasActive)
            {
                NotifyDisconnectedOnMainThread(request.CloseCode, request.Reason,
                    retiredPeerGen, activeGenAfterRetire);
            }
        }

        /// <summary>轮询正在关闭的旧 Peer，丢弃其残留包；进入 Closed 或超时后移除。</summary>
        private void PollRetiringPeersOnMainThread()
        {
            if (_retiringPeers.Count == 0) return;

            var nowMs = GodotMonotonicClock.Instance.NowMs();
            // Iterates backwards so that RemoveAt does not shift the entries still to be visited.
            for (var i = _retiringPeers.Count - 1; i >= 0; i--)
            {
                var (peer, deadlineMs) = _retiringPeers[i];
                try
                {
                    peer.Poll();
                    // Packets from a retired peer are read and discarded so its buffer drains.
                    // None of them are dispatched.
                    while (peer.GetAvailablePacketCount() > 0)
                    {
                        peer.GetPacket();
                    }
                    if (peer.GetReadyState() == WebSocketPeer.State.Closed || nowMs >= deadlineMs)
                    {
                        _retiringPeers.RemoveAt(i);
                    }
                }
                catch
                {
                    // A peer that throws while being polled is dropped from the list, not retried.
                    _retiringPeers.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// 派发断开通知。已有更新的 Peer 时只触发世代感知回调，不再触发 OnDisconnected / OnDisconnectedWithReason。
        /// </summary>
        private void NotifyDisconnectedOnMainThread(int closeCode, string closeReason, long closedPeerGen,
            long expectedActiveGenAfterClose)
        {
            var frameworkRetargeted = false;

            lock (_lifecycleSync)
            {
                // Example: closing gen 4 while gen 5 has already been created gives true. Only
                // OnDisconnectedWithGen then fires, so listeners that do not track generations do
                // not react to an old peer closing.
                frameworkRetargeted = closedPeerGen > 0 &&
                                      (_peerGate.LatestCreatedPeerGen > closedPeerGen ||
                                       (_peerCreatedGen > closedPeerGen
                                        && _peerGate.IsPeerLive(_peerCreatedGen)
                                        && _peerGate.IsPeerConnectAccepted(_peerCreatedGen)));
            }

            // The generation-aware callback fires first and every time. A null reason is passed as
            // an empty string to both kinds of callback.
            OnDisconnectedWithGen?.Invoke(closeCode, closeReason ?? string.Empty, closedPeerGen, frameworkRetargeted);

            if (!frameworkRetargeted)
            {
                OnDisconnected?.Invoke(closeCode);
                OnDisconnectedWithReason?.Invoke(closeCode, closeReason ?? string.Empty);
            }
        }

        private void FlushOutboundQueueOnMainThread(long expectedLiveGen)
        {
            // The driver supplies the queue head and two commit callbacks. The step below decides
            // per packet whether it was sent, dropped as cancelled or expired, held back, or
            // failed for good.
            var flushResult = _outboundFlusher.FlushFrameWithAtomicCommit(
                _outboundQueue,
                () => ConnectionGen,
                () => IsPeerGenLive(expectedLiveGen) && _peer.GetReadyState() == WebSocketPeer.State.Open,
                (head, commitSentInsideLock, commitCancelledOrExpiredInsideLock) =>
                {
                    var payload = head.Payload;
                    var sendErr = Error.Unavailable;
                    var livePeerGate = false;
                    var stepSentApplied = false;
                    var stepCancelledOrExpiredRetired = false;
                    long sendCommitMonoMs = 0L;
                    Action<OutboundWireDeliveryState, long> postLocksCancelledCommitAction = null;

                    lock (_lifecycleSync)
                    {
                        // The liveness check, the revoke check and the send happen inside one
                        // lock, so a retirement or a revoke cannot slip in between the check and
                        // the wire write.
                        livePeerGate = IsPeerGenLive(expectedLiveGen)
                                       && !IsBusinessOutboundRevokedLocked(expectedLiveGen)
                                       && _peer.GetReadyState() == WebSocketPeer.State.Open;
                        if (livePeerGate)
                        {
                            var beforeWire = GodotMonotonicClock.Instance.NowMs();
                            // An expired head, or a handle that refuses the wire-send claim, is
                            // retired without being sent. stepSentApplied is still true, which
                            // lets the driver move past that head.
                            if (head.IsExpiredOrCancelled(beforeWire) ||
                                (head.CancelHandle != null && !head.CancelHandle.TryBeginWireSend(head.DeadlineMonoMs, beforeWire)))
                            {
                                stepCancelledOrExpiredRetired = true;
                                sendCommitMonoMs = beforeWire;
                                // The commit action that comes back is handed to the driver
                                // instead of being invoked inside this lock.
                                postLocksCancelledCommitAction = commitCancelledOrExpiredInsideLock();
                                stepSentApplied = true;
                            }
                            else
                            {
                                try
                                {
                                    // Sent as a text frame, matching the UTF-8 JSON that Send
                                    // serialized.
                                    sendErr = _peer.Send(payload, WebSocketPeer.WriteMode.Text);
                                }
                                catch
                                {
                                    // The claim is released before the exception is rethrown, so
                                    // the handle is not left marked as sending.
                                    head.CancelHandle?.ReleaseWireSendClaim();
                                    throw;
                                }

                                if (sendErr == Error.Ok)
                                {
                                    sendCommitMonoMs = GodotMonotonicClock.Instance.NowMs();
                                    // The commit carries the time measured after the send, not the
                                    // time taken before it.
                                    postLocksCancelledCommitAction = commitSentInsideLock(sendCommitMonoMs);
                                    stepSentApplied = true;
                                }
                                else
                                {
                                    // A failed send gives the claim back, so the handle can still
                                    // be cancelled or retried on a later frame.
                                    head.CancelHandle?.ReleaseWireSendClaim();
                                }
                            }
                        }
                    }

                    // The peer or its generation is gone, so the driver stops this flush and
                    // leaves the queue to retirement.
                    if (!livePeerGate)
                    {
                        return new OutboundAtomicSendStepResult(OutboundSendOutcome.NotLiveStopFlush, 0L, null, false);
                    }

                    if (stepCancelledOrExpiredRetired)
                    {
                        return new OutboundAtomicSendStepResult(OutboundSendOutcome.CancelledOrExpiredBeforeSend,
                            sendCommitMonoMs, postLocksCancelledCommitAction, stepSentApplied);
                    }

                    if (sendErr == Error.Ok)
                    {
                        return new OutboundAtomicSendStepResult(OutboundSendOutcome.Ok, sendCommitMonoMs,
                            postLocksCancelledCommitAction, stepSentApplied);
                    }

                    // Backpressure from the peer leaves the head in place, so the packet is
                    // retried next frame in its original order.
                    if (sendErr == Error.OutOfMemory || sendErr == Error.Busy)
                    {
                        GameLog.W($"[WebSocketClient] 出站发送背压({sendErr}) · 保留队首待下帧原序重试 · len={payload.Length}B");
                        return new OutboundAtomicSendStepResult(OutboundSendOutcome.BusyRetryNextFrame, 0L, null, false);
                    }

                    GameLog.E($"[WebSocketClient] 出站永久发送失败 · err={sendErr} · len={payload.Length}B · 将强拆连接代次");
                    return new OutboundAtomicSendStepResult(OutboundSendOutcome.PermanentError, 0L, null, false);
                },
                GodotMonotonicClock.Instance);

            if (flushResult.DroppedCancelledOrExpiredCount > 0)
            {
                GameLog.D($"[WebSocketClient] 出站刷新跳过已取消/超期积压帧 count={flushResult.DroppedCancelledOrExpiredCount}");
            }

            if (flushResult.PermanentFailure)
            {
                // Tears down only the generation that failed. If a newer generation has already
                // taken over, ForceAbort skips.
                ForceAbort(1006, "outbound_send_permanent_error", true, flushResult.FailedGen);
            }
        }

        // ══════════════════════════════════════════════════
        //  _Process —— 每帧主线程入口
        //  退役消费 → 出站 Flush → 入站拉包 → Poll 刷新状态 → 入站派发
        // ══════════════════════════════════════════════════
        public override void _Process(double delta)
        {
            // Records the main thread here too, in case _EnterTree and _Ready ran before this
            // node's code could record it.
            Interlocked.CompareExchange(ref _mainThreadId, System.Environment.CurrentManagedThreadId, 0);

            // One pull budget covers the whole frame, shared by the pre-poll pull, the post-poll
            // pull and the drain path.
            var pullBudget = _options.MaxPullPacketsPerFrame;
            PollRetiringPeersOnMainThread();
            // A retirement consumed here uses up the frame; the next frame starts from the new
            // state.
            if (TryConsumePendingRetirementOnMainThread()) return;
            // While a remote close is draining, the frame only pulls and dispatches tail packets.
            // No Poll or flush runs.
            if (_closeDrain.IsDrainingRemoteClose)
            {
                ProcessRemoteCloseDrainFrame(ref pullBudget);
                return;
            }

            // The generation is snapshotted once, and every later step checks it again, because
            // flushes and callbacks can retire the peer or start a new connect in between.
            var peerGenAtPollStart = _peerCreatedGen;
            if (!IsPeerGenLive(peerGenAtPollStart)) return;

            // The state is read before Poll, so queued sends go out, and already-buffered packets
            // are handled, before Poll adds anything new.
            var preReady = _peer.GetReadyState();
            if (preReady == WebSocketPeer.State.Open)
            {
                FlushOutboundQueueOnMainThread(peerGenAtPollStart);
                if (TryConsumePendingRetirementOnMainThread() || !IsPeerGenLive(peerGenAtPollStart)) return;
            }

            if (preReady == WebSocketPeer.State.Open || preReady == WebSocketPeer.State.Closing)
            {
                // Packets already sitting in the native buffer are pulled before Poll. If some are
                // still left after the budget, a full queue or staging stops the pull, this frame
                // only dispatches and returns without polling, so new data does not pile on top of
                // the backlog.
                if (!PrePollDrainOpenPeerPackets(peerGenAtPollStart, ref pullBudget)) return;
                if (_peer.GetAvailablePacketCount() > 0)
                {
                    if (preReady == WebSocketPeer.State.Closing)
                        Volatile.Write(ref _hasPeerPacketsDuringClosing, 1);
                    DispatchInboundFrame();
                    if (!TryConsumePendingRetirementOnMainThread() && IsPeerGenLive(peerGenAtPollStart))
                    {
                        _inboundStaging.TryFlushStagedToQueue(_inboundQueue, peerGenAtPollStart);
                        // Recomputed after dispatch, so HasClosingDrainPackets shows whether the
                        // Closing peer still has packets to read.
                        if (preReady == WebSocketPeer.State.Closing)
                            Volatile.Write(ref _hasPeerPacketsDuringClosing, _peer.GetAvailablePacketCount() > 0 ? 1 : 0);
                    }
                    return;
                }
            }

            // Poll runs only once the native backlog is empty. It advances the handshake or the
            // close and fills the native buffer.
            _peer.Poll();
            if (TryConsumePendingRetirementOnMainThread() || !IsPeerGenLive(peerGenAtPollStart)) return;

            var state = _peer.GetReadyState();
            var closeDrainComplete = false;

            Volatile.Write(ref _hasPeerPacketsDuringClosing,
                state == WebSocketPeer.State.Closing && _peer.GetAvailablePacketCount() > 0 ? 1 : 0);

            lock (_lifecycleSync)
            {
                // The generation is checked again under the lock, so the close bookkeeping below
                // cannot be applied to a peer that was retired during Poll.
                if (!_peerGate.IsPeerLive(peerGenAtPollStart)) return;

                if (state == WebSocketPeer.State.Closed)
                {
                    // Handles a change to Closed, including the case flagged by
                    // _pendingConnectCloseCheck. BeginRemoteCloseDrain records the close code and
                    // reason, and its result decides whether this frame continues straight into
                    // ProcessRemoteCloseDrainFrame.
                    if (_lastState != WebSocketPeer.State.Closed || _pendingConnectCloseCheck)
                    {
                        _pendingConnectCloseCheck = false;
                        var closeCode = _peer.GetCloseCode();
                        var closeReason = _peer.GetCloseReason() ?? string.Empty;
                        closeDrainComplete = _closeDrain.BeginRemoteCloseDrain(
                            peerGenAtPollStart,
                            closeCode,
                            closeReason);
                    }
                }
                else if (state == WebSocketPeer.State.Open)
                {
                    _pendingConnectCloseCheck = false;
                }

                // Updated on every poll of a live peer, so readers on other threads follow the
                // native state with at most one frame of delay.
                _cachedState = (int)state;
            }

            // On the change to Open, sends queued while connecting are flushed before OnConnected
            // runs. Liveness is checked again after each step, because either one can retire the
            // peer.
            if (state == WebSocketPeer.State.Open && _lastState != WebSocketPeer.State.Open)
            {
                _lastState = state;
                GameLog.D($"[WebSocketClient] Open · 已连接 · gen={peerGenAtPollStart}");
                FlushOutboundQueueOnMainThread(peerGenAtPollStart);
                if (TryConsumePendingRetirementOnMainThread() || !IsPeerGenLive(peerGenAtPollStart)) return;
                OnConnected?.Invoke();
                if (TryConsumePendingRetirementOnMainThread() || !IsPeerGenLive(peerGenAtPollStart)) return;
            }

            if (closeDrainComplete)
            {
                // The drain starts in the same frame as the close, with whatever pull budget is
                // left.
                ProcessRemoteCloseDrainFrame(ref pullBudget);
                return;
            }

            if (state != _lastState)
            {
                _lastState = state;
            }

            if (state == WebSocketPeer.State.Open || state == WebSocketPeer.State.Closing)
            {
                // Polling can deliver packets, so they are pulled within the remaining budget. A
                // false result means an oversized packet forced an abort, and dispatch is skipped.
                if (!PullPeerPacketsBounded(peerGenAtPollStart, ref pullBudget)) return;
            }

            DispatchInboundFrame();
            // Only frames that reach dispatch are counted. Every early return above leaves the
            // counter unchanged.
            Interlocked.Increment(ref _completedPollDispatchIterations);
        }

        /// <summary>
        /// Poll 之前先按预算拉取原生 Peer 已有的入站包（客户端发起关闭时跳过）。
        /// 返回 false 表示 Peer 已退役或被强拆。
        /// </summary>
        private bool PrePollDrainOpenPeerPackets(long peerGen, ref int remainingPullBudget)
        {
            // After a client-initiated close, packets still in the native buffer are not read
            // here; the method returns true and leaves them unread.
            if (_closeDrain.ClientInitiatedClose) return true;

            // Staged packets move into the queue first; while any remain staged, the loop below
            // does not read, so the order is kept.
            _inboundStaging.TryFlushStagedToQueue(_inboundQueue, peerGen);
            while (remainingPullBudget > 0 &&
                   !_inboundStaging.HasStaged &&
                   _peer.GetAvailablePacketCount() > 0)
            {
                // A full queue stops the loop before reading, so the packet stays in the native
                // buffer instead of being lost.
                if (_inboundQueue.Count >= _inboundQueue.MaxCount) break;

                var packet = _peer.GetPacket();
                remainingPullBudget--;

                if (packet.Length > _inboundQueue.MaxSinglePacketBytes)
                {
                    GameLog.E($"[WebSocketClient] 预抽入站包超过单包上限 len={packet.Length}B > max={_inboundQueue.MaxSinglePacketBytes}B，强拆防 OOM");
                    // An oversized packet tears down this generation and returns false, so
                    // _Process stops using the peer for the rest of the frame.
                    ForceAbort(1009, "inbound_packet_too_large", true, peerGen);
                    return false;
                }

                _inboundStaging.TryAcceptOrStage(_inboundQueue, packet, packet.Length, peerGen);
            }

            // A liveness check at the end, since ForceAbort or the staging calls may have retired
            // the generation while the loop ran.
            return IsPeerGenLive(peerGen);
        }

        private bool PullPeerPacketsBounded(long peerGen, ref int remainingPullBudget)
        {
            // The same bounded pull as the pre-poll step, but it also runs after a
            // client-initiated close, once Poll has refreshed the peer.
            _inboundStaging.TryFlushStagedToQueue(_inboundQueue, peerGen);

            while (remainingPullBudget > 0 &&
                   !_inboundStaging.HasStaged &&
                   _peer.GetAvailablePacketCount() > 0)
            {
                if (_inboundQueue.Count >= _inboundQueue.MaxCount) break;

                var packet = _peer.GetPacket();
                remainingPullBudget--;

                if (packet.Length > _inboundQueue.MaxSinglePacketBytes)
                {
                    GameLog.E($"[WebSocketClient] 入站单包超限 len={packet.Length}B > max={_inboundQueue.MaxSinglePacketBytes}B，强拆防 OOM");
                    ForceAbort(1009, "inbound_packet_too_large", true, peerGen);
                    return false;
                }

                _inboundStaging.TryAcceptOrStage(_inboundQueue, packet, packet.Length, peerGen);
            }

            return IsPeerGenLive(peerGen);
        }

        private void ProcessRemoteCloseDrainFrame(ref int remainingPullBudget)
        {
            var drainGenOpt = _closeDrain.DrainingGen;
            if (!drainGenOpt.HasValue) return;

            var drainGen = drainGenOpt.Value;
            // If the draining peer is no longer live, the state machine is stepped with zero
            // counts and this frame does no pulling.
            if (!IsPeerGenLive(drainGen))
            {
                _closeDrain.StepDrain(ConnectionGen, 0, 0, 0);
                return;
            }

            _inboundStaging.TryFlushStagedToQueue(_inboundQueue, drainGen);

            // Unlike the normal pulls, this loop has no queue-full check. Staging takes any
            // overflow and ends the loop through HasStaged.
            while (remainingPullBudget > 0 &&
                   !_inboundStaging.HasStaged &&
                   _peer.GetAvailablePacketCount() > 0)
            {
                var packet = _peer.GetPacket();
                remainingPullBudget--;

                // Oversized tail packets are logged and skipped, not treated as a reason to abort,
                // because the connection is already closed and the remaining tail still gets
                // delivered.
                if (packet.Length > _inboundQueue.MaxSinglePacketBytes)
                {
                    GameLog.E($"[WebSocketClient] 远端关闭尾包超过单包上限 len={packet.Length}B，丢弃");
                    continue;
                }

                _inboundStaging.TryAcceptOrStage(_inboundQueue, packet, packet.Length, drainGen);
            }

            DispatchInboundFrame();

            // Handlers run during dispatch can retire the peer. In that case the drain is stepped
            // with zero counts and ends without the normal completion.
            if (TryConsumePendingRetirementOnMainThread() || !IsPeerGenLive(drainGen))
            {
                _closeDrain.StepDrain(ConnectionGen, 0, 0, 0);
                return;
            }

            _inboundStaging.TryFlushStagedToQueue(_inboundQueue, drainGen);

            // The native, queued and staged counts go to StepDrain together, so it can tell
            // whether any tail is still left before it allows the disconnect.
            var availableBeforeStep = _peer.GetAvailablePacketCount();
            var closeDrainComplete = false;
            var peerNextGen = 0L;
            CloseDrainTickResult step;
            List<Action<OutboundWireDeliveryState, long>> droppedOutboundCommitActions = null;

            lock (_lifecycleSync)
            {
                if (!_peerGate.IsPeerLive(drainGen))
                {
                    _closeDrain.StepDrain(ConnectionGen, 0, 0, 0);
                    return;
                }

                step = _closeDrain.StepDrain(
                    ConnectionGen,
                    availableBeforeStep,
                    _inboundQueue.Count,
                    _inboundStaging.StagedCount);

                if (step.AbortedByGenChange) return;

                if (step.ReadyToFireDisconnected)
                {
                    if (!_peerGate.IsPeerLive(drainGen)) return;
                    // Completion goes through the gate, which also reports the generation that
                    // follows. If the gate refuses, nothing is reset.
                    if (!_peerGate.TryCompleteRemoteCloseDrain(drainGen, out peerNextGen)) return;

                    // The flag is raised before the lock is released. A Connect made from the
                    // disconnect callbacks therefore lands in the deferred slot instead of
                    // starting next to a half-finished close.
                    _dispatchingRemoteCloseDisconnect = true;
                    _peerCreatedGen = 0L;
                    _lastState = WebSocketPeer.State.Closed;
                    _cachedState = (int)WebSocketPeer.State.Closed;
                    _pendingConnectCloseCheck = false;
                    Volatile.Write(ref _hasPeerPacketsDuringClosing, 0);
                    _inboundQueue.Clear();
                    _outboundQueue.Clear(out droppedOutboundCommitActions);
                    _inboundStaging.Clear();

                    // A fresh Closed peer takes the place of the drained one, so the next
                    // ConnectToUrl does not fail with AlreadyInUse.
                    _peer = new WebSocketPeer();
                    Interlocked.Exchange(ref _lastCompletedDrainPeerGen, drainGen);
                    closeDrainComplete = true;
                }
            }

            if (closeDrainComplete)
            {
                try
                {
                    BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(droppedOutboundCommitActions);
                    GameLog.D($"[WebSocketClient] 远端关闭尾包排空完成 Closed · drainedGen={drainGen} · code={step.CloseCode} · reason={step.CloseReason} · nextGen={peerNextGen}");
                    NotifyDisconnectedOnMainThread(step.CloseCode, step.CloseReason, drainGen, peerNextGen);
                }
                finally
                {
                    // The flag is cleared in finally, so a disconnect callback that throws does
                    // not leave every future Connect deferred.
                    lock (_lifecycleSync)
                    {
                        _dispatchingRemoteCloseDisconnect = false;
                    }
                }
                // The deferred Connect is only dispatched after the disconnect callbacks have
                // returned and the flag has been cleared.
                TryDispatchDeferredConnectAfterRemoteCloseDrainOnMainThread();
                return;
            }

            BoundedWebSocketQueue<byte[]>.DispatchDroppedCallbacks(droppedOutboundCommitActions);
        }

        /// <summary>远端关闭排空与断开通知完成后，取出延后槽中的最新 Connect 并派发（或交给重连流程）。</summary>
        private void TryDispatchDeferredConnectAfterRemoteCloseDrainOnMainThread()
        {
            string nextUrl;
            long nextOpSeq;
            bool peerNotLive;

            lock (_lifecycleSync)
            {
                // If the node left the tree, or a new remote-close lifecycle has already started
                // (for example one begun from a callback), the slot is told not to hand out the
                // deferred Connect.
                peerNotLive = _exitedTree || IsRemoteCloseLifecycleBusyLocked(checkPeerReadyStateOnMainThread: true);
                if (!_deferredConnectSlot.TryTakeIfStillLatest(_peerGate, peerNotLive, out nextUrl, out nextOpSeq))
                {
                    return;
                }

                Volatile.Write(ref _lastConsumedDeferredOpSeq, nextOpSeq);
            }

            // A true result from the hook means the reconnect flow now owns the url. Otherwise the
            // connect runs here with the slot's op seq, and it can still be skipped if that op has
            // since been superseded.
            if (TryHandOffDeferredConnectToReconnect?.Invoke(nextUrl) == true)
            {
                GameLog.D($"[WebSocketClient] 远端关闭排空结束后延后 Connect 已交由自动重连流程统一接管 · opSeq={nextOpSeq}");
                return;
            }

            GameLog.D($"[WebSocketClient] 远端关闭排空与断开通知完成，自动派发延后的最新 Connect · opSeq={nextOpSeq}");
            WebSocketConnectDispatchResult dispatchResult;
            ConnectOnMainThread(nextUrl, nextOpSeq, out dispatchResult);
        }

        /// <summary>托管或原生缓冲中是否有待派发的入站包（必须主线程读）。</summary>
        public bool HasBufferedInboundPacketsOnMainThread =>
            PendingInboundCount > 0 || _peer.GetAvailablePacketCount() > 0;

        /// <summary>不 Poll，只按序派发指定 Peer 代次已缓冲的入站包。</summary>
        public void FlushBufferedInboundWithoutPollingOnMainThread(long expectedLiveGen)
        {
            // Moves queued packets out in FIFO order. Entries with a different generation or a
            // null payload are dropped without being dispatched, and staging is refilled after
            // each dispatch so held-back packets keep their place.
            void DrainManagedQueueInOrder()
            {
                _inboundStaging.TryFlushStagedToQueue(_inboundQueue, expectedLiveGen);
                while (_inboundQueue.TryDequeue(out var queued))
                {
                    var packet = queued.Payload;
                    var packetGen = queued.ConnectionGen;
                    if (packet != null && packetGen == expectedLiveGen && IsPeerGenLive(expectedLiveGen))
                    {
                        DispatchInboundPacketOnMainThread(packet, packetGen);
                        _inboundStaging.TryFlushStagedToQueue(_inboundQueue, expectedLiveGen);
                        // A handler that retires the generation stops the drain right away. The
                        // rest of the queue is left for retirement to clear.
                        if (!IsPeerGenLive(expectedLiveGen)) break;
                    }
                }
            }

            // A non-positive or already retired generation has nothing to flush.
            if (expectedLiveGen <= 0L || !IsPeerGenLive(expectedLiveGen)) return;

            DrainManagedQueueInOrder();
            if (!IsPeerGenLive(expectedLiveGen)) return;

            // The budget is the native count taken now. Since nothing here polls, no new packets
            // can arrive, and the loop stays bounded even if handlers keep it busy.
            var availableBudget = _peer.GetAvailablePacketCount();
            while (availableBudget > 0 && IsPeerGenLive(expectedLiveGen) && _peer.GetAvailablePacketCount() > 0)
            {
                var packet = _peer.GetPacket();
                availableBudget--;

                if (packet.Length > _inboundQueue.MaxSinglePacketBytes)
                {
                    GameLog.E($"[WebSocketClient] 截止排空期入站单包超限 len={packet.Length}B > max={_inboundQueue.MaxSinglePacketBytes}B，强拆防 OOM");
                    ForceAbort(1009, "inbound_packet_too_large", true, expectedLiveGen);
                    return;
                }

                // Each native packet passes through staging and is dispatched at once, so packets
                // already queued are always dispatched before it.
                _inboundStaging.TryAcceptOrStage(_inboundQueue, packet, packet.Length, expectedLiveGen);
                DrainManagedQueueInOrder();
            }

            DrainManagedQueueInOrder();
        }

        private void DispatchInboundFrame()
        {
            // An empty queue skips the dispatcher. Staged packets wait for the next pull to flush
            // them into the queue.
            if (_inboundQueue.Count <= 0) return;

            // The dispatcher stops at the per-frame packet, byte and time budgets and drops
            // packets whose generation no longer matches ConnectionGen, reporting how many it
            // dropped.
            _inboundDispatcher.DispatchFrame(
                _inboundQueue,
                () => ConnectionGen,
                GodotMonotonicClock.Instance,
                DispatchInboundPacketOnMainThread,
                out var droppedStaleCount);

            if (droppedStaleCount > 0)
            {
                GameLog.D($"[WebSocketClient] 丢弃旧代次入站残留包 count={droppedStaleCount}");
            }
        }

        private void DispatchInboundPacketOnMainThread(byte[] packet, long packetGen)
        {
            try
            {
                var json = Encoding.UTF8.GetString(packet);
                // Packets are decoded as UTF-8 JSON, matching the text frames Send writes.
                var message = NetworkSerializer.Deserialize<GameMessage>(json);
                if (message == null)
                {
                    GameLog.E($"[WebSocketClient] 反序列化得到 null · raw_len={json.Length}");
                    return;
                }

                // The generation is checked again after decoding, because earlier handlers in the
                // same frame may have retired it.
                if (!IsPeerGenLive(packetGen))
                {
                    GameLog.D($"[WebSocketClient] 反序列化后丢弃已退役代次包 · packetGen={packetGen} currentGen={ConnectionGen} type={message.Type}");
                    return;
                }

                // The generation-aware handler runs before OnMessage. If it throws, the catch
                // below logs the error and OnMessage is skipped for this packet.
                OnMessageWithGen?.Invoke(message, packetGen);
                OnMessage?.Invoke(message);
            }
            catch (Exception ex)
            {
                // Decode failures and exceptions from handlers are logged here and not passed on,
                // so the rest of the frame's dispatch continues.
                GameLog.E($"[WebSocketClient] 主线程派发入站消息异常 · len={packet.Length}B · {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
