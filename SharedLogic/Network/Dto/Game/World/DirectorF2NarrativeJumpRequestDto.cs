/*
 * Jump request: scene key, optional entry id, and flags to auto-start flow and grant
 * prerequisites.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DirectorF2NarrativeJumpRequestDto
{
    public string SceneKey { get; set; } = "";
    public string? EntryId { get; set; }
    public bool AutoStartFlow { get; set; }
    public bool GrantPrerequisiteFlags { get; set; }
}
