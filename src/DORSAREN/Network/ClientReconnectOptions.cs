/*
 * Immutable reconnect timing settings. Every parameter has a default, so callers name only the
 * values they change.
 */
namespace DORSAREN.Network
{
    public sealed record ClientReconnectOptions(
        int InitialBackoffMs = 1000,
        int MaxBackoffMs = 5000,
        long TotalTimeoutMs = 120_000,
        long OpenWaitTimeoutMs = 5_000,
        int OpenPollIntervalMs = 100,
        int RpcTimeoutMs = 5_000,
        long ClosingStallTimeoutMs = 10_000);
}
