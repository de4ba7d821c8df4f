/*
 * Material modes for battle units; the only one defined is None, with value 0.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum BattleUnitMaterialMode
{
    None = 0,
}
