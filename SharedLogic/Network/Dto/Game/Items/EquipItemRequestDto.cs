/*
 * Asks to equip the bag item at a page and slot for a character, with optional expected uid and
 * item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class EquipItemRequestDto
{
    public long CharacterId { get; set; }
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
