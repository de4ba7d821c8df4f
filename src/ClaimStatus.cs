/// <summary>
/// Reward claim states: claimable is zero, then claimed or not yet achieved.
/// </summary>
public enum ClaimStatus
{
    Claimable = 0,
    Claimed = 1,
    NotAchieved = 2,
}
