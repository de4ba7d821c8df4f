using System.Threading;
using System.Threading.Tasks;

namespace DORSAREN.Network
{
    /// <summary>
    /// 自动重连用的传输面。
    /// </summary>
    public interface IClientReconnectTransport
    {
        /// <summary>
        /// Checked before every step that could act on the session; a false value ends the
        /// reconnect loop with NoSession.
        /// </summary>
        bool HasValidSession { get; }
        long CurrentConnectionGen { get; }
        bool IsOpen { get; }
        bool IsClosed { get; }
        bool IsDrainingRemoteClose { get; }
        long LastCompletedDrainPeerGen { get; }
        long LastRetiredPeerGen { get; }
        PeerRetireKind LastRetireKind { get; }
        bool IsSessionOriginMatchingCurrentServer { get; }

        /// <summary>是否正在主动排空关闭包；默认跟随 <see cref="IsPostCloseDraining"/>。</summary>
        bool IsActivelyDrainingClosePackets { get => IsPostCloseDraining; }
        /// <summary>
        /// 是否处于关闭后的后台排空；默认实现为 false。
        /// </summary>
        bool IsPostCloseDraining { get => false; }

        /// <summary>
        /// 扩展签名：返回 connectOpSeq + 本次 Begin 前快照到的
        /// ActiveGen，供失败清理时判断控制窗口是否仍归属自己、活跃世代应回滚到谁。
        /// 默认实现回退旧签名（设两参为 0），保证其他实现兼容。
        /// </summary>
        bool TryBeginConnect(out long attemptGen, out string errorDetail, out long connectOpSeq, out long rolledBackActiveGen)
        {
            // Zero for both out values means the caller sees neither an op sequence nor a rollback
            // generation, so the rollback-realignment branch in the watchdog is skipped for
            // implementations that only provide the two-argument overload.
            connectOpSeq = 0;
            rolledBackActiveGen = 0;
            return TryBeginConnect(out attemptGen, out errorDetail);
        }

        /// <summary>指定 connectOpSeq 的控制窗口是否仍属实现者自己（未被新 Begin 覆盖）；默认 false。</summary>
        bool IsConnectControlOpStillCurrent(long connectOpSeq) => false;

        /// <summary>
        /// Open check scoped to one attempt generation, so an open socket belonging to a newer or
        /// older generation does not count as this attempt being ready.
        /// </summary>
        bool IsOpenForAttempt(long attemptGen);
        /// <summary>
        /// 开始一次连接尝试；失败返回 false。
        /// </summary>
        bool TryBeginConnect(out long attemptGen, out string errorDetail);

        /// <summary>终止传输；给出 <paramref name="expectedConnectionGen"/> 时仅当当前世代匹配才终止。</summary>
        void ForceAbortTransport(int code, string reason, long? expectedConnectionGen = null);

        /// <summary>
        /// 异步提交重连请求。<paramref name="timeoutMs"/> 为本次 RPC 剩余窗口预算。
        /// </summary>
        Task<ReconnectRpcOutcome> SendReconnectRpcAsync(long attemptGen, int timeoutMs, CancellationToken ct);

        /// <summary>
        /// Every wait in the watchdog goes through this, so tests can substitute time; it must
        /// throw OperationCanceledException when the token fires, since callers only treat that
        /// exception as cancellation.
        /// </summary>
        Task DelayAsync(int milliseconds, CancellationToken ct);

        /// <summary>
        /// elapsedMs and totalTimeoutMs are milliseconds measured from the watchdog's start on the
        /// monotonic clock.
        /// </summary>
        void ReportProgress(int attempt, long elapsedMs, long totalTimeoutMs, string message);
        void ReportError(string message);
    }

    /// <summary>
    /// 单次重连请求的结构化结果；服务端明确会话失效时返回
    /// <see cref="ReconnectAttemptRpcStatus.FatalSessionInvalid"/>，瞬态则 <see cref="ReconnectAttemptRpcStatus.TransientFail"/>。
    /// </summary>
    public readonly record struct ReconnectRpcOutcome(
        ReconnectAttemptRpcStatus Status,
        string Detail = null);
}
