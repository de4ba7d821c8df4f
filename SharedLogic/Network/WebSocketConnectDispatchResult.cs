namespace Lordemex.SharedLogic.Network;

/// <summary>What a WebSocket Connect call did with the request.</summary>
public enum WebSocketConnectDispatchResult
{
    SupersededOrRejected,
    QueuedToMainThread,
    DeferredBehindRemoteClose,
    StartedNewConnection,
    /// <summary>Names callers use for a connect that started at once.</summary>
    Dispatched = StartedNewConnection,
    Immediate = StartedNewConnection,
}
