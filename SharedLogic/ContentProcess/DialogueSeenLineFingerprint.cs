/*
 * Keys a seen dialogue line by SHA-256 over flow id, node id, text-key hint and markup-stripped
 * body, joined by newlines.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>已读对白行的键：由流程 id、节点 id、text_key 提示与去标记正文共同决定（服务端同算）。</summary>
public static class DialogueSeenLineFingerprint
{
    private static readonly Regex MarkupTag = new(@"\[/?[A-Za-z][^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    public static string ComputeLineKey(string? flowId, string? nodeId, string? textKeyHint, string? bodyText)
    {
        // Tags like [b] or [/color] are dropped and whitespace runs collapsed, so markup-only
        // edits keep the key.
        string body = Spaces.Replace(MarkupTag.Replace(bodyText ?? "", ""), " ").Trim();
        string raw = string.Join("\n", (flowId ?? "").Trim(), (nodeId ?? "").Trim(), (textKeyHint ?? "").Trim(), body);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps 8 hash bytes: "line:" plus 16 lower-case hex digits.
        return "line:" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }
}
