/*
 * Identifies an item of a character by a worn flag, an equip slot and a bag page and slot, with
 * nullable expected uid, item id and count.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class DiscardItemRequestDto
{
    public long CharacterId { get; set; }
    public bool IsWorn { get; set; }
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public int EquipSlot { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public int? ExpectedItemCount { get; set; }
}
