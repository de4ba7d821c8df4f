/*
 * Sends an optional list of FlowIds for a seen-lines sync.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSeenLinesSyncRequestDto
{
    public List<string>? FlowIds { get; set; }
}
