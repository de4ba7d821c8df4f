/*
 * Asks to discard Count items from the referenced slot; Slot starts as a new reference, not null,
 * with an optional request id and expected uid, item id and count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemDiscardRequestDto
{
    public ItemSlotRefDto Slot { get; set; } = new();
    public int Count { get; set; }
    public string? RequestId { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public int? ExpectedItemCount { get; set; }
}
