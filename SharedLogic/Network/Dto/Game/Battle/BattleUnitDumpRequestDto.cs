/*
 * Names, by unit number, the battle unit whose field dump is requested.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleUnitDumpRequestDto
{
    public int UnitNumber { get; set; }
}
