/*
 * Names a bag index with a list of expected slots that starts empty, plus an optional request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemSellBagRequestDto
{
    public int BagIndex { get; set; }
    public List<SellBagExpectedSlotDto> ExpectedItems { get; set; } = new();
    public string? RequestId { get; set; }
}
