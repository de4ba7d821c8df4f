/*
 * Default buffer sizes, queue limits and per-frame dispatch budgets for the client WebSocket
 * transport, as an immutable record whose variants can be made with "with".
 */
namespace DORSAREN.Network
{
    /// <summary>
    /// 客户端 WebSocket 传输默认值。
    /// </summary>
    public sealed record ClientWebSocketOptions(
        int InboundBufferBytes = 8388608,
        int OutboundBufferBytes = 1048576,
        int MaxQueuedPackets = 512,
        int MaxInboundQueueCount = 512,
        int MaxInboundQueueBytes = 24 * 1024 * 1024,
        int MaxOutboundQueueCount = 256,
        int MaxOutboundQueueBytes = 8 * 1024 * 1024,
        int MaxPullPacketsPerFrame = 64,
        int MaxDispatchPacketsPerFrame = 32,
        int MaxDispatchBytesPerFrame = 2 * 1024 * 1024,
        long FrameDispatchBudgetMs = 6)
    {
        public static ClientWebSocketOptions Default { get; } = new();

        /// <summary>
        /// Widened to long before adding so two large int sizes cannot overflow; with the defaults
        /// it is 8388608 + 1048576 = 9437184.
        /// </summary>
        public long TotalPeerBufferBytes => (long)InboundBufferBytes + OutboundBufferBytes;
    }
}
