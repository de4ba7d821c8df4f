/*
 * Acknowledges whether a pushed view token for a run was applied, with an error if not.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcViewAckRequestDto
{
    public string RunId { get; set; } = "";
    public string ViewToken { get; set; } = "";
    public bool Applied { get; set; }
    public string? Error { get; set; }
}
