/*
 * Action inside an extraction run, naming the run, the action key and the target.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExtractionActionRequestDto
{
    public ulong RunId { get; set; }
    public string? ActionKey { get; set; }
    public string? TargetId { get; set; }
    public bool GrantPrerequisites { get; set; }
}
