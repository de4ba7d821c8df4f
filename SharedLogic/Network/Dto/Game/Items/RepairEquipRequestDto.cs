/*
 * Repair request naming equipment and pearl slots by page and index; the optional Expected fields
 * record the uid and item id the sender saw in each slot, and RequestId is an optional tag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class RepairEquipRequestDto
{
    public int EquipPage { get; set; }
    public int EquipSlot { get; set; }
    public int PearlPage { get; set; }
    public int PearlSlot { get; set; }
    public long? ExpectedEquipUid { get; set; }
    public int? ExpectedEquipItemId { get; set; }
    public long? ExpectedPearlUid { get; set; }
    public int? ExpectedPearlItemId { get; set; }
    public string? RequestId { get; set; }
}
