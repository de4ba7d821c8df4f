/*
 * Final result of a reconnect loop; Reconnected, zero, is the default.
 */
namespace DORSAREN.Network;

/// <summary>重连循环的最终结果。</summary>
public enum ReconnectLoopOutcome
{
    Reconnected = 0,
    Cancelled,
    TimedOut,
    NoSession,
    FatalSessionInvalid,
}
