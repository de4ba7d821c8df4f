namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Claim state of a reward row.
/// </summary>
public enum OfficialRewardClaimState
{
    Unreached,
    Claimable,
    Claimed,
}
