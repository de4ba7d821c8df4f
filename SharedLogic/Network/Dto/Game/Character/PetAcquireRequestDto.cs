/*
 * Acquires a pet from a bag item. It sends the bag position, chosen model and build, optional
 * expected item identity, and a request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetAcquireRequestDto
{
    public int BagPage { get; set; }
    public int BagSlot { get; set; }
    public string ChosenModel { get; set; } = "";
    public string Build { get; set; } = "";
    public long? ExpectedUid { get; set; }
    public int? ExpectedItemId { get; set; }
    public string RequestId { get; set; } = "";
}
