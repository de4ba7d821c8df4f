/*
 * Requests an action for a gameplay id, optionally naming a substitute role and a ring count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DispatchActionRequestDto
{
    public string GameplayId { get; set; } = "";
    public string Action { get; set; } = "";
    public string? SubstituteRoleId { get; set; }
    public int RingCount { get; set; }
}
