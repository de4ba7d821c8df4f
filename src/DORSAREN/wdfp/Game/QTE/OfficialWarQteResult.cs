namespace DORSAREN.wdfp.Game.QTE;

/// <summary>
/// Immutable outcome; LeftTimesAfter alongside NeedTimes shows presses still owed.
/// </summary>
public sealed record OfficialWarQteResult(
    WarQteJudgment Judgment,
    string Action,
    int TriggerFrame,
    int LeftTimesAfter,
    int NeedTimes,
    bool ShieldTriggered,
    bool ShieldAssetLoaded);
