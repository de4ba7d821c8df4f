/*
 * Lists one bag item for battle: id, name, count, page and slot, and whether it is BattleUsable.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class BattleBagItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public int Page { get; set; }
    public int Slot { get; set; }
    public bool BattleUsable { get; set; }
}
