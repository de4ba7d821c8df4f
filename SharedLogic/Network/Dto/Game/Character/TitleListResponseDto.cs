/*
 * Title list reply: entries, an active title id and name that start empty, IsHidden, character id,
 * and the Ok and ErrorMessage pair.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleListResponseDto
{
    public List<TitleEntryDto> Titles { get; set; } = new();
    public string ActiveTitleId { get; set; } = "";
    public string ActiveTitleName { get; set; } = "";
    public bool IsHidden { get; set; }
    public long CharacterId { get; set; }
    public bool Ok { get; set; }
    public string? ErrorMessage { get; set; }
}
