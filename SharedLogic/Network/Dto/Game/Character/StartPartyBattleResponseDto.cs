/*
 * Party battle start reply holding the enemy list, which starts empty.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StartPartyBattleResponseDto
{
    public List<MapMonsterDto> Enemies { get; set; } = new();
}
