/*
 * Reply to a sandbox command: a success flag with an optional reason and message, the updated
 * snapshot and unit resources, event streams and visual data. PresentationError is a separate
 * field, so it can be set alongside Success.
 */
using Lordemex.SharedLogic.BattleProcess.Stream;

namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSandboxCommandResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public string? SessionId { get; set; }
    public BattleSessionSnapshotDto? Snapshot { get; set; }
    public Dictionary<int, Dictionary<string, int>>? UnitResources { get; set; }
    public List<BattleEventStream>? EventStreams { get; set; }
    public string? PresentationError { get; set; }
    public BattleVisualBootstrapDto? BattleVisuals { get; set; }
    public BattleLegacyVisualsDto? LegacyVisuals { get; set; }
    public Dictionary<string, ModelEntityViewDto>? ActorViews { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
}
