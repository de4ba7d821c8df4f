/*
 * Response to a wish query: message text plus wish state, either possibly null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishQueryResponseDto
{
    public string? MessageZh { get; set; }
    public WishStatePushDto? State { get; set; }
}
