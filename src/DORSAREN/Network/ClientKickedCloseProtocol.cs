/*
 * Classifies WebSocket close frames as "kicked by another login" or "server maintenance", first by
 * close code and then by substrings in the close reason, and builds the reason text the UI shows
 * for a kick.
 */
namespace DORSAREN.Network;

/// <summary>
/// 服务端「被同账号顶掉」的 WebSocket 关闭语义（与 Lordemex.Server ClientKickedCloseProtocol 对齐）。
/// </summary>
public static class ClientKickedCloseProtocol
{
    /// <summary>
    /// These codes are in the 4000–4999 range, which WebSocket reserves for application-defined
    /// close codes.
    /// </summary>
    public const int CloseCodeKicked = 4401;
    public const int CloseCodeKickedSingleLogin = 4409;
    public const int CloseCodeServerMaintenance = 4410;

    /// <summary>判定关闭码是否属于被顶号语义。
    /// reason 匹配（不区分大小写）：<c>kicked</c> / <c>single_login</c> / <c>duplicate_login</c>。</summary>
    public static bool IsKickedClose(int closeCode, string? closeReason)
    {
        if (closeCode == CloseCodeKicked || closeCode == CloseCodeKickedSingleLogin)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(closeReason))
        {
            string trimmed = closeReason.Trim();
            // These are substring checks and they run only when the code did not match, so a
            // reason such as "user_kicked" also counts. Code 4410 is not treated as a kick.
            if (trimmed.Contains("kicked", System.StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("single_login", System.StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("duplicate_login", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>判定关闭码是否属于运维公告维护语义（4410）。</summary>
    public static bool IsMaintenanceClose(int closeCode, string? closeReason)
    {
        if (closeCode == CloseCodeServerMaintenance)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(closeReason))
        {
            string trimmed = closeReason.Trim();
            // The "maintenance" check also covers "server_maintenance". A reason containing both
            // "kicked" and "maintenance" passes both classifiers, so the order in which callers
            // check them decides the outcome.
            if (trimmed.Contains("server_maintenance", System.StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("maintenance", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>关闭码被顶号时给 UI 用的 reason 文本（让玩家看见而不是仅 log）。</summary>
    public static string ResolveKickedReason(int closeCode, string? closeReason)
    {
        if (!string.IsNullOrWhiteSpace(closeReason))
        {
            string trimmed = closeReason.Trim();
            // Only the exact reasons "kicked" and "single_login" are replaced by fixed text. Any
            // other non-empty reason, including "duplicate_login", is shown as sent.
            if (!string.Equals(trimmed, "kicked", System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(trimmed, "single_login", System.StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }

        // Code 4409 gets the shorter message. Every other code, including 4401 and 1000, gets the
        // longer one.
        return closeCode == CloseCodeKickedSingleLogin ? "账号在另一处登录" : "账号在另一处登录或已被强制下线";
    }
}
