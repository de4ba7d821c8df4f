using System;
using Godot;
using Lordemex.Contracts.Runtime;

/// <summary>
/// Positional record, so equality and ToString cover all six fields.
/// </summary>
public sealed record OfficialBubbleGameResult(
    BubbleGameOutcome Outcome,
    string Action,
    int ClickCount,
    int TargetClicks,
    int FinalFrame,
    bool BallAssetLoaded);
