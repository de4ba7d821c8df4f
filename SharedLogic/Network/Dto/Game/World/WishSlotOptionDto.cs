/*
 * One selectable wish slot: a key that defaults to empty, plus optional title and detail text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishSlotOptionDto
{
    public string SlotKey { get; set; } = "";
    public string? TitleZh { get; set; }
    public string? DetailZh { get; set; }
}
