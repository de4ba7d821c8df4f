/*
 * Cancels story playback on the client and the server, and throttles how often the visible world
 * viewport is reported. The abort path resets local playback first, then sends an abort request
 * with AbortAllActive set. It records the runs the server reports as aborted in _abortedRunIds
 * and, on success, clears tutorial guidance and any active battle. WorldViewPublishThrottle is
 * driven entirely by its caller: TryBeginSend decides whether a viewport goes out now or is parked
 * as the single pending item. Each finished request must be reported through CompleteSend, which
 * may release the parked viewport; all times are caller-supplied milliseconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Client.Services;
using DORSAREN.Client.Services.Remote;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Common;
using Lordemex.SharedLogic.Network.Dto.Save;
using Lordemex.SharedLogic.Network.Dto.Content;
#nullable enable

namespace Lordemex.Client.ContentPlay;

public partial class ContentPlayer : Node
{
    /// <summary>
    /// _aborting stays raised for the whole call, and the finally block clears it and
    /// _activeAbortTask on every exit. Exceptions are logged by message only and not rethrown.
    /// </summary>
    private async Task AbortContentRunTask(bool silentToast)
    {
        _aborting = true;
        try
        {
            // Local state is reset before any network call, so playback stops even if the request
            // fails; a blank returned id is sent as null.
            var primaryRunId = ResetLocalPlaybackStateForAbort();
            if (!silentToast) ToastManager.Instance?.ShowToast("剧情", "已中断剧情演播", 2.5f, 0.4f);
            // Looks the autoload up by scene path and falls back to the static instance; if
            // neither exists, only the local reset happens.
            var abortNetwork = GetNodeOrNull<NetworkAutoload>("/root/NetworkAutoload") ?? NetworkAutoload.Instance;
            if (abortNetwork != null)
            {
                var dto = new ContentRunAbortRequestDto
                {
                    RunId = string.IsNullOrWhiteSpace(primaryRunId) ? null : primaryRunId,
                    AbortAllActive = true
                };
                var resp = await abortNetwork.SendRequestAsync<ContentRunAbortRequestDto, ContentRunAbortResponseDto>(
                    "content_run_abort_request", dto, 5000);
                // Epoch entries take precedence and AbortedRunIds is read only when they are
                // absent. Each pair with a non-blank id and epoch is stored under the key
                // RunInstanceKey builds from both.
                if (resp?.AbortedRunEpochs != null)
                {
                    foreach (var kv in resp.AbortedRunEpochs)
                    {
                        if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                            _abortedRunIds.Add(RunInstanceKey(kv.Key, kv.Value));
                    }
                }
                else if (resp?.AbortedRunIds != null)
                {
                    foreach (var abortedRunId in resp.AbortedRunIds)
                    {
                        if (!string.IsNullOrWhiteSpace(abortedRunId))
                            _abortedRunIds.Add(abortedRunId);
                    }
                }
                GameLog.I($"[ContentPlayer] 剧情中断完成 primaryRun={primaryRunId} silent={silentToast} ok={resp?.Ok} abortedCount={resp?.AbortedCount} err={resp?.Error}");

                // Guide and battle teardown happens only when the server reports Ok; a null or
                // failed response leaves them in place.
                if (resp?.Ok == true)
                {
                    TutorialGuideManager.Instance?.ClearGuide();
                    var ra = ServiceLocator.Get<IBattleService>() as RemoteBattleService;
                    if (ra != null && ra.IsInBattle)
                    {
                        ra.ClearBattleOnNarrativeAbort();
                        SceneManager.Instance?.ExitBattle();
                    }
                }
            }
        }
        catch (Exception ex) { GameLog.E($"[ContentPlayer] 剧情中断异常: {ex.Message}"); }
        finally
        {
            _aborting = false;
            _activeAbortTask = null;
        }
    }
}

/// <summary>
/// 世界视口上报节流器。
/// 作用域变化、首次上报或视口尺寸变化时立即发送；视口未变化时丢弃待发项；
/// 有请求在途时只保留最新的待发视口；否则按最小间隔或最小位移放行。
/// </summary>
public sealed class WorldViewPublishThrottle
{
    /// <summary>
    /// With the defaults, a same-size pan is sent once 120 ms have passed since the last send, or
    /// once the origin has moved at least 24 px.
    /// </summary>
    public const long DefaultMinIntervalMs = 120;
    public const float DefaultMinMovePx = 24f;

    private readonly long _minIntervalMs;
    private readonly float _minMovePx;

    private Rect2? _lastSentRect;
    private string _sentScope = "";
    private long _lastSentMs = long.MinValue;

    /// <summary>
    /// Counts dispatched sends not yet completed. The pending fields hold only the newest deferred
    /// viewport, overwritten by each later call.
    /// </summary>
    private int _inFlightCount;
    private string _pendingScope = "";
    private Rect2? _pendingRect;

    public WorldViewPublishThrottle(long minIntervalMs = DefaultMinIntervalMs, float minMovePx = DefaultMinMovePx)
    {
        // Negative arguments clamp to zero; with a zero interval, any time not earlier than the
        // last send passes the interval check.
        _minIntervalMs = Math.Max(0, minIntervalMs);
        _minMovePx = Math.Max(0f, minMovePx);
    }

    public bool IsInFlight => _inFlightCount > 0;

    public bool HasPending => _pendingRect.HasValue;

    public Rect2? LastSentView => _lastSentRect;
    public string LastSentScope => _sentScope;

    /// <summary>
    /// Forgets scope, last view, pending item and in-flight count, so the next TryBeginSend counts
    /// as a first send.
    /// </summary>
    public void Reset()
    {
        _sentScope = "";
        _lastSentRect = null;
        _lastSentMs = long.MinValue;
        _inFlightCount = 0;
        _pendingScope = "";
        _pendingRect = null;
    }

    public bool TryBeginSend(string scopeToken, Rect2 rect, long nowMs, out string sendScope, out Rect2 sendRect)
    {
        sendScope = "";
        sendRect = default;
        if (string.IsNullOrWhiteSpace(scopeToken)) return false;

        var scopeChanged = !string.Equals(_sentScope, scopeToken, StringComparison.Ordinal);
        var firstState = !_lastSentRect.HasValue;
        var sizeChanged = _lastSentRect.HasValue && (!Mathf.IsEqualApprox(_lastSentRect.Value.Size.X, rect.Size.X) || !Mathf.IsEqualApprox(_lastSentRect.Value.Size.Y, rect.Size.Y));
        // A scope change, first send or resize skips both the in-flight wait and the
        // interval/distance test, so it can go out while another request is outstanding.
        if (scopeChanged | firstState | sizeChanged)
        {
            CommitDispatch(scopeToken, rect, nowMs, out sendScope, out sendRect);
            return true;
        }

        // An identical view is not resent and also cancels any pending item, since that view was
        // already sent.
        if (_lastSentRect!.Value == rect)
        {
            _pendingRect = null;
            _pendingScope = "";
            return false;
        }

        // While a request is out, the call only replaces the pending item, which CompleteSend may
        // release later.
        if (_inFlightCount > 0)
        {
            _pendingScope = scopeToken;
            _pendingRect = rect;
            return false;
        }
        // Example with defaults: last send at 1000 ms at (0,0); at 1050 the origin is (10,0), idle
        // 50 < 120 and move 10 < 24, so it is parked. At 1130, idle 130 ≥ 120 and it is sent.
        var idle = _lastSentMs == long.MinValue ? long.MaxValue : nowMs - _lastSentMs;
        {
            var move = rect.Position.DistanceTo(_lastSentRect!.Value.Position);
            if (idle >= _minIntervalMs || move >= _minMovePx)
            {
                CommitDispatch(scopeToken, rect, nowMs, out sendScope, out sendRect);
                return true;
            }
        }

        // A throttled view is parked; it goes out only on a later TryBeginSend or CompleteSend
        // call that passes the checks.
        _pendingScope = scopeToken;
        _pendingRect = rect;
        return false;
    }

    /// <summary>
    /// Call once per finished send. It returns true only when no request remains outstanding and
    /// the pending view passes the same tests as TryBeginSend. The caller must then send nextRect
    /// and call CompleteSend again for it.
    /// </summary>
    public bool CompleteSend(long nowMs, out string nextScope, out Rect2 nextRect)
    {
        nextScope = "";
        nextRect = default;
        if (_inFlightCount > 0) _inFlightCount--;

        if (_inFlightCount > 0 || !_pendingRect.HasValue || string.IsNullOrWhiteSpace(_pendingScope)) return false;

        var scope = _pendingScope;
        var rect = _pendingRect.Value;
        var scopeChanged = !string.Equals(_sentScope, scope, StringComparison.Ordinal);
        var firstState = !_lastSentRect.HasValue;
        var sizeChanged = _lastSentRect.HasValue && (!Mathf.IsEqualApprox(_lastSentRect.Value.Size.X, rect.Size.X) || !Mathf.IsEqualApprox(_lastSentRect.Value.Size.Y, rect.Size.Y));
        if (!scopeChanged && !firstState && _lastSentRect!.Value == rect)
        {
            _pendingRect = null;
            _pendingScope = "";
            return false;
        }
        if (scopeChanged || firstState || sizeChanged)
        {
            CommitDispatch(scope, rect, nowMs, out nextScope, out nextRect);
            return true;
        }
        var idle = _lastSentMs == long.MinValue ? long.MaxValue : nowMs - _lastSentMs;
        var move = rect.Position.DistanceTo(_lastSentRect!.Value.Position);
        if (idle >= _minIntervalMs || move >= _minMovePx)
        {
            CommitDispatch(scope, rect, nowMs, out nextScope, out nextRect);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every dispatch records what was sent and when, clears the pending item and increments the
    /// in-flight count; the out values are what the caller must send.
    /// </summary>
    private void CommitDispatch(string scopeToken, Rect2 rect, long nowMs, out string sendScope, out Rect2 sendRect)
    {
        _sentScope = scopeToken;
        _lastSentRect = rect;
        _lastSentMs = nowMs;
        _pendingScope = "";
        _pendingRect = null;
        _inFlightCount++;
        sendScope = scopeToken;
        sendRect = rect;
    }
}
