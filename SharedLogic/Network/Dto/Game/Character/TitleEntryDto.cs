/*
 * One title in a list: id, name and description, all nullable, plus IsEquipped.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class TitleEntryDto
{
    public string? TitleId { get; set; }
    public bool IsEquipped { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}
