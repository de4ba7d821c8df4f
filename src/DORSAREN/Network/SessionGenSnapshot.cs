/*
 * An immutable snapshot that ties a generation to an account and session token, with an optional
 * external connection generation and HTTP base URL.
 */
namespace DORSAREN.Network
{
    /// <summary>
    /// 会话切片到达时固化的身份：后台 RPC 不得改写 AccountId / Token / Generation。
    /// </summary>
    public readonly record struct SessionGenSnapshot(
        long Generation,
        long AccountId,
        string SessionToken,
        long ExternalConnectionGen = 0,
        string HttpBaseUrl = null)
    {
        /// <summary>
        /// True for any token that is neither null nor empty; the global snapshot has a null token,
        /// so it reports false.
        /// </summary>
        public bool HasToken => !string.IsNullOrEmpty(SessionToken);

        /// <summary>不属于任何登录会话的快照（代次 0、无账号、无令牌），供全局文件写入。</summary>
        public static SessionGenSnapshot CreateGlobalLegacy() => new SessionGenSnapshot(0, 0, null);
    }
}
