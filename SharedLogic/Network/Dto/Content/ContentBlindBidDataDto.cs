namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentBlindBidDataDto
{
    public long FloorPrice { get; set; }
    public List<long>? QuickBids { get; set; }
}
