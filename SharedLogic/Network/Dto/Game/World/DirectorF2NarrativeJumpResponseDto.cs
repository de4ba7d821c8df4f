/*
 * Jump reply: message, scene key, map id, X and Y, the available scene options, and an optional
 * StartedRunId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2NarrativeJumpResponseDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public string? SceneKey { get; set; }
    public int MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public List<DirectorF2NarrativeSceneOptionDto>? AvailableScenes { get; set; }
    public string? StartedRunId { get; set; }
}
