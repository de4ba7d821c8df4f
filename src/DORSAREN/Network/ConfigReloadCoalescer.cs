/*
 * Runs at most one configuration reload at a time, with the login-time pull tracked on its own
 * flag. TryBeginOrCoalesce either starts a reload or parks the request in a single pending slot.
 * The running loop collects that request through TryTakePendingWhileInFlight or
 * TryTakeNextOrFinish, or EndLoginPull hands it over once the login pull ends. New work or a reset
 * cuts short backoff sleeps in WaitBackoffOrWakeAsync. A disconnect can turn unfinished work into
 * a session-deferred marker, which is consumed after the session rebinds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DORSAREN.Network;

/// <summary>合并「首轮拉配置」与「断线重连后重拉」的执行，避免重叠 TCP/SSL 语义的并发 HTTP。</summary>
public sealed class ConfigReloadCoalescer<TLimits> where TLimits : class
{
    /// <summary>认证重试步退（连接代际内）；切换侧负责强制释放语义。</summary>
    public static readonly int[] DefaultRetryBackoffMs = { 1000, 2000, 4000 };

    /// <summary>
    /// Every field below is guarded by this one lock, and the methods ending in Locked expect the
    /// caller to hold it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// This is set by a successful TryBeginOrCoalesce or an EndLoginPull drain, and cleared by
    /// TryTakeNextOrFinish or ForceReleaseInFlight. The running reload's snapshot is kept so that a
    /// disconnect can defer it.
    /// </summary>
    private bool _inFlight;
    private SessionGenSnapshot _activeReloadSnap;

    private bool _loginPullInFlight;
    private long _loginPullConnGen;
    private SessionGenSnapshot _loginPullSnap;

    /// <summary>
    /// There is only one pending slot, so a later coalesced request overwrites an earlier one and
    /// only the newest generation and snapshot survive.
    /// </summary>
    private bool _hasPending;
    private long _pendingConnGen;
    private SessionGenSnapshot _pendingSnap;

    /// <summary>
    /// A single slot of limits kept for replay, tagged with its connection generation and
    /// overwritten by each RecordPendingLimits call.
    /// </summary>
    private long _pendingLimitsConnGen;
    private TLimits? _pendingLimits;
    private TaskCompletionSource<bool>? _backoffWakeTcs;
    private bool _hasSessionDeferredReload;
    private long _deferredReloadAccountId;
    private string? _deferredReloadOrigin;
    private string? _deferredReloadToken;

    public bool IsLoginPullInFlight
    {
        get
        {
            lock (_gate)
                return _loginPullInFlight;
        }
    }

    /// <summary>
    /// The waiter is detached before it is completed, which leaves the slot free for the next
    /// sleeper.
    /// </summary>
    private void SignalBackoffWakeLocked()
    {
        var previous = _backoffWakeTcs;
        _backoffWakeTcs = null;
        previous?.TrySetResult(true);
    }

    /// <summary>
    /// Non-positive generations are ignored. A pending request from another generation is dropped,
    /// while one from the same generation stays for EndLoginPull to drain.
    /// </summary>
    public void BeginLoginPull(long connGen, SessionGenSnapshot snap)
    {
        if (connGen <= 0)
            return;
        lock (_gate)
        {
            _loginPullInFlight = true;
            _loginPullConnGen = connGen;
            _loginPullSnap = snap;
            if (_hasPending && _pendingConnGen != connGen)
            {
                _hasPending = false;
                _pendingConnGen = 0;
                _pendingSnap = default;
            }
            SignalBackoffWakeLocked();
        }
    }

    /// <summary>
    /// The login pull ends only if connGen matches the one that began it, so a late call cannot end
    /// a newer pull. With drain allowed and no reload running, a same-generation pending request is
    /// handed out and _inFlight is set, and the caller must then finish it through
    /// TryTakeNextOrFinish. Without drain, that request is discarded. If a reload is already
    /// running, the request stays for that reload's loop.
    /// </summary>
    public bool EndLoginPull(long connGen, bool allowDrainPending, out long pendingConnGen, out SessionGenSnapshot pendingSnap)
    {
        lock (_gate)
        {
            if (_loginPullInFlight && _loginPullConnGen == connGen)
            {
                _loginPullInFlight = false;
                _loginPullConnGen = 0;
                _loginPullSnap = default;
            }

            if (allowDrainPending && !_inFlight && _hasPending && _pendingConnGen == connGen)
            {
                _hasPending = false;
                _inFlight = true;
                pendingConnGen = _pendingConnGen;
                pendingSnap = _pendingSnap;
                _activeReloadSnap = pendingSnap;
                return true;
            }

            if (!allowDrainPending && _hasPending && _pendingConnGen == connGen)
            {
                _hasPending = false;
                _pendingConnGen = 0;
                _pendingSnap = default;
            }

            pendingConnGen = 0;
            pendingSnap = default;
            return false;
        }
    }

    public void RecordPendingLimits(long connGen, TLimits limits)
    {
        if (connGen <= 0 || limits is null)
            return;
        lock (_gate)
        {
            _pendingLimitsConnGen = connGen;
            _pendingLimits = limits;
        }
    }

    /// <summary>记录连接代际内「已采纳过限额时间线」——被拒的任务链中途成功时，不必依赖 limits 重放兜底（调用方应已确认未采纳 limits）。</summary>
    public void ClearPendingLimitsForConnection(long connGen)
    {
        lock (_gate)
        {
            // The slot is cleared only while it still belongs to connGen, so limits recorded for
            // another connection survive.
            if (_pendingLimitsConnGen == connGen)
            {
                _pendingLimitsConnGen = 0;
                _pendingLimits = null;
            }
        }
    }

    /// <summary>消费同代已补采的 limits 快照；若无则返回 null。</summary>
    public TLimits? ConsumePendingLimitsForConnection(long connGen)
    {
        lock (_gate)
        {
            // Values are taken once: a matching call empties the slot, and a repeat call with the
            // same generation returns null.
            if (_pendingLimitsConnGen != connGen)
                return null;
            var limits = _pendingLimits;
            _pendingLimitsConnGen = 0;
            _pendingLimits = null;
            return limits;
        }
    }

    /// <summary>首轮拉取已有运行中任务时登记 pending，避免第二次 HTTP 与首轮并发。</summary>
    public bool TryBeginOrCoalesce(long connGen, SessionGenSnapshot snap)
    {
        lock (_gate)
        {
            // Coalescing also wakes a backoff sleeper, so a waiting retry can pick up the request
            // at once.
            if (_inFlight || _loginPullInFlight)
            {
                _hasPending = true;
                _pendingConnGen = connGen;
                _pendingSnap = snap;
                SignalBackoffWakeLocked();
                return false;
            }

            _inFlight = true;
            _activeReloadSnap = snap;
            return true;
        }
    }

    /// <summary>首轮拉取成功后、结束 inFlight 前：取走同代 pending，保留 inFlight 继续拉取。</summary>
    public bool TryTakePendingWhileInFlight(bool allowContinue, out long nextConnGen, out SessionGenSnapshot nextSnap)
    {
        lock (_gate)
        {
            // This refuses while the login pull runs, leaving the request for EndLoginPull. On
            // success _inFlight stays set, so no one else can start a reload.
            if (!allowContinue || !_inFlight || !_hasPending || _loginPullInFlight)
            {
                nextConnGen = 0;
                nextSnap = default;
                return false;
            }

            _hasPending = false;
            nextConnGen = _pendingConnGen;
            nextSnap = _pendingSnap;
            _activeReloadSnap = nextSnap;
            return true;
        }
    }

    /// <summary>
    /// Skips the sleep when work is already pending or a login pull is running, because a sleeper
    /// registered now would never be woken for that work.
    /// </summary>
    public Task WaitBackoffOrWakeAsync(int delayMs, CancellationToken ct)
    {
        if (delayMs <= 0 || ct.IsCancellationRequested)
            return Task.CompletedTask;

        TaskCompletionSource<bool> wakeTcs;
        lock (_gate)
        {
            if (_hasPending || _loginPullInFlight)
                return Task.CompletedTask;

            // Continuations run asynchronously because the source is completed while _gate is
            // held. Registering a new source replaces an earlier sleeper's source, and that
            // earlier sleeper then wakes only on its delay or on cancellation.
            wakeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _backoffWakeTcs = wakeTcs;
        }

        return WaitBackoffCoreAsync(wakeTcs, delayMs, ct);
    }

    private async Task WaitBackoffCoreAsync(TaskCompletionSource<bool> wakeTcs, int delayMs, CancellationToken ct)
    {
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await Task.WhenAny(Task.Delay(delayMs, delayCts.Token), wakeTcs.Task);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // shutting down
        }
        finally
        {
            try
            {
                delayCts.Cancel();
            }
            catch
            {
                // ignore
            }

            // The slot is cleared only if it still holds this sleeper's source, so a sleeper
            // registered meanwhile stays wakeable.
            lock (_gate)
            {
                if (ReferenceEquals(_backoffWakeTcs, wakeTcs))
                    _backoffWakeTcs = null;
            }
        }
    }

    /// <summary>
    /// With allowContinue false, the pending request is discarded. While a login pull runs, the
    /// request is kept and _inFlight is released so that EndLoginPull can drain it.
    /// </summary>
    public bool TryTakeNextOrFinish(bool allowContinue, out long nextConnGen, out SessionGenSnapshot nextSnap)
    {
        lock (_gate)
        {
            if (!allowContinue || !_hasPending || _loginPullInFlight)
            {
                if (!allowContinue)
                    _hasPending = false;
                _inFlight = false;
                _activeReloadSnap = default;
                nextConnGen = 0;
                nextSnap = default;
                return false;
            }

            _hasPending = false;
            nextConnGen = _pendingConnGen;
            nextSnap = _pendingSnap;
            _activeReloadSnap = nextSnap;
            return true;
        }
    }

    /// <summary>状态机超时等兜底：强制结束 in-flight，避免拉配置永久卡死。</summary>
    public void ForceReleaseInFlight()
    {
        lock (_gate)
        {
            _inFlight = false;
            _activeReloadSnap = default;
            SignalBackoffWakeLocked();
        }
    }

    public void MarkSessionDeferredReload(SessionGenSnapshot snap)
    {
        if (!snap.HasToken)
            return;
        lock (_gate)
        {
            SetSessionDeferredReloadLocked(snap);
        }
    }

    /// <summary>会话绑定成功后消费登录瞬间延后补拉标记（须 account+origin+token 全匹配，防止会话交叠误清除）。</summary>
    public bool TryConsumeSessionDeferredReload(SessionGenSnapshot snap)
    {
        if (!snap.HasToken)
            return false;
        var origin = ServerOriginNormalizer.FromHttpUrl(snap.HttpBaseUrl);
        lock (_gate)
        {
            if (!_hasSessionDeferredReload)
                return false;
            // An id of zero or less on either side counts as a match. Origin and token must match
            // exactly, with null treated as empty.
            var accountMatch = _deferredReloadAccountId <= 0 || snap.AccountId <= 0
                || _deferredReloadAccountId == snap.AccountId;
            var originMatch = string.Equals(_deferredReloadOrigin ?? string.Empty, origin ?? string.Empty, StringComparison.Ordinal);
            var tokenMatch = string.Equals(_deferredReloadToken ?? string.Empty, snap.SessionToken ?? string.Empty, StringComparison.Ordinal);
            if (accountMatch && originMatch && tokenMatch)
            {
                ClearSessionDeferredReloadLocked();
                return true;
            }
            return false;
        }
    }

    public void ClearPendingOnDisconnect()
    {
        lock (_gate)
        {
            // Unless a login pull is running, the pending snapshot, or failing that the running
            // reload's snapshot, becomes the deferred marker, but only if it has a token.
            // _inFlight is not cleared here.
            if (!_loginPullInFlight)
            {
                if (_hasPending && _pendingSnap.HasToken)
                    SetSessionDeferredReloadLocked(_pendingSnap);
                else if (_inFlight && _activeReloadSnap.HasToken)
                    SetSessionDeferredReloadLocked(_activeReloadSnap);
            }
            _hasPending = false;
            _pendingConnGen = 0;
            _pendingSnap = default;
            _pendingLimitsConnGen = 0;
            _pendingLimits = null;
            SignalBackoffWakeLocked();
        }
    }

    /// <summary>
    /// Everything is reset except _inFlight, which still ends through TryTakeNextOrFinish or
    /// ForceReleaseInFlight.
    /// </summary>
    public void ClearAllOnSessionReset()
    {
        lock (_gate)
        {
            _hasPending = false;
            _pendingConnGen = 0;
            _pendingSnap = default;
            _pendingLimitsConnGen = 0;
            _pendingLimits = null;
            _activeReloadSnap = default;
            _loginPullInFlight = false;
            _loginPullConnGen = 0;
            _loginPullSnap = default;
            ClearSessionDeferredReloadLocked();
            SignalBackoffWakeLocked();
        }
    }

    private void SetSessionDeferredReloadLocked(SessionGenSnapshot snap)
    {
        _hasSessionDeferredReload = true;
        _deferredReloadAccountId = snap.AccountId;
        _deferredReloadOrigin = ServerOriginNormalizer.FromHttpUrl(snap.HttpBaseUrl);
        _deferredReloadToken = snap.SessionToken;
    }

    private void ClearSessionDeferredReloadLocked()
    {
        _hasSessionDeferredReload = false;
        _deferredReloadAccountId = 0;
        _deferredReloadOrigin = null;
        _deferredReloadToken = null;
    }
}
