/*
 * Builds the crash report meta as indented JSON with snake_case keys, using System.Text.Json over
 * a string-keyed dictionary.
 */
using System.Text.Json;

namespace Lordemex.SharedLogic.Diagnostics;

public static class CrashMetaBuilder
{
    /// <summary>The meta.json packed beside the logs of a crash report.</summary>
    public static string Build(long accountId, string version, string os, string reason, string sessionId, int clientLogBytes)
    {
        // Object values serialize by runtime type: numeric fields as JSON numbers, text as
        // strings.
        var meta = new Dictionary<string, object?>
        {
            ["account_id"] = accountId,
            ["version"] = version,
            ["os"] = os,
            ["reason"] = reason,
            ["session_id"] = sessionId,
            ["client_log_bytes"] = clientLogBytes,
        };
        return JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
    }
}
