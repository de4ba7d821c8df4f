/*
 * Reply to a view acknowledgement: an ok flag, status and error text.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentNpcViewAckResponseDto
{
    public bool Ok { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
}
