/*
 * Forge request keyed by a RequestId that defaults to empty, naming a template, weapon template
 * and sub class along with an Enhance flag. Book and iron each have two page/slot pairs
 * (BookPage/BookSlot and BookItemPage/BookItemSlot, likewise for iron) and an optional expected
 * uid and item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ForgeEquipRequestDto
{
    public string RequestId { get; set; } = "";
    public int TemplateId { get; set; }
    public int WeaponTemplateId { get; set; }
    public int SubClass { get; set; }
    public bool Enhance { get; set; }
    public int BookPage { get; set; }
    public int BookSlot { get; set; }
    public int IronPage { get; set; }
    public int IronSlot { get; set; }
    public int BookItemPage { get; set; }
    public int BookItemSlot { get; set; }
    public int IronItemPage { get; set; }
    public int IronItemSlot { get; set; }
    public long? ExpectedBookUid { get; set; }
    public int? ExpectedBookItemId { get; set; }
    public long? ExpectedIronUid { get; set; }
    public int? ExpectedIronItemId { get; set; }
}
