/*
 * Fee preview reply splitting a listing's cost into ListingFee, Tax and SellerNet, with
 * affordability and price-validity flags, RequestSeq for pairing and DurationDays;
 * MarketOpResultDto embeds it as FeePreview.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketFeePreviewResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public long RequestSeq { get; set; }
    public bool CanAfford { get; set; }
    public bool PriceValid { get; set; }
    public long Total { get; set; }
    public long ListingFee { get; set; }
    public long Tax { get; set; }
    public long SellerNet { get; set; }
    public int DurationDays { get; set; }
}
