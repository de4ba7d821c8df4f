/*
 * Returns an Ok flag and an optional list of seen line strings.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentSeenLinesSyncResponseDto
{
    public bool Ok { get; set; }
    public List<string>? SeenLines { get; set; }
}
