/*
 * Addresses one bag page and slot, with optional expected uid, item id and stamina cost.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class IdentifyItemRequestDto
{
    public int PageIndex { get; set; }
    public int SlotIndex { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public int? ExpectedStaminaCost { get; set; }
}
