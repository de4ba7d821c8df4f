/*
 * Unequip request from an equip slot to a target bag page and slot, with optional expected uid and
 * item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class UnequipItemRequestDto
{
    public long CharacterId { get; set; }
    public int EquipSlot { get; set; }
    public int TargetPage { get; set; }
    public int TargetSlot { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
