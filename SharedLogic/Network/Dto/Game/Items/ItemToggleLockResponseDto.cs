/*
 * Lock result with success, reason, a Locked flag and optional storage state.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemToggleLockResponseDto
{
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public bool Locked { get; set; }
    public ItemStorageStateDto? State { get; set; }
}
