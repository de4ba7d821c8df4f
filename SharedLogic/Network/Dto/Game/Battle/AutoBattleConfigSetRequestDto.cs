/*
 * Sends a full auto-battle config, which defaults to a new instance.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoBattleConfigSetRequestDto
{
    public AutoBattleConfigDto Config { get; set; } = new();
}
