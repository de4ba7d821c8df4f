/*
 * Takes Count items out of a memory slot, with an optional expected entry id, item id and source
 * count, and a RequestId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationMemoryWithdrawRequestDto
{
    public int MemorySlot { get; set; }
    public int Count { get; set; }
    public long? ExpectedEntryId { get; set; }
    public int? ExpectedItemId { get; set; }
    public int? ExpectedSourceCount { get; set; }
    public string RequestId { get; set; } = "";
}
