/*
 * Reply to a present acknowledgement: an Ok flag and optional Error text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentPresentAckResponseDto
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
