/*
 * Holds the network autoload's connection state: a monotonic clock, heartbeat and reconnect
 * watchdogs, coordinators, a table of requests awaiting replies keyed by Seq, push handlers, and a
 * set of revoked connection generations. Two predicates combine the client's drain state, a
 * pending unauthorized-drain generation and the revoked set to decide whether the current
 * generation is retiring or usable. A nested adapter exposes the owner to the reconnect watchdog
 * through IClientReconnectTransport, so it can check the session, start connects on the preferred
 * URL, and force-abort a given generation.
 */
using Godot;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Auth;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Net;

namespace DORSAREN.Autoload;

/// <summary>
/// 全局网络自动加载，管理 WebSocket 连接、消息收发与重连。
/// </summary>
public partial class NetworkAutoload : Node
{
    private readonly IMonotonicClock _clock;
    private readonly ClientHeartbeatWatchdog _heartbeat;
    private readonly ClientReconnectWatchdog _reconnectWatchdog;
    private readonly GlobalKickedCoordinator _kickedCoordinator;
    private readonly AuthorityMoveOrderCoordinator _authorityMoveOrder;
    private readonly ConfigReloadCoalescer<RuntimeQueryLimitsDto> _configReloadCoalescer;
    private long _lastManualResumeMonoMs;
    private readonly Dictionary<(long Gen, long Seq), long> _reconnectResponseOrderSeqs = new();
    private readonly object _reconnectPreferredUrlSync = new();

    // -------------------------------------------------------------------------
    // 请求-响应匹配
    // -------------------------------------------------------------------------

    /// <summary>
    /// 待响应请求字典：key 为 Seq，value 为 (TaskCompletionSource, 连接Gen, 取消句柄)。
    /// </summary>
    private readonly Dictionary<long, (TaskCompletionSource<GameMessage> Tcs, long ConnectionGen, OutboundCancellationHandle CancelHandle)> _pendingRequests = new();
    private readonly object _pendingGate = new();

    // -------------------------------------------------------------------------
    // 服务器推送处理器
    // -------------------------------------------------------------------------

    /// <summary>
    /// 推送消息处理器：路由键 -> 回调。
    /// </summary>
    private readonly Dictionary<string, Action<GameMessage>> _pushHandlers = new();

    private readonly ConcurrentDictionary<long, byte> _revokedConnectionGens = new();

    /// <summary>
    /// (连接Gen, Seq) → 权限响应的接收序号。
    /// </summary>
    private readonly Dictionary<(long ConnectionGen, long Seq), long> _permissionResponseRxSeqs = new();

    /// <summary>
    /// 1008 is the WebSocket policy-violation close code from the WebSocket standard; together with
    /// the reason it is the close used when an unauthorized drain is pending.
    /// </summary>
    private int _pendingUnauthorizedDrainCloseCode = 1008;
    private string _pendingUnauthorizedDrainReason = "http_unauthorized";

    /// <summary>
    /// The generation is read once, so every check below uses the same snapshot. A revoked
    /// generation counts as retiring only while the socket is not yet Closed, so a revoked but
    /// fully closed connection returns false.
    /// </summary>
    private bool IsConnectionRetiring()
    {
        long cg = ClientConnectionGen;
        if (_client.IsDrainingRemoteClose)
            return true;
        // A pending unauthorized drain retires only the generation it was recorded for.
        // Volatile.Read gets the latest written value without taking a lock.
        if (cg > 0 && System.Threading.Volatile.Read(in _pendingUnauthorizedDrainGen) == cg)
            return true;

        return _client.State != WebSocketPeer.State.Closed && cg > 0 && IsConnectionGenRevoked(cg);
    }

    /// <summary>
    /// Every condition must hold. Generation 0 is never usable, and an open socket still fails if
    /// it is draining a remote close, revoked, or marked for unauthorized drain.
    /// </summary>
    private bool IsConnectionUsable()
    {
        long cg = ClientConnectionGen;
        return IsOpen
            && !_client.IsDrainingRemoteClose
            && cg > 0
            && !IsConnectionGenRevoked(cg)
            && System.Threading.Volatile.Read(in _pendingUnauthorizedDrainGen) != cg;
    }

    /// <summary>
    /// 初始化心跳、重连与各协调器组件。
    /// </summary>
    public NetworkAutoload()
    {
        _clock = GodotMonotonicClock.Instance;
        // The heartbeat is configured to probe every 30 s, time out after 60 s, and treat a 10 s
        // transport stall as a stall.
        _heartbeat = new ClientHeartbeatWatchdog(
            intervalMs: 30_000,
            timeoutMs: 60_000,
            transportStallTimeoutMs: 10_000);
        _reconnectWatchdog = new ClientReconnectWatchdog(new ClientReconnectOptions(1000, 5000, 120_000L, 5000L, 100, 5000, 10_000L));
        _kickedCoordinator = new GlobalKickedCoordinator();
        _authorityMoveOrder = new AuthorityMoveOrderCoordinator();
        _configReloadCoalescer = new ConfigReloadCoalescer<RuntimeQueryLimitsDto>();
        // Starting at long.MinValue / 2 makes "now minus last" huge without overflowing. For
        // example, with now = 5000 the difference is about 4.6e18, which is below long.MaxValue
        // (about 9.2e18), so any elapsed-time check on the first manual resume passes.
        _lastManualResumeMonoMs = long.MinValue / 2;
    }

    private static readonly Regex IsolatedLoopbackWsRegex = new(
        "^ws://(?:127\\.0\\.0\\.1|localhost):([0-9]{1,5})(?:/ws|/)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Pairs a response with whether the request actually reached the network.
    /// </summary>
    public readonly record struct RpcSendResult<TResp>(TResp Response, bool DispatchedToNetwork)
        where TResp : class
    {
        public TResp Response { get; init; } = Response;
        public bool DispatchedToNetwork { get; init; } = DispatchedToNetwork;
    }

    private sealed partial class NetworkReconnectTransport : IClientReconnectTransport
    {
        private readonly NetworkAutoload _owner;

        public ReconnectResponseDto LastSuccessDto { get; private set; }
        public long LastSuccessAttemptGen { get; private set; }
        public long LastSuccessOrderSeq { get; private set; }
        public SessionGenSnapshot LastSuccessSessionSnapshot { get; private set; }

        public NetworkReconnectTransport(NetworkAutoload owner)
        {
            _owner = owner;
        }
        /// <summary>
        /// Requires a token in ClientStore, no active kick and no reconnect suppression. The
        /// runtime store's snapshot must also hold the same token, compared ordinally, so a
        /// mismatch between the two stores blocks reconnecting.
        /// </summary>
        public bool HasValidSession
        {
            get
            {
                // 客户端权威：只看是否持有会话令牌 + 未被踢。
                string token = ClientStore.Instance?.SessionToken;
                if (string.IsNullOrEmpty(token))
                    return false;
                if (_owner._kickedCoordinator.IsKickedActive
                    || _owner._kickedCoordinator.SuppressAutoReconnect)
                    return false;
                SessionGenSnapshot snap = RuntimeDataStore.CaptureSessionSnapshot();
                return snap.HasToken && string.Equals(snap.SessionToken, token, System.StringComparison.Ordinal);
            }
        }
        public long CurrentConnectionGen => _owner.ClientConnectionGen;
        public bool IsOpen => _owner.IsOpen;
        public bool IsClosed => _owner._client.State == WebSocketPeer.State.Closed;
        public bool IsDrainingRemoteClose => _owner._client.IsDrainingRemoteClose;
        public bool IsActivelyDrainingClosePackets => _owner._client.IsActivelyDrainingClosePackets;
        public bool IsPostCloseDraining => _owner._client.IsPostCloseDraining;
        public long LastCompletedDrainPeerGen => _owner._client.LastCompletedDrainPeerGen;
        public long LastRetiredPeerGen => _owner._client.LastRetiredPeerGen;
        public PeerRetireKind LastRetireKind => _owner._client.LastRetireKind;
        /// <summary>
        /// A missing store or token gives false. If the current server origin cannot be derived,
        /// the check passes. If it can, a session without a recorded origin fails, and otherwise
        /// the two origins must be the same.
        /// </summary>
        public bool IsSessionOriginMatchingCurrentServer
        {
            get
            {
                // 会话令牌属于 ClientStore（Autoload 可见）而非 NetworkAutoload 自身。
                ClientStore store = ClientStore.Instance;
                if (store == null || string.IsNullOrEmpty(store.SessionToken))
                    return false;

                string currentOrigin = ServerOriginNormalizer.FromHttpUrl(_owner.ServerHttpBaseUrl);
                if (string.IsNullOrEmpty(currentOrigin))
                    return true;

                if (string.IsNullOrEmpty(store.SessionOrigin))
                    return false;

                return ServerOriginNormalizer.AreSameOrigin(store.SessionOrigin, currentOrigin);
            }
        }
        /// <summary>
        /// An attempt counts as open only while the live generation is still the one that attempt
        /// created, so a stale attempt sees false even on an open socket.
        /// </summary>
        public bool IsOpenForAttempt(long attemptGen)
        {
            return _owner.IsOpen && _owner.ClientConnectionGen == attemptGen;
        }
        public bool TryBeginConnect(out long attemptGen, out string errorDetail)
            => TryBeginConnect(out attemptGen, out errorDetail, out _, out _);

        public bool TryBeginConnect(out long attemptGen, out string errorDetail, out long connectOpSeq, out long rolledBackActiveGen)
        {
            string url = _owner.ReadActiveReconnectPreferredUrl();
            Error err = _owner._client.Connect(url, out WebSocketConnectDispatchResult dispatch, out long generation, out connectOpSeq, out rolledBackActiveGen);
            // attemptGen stays 0 unless Connect both dispatched and returned a positive
            // generation.
            attemptGen = dispatch == WebSocketConnectDispatchResult.Dispatched && generation > 0 ? generation : 0L;
            // Deferral behind a remote close is reported separately and never reports a
            // rolled-back generation.
            if (dispatch == WebSocketConnectDispatchResult.DeferredBehindRemoteClose)
            {
                rolledBackActiveGen = 0L;
                errorDetail = "deferred_behind_remote_close";
                return false;
            }

            if (dispatch != WebSocketConnectDispatchResult.Dispatched
                || err != Error.Ok
                || attemptGen <= 0L)
            {
                // The rolled-back generation from Connect is kept only when Connect itself
                // returned an error. The error detail prefers the error code, e.g. "err=Failed",
                // over the dispatch state.
                if (err == Error.Ok)
                    rolledBackActiveGen = 0L;
                errorDetail = err != Error.Ok ? $"err={err}" : $"dispatch={dispatch}";
                return false;
            }
            rolledBackActiveGen = 0L;
            errorDetail = null;
            return true;
        }

        /// <summary>
        /// A sequence of 0 or less is never current, which is the case for callers of the two-out
        /// overload.
        /// </summary>
        public bool IsConnectControlOpStillCurrent(long connectOpSeq)
        {
            return connectOpSeq > 0 && _owner._client.IsLatestControlOpSeq(connectOpSeq);
        }
        public void ForceAbortTransport(int code, string reason, long? expectedConnectionGen = null)
        {
            // 指定了 expectedConnectionGen 时，仅在其与当前连接世代一致时才中止。
            if (expectedConnectionGen.HasValue && _owner.ClientConnectionGen != expectedConnectionGen.Value)
                return;
            // The same expectedConnectionGen, null when not given, is passed to each cleanup step.
            // The pending reconnect target, heartbeat and waiting requests are cleared before the
            // socket is aborted.
            _owner._authorityMoveOrder.ClearPendingReconnectTarget(expectedConnectionGen);
            _owner._heartbeat.OnDisconnected();
            _owner.CancelAllPendingRequests(expectedConnectionGen);
            _owner._client.ForceAbort(code, reason, expectedConnectionGen: expectedConnectionGen);
        }
    }
}
