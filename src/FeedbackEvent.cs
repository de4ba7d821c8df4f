/// <summary>
/// Feedback events sent to <see cref="Feedback.Emit"/>; each needs an entry in Feedback's registry.
/// </summary>
public enum FeedbackEvent
{
    Success,
    Fail,
    Warning,
    Notify,
    Info,
    Milestone,
    Loot,
    Currency,
    Consume,
    OpenPanel,
    ClosePanel,
    ButtonClick,
    Social,
    QuestUpdate,
}
