/*
 * Moves Count items from one slot reference to another, both starting as new references. Optional
 * expected values cover the source uid, item id and count, and the target uid, item id or
 * emptiness, plus a request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemMoveRequestDto
{
    public ItemSlotRefDto From { get; set; } = new();
    public ItemSlotRefDto To { get; set; } = new();
    public int Count { get; set; }
    public string? RequestId { get; set; }
    public long? ExpectedFromUid { get; set; }
    public int? ExpectedFromItemId { get; set; }
    public int? ExpectedFromCount { get; set; }
    public long? ExpectedToUid { get; set; }
    public int? ExpectedToItemId { get; set; }
    public bool? ExpectedToEmpty { get; set; }
}
