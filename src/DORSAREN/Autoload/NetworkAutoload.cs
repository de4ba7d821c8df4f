/*
 * Runs as a Godot node that owns a WebSocketClient child, wires its connect, disconnect and
 * message callbacks, and turns connection state into session checks and events for business code.
 * Connect picks a target URL (editor loopback override, user config, bundled default or empty),
 * rejects URLs that fail player-URL validation, then allocates a control operation sequence. Each
 * later step checks that sequence again, so a newer Connect supersedes an older one. When the
 * server origin changes, the old connection generation's business outbound is revoked before the
 * store, pending requests and static-data session are cleared. Off the main thread, that cleanup
 * and the connect itself are moved to the main thread with CallDeferred.
 * WaitForLoginConnectionAsync polls once per process frame until the connection is usable,
 * retrying every half second and falling back at most once to a bundled default; _client is
 * created in _Ready, so Connect needs _Ready to have run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Autoload;

public partial class NetworkAutoload : Node
{
    // ============================================================
    // DORSAREN 客户端网络自动加载
    //
    // 网络传输职责（WebSocket 连接、消息路由、心跳保持、帧编解码）
    // 负责底层 I/O 和协议解析，以事件形式向业务层分发解码后的消息。
    // ============================================================

    private WebSocketClient _client;
    private long _seqCounter;
    private const long HeartbeatIntervalMs = 30000L;
    private const long HeartbeatTimeoutMs = 60000L;
    private const long TransportStallTimeoutMs = 10000L;
    private const long LoginTransportStallTimeoutMs = 2500L;
    /// <summary>
    /// The login wait casts this to long before multiplying, so 6f gives a 6000 ms deadline and any
    /// fractional part is dropped.
    /// </summary>
    private const float LoginConnectTimeoutSec = 6f;
    /// <summary>
    /// Converted with a float multiply in the login wait: 0.5f * 1000 gives 500 ms between
    /// reconnect attempts while the socket is Closed.
    /// </summary>
    private const float LoginRetryIntervalSec = 0.5f;
    private const float ReconnectIntervalSec = 5f;
    private const float ReconnectTimeoutSec = 120f;
    private const long ManualResumeCooldownMs = 3000L;
    /// <summary>
    /// True only while the retry loop of WaitForLoginConnectionAsync runs; the finally block resets
    /// it even on early return or cancellation.
    /// </summary>
    private bool _isWaitingLoginConnect;
    /// <summary>
    /// Created lazily by whichever of _EnterTree or _Ready runs first, and cancelled and disposed
    /// in _ExitTree.
    /// </summary>
    private CancellationTokenSource _lifecycleCts;
    /// <summary>
    /// Cancelled and disposed on every immediately dispatched connect, every login wait and every
    /// main-thread cross-server cleanup.
    /// </summary>
    private CancellationTokenSource _reconnectCts;
    /// <summary>
    /// Set by SetLoginErrorHandler; ClearLoginErrorHandler only removes it when the caller passes
    /// the same delegate.
    /// </summary>
    private Func<ErrorDto, bool> _loginErrorHandler;
    private DateTime _reconnectStartedAt;
    private long _maintenanceEmittedGen;
    private long _pendingConfigReloadConnGen;
    /// <summary>
    /// Written with Volatile.Write by RecordRevokedConnectionGenLockFree, so it holds the most
    /// recently revoked generation.
    /// </summary>
    private long _rolledBackLoginConnGen;
    /// <summary>
    /// Read with Volatile.Read after an immediate connect; a value of 0 or less means no drain is
    /// pending.
    /// </summary>
    private long _pendingUnauthorizedDrainGen;
    private bool _pendingUnauthorizedDrainShouldNotify;
    private long _pendingUnauthorizedInboundDeadlineMonoMs;
    private long _pendingUnauthorizedDrainStartPollSeq;
    private const long UnauthorizedInboundDrainBudgetMs = 250L;
    private long _permissionRxSeqCounter;
    private long _currentPushConnGen;
    private long _currentPushRxSeq;
    private string _activeReconnectPreferredUrl;
    private long _activeReconnectPreferredUrlOpSeq;
    private Task _activeReconnectTask;
    private long _reconnectLoopSeq;
    private long _activeReconnectLoopId;
    private bool _pendingReconnectRestart;
    private string _pendingReconnectRestartUrl;
    private long _pendingReconnectRestartOpSeq;
    private long _pendingReconnectRestartConnGen;

    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only while it still points at this node, so a
    /// newer instance is not wiped.
    /// </summary>
    public static NetworkAutoload Instance { get; private set; }

    /// <summary>当前 WebSocket 连接代次（连接成功后递增，断开或重连后会变化）。</summary>
    public long ClientConnectionGen {
        // Reads as 0 until _Ready creates the client; a value of 0 is what the session checks
        // treat as unbound.
        get { return _client == null ? 0L : _client.ConnectionGen; }
    }

    /// <summary>客户端权威移动顺序协调器。</summary>
    public DORSAREN.Network.AuthorityMoveOrderCoordinator AuthorityMoveOrder {
        get { return _authorityMoveOrder; }
    }

    /// <summary>从权威移动顺序协调器分配一个递增序号。</summary>
    public long AllocateAuthorityMoveOrderSeq() {
        return _authorityMoveOrder.AllocateSeq();
    }

    /// <summary>是否已经通过服务器验证：连接已打开、未在重连、未被顶号，
    /// 且本地会话令牌与运行时数据会话快照一致并绑定当前连接代次。</summary>
    public bool IsSessionAuthenticated
    {
        get
        {
            // Cheap transport and kick checks run first, so the session snapshot is only taken for
            // an open, non-reconnecting, non-kicked connection.
            if (!IsOpen || IsReconnecting || _kickedCoordinator.IsKickedActive)
                return false;
            if (ClientStore.Instance is not ClientStore store || !store.IsLoggedIn || string.IsNullOrEmpty(store.SessionToken))
                return false;
            // The snapshot must carry the same token and be bound to the current generation. For
            // example, a snapshot bound to gen 3 is not authenticated once the client is at gen 4,
            // and gen 0 never is.
            SessionGenSnapshot snap = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
            return snap.HasToken
                && snap.ExternalConnectionGen > 0L
                && snap.ExternalConnectionGen == ClientConnectionGen
                && string.Equals(snap.SessionToken, store.SessionToken, StringComparison.Ordinal);
        }
    }

    /// <summary>重连状态快照值：用于断开遮罩和业务恢复处理。</summary>
    public DateTime ReconnectStartedAt => _reconnectStartedAt;
    /// <summary>
    /// Both reconnect properties derive from the watchdog, so they change together when it starts
    /// or stops.
    /// </summary>
    public double ReconnectElapsedSeconds => _reconnectWatchdog.GetElapsedSeconds(_clock);
    public bool IsReconnecting => _reconnectWatchdog.IsRunning;
    public float ReconnectTimeoutSecondsConst => ReconnectTimeoutSec;
    public float LoginConnectTimeoutSecondsConst => LoginConnectTimeoutSec;
    public string LastLoginConnectFailureMessage { get; private set; }

    /// <summary>登录/重连验证成功后触发；用于遮罩或轻提示。</summary>
    public event Action ReconnectAuthenticated;
    /// <summary>登录/重连验证成功后触发；用于继续进入房间处理。</summary>
    public event Action Reconnected;
    /// <summary>验证失败或重连超时；参数为失败原因。</summary>
    public event Action<string> ReconnectFailed;
    /// <summary>旧会话被服务器终止（顶号）；参数为原因。</summary>
    public event Action<string> Kicked;
    /// <summary>服务器要求客户端资源包升级。</summary>
    public event Action ClientOutdated;
    /// <summary>服务器进入计划维护。</summary>
    public event Action ServerMaintenance;
    /// <summary>服务端重载配置/数据后主动推送：配置表与客户端 Catalog 缓存已失效，UI 应刷新。</summary>
    public event Action ConfigReloaded;
    void EmitConfigReloaded() => ConfigReloaded?.Invoke();
    /// <summary>系统聊天消息。</summary>
    public event Action<string> SystemChatMessage;
    /// <summary>自动重连超时后的终态事件。</summary>
    public event Action ConnectionLost;
    /// <summary>主动重连开始；用于展示断线遮罩。</summary>
    public event Action ReconnectStarted;
    /// <summary>主动重连中的进度中间态；不代表验证失败，断线遮罩应保持显示。</summary>
    public event Action<string> ReconnectProgress;
    /// <summary>自动重连被玩家主动取消；调用方可回落到登录页。</summary>
    public event Action ReconnectCancelled;

    /// <summary>读取并消费最近一次顶号原因。</summary>
    public string ConsumeLastKickedReason() => _kickedCoordinator.ConsumeLastKickedReason();

    /// <summary>登录界面点击确定按钮后调用。</summary>
    public void AcknowledgeKickedModal() => _kickedCoordinator.OnKickedAcknowledged();

    /// <summary>设置确认码恢复流程临时接管登录 ERROR 的业务回调。</summary>
    public void SetLoginErrorHandler(Func<ErrorDto, bool> handler) => _loginErrorHandler = handler;

    /// <summary>清除确认码恢复流程对登录 ERROR 的临时接管。</summary>
    public void ClearLoginErrorHandler(Func<ErrorDto, bool> handler)
    {
        // Delegate equality compares target and method, so a handler registered by a different
        // flow is left in place.
        if (Equals(_loginErrorHandler, handler))
            _loginErrorHandler = null;
    }

    // ===== 生命周期 =====

    public override void _EnterTree()
    {
        Instance = this;
        // ??= keeps an existing token source, so entering the tree again does not replace one that
        // is still live.
        _lifecycleCts ??= new CancellationTokenSource();
    }

    public override void _ExitTree()
    {
        // A freshly built delegate over the same method and target compares equal, so the static
        // hook is cleared only if it still belongs to this instance.
        if (DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorizedInsideLock == new Action<SessionGenSnapshot>(RevokeConnectionGenInsideUnauthorizedLock))
            DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorizedInsideLock = null;
        DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorized -= HandleRuntimeSessionUnauthorized;
        // The reconnect token is cancelled before the lifecycle token, and pending requests are
        // cancelled after both.
        CancelAndDispose(ref _reconnectCts);
        CancelAndDispose(ref _lifecycleCts);
        CancelAllPendingRequests();
        _loginErrorHandler = null;
        if (Instance == this)
            Instance = null;
    }

    // ===== 只读属性 =====

    public bool IsOpen => _client?.IsOpen == true;

    /// <summary>当前 WS 连接对应的服务器 HTTP 基地址（ws→http、wss→https）。未请求连接时为 null。</summary>
    public string ServerHttpBaseUrl =>
        _client is { ConnectRequested: true } ? ServerOriginNormalizer.FromWsUrl(_client.CurrentUrl) : null;

    // ===== 生命周期回调 =====

    public override void _Ready()
    {
        _lifecycleCts ??= new CancellationTokenSource();
        // The client must exist before the callback assignments below and before any Connect,
        // which uses _client without a null check.
        _client = new WebSocketClient { Name = "WebSocketClient" };
        AddChild(_client);
        _client.OnConnected = OnConnected;
        _client.OnDisconnectedWithGen = OnDisconnectedWithGen;
        _client.OnMessageWithGen = OnMessage;
        // Lets the client hand a connect that was deferred behind a remote close over to the
        // reconnect loop that is already running.
        _client.TryHandOffDeferredConnectToReconnect = TryHandOffDeferredConnectToActiveReconnect;
        DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorizedInsideLock = RevokeConnectionGenInsideUnauthorizedLock;
        // Unsubscribing before subscribing leaves exactly one subscription even if _Ready runs
        // again on the same instance.
        DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorized -= HandleRuntimeSessionUnauthorized;
        DORSAREN.Net.RuntimeDataStore.OnSessionUnauthorized += HandleRuntimeSessionUnauthorized;

        // Push handlers are keyed by message type string, and each decodes its payload into the
        // given DTO type.
        RegisterPushHandler<KickedDto>("kicked", dto => OnKickedPush(dto));
        RegisterPushHandler<ErrorDto>("error", OnGlobalErrorPush);
        RegisterPushHandler<HunYuGrantedPushDto>("hun_yu_granted_push", dto =>
        {
            if (dto == null) return;
            // With a store present, the grant goes through the store's login-push buffer as a
            // protected reward (always replayed), so a grant that arrives during login is not
            // applied early.
            if (ClientStore.Instance is { } store)
                store.DispatchOrBufferLoginPush(() => ClientStore.Instance?.ApplyHunYuGrantedPush(dto), coveredByLoginSnapshot: false);
            else
                ClientStore.Instance?.ApplyHunYuGrantedPush(dto);
        });
    }

    // ===== 内置连接 =====
    //
    // 编辑器环境直接连本机回环（可由隔离测试环境变量覆盖）。
    // 非编辑器环境使用用户配置或内置默认地址作为兜底。

    /// <summary>校验隔离测试用的本机回环明文 WS 地址：只允许本机回环主机、显式端口、/ws、/ 或无路径，禁止 wss、query/fragment、用户信息；通过时返回规范化 URL ws://127.0.0.1:端口/ws，否则返回 null。</summary>
    public static string ValidateIsolatedLoopbackWsUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string u = raw.Trim();
        if (u.Contains('@') || u.Contains('?') || u.Contains('#')) return null;
        var m = IsolatedLoopbackWsRegex.Match(u);
        if (!m.Success)
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var parsed)) return null;
            if (!parsed.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase)) return null;
            if (!parsed.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment)) return null;
            string path = parsed.AbsolutePath;
            if (path != "/" && path != "/ws") return null;
            m = System.Text.RegularExpressions.Regex.Match(
                u, @"^ws://(?:127\.0\.0\.1|localhost):([0-9]{1,5})(?:/ws|/)?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!m.Success) return null;
        }
        // The regex allows up to five digits, so this range check is what rejects values like
        // 99999 or 0.
        if (!int.TryParse(m.Groups[1].Value, out int p) || p < 1 || p > 65535) return null;
        if (!Uri.TryCreate(u, UriKind.Absolute, out var final) || !string.IsNullOrEmpty(final.UserInfo) || !string.IsNullOrEmpty(final.Query) || !string.IsNullOrEmpty(final.Fragment)) return null;
        return $"ws://127.0.0.1:{p}/ws";
    }

    /// <summary>返回编辑器隔离测试注入的本机回环 WS 地址；非编辑器、未设置或地址不合法时返回 null。</summary>
    public static string TryGetIsolatedEditorServerUrl()
    {
        // Outside the editor the environment variable is ignored entirely.
        if (!OS.HasFeature("editor")) return null;
        string env = System.Environment.GetEnvironmentVariable("MXY_ISOLATED_SERVER_URL");
        return ValidateIsolatedLoopbackWsUrl(env);
    }

    public Error Connect(string url = "")
    {
        if (string.IsNullOrEmpty(url))
        {
            if (OS.HasFeature("editor"))
            {
                url = TryGetIsolatedEditorServerUrl() ?? "ws://127.0.0.1:5000/ws";
                // Logs at info level whenever an override was requested, including an invalid one
                // that fell back to the default loopback URL.
                if (url != "ws://127.0.0.1:5000/ws" || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("MXY_ISOLATED_SERVER_URL")))
                    GameLog.I($"[NetworkAutoload] Connect · 编辑器隔离环回 · 实际连={url}");
                else
                    GameLog.D($"[NetworkAutoload] Connect · 编辑器强制本机回环 · 实际连={url}");
            }
            else
            {
                // 用户显式填写的服务器地址 > 打包进 exe 的默认地址 > localhost 兜底。
                string userUrl = ClientConfig.GetServerUrl();
                // The bundled default is only read when no user URL exists; if neither exists, url
                // stays empty and is passed on as empty.
                string bundledUrl = userUrl == null ? ClientConfig.GetBundledDefaultServerUrl() : null;
                url = userUrl ?? bundledUrl ?? "";
                string srcLabel = userUrl != null ? "用户配置"
                    : bundledUrl != null ? "内置默认"
                    : "localhost兜底";
                string resolvedUrl = string.IsNullOrEmpty(url) ? "ws://127.0.0.1:5000/ws" : url;
                GameLog.D($"[NetworkAutoload] Connect · 地址来源={srcLabel} · 实际连={resolvedUrl}");
            }
        }

        // Login packs are prewarmed only when no logged-in session exists.
        if (ClientStore.Instance?.IsLoggedIn != true)
            ResourcePackRegistry.PrewarmLoginOverworldPacksAsync();

        // 跨服务器 / 跨账号会话隔离：若本次 Connect 指向新的服务器 origin，则先撤销旧连接代次业务外发，再清理本地服务令牌与会话目录，强制重新登录校验。
        string effectiveTargetUrl = !string.IsNullOrEmpty(url) ? url : (_client?.CurrentUrl ?? "ws://127.0.0.1:5000/ws");
        if (!ServerOriginNormalizer.TryValidatePlayerWsUrl(effectiveTargetUrl, out string playerUrlRejectReason))
        {
            GameLog.E($"[NetworkAutoload] Connect 拒绝 · {playerUrlRejectReason} · url={effectiveTargetUrl}");
            // Rejection happens before a control sequence is allocated, so an invalid URL does not
            // supersede an in-progress operation.
            return Error.InvalidParameter;
        }
        // Allocating the sequence marks this call as the latest control operation; observedConnGen
        // is the generation current at that moment and is used for revocation.
        long controlOpSeq = _client.AllocateControlOpSeq(out long observedConnGen);
        // 非主线程：检测到跨服切连时先撤销旧连接代次业务收发，清理与建连转交主线程顺序执行；
        // 否则直接发起连接，结果在主线程确认。
        if (!_client.IsOnMainThread) {
            if (TryInvalidateCrossServerSessionIfNeeded(effectiveTargetUrl, controlOpSeq, observedConnGen))
            {
                // The deferred step checks validity and sequence again, then re-runs the check
                // with the live generation, because the connection may have changed generation
                // before the main thread runs it.
                Callable.From(() =>
                {
                    if (!GodotObject.IsInstanceValid(this) || !_client.IsLatestControlOpSeq(controlOpSeq))
                        return;
                    long liveConnGen = ClientConnectionGen;
                    InvalidateCrossServerSessionIfNeeded(effectiveTargetUrl, controlOpSeq, liveConnGen);
                    if (!_client.IsLatestControlOpSeq(controlOpSeq))
                        return;
                    ConnectOnMainThreadCore(url, effectiveTargetUrl, controlOpSeq, liveConnGen);
                }).CallDeferred();
                // Returns Ok even though no socket attempt has been made yet.
                return Error.Ok;
            }

            if (!_client.IsLatestControlOpSeq(controlOpSeq))
                return Error.Ok;

            // The callback runs on the main thread and only resolves post-connect state if this is
            // still the latest control operation.
            Error rc = _client.Connect(url, out var dispatchResult, out long _, controlOpSeq, (mainDispatch, _) =>
            {
                if (!GodotObject.IsInstanceValid(this) || !_client.IsLatestControlOpSeq(controlOpSeq))
                    return;
                OnConnectResolvedOnMainThread(mainDispatch, effectiveTargetUrl, observedConnGen, controlOpSeq);
            });
            // A deferred connect needs no further action here; the main thread takes it over when
            // the remote close finishes draining.
            if (dispatchResult == WebSocketConnectDispatchResult.DeferredBehindRemoteClose)
            {
                GameLog.D($"[NetworkAutoload] 后台线程同源 Connect 已在 _lifecycleSync 内原子入延后槽，等待主线程排空收口接管 · opSeq={controlOpSeq} · url={effectiveTargetUrl}");
            }
            return rc;
        }

        return ConnectOnMainThreadCore(url, effectiveTargetUrl, controlOpSeq, observedConnGen);
    }

    private Error ConnectOnMainThreadCore(string url, string effectiveTargetUrl, long controlOpSeq, long observedConnGen)
    {
        if (!_client.IsLatestControlOpSeq(controlOpSeq))
            return Error.Ok;

        // 存活自动重连循环中的同源、同会话导航不做跨服撤销；其余情况先检查并隔离跨服会话。
        string newOrigin = ServerOriginNormalizer.FromWsUrl(effectiveTargetUrl);
        string oldHttpOrigin = ServerOriginNormalizer.FromHttpUrl(ServerHttpBaseUrl);
        // An empty origin on either side counts as the same origin, so an unknown origin never
        // triggers a cross-server reset by itself.
        bool sameOrigin = string.IsNullOrEmpty(newOrigin) ||
            string.IsNullOrEmpty(oldHttpOrigin) ||
            ServerOriginNormalizer.AreSameOrigin(oldHttpOrigin, newOrigin);
        ClientStore store = ClientStore.Instance;
        // Navigation counts as logical only inside a live, uncancelled reconnect loop, to the same
        // origin, while logged in and not kicked, with a matching or unknown session origin.
        bool hasSameOriginLogicalNavigation =
            IsActiveUncancelledReconnectLoop() &&
            sameOrigin &&
            !_kickedCoordinator.IsKickedActive &&
            store is { IsLoggedIn: true } &&
            (string.IsNullOrEmpty(store.SessionOrigin) ||
             string.IsNullOrEmpty(newOrigin) ||
             ServerOriginNormalizer.AreSameOrigin(store.SessionOrigin, newOrigin));
        if (!hasSameOriginLogicalNavigation)
        {
            InvalidateCrossServerSessionIfNeeded(effectiveTargetUrl, controlOpSeq, observedConnGen);
            if (!_client.IsLatestControlOpSeq(controlOpSeq))
                return Error.Ok;
        }

        // Captured before Connect so OnConnectResolvedOnMainThread can tell whether the generation
        // moved during this call.
        long prevConnGenBeforeConnect = ClientConnectionGen;
        Error connectRc = _client.Connect(url, out var mainThreadDispatchResult,
            out long _, out long _, out long attemptConnGen, controlOpSeq, null);

        if (mainThreadDispatchResult == WebSocketConnectDispatchResult.DeferredBehindRemoteClose)
        {
            // The reconnect loop and its token are deliberately left running here.
            if (hasSameOriginLogicalNavigation && IsActiveUncancelledReconnectLoop())
            {
                GameLog.D($"[NetworkAutoload] 同源 Connect 命中远端关闭延后窗口，保留存活自动重连循环不取消 _reconnectCts · opSeq={controlOpSeq} · url={effectiveTargetUrl}");
            }
            return connectRc;
        }

        // When a logical-navigation connect was not dispatched immediately but got an attempt
        // generation that is still current, the restart is scheduled after the client's rollback
        // instead of being resolved now.
        if (mainThreadDispatchResult != WebSocketConnectDispatchResult.Immediate &&
            attemptConnGen > 0L &&
            hasSameOriginLogicalNavigation &&
            _client.IsLatestControlOpSeq(controlOpSeq) &&
            ClientConnectionGen == attemptConnGen)
        {
            SchedulePendingReconnectRestartAfterExternalRollback(url, controlOpSeq, attemptConnGen);
            return connectRc;
        }

        OnConnectResolvedOnMainThread(mainThreadDispatchResult, effectiveTargetUrl, prevConnGenBeforeConnect, controlOpSeq);
        return connectRc;
    }

    /// <summary>Connect 立即派发且仍是最新控制操作时：取消此前重连循环、重置顶号去重与心跳状态，再次检查跨服会话，
    /// 并在连接代次变化时丢弃待排空的未授权状态。</summary>
    private void OnConnectResolvedOnMainThread(WebSocketConnectDispatchResult dispatchResult,
        string effectiveTargetUrl, long prevConnGenBeforeConnect, long controlOpSeq)
    {
        // Anything other than an immediate dispatch of the latest operation is settled elsewhere.
        if (dispatchResult != WebSocketConnectDispatchResult.Immediate || !_client.IsLatestControlOpSeq(controlOpSeq))
            return;

        // Order matters: pending restarts and the reconnect loop are stopped before kick and
        // heartbeat state are reset, and the cross-server check then runs against the post-connect
        // generation.
        ClearPendingReconnectRestart();
        CancelAndDispose(ref _reconnectCts);
        _kickedCoordinator.OnNewConnectStarted();
        _heartbeat.OnDisconnected();
        InvalidateCrossServerSessionIfNeeded(effectiveTargetUrl, controlOpSeq, ClientConnectionGen);

        long postConnGen = ClientConnectionGen;
        long capturedUnauthDrainGen = Volatile.Read(ref _pendingUnauthorizedDrainGen);
        // The drain state survives only if it targets the generation that existed before and after
        // connect. For example, drain 5 with prev 5 and post 5 keeps it, while post 6 clears it.
        if (capturedUnauthDrainGen <= 0L || postConnGen != capturedUnauthDrainGen || postConnGen != prevConnGenBeforeConnect)
        {
            // 无待排空代次或代次已变化时丢弃旧的未授权排空状态。
            ClearPendingUnauthorizedDrainState();
        }
    }

    /// <summary>
    /// Reports a mismatch when the store holds a token bound to another origin, or the data
    /// snapshot holds a token bound to another base URL; an empty target origin always reports no
    /// mismatch.
    /// </summary>
    private bool IsCrossServerSessionMismatch(string targetWsUrl, out string targetOrigin, out string oldOriginForLog) {
        targetOrigin = ServerOriginNormalizer.FromWsUrl(targetWsUrl);
        oldOriginForLog = null;
        if (string.IsNullOrEmpty(targetOrigin))
            return false;

        ClientStore store = ClientStore.Instance;
        bool oldOriginChanged = store is { SessionToken.Length: > 0 } &&
            !string.IsNullOrEmpty(store.SessionOrigin) &&
            !ServerOriginNormalizer.AreSameOrigin(store.SessionOrigin, targetOrigin);

        DORSAREN.Network.SessionGenSnapshot snap = DORSAREN.Net.RuntimeDataStore.CaptureSessionSnapshot();
        bool dataSessionChanged = snap.HasToken &&
            !string.IsNullOrEmpty(snap.HttpBaseUrl) &&
            !ServerOriginNormalizer.AreSameOrigin(snap.HttpBaseUrl, targetOrigin);

        if (oldOriginChanged || dataSessionChanged)
        {
            // Falls back to the snapshot's base URL when there is no store, or the store has no
            // session origin.
            oldOriginForLog = store?.SessionOrigin ?? snap.HttpBaseUrl;
            return true;
        }
        return false;
    }

    /// <summary>检测下一次 Connect 目标 origin 是否与当前会话绑定的 origin 不同；若不同则先撤销旧连接代次的业务收发，
    /// 再清理旧服务器令牌、待处理请求与 session 级缓存。
    /// 传 controlOpSeq 时只在该操作仍是最新控制操作时撤销与清理。
    /// 返回 true 表示在非主线程检测到跨服并已撤销，清理需转交主线程执行。</summary>
    private bool TryInvalidateCrossServerSessionIfNeeded(string targetWsUrl, long? controlOpSeq = null,
        long? expectedObservedConnGen = null)
    {
        if (controlOpSeq.HasValue && !_client.IsLatestControlOpSeq(controlOpSeq.Value))
            return false;

        if (!IsCrossServerSessionMismatch(targetWsUrl, out _, out string oldSessionOrigin))
            return false;

        // A positive expected generation wins over the live one, so the revoke targets the
        // generation that was observed when the operation began.
        long prevConnGen = expectedObservedConnGen is > 0L
            ? expectedObservedConnGen.Value
            : ClientConnectionGen;
        if (controlOpSeq.HasValue)
        {
            // Revocation succeeds only if the operation is still latest and the generation still
            // matches; on success the callback records the generation as revoked.
            if (prevConnGen > 0L && !_client.TryRevokeBusinessOutboundIfLatestControlOpAndGen(controlOpSeq.Value, prevConnGen, () => RecordRevokedConnectionGenLockFree(prevConnGen)))
            {
                if (!_client.IsLatestControlOpSeq(controlOpSeq.Value))
                    return false;
                // 撤销失败但 opSeq 未变：可能已换代，重读当前代次再撤。
                if (!IsCrossServerSessionMismatch(targetWsUrl, out _, out oldSessionOrigin))
                    return false;

                // The retry uses the live generation, and a failed retry aborts only if the
                // operation was superseded meanwhile.
                long retryConnGen = ClientConnectionGen;
                if (retryConnGen > 0L)
                {
                    if (!_client.TryRevokeBusinessOutboundIfLatestControlOpAndGen(
                        controlOpSeq.Value,
                        retryConnGen,
                        () => RecordRevokedConnectionGenLockFree(retryConnGen)) &&
                        !_client.IsLatestControlOpSeq(controlOpSeq.Value))
                        return false;
                    prevConnGen = retryConnGen;
                }
            }
            if (!_client.IsLatestControlOpSeq(controlOpSeq.Value))
                return false;
        }
        else if (prevConnGen > 0L)
        {
            // 无 opSeq 的调用直接按连接代次撤销。
            MarkConnectionGenRevoked(prevConnGen);
        }

        // Off the main thread only the revocation happens; returning true tells the caller to
        // defer the cleanup below.
        if (!_client.IsOnMainThread) {
            GameLog.W($"[NetworkAutoload] 后台线程检测到跨服务器切连 · oldOrigin={oldSessionOrigin} -> newOrigin={ServerOriginNormalizer.FromWsUrl(targetWsUrl)} · gen={prevConnGen} · 已原子撤销旧连接代次业务收发，清理与建连转交主线程顺序执行");
            return true;
        }

        if (controlOpSeq.HasValue && !_client.IsLatestControlOpSeq(controlOpSeq.Value))
            return false;

        GameLog.W($"[NetworkAutoload] 检测到跨服务器切连 · oldOrigin={oldSessionOrigin} -> newOrigin={ServerOriginNormalizer.FromWsUrl(targetWsUrl)} · gen={prevConnGen} · 先撤销旧连接代次业务收发再作废旧服令牌与会话目录");
        // Cleanup follows revocation, so nothing queued on the old generation can go out between
        // clearing the store and rebinding the static-data session.
        ClearPendingReconnectRestart();
        CancelAndDispose(ref _reconnectCts);
        ClearAllConfigReloadStateOnSessionReset();
        _authorityMoveOrder.ClearPendingReconnectTarget();
        CancelAllPendingRequests();
        ClientStore.Instance?.Clear();
        DORSAREN.Net.StaticDataClient.BindSessionToken(null, 0L, prevConnGen);
        DORSAREN.Net.StaticDataClient.ClearSessionScopedCatalogs();
        // Returns false after main-thread cleanup, so callers defer only when cleanup is still
        // outstanding.
        return false;
    }

    private void InvalidateCrossServerSessionIfNeeded(string targetWsUrl, long? controlOpSeq = null,
        long? expectedObservedConnGen = null)
    {
        if (!TryInvalidateCrossServerSessionIfNeeded(targetWsUrl, controlOpSeq, expectedObservedConnGen))
            return;
        // Deferred to the main thread with the then-current generation; the check runs again there
        // and cleans up only if the mismatch still holds.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(this) && (!controlOpSeq.HasValue || _client.IsLatestControlOpSeq(controlOpSeq.Value)))
                TryInvalidateCrossServerSessionIfNeeded(targetWsUrl, controlOpSeq, ClientConnectionGen);
        }).CallDeferred();
    }

    // ===== 等待连接就绪 =====
    //
    // 登录流程等待连接建立并通过验证；await 不会阻塞主线程渲染。

    /// <summary>重连循环（含其重连 RPC）仍在跑，包括已取消但尚未收尾的循环。</summary>
    private bool IsLogicalReconnectInFlight() => HasRunningReconnectTask();

    /// <summary>连接可供登录：已打开、未排空、代次未撤销，且无重连在途。</summary>
    private bool IsLoginSessionReady() => IsConnectionUsable() && !IsLogicalReconnectInFlight();

    public async Task<bool> WaitForLoginConnectionAsync(CancellationToken ct = default)
    {
        // Any auto-reconnect is stopped first, so the login wait owns connection attempts from
        // here on.
        ClearPendingReconnectRestart();
        CancelAndDispose(ref _reconnectCts);
        LastLoginConnectFailureMessage = null;
        long started = _clock.NowMs();
        long deadline = started + (long)LoginConnectTimeoutSec * 1000L;
        // Waits for a cancelled reconnect loop to wind down, but never past the login deadline.
        while (IsLogicalReconnectInFlight() && _clock.NowMs() < deadline && !ct.IsCancellationRequested && IsInsideTree())
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (ct.IsCancellationRequested || !IsInsideTree())
            return false;

        // 存在待确认顶号弹窗时拒绝静默复连。
        if (_kickedCoordinator.PendingModalAck || _kickedCoordinator.IsKickedActive)
        {
            GameLog.W($"[NetworkAutoload] WaitForLoginConnectionAsync 拦截 · 存在待确认顶号弹窗，拒绝在确认前静默复连");
            return false;
        }
        // Kick de-duplication is reset only after confirming no kick is pending or active.
        _kickedCoordinator.OnNewConnectStarted();
        if (IsLoginSessionReady())
            return true;

        // 记录主地址给诊断，并在不可达时回退到内置默认地址（只试一次）。
        string primaryUrl = string.IsNullOrEmpty(_client.CurrentUrl) ? null : _client.CurrentUrl;
        string bundledDefaultUrl = OS.HasFeature("editor") ? null : ClientConfig.GetBundledDefaultServerUrl();
        long initialGen = ClientConnectionGen;
        // If a connect was already requested, the current URL counts as the primary attempt, which
        // can make the fallback eligible.
        bool attemptedPrimary = _client.ConnectRequested;
        bool fallbackTried = false;
        string triedFallbackUrl = null;
        long nextAttempt = _clock.NowMs();
        GameLog.I($"[NetworkAutoload] 登录等待服务器连接 · 上限={LoginConnectTimeoutSec}s · target={primaryUrl ?? "(default)"}");
        _isWaitingLoginConnect = true;
        try
        {
            while (!IsLoginSessionReady() && _clock.NowMs() < deadline && !ct.IsCancellationRequested && IsInsideTree())
            {
                if (IsLogicalReconnectInFlight())
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    continue;
                }
                if (_kickedCoordinator.PendingModalAck || _kickedCoordinator.IsKickedActive)
                    return false;
                // A new attempt is made only while the socket is Closed and the retry interval has
                // passed.
                if (_client.State == WebSocketPeer.State.Closed && _clock.NowMs() >= nextAttempt)
                {
                    CancelAndDispose(ref _reconnectCts);
                    _kickedCoordinator.OnNewConnectStarted();
                    _heartbeat.OnDisconnected();
                    // 主地址不可达：回退到另一候选，只试一个未尝试的候选
                    string fallbackUrl = (attemptedPrimary && (ClientConnectionGen > initialGen || (_clock.NowMs() - started) >= 200))
                        ? LoginConnectFallbackPolicy.ResolveFallbackUrlIfEligible(primaryUrl ?? _client.CurrentUrl, bundledDefaultUrl, OS.HasFeature("editor"), fallbackTried)
                        : null;
                    Error rc;
                    if (!string.IsNullOrEmpty(fallbackUrl))
                    {
                        fallbackTried = true;
                        triedFallbackUrl = fallbackUrl;
                        GameLog.W($"[NetworkAutoload] 登录连接 {primaryUrl ?? _client.CurrentUrl} 不可达，自动回退默认服务器 {fallbackUrl}");
                        // The fallback goes through the full Connect, including URL validation and
                        // the cross-server check.
                        rc = Connect(fallbackUrl);
                    }
                    else
                    {
                        attemptedPrimary = true;
                        // Reuses the client's current URL when a connect was already requested;
                        // otherwise the full Connect resolves the default URL.
                        rc = _client.ConnectRequested ? _client.Connect(_client.CurrentUrl) : Connect();
                        if (string.IsNullOrEmpty(primaryUrl) && !string.IsNullOrEmpty(_client.CurrentUrl))
                            primaryUrl = _client.CurrentUrl;
                    }
                    // Any non-Ok connect result ends the wait at once and skips the failure
                    // message below.
                    if (rc != Error.Ok)
                        return false;
                    nextAttempt = _clock.NowMs() + (long)(LoginRetryIntervalSec * 1000.0f);
                }
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
        finally
        {
            _isWaitingLoginConnect = false;
        }

        // Kick state is checked again because a kick can arrive during the final frames of the
        // wait.
        bool ok = IsLoginSessionReady() && !_kickedCoordinator.PendingModalAck && !_kickedCoordinator.IsKickedActive;
        long waitedMs = _clock.NowMs() - started;
        if (ok && fallbackTried && !string.IsNullOrEmpty(triedFallbackUrl))
        {
            GameLog.I($"[NetworkAutoload] 已自动回退连接默认服务器 · url={triedFallbackUrl} · 耗时={waitedMs}ms");
            Feedback.Emit(FeedbackEvent.Notify, "已切换默认服", "自定义地址不可达，已自动连接 " + triedFallbackUrl);
        }
        else if (!ok && !ct.IsCancellationRequested && !_kickedCoordinator.PendingModalAck && !_kickedCoordinator.IsKickedActive)
        {
            string failureMessage = LoginConnectFallbackPolicy.FormatLoginConnectFailureMessage(
                primaryUrl ?? _client.CurrentUrl, triedFallbackUrl, waitedMs);
            LastLoginConnectFailureMessage = failureMessage;
            GameLog.E($"[NetworkAutoload] {failureMessage}");
            Feedback.Emit(FeedbackEvent.Fail, "连接失败", failureMessage);
        }
        GameLog.I($"[NetworkAutoload] 登录连接等待结束 · 已连接={ok} · rawOpen={IsOpen} · gen={ClientConnectionGen} · 耗时={waitedMs}ms");
        return ok;
    }

    // ===== 当前推送读写 seq =====

    /// <summary>当前正在派发的推送帧的 (ConnGen, RxSeq)。供业务层在跨帧异步组装回复前快照使用。</summary>
    public long CurrentPushConnGen => _currentPushConnGen;
    public long CurrentPushRxSeq => _currentPushRxSeq;

    /// <summary>一次性消费给定 (ConnGen, Seq) 在派发前记录的原始推送槽痕；缺失时返回 0。</summary>
    public long ConsumePermissionResponseRxSeq(long connGen, long seq)
    {
        // Remove under the lock makes each (generation, sequence) entry one-shot; a second call
        // returns 0.
        lock (_pendingGate)
        {
            return _permissionResponseRxSeqs.Remove((connGen, seq), out long rx)
                ? rx
                : 0L;
        }
    }

    // ===== 主动重连 / 拉黑 =====

    /// <summary>把连接代次写入已撤销集合（无锁可见）并记为回滚登录代次；集合超过 64 项时清理较旧代次。</summary>
    private void RecordRevokedConnectionGenLockFree(long connGen)
    {
        if (connGen <= 0L)
            return;
        // Writes to the concurrent dictionary are visible to readers on other threads without
        // taking _pendingGate.
        _revokedConnectionGens[connGen] = 1;
        Volatile.Write(ref _rolledBackLoginConnGen, connGen);
        // Pruning keeps recent generations. For example, with connGen 100 the threshold is 68, so
        // entries below 68 are dropped once the set holds more than 64; iterating Keys works on a
        // snapshot, so removing during the loop is allowed.
        if (_revokedConnectionGens.Count > 64)
        {
            long staleThreshold = Math.Max(0L, connGen - 32L);
            foreach (long old in _revokedConnectionGens.Keys)
            {
                if (old < staleThreshold)
                    _revokedConnectionGens.TryRemove(old, out _);
            }
        }
    }

    /// <summary>拉黑指定 connGen：记录到已撤销集合，并关闭该代次的业务外发。</summary>
    private void MarkConnectionGenRevoked(long connGen)
    {
        if (connGen <= 0L)
            return;
        RecordRevokedConnectionGenLockFree(connGen);
        // The generation is recorded before its outbound is closed, and nothing is closed before
        // _Ready has created the client.
        _client?.RevokeBusinessOutboundForGen(connGen);
    }
}
