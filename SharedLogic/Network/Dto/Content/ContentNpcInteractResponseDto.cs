/*
 * Interaction reply: an ok flag, plus run id, status and error text, each optional.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcInteractResponseDto
{
    public bool Ok { get; set; }
    public string? RunId { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
}
