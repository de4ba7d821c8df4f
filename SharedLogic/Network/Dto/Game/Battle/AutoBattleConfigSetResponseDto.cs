/*
 * Reports Success for an auto-battle config set request.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class AutoBattleConfigSetResponseDto
{
    public bool Success { get; set; }
}
