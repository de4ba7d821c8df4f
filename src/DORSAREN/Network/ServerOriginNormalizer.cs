using System;
using System.Security.Cryptography;
using System.Text;

namespace DORSAREN.Network;

/// <summary>
/// 将 HTTP baseUrl / 房间 WS URL 归一化为 **origin**。
/// 本地账号目录与 HKDF salt 均使用 origin 维度，账号名同名但 origin 不同将自动分桶。
/// http://host:8080 与 ws://host:20290 必须归一化为同一 origin。
/// </summary>
public static class ServerOriginNormalizer
{
    /// <summary>
    /// 把 HTTP baseUrl 归一化成纯 origin（scheme://host[:port]）。只用于本地 profile 分桶与 HKDF；
    /// <strong>严禁</strong>用本函数的返回值拼登录/房间 URL，那样会丢失需要反代能数 WS 升级的 <c>/ws</c> 路径。
    /// 全局规则（详见 docs/token-management.md §横切规则 13）：**房间名**只来自 Lobby
    /// <c>packet=list</c> 的 roomsList，不从路径挖掘；<c>TryValidatePlayerWsUrl</c> 放行
    /// 任意非 8080 端口/路径，**8080 走 GM（玩家区拒绝）**。
    /// </summary>
    public static string? FromHttpUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string s = raw.Trim();
        // Path, query and user info are dropped; only the scheme, host and port survive.
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri)
            && uri.Scheme.ToLowerInvariant() is "http" or "https")
        {
            return FormatCanonicalOrigin(uri.Scheme.ToLowerInvariant(), uri);
        }

        // 兼容误填 ws:// 或无 scheme（与「只取 origin」口径一致；此为人类归一化，不是数据的回退路径）
        if (Uri.TryCreate(s, UriKind.Absolute, out uri)
            && uri.Scheme.ToLowerInvariant() is "ws" or "wss")
        {
            bool secure = uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase);
            return FormatCanonicalOrigin(secure ? "https" : "http", uri);
        }

        return s.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>将 ws/wss 玩家房间地址归一化为与 HTTP origin 一致的 key（ws→http, wss→https）。
    /// 注意：返回的是房间 WS 的 origin 维度，**不是**房间名；房间名一律来自 Lobby list。</summary>
    public static string? FromWsUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string s = raw.Trim();
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri))
        {
            // For http, https, ws and wss input this returns the same string as FromHttpUrl.
            var scheme = uri.Scheme.ToLowerInvariant();
            if (scheme is "ws" or "wss")
            {
                bool secure = scheme == "wss";
                return FormatCanonicalOrigin(secure ? "https" : "http", uri);
            }

            if (scheme is "http" or "https")
            {
                return FormatCanonicalOrigin(scheme, uri);
            }
        }

        return s.TrimEnd('/').ToLowerInvariant();
    }

    private static string FormatCanonicalOrigin(string httpScheme, Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        if ((httpScheme == "http" && uri.Port == 80)
            || (httpScheme == "https" && uri.Port == 443)
            || uri.Port <= 0)
        {
            return $"{httpScheme}://{host}";
        }

        return $"{httpScheme}://{host}:{uri.Port}";
    }

    public static bool AreSameOrigin(string? a, string? b)
    {
        var na = FromHttpUrl(a);
        var nb = FromHttpUrl(b);
        // Two null or blank inputs never count as the same origin.
        return !string.IsNullOrEmpty(na) && string.Equals(na, nb, StringComparison.Ordinal);
    }

    /// <summary>origin 摘要（16 hex），用于账号目录名与 HKDF salt 的 origin 前缀。</summary>
    public static string ComputeOriginTag(string? httpBaseUrl)
    {
        // Null or blank input is hashed as "local_unbound". The first 8 bytes of the SHA-256 hash
        // give 16 lowercase hex characters.
        var key = FromHttpUrl(httpBaseUrl) ?? "local_unbound";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>本地单根账号子目录：<c>srv_{origin16}_acct_{accountId}</c>。</summary>
    public static string BuildOriginAccountDirName(string? httpBaseUrl, long accountId)
        => $"srv_{ComputeOriginTag(httpBaseUrl)}_acct_{accountId}";

    /// <summary>是否符合 <see cref="BuildOriginAccountDirName"/> 格式（含 srv_ 前缀）。</summary>
    public static bool IsValidOriginAccountDirName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        const string prefix = "srv_";
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // "_acct_" must begin exactly at index 20, right after "srv_" plus 16 characters, so a tag
        // of any other length fails.
        int sep = name.IndexOf("_acct_", prefix.Length, StringComparison.Ordinal);
        if (sep != prefix.Length + 16)
        {
            return false;
        }

        for (int i = prefix.Length; i < sep; i++)
        {
            char c = name[i];
            // Only lowercase hex is accepted, which matches the output of ComputeOriginTag.
            bool isHex = c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!isHex)
            {
                return false;
            }
        }

        // The account id must parse as a long and be greater than 0, so a name built with id 0
        // fails this check.
        return long.TryParse(name.AsSpan(sep + "_acct_".Length), out long accountId) && accountId > 0;
    }

    /// <summary>HKDF salt：origin + 账号 id（玩家区令牌派生维度）。</summary>
    public static byte[] BuildOriginAccountHkdfSalt(string? httpBaseUrl, long accountId)
    {
        var origin = FromHttpUrl(httpBaseUrl) ?? "local_unbound";
        return Encoding.UTF8.GetBytes($"origin={origin}|acct={accountId}");
    }

    /// <summary>玩家房间 WS 连接前校验：拒绝 8080 GM 与非法协议。</summary>
    public static bool TryValidatePlayerWsUrl(string? raw, out string? errorReason)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            errorReason = "地址为空";
            return false;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            errorReason = "非法绝对 URI";
            return false;
        }

        if (!uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
        {
            errorReason = "非法协议(" + uri.Scheme + ")";
            return false;
        }

        // Only an explicit or default port equal to 8080 is rejected, for both ws and wss. Paths
        // and other ports pass.
        if (uri.Port == 8080)
        {
            errorReason = "严禁连接 8080 GM 端口";
            return false;
        }

        errorReason = null;
        return true;
    }
}
