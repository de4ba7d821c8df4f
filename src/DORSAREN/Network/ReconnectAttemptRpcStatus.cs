/*
 * Ok and TransientFail alias Succeeded and TransientFailure with identical values.
 */
namespace DORSAREN.Network;

/// <summary>单次重连请求结果分类。</summary>
public enum ReconnectAttemptRpcStatus
{
    Succeeded = 0,
    Ok = Succeeded,
    TransientFailure = 1,
    TransientFail = TransientFailure,
    FatalSessionInvalid = 2,
}
