/*
 * Settlement entry for a captured pet and where it was stored.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementCapturedPetDto
{
    public string? Name { get; set; }
    public int Level { get; set; }
    public bool StoredInWarehouse { get; set; }
    public int StoragePageIndex { get; set; }
}
