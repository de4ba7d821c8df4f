/*
 * Requests a run start with an optional TriggerRef and an optional RequestId.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentRunStartRequestDto
{
    public string? TriggerRef { get; set; }
    public string? RequestId { get; set; }
}
