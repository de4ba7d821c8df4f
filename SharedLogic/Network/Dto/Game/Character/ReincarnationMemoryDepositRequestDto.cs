/*
 * Moves Count items from a bag page and slot into memory, with an optional expected uid, item id
 * and source count, and a RequestId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ReincarnationMemoryDepositRequestDto
{
    public int FromBagPage { get; set; }
    public int FromBagSlot { get; set; }
    public int Count { get; set; }
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public int? ExpectedSourceCount { get; set; }
    public string RequestId { get; set; } = "";
}
