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
        /// Null and empty tokens are both treated as having no token.
        /// </summary>
        public bool HasToken => !string.IsNullOrEmpty(SessionToken);
    }
}
