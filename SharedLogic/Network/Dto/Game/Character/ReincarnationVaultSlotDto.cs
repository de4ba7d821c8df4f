/*
 * One vault slot entry: item id and count, optional instance data, tab and slot position, a Bound
 * flag, an entry id and a Withdrawn flag.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationVaultSlotDto
{
    public int ItemId { get; set; }
    public string? InstanceData { get; set; }
    public int ItemCount { get; set; }
    public int Tab { get; set; }
    public int SlotIndex { get; set; }
    public bool Bound { get; set; }
    public long EntryId { get; set; }
    public bool Withdrawn { get; set; }
}
