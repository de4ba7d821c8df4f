/*
 * Runs one reconnect attempt for the client's reconnect logic. It checks the stored session token
 * and its origin against a fresh session snapshot, then sends a reconnect request through the
 * owning NetworkAutoload. The response is mapped to a ReconnectRpcOutcome status. A successful
 * response is kept in the LastSuccess members. Cancellation, server errors and unparseable replies
 * consume the response's order sequence and clear any pending reconnect target in the authority
 * move order. Delays, progress and errors pass straight to Task.Delay, the owner's status signal
 * and the game log.
 */
using Godot;
using System;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Auth;
using Lordemex.SharedLogic.Network.Serialization;
namespace DORSAREN.Autoload
{
    public partial class NetworkAutoload : Node
    {
        private sealed partial class NetworkReconnectTransport : IClientReconnectTransport
        {
            /// <summary>
            /// A missing or foreign session is fatal, while timeouts, revoked snapshots and bad
            /// payloads are transient. Server errors take the classifier's status, and cancellation
            /// is rethrown rather than returned.
            /// </summary>
            public async Task<ReconnectRpcOutcome> SendReconnectRpcAsync(long attemptGen, int timeoutMs, CancellationToken ct)
            {
                string token = ClientStore.Instance?.SessionToken;
                if (string.IsNullOrEmpty(token))
                {
                    return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.FatalSessionInvalid, "本地会话已清空");
                }
                if (!IsSessionOriginMatchingCurrentServer)
                {
                    return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.FatalSessionInvalid, "会话源站与当前服务器不匹配");
                }

                // The snapshot is taken before the request, so a success records the same session
                // state that was checked here.
                SessionGenSnapshot sessionSnapshot = RuntimeDataStore.CaptureSessionSnapshot();
                // An empty snapshot, or a token differing by ordinal comparison, means the session
                // changed after the token was read. The transport is force-closed with code 1000
                // for this attempt generation.
                if (!sessionSnapshot.HasToken || !string.Equals(sessionSnapshot.SessionToken, token, StringComparison.Ordinal))
                {
                    ForceAbortTransport(1000, "reconnect_session_revoked", attemptGen);
                    return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.TransientFailure, "会话快照已撤销或变更");
                }

                GameMessage response = await _owner.SendRequestRawAsync<ReconnectRequestDto>(
                    "reconnect_request",
                    new ReconnectRequestDto { SessionToken = token },
                    timeoutMs,
                    ct,
                    attemptGen);

                // A response can still arrive after cancellation. Its order sequence is consumed
                // and any pending target cleared before throwing, so nothing stays queued for an
                // abandoned attempt.
                if (ct.IsCancellationRequested)
                {
                    if (response is not null)
                    {
                        long cancelledOrderSeq = _owner.ConsumeReconnectResponseOrderSeq(attemptGen, response.Seq);
                        // Only a positive sequence has a pending target to clear.
                        if (cancelledOrderSeq > 0L)
                        {
                            _owner._authorityMoveOrder.ClearPendingReconnectTarget(attemptGen, cancelledOrderSeq);
                        }
                    }
                    ct.ThrowIfCancellationRequested();
                }

                // A null response with no cancellation counts as a timeout.
                if (response is null)
                {
                    return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.TransientFailure, "重连请求超时");
                }

                if (response.Type == "error")
                {
                    long errorOrderSeq = _owner.ConsumeReconnectResponseOrderSeq(attemptGen, response.Seq);
                    if (errorOrderSeq > 0L)
                    {
                        _owner._authorityMoveOrder.ClearPendingReconnectTarget(attemptGen, errorOrderSeq);
                    }
                    TryParseError(response, out int errorCode, out string errorMessage);
                    ReconnectAttemptRpcStatus status = ReconnectErrorClassifier.ClassifyReconnectError(errorCode, errorMessage);
                    // For example, code 7 with a blank message gives "重连错误(7)", and with message
                    // "x" gives "[7] x".
                    string message = string.IsNullOrWhiteSpace(errorMessage) ? $"重连错误({errorCode})" : $"[{errorCode}] {errorMessage}";
                    return new ReconnectRpcOutcome(status, message);
                }

                // The sequence is consumed before parsing, so both the success and failure
                // branches below hold it.
                long orderSeq = _owner.ConsumeReconnectResponseOrderSeq(attemptGen, response.Seq);
                ReconnectResponseDto dto = NetworkSerializer.DeserializePayload<ReconnectResponseDto>(response.Payload);
                // A null DTO from a failed parse and Success false both fall through to the
                // transient failure.
                if (dto is not null && dto.Success)
                {
                    // The Succeeded outcome carries no payload, so the data stays on the
                    // transport, tagged with its generation and order sequence.
                    LastSuccessDto = dto;
                    LastSuccessAttemptGen = attemptGen;
                    LastSuccessOrderSeq = orderSeq;
                    LastSuccessSessionSnapshot = sessionSnapshot;
                    return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.Succeeded, null);
                }

                // On success the pending target is left in place; it is cleared only here on
                // failure.
                if (orderSeq > 0L)
                {
                    _owner._authorityMoveOrder.ClearPendingReconnectTarget(attemptGen, orderSeq);
                }
                return new ReconnectRpcOutcome(ReconnectAttemptRpcStatus.TransientFailure, "重连响应解析失败");
            }

            public Task DelayAsync(int milliseconds, CancellationToken ct)
            {
                // A cancelled token ends the wait by throwing instead of completing.
                return Task.Delay(milliseconds, ct);
            }

            public void ReportProgress(int attempt, long elapsedMs, long totalTimeoutMs, string message)
            {
                _owner.EmitReconnectStatus(message);
            }

            public void ReportError(string message)
            {
                // Errors go to the game error log with a source prefix and are not emitted as
                // reconnect status.
                GameLog.E("[NetworkAutoload] " + message);
            }
        }
    }
}
