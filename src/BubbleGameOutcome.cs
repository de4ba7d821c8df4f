/// <summary>
/// Bubble game results; None is zero, then completed, timed out or cancelled.
/// </summary>
public enum BubbleGameOutcome
{
    None = 0,
    Completed = 1,
    Timeout = 2,
    Cancelled = 3,
}
