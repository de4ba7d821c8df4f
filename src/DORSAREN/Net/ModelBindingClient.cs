/*
 * Batches on-demand model-binding lookups and runtime visual queries to the server, and ties each
 * request to the session and connection it was issued under. Caller keys are validated, mapped to
 * opaque signed tokens and deduplicated. They are then either queued into a 16 ms merge window
 * that FlushAsync drains, or sent directly by ResolveAsync, ResolveVariantAsync and
 * ResolveRuntimeVisualAsync. Every send reserves units in a sliding one-minute budget, is
 * re-checked against current limits under Gate on the Godot main thread, and is retried when the
 * window is full or the server returns its minute rate-limit code. Results go into BaseModelHd.
 * Clear bumps the session epoch and cancels the old token so that stale work drops its results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using Environment = System.Environment;
using Timer = System.Threading.Timer;

namespace DORSAREN.Net;

/// <summary>
/// 按需实体绑定查询客户端。
///
/// 调用方传入业务 key 或服务端签名实体令牌（<see cref="ModelEntityViewDto.EntityToken"/>），
/// <see cref="ModelBindingClient"/> 将按需载荷批量翻译成 <c>resolve_model_bindings</c>，
/// 在 16ms 窗口内合并去重，并将响应写入 <see cref="BaseModelHd"/>。
///
/// 安全边界：本类不构造磁盘路径、不拼接文件名。
/// 所有视图数据均来自服务端响应的 <see cref="ModelEntityViewDto"/>。
/// </summary>
public static class ModelBindingClient
{
    /// <summary>允许的安全前缀。</summary>
    private static readonly string[] AllowedPrefixes =
    {
        "pet_codex:",
        "pet:",
        "char:",
        "npc:",
        "monster:",
        "mount:",
        "cutepet:",
        "actor:",
        "silhouette:",
        "yingshentu:",
    };

    /// <summary>明显为文件路径或编辑器产物的字面量，拒绝作为业务 key。</summary>
    private static readonly string[] ForbiddenTokens =
    {
        ".was",
        ".tcp",
        ".json",
        ".wdf",
        ".des",
        ".sdf",
        ".pp",
        "..",
        "/",
        "\\",
    };

    /// <summary>合并批量请求的最大窗口（ms）。</summary>
    private const int BatchWindowMs = 16;

    /// <summary>负缓存 TTL（s）：服务器未知 key 在此期间不再重发。</summary>
    private const int MissingNegativeTtlSec = 5;

    /// <summary>
    /// Guards all mutable static state below, including the three budget windows. Clear and
    /// FlushAsync both take Gate only inside BaseModelHd.ExecuteUnderBindingLock, which keeps a
    /// single nesting order for the two locks.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>等待发出的业务 token 队列（按窗口合并）。</summary>
    private static readonly Dictionary<string, PendingTokenRequest> PendingTokens =
        new(StringComparer.Ordinal);

    /// <summary>已发出未返回的业务 token 集合（请求内去重）。</summary>
    private static readonly HashSet<string> InFlightKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each token to the batch currently on the wire for it. FlushAsync removes an entry only
    /// while it is still the same object (ReferenceEquals), so a newer batch for the same token
    /// survives an older batch finishing.
    /// </summary>
    private static readonly Dictionary<string, ActiveInFlightBatch> InFlightBatches =
        new(StringComparer.Ordinal);

    /// <summary>负缓存：key -> 失效时间（Environment.TickCount64 绝对毫秒时间戳）。</summary>
    private static readonly Dictionary<string, long> NegativeCacheUntilMs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Length of the sliding budget window. Window entries stamped at or before now minus this
    /// value are dequeued before usage is summed.
    /// </summary>
    private const long MinuteWindowDurationMs = 60_000;
    /// <summary>
    /// Its token is copied into every RequestScope. ClearStateUnderExternalLock swaps in a new
    /// source and hands back the old one for cancellation, which aborts awaits and delays still
    /// running under the previous session.
    /// </summary>
    private static CancellationTokenSource _sessionCts = new();
    private static Timer? _flushTimer;
    /// <summary>
    /// Incremented by each clear. Any scope captured under an earlier value fails IsScopeCurrent
    /// and the epoch checks in RequestBatch and FlushAsync.
    /// </summary>
    private static long _sessionEpoch;
    /// <summary>
    /// Scope that every entry in PendingTokens was queued under. When RequestBatch sees a different
    /// scope, it clears the pending queue and replaces this value, so a single flush never mixes
    /// sessions or connections.
    /// </summary>
    private static RequestScope _pendingBatchScope;
    /// <summary>
    /// Newest scope RequestBatch has accepted. A later call whose captured scope compares older via
    /// IsScopeOlderThan is dropped without queuing anything.
    /// </summary>
    private static RequestScope _latestKnownScope;

    /// <summary>
    /// Defaults apply until ApplyServerLimits runs, and ClearStateUnderExternalLock restores them.
    /// </summary>
    private const int DefaultMaxKeysPerRequest = 20;
    private const int DefaultMaxActionsPerRequest = 4;
    private const int DefaultResolveMaxKeysPerMinute = 60;

    private static int _maxKeysPerRequest = DefaultMaxKeysPerRequest;
    private static int _maxActionsPerRequest = DefaultMaxActionsPerRequest;
    private static int _resolveMaxKeysPerMinute = DefaultResolveMaxKeysPerMinute;
    /// <summary>
    /// While false, minute-limit readers use DefaultResolveMaxKeysPerMinute and
    /// DoesVisualRequestExceedCurrentLimitsLocked performs no checks at all.
    /// </summary>
    private static bool _hasServerLimits;
    /// <summary>
    /// Per-kind key caps, looked up case-insensitively by trimmed kind; a kind with no entry falls
    /// back to _maxKeysPerRequest.
    /// </summary>
    private static Dictionary<string, int> _maxKeysByKind =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One per token in a flushed batch. Actions is the set actually sent for that token, and
    /// Callbacks collects onResolved delegates whose needed actions are fully covered; FlushAsync
    /// runs them after ingest.
    /// </summary>
    private sealed class ActiveInFlightBatch
    {
        public readonly RequestScope Scope;
        public readonly HashSet<string> Actions;
        public readonly List<Action> Callbacks = new();

        public ActiveInFlightBatch(RequestScope scope, IEnumerable<string> actions)
        {
            Scope = scope;
            // Case-insensitive comparison, matching PendingTokenRequest and NormalizeAllActions,
            // so "Stand" and "stand" count as the same action when delta actions are computed.
            Actions = new HashSet<string>(actions, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Snapshot taken at request time of the epoch, session, connection generation and cancellation
    /// token. Code compares it with live state before and after each await, so results that arrive
    /// for a replaced connection or session are discarded.
    /// </summary>
    private readonly record struct RequestScope(
        long Epoch,
        SessionGenSnapshot SessionSnap,
        long ExpectedConnGen,
        CancellationToken SessionCt);

    public static bool IsTransportOpen => NetworkAutoload.Instance is { IsOpen: true };

    /// <summary>
    /// SessionCt is not compared. Within one epoch every captured token comes from the same source,
    /// because TryCaptureScope reads the epoch and the token together under Gate.
    /// </summary>
    private static bool SameScope(in RequestScope a, in RequestScope b)
    {
        return a.Epoch == b.Epoch
            && a.ExpectedConnGen == b.ExpectedConnGen
            && a.SessionSnap.Equals(b.SessionSnap);
    }

    /// <summary>
    /// Orders scopes by epoch, then connection generation, then session generation. A default
    /// reference (ExpectedConnGen 0, as after a clear) never makes a candidate older, so the first
    /// request after a reset is accepted. Example: candidate (epoch 3, conn 5) against reference
    /// (epoch 3, conn 6) is older.
    /// </summary>
    private static bool IsScopeOlderThan(in RequestScope candidate, in RequestScope reference)
    {
        if (reference.ExpectedConnGen <= 0)
            return false;
        if (candidate.Epoch != reference.Epoch)
            return candidate.Epoch < reference.Epoch;
        if (candidate.ExpectedConnGen != reference.ExpectedConnGen)
            return candidate.ExpectedConnGen < reference.ExpectedConnGen;
        return candidate.SessionSnap.Generation < reference.SessionSnap.Generation;
    }

    /// <summary>
    /// Fails when the transport is closed, the connection generation is not positive, the session
    /// has no token or belongs to another connection generation, or the session's base URL and the
    /// network's base URL are not the same origin.
    /// </summary>
    private static bool TryCaptureScope(out RequestScope scope)
    {
        scope = default;
        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return false;

        var connGen = net.ClientConnectionGen;
        if (connGen <= 0)
            return false;

        var sessionSnap = RuntimeDataStore.CaptureSessionSnapshot();
        if (!sessionSnap.HasToken || sessionSnap.ExternalConnectionGen != connGen)
            return false;

        var netBase = net.ServerHttpBaseUrl;
        // The origin comparison runs only when at least one side is non-empty; both empty counts
        // as a match.
        if (!string.IsNullOrEmpty(sessionSnap.HttpBaseUrl) || !string.IsNullOrEmpty(netBase))
        {
            if (!ServerOriginNormalizer.AreSameOrigin(netBase, sessionSnap.HttpBaseUrl))
                return false;
        }

        // The epoch and token are read together under Gate so that they always belong to the same
        // session generation.
        lock (Gate)
            scope = new RequestScope(_sessionEpoch, sessionSnap, connGen, _sessionCts.Token);

        return true;
    }

    /// <summary>
    /// Cheap checks on the snapshot run first, then the epoch under Gate, then live transport,
    /// origin and session state. Callers invoke this around every await, so a request captured
    /// before a reconnect or clear stops at its next check.
    /// </summary>
    private static bool IsScopeCurrent(in RequestScope scope)
    {
        if (scope.ExpectedConnGen <= 0 || scope.SessionCt.IsCancellationRequested)
            return false;
        if (!scope.SessionSnap.HasToken ||
            scope.SessionSnap.ExternalConnectionGen != scope.ExpectedConnGen)
        {
            return false;
        }

        lock (Gate)
        {
            if (scope.Epoch != _sessionEpoch)
                return false;
        }

        var net = NetworkAutoload.Instance;
        if (net == null || !net.IsOpen)
            return false;
        if (net.ClientConnectionGen != scope.ExpectedConnGen)
            return false;

        var netBase = net.ServerHttpBaseUrl;
        if (!string.IsNullOrEmpty(scope.SessionSnap.HttpBaseUrl) ||
            !string.IsNullOrEmpty(netBase))
        {
            if (!ServerOriginNormalizer.AreSameOrigin(netBase, scope.SessionSnap.HttpBaseUrl))
                return false;
        }

        if (!RuntimeDataStore.IsCurrentSession(scope.SessionSnap))
            return false;

        return true;
    }

    /// <summary>
    /// These getters lock because ApplyServerLimits and ClearStateUnderExternalLock replace all
    /// limits together under Gate.
    /// </summary>
    public static int MaxKeysPerRequest
    {
        get
        {
            lock (Gate)
                return _maxKeysPerRequest;
        }
    }

    public static int MaxActionsPerRequest
    {
        get
        {
            lock (Gate)
                return _maxActionsPerRequest;
        }
    }

    public static int ResolveMaxKeysPerMinute
    {
        get
        {
            lock (Gate)
                return _resolveMaxKeysPerMinute;
        }
    }

    /// <summary>
    /// Lookup uses the trimmed kind; a blank kind or a non-positive entry falls back to the
    /// per-request key cap.
    /// </summary>
    public static int GetMaxKeysForKind(string kind)
    {
        lock (Gate)
        {
            if (!string.IsNullOrWhiteSpace(kind) &&
                _maxKeysByKind.TryGetValue(kind.Trim(), out var kindLimit) &&
                kindLimit > 0)
            {
                return kindLimit;
            }

            return _maxKeysPerRequest;
        }
    }

    /// <summary>
    /// Action count per request is capped by both the per-request action limit and the minute
    /// budget, because each action costs at least one unit. Defaults 4 and 60 give 4; with a minute
    /// limit of 2 the result is 2; it is never below 1.
    /// </summary>
    private static int GetEffectiveMaxActionsPerBatch()
    {
        lock (Gate)
        {
            return Math.Max(1, Math.Min(_maxActionsPerRequest, _resolveMaxKeysPerMinute));
        }
    }

    /// <summary>
    /// Keys per request chosen so that keys × actions fits one minute of budget. Defaults (20 keys,
    /// 60/min) with 4 actions: 60/4 = 15, min(20, 15) = 15 keys. With 1 action: min(20, 60) = 20.
    /// An actionCount of 0 or less is treated as 1.
    /// </summary>
    public static int GetModelBatchCapacity(int actionCount)
    {
        var actions = Math.Max(1, actionCount);
        lock (Gate)
        {
            var minuteCapacity = Math.Max(1, _resolveMaxKeysPerMinute / actions);
            return Math.Max(1, Math.Min(_maxKeysPerRequest, minuteCapacity));
        }
    }

    /// <summary>
    /// A null dto leaves the current limits unchanged. Values are clamped to 1–500 keys, 1–20
    /// actions and 1–10000 units per minute. Per-kind entries with a blank key or non-positive
    /// value are dropped and the rest are clamped to 1–500. The new dictionary is built outside the
    /// lock and swapped in whole.
    /// </summary>
    public static void ApplyServerLimits(RuntimeQueryLimitsDto? dto)
    {
        if (dto == null) return;
        var maxKeys = Math.Clamp(dto.MaxKeysPerRequest, 1, 500);
        var maxActions = Math.Clamp(dto.MaxActionsPerRequest, 1, 20);
        var maxPerMinute = Math.Clamp(dto.ResolveMaxKeysPerMinute, 1, 10000);
        var byKind = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (dto.MaxKeysByKind != null)
        {
            foreach (var pair in dto.MaxKeysByKind)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value <= 0)
                    continue;
                byKind[pair.Key.Trim()] = Math.Clamp(pair.Value, 1, 500);
            }
        }

        lock (Gate)
        {
            _maxKeysPerRequest = maxKeys;
            _maxActionsPerRequest = maxActions;
            _resolveMaxKeysPerMinute = maxPerMinute;
            _hasServerLimits = true;
            _maxKeysByKind = byKind;
        }
        GameLog.I($"[ModelBindingClient] 已应用服务端按需查询上限 · single={maxKeys} actions={maxActions} perMin={maxPerMinute} kinds={byKind.Count}");
    }

    /// <summary>
    /// Keys starting with the token prefix are accepted up to 2048 characters with no other check.
    /// Any other key must be at most 128 characters, contain none of the forbidden fragments in its
    /// lowercase form, and start with an allowed prefix followed by at least one character.
    /// Example: "pet:" alone is rejected and "PET:abc" is accepted.
    /// </summary>
    public static bool IsValidBusinessKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;
        var trimmed = key.Trim();
        // This prefix test is case-sensitive, while the allowed-prefix test below runs on the
        // lowercased copy.
        if (trimmed.StartsWith("et1.", StringComparison.Ordinal))
            return trimmed.Length <= 2048;
        var len = trimmed.Length;
        if (len > 128) return false;
        var lower = trimmed.ToLowerInvariant();
        foreach (var token in ForbiddenTokens)
        {
            if (lower.Contains(token, StringComparison.Ordinal))
                return false;
        }

        foreach (var prefix in AllowedPrefixes)
        {
            if (lower.StartsWith(prefix, StringComparison.Ordinal) &&
                trimmed.Length > prefix.Length)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 将业务 key 或不透明 Token 解析为服务端签名令牌。
    /// Token 不透明，不进行任何 base64 拆包或解密验证。
    /// </summary>
    public static bool TryResolveToken(string keyOrToken, out string token)
    {
        token = string.Empty;
        if (string.IsNullOrWhiteSpace(keyOrToken))
            return false;

        var trimmed = keyOrToken.Trim();
        // Token 为不透明字符串，不进行任何 base64/解密/签名拆包。
        // 业务 key 则在 BaseModelHd 键索引上查找其令牌。
        if (trimmed.StartsWith("et1.", StringComparison.Ordinal))
        {
            token = trimmed;
            return true;
        }

        // A business key resolves only when BaseModelHd already holds a view for it with a
        // non-blank EntityToken; otherwise callers skip the key.
        if (BaseModelHd.TryGetView(trimmed, out var view) &&
            !string.IsNullOrWhiteSpace(view.EntityToken))
        {
            token = view.EntityToken;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs inside BaseModelHd.ExecuteUnderBindingLock when called from Clear. Bumping the epoch
    /// makes every captured scope stale; queues, in-flight maps, the negative cache and all budget
    /// windows are emptied and default limits are restored. The old source is returned rather than
    /// cancelled here because Cancel runs registered callbacks synchronously, and this defers them
    /// until after the locks are released.
    /// </summary>
    internal static CancellationTokenSource ClearStateUnderExternalLock()
    {
        lock (Gate)
        {
            _sessionEpoch++;
            var prevCts = _sessionCts;
            _sessionCts = new CancellationTokenSource();
            _pendingBatchScope = default;
            _latestKnownScope = default;
            // Disposing the timer stops a queued flush from firing. A flush already running finds
            // its scope stale and returns before sending.
            _flushTimer?.Dispose();
            _flushTimer = null;
            PendingTokens.Clear();
            InFlightKeys.Clear();
            InFlightBatches.Clear();
            NegativeCacheUntilMs.Clear();
            ModelBindingBudget.Window.Clear();
            PagedVisualBudget.Window.Clear();
            OtherVisualBudget.Window.Clear();

            _maxKeysPerRequest = DefaultMaxKeysPerRequest;
            _maxActionsPerRequest = DefaultMaxActionsPerRequest;
            _resolveMaxKeysPerMinute = DefaultResolveMaxKeysPerMinute;
            _hasServerLimits = false;
            // Cleared in place here; ApplyServerLimits replaces the reference instead.
            _maxKeysByKind.Clear();
            return prevCts;
        }
    }

    internal static void CancelDetachedSessionCts(CancellationTokenSource? prevCts)
    {
        // Exceptions from cancellation callbacks are swallowed so that Clear always completes.
        try { prevCts?.Cancel(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Runs the reset inside the binding-lock wrapper that FlushAsync also uses, then cancels the
    /// old session token after that call returns.
    /// </summary>
    public static void Clear()
    {
        CancellationTokenSource? prevCts = null;
        BaseModelHd.ExecuteUnderBindingLock(() => prevCts = ClearStateUnderExternalLock());
        CancelDetachedSessionCts(prevCts);
    }

    /// <summary>
    /// 请求单个业务 key。
    /// </summary>
    public static void Request(
        string key,
        IEnumerable<string>? actions = null,
        Action? onResolved = null)
    {
        RequestBatch(new[] { key }, actions, onResolved);
    }

    /// <summary>
    /// 批量请求业务 key（窗口合并 + 请求内去重 + 负缓存）。
    /// 即使同一 key 已在 InFlight，新的 actions/onResolved 也会挂入等待队列。
    /// </summary>
    public static void RequestBatch(
        IEnumerable<string>? keys,
        IEnumerable<string>? actions = null,
        Action? onResolved = null)
    {
        if (keys is null) return;
        if (!TryCaptureScope(out var captured))
            return;

        // 在调用方线程完成 token 解析与去重
        var pendingKeys = new List<string>();
        // Validation and token mapping run on the caller's thread before Gate is taken. Inputs
        // that map to the same token are merged, so a business key and its own token become one
        // entry.
        foreach (var key in keys)
        {
            if (!IsValidBusinessKey(key)) continue;
            if (!TryResolveToken(key, out var serverToken))
            {
                GameLog.D($"[ModelBindingClient] 跳过无签名令牌的按需请求: {key}");
                continue;
            }
            if (pendingKeys.Contains(serverToken, StringComparer.Ordinal)) continue;
            pendingKeys.Add(serverToken);
        }

        if (pendingKeys.Count == 0) return;

        // Always yields at least "stand", so each waiter and pending entry carries a non-empty
        // action set.
        var normalizedActions = NormalizeAllActions(actions);
        var nowMs = Environment.TickCount64;

        var needsFlushTimer = false;
        lock (Gate)
        {
            // The scope may have gone stale between capture and taking the lock. The request is
            // dropped if a clear happened, the token was cancelled, or a newer scope has already
            // been accepted.
            if (captured.Epoch != _sessionEpoch || captured.SessionCt.IsCancellationRequested ||
                IsScopeOlderThan(
                    in captured,
                    in _latestKnownScope))
            {
                return;
            }

            // Transport, connection generation, session and origin are re-checked under Gate, so
            // nothing is queued for a connection that changed after TryCaptureScope.
            if (NetworkAutoload.Instance is not { } net ||
                !net.IsOpen ||
                net.ClientConnectionGen != captured.ExpectedConnGen ||
                !RuntimeDataStore.IsCurrentSession(captured.SessionSnap))
            {
                return;
            }

            var netBase = net.ServerHttpBaseUrl;
            if (!string.IsNullOrEmpty(captured.SessionSnap.HttpBaseUrl) ||
                !string.IsNullOrEmpty(netBase))
            {
                if (!ServerOriginNormalizer.AreSameOrigin(
                        netBase,
                        captured.SessionSnap.HttpBaseUrl))
                {
                    return;
                }
            }

            // Records the newest accepted scope; later calls carrying an older scope are rejected
            // at the check above.
            if (_latestKnownScope.ExpectedConnGen <= 0 ||
                !SameScope(in _latestKnownScope, in captured))
            {
                _latestKnownScope = captured;
            }

            // Pending entries from a different scope are discarded together with their waiters,
            // whose callbacks never run, so the next flush sends under one scope only.
            if (PendingTokens.Count == 0 ||
                !SameScope(in _pendingBatchScope, in captured))
            {
                PendingTokens.Clear();
                _pendingBatchScope = captured;
            }

            foreach (var serverToken in pendingKeys)
            {
                // A token reported missing within the TTL is skipped silently, and its onResolved
                // is neither attached nor called. An expired entry is removed and the token is
                // requested again.
                if (NegativeCacheUntilMs.TryGetValue(serverToken, out var until))
                {
                    if (nowMs < until)
                        continue;
                    NegativeCacheUntilMs.Remove(serverToken);
                }

                ActiveInFlightBatch? matchingBatch = null;
                // An in-flight batch from an older scope is detached here so the token can be sent
                // again. The old flush's ReferenceEquals checks then leave the new map entries
                // alone.
                if (InFlightBatches.TryGetValue(serverToken, out var existingBatch))
                {
                    if (SameScope(in existingBatch.Scope, in captured))
                        matchingBatch = existingBatch;
                    else
                    {
                        InFlightBatches.Remove(serverToken);
                        InFlightKeys.Remove(serverToken);
                    }
                }

                // 已在途：调用方 actions 已被当前批覆盖时挂 callback 等待；
                // 否则仅追加差量 actions 到 pending
                if (matchingBatch is not null)
                {
                    // The delta is the set of requested actions the in-flight batch does not
                    // cover. Example: in flight {stand, walk}, caller asks {walk, attack}, delta
                    // {attack}; the callback then waits only for attack to be sent.
                    var deltaActions = new List<string>();
                    foreach (var action in normalizedActions)
                    {
                        if (!matchingBatch.Actions.Contains(action))
                            deltaActions.Add(action);
                    }

                    if (deltaActions.Count == 0)
                    {
                        // 调用方 actions 已完全被当前批覆盖：静默等待现有 InFlight
                        if (onResolved is not null)
                            matchingBatch.Callbacks.Add(onResolved);
                        continue;
                    }

                    // 部分动作未在途：挂入 deltaActions + 等待 FlushAsync 完成后补发
                    if (!PendingTokens.TryGetValue(serverToken, out var pendingReq))
                    {
                        pendingReq = new PendingTokenRequest();
                        PendingTokens[serverToken] = pendingReq;
                    }

                    foreach (var action in deltaActions)
                        pendingReq.Actions.Add(action);

                    if (onResolved is not null)
                        pendingReq.Waiters.Add((new HashSet<string>(deltaActions, StringComparer.OrdinalIgnoreCase), onResolved));
                    // needsFlushTimer is not set on this path. The delta stays queued until
                    // FlushAsync re-arms the timer after the in-flight batch for this token is
                    // released.
                    continue;
                }

                if (!PendingTokens.TryGetValue(serverToken, out var req))
                {
                    req = new PendingTokenRequest();
                    PendingTokens[serverToken] = req;
                }

                foreach (var action in normalizedActions)
                    req.Actions.Add(action);
                if (onResolved is not null)
                    req.Waiters.Add((new HashSet<string>(normalizedActions, StringComparer.OrdinalIgnoreCase), onResolved));
                // A new pending entry or new actions need a flush; the timer is armed below once
                // per lock hold.
                needsFlushTimer = true;
            }

            // A single one-shot 16 ms timer at a time. Requests arriving inside the window join
            // the queue without restarting it.
            if (needsFlushTimer && _flushTimer is null)
                _flushTimer = new Timer(_ => _ = FlushAsync(), null, BatchWindowMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// 直接解析一组业务 key 并写入 <see cref="BaseModelHd"/>（绕过队列窗口），全部成功时返回 true。
    /// </summary>
    public static async Task<bool> ResolveAsync(
        IEnumerable<string>? keys,
        IEnumerable<string>? actions = null,
        int timeoutMs = 8000)
    {
        // Bypasses the pending queue, the in-flight maps and the negative cache. The same key may
        // therefore be sent again even while a queued flush is handling it.
        if (keys == null)
            return false;
        if (!TryCaptureScope(out var scope))
            return false;

        var pendingKeys = new List<string>();
        foreach (var key in keys)
        {
            if (!IsValidBusinessKey(key)) continue;
            if (!TryResolveToken(key, out var serverToken))
                continue;
            if (pendingKeys.Contains(serverToken, StringComparer.Ordinal)) continue;
            pendingKeys.Add(serverToken);
        }

        if (pendingKeys.Count == 0) return false;

        var allActions = NormalizeAllActions(actions);
        var maxActions = GetEffectiveMaxActionsPerBatch();
        bool allOk = true;
        var pendingWork = new Stack<(List<string>keys, List<string>actions)>();
        var initialWork = new List<(List<string>keys, List<string>actions)>();
        // Builds the work list from action slices, each paired with key chunks. Example with
        // defaults and 30 keys, 6 actions: slice of 4 actions → 15 keys per chunk → 2 batches;
        // slice of 2 actions → 20 per chunk → batches of 20 and 10; 4 batches total.
        for (var offset = 0; offset < allActions.Count; offset += maxActions)
        {
            var actionSlice = allActions.Skip(offset).Take(maxActions).ToList();
            var keyChunk = GetModelBatchCapacity(actionSlice.Count);
            for (var keyOffset = 0; keyOffset < pendingKeys.Count; keyOffset += keyChunk)
            {
                initialWork.Add((
                    pendingKeys.Skip(keyOffset).Take(keyChunk).ToList(),
                    actionSlice));
            }
        }

        // Pushed in reverse so they pop in their original order. Split sub-batches are pushed the
        // same way and run before the remaining work.
        for (var index = initialWork.Count - 1; index >= 0; index--)
            pendingWork.Push(initialWork[index]);

        try
        {
            while (pendingWork.Count > 0)
            {
                if (!IsScopeCurrent(scope))
                    return false;
                var (slice, actionSlice) = pendingWork.Pop();
                var request = new ResolveModelBindingsRequestDto
                {
                    Keys = slice,
                    Actions = actionSlice,
                };
                // Keys × actions is the number of units charged to the model-binding minute
                // budget.
                var requestUnits = Math.Max(1, slice.Count * actionSlice.Count);
                var resolvedResp = await SendModelBindingsQueuedAsync(
                    request,
                    requestUnits,
                    timeoutMs,
                    scope).ConfigureAwait(false);

                if (!IsScopeCurrent(scope))
                    return false;

                // The batch no longer fits the current limits, for example after ApplyServerLimits
                // lowered them, so it is split and retried. A batch of 1 key and 1 action cannot
                // be split and counts as a failure.
                if (resolvedResp.RequestLocallyUnsatisfiable)
                {
                    if (TrySplitModelBatch(slice, actionSlice, out var subBatches))
                    {
                        for (var index = subBatches.Count - 1; index >= 0; index--)
                            pendingWork.Push(subBatches[index]);
                    }
                    else
                    {
                        allOk = false;
                    }
                    continue;
                }

                // A missing or unsuccessful response marks the overall result false, but the
                // remaining batches are still sent.
                if (resolvedResp.Response is not { Success: true } apiResp)
                {
                    allOk = false;
                    continue;
                }

                // Ingest is skipped when the scope is stale at write time; the method then returns
                // false without sending the rest.
                if (!BaseModelHd.TryIngestIf(() => IsScopeCurrent(scope), apiResp.Bindings, apiResp.Views?.Values))
                    return false;
            }

            return allOk;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            GameLog.W($"[ModelBindingClient] ResolveAsync 异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 用部件变体请求服务端解析完整视图（全身/头像等），结果写入 BaseModelHd，返回合并后的最终视图。
    /// </summary>
    public static async Task<ModelEntityViewDto?> ResolveVariantAsync(
        ModelVariantRequestDto variant,
        IEnumerable<string>? actions = null,
        Action? onResolved = null,
        int timeoutMs = 8000)
    {
        if (variant == null || string.IsNullOrWhiteSpace(variant.EntityToken))
            return null;

        if (!TryCaptureScope(out var scope))
            return null;

        if (!TryResolveToken(variant.EntityToken, out var serverToken))
            return null;

        // Copies the variant with the resolved token instead of editing the caller's object.
        var reqVariant = new ModelVariantRequestDto
        {
            EntityToken = serverToken,
            StarLevel = variant.StarLevel,
            BodyKind = variant.BodyKind,
            ShapeOverride = variant.ShapeOverride,
            IsAdvanced = variant.IsAdvanced,
            IsMutated = variant.IsMutated,
            ColorScheme = variant.ColorScheme,
            HasAccessory = variant.HasAccessory,
            AccessoryColor = variant.AccessoryColor,
            MengyingThemeId = variant.MengyingThemeId,
            ChildJinyiShape = variant.ChildJinyiShape,
        };

        try
        {
            var allActions = NormalizeAllActions(actions);
            string? matchedEntityKey = null;
            ModelEntityViewDto? finalView = null;
            // The offset advances only after a chunk is ingested, and maxActions is re-read from
            // current limits on each pass.
            for (var actOffset = 0; actOffset < allActions.Count;)
            {
                if (!IsScopeCurrent(scope))
                    return null;

                var maxActions = GetEffectiveMaxActionsPerBatch();
                var actionSlice = allActions
                    .Skip(actOffset)
                    .Take(maxActions)
                    .ToList();

                var request = new ResolveModelBindingsRequestDto
                {
                    Variants = new List<ModelVariantRequestDto> { reqVariant },
                    Actions = actionSlice,
                };
                var resp = await SendModelBindingsQueuedAsync(
                    request,
                    Math.Max(1, actionSlice.Count),
                    timeoutMs,
                    scope).ConfigureAwait(false);

                if (!IsScopeCurrent(scope))
                    return null;

                if (resp.RequestLocallyUnsatisfiable)
                {
                    // A multi-action chunk that no longer fits loops again at the same offset with
                    // the re-read action cap; a single-action chunk ends the call with null.
                    if (actionSlice.Count > 1)
                        continue;
                    return null;
                }

                if (resp.Response is not { Success: true } apiResp)
                    return null;

                // Prefers the view keyed by the sent token and otherwise takes the first returned
                // view's EntityKey. The value carries across chunks, and a later non-blank key
                // replaces an earlier one.
                string? matchedKey = null;
                if (apiResp.Views != null &&
                    apiResp.Views.TryGetValue(serverToken, out var v))
                {
                    matchedKey = v?.EntityKey;
                }
                else
                {
                    var views = apiResp.Views;
                    if (views != null && views.Count > 0)
                        matchedKey = views.Values.FirstOrDefault()?.EntityKey;
                }

                if (!string.IsNullOrWhiteSpace(matchedKey))
                    matchedEntityKey = matchedKey;

                // Only on the last chunk does the ingest callback read the merged view back from
                // BaseModelHd, looking up the entity key first and then the token, so the result
                // reflects every chunk's data.
                var lastChunk = actOffset + actionSlice.Count >= allActions.Count;
                ModelEntityViewDto? lockedMergedView = null;
                var ingested = BaseModelHd.TryIngestIf(
                    () => IsScopeCurrent(scope),
                    apiResp.Bindings,
                    apiResp.Views?.Values,
                    true,
                    lastChunk
                        ? () =>
                        {
                            if (!IsScopeCurrent(scope))
                                return;
                            if (!string.IsNullOrWhiteSpace(matchedEntityKey) &&
                                BaseModelHd.TryGetView(matchedEntityKey!, out var merged))
                            {
                                lockedMergedView = merged;
                            }
                            else if (BaseModelHd.TryGetView(serverToken, out var tokenMerged))
                            {
                                lockedMergedView = tokenMerged;
                            }
                        }
                        : null);
                if (!ingested)
                    return null;

                if (lastChunk)
                    finalView = lockedMergedView;

                actOffset += actionSlice.Count;
            }

            if (!IsScopeCurrent(scope))
                return null;

            // The callback is dispatched only if the scope is current both now and when the main
            // thread runs it.
            if (onResolved is not null)
            {
                DispatchMainThread(() =>
                {
                    if (IsScopeCurrent(scope))
                        onResolved();
                });
            }

            // Checked again because the scope can go stale between dispatch and return.
            return IsScopeCurrent(scope) ? finalView : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            GameLog.W($"[ModelBindingClient] ResolveVariantAsync 异常: {ex.Message}");
            return null;
        }
    }

    public static async Task<ResolveRuntimeVisualResponseDto?> ResolveRuntimeVisualAsync(
        ResolveRuntimeVisualRequestDto req,
        int timeoutMs = 8000)
    {
        // Three paths. Non-paged kinds with keys are chunked by the kind cap and the minute
        // budget. Paged or batch kinds with keys are chunked by the kind cap only. Requests
        // without keys go out in one send. Chunk responses are merged, and the first unsuccessful
        // chunk response is returned as is, dropping earlier merged chunks.
        if (req == null || string.IsNullOrWhiteSpace(req.Kind))
            return null;
        if (!TryCaptureScope(out var scope))
            return null;

        var kind = req.Kind.Trim();

        // 非分页/批量类 kind：按 kind 上限与分钟预算（扣除 TargetId 占用）切分 keys。
        if (!PagedOrBatchVisualKinds.Contains(kind))
        {
            if (req.Keys is { Count: > 0 })
            {
                // A TargetId costs one extra unit per request, so it is subtracted from the minute
                // budget available to keys.
                var targetUnit = string.IsNullOrWhiteSpace(req.TargetId) ? 0 : 1;
                ResolveRuntimeVisualResponseDto? chunkedMerged = null;
                for (var offset = 0; offset < req.Keys.Count;)
                {
                    if (!IsScopeCurrent(scope))
                        return null;
                    // Example: kind cap 20, minute limit 60, TargetId set → min(20, 59) = 20 keys.
                    // With a minute limit of 10 and a TargetId → 9 keys.
                    var keyChunk = Math.Max(1, Math.Min(GetMaxKeysForKind(kind), Math.Max(1, GetEffectiveMinuteLimit(1) - targetUnit)));
                    var subKeys = req.Keys.Skip(offset).Take(keyChunk).ToList();
                    var chunkResult = await SendSingleVisualQueuedAsync(new ResolveRuntimeVisualRequestDto
                    {
                        Kind = kind,
                        TargetId = req.TargetId,
                        Keys = subKeys,
                        PageIndex = req.PageIndex,
                        PageSize = req.PageSize,
                    }, timeoutMs, scope).ConfigureAwait(false);

                    if (!IsScopeCurrent(scope))
                        return null;
                    // A multi-key chunk that no longer fits loops at the same offset with the
                    // chunk size recomputed from current limits; a single-key chunk gives up with
                    // null.
                    if (chunkResult.RequestLocallyUnsatisfiable)
                    {
                        if (subKeys.Count <= 1)
                            return null;
                        continue;
                    }

                    if (chunkResult.Response is not { } chunkResp)
                        return null;
                    if (!chunkResp.Success)
                        return chunkResp;
                    chunkedMerged = MergeVisualResponses(chunkedMerged, chunkResp);
                    offset += subKeys.Count;
                }

                return IsScopeCurrent(scope) ? chunkedMerged : null;
            }
        }
        // Reached by paged or batch kinds that have keys; non-paged kinds without keys also pass
        // here but skip to the single send below.
        if (req.Keys is { Count: > 0 })
        {
            ResolveRuntimeVisualResponseDto? merged = null;
            for (var offset = 0; offset < req.Keys.Count;)
            {
                if (!IsScopeCurrent(scope))
                    return null;
                // Only the kind cap applies, because paged requests cost one unit each in their
                // own channel, whose limit is tripled.
                var keyChunk = Math.Max(1, GetMaxKeysForKind(kind));
                var subKeys = req.Keys.Skip(offset).Take(keyChunk).ToList();
                var result = await SendSingleVisualQueuedAsync(new ResolveRuntimeVisualRequestDto
                {
                    Kind = kind,
                    TargetId = req.TargetId,
                    Keys = subKeys,
                    PageIndex = req.PageIndex,
                    PageSize = req.PageSize,
                }, timeoutMs, scope).ConfigureAwait(false);

                if (!IsScopeCurrent(scope))
                    return null;
                if (result.RequestLocallyUnsatisfiable)
                {
                    if (subKeys.Count <= 1)
                        return null;
                    continue;
                }

                if (result.Response is not { } resp)
                    return null;
                if (!resp.Success)
                    return resp;
                merged = MergeVisualResponses(merged, resp);
                offset += subKeys.Count;
            }

            return IsScopeCurrent(scope) ? merged : null;
        }

        // Returns null on local unsatisfiability, a missing response or a stale scope, but an
        // unsuccessful server response is returned to the caller.
        var singleResult = await SendSingleVisualQueuedAsync(req, timeoutMs, scope).ConfigureAwait(false);
        return singleResult is { RequestLocallyUnsatisfiable: false, Response: { } singleResp } && IsScopeCurrent(scope)
            ? singleResp
            : null;
    }

    /// <summary>
    /// Timer-driven drain of PendingTokens. Under Gate it picks tokens not already in flight,
    /// chooses up to the action limit of unique actions in queue order, and takes up to keyLimit
    /// tokens needing any of them. Those tokens move to in-flight batches carrying the callbacks
    /// they fully satisfy. After the sends, missing tokens are negative-cached, in-flight entries
    /// are released, callbacks run, and the timer is re-armed if work remains.
    /// </summary>
    private static async Task FlushAsync()
    {
        RequestScope batchScope;
        List<string> batchTokens;
        List<string> allVisualActions;
        Dictionary<string, ActiveInFlightBatch> activeBatches;
        lock (Gate)
        {
            // The flush clears its own timer first, so RequestBatch can arm a new one while this
            // flush is awaiting the server.
            _flushTimer?.Dispose();
            _flushTimer = null;

            if (PendingTokens.Count == 0)
                return;

            // Every pending entry shares this scope because RequestBatch clears the queue whenever
            // the scope changes.
            batchScope = _pendingBatchScope;
            var candidates = new List<string>();
            foreach (var key in PendingTokens.Keys)
            {
                if (InFlightBatches.ContainsKey(key))
                    continue;
                candidates.Add(key);
            }

            if (candidates.Count == 0)
                return;

            // Same value as GetEffectiveMaxActionsPerBatch: the per-request action cap bounded by
            // the minute budget.
            var visualActionLimit = Math.Max(
                1,
                Math.Min(_maxActionsPerRequest, _resolveMaxKeysPerMinute));
            var uniqueActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            allVisualActions = new List<string>(visualActionLimit);
            foreach (var key in candidates)
            {
                var req = PendingTokens[key];
                foreach (var action in req.Actions)
                {
                    if (uniqueActions.Add(action))
                    {
                        allVisualActions.Add(action);
                        if (allVisualActions.Count >= visualActionLimit)
                            break;
                    }
                }
                if (allVisualActions.Count >= visualActionLimit)
                    break;
            }

            // When no candidate lists any action, "stand" is sent as the default.
            if (allVisualActions.Count == 0)
            {
                allVisualActions.Add("stand");
                uniqueActions.Add("stand");
            }

            // Example: 4 chosen actions, 60/min, 20 keys → min(20, 15) = 15 tokens in this flush.
            var keyLimit = Math.Max(
                1,
                Math.Min(_maxKeysPerRequest, _resolveMaxKeysPerMinute / Math.Max(1, allVisualActions.Count)));
            batchTokens = new List<string>(Math.Min(keyLimit, candidates.Count));
            foreach (var key in candidates)
            {
                var req = PendingTokens[key];
                // A token with no actions counts as relevant; otherwise it needs at least one
                // chosen action. Tokens whose actions all fall outside the chosen set wait for a
                // later flush.
                var relevant = req.Actions.Count == 0;
                if (!relevant)
                {
                    foreach (var action in req.Actions)
                    {
                        if (uniqueActions.Contains(action))
                        {
                            relevant = true;
                            break;
                        }
                    }
                }
                if (!relevant)
                    continue;

                batchTokens.Add(key);
                if (batchTokens.Count >= keyLimit)
                    break;
            }
            if (batchTokens.Count == 0)
                return;

            activeBatches = new Dictionary<string, ActiveInFlightBatch>(
                batchTokens.Count,
                StringComparer.Ordinal);
            foreach (var t in batchTokens)
            {
                var req = PendingTokens[t];
                var activeBatch = new ActiveInFlightBatch(batchScope, allVisualActions);
                // Chosen actions are removed from the pending entry. A waiter whose remaining set
                // becomes empty moves to this batch's callbacks; one that still needs other
                // actions stays pending. Example: waiter {stand, attack}, batch sends {stand} →
                // waiter keeps {attack}.
                req.Actions.ExceptWith(uniqueActions);
                for (var index = req.Waiters.Count - 1; index >= 0; index--)
                {
                    var waiter = req.Waiters[index];
                    waiter.Actions.ExceptWith(uniqueActions);
                    if (waiter.Actions.Count == 0)
                    {
                        activeBatch.Callbacks.Add(waiter.Callback);
                        req.Waiters.RemoveAt(index);
                    }
                }
                // An entry with nothing left to send and no waiters leaves the queue.
                if (req.Actions.Count == 0 && req.Waiters.Count == 0)
                    PendingTokens.Remove(t);
                InFlightKeys.Add(t);
                InFlightBatches[t] = activeBatch;
                activeBatches[t] = activeBatch;
            }

            // Pending tokens that are not in flight get a new timer at once. Tokens still in
            // flight wait for the re-arm that follows their batch's release.
            if (PendingTokens.Keys.Any(key => !InFlightBatches.ContainsKey(key)))
                _flushTimer = new Timer(_ => _ = FlushAsync(), null, BatchWindowMs, Timeout.Infinite);
        }

        try
        {
            if (!IsScopeCurrent(batchScope))
                return;

            // Stack of batches to send; split sub-batches are pushed in reverse so they run in
            // order before any remaining work.
            var knownVisualKeys = new Stack<(List<string> keys, List<string> actions)>();
            knownVisualKeys.Push((batchTokens, allVisualActions));
            var resolvedTokens = new HashSet<string>(StringComparer.Ordinal);
            while (knownVisualKeys.Count > 0)
            {
                if (!IsScopeCurrent(batchScope))
                    return;
                var (subKeys, subActions) = knownVisualKeys.Pop();
                var request = new ResolveModelBindingsRequestDto
                {
                    Keys = subKeys,
                    Actions = subActions,
                };
                var requestUnits = Math.Max(1, subKeys.Count * subActions.Count);
                var resolvedResp = await SendModelBindingsQueuedAsync(
                    request,
                    requestUnits,
                    8000,
                    batchScope).ConfigureAwait(false);

                if (!IsScopeCurrent(batchScope))
                    return;

                // A batch that cannot be split is dropped. Its tokens never enter resolvedTokens
                // and are negative-cached below, as are tokens from unsuccessful responses.
                if (resolvedResp.RequestLocallyUnsatisfiable)
                {
                    if (TrySplitModelBatch(
                        subKeys,
                        subActions,
                        out var subBatches))
                    {
                        for (var index = subBatches.Count - 1; index >= 0; index--)
                            knownVisualKeys.Push(subBatches[index]);
                    }
                    continue;
                }

                if (resolvedResp.Response is { Success: true } resolvedApiResp)
                {
                    if (!BaseModelHd.TryIngestIf(
                            () => IsScopeCurrent(batchScope),
                            resolvedApiResp.Bindings,
                            resolvedApiResp.Views?.Values))
                    {
                        return;
                    }

                    // A token counts as resolved only when the response's Views dictionary
                    // contains it as a key.
                    if (resolvedApiResp.Views is not null)
                    {
                        foreach (var token in subKeys)
                        {
                            if (resolvedApiResp.Views.ContainsKey(token))
                                resolvedTokens.Add(token);
                        }
                    }
                }
            }

            // Example: with TickCount64 at 100000, negUntil is 105000, so the token is skipped by
            // RequestBatch for the next five seconds.
            var negUntil = Environment.TickCount64 + MissingNegativeTtlSec * 1000L;
            var published = false;
            // Runs in the binding-lock wrapper and then Gate, the same nesting as Clear. The epoch
            // check skips the write if a clear happened. When published stays false the method
            // returns before callbacks, and the finally block still releases the in-flight
            // entries.
            BaseModelHd.ExecuteUnderBindingLock(() =>
            {
                if (!IsScopeCurrent(batchScope))
                    return;
                lock (Gate)
                {
                    if (batchScope.Epoch == _sessionEpoch)
                    {
                        foreach (var token in batchTokens)
                        {
                            if (!resolvedTokens.Contains(token))
                                NegativeCacheUntilMs[token] = negUntil;
                        }
                    }
                }
                published = true;
            });

            if (!published)
                return;

            // Callbacks are deduplicated by delegate equality, so one delegate registered for
            // several tokens runs once.
            var dedup = new HashSet<Action>();
            lock (Gate)
            {
                foreach (var pair in activeBatches)
                {
                    foreach (var callback in pair.Value.Callbacks)
                        dedup.Add(callback);

                    // An entry is removed only if it is still this flush's batch; a replacement
                    // created by a newer scope stays.
                    if (InFlightBatches.TryGetValue(pair.Key, out var active) &&
                        ReferenceEquals(active, pair.Value))
                    {
                        InFlightBatches.Remove(pair.Key);
                        InFlightKeys.Remove(pair.Key);
                    }
                }

                // Re-arms for pending tokens freed by this release. This is how delta actions
                // queued in RequestBatch for an in-flight token get sent.
                if (batchScope.Epoch == _sessionEpoch &&
                    PendingTokens.Count > 0 &&
                    _flushTimer is null &&
                    PendingTokens.Keys.Any(key => !InFlightBatches.ContainsKey(key)))
                {
                    _flushTimer = new Timer(_ => _ = FlushAsync(), null, BatchWindowMs, Timeout.Infinite);
                }
            }

            if (dedup.Count > 0)
            {
                DispatchMainThread(() =>
                {
                    if (!IsScopeCurrent(batchScope))
                        return;
                    foreach (var cb in dedup)
                    {
                        // Each callback is isolated, so one that throws does not stop the rest.
                        try
                        {
                            cb();
                        }
                        catch (Exception ex)
                        {
                            GameLog.W($"[ModelBindingClient] 回调异常: {ex.Message}");
                        }
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            GameLog.W($"[ModelBindingClient] FlushAsync 异常: {ex.Message}");
        }
        finally
        {
            // Repeats the release and re-arm so that early returns and exceptions still free the
            // tokens. It is harmless after the normal path because of the ReferenceEquals test and
            // the null-timer test.
            lock (Gate)
            {
                foreach (var pair in activeBatches)
                {
                    if (InFlightBatches.TryGetValue(pair.Key, out var active) &&
                        ReferenceEquals(active, pair.Value))
                    {
                        InFlightBatches.Remove(pair.Key);
                        InFlightKeys.Remove(pair.Key);
                    }
                }

                if (batchScope.Epoch == _sessionEpoch &&
                    PendingTokens.Count > 0 &&
                    _flushTimer is null &&
                    PendingTokens.Keys.Any(key => !InFlightBatches.ContainsKey(key)))
                {
                    _flushTimer = new Timer(_ => _ = FlushAsync(), null, BatchWindowMs, Timeout.Infinite);
                }
            }
        }
    }

    /// <summary>
    /// These kinds cost one unit per request in their own channel with a tripled limit, and
    /// DoesVisualRequestExceedCurrentLimitsLocked skips the minute-unit check for them.
    /// </summary>
    private static readonly HashSet<string> PagedOrBatchVisualKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "pet_codex_page",
        "item_category",
        "skill_icons",
        "wardrobe_characters",
        "wardrobe_catalog",
        "item_groups",
    };

    /// <summary>
    /// Lock lets only one caller per channel wait for budget in AcquireMinuteBudgetAsync at a time.
    /// Window holds reservations as (id, timestamp, units) and is changed only under Gate.
    /// </summary>
    private sealed class MinuteBudgetChannel
    {
        public readonly SemaphoreSlim Lock = new(1, 1);
        public readonly Queue<(long reservationId, long recordedAtMs, int units)> Window = new();
    }

    private static readonly MinuteBudgetChannel ModelBindingBudget = new();
    private static readonly MinuteBudgetChannel PagedVisualBudget = new();
    private static readonly MinuteBudgetChannel OtherVisualBudget = new();
    /// <summary>
    /// Ids start at 1 via Interlocked.Increment; 0 means no reservation, and release and wire
    /// callbacks ignore it.
    /// </summary>
    private static long _budgetReservationSeq;

    /// <summary>
    /// Sent means the request was handed to the network. ExceededSingleBatchLimit tells the caller
    /// to split. ExceededWindowBudget means the window filled between reservation and dispatch.
    /// NotDispatched covers stale scopes and sends the network layer did not dispatch.
    /// </summary>
    private enum MainThreadDispatchOutcome
    {
        Sent,
        NotDispatched,
        ExceededSingleBatchLimit,
        ExceededWindowBudget,
    }

    /// <summary>
    /// Uses the default constant until server limits arrive, then the server value, multiplied by
    /// limitMultiplier. Example: 60 with multiplier 3 gives 180.
    /// </summary>
    private static int GetEffectiveMinuteLimit(int limitMultiplier = 1)
    {
        lock (Gate)
        {
            var baseLimit = _hasServerLimits
                ? Math.Max(1, _resolveMaxKeysPerMinute)
                : DefaultResolveMaxKeysPerMinute;
            return Math.Max(1, baseLimit * Math.Max(1, limitMultiplier));
        }
    }

    /// <summary>
    /// Splits along actions first, then keys. When nothing would shrink, it halves the larger side.
    /// Example: 1 key, 4 actions, cap 4 → chunk halved to 2 → two batches. Example: 20 keys, 1
    /// action, capacity 20 → 10 keys per chunk → two batches. Returns false for 1×1, or when only
    /// one sub-batch results.
    /// </summary>
    private static bool TrySplitModelBatch(
        List<string> keys,
        List<string> actions,
        out List<(List<string>keys, List<string>actions)> subBatches)
    {
        subBatches = new List<(List<string>keys, List<string>actions)>();
        if (keys.Count <= 1 && actions.Count <= 1)
            return false;

        var maxActions = GetEffectiveMaxActionsPerBatch();
        var actionChunk = Math.Max(1, Math.Min(maxActions, actions.Count));
        if (actionChunk == actions.Count && keys.Count <= 1 && actions.Count > 1)
            actionChunk = Math.Max(1, actions.Count / 2);

        for (var actionOffset = 0; actionOffset < actions.Count; actionOffset += actionChunk)
        {
            var actionSlice = actions.Skip(actionOffset).Take(actionChunk).ToList();
            var keyChunk = GetModelBatchCapacity(actionSlice.Count);
            if (actionSlice.Count == actions.Count && keyChunk >= keys.Count && keys.Count > 1)
                keyChunk = Math.Max(1, keys.Count / 2);

            for (var keyOffset = 0; keyOffset < keys.Count; keyOffset += keyChunk)
            {
                subBatches.Add((
                    keys.Skip(keyOffset).Take(keyChunk).ToList(),
                    actionSlice));
            }
        }

        return subBatches.Count > 1;
    }

    /// <summary>
    /// Exceeds when keys &gt; min(key cap, minute/actions), actions &gt; min(action cap, minute),
    /// or (keys or variants) × actions &gt; minute. Example with defaults: 20 keys × 4 actions →
    /// key limit 15 → exceeds. Variant requests count their variants in place of keys.
    /// </summary>
    private static bool DoesModelBindingRequestExceedCurrentLimitsLocked(
        ResolveModelBindingsRequestDto req)
    {
        var serverKeyLimit = _hasServerLimits
            ? Math.Max(1, _maxKeysPerRequest)
            : DefaultMaxKeysPerRequest;
        var serverActionLimit = _hasServerLimits
            ? Math.Max(1, _maxActionsPerRequest)
            : DefaultMaxActionsPerRequest;
        var minuteLimit = _hasServerLimits
            ? Math.Max(1, _resolveMaxKeysPerMinute)
            : DefaultResolveMaxKeysPerMinute;
        var actionLimit = Math.Max(1, Math.Min(serverActionLimit, minuteLimit));
        var modelCount = req.Keys?.Count ?? 0;
        var actionCount = Math.Max(1, req.Actions?.Count ?? 0);
        var requestCount = modelCount > 0
            ? modelCount
            : Math.Max(1, req.Variants?.Count ?? 0);
        var keyLimit = Math.Max(1, Math.Min(
            serverKeyLimit,
            Math.Max(1, minuteLimit / actionCount)));

        if (modelCount > keyLimit)
            return true;
        if (actionCount > actionLimit)
            return true;
        return requestCount * actionCount > Math.Max(1, minuteLimit);
    }

    /// <summary>
    /// No checks run until server limits are applied. Keys are compared with the kind cap; the
    /// minute-unit check applies only to non-paged kinds.
    /// </summary>
    private static bool DoesVisualRequestExceedCurrentLimitsLocked(
        ResolveRuntimeVisualRequestDto req,
        string kind,
        bool isPagedBatch,
        int minuteUnits,
        int limitMultiplier)
    {
        if (!_hasServerLimits)
            return false;

        var serverKeyLimit = !string.IsNullOrWhiteSpace(kind) &&
              _maxKeysByKind.TryGetValue(kind, out var kindLimit) &&
              kindLimit > 0
                ? kindLimit
                : _maxKeysPerRequest;
        serverKeyLimit = Math.Max(1, serverKeyLimit);
        if (req.Keys != null && req.Keys.Count > serverKeyLimit)
            return true;

        var actualMinuteLimit = Math.Max(1, Math.Max(1, _resolveMaxKeysPerMinute) * Math.Max(1, limitMultiplier));
        return !isPagedBatch && minuteUnits > actualMinuteLimit;
    }

    /// <summary>
    /// Runs under Gate immediately before sending. The cost is this reservation's recorded units,
    /// or actualUnits if the reservation has already aged out of the window. Units from all other
    /// reservations must leave room for it. Example: limit 60, others 50, own 15 → 65 &gt; 60 →
    /// ExceededWindowBudget. On success the reservation is moved to the tail with the current time.
    /// </summary>
    private static MainThreadDispatchOutcome CheckMainThreadLimitsAndWindowLocked(
        MinuteBudgetChannel channel,
        long reservationId,
        int actualUnits,
        int limitMultiplier,
        Func<bool>? isWithinPerRequestLimitsLocked = null)
    {
        if (isWithinPerRequestLimitsLocked is not null && !isWithinPerRequestLimitsLocked())
            return MainThreadDispatchOutcome.ExceededSingleBatchLimit;

        var baseLimit = _hasServerLimits
            ? Math.Max(1, _resolveMaxKeysPerMinute)
            : DefaultResolveMaxKeysPerMinute;
        var actualMinuteLimit = Math.Max(1, baseLimit * Math.Max(1, limitMultiplier));

        var effectiveActualUnits = Math.Max(1, actualUnits);
        var now = Environment.TickCount64;
        var cutoff = now - MinuteWindowDurationMs;

        while (channel.Window.Count > 0 && channel.Window.Peek().recordedAtMs <= cutoff)
            channel.Window.Dequeue();

        var otherUsed = 0;
        var previousUnits = 0;
        foreach (var (windowReservationId, _, windowUnits) in channel.Window)
        {
            if (windowReservationId == reservationId)
                previousUnits += windowUnits;
            else
                otherUsed += windowUnits;
        }

        if (previousUnits <= 0)
            previousUnits = effectiveActualUnits;

        if (previousUnits > actualMinuteLimit)
            return MainThreadDispatchOutcome.ExceededSingleBatchLimit;
        if (otherUsed + previousUnits > actualMinuteLimit)
            return MainThreadDispatchOutcome.ExceededWindowBudget;

        // Rotates the queue once to remove this reservation while keeping the order of the other
        // entries.
        var removeCount = channel.Window.Count;
        for (var index = 0; index < removeCount; index++)
        {
            var item = channel.Window.Dequeue();
            if (item.reservationId != reservationId)
                channel.Window.Enqueue(item);
        }
        channel.Window.Enqueue((reservationId, now, previousUnits));

        return MainThreadDispatchOutcome.Sent;
    }

    /// <summary>
    /// Removes every window entry with this id, rotating the queue once so that other entries keep
    /// their order.
    /// </summary>
    private static void ReleaseMinuteBudgetReservation(
        MinuteBudgetChannel channel,
        long reservationId)
    {
        if (reservationId <= 0)
            return;

        lock (Gate)
        {
            var count = channel.Window.Count;
            for (var index = 0; index < count; index++)
            {
                var item = channel.Window.Dequeue();
                if (item.reservationId != reservationId)
                    channel.Window.Enqueue(item);
            }
        }
    }

    /// <summary>
    /// DroppedBeforeSend gives the units back. SentOnWire restamps the reservation with the real
    /// send time and keeps its original units. Any other state leaves the reservation as it is.
    /// </summary>
    private static void OnMinuteBudgetWireDeliveryResolved(
        MinuteBudgetChannel channel,
        long reservationId,
        int actualUnits,
        OutboundWireDeliveryState state)
    {
        if (reservationId <= 0)
            return;
        if (state == OutboundWireDeliveryState.DroppedBeforeSend)
        {
            ReleaseMinuteBudgetReservation(channel, reservationId);
            return;
        }
        if (state != OutboundWireDeliveryState.SentOnWire)
            return;

        var now = Environment.TickCount64;
        var effectiveActualUnits = Math.Max(1, actualUnits);
        lock (Gate)
        {
            // 保留原预留成本，记账时间刷新为真实上线时刻。
            var count = channel.Window.Count;
            var preservedUnits = 0;
            for (var index = 0; index < count; index++)
            {
                var item = channel.Window.Dequeue();
                if (item.reservationId == reservationId)
                    preservedUnits = item.units;
                else
                    channel.Window.Enqueue(item);
            }
            channel.Window.Enqueue((reservationId, now, preservedUnits > 0
                ? preservedUnits
                : effectiveActualUnits));
        }
    }

    /// <summary>
    /// Up to three attempts for the server's minute rate-limit code. Window-full outcomes at
    /// dispatch requeue up to six extra times without consuming an attempt.
    /// RequestLocallyUnsatisfiable is returned whenever the request exceeds current limits at any
    /// check, so callers split it.
    /// </summary>
    private static async Task<(ResolveModelBindingsResponseDto? Response, bool RequestLocallyUnsatisfiable)>
        SendModelBindingsQueuedAsync(
            ResolveModelBindingsRequestDto req,
            int minuteUnits,
            int timeoutMs,
            RequestScope batchScope)
    {
        var windowRequeueCount = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (!IsScopeCurrent(batchScope))
                return (null, false);

            bool exceedsCurrentLimits;
            lock (Gate)
                exceedsCurrentLimits = DoesModelBindingRequestExceedCurrentLimitsLocked(req);
            if (exceedsCurrentLimits)
                return (null, RequestLocallyUnsatisfiable: true);

            // Re-evaluated under Gate both when budget is acquired and at dispatch, so limit
            // changes between those points are seen.
            bool WithinLimitsCheck()
            {
                return !DoesModelBindingRequestExceedCurrentLimitsLocked(req);
            }

            var (acquired, reservationId) = await AcquireMinuteBudgetAsync(
                ModelBindingBudget,
                minuteUnits,
                "resolve_model_bindings",
                limitMultiplier: 1,
                batchScope.SessionCt,
                WithinLimitsCheck).ConfigureAwait(false);
            if (!acquired)
                return (null, RequestLocallyUnsatisfiable: true);
            // The scope went stale while waiting for budget; the reservation is released so it
            // does not occupy the window.
            if (!IsScopeCurrent(batchScope))
            {
                ReleaseMinuteBudgetReservation(ModelBindingBudget, reservationId);
                return (null, false);
            }

            var (resp, outcome) = await SendRequestOnMainThreadAsync<ResolveModelBindingsRequestDto, ResolveModelBindingsResponseDto>(
                "resolve_model_bindings",
                req,
                timeoutMs,
                batchScope,
                () => CheckMainThreadLimitsAndWindowLocked(
                    ModelBindingBudget,
                    reservationId,
                    minuteUnits,
                    1,
                    WithinLimitsCheck),
                (wireState, _) => OnMinuteBudgetWireDeliveryResolved(
                    ModelBindingBudget,
                    reservationId,
                    minuteUnits,
                    wireState)).ConfigureAwait(false);
            if (outcome != MainThreadDispatchOutcome.Sent)
            {
                ReleaseMinuteBudgetReservation(ModelBindingBudget, reservationId);
                if (outcome == MainThreadDispatchOutcome.ExceededSingleBatchLimit)
                    return (null, RequestLocallyUnsatisfiable: true);
                if (outcome == MainThreadDispatchOutcome.ExceededWindowBudget &&
                    windowRequeueCount < 6)
                {
                    windowRequeueCount++;
                    // Undoes the loop increment so a window-full requeue does not use up one of
                    // the three rate-limit attempts.
                    attempt--;
                    continue;
                }
                return (null, false);
            }
            if (!IsScopeCurrent(batchScope))
                return (null, false);

            if (resp is { Success: false } &&
                string.Equals(resp.ErrorCode, "rate_limit_minute", StringComparison.OrdinalIgnoreCase) &&
                attempt < 2)
            {
                // Backoff is 1500 ms after the first rate-limit response and 3000 ms after the
                // second; a third is returned as is.
                var waitMs = 1500 * (attempt + 1);
                GameLog.I($"[ModelBindingClient] 服务端提示分钟频控，排队延后 {waitMs}ms 重试 (attempt={attempt + 1})");
                await Task.Delay(waitMs, batchScope.SessionCt).ConfigureAwait(false);
                continue;
            }

            return (resp, false);
        }

        return (null, false);
    }

    private static async Task<(ResolveRuntimeVisualResponseDto? Response, bool RequestLocallyUnsatisfiable)>
        SendSingleVisualQueuedAsync(
            ResolveRuntimeVisualRequestDto req,
            int timeoutMs,
            RequestScope batchScope)
    {
        var kind = req.Kind?.Trim() ?? string.Empty;
        var keyCount = req.Keys?.Count ?? 0;
        var targetUnit = string.IsNullOrWhiteSpace(req.TargetId) ? 0 : 1;
        var isPagedBatch = PagedOrBatchVisualKinds.Contains(kind);
        // 分页/批量类查询按 1 单位计入独立通道（上限 ×3），其余按 keys + TargetId 计。
        var minuteUnits = isPagedBatch ? 1 : Math.Max(1, keyCount + targetUnit);
        var channel = isPagedBatch ? PagedVisualBudget : OtherVisualBudget;
        var limitMultiplier = isPagedBatch ? 3 : 1;
        var tag = "rv:" + kind;

        try
        {
            var windowRequeueCount = 0;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (!IsScopeCurrent(batchScope))
                    return (null, false);

                bool exceedsCurrentLimits;
                lock (Gate)
                {
                    exceedsCurrentLimits = DoesVisualRequestExceedCurrentLimitsLocked(
                        req,
                        kind,
                        isPagedBatch,
                        minuteUnits,
                        limitMultiplier);
                }
                if (exceedsCurrentLimits)
                    return (null, RequestLocallyUnsatisfiable: true);

                bool WithinLimitsCheck()
                {
                    return !DoesVisualRequestExceedCurrentLimitsLocked(
                        req,
                        kind,
                        isPagedBatch,
                        minuteUnits,
                        limitMultiplier);
                }

                var (acquired, reservationId) = await AcquireMinuteBudgetAsync(
                    channel,
                    minuteUnits,
                    tag,
                    limitMultiplier,
                    batchScope.SessionCt,
                    WithinLimitsCheck).ConfigureAwait(false);
                if (!acquired)
                    return (null, RequestLocallyUnsatisfiable: true);
                if (!IsScopeCurrent(batchScope))
                {
                    ReleaseMinuteBudgetReservation(channel, reservationId);
                    return (null, false);
                }

                var (resp, outcome) = await SendRequestOnMainThreadAsync<ResolveRuntimeVisualRequestDto, ResolveRuntimeVisualResponseDto>(
                    "resolve_runtime_visual_request",
                    req,
                    timeoutMs,
                    batchScope,
                    () => CheckMainThreadLimitsAndWindowLocked(
                        channel,
                        reservationId,
                        minuteUnits,
                        limitMultiplier,
                        WithinLimitsCheck),
                    (wireState, _) => OnMinuteBudgetWireDeliveryResolved(
                        channel,
                        reservationId,
                        minuteUnits,
                        wireState)).ConfigureAwait(false);
                if (outcome != MainThreadDispatchOutcome.Sent)
                {
                    ReleaseMinuteBudgetReservation(channel, reservationId);
                    if (outcome == MainThreadDispatchOutcome.ExceededSingleBatchLimit)
                        return (null, RequestLocallyUnsatisfiable: true);
                    if (outcome == MainThreadDispatchOutcome.ExceededWindowBudget &&
                        windowRequeueCount < 6)
                    {
                        windowRequeueCount++;
                        attempt--;
                        continue;
                    }
                    return (null, false);
                }
                if (!IsScopeCurrent(batchScope))
                    return (null, false);

                if (resp is { Success: false } &&
                    string.Equals(resp.ErrorCode, "rate_limit_minute", StringComparison.OrdinalIgnoreCase) &&
                    attempt < 2)
                {
                    var waitMs = 1500 * (attempt + 1);
                    GameLog.I($"[ModelBindingClient] 视觉查询 kind={kind} 触达服务端分钟频控，延后 {waitMs}ms 重试 (attempt={attempt + 1})");
                    await Task.Delay(waitMs, batchScope.SessionCt).ConfigureAwait(false);
                    continue;
                }

                return (resp, false);
            }

            return (null, false);
        }
        catch (OperationCanceledException)
        {
            return (null, false);
        }
        catch (Exception ex)
        {
            GameLog.W($"[ModelBindingClient] ResolveRuntimeVisualAsync kind={kind} 异常: {ex.Message}");
            return (null, false);
        }
    }

    /// <summary>
    /// Holds the channel semaphore for the whole wait, so later callers queue behind it. Each pass
    /// under Gate rechecks per-request limits, rejects a cost above the whole minute limit, drops
    /// expired entries, and reserves if the cost fits; otherwise it sleeps and tries again.
    /// Cancellation surfaces as OperationCanceledException from WaitAsync, Task.Delay or the final
    /// throw.
    /// </summary>
    private static async Task<(bool Acquired, long ReservationId)> AcquireMinuteBudgetAsync(
        MinuteBudgetChannel channel,
        int requestedUnits,
        string tag,
        int limitMultiplier,
        CancellationToken ct,
        Func<bool>? isWithinPerRequestLimitsLocked = null)
    {
        var actualUnits = Math.Max(1, requestedUnits);

        await channel.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                int waitMs;
                int usedNow;
                int actualMinuteLimit;

                lock (Gate)
                {
                    if (isWithinPerRequestLimitsLocked is not null &&
                        !isWithinPerRequestLimitsLocked())
                    {
                        GameLog.I($"[ModelBindingClient] {tag} 单批规格超出最新服务端上限，未扣预算直接触发重切分");
                        return (false, 0);
                    }

                    var baseLimit = _hasServerLimits
                        ? Math.Max(1, _resolveMaxKeysPerMinute)
                        : DefaultResolveMaxKeysPerMinute;
                    actualMinuteLimit = Math.Max(1, baseLimit * Math.Max(1, limitMultiplier));
                    if (actualUnits > actualMinuteLimit)
                    {
                        GameLog.I($"[ModelBindingClient] {tag} 真实请求成本({actualUnits})超出当前分钟上限({actualMinuteLimit}/min)，拒绝截断记账并要求按新上限重切分");
                        return (false, 0);
                    }

                    var cutoff = now - MinuteWindowDurationMs;
                    while (channel.Window.Count > 0 && channel.Window.Peek().recordedAtMs <= cutoff)
                        channel.Window.Dequeue();

                    usedNow = 0;
                    foreach (var (_, _, units) in channel.Window)
                        usedNow += units;

                    if (usedNow + actualUnits <= actualMinuteLimit)
                    {
                        var reservationId = Interlocked.Increment(ref _budgetReservationSeq);
                        channel.Window.Enqueue((reservationId, now, actualUnits));
                        return (true, reservationId);
                    }

                    if (channel.Window.Count > 0)
                    {
                        var oldest = channel.Window.Peek();
                        // Sleeps until the oldest entry expires plus 50 ms, clamped to 50–60100
                        // ms. Example: oldest at 1000, now 30000 → 1000 + 60000 + 50 − 30000 =
                        // 31050 ms.
                        waitMs = (int)Math.Clamp(oldest.recordedAtMs + MinuteWindowDurationMs + 50 - now, 50, MinuteWindowDurationMs + 100);
                    }
                    else
                    {
                        waitMs = 200;
                    }
                }

                GameLog.I($"[ModelBindingClient] {tag} 触达每分钟预算({usedNow}+{actualUnits}>{actualMinuteLimit}/min)，排队延后 {waitMs}ms 发送（不丢请求）");
                await Task.Delay(waitMs, ct).ConfigureAwait(false);
            }

            ct.ThrowIfCancellationRequested();
            return (false, 0);
        }
        finally
        {
            channel.Lock.Release();
        }
    }

    /// <summary>
    /// 合并多次 <see cref="ResolveRuntimeVisualResponseDto"/> 响应：
    /// - <see cref="ResolveRuntimeVisualResponseDto.Portraits"/>、<see cref="ResolveRuntimeVisualResponseDto.SkillIcons"/>、
    ///   <see cref="ResolveRuntimeVisualResponseDto.BuffVisuals"/>、<see cref="ResolveRuntimeVisualResponseDto.Sounds"/>：
    ///   null 保留，非空字典做 key 覆盖合并（后请求 key 覆盖前请求同名 key）。
    /// - <see cref="ResolveRuntimeVisualResponseDto.ItemEntries"/>：null 保留，非空列表直接追加（保持请求顺序）。
    ///
    /// 这样调用方无需关心单次请求被批次拆分后的差异。
    /// </summary>
    private static ResolveRuntimeVisualResponseDto? MergeVisualResponses(
        ResolveRuntimeVisualResponseDto? acc,
        ResolveRuntimeVisualResponseDto next)
    {
        // The first response becomes the accumulator and is modified in place by every later
        // merge.
        if (acc == null)
            return next;

        // null 保留，非空字典做 key 覆盖合并
        if (next.Portraits is { Count: > 0 })
        {
            acc.Portraits ??= new Dictionary<string, ModelEntityViewDto>(StringComparer.Ordinal);
            foreach (var kv in next.Portraits)
                acc.Portraits[kv.Key] = kv.Value;
        }
        if (next.SkillIcons is { Count: > 0 })
        {
            acc.SkillIcons ??= new Dictionary<string, OfficialAssetRefDto>(StringComparer.Ordinal);
            foreach (var kv in next.SkillIcons)
                acc.SkillIcons[kv.Key] = kv.Value;
        }
        if (next.BuffVisuals is { Count: > 0 })
        {
            acc.BuffVisuals ??= new Dictionary<string, BuffVisualViewDto>(StringComparer.Ordinal);
            foreach (var kv in next.BuffVisuals)
                acc.BuffVisuals[kv.Key] = kv.Value;
        }
        if (next.Sounds is { Count: > 0 })
        {
            acc.Sounds ??= new Dictionary<string, ResolvedSoundClipDto>(StringComparer.Ordinal);
            foreach (var kv in next.Sounds)
                acc.Sounds[kv.Key] = kv.Value;
        }

        // null 保留，非空列表直接追加（保持请求顺序）
        if (next.ItemEntries is { Count: > 0 })
        {
            // Builds a new list rather than appending to the accumulator's existing one, so the
            // list object it held is not changed.
            var list = acc.ItemEntries != null
                ? new List<EncyclopediaItemViewDto>(acc.ItemEntries)
                : new List<EncyclopediaItemViewDto>();
            list.AddRange(next.ItemEntries);
            acc.ItemEntries = list;
        }

        return acc;
    }

    /// <summary>
    /// Trims, drops blanks and deduplicates case-insensitively, keeping the first spelling and the
    /// input order, with no cap; callers slice the result. Example: [" Walk", "walk", ""] →
    /// ["Walk"]; empty input → ["stand"].
    /// </summary>
    private static List<string> NormalizeAllActions(IEnumerable<string>? actions)
    {
        var unique = new List<string>();
        if (actions != null)
        {
            foreach (var a in actions)
            {
                if (!string.IsNullOrWhiteSpace(a))
                {
                    var t = a.Trim();
                    if (!unique.Contains(t, StringComparer.OrdinalIgnoreCase))
                        unique.Add(t);
                }
            }
        }
        if (unique.Count == 0)
            unique.Add("stand");

        return unique;
    }

    private static List<string> NormalizeActions(IEnumerable<string>? actions)
    {
        var maxActions = MaxActionsPerRequest;
        var unique = new List<string>(maxActions);
        if (actions != null)
        {
            foreach (var a in actions)
            {
                if (!string.IsNullOrWhiteSpace(a))
                {
                    var t = a.Trim();
                    if (!unique.Contains(t, StringComparer.OrdinalIgnoreCase))
                    {
                        unique.Add(t);
                        if (unique.Count >= maxActions)
                            break;
                    }
                }
            }
        }
        if (unique.Count == 0)
            unique.Add("stand");

        return unique;
    }

    /// <summary>
    /// Actions is the union of actions still to send for one token. Each waiter holds the actions
    /// it still needs, and FlushAsync attaches its callback to a batch once that set becomes empty.
    /// </summary>
    private sealed class PendingTokenRequest
    {
        public readonly HashSet<string> Actions =
            new(StringComparer.OrdinalIgnoreCase);

        public readonly List<(HashSet<string> Actions, Action Callback)> Waiters = new();
    }

    /// <summary>
    /// 在主线程（Godot MainLoop）上发送请求；从其他线程调用时经 <c>Callable.CallDeferred</c> 投递一次。
    /// 发送前在持 <c>Gate</c> 锁的情况下执行 <paramref name="checkLimitsAndWindowLocked"/>，
    /// 若返回 <see cref="MainThreadDispatchOutcome.ExceededSingleBatchLimit"/> 或
    /// <see cref="MainThreadDispatchOutcome.ExceededWindowBudget"/> 则不发送，
    /// 由调用方执行补偿记账 / 重切分。
    /// </summary>
    private static Task<(TResp? Response, MainThreadDispatchOutcome Outcome)> SendRequestOnMainThreadAsync<TReq, TResp>(
        string msgType,
        TReq req,
        int timeoutMs,
        RequestScope scope,
        Func<MainThreadDispatchOutcome>? checkLimitsAndWindowLocked = null,
        Action<OutboundWireDeliveryState, long>? onWireDeliveryResolved = null)
        where TReq : class
        where TResp : class
    {
        // The scope is checked here and again on the main thread just before sending.
        if (!IsScopeCurrent(scope))
            return Task.FromResult((default(TResp), MainThreadDispatchOutcome.NotDispatched));

        // 非主线程：回主线程投递一次后再发送。
        if (Engine.GetMainLoop() is SceneTree && OS.GetThreadCallerId() != OS.GetMainThreadId())
        {
            var tcs = new TaskCompletionSource<(TResp? Response, MainThreadDispatchOutcome Outcome)>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            Callable.From(() =>
            {
                var net = NetworkAutoload.Instance;
                if (net is null || !net.IsOpen || !IsScopeCurrent(scope))
                {
                    tcs.TrySetResult((default, MainThreadDispatchOutcome.NotDispatched));
                    return;
                }

                // The limits and window check runs on the main thread right before sending, so it
                // sees the window as it is at actual dispatch.
                if (checkLimitsAndWindowLocked is not null)
                {
                    MainThreadDispatchOutcome gate;
                    lock (Gate)
                    {
                        gate = checkLimitsAndWindowLocked();
                    }
                    if (gate != MainThreadDispatchOutcome.Sent)
                    {
                        tcs.TrySetResult((default, gate));
                        return;
                    }
                }
                // The send task is not awaited here; its continuation forwards fault, cancellation
                // or result to the TaskCompletionSource. DispatchedToNetwork false maps to
                // NotDispatched.
                _ = net.SendRequestDetailedAsync<TReq, TResp>(
                        msgType,
                        req,
                        timeoutMs,
                        scope.SessionCt,
                        scope.ExpectedConnGen,
                        onWireDeliveryResolved)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted && task.Exception != null)
                        {
                            tcs.TrySetException(task.Exception.InnerExceptions);
                        }
                        else if (task.IsCanceled)
                        {
                            tcs.TrySetCanceled();
                        }
                        else
                        {
                            var sendResult = task.Result;
                            var outcome = sendResult.DispatchedToNetwork
                                ? MainThreadDispatchOutcome.Sent
                                : MainThreadDispatchOutcome.NotDispatched;
                            tcs.TrySetResult((sendResult.Response, outcome));
                        }
                    }, TaskScheduler.Default);
            }).CallDeferred();

            return tcs.Task;
        }

        var sameThreadNet = NetworkAutoload.Instance;
        if (sameThreadNet is null || !sameThreadNet.IsOpen || !IsScopeCurrent(scope))
            return Task.FromResult((default(TResp), MainThreadDispatchOutcome.NotDispatched));

        if (checkLimitsAndWindowLocked is not null)
        {
            MainThreadDispatchOutcome gate;
            lock (Gate)
                gate = checkLimitsAndWindowLocked();
            if (gate != MainThreadDispatchOutcome.Sent)
                return Task.FromResult((default(TResp), gate));
        }

        return sameThreadNet
            .SendRequestDetailedAsync<TReq, TResp>(
                msgType,
                req,
                timeoutMs,
                scope.SessionCt,
                scope.ExpectedConnGen,
                onWireDeliveryResolved)
            .ContinueWith(
                task =>
                {
                    // A fault is rethrown as the task's AggregateException, and cancellation
                    // becomes TaskCanceledException, which the callers' OperationCanceledException
                    // handlers catch.
                    if (task.IsFaulted && task.Exception != null)
                        throw task.Exception;
                    if (task.IsCanceled)
                        throw new TaskCanceledException(task);
                    var sendResult = task.Result;
                    var outcome = sendResult.DispatchedToNetwork
                        ? MainThreadDispatchOutcome.Sent
                        : MainThreadDispatchOutcome.NotDispatched;
                    return (sendResult.Response, outcome);
                },
                TaskScheduler.Default);
    }

    /// <summary>
    /// With a SceneTree the action is always deferred to the main loop, even when already on the
    /// main thread; otherwise it runs inline.
    /// </summary>
    private static void DispatchMainThread(Action action)
    {
        if (Engine.GetMainLoop() is SceneTree)
        {
            Callable.From(action).CallDeferred();
        }
        else
        {
            action();
        }
    }
}
