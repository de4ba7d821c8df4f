/*
 * One clue card; Id defaults to an empty string, while the texts may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentClueCardDto
{
    public string? Title { get; set; }
    public string? SourceHint { get; set; }
    public string? Detail { get; set; }
    public string Id { get; set; } = "";
}
