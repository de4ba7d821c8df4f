/*
 * Listability verdict for one bag slot, addressed by page and slot index.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketSellSlotRuleDto
{
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public bool Listable { get; set; }
    public string? Reason { get; set; }
}
