/*
 * Admin action reply with success and optional reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AdminMessageOpResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
}
