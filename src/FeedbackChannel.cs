/// <summary>反馈的可见提示渠道，可组合。</summary>
[System.Flags]
public enum FeedbackChannel
{
    None = 0,
    Toast = 1,
    /// <summary>
    /// Values are single bits, so Toast | Chat gives 3.
    /// </summary>
    Chat = 2,
}
