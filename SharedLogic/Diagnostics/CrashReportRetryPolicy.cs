using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lordemex.SharedLogic.Diagnostics;

/// <summary>When a pending crash report is retried, given up or purged.</summary>
public static class CrashReportRetryPolicy
{
    public const int MaxRetries = 5;
    public static readonly TimeSpan MaxPendingAge = TimeSpan.FromDays(7);

    // A path segment ".worktrees" / "worktrees" marks a report written by a developer worktree build.
    private static readonly Regex WorktreeMarker = new(@"[\\/]\.?worktrees?[\\/]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool HasExceededMaxRetries(int retryCount) => retryCount >= MaxRetries;

    public static bool ContainsWorktreeMarker(IEnumerable<string?> texts)
    {
        foreach (var text in texts)
        {
            if (!string.IsNullOrEmpty(text) && WorktreeMarker.IsMatch(text))
                return true;
        }
        return false;
    }

    /// <summary>Purge when too old, out of retries, or left by a worktree build.</summary>
    public static bool ShouldPurgePendingReport(DateTimeOffset writtenAt, DateTimeOffset now, int retryCount,
        string? zipPath, string? reason, string? metaRawText, string? zipSample = null)
    {
        if (now - writtenAt > MaxPendingAge) return true;
        if (HasExceededMaxRetries(retryCount)) return true;
        return ContainsWorktreeMarker(new[] { zipPath, reason, metaRawText, zipSample });
    }

    /// <summary>
    /// Seconds to wait after a 429: the Retry-After header (seconds or an HTTP date), else a
    /// "retry_after" number in the JSON body, else <paramref name="defaultSeconds"/>.
    /// </summary>
    public static int ParseRetryAfterSeconds(string? retryAfterHeader, string? body, DateTimeOffset now, int defaultSeconds)
    {
        if (!string.IsNullOrWhiteSpace(retryAfterHeader))
        {
            var value = retryAfterHeader.Trim();
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) && seconds > 0)
                return seconds;
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until))
            {
                var wait = (int)Math.Ceiling((until - now).TotalSeconds);
                if (wait > 0) return wait;
            }
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var name in new[] { "retry_after", "retry_after_seconds", "retryAfter" })
                    {
                        if (doc.RootElement.TryGetProperty(name, out var el)
                            && el.ValueKind == JsonValueKind.Number
                            && el.TryGetDouble(out double s) && s > 0)
                            return (int)Math.Ceiling(s);
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        return defaultSeconds;
    }
}
