using System;
using Godot;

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
