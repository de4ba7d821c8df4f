/*
 * Teleport reply with optional item storage state and reason.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class CityFlagTeleportResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public ItemStorageStateDto? State { get; set; }
}
