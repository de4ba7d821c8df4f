/*
 * Static allow-list that is checked for each incoming message type.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 已回滚/撤销的连接代次上仍到达的推送：只放行与会话状态无关的几类，其余一律丢弃。
/// </summary>
public static class RolledBackConnectionMessageFilter
{
    /// <summary>
    /// Uses ordinal comparison, so type names must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "request_client_log_upload",
        "weather_sync",
        "day_night_sync",
    };

    /// <summary>
    /// Returns false for null without looking in the set.
    /// </summary>
    public static bool IsAllowedOnRolledBackGen(string? messageType) => messageType != null && Allowed.Contains(messageType);
}
