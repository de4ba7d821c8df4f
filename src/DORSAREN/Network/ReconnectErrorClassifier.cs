/*
 * Sorts a reconnect_request error into fatal or transient. The Unauthorized, account-not-found and
 * account-banned codes are fatal. For any other code the message is fatal only when it names a
 * session or token and also says invalid or expired. Everything else, null or blank messages
 * included, is transient.
 */
using System;
using Lordemex.SharedLogic.Network;

namespace DORSAREN.Network;

/// <summary>
/// 把 reconnect_request 的服务端错误分为会话失效（不再重试）与瞬态失败（继续重试）。
/// </summary>
public static class ReconnectErrorClassifier
{
    public static ReconnectAttemptRpcStatus ClassifyReconnectError(int code, string message)
    {
        if (code == (int)ErrorCode.Unauthorized
            || code == (int)ErrorCode.LoginAccountNotFound
            || code == (int)ErrorCode.LoginAccountBanned)
        {
            return ReconnectAttemptRpcStatus.FatalSessionInvalid;
        }

        // Without a known code the text decides: only an explicit invalid or expired session is fatal.
        if (!string.IsNullOrWhiteSpace(message)
            && (message.Contains("session", StringComparison.OrdinalIgnoreCase)
                || message.Contains("token", StringComparison.OrdinalIgnoreCase)
                || message.Contains("会话", StringComparison.Ordinal))
            && (message.Contains("invalid", StringComparison.OrdinalIgnoreCase)
                || message.Contains("expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("失效", StringComparison.Ordinal)
                || message.Contains("过期", StringComparison.Ordinal)))
        {
            return ReconnectAttemptRpcStatus.FatalSessionInvalid;
        }

        // For example, an unknown code with the message "session timeout" lands here, since the
        // message names a session but says neither invalid nor expired.
        return ReconnectAttemptRpcStatus.TransientFailure;
    }
}
