/*
 * Give panel data listing the expected item ids; the list may be null.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentGivePanelDto
{
    public List<int>? ExpectedItemIds { get; set; }
}
