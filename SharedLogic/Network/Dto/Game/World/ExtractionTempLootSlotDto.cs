/*
 * One temporary loot entry, whose ItemName defaults to empty so it is never null after
 * construction.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ExtractionTempLootSlotDto
{
    public string ItemName { get; set; } = "";
    public int Count { get; set; }
    public int StarRating { get; set; }
    public bool IsZodiacEasterEgg { get; set; }
}
