/*
 * Reconnect reply with the account id, an in-battle flag, query limits, and the world pose or
 * battle state, each nullable.
 */
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Auth;

public class ReconnectResponseDto
{
    public bool Success { get; set; }
    public long AccountId { get; set; }
    public bool InBattle { get; set; }
    public WorldPoseDto? WorldPose { get; set; }
    public BattleSessionStartResponseDto? Battle { get; set; }
    public RuntimeQueryLimitsDto? RuntimeQueryLimits { get; set; }
}
