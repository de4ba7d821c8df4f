/*
 * Answers a scope request with Ok, Error and a ScopeToken, plus flags for world management,
 * readiness, duplication and minimap transfers, an event count, and an optional WorldPose.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSceneScopeResponseDto
{
    public bool Ok { get; set; }
    public string? ScopeToken { get; set; }
    public string? Error { get; set; }
    public bool WorldManaged { get; set; }
    public bool Ready { get; set; }
    public int EventCount { get; set; }
    public bool Duplicate { get; set; }
    public bool HasSceneMinimapTransfers { get; set; }
    public WorldPoseDto? WorldPose { get; set; }
}
