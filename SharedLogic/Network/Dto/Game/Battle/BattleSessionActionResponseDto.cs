/*
 * Result of one battle action. It carries success and reason, the refreshed snapshot and visual
 * data, and the action's timeline, script and event streams. It also says who acts next and how,
 * and, once IsBattleEnded is set, the winner, settlement and updated characters.
 */
using Lordemex.SharedLogic.BattleProcess.Script;
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSessionActionResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public BattleSessionSnapshotDto? Snapshot { get; set; }
    public BattleVisualSnapshotDto? VisualSnapshot { get; set; }
    public BattleVisualBootstrapDto? BattleVisuals { get; set; }
    public BattleLegacyVisualsDto? LegacyVisuals { get; set; }
    public Dictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public List<SummonablePetDto>? SummonablePets { get; set; }
    public ActionTimeline? Timeline { get; set; }
    public ActionScript? ActionScript { get; set; }
    public List<BattleEventStream>? EventStreams { get; set; }
    public string? PresentationError { get; set; }
    public string? NextActorInstanceId { get; set; }
    public bool NextActorRequiresPlayerInput { get; set; }
    /// <summary>
    /// Defaults to 1, not 0, so a reply built without setting it reports 1.
    /// </summary>
    public int NextActorMultiCastCount { get; set; } = 1;
    public string? NextActorWindowKind { get; set; }
    public long ActionWindowSeq { get; set; }
    public bool MoreActionsPending { get; set; }
    public bool ContentWaiting { get; set; }
    public bool IsBattleEnded { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Winner { get; set; } = "";
    public BattleSettlementSummaryDto? Settlement { get; set; }
    public List<BattleCharResultDto>? UpdatedCharacters { get; set; }
}
