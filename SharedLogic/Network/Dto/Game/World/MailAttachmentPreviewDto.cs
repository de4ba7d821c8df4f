/*
 * Preview of one mail attachment, where Count is a long and ItemTemplateId and ResourceKey are
 * both optional identifiers.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class MailAttachmentPreviewDto
{
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public long Count { get; set; }
    public int? ItemTemplateId { get; set; }
    public string? ResourceKey { get; set; }
    public bool IsBound { get; set; }
}
