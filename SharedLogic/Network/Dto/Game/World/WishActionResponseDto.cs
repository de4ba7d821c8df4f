/*
 * Outcome of a wish action: success flag, message text and an optional wish state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishActionResponseDto
{
    public bool Success { get; set; }
    public string? MessageZh { get; set; }
    public WishStatePushDto? State { get; set; }
}
