/*
 * Defines the values that are emitted when a timed track crosses a phase boundary. These are a
 * point on the battle plane, the kinds of track and boundary, and the event itself. The event
 * holds its unit and a possibly fractional tick, plus an optional asset id, target point, integer
 * delta and tip text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public readonly record struct PlanarPoint(double X, double Y);

public enum PlanarTrackKind
{
    None,
    Lingjiao,
    Mebius3Out,
    Mebius3Rest,
    Mebius3Post,
}

public enum BoundaryEventKind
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

/// <summary>A phase boundary a track crossed while the clock advanced.</summary>
public sealed class BoundaryEvent
{
    public BoundaryEventKind Kind { get; init; }
    public int Unit { get; init; }
    public double EventTick { get; init; }
    public string? AssetId { get; init; }
    public PlanarPoint? TargetPos { get; init; }
    public int? LingYuanDelta { get; init; }
    public string? TipText { get; init; }
}
