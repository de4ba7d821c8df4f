/*
 * Carries the expected target page and cost, with an optional request id.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class ItemExpandStorageRequestDto
{
    public int ExpectedTargetPage { get; set; }
    public long ExpectedCost { get; set; }
    public string? RequestId { get; set; }
}
