namespace Lordemex.SharedLogic.Network.Dto.Game;

public readonly record struct Pan04Point(double X, double Y);

public enum Pan04PlanarTrackKind
{
    None,
    Lingjiao,
    Mebius3Out,
    Mebius3Rest,
    Mebius3Post,
}

public enum Pan04BoundaryEventKind
{
    LingBaoPreStart,
    LingBaoPreShortAbortEnd,
    LingBaoMainStart,
    LingBaoPostStart,
    LingBaoResourceCommit,
    LingBaoEnd,
    FlashAfterimageSpawn,
    ForceMoveSettled,
    ForceMoveReturnedHome,
    ActionFailTip,
}

/// <summary>A phase boundary a Pan04 track crossed while the clock advanced.</summary>
public sealed class Pan04BoundaryEvent
{
    public Pan04BoundaryEventKind Kind { get; init; }
    public int Unit { get; init; }
    public double EventTick { get; init; }
    public string? AssetId { get; init; }
    public Pan04Point? TargetPos { get; init; }
    public int? LingYuanDelta { get; init; }
    public string? TipText { get; init; }
}
