/*
 * Points at a bag page and slot to convert to a target template and sub class, with optional
 * expected uid and item id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ConvertEquipRequestDto
{
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public int TargetTemplateId { get; set; }
    public int SubClass { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
