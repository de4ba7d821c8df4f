namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MarketFeePreviewResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public long RequestSeq { get; set; }
    public bool CanAfford { get; set; }
}
