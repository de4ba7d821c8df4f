/*
 * Admin action on one message: op string, optional reply and status.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AdminMessageOpRequestDto
{
    public long MessageId { get; set; }
    public string? Op { get; set; }
    public string? Reply { get; set; }
    public string? Status { get; set; }
}
