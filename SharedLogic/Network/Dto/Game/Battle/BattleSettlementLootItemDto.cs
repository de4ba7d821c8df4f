/*
 * One looted item line: id, uid, count, overflow flag and source.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleSettlementLootItemDto
{
    public int ItemId { get; set; }
    public long Uid { get; set; }
    public string? Name { get; set; }
    public int Count { get; set; }
    public bool IntoOverflow { get; set; }
    public string? Source { get; set; }
}
