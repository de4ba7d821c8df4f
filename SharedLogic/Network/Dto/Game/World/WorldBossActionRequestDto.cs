/*
 * World boss action request: action key, session, echelon index and 64-bit raw damage.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class WorldBossActionRequestDto
{
    public string? ActionKey { get; set; }
    public string? SessionId { get; set; }
    public int EchelonIndex { get; set; }
    public long RawDamage { get; set; }
}
