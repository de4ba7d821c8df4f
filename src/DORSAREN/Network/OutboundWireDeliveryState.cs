/*
 * None aliases Pending, so both name the zero, not-yet-sent state.
 */
namespace DORSAREN.Network;

/// <summary>出站消息的送达状态：待发(None)只能转入一次 SentOnWire 或 DroppedBeforeSend。</summary>
public enum OutboundWireDeliveryState
{
    Pending = 0,
    None = Pending,
    SentOnWire = 1,
    DroppedBeforeSend = 2,
}
