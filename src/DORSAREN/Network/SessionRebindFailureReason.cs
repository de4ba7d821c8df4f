/*
 * Why a session token rebind failed; None, zero, means no failure.
 */
namespace DORSAREN.Network;

/// <summary>会话令牌重绑失败原因。</summary>
public enum SessionRebindFailureReason
{
    None = 0,
    SessionRevokedOrReplaced,
    IdentityOrOriginMismatch,
}
