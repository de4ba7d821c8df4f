/*
 * Fee preview query; the reply type has a matching RequestSeq so answers can be paired with
 * requests, and TemplateSlot is nullable.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketFeePreviewRequestDto
{
    public long RequestSeq { get; set; }
    public string ItemKind { get; set; } = "";
    public int Coin { get; set; }
    public long Price { get; set; }
    public long UnitPrice { get; set; }
    public int Quantity { get; set; }
    public string TemplateKind { get; set; } = "";
    public int? TemplateSlot { get; set; }
}
