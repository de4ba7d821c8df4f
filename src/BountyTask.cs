/*
 * Positional records hold a bounty task's details, progress and state flags, with its item rewards
 * kept as a list of reward records.
 */
using System.Collections.Generic;

/// <summary>
/// Unless set, a task starts unaccepted, with progress zero out of a target of one.
/// </summary>
public record BountyTask(
    string Id,
    string Title,
    int Stars,
    string Publisher,
    int LevelTier,
    string DescBBCode,
    List<BountyReward> Rewards,
    float RefreshMinutes,
    long CurrentProgress = 0,
    long TargetCount = 1,
    bool Accepted = false,
    bool Submitted = false,
    bool CanSubmit = false,
    long RewardSilver = 0,
    long RewardExp = 0
);

public record BountyReward(string ItemId, int Count, string ItemName = "");
