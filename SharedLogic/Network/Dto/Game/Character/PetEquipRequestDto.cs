/*
 * Equips the item at a bag position onto a pet, with an optional expected item uid and id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetEquipRequestDto
{
    public long PetId { get; set; }
    public int BagPage { get; set; }
    public int BagSlot { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
}
