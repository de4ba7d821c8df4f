/*
 * Removes the item in SlotNo from a pet, with an optional expected uid and item id sent alongside.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetUnequipRequestDto
{
    public long PetId { get; set; }
    public int SlotNo { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
