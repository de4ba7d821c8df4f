/// <summary>
/// Badge states: none, learned or completed, with None as the zero default.
/// </summary>
public enum BadgeType
{
    None = 0,
    Learned = 1,
    Completed = 2,
}
