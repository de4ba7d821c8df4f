/*
 * Market search reply: one page of listings with TotalPages for paging, model bindings for
 * display, plus Silver and Xianyu amounts.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketBrowseResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public List<MarketListingDto>? Listings { get; set; }
    public List<ModelBindingDto>? ModelBindings { get; set; }
    public int TotalPages { get; set; }
    public long Silver { get; set; }
    public long Xianyu { get; set; }
}
