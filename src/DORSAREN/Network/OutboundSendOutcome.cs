/*
 * Classifies one outbound send; Ok and SentOnWire are aliases of Success, so all three compare
 * equal at zero.
 */
namespace DORSAREN.Network;

/// <summary>单包出站发送结果；Success/Ok/SentOnWire 同义，PermanentError 由 flush 按永久失败处理。</summary>
public enum OutboundSendOutcome
{
    Success = 0,
    Ok = Success,
    SentOnWire = Success,
    CancelledOrExpiredBeforeSend = 1,
    BusyRetryNextFrame = 2,
    NotLiveStopFlush = 3,
    PermanentError = 4,
}
