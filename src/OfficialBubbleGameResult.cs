/*
 * Immutable record holding one bubble game's outcome, click tally against its target, final frame
 * and asset-load flag.
 */
using System;
using Godot;

public sealed record OfficialBubbleGameResult(
    BubbleGameOutcome Outcome,
    string Action,
    int ClickCount,
    int TargetClicks,
    int FinalFrame,
    bool BallAssetLoaded)
{
    /// <summary>在时限内戳满目标次数即为过关。</summary>
    public bool Survived => Outcome == BubbleGameOutcome.Completed;
}
