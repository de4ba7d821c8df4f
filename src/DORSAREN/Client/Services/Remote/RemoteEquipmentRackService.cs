using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Client.Services.Remote;

/// <summary>
/// Sends equipment-preset ("rack") requests; a retried mutation reuses its RequestId and late
/// results are dropped.
/// </summary>
public sealed class RemoteEquipmentRackService : IEquipmentRackService
{
    // Session-guarded request-id reuse for retry idempotency.
    // Same business intent (same session) → same RequestId until a terminal result.
    private static readonly object _pendingRackSync = new();

    /// <summary>
    /// Pending intents keyed by a stable business key (not raw RequestId).
    /// </summary>
    private static readonly Dictionary<string, (string ReqId, bool? SwapExpectedRackEmpty)> _pendingRackRequestIds =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The account and token that the pending map belongs to; read and written only under
    /// _pendingRackSync.
    /// </summary>
    private static long? _pendingRackAcc;
    private static string _pendingRackTok;

    /// <summary>
    /// swap_set is keyed only by character and set, so a retry with a different ExpectedRackEmpty
    /// still maps to the same pending intent. Example: character 7, set 2 gives "swap_set:7:2".
    /// </summary>
    private static string BuildPendingKey(EquipmentRackRequestDto r)
    {
        if (string.Equals(r.Operation, "swap_set", StringComparison.Ordinal))
        {
            return $"swap_set:{r.CharacterId}:{r.SetIndex}";
        }

        // Any other operation includes every field and precondition in its key; a null
        // precondition becomes an empty segment, so changing any of them counts as a new intent.
        return
            $"{r.Operation}:{r.CharacterId}:{r.SetIndex}:{r.TargetSetIndex}:{r.Part}:{r.Page}:{r.Slot}:" +
            $"{r.ExpectedUid?.ToString() ?? ""}:{r.ExpectedItemId?.ToString() ?? ""}:{r.ExpectedWornEmpty?.ToString() ?? ""}:" +
            $"{r.ExpectedRackUid?.ToString() ?? ""}:{r.ExpectedRackItemId?.ToString() ?? ""}:{r.ExpectedRackEmpty?.ToString() ?? ""}:" +
            $"{r.ExpectedTargetRackUid?.ToString() ?? ""}:{r.ExpectedTargetRackItemId?.ToString() ?? ""}:{r.ExpectedTargetRackEmpty?.ToString() ?? ""}";
    }

    /// <summary>
    /// Caller must hold _pendingRackSync. When the session changes, all pending ids are dropped so
    /// an old id is never reused under a new login.
    /// </summary>
    private static void EnsureSessionLocked(long? acc, string tok)
    {
        if (_pendingRackAcc != acc || !string.Equals(_pendingRackTok, tok, StringComparison.Ordinal))
        {
            _pendingRackAcc = acc;
            _pendingRackTok = tok;
            _pendingRackRequestIds.Clear();
        }
    }

    /// <summary>
    /// Removes the entry only if it still holds this exact RequestId in the same session, so a
    /// newer id stored under the same key is left in place.
    /// </summary>
    private static void ClearPendingRequestId(long? acc, string tok, string pendingKey, string reqId)
    {
        lock (_pendingRackSync)
        {
            if (_pendingRackAcc == acc &&
                string.Equals(_pendingRackTok, tok, StringComparison.Ordinal) &&
                _pendingRackRequestIds.TryGetValue(pendingKey, out var entry) &&
                string.Equals(entry.ReqId, reqId, StringComparison.Ordinal))
            {
                _pendingRackRequestIds.Remove(pendingKey);
            }
        }
    }

    public async Task<bool> ExecuteAsync(EquipmentRackRequestDto request)
    {
        var net = NetworkAutoload.Instance;
        if (ClientStore.Instance?.IsLoggedIn != true || net?.IsOpen != true)
            return false;

        // The session is captured before sending so the response can be checked against it and
        // applied to it.
        var (reqAcc, reqTok) = StateApplier.CaptureCurrentSession();
        var isMutating = !string.Equals(request.Operation, "query", StringComparison.Ordinal);
        string pendingKey = null;
        string resolvedReqId = null;
        if (isMutating)
        {
            // Only non-query mutations participate in idempotent RequestId reuse.
            pendingKey = BuildPendingKey(request);
            bool isSwapSet = string.Equals(request.Operation, "swap_set", StringComparison.Ordinal);
            lock (_pendingRackSync)
            {
                EnsureSessionLocked(reqAcc, reqTok);
                var hadPending = _pendingRackRequestIds.TryGetValue(pendingKey, out var pendingEntry) &&
                                 !string.IsNullOrEmpty(pendingEntry.ReqId);
                // A caller's id that differs from the pending one replaces the pending entry,
                // along with its recorded precondition.
                if (!string.IsNullOrWhiteSpace(request.RequestId))
                {
                    // Caller-supplied RequestId passes through (reused only if it matches the pending intent)
                    resolvedReqId = request.RequestId.Trim();
                    if (hadPending && string.Equals(resolvedReqId, pendingEntry.ReqId, StringComparison.Ordinal))
                    {
                        if (isSwapSet)
                        {
                            // A retry with the same RequestId carries the precondition recorded with it.
                            request.ExpectedRackEmpty = pendingEntry.SwapExpectedRackEmpty;
                        }
                    }
                    else
                    {
                        _pendingRackRequestIds[pendingKey] = (
                            resolvedReqId,
                            isSwapSet ? request.ExpectedRackEmpty : null);
                    }
                }
                else if (hadPending)
                {
                    resolvedReqId = pendingEntry.ReqId;
                    if (isSwapSet)
                    {
                        // Same rule: the reused RequestId keeps its recorded precondition.
                        request.ExpectedRackEmpty = pendingEntry.SwapExpectedRackEmpty;
                    }
                }
                else
                {
                    // Only a new intent gets a fresh id; it stays pending until a response arrives
                    // or the session changes.
                    resolvedReqId = Guid.NewGuid().ToString("N");
                    _pendingRackRequestIds[pendingKey] = (
                        resolvedReqId,
                        isSwapSet ? request.ExpectedRackEmpty : null);
                }
            }

            // Set outside the lock; query requests keep whatever RequestId they came with.
            request.RequestId = resolvedReqId;
        }

        var res = await net.SendRequestAsync<EquipmentRackRequestDto, EquipmentRackResponseDto>(
            "equipment_rack_request",
            request);

        // Session guard: if the player logged out or switched account while the request
        // was in flight, drop the response so it is not applied to the new session.
        if (!StateApplier.IsCurrentSession(reqAcc, reqTok))
        {
            // Entry is cleared for the old session only; on a changed session EnsureSessionLocked
            // would already have emptied the map.
            if (isMutating && pendingKey != null && resolvedReqId != null)
                ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedReqId);
            return false;
        }

        // A null response (treated here as a timeout) keeps the pending id, so a retry sends the
        // same RequestId again.
        if (res == null)
        {
            Feedback.Emit(FeedbackEvent.Fail, "装备方案", "网络请求超时，请稍后重试");
            return false;
        }

        // Terminal result: clear pending so superseded RequestId does not accumulate.
        if (isMutating && pendingKey != null && resolvedReqId != null)
            ClearPendingRequestId(reqAcc, reqTok, pendingKey, resolvedReqId);

        if (!res.Success)
        {
            // A failed response may still carry the server's state; apply it so the UI
            // matches the server.
            if (res.State != null || res.Character != null || res.Inventory != null)
                StateApplier.ApplyEquipmentRacks(res, reqAcc, reqTok);
            Feedback.Emit(FeedbackEvent.Fail, "装备方案", res.Reason ?? "操作失败");
            return false;
        }

        StateApplier.ApplyEquipmentRacks(res, reqAcc, reqTok);
        GameLog.D($"[EquipmentRack] applied operation={request.Operation} set={request.SetIndex} part={request.Part}");
        return true;
    }
}
