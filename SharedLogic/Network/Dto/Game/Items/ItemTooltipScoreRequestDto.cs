/*
 * Names an item for scoring by a source string, page, slot and uid.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemTooltipScoreRequestDto
{
    public string Source { get; set; } = "";
    public int Page { get; set; }
    public int Slot { get; set; }
    public long Uid { get; set; }
}
