/*
 * Points at a slot by kind, page or bag index and slot index, plus a range start and count; kind 0
 * is ItemLocKind.Inventory and 1 is storage.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemSlotRefDto
{
    public int Kind { get; set; }
    public int PageOrBagIndex { get; set; }
    public int SlotIndex { get; set; }
    public int RangeStart { get; set; }
    public int RangeCount { get; set; }
}
