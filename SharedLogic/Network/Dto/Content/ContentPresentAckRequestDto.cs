/*
 * Acknowledges a presented batch by RunId and BatchId, with an optional Port string.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentPresentAckRequestDto
{
    public string RunId { get; set; } = "";
    public string BatchId { get; set; } = "";
    public string? Port { get; set; }
}
