/*
 * Carries the outcome of one QTE attempt: the judgment, the action, the frame, the remaining and
 * needed counts, and shield flags. The explicit constructor is the only one, so it sets every
 * property; init accessors still allow with-expressions.
 */
namespace DORSAREN.wdfp.Game.QTE;

public sealed record OfficialWarQteResult
{
    public OfficialWarQteResult(WarQteJudgment judgment, string action, int receiptFrame, int leftTimes,
        int needTimes, bool shieldTriggered, bool shieldAssetLoaded)
    {
        Judgment = judgment;
        Action = action;
        // The receiptFrame argument is stored as TriggerFrame and leftTimes as LeftTimesAfter, so
        // the parameter and property names differ.
        TriggerFrame = receiptFrame;
        LeftTimesAfter = leftTimes;
        NeedTimes = needTimes;
        ShieldTriggered = shieldTriggered;
        ShieldAssetLoaded = shieldAssetLoaded;
    }

    public WarQteJudgment Judgment { get; init; }
    public string Action { get; init; }
    public int TriggerFrame { get; init; }
    public int LeftTimesAfter { get; init; }
    public int NeedTimes { get; init; }
    public bool ShieldTriggered { get; init; }
    public bool ShieldAssetLoaded { get; init; }
}
