/*
 * Reply that opens a battle session. It holds the session id, an initial snapshot that defaults to
 * an empty one rather than null, visual bootstrap data and model bindings, summonable pets and
 * battle items. It also holds the initial event streams with their presentation errors and the
 * first actor.
 */
using Lordemex.SharedLogic.BattleProcess.Scene;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionStartResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string SessionId { get; set; } = "";
    public BattleSessionSnapshotDto Snapshot { get; set; } = new();
    public BattleVisualSnapshotDto? VisualSnapshot { get; set; }
    public BattleVisualBootstrapDto? BattleVisuals { get; set; }
    public BattleLegacyVisualsDto? LegacyVisuals { get; set; }
    public Dictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public List<SummonablePetDto>? SummonablePets { get; set; }
    public List<ItemSummaryData>? BattleItems { get; set; }
    public List<BattleEventStream>? InitialEventStreams { get; set; }
    /// <summary>
    /// A list here, where the action and sandbox responses carry a single PresentationError string.
    /// </summary>
    public List<string>? InitialPresentationErrors { get; set; }
    public string? NextActorInstanceId { get; set; }
    public bool NextActorRequiresPlayerInput { get; set; }
    public string? NextActorWindowKind { get; set; }
    public long ActionWindowSeq { get; set; }
    public bool MoreActionsPending { get; set; }
    public bool IsBattleEnded { get; set; }
    public string Winner { get; set; } = "";
}
