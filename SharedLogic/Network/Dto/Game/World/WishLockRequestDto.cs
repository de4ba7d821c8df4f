/*
 * Request to lock a slot key on a gameplay track, optionally also starting the run.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WishLockRequestDto
{
    public string? GameplayId { get; set; }
    public string? SlotKey { get; set; }
    public bool AutoStartRun { get; set; }
}
