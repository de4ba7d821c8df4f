/*
 * Acknowledges a travel step by RunId and ActivationId, reporting a Phase string, a ScopeToken and
 * an optional Error.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

public class ContentTravelAckRequestDto
{
    public string? RunId { get; set; }
    public string? ActivationId { get; set; }
    public string? Phase { get; set; }
    public string? ScopeToken { get; set; }
    public string? Error { get; set; }
}
