/*
 * Buys an extra pet storage page, sending the client's silver, page and cost expectations with a
 * request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class PetBuyExtraPageRequestDto
{
    public long CurrentSilver { get; set; }
    public string RequestId { get; set; } = "";
    public int ExpectedTargetPage { get; set; }
    public long ExpectedCost { get; set; }
}
