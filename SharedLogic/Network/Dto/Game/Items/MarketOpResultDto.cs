/*
 * Base result for listing operations, inherited by MarketListItemResponseDto and
 * MarketListPetResponseDto.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>珍宝阁上架类操作的共同结果；失败时可带服务端的手续费预览。</summary>
public class MarketOpResultDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public MarketFeePreviewResponseDto? FeePreview { get; set; }
}
