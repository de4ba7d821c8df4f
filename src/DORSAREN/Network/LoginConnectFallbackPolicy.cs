/*
 * Decides whether a login attempt should retry against the bundled default server URL, and builds
 * the message shown when connecting times out. The fallback is offered only outside the editor and
 * only if the caller has not already tried it. It is also skipped when the current URL already
 * points at the default once both are normalized.
 */
using System;

namespace DORSAREN.Network
{
    /// <summary>
    /// Login-time server URL policy (exe only): when the saved/custom URL differs from the bundled default,
    /// try that default once per login click.
    /// </summary>
    public static class LoginConnectFallbackPolicy
    {
        public static string ResolveFallbackUrlIfEligible(
            string currentUrl,
            string bundledDefaultUrl,
            bool isEditor,
            bool alreadyTriedFallback)
        {
            // Null means no fallback; an empty or whitespace default also gives null.
            if (isEditor || alreadyTriedFallback || string.IsNullOrWhiteSpace(bundledDefaultUrl))
                return null;

            var def = bundledDefaultUrl.Trim();
            // An empty current URL always gets the trimmed default.
            if (!string.IsNullOrWhiteSpace(currentUrl)
                && string.Equals(
                    NormalizeWsUrlForCompare(currentUrl),
                    NormalizeWsUrlForCompare(def),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return def;
        }

        public static string FormatLoginConnectFailureMessage(string primaryUrl, string fallbackUrl, long elapsedMs)
        {
            // Picks the most specific message: both URLs when a fallback was given, otherwise the
            // primary URL, otherwise a generic hint. Each includes the elapsed milliseconds.
            if (!string.IsNullOrWhiteSpace(fallbackUrl))
                return $"连接服务器超时({elapsedMs}ms)：自定义地址 {primaryUrl} 与默认服 {fallbackUrl} 均不可达";
            if (!string.IsNullOrWhiteSpace(primaryUrl))
                return $"连接服务器超时({elapsedMs}ms)：无法连接 {primaryUrl}";
            return $"连接服务器超时({elapsedMs}ms)：请检查网络或服务器状态";
        }

        private static string NormalizeWsUrlForCompare(string raw)
        {
            var s = raw.Trim();
            // Strings that do not parse as absolute URIs are compared as trimmed text without
            // trailing slashes.
            if (!Uri.TryCreate(s, UriKind.Absolute, out var u))
                return s.TrimEnd('/');
            // A default port is written out, 443 for wss and 80 for any other scheme, so an
            // implicit default and its explicit number can compare equal.
            var port = u.IsDefaultPort
                ? (string.Equals(u.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ? 443 : 80)
                : u.Port;
            // An empty path becomes "/" so a bare host matches the same host with a trailing
            // slash. Query and fragment are left out.
            var path = u.AbsolutePath.TrimEnd('/');
            if (string.IsNullOrEmpty(path))
                path = "/";
            return $"{u.Scheme.ToLowerInvariant()}://{u.Host.ToLowerInvariant()}:{port}{path}";
        }
    }
}
